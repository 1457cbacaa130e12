using System;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Okna;

/// <summary>
/// Oznacza okno pokazu jako aktywne: wysyła <c>WM_NCACTIVATE</c> i <c>WM_ACTIVATE</c> z <c>wParam=WA_ACTIVE</c>.
/// </summary>
/// <remarks>
/// SendMessageTimeoutW z limitem 200 ms i SMTO_ABORTIFHUNG — zablokowany PowerPoint nie zatrzymuje wywołującego.
/// </remarks>
internal static class AktywnoscPokazu
{
    private static readonly nint WA_ACTIVE = new(1);
    private const uint WM_ACTIVATE = 0x0006;
    private const uint WM_NCACTIVATE = 0x0086;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const uint LIMIT_MS = 200;

    public static bool Zglos(nint pokaz)
    {
        // Non-client activation is sent first, then WM_ACTIVATE; each call may wait up to 200 ms.
        var wynikNcActivate = Win32.SendMessageTimeoutW(pokaz, WM_NCACTIVATE, WA_ACTIVE, IntPtr.Zero, SMTO_ABORTIFHUNG, LIMIT_MS, out _);
        var wynikActivate = Win32.SendMessageTimeoutW(pokaz, WM_ACTIVATE, WA_ACTIVE, IntPtr.Zero, SMTO_ABORTIFHUNG, LIMIT_MS, out _);
        // True only when both sends got a non-zero result; a timeout or hung window returns zero,
        // so the result is false.
        return wynikNcActivate != IntPtr.Zero && wynikActivate != IntPtr.Zero;
    }
}
