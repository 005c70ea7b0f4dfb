/*
 * Hosts one bitmap as a layered child window inside a given taskbar window. SetContent copies a
 * premultiplied-ARGB bitmap into a top-down DIB section and hands it to UpdateLayeredWindow, which
 * both paints the window and sets its size; MoveTo only moves it, so size comes solely from
 * SetContent. WndProc refuses activation and turns mouse messages into Clicked and Hover events,
 * with leave tracking set up again after each leave.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BlueBat.Overlay;

/// <summary>
/// Layered child window that hosts the battery strip on the taskbar.
///
/// Lifetime is tied to the taskbar: if the taskbar window is destroyed (e.g. Explorer
/// restarted), its child windows go with it and <see cref="IsAlive"/>
/// turns false, so the controller knows to re-create it.
/// </summary>
internal sealed class OverlayWindow : NativeWindow, IDisposable
{
    private bool _tracking;

    public nint Parent { get; }

    public Size CurrentSize { get; private set; }

    public event Action<MouseButtons>? Clicked;
    public event Action<bool>? Hover;

    public OverlayWindow(nint taskbar)
    {
        Parent = taskbar;
        var cp = new CreateParams
        {
            Caption = "BlueBat overlay",
            Parent = taskbar,
            Style = 0x44000000,  // WS_CHILD | WS_CLIPSIBLINGS; MoveTo shows it
            ExStyle = Native.WS_EX_NOACTIVATE | Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW,
            X = 0, Y = 0, Width = 1, Height = 1
        };
        // The window starts at 1×1 and only takes its real size from SetContent.
        CreateHandle(cp);
    }

    /// <summary>False once the taskbar was destroyed out from under us.</summary>
    public bool IsAlive => Handle != IntPtr.Zero && Native.IsWindow(Handle) && Native.GetParent(Handle) == Parent;

    /// <summary>
    /// Pixels must be premultiplied for AC_SRC_ALPHA, so the bits are locked as Format32bppPArgb,
    /// which the renderer already produces.
    /// </summary>
    public unsafe void SetContent(Bitmap bmp)
    {
        if (Handle == IntPtr.Zero) return;
        int width = bmp.Width, height = bmp.Height;

        var info = new Native.BITMAPINFOHEADER
        {
            biSize = (uint)sizeof(Native.BITMAPINFOHEADER),
            biWidth = width,
            biHeight = -height,   // top-down DIB so the rows copy straight across
            biPlanes = 1,
            biBitCount = 32
        };

        IntPtr memDc = Native.CreateCompatibleDC(IntPtr.Zero);
        IntPtr hBitmap = Native.CreateDIBSection(memDc, in info, 0, out IntPtr bits, IntPtr.Zero, 0);
        IntPtr oldBmp = Native.SelectObject(memDc, hBitmap);
        try
        {
            var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                unsafe
                {
                    // The source stride may differ from the packed width·4 rows of the 32-bit DIB,
                    // so rows are copied one at a time.
                    for (int y = 0; y < height; y++)
                        Buffer.MemoryCopy((void*)(data.Scan0 + y * data.Stride),
                                          (void*)(bits + y * width * 4),
                                          width * 4, width * 4);
                }
            }
            finally { bmp.UnlockBits(data); }

            var size = new Native.SIZE { Cx = width, Cy = height };
            var source = new Native.POINT();
            var blend = new Native.BLENDFUNCTION { BlendOp = Native.AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = Native.AC_SRC_ALPHA };
            // With no destination point given, UpdateLayeredWindow keeps the current position and
            // changes only the size and the pixels.
            if (!Native.UpdateLayeredWindow(Handle, IntPtr.Zero, IntPtr.Zero, in size, memDc, in source, 0, in blend, Native.ULW_ALPHA))
            {
                Log.Write($"UpdateLayeredWindow failed: {Marshal.GetLastPInvokeError()}");
                return;
            }
            // Set only after a successful update, so it always matches what is on screen.
            CurrentSize = new Size(width, height);
        }
        finally
        {
            // The original bitmap is selected back before the DIB section and DC are deleted.
            Native.SelectObject(memDc, oldBmp);
            Native.DeleteObject(hBitmap);
            Native.DeleteDC(memDc);
        }
    }

    /// <summary>
    /// Brings the overlay to the top of the taskbar's child windows and shows it, keeping the size
    /// set by SetContent.
    /// </summary>
    public void MoveTo(Point location) =>
        Native.SetWindowPos(Handle, Native.HWND_TOP, location.X, location.Y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | 0x0040 /* SWP_SHOWWINDOW */);

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case Native.WM_MOUSEACTIVATE:
                m.Result = (IntPtr)Native.MA_NOACTIVATE;   // never steal focus from the taskbar
                return;
            case Native.WM_LBUTTONUP:
                Clicked?.Invoke(MouseButtons.Left);
                break;
            case Native.WM_RBUTTONUP:
                Clicked?.Invoke(MouseButtons.Right);
                break;
            case Native.WM_MOUSEMOVE:
                // Leave tracking is one-shot: Hover(true) fires on the first move after each
                // WM_MOUSELEAVE, which clears the flag and fires Hover(false).
                if (!_tracking)
                {
                    var tme = new Native.TRACKMOUSEEVENT
                    {
                        cbSize = (uint)Marshal.SizeOf<Native.TRACKMOUSEEVENT>(),
                        dwFlags = Native.TME_LEAVE,
                        hwndTrack = Handle
                    };
                    _tracking = Native.TrackMouseEvent(ref tme);
                    Hover?.Invoke(true);
                }
                break;
            case Native.WM_MOUSELEAVE:
                _tracking = false;
                Hover?.Invoke(false);
                break;
        }
        // Every message except WM_MOUSEACTIVATE, which returns early, still reaches default
        // handling.
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // After DestroyWindow the handle is zero, so a second Dispose does nothing. DestroyHandle
        // isn't used: Mono supports it only for a control's window.
        if (Handle != IntPtr.Zero)
            Native.DestroyWindow(Handle);
    }
}
