/*
 * The window half of the stand-in desktop: answers the window calls of the native user32
 * stand-in (stubs/native/win32.c) for the Windows Forms windows of this process. Lookups and class
 * names come from the controls (the class name is AccessibleDescription), rects from Mono's record
 * of each window, and moves, showing and destroying go through Mono's window driver, XplatUI, both
 * reached by reflection; a bare NativeWindow, which Mono handles only as a control's, is given a
 * stand-in control. A layered window's bitmap, blended over its parent's colour, becomes the X
 * window's background, so the X server keeps it painted.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace BlueBat.Desktop;

internal static class WindowCalls
{
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    private delegate nint NextFn(nint parent, nint after);
    private delegate int ClassNameFn(nint hwnd, nint name, int max);
    private delegate nint ParentFn(nint hwnd);
    private delegate bool RectFn(nint hwnd, bool client, out Rect rect);
    private delegate bool WindowFn(nint hwnd);
    private delegate bool SetPosFn(nint hwnd, int x, int y, int cx, int cy, uint flags);
    private delegate bool LayeredFn(nint hwnd, int cx, int cy, nint bits, int stride);

    /// <summary>The calls in the order of win32.c's desktop_t.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Calls
    {
        public NextFn Next;
        public ClassNameFn ClassName;
        public ParentFn Parent;
        public RectFn Rect;
        public WindowFn Visible;
        public SetPosFn SetPos;
        public LayeredFn Layered;
        public WindowFn Destroy;
    }

    /// <summary>Held for the life of the process, so the delegates native code calls stay alive.</summary>
    private static Calls _calls;

    [DllImport("libwin32stub.so")]
    private static extern void DesktopAttach(in Calls calls);

    /// <summary>Hands the calls to the native stand-in; from then on it sees this process's windows.</summary>
    public static void Attach()
    {
        _calls = new Calls
        {
            Next = Next, ClassName = ClassName, Parent = h => GetParent(h, false), Rect = GetRect,
            Visible = h => IsVisible(h), SetPos = SetPos, Layered = Layered, Destroy = Destroy,
        };
        DesktopAttach(in _calls);
    }

    // Mono's window driver (XplatUI) and its record of each window (Hwnd), internal to System.Windows.Forms.
    private static readonly Assembly Forms = typeof(Control).Assembly;
    private static readonly Func<nint, object?> ObjectFromHandle = Internal<Func<nint, object?>>("Hwnd", "ObjectFromHandle");
    private static readonly Func<nint, bool, nint> GetParent = Internal<Func<nint, bool, nint>>("XplatUI", "GetParent");
    private static readonly Action<nint, int, int, int, int> SetWindowPos = Internal<Action<nint, int, int, int, int>>("XplatUI", "SetWindowPos");
    private static readonly Func<nint, nint, bool, bool, bool> SetZOrder = Internal<Func<nint, nint, bool, bool, bool>>("XplatUI", "SetZOrder");
    private static readonly Func<nint, bool, bool, bool> SetVisible = Internal<Func<nint, bool, bool, bool>>("XplatUI", "SetVisible");
    private static readonly Func<nint, bool> IsVisible = Internal<Func<nint, bool>>("XplatUI", "IsVisible");
    private static readonly Action<nint> DestroyWindow = Internal<Action<nint>>("XplatUI", "DestroyWindow");
    private static readonly Action<NativeWindow> RemoveFromTable = Internal<Action<NativeWindow>>("NativeWindow", "RemoveFromTable");

    private static T Internal<T>(string type, string name) where T : Delegate
    {
        var parameters = typeof(T).GetMethod("Invoke")!.GetParameters().Select(p => p.ParameterType).ToArray();
        var method = Forms.GetType("System.Windows.Forms." + type, true)!
            .GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null)!;
        return (T)Delegate.CreateDelegate(typeof(T), method);
    }

    private static T Field<T>(object window, string name) =>
        (T)window.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

    private static Rectangle ClientArea(object window) => (Rectangle)window.GetType().GetProperty("ClientRect")!.GetValue(window)!;

    /// <summary>Where a window's client area starts on the screen, from Mono's record of it and its parents.</summary>
    private static Point ClientOrigin(object? window)
    {
        var origin = Point.Empty;
        for (; window is not null; window = Field<object?>(window, "parent"))
            origin.Offset(Field<int>(window, "x") + ClientArea(window).X, Field<int>(window, "y") + ClientArea(window).Y);
        return origin;
    }

    /// <summary>
    /// Under Mono, Control.FromHandle throws for the window of a bare NativeWindow (such as BlueBat's
    /// overlay), and the driver looks up as a control's every window it moves or that the X server
    /// reports moved. Such a window is given a stand-in control, which takes its place in Mono's
    /// window table and passes each message on to it unchanged.
    /// </summary>
    private static void Adopt(nint hwnd)
    {
        if (NativeWindow.FromHandle(hwnd) is not { } window || window.GetType().DeclaringType == typeof(Control)) return;
        var host = (NativeWindow)typeof(Control).GetField("window", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(new Host(window))!;
        RemoveFromTable(window);
        host.AssignHandle(hwnd);
    }

    private sealed class Host(NativeWindow window) : Control
    {
        private static readonly MethodInfo WindowProc = typeof(NativeWindow).GetMethod("WndProc",
            BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(Message).MakeByRefType()], null)!;

        protected override void WndProc(ref Message m)
        {
            object[] args = [m];
            WindowProc.Invoke(window, args);
            m = (Message)args[0];
        }
    }

    /// <summary>The window after <paramref name="after"/> among the top-level forms or a control's children.</summary>
    private static nint Next(nint parent, nint after)
    {
        var windows = parent == 0 ? Application.OpenForms.Cast<Control>() : Control.FromHandle(parent)?.Controls.Cast<Control>() ?? [];
        var handles = windows.Where(c => c.IsHandleCreated).Select(c => c.Handle).ToList();
        int index = handles.IndexOf(after) + 1;
        return index < handles.Count ? handles[index] : 0;
    }

    /// <summary>The class name, as the UI Automation stand-in reads it; empty for a window that is not a control.</summary>
    private static int ClassName(nint hwnd, nint name, int max)
    {
        var control = Control.FromHandle(hwnd);
        string text = control is null ? "" : control.AccessibleDescription ?? control.GetType().Name;
        text = text.Substring(0, Math.Min(text.Length, max - 1));
        Marshal.Copy((text + "\0").ToCharArray(), 0, name, text.Length + 1);
        return text.Length;
    }

    /// <summary>Mono keeps a window's position in its parent's client area (the screen for a top-level one).</summary>
    private static bool GetRect(nint hwnd, bool client, out Rect rect)
    {
        rect = default;
        if (ObjectFromHandle(hwnd) is not { } window) return false;
        Adopt(hwnd);
        var bounds = client
            ? new Rectangle(ClientOrigin(window), ClientArea(window).Size)
            : new Rectangle(Field<int>(window, "x"), Field<int>(window, "y"), Field<int>(window, "width"), Field<int>(window, "height"));
        if (!client) bounds.Offset(ClientOrigin(Field<object?>(window, "parent")));
        rect = new Rect { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
        return true;
    }

    private static bool SetPos(nint hwnd, int x, int y, int cx, int cy, uint flags)
    {
        var window = ObjectFromHandle(hwnd)!;
        if ((flags & SWP_NOMOVE) != 0) (x, y) = (Field<int>(window, "x"), Field<int>(window, "y"));
        if ((flags & SWP_NOSIZE) != 0) (cx, cy) = (Field<int>(window, "width"), Field<int>(window, "height"));
        SetWindowPos(hwnd, x, y, cx, cy);
        if ((flags & SWP_NOZORDER) == 0) SetZOrder(hwnd, 0, true, false);
        if ((flags & (SWP_SHOWWINDOW | SWP_HIDEWINDOW)) != 0) SetVisible(hwnd, (flags & SWP_SHOWWINDOW) != 0, false);
        return true;
    }

    private static bool Destroy(nint hwnd)
    {
        DestroyWindow(hwnd);
        return true;
    }

    /// <summary>
    /// Sizes the window to the bitmap, blends the premultiplied pixels over the parent's colour
    /// (X windows here have no alpha) and makes the result the window's background.
    /// </summary>
    private static bool Layered(nint hwnd, int cx, int cy, nint bits, int stride)
    {
        SetPos(hwnd, 0, 0, cx, cy, SWP_NOMOVE | SWP_NOZORDER);
        int under = (Control.FromHandle(GetParent(hwnd, false))?.BackColor ?? Color.Black).ToArgb();
        var pixels = new int[cx * cy];
        for (int y = 0; y < cy; y++)
            for (int x = 0; x < cx; x++)
            {
                int p = Marshal.ReadInt32(bits, (y * stride + x) * 4), alpha = (p >> 24) & 0xFF;
                pixels[y * cx + x] = Blend(p, under, alpha, 16) | Blend(p, under, alpha, 8) | Blend(p, under, alpha, 0);
            }
        X11.SetBackground(hwnd, pixels, cx, cy);
        return true;
    }

    /// <summary>One channel of a premultiplied pixel laid over an opaque one.</summary>
    private static int Blend(int source, int under, int alpha, int shift) =>
        (((source >> shift) & 0xFF) + ((under >> shift) & 0xFF) * (255 - alpha) / 255) << shift;

    /// <summary>Xlib on a connection of its own; X window ids are the same on every connection.</summary>
    private static class X11
    {
        private static readonly nint Display = XOpenDisplay(0);

        public static void SetBackground(nint window, int[] pixels, int width, int height)
        {
            int screen = XDefaultScreen(Display);
            uint depth = (uint)XDefaultDepth(Display, screen);
            var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            nint image = XCreateImage(Display, XDefaultVisual(Display, screen), depth, 2 /* ZPixmap */, 0,
                pinned.AddrOfPinnedObject(), (uint)width, (uint)height, 32, width * 4);
            nint pixmap = XCreatePixmap(Display, window, (uint)width, (uint)height, depth);
            XPutImage(Display, pixmap, XDefaultGC(Display, screen), image, 0, 0, 0, 0, (uint)width, (uint)height);
            XFree(image);  // the structure only: the pixels are the managed array
            pinned.Free();
            XSetWindowBackgroundPixmap(Display, window, pixmap);
            XFreePixmap(Display, pixmap);
            XClearWindow(Display, window);
            XFlush(Display);
        }

        [DllImport("libX11")] private static extern nint XOpenDisplay(nint name);
        [DllImport("libX11")] private static extern int XDefaultScreen(nint display);
        [DllImport("libX11")] private static extern int XDefaultDepth(nint display, int screen);
        [DllImport("libX11")] private static extern nint XDefaultVisual(nint display, int screen);
        [DllImport("libX11")] private static extern nint XDefaultGC(nint display, int screen);
        [DllImport("libX11")] private static extern nint XCreateImage(nint display, nint visual, uint depth, int format, int offset,
            nint data, uint width, uint height, int pad, int bytesPerLine);
        [DllImport("libX11")] private static extern nint XCreatePixmap(nint display, nint drawable, uint width, uint height, uint depth);
        [DllImport("libX11")] private static extern int XPutImage(nint display, nint drawable, nint gc, nint image,
            int srcX, int srcY, int destX, int destY, uint width, uint height);
        [DllImport("libX11")] private static extern int XFree(nint data);
        [DllImport("libX11")] private static extern int XSetWindowBackgroundPixmap(nint display, nint window, nint pixmap);
        [DllImport("libX11")] private static extern int XFreePixmap(nint display, nint pixmap);
        [DllImport("libX11")] private static extern int XClearWindow(nint display, nint window);
        [DllImport("libX11")] private static extern int XFlush(nint display);
    }
}
