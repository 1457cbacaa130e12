/*
 * Lists visible top-level windows from the top of the stacking order downward, reading each one's
 * process, class, title, rectangle, minimized state and topmost style into OpisOkna.
 */
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Okna;

internal sealed class Win32OknaSystemu : IOknaSystemu
{
    private const int Limit = 2000;
    private const uint GwHwndNext = 2;
    private const uint WsExTopmost = 0x8;

    public IReadOnlyList<OpisOkna> Wszystkie()
    {
        var lista = new List<OpisOkna>(256);
        // Idziemy wg kolejności nakładania od okna na szczycie.
        var hwnd = Win32.GetTopWindow(nint.Zero);
        var krokow = 0;
        // The walk stops after 2000 handles, hidden ones included, so a very long or changing
        // chain cannot keep it going.
        while (hwnd != nint.Zero && krokow++ < Limit)
        {
            if (Win32.IsWindowVisible(hwnd))
            {
                Win32.GetWindowThreadProcessId(hwnd, out var pid);
                Win32.GetWindowRect(hwnd, out var r);
                // Visible is always true here, since hidden windows are never added.
                lista.Add(new OpisOkna(
                    hwnd,
                    pid,
                    Win32.GetWindowClass(hwnd),
                    Win32.GetWindowTitle(hwnd),
                    r.left,
                    r.top,
                    r.right,
                    r.bottom,
                    true,
                    Win32.IsIconic(hwnd),
                    (Win32.GetExStyle(hwnd) & WsExTopmost) != 0));
            }
            hwnd = Win32.GetWindow(hwnd, GwHwndNext);
        }
        return lista;
    }
}
