/*
 * Runs one Keynote slideshow at a time through AppleScript sent by the JXA worker: it starts the
 * show on a hall display that is not the operator's, steps or jumps between slides, reads the
 * show's state and stops it. Gra holds the DeckId of the deck whose show is current. Uruchom sets
 * it only after Keynote reports playing, Zakoncz and Porzuc clear it, and navigation for any other
 * deck is refused. _sala and _granice keep the last hall display and its bounds, so a later start
 * without a displayId reuses that display and Zakoncz knows where to look for a leftover edit
 * window.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac.Jxa;
using Welnerex.PPTBridge.Mac.Okna;
using Welnerex.PPTBridge.Mac.Ppt;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac.Keynote;

/// <summary>
/// Pokaz Keynote: start na wybranym monitorze, nawigacja, stan i koniec.
/// Dokument pozostaje otwarty mimo zakończenia pokazu.
/// </summary>
internal sealed class PokazKeynote(
    JxaWorker jxa,
    ZdrowieMac zdrowie,
    DeckiMac decki,
    MonitorKeynote monitor)
{
    /// <summary>Czekanie po starcie, gdy odtwarzacz nie potwierdził pełnego ekranu na sali.</summary>
    public const int RozjasnienieMs = 650;

    /// <summary>
    /// DeckId of the deck whose show is current, or null when no show is current.
    /// </summary>
    public string? Gra { get; private set; }

    /// <summary>
    /// Raised with the deck whose show Uruchom ended to start a different deck, with the reason
    /// "replaced".
    /// </summary>
    public event Action<DeckMac, string>? Zastapiony;

    private readonly MonitorKeynote _monitor = monitor;
    /// <summary>
    /// Counter behind ShowId, formatted as D3: the third start gives "kshow_003".
    /// </summary>
    private int _numer;
    /// <summary>
    /// Last hall display used; Uruchom falls back to it when no displayId is passed.
    /// </summary>
    private uint? _sala;
    private Prostokat? _granice;

    /// <summary>
    /// Checks health first, runs the script with a timeout in seconds and records its duration. A
    /// failure is turned into the exception built by zdrowie for the named operation. The polling
    /// loops call jxa directly, so a failed poll there does not throw.
    /// </summary>
    private WynikJxa Ok(string skrypt, string operacja, int sekundy = 30)
    {
        zdrowie.Wymagaj();
        var wynik = jxa.Wykonaj(skrypt, TimeSpan.FromSeconds(sekundy));
        zdrowie.OstatniCzasMs = wynik.Ms;
        return wynik.Ok ? wynik : throw zdrowie.Przetlumacz(wynik, operacja);
    }

    public PokazMac.Wynik Uruchom(DeckMac deck, int odSlajdu, int monitor, uint? displayId)
    {
        if (deck.ShowRunning)
        {
            throw new RpcException(ErrorCodes.ShowAlreadyRunning.Name, ErrorCodes.ShowAlreadyRunning.Value,
                $"Pokaz {deck.DeckId} już działa.", false, null, null);
        }

        // A requested slide above 1 wins, otherwise the stored start slide is used: odSlajdu 1
        // with SlajdStartowy 5 gives 5. The range is checked only when the slide count is known.
        var start = odSlajdu > 1 ? odSlajdu : deck.SlajdStartowy;
        if (deck.SlideCount > 0 && start > deck.SlideCount)
        {
            throw new RpcException(ErrorCodes.SlideOutOfRange.Name, ErrorCodes.SlideOutOfRange.Value,
                $"Slajd {start} poza zakresem 1–{deck.SlideCount}.", false,
                new JsonObject { ["slide"] = start, ["slideCount"] = deck.SlideCount }, null);
        }

        // The hall is the explicit displayId, else the remembered one, else a non-main display.
        // Missing bounds or no second display for the operator both end in MonitorNotFound.
        var sala = displayId ?? _sala ?? Ekrany.NieGlowny();
        var granice = sala is { } s ? Ekrany.Granice(s) : null;
        if (sala is not { } idSali || granice is null || Ekrany.Inny(idSali) is not { } idOperatora)
        {
            throw new RpcException(ErrorCodes.MonitorNotFound.Name, ErrorCodes.MonitorNotFound.Value,
                "Keynote potrzebuje monitora sali innego niż monitor operatora.", false,
                new JsonObject { ["monitor"] = monitor, ["displayId"] = displayId, ["platform"] = "macos" }, null);
        }

        var sw = Stopwatch.StartNew();

        // The same deck with a running show has already thrown above, so this branch only ends a
        // different deck's show.
        if (Gra is { } gra && gra != deck.DeckId && decki.Znajdz(gra) is { } poprzedni)
        {
            // Wymiana pokazu — następne okno to nowe.
            Zakoncz(poprzedni);
            Zastapiony?.Invoke(poprzedni, "replaced");
        }

        // Keynote must stop playing before the monitor settings change and the new show starts, or
        // the start can meet the old show.
        CzekajAzNicNieGra();
        _monitor.Ustaw(sala.Value, idOperatora);
        _monitor.UstawTrybOkna(); // odtwarzanie samo wchodzi na pełny ekran na wybranym monitorze

        Ok(SkryptyKeynote.Start(deck.Nazwa, start), "runSlideShow", 60);
        // The start script returns before playback, so this polls until Keynote reports playing,
        // and throws after 10 s.
        CzekajNaPokaz(deck);

        // Without a known pid both window steps are skipped; an unconfirmed full screen means the
        // longer 650 ms wait instead of 250 ms.
        var na = zdrowie.Pid is { } pid
            && OknoOdtwarzacza.NaSale(pid, deck.Nazwa, granice!.Value, TimeSpan.FromSeconds(6));
        var odsunieto = zdrowie.Pid is { } p2 &&
            OknoOdtwarzacza.SchowajReszte(p2, deck.Nazwa, granice!.Value) > 0;
        Thread.Sleep(na ? 250 : RozjasnienieMs);

        // State is stored only after every step above succeeded, so a failed start leaves no deck
        // marked as current.
        _granice = granice;
        _sala = sala;
        deck.ShowId = $"kshow_{++_numer:D3}";
        deck.OnMonitor = monitor;
        deck.LastSeenSlide = 0;
        Gra = deck.DeckId;
        EventLog.Info("KEYNOTE_SHOW_STARTED", $"{deck.DeckId} od {start} na monitorze {sala} w {sw.ElapsedMilliseconds} ms");

        return new PokazMac.Wynik(deck.ShowId, new JsonObject
        {
            ["monitor"] = monitor,
            ["bounds"] = new JsonObject { ["x"] = granice!.Value.X, ["y"] = granice.Value.Y, ["width"] = granice.Value.W, ["height"] = granice.Value.H },
            ["presenterViewMoved"] = odsunieto,
            ["returnedProgramTo"] = null,
        }, sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Polls "playing" for up to 2 s. A failed script or the text "false" counts as stopped; on
    /// timeout it only logs a warning.
    /// </summary>
    private void CzekajAzNicNieGra()
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromSeconds(2))
        {
            var gra = jxa.Wykonaj(SkryptyKeynote.Gra(), TimeSpan.FromSeconds(5));
            if (!gra.Ok || gra.Wynik.Trim() == "false")
            {
                return;
            }

            Thread.Sleep(50);
        }

        EventLog.Warn("KEYNOTE_STILL_PLAYING", "poprzedni pokaz Keynote nie skończył się w 2 s — start mimo to");
    }

    /// <summary>
    /// Stan returns "slide|playing", for example "4|true"; a reply ending in "|true" means the show
    /// runs. The exception raised after 10 s is flagged as retryable.
    /// </summary>
    private void CzekajNaPokaz(DeckMac deck)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromSeconds(10))
        {
            var stan = jxa.Wykonaj(SkryptyKeynote.Stan(deck.Nazwa), TimeSpan.FromSeconds(5));
            if (stan.Ok && stan.Wynik.EndsWith("|true", StringComparison.Ordinal))
            {
                return;
            }

            Thread.Sleep(50);
        }

        throw new RpcException(ErrorCodes.PowerPointUnresponsive.Name, ErrorCodes.PowerPointUnresponsive.Value,
            "Pokaz Keynote nie ruszył w 10 s.", true, new JsonObject { ["application"] = "keynote" }, null);
    }

    /// <summary>
    /// Does nothing when the deck has no running show. A crash reported as PowerPointCrashed is
    /// swallowed, so the deck's state is still cleared.
    /// </summary>
    public void Zakoncz(DeckMac deck)
    {
        if (!deck.ShowRunning)
        {
            return;
        }

        try
        {
            Ok(SkryptyKeynote.Stop(deck.Nazwa), "endSlideShow", 30);
        }
        catch (RpcException e) when (e.Code == ErrorCodes.PowerPointCrashed.Name)
        {
            // Keynote nie działa — pokaz i tak skończony.
        }

        deck.ShowId = null;
        deck.LastSeenSlide = 0;

        if (Gra == deck.DeckId)
        {
            Gra = null;
        }

        // Okno edycji bywa zostawione przez pokaz na sali. Sala już wolna,
        // dokument jeszcze otwarty — można je zdjąć i schować.
        if (_granice is { } od && zdrowie.Pid is { } pid2)
        {
            // Waits until playback ends so the edit window is checked after the player has left
            // the hall; this runs only after some show has recorded hall bounds and while a pid is
            // known.
            CzekajAzNicNieGra();
            OknoOdtwarzacza.ZdejmijEdycjeZSali(pid2, deck.Nazwa, od, TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>Czy pokaz tego decku jest bieżącym pokazem Keynote.</summary>
    public bool Podnies(DeckMac deck) => Gra == deck.DeckId;

    /// <summary>
    /// The current slide is read from the running show and then moved past skipped slides. With no
    /// visible neighbour no script is sent.
    /// </summary>
    public void Krok(DeckMac deck, bool dalej, bool calySlajd)
    {
        Wymagaj(deck, dalej ? "nextSlide" : "previousSlide");
        // Najpierw pytać pokaz, nie plik.
        var odSlajdu = Odczyt(deck).Slajd;
        var dokad = Sasiad(deck, odSlajdu, dalej);
        if (dokad != odSlajdu)
        {
            Ok(SkryptyKeynote.UstawSlajd(deck.Nazwa, dokad), dalej ? "nextSlide" : "previousSlide");
        }
    }

    /// <summary>Sąsiedni slajd, którego pokaz nie pomija.</summary>
    private static int Sasiad(DeckMac deck, int slajd, bool dalej)
    {
        // From slide 3 forward with slide 4 skipped and 5 visible, the result is 5. At either end,
        // with only skipped slides beyond, or when SlideCount is 0, the input slide is returned
        // unchanged.
        var numer = slajd + (dalej ? 1 : -1);
        while (numer >= 1 && numer <= deck.SlideCount)
        {
            if (deck.Slajd(numer)?.Ukryty != true)
            {
                return numer;
            }

            numer += dalej ? 1 : -1;
        }

        return slajd;
    }

    public void IdzDo(DeckMac deck, int slajd)
    {
        if (slajd < 1 || (deck.SlideCount > 0 && slajd > deck.SlideCount))
        {
            throw new RpcException(ErrorCodes.SlideOutOfRange.Name, ErrorCodes.SlideOutOfRange.Value,
                $"Slajd {slajd} poza zakresem 1–{deck.SlideCount}.", false,
                new JsonObject { ["slide"] = slajd, ["slideCount"] = deck.SlideCount }, null);
        }

        // Stored even while no show runs, and Uruchom then starts from it.
        deck.SlajdStartowy = slajd; // od niego ruszy następny pokaz
        if (!deck.ShowRunning)
        {
            return;
        }

        Ok(SkryptyKeynote.UstawSlajd(deck.Nazwa, slajd), "gotoSlide");
    }

    public PokazMac.Stan Odczyt(DeckMac deck)
    {
        // The reply "n|playing" must come from the current deck, say "true" and hold a slide
        // number of 1 or more; otherwise ShowNotRunning is thrown.
        var dane = Ok(SkryptyKeynote.Stan(deck.Nazwa), "getState").Wynik.Split('|');
        if (Gra != deck.DeckId || dane.ElementAtOrDefault(1) != "true"
            || !int.TryParse(dane[0], out var slajd) || slajd < 1)
        {
            throw new RpcException(ErrorCodes.ShowNotRunning.Name, ErrorCodes.ShowNotRunning.Value,
                $"getState: pokaz Keynote {deck.DeckId} nie gra.", false, null, null);
        }

        // Keynote ma dokładnie jeden pokaz naraz
        return new PokazMac.Stan(slajd, slajd, false);
    }

    private void Wymagaj(DeckMac deck, string operacja)
    {
        // Both the deck's own flag and Gra must agree that this deck's show is running.
        if (!deck.ShowRunning || Gra != deck.DeckId)
        {
            throw new RpcException(ErrorCodes.ShowNotRunning.Name, ErrorCodes.ShowNotRunning.Value,
                $"{operacja}: pokaz Keynote {deck.DeckId} nie gra.", false, null, null);
        }
    }

    /// <summary>
    /// Forgets the current show without sending anything to Keynote; the deck's fields are left as
    /// they are.
    /// </summary>
    public void Porzuc() => Gra = null;
}
