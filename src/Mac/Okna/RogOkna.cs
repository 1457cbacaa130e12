using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac.Ppt;
using static Welnerex.PPTBridge.Mac.Okna.Ax;

namespace Welnerex.PPTBridge.Mac.Okna;

/// <summary>
/// Pilnuje okien edycji decków odsuniętych w róg. W trakcie pokazu okno, które
/// PowerPoint przywrócił na ekran, zostaje zmniejszone i odsunięte z powrotem
/// w róg. Poza pokazem widoczne okna edycji są minimalizowane, a gdy przez
/// <see cref="Potwierdzen"/> kolejne sprawdzenia żadne nie jest widoczne, deck
/// przestaje być pilnowany.
/// </summary>
internal sealed class RogOkna(ZdrowieMac zdrowie, DeckiMac decki)
{
    /// <summary>
    /// Checks run at least 800 ms apart, so reaching Potwierdzen (2) empty checks takes at least
    /// 800 ms after the first one.
    /// </summary>
    private static readonly TimeSpan CoIle = TimeSpan.FromMilliseconds(800);
    private const int Potwierdzen = 2;

    private DateTime _ostatnio = DateTime.MinValue;

    /// <summary>Sprawdza okna edycji decków trzymanych w rogu — nie częściej niż co <see cref="CoIle"/>.</summary>
    public void Ponow()
    {
        List<DeckMac> kandydaci = [.. decki.Wszystkie.Where(d => d.OknoWRogu)];
        if (kandydaci.Count == 0) return;

        // The cheap candidate check comes before the throttle, so nothing is queried while no deck
        // is held in the corner.
        if (DateTime.UtcNow - _ostatnio < CoIle) return;
        if (zdrowie.Pid is not int pid) return;

        // The timestamp is stamped only once a pid exists, so a missing process does not delay the
        // next attempt.
        _ostatnio = DateTime.UtcNow;

        // A running show in any deck switches every candidate to push-back mode, not only the deck
        // that is showing.
        bool trwaPokaz = decki.Wszystkie.Any(d => d.ShowRunning);
        List<OknoAx> okna = Ax.Okna(pid);
        try
        {
            foreach (DeckMac deck in kandydaci)
            {
                // A window may carry either name, so both are matched.
                List<OknoAx> moje = [.. okna.Where(o => o.Tytul == deck.NazwaWOknach || o.Tytul == deck.Nazwa)];
                if (moje.Count == 0)
                {
                    // With no window left there is nothing to guard.
                    deck.OknoWRogu = false;
                    continue;
                }

                List<OknoAx> widoczne = [.. moje.Where(o => !Zminimalizowane(o.Element))];
                if (trwaPokaz)
                {
                    // During a show the confirmation count restarts, so the Dock check only counts
                    // checks made outside a show.
                    deck.PotwierdzenSchowania = 0;
                    // Only windows back at x ≥ 0 are moved and logged; ones already parked at
                    // negative x are left alone.
                    foreach (OknoAx o in widoczne.Where(o => Pozycja(o.Element).Item1 >= 0))
                    {
                        UstawRozmiar(o.Element, 200, 120);
                        Przesun(o.Element, OknaPokazu.PozaEkranem, 100000);
                        EventLog.Info("DOC_WINDOW_CORNERED",
                            $"{deck.DeckId}: okno edycji przywrócone przez PowerPointa — z powrotem w róg");
                    }
                    continue;
                }

                if (widoczne.Count == 0)
                {
                    // Counts consecutive checks with nothing visible: the first sets 1, the second
                    // reaches 2 and releases the deck.
                    if (++deck.PotwierdzenSchowania >= Potwierdzen)
                    {
                        deck.OknoWRogu = false;
                        deck.PotwierdzenSchowania = 0;
                        EventLog.Info("DOC_WINDOW_MINIMIZED",
                            $"{deck.DeckId}: okno edycji w Docku (potwierdzone)");
                    }
                }
                else
                {
                    // Any visible window restarts confirmation from zero.
                    deck.PotwierdzenSchowania = 0;
                    foreach (OknoAx o in widoczne)
                        Minimalizuj(o.Element);
                }
            }
        }
        finally
        {
            // Releases the elements of every window read, including other decks', even when a step
            // throws.
            Zwolnij(okna);
        }
    }
}
