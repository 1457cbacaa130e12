using System;
using System.Collections.Generic;
using System.Text;

namespace Welnerex.PPTBridge.Preflight;

/// Indeks zainstalowanych czcionek systemu Windows. Preflight porownuje nazwy czcionek zadeklarowane w
/// prezentacji z ta lista, zeby ostrzec, gdy PowerPoint zacznie wyswietlac prezentacje w czcionce zastepczej.
///
/// <para>Dopasowanie: dokladne, wielkoscia liter obojetne; potem po samych literach i cyfrach; potem rodzina
/// bazowa bez sufiksu stylu ("Helvetica-Bold" pasuje do "Helvetica"); na koncu przedrostek nazwy ucietej do
/// limitu GDI. Pusta lub nieczytelna nazwa czcionki nie jest mocnym dowodem braku, wiec taki przypadek nie
/// produkuje bledu.</para>
internal sealed class SystemFontIndex {
    private readonly HashSet<string> _dokladne;
    private readonly HashSet<string> _zgniecione;
    private readonly List<string> _ucietePrzedrostki;

    // Limit dlugosci nazwy czcionki w API w stylu GDI wynosi 31 znakow (LF_FACESIZE-1). Nazwa dokladnie tej
    // dlugosci mogla zostac ucieta, wiec sluzy tez jako przedrostek prawdziwej nazwy.
    private const int LimitGdi = 31;

    /// <summary>
    /// For each name the index keeps the trimmed form, the squashed form and that form's base
    /// family. Example: installing only "Arial Bold" stores "Arial Bold", "arialbold" and "arial",
    /// so a deck asking for plain "Arial" still matches. Names that are empty after trimming are
    /// skipped.
    /// </summary>
    public SystemFontIndex(IEnumerable<string> zainstalowane) {
        _dokladne = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ordinal comparison is enough here because Zgniec has already lowercased every entry.
        _zgniecione = new HashSet<string>(StringComparer.Ordinal);
        _ucietePrzedrostki = [];
        foreach (var nazwa in zainstalowane) {
            var surowa = nazwa?.Trim() ?? string.Empty;
            if (surowa.Length == 0) continue;
            _dokladne.Add(surowa);
            var zgnieciona = Zgniec(surowa);
            if (zgnieciona.Length == 0) continue;
            _zgniecione.Add(zgnieciona);
            var rodzina = BezStylu(zgnieciona);
            if (rodzina.Length > 0) _zgniecione.Add(rodzina);
            // The length test uses the trimmed raw name, not the squashed one, because the
            // 31-character limit applies to the name as written.
            if (surowa.Length == LimitGdi) _ucietePrzedrostki.Add(zgnieciona);
        }
    }

    /// Czy wsrod zainstalowanych czcionek jest <paramref name="nazwaZPliku"/> (dopasowanie bez wzgledu na wielkosc liter). Pusty zapis daje <c>true</c>, bo nie ma czego sprawdzac.
    public bool Ma(string? nazwaZPliku) {
        var nazwa = nazwaZPliku?.Trim() ?? string.Empty;
        if (nazwa.Length == 0) return true;
        if (_dokladne.Contains(nazwa)) return true;

        var zgnieciona = Zgniec(nazwa);
        // Nazwa bez ani jednej litery ani cyfry nie jest mocnym dowodem braku, wiec daje true.
        if (zgnieciona.Length == 0) return true;
        if (_zgniecione.Contains(zgnieciona)) return true;

        // "Helvetica-Bold", "Symbol Bold Italic", "NimbusRoman No9 L" - rodzina bazowa plus styl.
        var rodzina = BezStylu(zgnieciona);
        if (rodzina.Length > 0 && _zgniecione.Contains(rodzina)) return true;

        foreach (var ucieta in _ucietePrzedrostki) {
            // Strictly longer only: a name of equal length would already have matched the set
            // lookup above.
            if (zgnieciona.Length > ucieta.Length && zgnieciona.StartsWith(ucieta, StringComparison.Ordinal)) return true;
            if (rodzina.Length > ucieta.Length && rodzina.StartsWith(ucieta, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// Zostawia tylko litery i cyfry, zamienione na male litery.
    private static string Zgniec(string tekst) {
        var sb = new StringBuilder(tekst.Length);
        foreach (var c in tekst) {
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    // Formy zlozone najpierw; porownanie ordinalne.
    private static readonly string[] Style = [
        "italicbold", "semibolditalic", "extrabolditalic", "ultrabolditalic",
        "extralightitalic", "ultralightitalic", "semilightitalic", "blackitalic", "heavyitalic",
        "lightitalic", "mediumitalic", "thinitalic", "bookitalic", "regularitalic", "demibolditalic", "bolditalic",
        "semibold", "demibold", "extrabold", "ultrabold", "extralight", "ultralight", "semilight",
        "condensed", "narrow", "expanded", "regular", "normal", "italic", "oblique", "bold", "light",
        "medium", "black", "heavy", "thin", "book", "roman", "hairline",
    ];

    /// Rodzina bazowa: nazwa bez jednego sufiksu stylu; pusty tekst, gdy zaden sufiks nie pasuje.
    private static string BezStylu(string zgnieciona) {
        foreach (var styl in Style) {
            // The strict length test means a name that is only a style, such as "bold", never
            // reduces to an empty family. The first match wins and only one suffix is removed. For
            // example, "arialbolditalic" becomes "arial" because "bolditalic" comes before
            // "italic", while "arialcondensedbold" becomes "arialcondensed".
            if (zgnieciona.Length > styl.Length && zgnieciona.EndsWith(styl, StringComparison.Ordinal)) return zgnieciona[..^styl.Length];
        }
        return string.Empty;
    }
}
