/*
 * Declares the native Windows surface the bridge calls (user32 windows, messages, hooks, Raw
 * Input, monitors, DPI; kernel32 module, thread and file handles; hid.dll device strings) as
 * P/Invoke signatures plus blittable or Unicode-marshalled structs whose field order mirrors the
 * native layouts. Callers fill the structs, pass them by ref or out, and read results back. Three
 * small wrappers hide the StringBuilder and pointer-sized plumbing for class name, title and
 * extended style. Delegates handed to native code must stay referenced by the caller for as long
 * as Windows may call them, or the garbage collector can reclaim them.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Welnerex.PPTBridge.Interop;

/// <summary>Importy user32/kernel32/hid używane przez sidecar (okna, komunikaty, Raw Input, hook
/// klawiatury, monitory, HID).</summary>
internal static class Win32
{
    /// <summary>
    /// Coordinates are signed, so monitors left of or above the primary one have negative values;
    /// Width and Height are plain differences, e.g. left -1920, right 0 gives Width 1920.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
        public readonly int Width => right - left;
        public readonly int Height => bottom - top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// Field order and pointer-sized members must match the native MSG exactly, because GetMessageW
    /// and PeekMessageW write into it directly; lPrivate is the trailing native field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
        public uint lPrivate;
    }

    /// <summary>
    /// Callback shapes for window procedures, the low-level keyboard hook and monitor enumeration;
    /// each instance passed out must outlive its registration.
    /// </summary>
    public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);
    public delegate nint HookProc(int nCode, nint wParam, nint lParam);
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    /// <summary>
    /// lpfnWndProc is a raw pointer, so a WndProc delegate has to be turned into a function pointer
    /// and kept alive by the caller; CharSet.Unicode makes the class-name string marshal as UTF-16
    /// for RegisterClassW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASS
    {
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    /// <summary>
    /// With WH_KEYBOARD_LL, lParam points at this struct; flags can be masked with LLKHF_INJECTED
    /// to tell synthesized keystrokes from physical ones.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICELIST
    {
        public nint hDevice;
        public uint dwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }

    /// <summary>
    /// hDevice and wParam are pointer-sized, so the header is larger in a 64-bit process; the
    /// headerSize passed to GetRawInputData should come from Marshal.SizeOf of this struct, not a
    /// constant.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public nint hDevice;
        public nint wParam;
    }

    /// <summary>
    /// Flags &amp; RI_KEY_BREAK is non-zero for a key release and zero for a press.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RID_DEVICE_INFO_KEYBOARD
    {
        public uint dwType;
        public uint dwSubType;
        public uint dwKeyboardMode;
        public uint dwNumberOfFunctionKeys;
        public uint dwNumberOfIndicators;
        public uint dwNumberOfKeysTotal;
    }

    /// <summary>
    /// Only the keyboard variant of the native union is declared; cbSize must be set to the size of
    /// this struct before a RIDI_DEVICEINFO query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RID_DEVICE_INFO
    {
        public uint cbSize;
        public uint dwType;
        public RID_DEVICE_INFO_KEYBOARD keyboard;
    }

    /// <summary>
    /// szDevice is marshalled as a fixed 32-character inline buffer; cbSize must equal
    /// Marshal.SizeOf of this struct so GetMonitorInfoW fills the extended form.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// Pseudo-handles rather than real windows: HWND_MESSAGE as a parent makes a message-only
    /// window, and the other three are insert-after positions for SetWindowPos.
    /// </summary>
    public static readonly nint HWND_MESSAGE = new(-3);
    public static readonly nint HWND_BOTTOM = new(1);
    public static readonly nint HWND_TOPMOST = new(-1);
    public static readonly nint HWND_NOTOPMOST = new(-2);
    /// <summary>
    /// CreateFileW signals failure with this value, not with zero, so its result must be compared
    /// against it.
    /// </summary>
    public static readonly nint INVALID_HANDLE_VALUE = new(-1);

    /// <summary>
    /// SWP_ values are bit flags and are combined with bitwise OR.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint GW_HWNDNEXT = 2;
    public const int GWL_EXSTYLE = -20;
    public const int SW_SHOWMINNOACTIVE = 7;

    public const int WH_KEYBOARD_LL = 13;
    public const uint LLKHF_INJECTED = 0x10;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const uint WM_INPUT = 0x00FF;
    public const uint WM_DESTROY = 0x0002;

    public const uint RIM_TYPEKEYBOARD = 1;
    public const uint RIDI_DEVICENAME = 0x20000007;
    public const uint RIDI_DEVICEINFO = 0x2000000b;
    public const uint RID_INPUT = 0x10000003;
    public const uint RIDEV_INPUTSINK = 0x00000100;
    public const ushort RI_KEY_BREAK = 1;

    public const uint FILE_SHARE_READ = 0x1;
    public const uint FILE_SHARE_WRITE = 0x2;
    public const uint OPEN_EXISTING = 3;
    public const uint MONITORINFOF_PRIMARY = 1;

    /// <summary>
    /// The result is signed; a negative value (high bit set) means the key is down at the moment of
    /// the call.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassW(ref WNDCLASS cls);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowExW(uint exStyle, string className, string? windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")] public static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? name);

    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Returns int, not bool: 0 means WM_QUIT was retrieved and -1 means an error, so a loop
    /// testing only for non-zero would spin on -1.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool PeekMessageW(out MSG msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] public static extern nint DispatchMessageW(ref MSG msg);
    [DllImport("user32.dll")] public static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// Delivery fails unless the target thread already has a message queue.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool PostThreadMessageW(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll")]
    public static extern nint SendMessageTimeoutW(nint hwnd, uint msg, nint wParam, nint lParam, uint flags,
        uint timeoutMs, out nint result);

    /// <summary>
    /// SetLastError lets a zero handle be explained through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookExW(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    /// <summary>
    /// A hook procedure passes events on through this call so other hooks in the chain still see
    /// them.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetTopWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern uint GetDpiForSystem();
    [DllImport("user32.dll")] public static extern nint GetThreadDpiAwarenessContext();
    [DllImport("user32.dll")] public static extern int GetAwarenessFromDpiAwarenessContext(nint context);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtrW(nint hwnd, int index);

    /// <summary>
    /// Returns an empty string both when the call fails and when nothing is copied; names longer
    /// than 255 characters are truncated.
    /// </summary>
    public static string GetWindowClass(nint hwnd)
    {
        var sb = new StringBuilder(256);
        return GetClassNameW(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>
    /// An empty string covers a window without a title and a failed call alike; titles beyond 511
    /// characters are cut off.
    /// </summary>
    public static string GetWindowTitle(nint hwnd)
    {
        var sb = new StringBuilder(512);
        return GetWindowTextW(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>
    /// The unchecked cast keeps only the low 32 bits of the pointer-sized value, where the extended
    /// style bits are held.
    /// </summary>
    public static uint GetExStyle(nint hwnd) => unchecked((uint)GetWindowLongPtrW(hwnd, GWL_EXSTYLE));

    /// <summary>
    /// The callback runs synchronously for each monitor before this call returns; returning false
    /// from it stops the enumeration.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEX info);

    /// <summary>
    /// Two-call pattern: a null list with count returns the number of devices, then a sized array
    /// is filled; size is the struct size of one entry.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetRawInputDeviceList([In, Out] RAWINPUTDEVICELIST[]? list, ref uint count, uint size);

    /// <summary>
    /// data is a raw buffer; for RIDI_DEVICENAME size is counted in characters, for RIDI_DEVICEINFO
    /// in bytes.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetRawInputDeviceInfoW(nint hDevice, uint command, nint data, ref uint size);

    /// <summary>
    /// An entry with RIDEV_INPUTSINK needs a non-zero hwndTarget, so input still arrives when that
    /// window is not in the foreground.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    /// <summary>
    /// With a null data pointer the call only reports the required size, so callers allocate and
    /// call again.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetRawInputData(nint hRawInput, uint command, nint data, ref uint size, uint headerSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateFileW(string path, uint access, uint share, nint security, uint creation,
        uint flags, nint template);

    [DllImport("kernel32.dll")] public static extern bool CloseHandle(nint handle);

    /// <summary>
    /// BOOLEAN is one byte, hence U1 marshalling; the length argument is a size in bytes, not
    /// characters.
    /// </summary>
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)] // BOOLEAN (1 bajt)
    public static extern bool HidD_GetProductString(nint device, StringBuilder buffer, int length);

    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)] // BOOLEAN (1 bajt)
    public static extern bool HidD_GetManufacturerString(nint device, StringBuilder buffer, int length);

    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)] // BOOLEAN (1 bajt)
    public static extern bool HidD_GetSerialNumberString(nint device, StringBuilder buffer, int length);
}
