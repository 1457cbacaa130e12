// POWERPNT.exe: a stand-in for PowerPoint, for running the bridge (src/) under Wine on Linux. It is NOT PowerPoint.
// An out-of-process COM server for the ProgID PowerPoint.Application that serves, through IDispatch, only the members
// the bridge calls: it reads the .pptx with OpenXml (slides, size, video shapes), shows a plain "screenClass" window
// for a slide show and keeps its position, and writes blank placeholder pictures for Slide.Export (no rendering).
// Registered in the Wine prefix (see the CLSID below); COM starts it with -Embedding; it runs until Quit or killed.
using System.Runtime.InteropServices;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

namespace PowerPointStandIn;

internal static class Program
{
    /// <summary>CLSID under which the stand-in is registered for PowerPoint.Application.</summary>
    public static readonly Guid Clsid = new("5C2F9E61-7A3B-4D8E-9B14-2E6F0A7C3D95");

    [MTAThread]
    private static int Main()
    {
        Ui.Start();
        var clsid = Clsid;
        var hr = CoRegisterClassObject(ref clsid, new ClassFactory(), 4 /* CLSCTX_LOCAL_SERVER */, 1 /* REGCLS_MULTIPLEUSE */, out var cookie);
        if (hr != 0) { Console.Error.WriteLine($"POWERPNT stand-in: CoRegisterClassObject 0x{hr:X8}"); return 1; }
        Application.Quitting.WaitOne();
        CoRevokeClassObject(cookie);
        return 0;
    }

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(ref Guid clsid, [MarshalAs(UnmanagedType.IUnknown)] object unk, uint context, uint flags, out uint cookie);

    [DllImport("ole32.dll")]
    private static extern int CoRevokeClassObject(uint cookie);
}

[ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IClassFactory
{
    [PreserveSig] int CreateInstance(IntPtr outer, ref Guid iid, out IntPtr result);
    [PreserveSig] int LockServer(bool lockIt);
}

/// <summary>One Application per process, as PowerPoint runs a single instance.</summary>
[ComVisible(true)]
public sealed class ClassFactory : IClassFactory
{
    public int CreateInstance(IntPtr outer, ref Guid iid, out IntPtr result)
    {
        result = IntPtr.Zero;
        if (outer != IntPtr.Zero) return unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION
        var dispatch = Dispatch.For(Application.Instance);
        try { return Marshal.QueryInterface(dispatch, in iid, out result); }
        finally { Marshal.Release(dispatch); }
    }

    public int LockServer(bool lockIt) => 0;
}

/// <summary>
/// The window thread: a user32 message pump for the frame and slide show windows. COM calls arrive on MTA threads and
/// hand window work over with <see cref="Invoke{T}"/> (SendMessage to a message-only helper window).
/// </summary>
internal static class Ui
{
    private const uint WM_DESTROY = 0x0002, WM_PAINT = 0x000F, WM_ERASEBKGND = 0x0014, WM_KEYDOWN = 0x0100, WM_APP = 0x8000;
    private delegate IntPtr WndProcFn(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
    private static readonly WndProcFn Proc = WndProc;
    private static IntPtr _helper;
    private static int _threadId;

    public static void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _threadId = Environment.CurrentManagedThreadId;
            foreach (var cls in new[] { "POWERPNTStandInHelper", "PPTFrameClass", "screenClass" })
                RegisterClassW(new WNDCLASS { lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Proc), lpszClassName = cls, hbrBackground = cls == "PPTFrameClass" ? 16 : 0 });
            _helper = CreateWindowExW(0, "POWERPNTStandInHelper", "", 0, 0, 0, 0, 0, -3 /* HWND_MESSAGE */, 0, 0, 0);
            ready.Set();
            while (GetMessageW(out var msg, 0, 0, 0) > 0) { TranslateMessage(ref msg); DispatchMessageW(ref msg); }
        }) { IsBackground = true, Name = "windows" };
        thread.Start();
        ready.Wait();
    }

    /// <summary>Runs <paramref name="f"/> on the window thread and returns its result.</summary>
    public static T Invoke<T>(Func<T> f)
    {
        if (Environment.CurrentManagedThreadId == _threadId) return f();
        T result = default!;
        Exception? error = null;
        var handle = GCHandle.Alloc(new Action(() => { try { result = f(); } catch (Exception e) { error = e; } }));
        try { SendMessageW(_helper, WM_APP, 0, GCHandle.ToIntPtr(handle)); }
        finally { handle.Free(); }
        return error is null ? result : throw error;
    }

    /// <summary>Top-level window of a class, on the primary monitor when <paramref name="fullScreen"/>.</summary>
    public static IntPtr Create(string cls, string title, bool fullScreen) => Invoke(() => CreateWindowExW(0, cls, title,
        fullScreen ? 0x80000000 /* WS_POPUP */ : 0x00CF0000 /* WS_OVERLAPPEDWINDOW */,
        fullScreen ? 0 : 80, fullScreen ? 0 : 60, fullScreen ? GetSystemMetrics(0) : 1024, fullScreen ? GetSystemMetrics(1) : 720, 0, 0, 0, 0));

    public static void Show(IntPtr hwnd, bool visible, bool activate = false) => Invoke(() =>
    {
        ShowWindow(hwnd, visible ? 5 : 0);
        return activate && SetForegroundWindow(hwnd);
    });

    /// <summary>Under Xvfb without a window manager, Wine waits up to 2 s for a full-screen window to be withdrawn.</summary>
    public static void Destroy(IntPtr hwnd) => Invoke(() => DestroyWindow(hwnd));

    public static void Repaint(IntPtr hwnd) => InvalidateRect(hwnd, 0, true);

    private static IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr w, IntPtr l)
    {
        switch (msg)
        {
            case WM_APP when hwnd == _helper:
                ((Action)GCHandle.FromIntPtr(l).Target!)();
                return 0;
            case WM_KEYDOWN when SlideShowView.ForWindow(hwnd) is { } show:
                show.Key((int)w);
                return 0;
            case WM_ERASEBKGND when SlideShowView.ForWindow(hwnd) is not null:
                return 1;
            case WM_PAINT when SlideShowView.ForWindow(hwnd) is { } show:
                var ps = new byte[72];
                var dc = BeginPaint(hwnd, ps);
                var (text, color) = show.Picture();
                GetClientRect(hwnd, out var r);
                var brush = CreateSolidBrush(color);
                FillRect(dc, ref r, brush);
                DeleteObject(brush);
                SetBkMode(dc, 1);
                SetTextColor(dc, color == 0xFFFFFF ? 0 : 0xFFFFFF);
                DrawTextW(dc, text, -1, ref r, 0x25 /* DT_CENTER|DT_VCENTER|DT_SINGLELINE */);
                EndPaint(hwnd, ps);
                return 0;
            case WM_DESTROY:
                SlideShowView.ForWindow(hwnd)?.End(); // closed by the user (Alt+F4)
                break;
        }
        return DefWindowProcW(hwnd, msg, w, l);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName, lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassW(in WNDCLASS wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowExW(uint exStyle, string cls, string title, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref MSG msg);
    [DllImport("user32.dll")] private static extern IntPtr SendMessageW(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, bool erase);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr hwnd, byte[] ps);
    [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr hwnd, byte[] ps);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out RECT r);
    [DllImport("user32.dll")] private static extern int FillRect(IntPtr dc, ref RECT r, IntPtr brush);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawTextW(IntPtr dc, string text, int len, ref RECT r, uint format);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateSolidBrush(int color);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(IntPtr dc, int mode);
    [DllImport("gdi32.dll")] private static extern int SetTextColor(IntPtr dc, int color);
}
