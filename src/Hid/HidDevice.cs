/*
 * Lists HID device interfaces through cfgmgr32 and keeps those whose path contains a requested
 * vendor id. It describes each one through a short-lived probe handle opened with no access
 * rights. A caller then opens a chosen collection with read/write overlapped access, and the
 * resulting object owns both that handle and a FileStream over it. Write and Read go through the
 * stream with cancellation timeouts, while GetInputReport, GetFeature and Flush call hid.dll on
 * the raw handle. Report buffer sizes come from the capability lengths captured during
 * enumeration.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BlueBat.Hid;

/* P/Invoke over hid.dll/kernel32/cfgmgr32. The marshaller hands us safe-handle
   wrappers directly, so CreateFile's invalid-handle failure is checkable. */
internal sealed partial class HidDevice : IDisposable
{
    private readonly SafeFileHandle _handle;
    private readonly FileStream _stream;           // overlapped, so reads can time out

    public HidCollectionInfo Info { get; }
    private HidDevice(SafeFileHandle handle, HidCollectionInfo info)
    {
        _handle = handle;
        Info = info;
        // A buffer size of 1 leaves the stream unbuffered, so each Write or Read is a single
        // report transfer. isAsync is true to match the FILE_FLAG_OVERLAPPED that TryOpen opens
        // the handle with.
        _stream = new FileStream(handle, FileAccess.ReadWrite, 1, isAsync: true);
    }

    /* ---- discovery (class GUID, cfgmgr32) ---------------------------- */

    [StructLayout(LayoutKind.Sequential)]
    private struct HIDD_ATTRIBUTES { public int Size; public ushort VendorID, ProductID, VersionNumber; }

