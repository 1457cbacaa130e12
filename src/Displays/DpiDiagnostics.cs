using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Displays;

/// <summary>Opis kontekstu DPI procesu do dziennika startu.</summary>
internal static class DpiDiagnostics
{
    /// <summary>Jeden wiersz: świadomość DPI wątku startowego (domyślna procesu) i DPI systemu.</summary>
    public static string OpiszKontekstProcesu()
    {
        var swiadomosc = Win32.GetAwarenessFromDpiAwarenessContext(Win32.GetThreadDpiAwarenessContext());
        var nazwa = swiadomosc switch
        {
            0 => "unaware",
            1 => "systemAware",
            2 => "perMonitorAware",
            _ => "invalid",
        };
        return $"awareness={nazwa} ({swiadomosc}) systemDpi={Win32.GetDpiForSystem()}";
    }
}
