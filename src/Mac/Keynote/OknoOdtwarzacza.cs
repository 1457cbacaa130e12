using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac.Okna;

namespace Welnerex.PPTBridge.Mac.Keynote;

/// <summary>
/// Okna odtwarzacza Keynote: przeniesienie odtwarzacza na salę, pełny ekran
/// i zdejmowanie z sali okien edycji.
/// </summary>
internal static class OknoOdtwarzacza
{
    public const int BezOknaMs = 1500;

    /// <summary>
    /// Przenosi i powiększa okno odtwarzania na salę. AXFullScreen ustawiany dopiero po ruchu —
    /// inaczej macOS powiększa na ekranie z okna i sala dostaje za duży rozmiar.
    /// </summary>
    public static bool NaSale(int pid, string nazwa, Prostokat sala, TimeSpan limit)
    {
        // Each pass reads the window list afresh and releases it in the finally block, so no
        // window element is kept from one 50 ms pass to the next.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var przeniesiono = false;
        var powiekszono = false;

        while (sw.Elapsed < limit)
        {
            // Okno jest bezpośrednim dzieckiem aplikacji; szukane po tytule.
            var okna = Ax.Okna(pid);
            try
            {
                // Only a window with the deck's title and wider than 300 counts as the player, so
                // a small window with the same title is ignored.
                var okno = okna.FirstOrDefault(o => o.Tytul == nazwa && o.W > 300);
                if (okno != null)
                {
                    // The show is done only when the point one in from the top-left corner lies on
                    // the hall, AXFullScreen is on, and each side is within 2 of the hall's. For
                    // example, a 1920×1080 hall accepts 1918×1078.
                    if (Ekrany.Zawiera(sala, okno.X + 1, okno.Y + 1) && Ax.Logiczna(okno.Element, "AXFullScreen")
                        && okno.W >= sala.W - 2 && okno.H >= sala.H - 2)
                    {
                        EventLog.Info("KEYNOTE_WINDOW_FULLSCREEN", $"{nazwa}: pełny ekran na sali po {sw.ElapsedMilliseconds} ms");
                        return true;
                    }

                    // The move is sent once, 40 in from the hall's corner so that the corner test
                    // can pass. Full screen is asked for only on a later pass that sees the window
                    // already on the hall.
                    if (!przeniesiono)
                    {
                        przeniesiono = Ax.Przesun(okno.Element, sala.X + 40, sala.Y + 40);
                    }
                    else if (!powiekszono && Ekrany.Zawiera(sala, okno.X + 1, okno.Y + 1))
                    {
                        powiekszono = Ax.UstawLogiczna(okno.Element, "AXFullScreen", true);
                    }
                }
            }
            finally
            {
                Ax.Zwolnij(okna);
            }

            Thread.Sleep(50);
        }

        EventLog.Warn("KEYNOTE_WINDOW_NOT_FULLSCREEN", $"{nazwa}: odtwarzacz nie wszedł na pełny ekran sali w {limit.TotalSeconds:F0} s");
        return false;
    }

    /// <summary>Minimalizuje okna aplikacji inne niż odtwarzacz i nie na sali; zwraca ich liczbę.</summary>
    public static int SchowajReszte(int pid, string nazwa, Prostokat sala)
    {
        var okna = Ax.Okna(pid);
        try
        {
            // This skips the player itself, windows no wider than 100, and windows whose corner
            // already lies on the hall.
            var zostalo = okna.Where(o => o.Tytul != nazwa && o.W > 100 && !Ekrany.Zawiera(sala, o.X + 1, o.Y + 1)).ToList();
            foreach (var o in zostalo)
            {
                Ax.Minimalizuj(o.Element);
            }

            return zostalo.Count;
        }
        finally
        {
            Ax.Zwolnij(okna);
        }
    }

