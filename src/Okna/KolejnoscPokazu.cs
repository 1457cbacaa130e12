/*
 * Checks a window's stacking against a window list, taken in list order.
 */
namespace Welnerex.PPTBridge.Okna;

internal static class KolejnoscPokazu
{
    /// <summary>
    /// Returns the last visible topmost window other than pokaz, or zero when there is none.
    /// </summary>
    public static nint PunktWstawienia(IReadOnlyList<OpisOkna> okna, nint pokaz)
    {
        nint punkt = nint.Zero;
        foreach (var okno in okna)
            if (okno.Hwnd != pokaz && okno.Visible && okno.Topmost)
                punkt = okno.Hwnd;
        return punkt;
    }

    public static Ocena Ocen(IReadOnlyList<OpisOkna> okna, nint pokaz)
    {
        var poz = -1;
        for (var i = 0; i < okna.Count; i++)
            if (okna[i].Hwnd == pokaz) { poz = i; break; }
        // A window absent from the list is reported as not on top, with nothing covering it.
        if (poz < 0) return new Ocena(false, []);

        var okno = okna[poz];
        var nad = new List<OpisOkna>();
        for (var i = 0; i < poz; i++)
        {
            var z = okna[i];
            if (!z.Visible || z.Iconic || z.Topmost) continue;
            // Rectangles must strictly overlap: one ending at x=100 and another starting at x=100
            // only touch and are not counted.
            if (z.Left < okno.Right && z.Right > okno.Left
             && z.Top < okno.Bottom && z.Bottom > okno.Top)
                nad.Add(z);
        }
        return new Ocena(nad.Count == 0, nad);
    }

    internal readonly record struct Ocena(bool NaWierzchu, IReadOnlyList<OpisOkna> Zaslaniajace);
}
