namespace Welnerex.PPTBridge.Mac.Okna;

/// <summary>Odróżnienie okien pokazu od reszty.</summary>
/// <remarks>
/// Okna prezentacji rozpoznaje się po nazwie pliku w nawiasach kwadratowych w tytule.
/// </remarks>
internal static class OknaPokazu
{
    /// <summary>Współrzędna okna odsuniętego poza ekrany.</summary>
    public const double PozaEkranem = -6000;

    /// <summary>Czy okno należy do prezentacji (wyłącznie po tytule).</summary>
    public static bool Wlasne(OknoAx o, string nazwaBezRozszerzenia) =>
        o.Tytul.Contains($"[{nazwaBezRozszerzenia}]", StringComparison.Ordinal);

    /// <summary>Okno pokazu: własne, z geometrią jak pokaz.</summary>
    public static OknoAx? Pokaz(IReadOnlyList<OknoAx> okna, string nazwa, Prostokat pokaz) =>
        okna.FirstOrDefault(o => Wlasne(o, nazwa) && pokaz.Podobny(o.X, o.Y, o.W, o.H));

    /// <summary>Okno widoku prezentera: własne, z geometrią inną niż pokaz.</summary>
    public static OknoAx? Prezenter(IReadOnlyList<OknoAx> okna, string nazwa, Prostokat pokaz) =>
        okna.FirstOrDefault(o => Wlasne(o, nazwa) && !pokaz.Podobny(o.X, o.Y, o.W, o.H));

    /// <summary>Czy okno leży poza ekranami (x nie większe niż <c>-3000</c>).</summary>
    public static bool PozaEkranami(OknoAx o) => o.X <= -3000;

    /// <summary>Okna blokujące: modalne, arkusze oraz dialogi i okna pływające <i>bez</i> dokumentu.</summary>
    public static IEnumerable<OknoAx> Blokujace(IEnumerable<OknoAx> okna) =>
        okna.Where(o => o.Modalne
                        || o.Rola == "AXSheet"
                        || o.Podrola is "AXDialog" or "AXSystemDialog" or "AXFloatingWindow"
                        && !o.MaDokument);
}