    /// <summary>
    /// <paramref name="nazwa"/> to tytuł edytora (zwykle plik .key):
    /// Keynote otwiera okno edycji obok odtwarzania i potrafi je zostawić na sali.
    /// Pilnuje sali przez <paramref name="limit"/> i zdejmuje <c>AXFullScreen</c> z okna, które ją okupuje (zdarza się obu
    /// kolejnościom otwarcia). Edycji nie zamyka — to decyzja operatora i prezentacji.
    /// </summary>
    public static void ZdejmijEdycjeZSali(int pid, string nazwa, Prostokat sala, TimeSpan limit)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // If the main screen's bounds are unknown, an editor window is minimised where it is,
        // without being moved.
        var od = Ekrany.Granice(Ekrany.Glowny());
        // Na sali pokaz odtwarza sam, edytor trzeba jeszcze zdjąć z sali.
        long? naSali = null;
        while (sw.Elapsed < limit)
        {
            var okna = Ax.Okna(pid);
            try
            {
                // Every pass that still sees an editor window on the hall records the time it was
                // last seen there.
                var naSali2 = okna.Where(o => o.Tytul == nazwa && Ekrany.Zawiera(sala, o.X + 1, o.Y + 1)).ToList();
                if (naSali2.Count > 0)
                {
                    naSali = sw.ElapsedMilliseconds;
                }
                else
                {
                    // Return once the hall has been clear for more than 150 ms since the editor
                    // was last seen there. If it was never seen, wait 1500 ms first, because the
                    // editor can show up late.
                    var zeszlo = naSali.HasValue
                        ? sw.ElapsedMilliseconds - naSali.Value > 150
                        : sw.ElapsedMilliseconds > 1500;
                    if (zeszlo)
                    {
                        return;
                    }
                }

                foreach (var o in naSali2)
                {
                    // A full-screen window only loses full screen on this pass. It is moved and
                    // minimised on a later pass, once the flag is off.
                    if (Ax.Logiczna(o.Element, "AXFullScreen"))
                    {
                        Ax.UstawLogiczna(o.Element, "AXFullScreen", false);
                    }
                    else
                    {
                        if (od.HasValue)
                        {
                            Ax.Przesun(o.Element, od.Value.X + 60, od.Value.Y + 60);
                        }

                        Ax.Minimalizuj(o.Element);
                    }
                }
            }
            finally
            {
                Ax.Zwolnij(okna);
            }

            Thread.Sleep(60);
        }

        EventLog.Warn("KEYNOTE_EDIT_WINDOW_ON_HALL", $"{nazwa}: okno edycji nie zeszło z sali w {limit.TotalSeconds:F0} s");
    }

    /// <summary>
    /// Otwierane okno Keynote bywa pełnoekranowe i zasłania drugi monitor — zdejmuje z niego
    /// pełny ekran, przenosi na monitor główny i chowa do Docka.
    /// Jeśli to się nie uda w <paramref name="limit"/>, zostaje tylko ostrzeżenie w dzienniku.
    /// </summary>
    public static void SchowajPoOtwarciu(int pid, string nazwa, TimeSpan limit)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var od = Ekrany.Granice(Ekrany.Glowny());
        while (sw.Elapsed < limit)
        {
            var okna = Ax.Okna(pid);
            try
            {
                var okno = okna.FirstOrDefault(o => o.Tytul == nazwa && o.W > 100);
                if (okno != null)
                {
                    // A minimised editor ends the wait. Until then, each pass either drops full
                    // screen or moves the window and minimises it.
                    if (Ax.Zminimalizowane(okno.Element))
                    {
                        return;
                    }

                    if (Ax.Logiczna(okno.Element, "AXFullScreen"))
                    {
                        Ax.UstawLogiczna(okno.Element, "AXFullScreen", false);
                    }
                    else
                    {
                        // The window is moved only if its corner is not already on the main
                        // screen.
                        if (od.HasValue && !Ekrany.Zawiera(od.Value, okno.X + 1, okno.Y + 1))
                        {
                            Ax.Przesun(okno.Element, od.Value.X + 60, od.Value.Y + 60);
                        }

                        Ax.Minimalizuj(okno.Element);
                    }
                }
            }
            finally
            {
                Ax.Zwolnij(okna);
            }

            Thread.Sleep(40);
        }

        EventLog.Warn("KEYNOTE_EDIT_WINDOW_VISIBLE", $"{nazwa}: okno edycji po otwarciu nie zeszło do Docka w {limit.TotalSeconds:F0} s");
    }
}
