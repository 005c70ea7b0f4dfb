/*
 * Stand-in for the WinRT Bluetooth and GATT types that BlueBat calls (Windows supplies the real
 * ones). Devices come from the device data file that the cfgmgr32 stand-in also serves, named by
 * BLUEBAT_DEVICES: a node line whose instance id ends in a device's address gives its connection
 * state (Connected=1) and, for a low-energy node, its GATT Battery Level (Gatt=NN).
 */
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>A started asynchronous operation with a result.</summary>
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    internal sealed class AsyncOperation<TResult>(Func<TResult> work) : IAsyncOperation<TResult>
    {
        public Task<TResult> Task { get; } = System.Threading.Tasks.Task.Run(work);
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>The operation as a task that stops waiting when the token fires.</summary>
        public static async Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<TResult>();
            using (token.Register(() => cancelled.TrySetCanceled(token)))
                return await await Task.WhenAny(operation.Task, cancelled.Task).ConfigureAwait(false);
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Cached, Uncached }

    /// <summary>The node lines of the device data file that belong to one address.</summary>
    internal static class DeviceData
    {
        public static List<Dictionary<string, string>> Nodes(ulong address, bool lowEnergy)
        {
            var hex = address.ToString("X12");
            var path = Environment.GetEnvironmentVariable("BLUEBAT_DEVICES");
            var nodes = new List<Dictionary<string, string>>();
            if (path is null || !File.Exists(path)) return nodes;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('|').Select(p => p.Trim()).ToArray();
                if (!parts[0].StartsWith("node ", StringComparison.Ordinal)) continue;
                var id = parts[0].Substring(5).Trim();
                if (id.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase) == lowEnergy) continue;
                if (!Regex.IsMatch(id, $@"(?:_|&){hex}(?:_C[0-9A-F]+)?(?:\\|$)", RegexOptions.IgnoreCase)) continue;
                var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var part in parts.Skip(1))
                {
                    var eq = part.IndexOf('=');
                    if (eq > 0) properties[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                }
                if (!properties.TryGetValue("Present", out var present) || present != "0") nodes.Add(properties);
            }
            return nodes;
        }

        public static BluetoothConnectionStatus Status(List<Dictionary<string, string>> nodes) =>
            nodes.Any(n => n.TryGetValue("Connected", out var c) && c == "1")
                ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
    }

    /// <summary>A classic device; null when the file has no classic node for the address.</summary>
    public sealed class BluetoothDevice : IDisposable
    {
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public static IAsyncOperation<BluetoothDevice?> FromBluetoothAddressAsync(ulong address) =>
            new AsyncOperation<BluetoothDevice?>(() => DeviceData.Nodes(address, lowEnergy: false) is { Count: > 0 } nodes
                ? new BluetoothDevice { ConnectionStatus = DeviceData.Status(nodes) } : null);

        public void Dispose() { }
    }

    /// <summary>A low-energy device; null when the file has no LE node for the address.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private List<Dictionary<string, string>> _nodes = [];

        public BluetoothConnectionStatus ConnectionStatus => DeviceData.Status(_nodes);

        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address) =>
            new AsyncOperation<BluetoothLEDevice?>(() => DeviceData.Nodes(address, lowEnergy: true) is { Count: > 0 } nodes
                ? new BluetoothLEDevice { _nodes = nodes } : null);

        /// <summary>The Battery Service when a node gives a Gatt level; unreachable while disconnected.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid uuid, BluetoothCacheMode mode) =>
            new AsyncOperation<GattDeviceServicesResult>(() =>
            {
                if (ConnectionStatus != BluetoothConnectionStatus.Connected)
                    return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []);
                var levels = uuid == GattServiceUuids.Battery
                    ? _nodes.Where(n => n.ContainsKey("Gatt")).Select(n => byte.Parse(n["Gatt"])).ToList() : [];
                return new GattDeviceServicesResult(GattCommunicationStatus.Success,
                    levels.Select(level => new GattDeviceService(level)).ToList());
            });

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    public static class GattServiceUuids
    {
        public static Guid Battery { get; } = new("0000180f-0000-1000-8000-00805f9b34fb");
    }

    public static class GattCharacteristicUuids
    {
        public static Guid BatteryLevel { get; } = new("00002a19-0000-1000-8000-00805f9b34fb");
    }

    public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattDeviceService> Services => services;
    }

    public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattCharacteristic> Characteristics => characteristics;
    }

    public sealed class GattReadResult(GattCommunicationStatus status, IBuffer value)
    {
        public GattCommunicationStatus Status => status;
        public IBuffer Value => value;
    }

    /// <summary>The Battery Service, holding the one Battery Level characteristic.</summary>
    public sealed class GattDeviceService(byte level) : IDisposable
    {
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid uuid, Windows.Devices.Bluetooth.BluetoothCacheMode mode) =>
            new AsyncOperation<GattCharacteristicsResult>(() => new GattCharacteristicsResult(GattCommunicationStatus.Success,
                uuid == GattCharacteristicUuids.BatteryLevel ? [new GattCharacteristic(level)] : []));

        public void Dispose() { }
    }

    public sealed class GattCharacteristic(byte level)
    {
        public IAsyncOperation<GattReadResult> ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode mode) =>
            new AsyncOperation<GattReadResult>(() => new GattReadResult(GattCommunicationStatus.Success, new Windows.Storage.Streams.Buffer([level])));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes => bytes;
        public uint Length => (uint)bytes.Length;
    }

    /// <summary>Reads a buffer's bytes in order.</summary>
    public sealed class DataReader
    {
        private readonly byte[] _bytes;
        private int _next;

        private DataReader(byte[] bytes) => _bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new(((Windows.Storage.Streams.Buffer)buffer).Bytes);

        public byte ReadByte() => _bytes[_next++];
    }
}