    /// <summary>
    /// Field order mirrors the native caps structure, and the 17 reserved ushorts keep the count
    /// fields at their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HIDP_CAPS
    {
        public ushort Usage, UsagePage;
        public ushort InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        public unsafe fixed ushort Reserved[17];
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps,
            NumberInputDataIndices, NumberOutputButtonCaps, NumberOutputValueCaps,
            NumberOutputDataIndices, NumberFeatureButtonCaps, NumberFeatureValueCaps,
            NumberFeatureDataIndices;
    }

    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    private static extern void HidD_GetHidGuid(out Guid guid);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetAttributes(SafeFileHandle h, ref HIDD_ATTRIBUTES attrs);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]                                        // C out param: raw pointer out
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetPreparsedData(SafeFileHandle h, out nint data);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_FreePreparsedData(nint data);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    private static extern int HidP_GetCaps(nint data, out HIDP_CAPS caps);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetProductString(SafeFileHandle h,
        [Out] byte[] buffer, int length);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetInputReport(SafeFileHandle h,
        [In, Out] byte[] buffer, int length);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_FlushQueue(SafeFileHandle h);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetFeature(SafeFileHandle h,
        [In, Out] byte[] buffer, int length);

    /// <summary>
    /// Describe treats only this status from HidP_GetCaps as success; any other value drops the
    /// collection.
    /// </summary>
    private const int HIDP_STATUS_SUCCESS = 0x00110000;
    private const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
    private const uint FILE_FLAG_OVERLAPPED = 0x40000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true,
        CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        nint security, uint creation, uint flags, nint template);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW",
        CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_Interface_List_Size(out uint len, ref Guid classGuid,
        string deviceId, uint flags);
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW",
        CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_Interface_List(ref Guid classGuid, string deviceId,
        [Out] char[] buffer, uint len, uint flags);

    private const uint CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0;
    /// <summary>
    /// The list call returns this when the buffer is shorter than the current list, which makes
    /// InterfacePaths retry.
    /// </summary>
    private const uint CR_BUFFER_SMALL = 0x1A;

    /* ---- API --------------------------------------------------------- */

    public static List<HidCollectionInfo> Enumerate(params ushort[] vendorIds)
    {
        var found = new List<HidCollectionInfo>();
        HidD_GetHidGuid(out Guid guid);
        foreach (string path in InterfacePaths(guid))
        {
            string lowerPath = path.ToLowerInvariant();
            // The path is lowercased and each id is formatted as four lowercase hex digits, so
            // vendor id 0x46D is matched as "vid_046d". With no vendor ids, Any is false and
            // nothing is returned.
            if (!vendorIds.Any(v => lowerPath.Contains($"vid_{v:x4}"))) continue;
            using SafeFileHandle h = Open(path, 0);
            if (h.IsInvalid) continue;   // access denied etc.
            var info = Describe(h, path);
            if (info != null) found.Add(info);
        }
        return found;
    }

    public static HidDevice? TryOpen(HidCollectionInfo info)
    {
        // Read/write access is needed for both directions, and overlapped mode is required by the
        // async FileStream built in the constructor.
        var h = Open(info.Path, GENERIC_READ | GENERIC_WRITE, overlapped: true);
        if (h.IsInvalid)
        {
            // An invalid handle is still disposed before returning null.
            h.Dispose();
            return null;
        }
        return new HidDevice(h, info);
    }

    /* Output report, padded to the device's advertised length. Returns
       false on timeout/failure instead of hanging. */
    public bool Write(ReadOnlySpan<byte> report)
    {
        // The buffer is the longer of the advertised output length and the report. For example, a
        // 3-byte report with an OutputLength of 20 is sent as 20 bytes, ending in 17 zeros.
        var buf = new byte[Math.Max(Info.OutputLength, report.Length)];
        report.CopyTo(buf);
        try
        {
            // The write is cancelled after 1000 ms and awaited synchronously; cancellation
            // surfaces as OperationCanceledException and is turned into false.
            using var cts = new CancellationTokenSource(1000);
            _stream.WriteAsync(buf, cts.Token).AsTask().GetAwaiter().GetResult();
            return true;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
            return false;
        }
    }

    /* Next input report from the stream, trimmed to what arrived; null on
       timeout/failure. */
    public byte[]? Read(int timeoutMs)
    {
        // The minimum of 1 keeps the buffer non-empty when the collection reports no input length.
        var buf = new byte[Math.Max(Info.InputLength, 1)];
        try
        {
            // The timeout is clamped to at least 1 ms, so zero or negative values neither mean an
            // infinite wait nor throw from the CancellationTokenSource constructor.
            using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
            int n = _stream.ReadAsync(buf, cts.Token).AsTask().GetAwaiter().GetResult();
            // The range copies only the bytes received; a zero-byte read is reported as null.
            return n > 0 ? buf.AsSpan(0, n).ToArray() : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /* Input report via HidD_GetInputReport: first byte is the report id, it's included. */
    public byte[]? GetInputReport(byte reportId)
    {
        var buf = new byte[Math.Max(Info.InputLength, 1)];
        // The first byte selects the report, and the returned buffer keeps the report id at index
        // 0 with the data after it.
        buf[0] = reportId;
        return HidD_GetInputReport(_handle, buf, buf.Length) ? buf : null;
    }

    public byte[]? GetFeature(byte reportId)
    {
        var buf = new byte[Math.Max(Info.FeatureLength, 1)];
        buf[0] = reportId;
        // Same layout as GetInputReport, but sized by the feature length and sent as a feature
        // request.
        return HidD_GetFeature(_handle, buf, buf.Length) ? buf : null;
    }

    /// <summary>
    /// Discards input reports queued for this handle; the result of the call is ignored.
    /// </summary>
    public void Flush() => HidD_FlushQueue(_handle);

    public void Dispose()
    {
        // The stream wraps the same handle, so it is disposed first and the handle after it.
        _stream.Dispose();
        _handle.Dispose();
    }

    /* ---- internals ---------------------------------------------------- */

    private static HidCollectionInfo? Describe(SafeFileHandle h, string path)
    {
        // Size must be set to the struct size before the call for HidD_GetAttributes to fill it.
        var attrs = new HIDD_ATTRIBUTES { Size = Marshal.SizeOf<HIDD_ATTRIBUTES>() };
        if (!HidD_GetAttributes(h, ref attrs)) return null;
        if (!HidD_GetPreparsedData(h, out nint data)) return null;
        // Once preparsed data has been obtained, the finally block frees it on every path,
        // including the early return when the caps query fails.
        try
        {
            if (HidP_GetCaps(data, out HIDP_CAPS caps) != HIDP_STATUS_SUCCESS) return null;
            // The product string is UTF-16, so 256 bytes hold up to 127 characters plus a
            // terminator; the whole buffer is decoded and trailing NULs are trimmed.
            var buf = new byte[256];
            string? product = HidD_GetProductString(h, buf, buf.Length)
                ? Encoding.Unicode.GetString(buf).TrimEnd('\0') : null;
            return new HidCollectionInfo(path, attrs.VendorID, attrs.ProductID,
                caps.UsagePage, caps.Usage, caps.InputReportByteLength,
                caps.OutputReportByteLength, caps.FeatureReportByteLength, product);
        }
        finally { HidD_FreePreparsedData(data); }
    }

    private static IEnumerable<string> InterfacePaths(Guid classGuid)
    {
        // The size query and the list call are separate, so the list can change between them;
        // after three undersized attempts the result is empty.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // A null device id asks for interfaces of every device in the class. A nonzero status
            // or a length of 0 ends the lookup with an empty result.
            if (CM_Get_Device_Interface_List_Size(out uint len, ref classGuid, null!,
                CM_GET_DEVICE_INTERFACE_LIST_PRESENT) != 0 || len == 0)
                return Array.Empty<string>();
            // len counts UTF-16 characters, including the list's terminating NULs.
            var buf = new char[len];
            uint rc = CM_Get_Device_Interface_List(ref classGuid, null!, buf, len,
                CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
            if (rc == CR_BUFFER_SMALL) continue;     // list grew between the calls
            if (rc != 0) return Array.Empty<string>();
            // The list is NUL-separated and ends with an extra NUL, which RemoveEmptyEntries
            // drops.
            return new string(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        return Array.Empty<string>();
    }

    // Overlapped only for the handles kept for IO; probe handles are opened without it.
    private static SafeFileHandle Open(string path, uint access, bool overlapped = false)
        => CreateFile(path, access, FILE_SHARE_READ | FILE_SHARE_WRITE,
            0, OPEN_EXISTING, overlapped ? FILE_FLAG_OVERLAPPED : 0, 0);
}
