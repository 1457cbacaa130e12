using System.Runtime.InteropServices;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Input;

/// <summary>
/// Okno message-only wątku, który je tworzy, odbierające WM_INPUT klawiatur (RIDEV_INPUTSINK — także
/// bez fokusu). Każdy zapis klawiatury idzie do wywołania zwrotnego: klawisz, puszczenie, uchwyt urządzenia.
/// </summary>
internal sealed class RawInputWindow : IDisposable
{
    private const string ClassName = "WelnerexRawInputWindow";

    private readonly Action<int, bool, IntPtr> _onKey;
    /// <summary>
    /// The delegate is kept in a field so the GC cannot collect it while the system still calls it.
    /// </summary>
    private readonly Win32.WndProc _wndProc;
    private nint _hwnd;
    public nint Hwnd => _hwnd;

    public RawInputWindow(Action<int, bool, IntPtr> onKey)
    {
        _onKey = onKey;
        _wndProc = WndProc;

        var instance = Win32.GetModuleHandleW(null);
        var cls = new Win32.WNDCLASS
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = instance,
            lpszClassName = ClassName,
        };
        Win32.RegisterClassW(ref cls);

        _hwnd = Win32.CreateWindowExW(0, ClassName, "welnerex-rawinput", 0, 0, 0, 0, 0,
            Win32.HWND_MESSAGE, nint.Zero, instance, nint.Zero);
        if (_hwnd == nint.Zero)
            throw new InvalidOperationException("Nie udało się utworzyć okna Raw Input (błąd "
                + Marshal.GetLastWin32Error() + ").");
    }

    /// <summary>Rejestruje klawiatury (usage page 1, usage 6) z RIDEV_INPUTSINK do tego okna.</summary>
    public void Register()
    {
        var urzadzenia = new[]
        {
            new Win32.RAWINPUTDEVICE { usUsagePage = 1, usUsage = 6, dwFlags = Win32.RIDEV_INPUTSINK, hwndTarget = _hwnd },
        };
        if (!Win32.RegisterRawInputDevices(urzadzenia, 1, (uint)Marshal.SizeOf<Win32.RAWINPUTDEVICE>()))
            throw new InvalidOperationException("RegisterRawInputDevices nie powiodło się (błąd "
                + Marshal.GetLastWin32Error() + ").");
    }

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == Win32.WM_INPUT)
        {
            var headerSize = (uint)Marshal.SizeOf<Win32.RAWINPUTHEADER>();
            uint size = 0;
            // Two-call pattern: the first call only reports the record size.
            Win32.GetRawInputData(lParam, Win32.RID_INPUT, nint.Zero, ref size, headerSize);
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (Win32.GetRawInputData(lParam, Win32.RID_INPUT, buffer, ref size, headerSize) == size)
                {
                    var header = Marshal.PtrToStructure<Win32.RAWINPUTHEADER>(buffer);
                    if (header.dwType == Win32.RIM_TYPEKEYBOARD)
                    {
                        // RAWKEYBOARD follows the header directly (24 bytes on x64/arm64).
                        var kb = Marshal.PtrToStructure<Win32.RAWKEYBOARD>(buffer + (int)headerSize);
                        _onKey(kb.VKey, (kb.Flags & Win32.RI_KEY_BREAK) != 0, header.hDevice);
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            // DefWindowProc lets the system clean up the raw input record.
            return Win32.DefWindowProcW(hWnd, msg, wParam, lParam);
        }
        if (msg == Win32.WM_DESTROY)
        {
            // Ends the creating thread's message loop.
            Win32.PostQuitMessage(0);
            return nint.Zero;
        }
        return Win32.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hwnd == nint.Zero) return;
        Win32.DestroyWindow(_hwnd);
        _hwnd = nint.Zero;
    }
}
