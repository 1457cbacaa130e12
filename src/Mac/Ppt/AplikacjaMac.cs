/*
 * Describes each presentation program supported on macOS by a short code, display name, the
 * process name Okna.Procesy searches for, its bundle identifier and the Wersja delegate from that
 * program's script class.
 */
using Welnerex.PPTBridge.Mac.Jxa;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>Program prezentacji obsługiwany na macOS: PowerPoint i Keynote.</summary>
internal sealed record AplikacjaMac(string Kod, string Nazwa, string Plik, string Pakiet, Func<string> Wersja)
{
    public static readonly AplikacjaMac PowerPoint = new("powerpoint", "PowerPoint", Okna.Procesy.PowerPoint,
        "com.microsoft.Powerpoint", SkryptyPpt.Wersja);

    /// <summary>
    /// Written as Mac.Keynote because inside this record the simple name Keynote resolves to this
    /// field, not the namespace.
    /// </summary>
    public static readonly AplikacjaMac Keynote = new("keynote", "Keynote", Okna.Procesy.Keynote,
        "com.apple.iWork.Keynote", Mac.Keynote.SkryptyKeynote.Wersja);
}
