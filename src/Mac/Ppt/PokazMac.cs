using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac.Jxa;
using Welnerex.PPTBridge.Mac.Keynote;
using Welnerex.PPTBridge.Mac.Okna;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>
/// Pokaz slajdów PowerPointa na Macu przez JXA.
///
/// `Start` uruchamia pokaz (widok prezentera tylko przy więcej niż jednym ekranie). Na drugim ekranie
/// widok prezentera jest odsuwany przez dostępność (AX), a pokaz stawiany na monitorze sali.
/// Na jednym ekranie pokaz odsuwa się poza widoczny ekran, dopóki nie wejdzie na antenę.
/// </summary>
internal sealed class PokazMac
{
    private readonly JxaWorker _jxa;
    private readonly ZdrowieMac _zdrowie;
    private readonly DeckiMac _decki;
    private int _numer;

    /// <summary>Pokaz zakrywający aktualnie pulpit na jednym ekranie.</summary>
    private string? _zakrywaEkran;

    public PokazMac(JxaWorker jxa, ZdrowieMac zdrowie, DeckiMac decki)
    {
        _jxa = jxa;
        _zdrowie = zdrowie;
        _decki = decki;
    }

    /// <summary>
    /// Id pokazu, którego okno jest na wierzchu.
    /// </summary>
    public string? NaWierzchu { get; private set; }

    /// <summary>Pokaz Keynote.</summary>
    public PokazKeynote? Keynote { get; set; }

    /// <summary>Bieg osadzonych filmów.</summary>
    public FilmMac? Film { get; set; }

    /// <summary>
    /// Skrypt JXA z wymaganiem Zdrowia; czas odpowiedzi trafia do <c>OstatniCzasMs</c>.
    /// </summary>
    private WynikJxa Ok(string skrypt, string operacja, int sekundy = 30)
    {
        // Every script call first requires health, and the response time is recorded even when the
        // script failed.
        _zdrowie.Wymagaj();
        var wynik = _jxa.Wykonaj(skrypt, TimeSpan.FromSeconds(sekundy));
        _zdrowie.OstatniCzasMs = wynik.Ms;
        if (wynik.Ok) return wynik;

        // 10024: nie działa pokaz slajdów.
        if (wynik.Numer == 10024)
            throw new RpcException(ErrorCodes.ShowNotRunning.Name, ErrorCodes.ShowNotRunning.Value,
                operacja + ": pokaz nie działa.");
        throw _zdrowie.Przetlumacz(wynik, operacja);
    }

    public Wynik Uruchom(DeckMac deck, int odSlajdu, int monitor, bool naWierzch,
        uint? displayId = null)
    {
        if (deck.JestKeynote) return KeynoteDla(deck).Uruchom(deck, odSlajdu, monitor, displayId);
        if (deck.ShowRunning)
            throw new RpcException(ErrorCodes.ShowAlreadyRunning.Name, ErrorCodes.ShowAlreadyRunning.Value,
                "Pokaz " + deck.DeckId + " już działa.");
        // A SlideCount of 0 skips the upper check. A start slide below 1 is clamped to 1 on the
        // next call.
        if (odSlajdu > deck.SlideCount && deck.SlideCount > 0)
            throw PozaZakresem(deck, odSlajdu);

        var sw = Stopwatch.StartNew();
        // Co stało z przodu przed startem — gdy to nie ten pokaz i pokaz nie ma iść na wierzch,
        // staje z powrotem.
        var poprzednikNaWierzchu = NaWierzchu;
        var jedenEkran = Ekrany.JedenEkran();

        // The presenter view only with more than one screen. Starting gets 60 s instead of the default 30.
        Ok(SkryptyPpt.Start(deck.Nazwa, Math.Max(1, odSlajdu), prezenter: !jedenEkran),
            "runSlideShow", sekundy: 60);
        // The window rectangle must be known before the presenter view can be moved or the show
        // shifted.
        deck.OknoPokazu = CzekajNaOkno(deck);

        var schowanyPrezenter = jedenEkran ? ZapamietajBezPrezentera(deck) : SchowajPrezentera(deck);
        // Na jednym ekranie okna nie da się „przenieść” — odsuwa się je za lewą krawędź.
        if (jedenEkran && !naWierzch) OdsunPokaz(deck);
        _decki.SchowajOknoDokumentu(deck, TimeSpan.FromSeconds(1));

        // With several screens, a show window at exactly 0,0 is taken to be on the main screen.
        // The show is ended on a best-effort basis, and a failure there is swallowed so that
        // MonitorNotFound is what the caller sees.
        if (!jedenEkran && deck.OknoPokazu is { X: 0, Y: 0 })
        {
            // Pokaz stanął na ekranie głównym — kończy się go i zgłasza brak monitora.
            try
            {
                Ok(SkryptyPpt.Zakoncz(deck.Nazwa), "runSlideShow");
            }
            catch
            {
                // Już z tym nie zdąży.
            }
            // The show is never registered, so its retained window handle is let go here.
            ZapomnijOknoPokazu(deck);

            throw new RpcException(ErrorCodes.MonitorNotFound.Name, ErrorCodes.MonitorNotFound.Value,
                "PowerPoint na Macu stawia pokaz tylko na monitorze niegłównym — drugiego monitora nie ma.",
                parameters: new JsonObject { ["monitor"] = monitor, ["platform"] = "macos" });
        }

        // Must be set before PostawNaSali, which reads it.
        deck.DisplayIdSali = displayId;
        // Przy kilku ekranach pokaz idzie na monitor sali albo, bez sali, poza ekrany.
        if (!jedenEkran)
        {
            if (BezSali(monitor, displayId)) OdsunPokaz(deck);
            else PostawNaSali(deck);
        }

        // The counter is shared by all decks: the third show started is "show_003", and past 999
        // the number simply grows to four digits.
        deck.ShowId = $"show_{++_numer:D3}";
        deck.OnMonitor = monitor;
        deck.LastSeenSlide = 0;

        var wrocilDo = false;
        // When the new show must not go on top and a different running show was on top, that show
        // is raised again. returnedProgramTo names it only if that raise succeeded; otherwise
        // NaWierzchu keeps pointing at it.
        if (!naWierzch && poprzednikNaWierzchu is not null && poprzednikNaWierzchu != deck.DeckId &&
            _decki.Znajdz(poprzednikNaWierzchu) is { ShowRunning: true } poprzednik)
        {
            wrocilDo = Podnies(poprzednik);
        }
        else NaWierzchu = deck.DeckId;

        var placement = new JsonObject
        {
            ["monitor"] = monitor,
            ["bounds"] = deck.OknoPokazu is { } o
                ? new JsonObject { ["x"] = o.X, ["y"] = o.Y, ["width"] = o.W, ["height"] = o.H }
                : null,
            ["presenterViewMoved"] = schowanyPrezenter,
            ["returnedProgramTo"] = wrocilDo ? poprzednikNaWierzchu : null,
        };
        return new Wynik(deck.ShowId, placement, sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// JXA zwraca sukces, gdy tylko pokaz da się otworzyć — okno może powstać za chwilę.
    /// </summary>
    private Prostokat CzekajNaOkno(DeckMac deck)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var pr = _jxa.Wykonaj(SkryptyPpt.ProstokatPokazu(deck.Nazwa), TimeSpan.FromSeconds(10));
            if (pr.Ok)
            {
                var c = pr.Wynik.Split('|').Select(double.Parse).ToArray();
                // Expects "x|y|w|h". A width of 0 means the window is not laid out yet, so polling
                // continues. The timeout is checked after each attempt, and each attempt has its
                // own 10 s limit, so the total wait can exceed 10 s.
                if (c.Length == 4 && c[2] > 0) return new Prostokat(c[0], c[1], c[2], c[3]);
            }
            if (sw.Elapsed > TimeSpan.FromSeconds(10))
                throw new RpcException(ErrorCodes.PowerPointUnresponsive.Name,
                    ErrorCodes.PowerPointUnresponsive.Value, "Okno pokazu nie pojawiło się w 10 s.", true);
            System.Threading.Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Przesunięcie widoku prezentera poza ekrany. Zwraca prawdę, gdy widok prezentera jest już
    /// poza ekranami albo udało się go tam przesunąć.
    /// </summary>
    private bool SchowajPrezentera(DeckMac deck)
    {
        if (_zdrowie.Pid is not { } pid || deck.OknoPokazu is not { } pokaz) return false;

        // Okna wchodzą asynchronicznie, więc lista jest pobierana kilka razy w oknie trzech sekund.
        for (var sw = Stopwatch.StartNew();
             sw.Elapsed < TimeSpan.FromSeconds(3);
             Thread.Sleep(50))
        {
            var okna = Ax.Okna(pid);
            try
            {
                ZapamietajOknoPokazu(deck, okna, pokaz);
                if (OknaPokazu.Prezenter(okna, deck.NazwaWOknach, pokaz) is { } prz)
                {
                    // A presenter view that is already off screen counts as success.
                    if (OknaPokazu.PozaEkranami(prz)) return true;
                    if (Ax.Przesun(prz.Element, OknaPokazu.PozaEkranem, 0))
                    {
                        EventLog.Info("PRESENTER_MOVED",
                            $"{deck.DeckId} po {sw.ElapsedMilliseconds} ms");
                        return true;
                    }
                }
            }
            finally
            {
                Ax.Zwolnij(okna);
            }
        }

        EventLog.Warn("PRESENTER_NOT_MOVED",
            $"{deck.DeckId}: widok prezentera nie znaleziony w 3 s (AX zaufany: {Ax.Zaufany()})");
        return false;
    }

    /// <summary>
    /// Pokaz na monitorze sali — przez dostępność (AX), bo JXA stawia go wyłącznie na ekranie
    /// niegłównym. Niepowodzenie trafia do dziennika zdarzeń.
    /// </summary>
    private static void PostawNaSali(DeckMac deck)
    {
        if (deck.DisplayIdSali is not { } displayId ||
            deck.OknoPokazu is not { } pokaz)
        {
            return;
        }

        // A missing hall target returns without any log entry.
        if (Ekrany.CelPokazu(pokaz, Ekrany.Granice(displayId)) is not { } cel) return;
        if (deck.OknoPokazuAx == IntPtr.Zero)
        {
            EventLog.Warn("SHOW_NOT_ON_HALL",
                $"{deck.DeckId}: brak uchwytu okna pokazu (AX zaufany: {Ax.Zaufany()})");
            return;
        }

        var sw = Stopwatch.StartNew();
        // Up to 3 attempts, 60 ms apart. The size is set only when it differs by more than 2 px,
        // and success is judged by position alone.
        for (var proba = 1; proba <= 3; proba++)
        {
            Ax.Przesun(deck.OknoPokazuAx, cel.X, cel.Y);
            if (Math.Abs(pokaz.W - cel.W) > 2 || Math.Abs(pokaz.H - cel.H) > 2)
                Ax.UstawRozmiar(deck.OknoPokazuAx, cel.W, cel.H);
            var (x, y) = Ax.Pozycja(deck.OknoPokazuAx);
            // 2 piksele tolerancji na zaokrąglenia między AX a geometrią ekranu.
            if (Math.Abs(x - cel.X) <= 2 && Math.Abs(y - cel.Y) <= 2)
            {
                // Stored so that PrzywrocPokaz later returns the window to the hall position.
                deck.OknoPokazu = cel;
                EventLog.Info("SHOW_MOVED_TO_HALL",
                    $"{deck.DeckId} monitor={displayId} po {sw.ElapsedMilliseconds} ms, próba {proba}");
                return;
            }

            Thread.Sleep(60);
        }

        EventLog.Warn("SHOW_NOT_ON_HALL",
            $"{deck.DeckId}: pokaz nie stanął na monitorze sali {displayId} w 3 próbach");
    }

    /// <summary>
    /// Always returns false, because on one screen the presenter view is never moved; the value
    /// feeds presenterViewMoved.
    /// </summary>
    private bool ZapamietajBezPrezentera(DeckMac deck)
    {
        EventLog.Info("SHOW_ONE_SCREEN", $"{deck.DeckId}: pokaz bez widoku prezentera na jedynym ekranie");
        if (_zdrowie.Pid is not { } pid || deck.OknoPokazu is not { } pokaz) return false;

        var okna = Ax.Okna(pid);
        try
        {
            ZapamietajOknoPokazu(deck, okna, pokaz);
        }
        finally
        {
            Ax.Zwolnij(okna);
        }

        return false;
    }

    private static void OdsunPokaz(DeckMac deck)
    {
        // Only X changes, to PozaEkranem. PokazOdsuniety is set only on success, so PrzywrocPokaz moves
        // back only a window that was actually moved.
        if (deck is { OknoPokazuAx: not default(IntPtr), OknoPokazu: { } pokaz } &&
            Ax.Przesun(deck.OknoPokazuAx, OknaPokazu.PozaEkranem, pokaz.Y))
        {
            deck.PokazOdsuniety = true;
            return;
        }

        EventLog.Warn("SHOW_ONE_SCREEN_NOT_MOVED",
            $"{deck.DeckId}: nie udało się odsunąć pokazu (AX zaufany: {Ax.Zaufany()})");
    }

    /// <summary>
    /// Powrót odsuniętego pokazu na widoczny ekran.
    /// </summary>
    private static bool PrzywrocPokaz(DeckMac deck)
    {
        if (!deck.PokazOdsuniety) return true;

        if (deck.OknoPokazu is { } pokaz &&
            Ax.Przesun(deck.OknoPokazuAx, pokaz.X, pokaz.Y))
        {
            deck.PokazOdsuniety = false;
            return true;
        }

        EventLog.Warn("SHOW_ONE_SCREEN_NOT_RESTORED", $"{deck.DeckId}: nie udało się przywrócić pokazu");
        return false;
    }

    private static void ZapamietajOknoPokazu(DeckMac deck, IReadOnlyList<OknoAx> okna, Prostokat pokaz)
    {
        // The first handle is kept. To retarget, ZapomnijOknoPokazu must run first, as Podnies and
        // IdzDo do.
        if (deck.OknoPokazuAx != IntPtr.Zero) return;
        if (OknaPokazu.Pokaz(okna, deck.NazwaWOknach, pokaz) is { } oknoPokazu)
            deck.OknoPokazuAx = Ax.Zatrzymaj(oknoPokazu.Element);
    }

    /// <summary>Zwalnia zatrzymany uchwyt okna pokazu.</summary>
    private static void ZapomnijOknoPokazu(DeckMac deck)
    {
        // The offset flag is cleared along with the handle, because a released handle cannot be
        // moved back.
        deck.PokazOdsuniety = false;
        Ax.Pusc(deck.OknoPokazuAx);
        deck.OknoPokazuAx = IntPtr.Zero;
    }

    /// <summary>
    /// Kończy pokaz. Przy <c>schowajOkno</c> wszystkie decki znów chowają okno dokumentu.
    /// </summary>
    public void Zakoncz(DeckMac deck, bool schowajOkno = true)
    {
        if (deck.JestKeynote)
        {
            KeynoteDla(deck).Zakoncz(deck);
            return;
        }

        if (!deck.ShowRunning) return;

        try
        {
            Ok(SkryptyPpt.Zakoncz(deck.Nazwa), "endSlideShow");
        }
        catch (RpcException e) when (e.Code == ErrorCodes.ShowNotRunning.Name)
        {
            // Właśnie zniknął — o to chodziło.
        }

        ZapomnijPokaz(deck, schowajOkno);
    }

    /// <summary>Zwolnij pokaz, który już zniknął sam — bez powtórnego kończenia.</summary>
    public void ZapomnijZakonczony(DeckMac deck) => ZapomnijPokaz(deck, true);

    private void ZapomnijPokaz(DeckMac deck, bool schowajOkno)
    {
        deck.ShowId = null;
        deck.OknoPokazu = null;
        ZapomnijOknoPokazu(deck);
        deck.LastSeenSlide = 0;
        deck.BrakiPokazu = 0;
        if (NaWierzchu == deck.DeckId) NaWierzchu = null;
        if (_zakrywaEkran == deck.DeckId) _zakrywaEkran = null;
        if (schowajOkno)
        {
            // Sets the flag on every deck, not only the one that ended.
            foreach (var d in _decki.Wszystkie) d.OknoWRogu = true;
        }
    }

    /// <summary>
    /// Koniec pokazu potwierdzają dopiero dwa kolejne sprawdzenia bez pokazu.
    /// </summary>
    public bool ZauwazBrakPokazu(DeckMac deck, bool zniknal)
    {
        // Any check that sees the show resets the count. With counts 1, 2 the second call confirms
        // the end.
        deck.BrakiPokazu = zniknal ? deck.BrakiPokazu + 1 : 0;
        return KoniecPotwierdzony(deck.BrakiPokazu);
    }

    public static bool KoniecPotwierdzony(int kolejneBraki) => kolejneBraki >= 2;

    /// <summary>
    /// Sprowadza pokaz na antenę. Na jednym ekranie pokaz wraca na ekran, idzie na wierzch
    /// i aktywuje się PowerPoint — tylko przy pierwszym zakryciu.
    /// </summary>
    public bool NaAntene(DeckMac deck)
    {
        if (deck.JestKeynote) return Podnies(deck);

        if (!Ekrany.JedenEkran())
        {
            // With several screens but no hall, the show is only raised. With a hall, raising
            // happens only after the restore succeeds.
            if (BezSali(deck.OnMonitor, deck.DisplayIdSali)) return Podnies(deck);
            return PrzywrocPokaz(deck) && Podnies(deck);
        }

        // On one screen only the first cover by this deck restores, raises and activates.
        // _zakrywaEkran is set only after both steps succeed, so a failed attempt is retried on
        // the next call.
        if (!TrzebaZakrycEkran(_zakrywaEkran, deck.DeckId)) return true;
        if (!PrzywrocPokaz(deck) || !Podnies(deck)) return false;

        _zakrywaEkran = deck.DeckId;
        Aktywuj();
        return true;
    }

    /// <summary>Pokaz zszedł z anteny — kolejny zakryje go sam.</summary>
    public void ZeszloZAnteny(DeckMac deck)
    {
        if (_zakrywaEkran == deck.DeckId) _zakrywaEkran = null;
    }

    /// <summary>
    /// Pokaz bez sali — nie ma ani numeru monitora, ani id ekranu.
    /// </summary>
    public static bool BezSali(int monitor, uint? displayId) => monitor < 0 && displayId is null;

    /// <summary>
    /// Decyduje tylko o pierwszym zakryciu. Gdy zakrywa już ten pokaz, nie trzeba
    /// przenosić pokazu ponownie.
    /// </summary>
    public static bool TrzebaZakrycEkran(string? zakrywa, string deckId) => zakrywa != deckId;

    /// <summary>
    /// Aktywuje proces PowerPointa (<c>open -b</c>).
    /// </summary>
    private void Aktywuj()
    {
        try
        {
            // Launch failures are logged by exception type and never rethrown. The Process object
            // is disposed without waiting for it.
            using var _ = Process.Start(new ProcessStartInfo("/usr/bin/open", ["-b", _zdrowie.Aplikacja.Pakiet])
            {
                UseShellExecute = false,
            });
        }
        catch (Exception e)
        {
            EventLog.Warn("SHOW_ONE_SCREEN_ACTIVATE", e.GetType().Name);
        }
    }

    /// <summary>
    /// Podnosi okno pokazu na wierzch. Zwraca fałsz, gdy okna pokazu nie da się znaleźć ani podnieść.
    /// </summary>
    public bool Podnies(DeckMac deck)
    {
        if (deck.JestKeynote) return KeynoteDla(deck).Podnies(deck);
        // Najpierw zatrzymany uchwyt okna pokazu.
        if (deck.OknoPokazuAx != IntPtr.Zero && Ax.Podnies(deck.OknoPokazuAx))
        {
            NaWierzchu = deck.DeckId;
            return true;
        }

        // Without a pid or a known rectangle, this returns false and the stale handle is left as
        // it is.
        if (_zdrowie.Pid is not { } pid || deck.OknoPokazu is not { } pokaz) return false;

        // Uchwyt nie zadziałał — zwalnia się go i okno szuka się od nowa.
        ZapomnijOknoPokazu(deck);
        var okna = Ax.Okna(pid);
        try
        {
            if (OknaPokazu.Pokaz(okna, deck.NazwaWOknach, pokaz) is not { } oknoPokazu ||
                !Ax.Podnies(oknoPokazu.Element))
            {
                return false;
            }

            deck.OknoPokazuAx = Ax.Zatrzymaj(oknoPokazu.Element);
            NaWierzchu = deck.DeckId;
            return true;
        }
        finally
        {
            Ax.Zwolnij(okna);
        }
    }

    /// <summary>
    /// Krok w pokazie. Przy <c>calySlajd</c> kroki powtarzają się aż do zmiany numeru slajdu
    /// (najwyżej 50 razy).
    /// </summary>
    public void Nastepny(DeckMac deck, bool calySlajd) => Krok(deck, calySlajd, SkryptyPpt.Nastepny, "nextSlide");

    public void Poprzedni(DeckMac deck, bool calySlajd) => Krok(deck, calySlajd, SkryptyPpt.Poprzedni, "previousSlide");

    private void Krok(DeckMac deck, bool calySlajd, Func<string, string> skrypt, string operacja)
    {
        if (deck.JestKeynote)
        {
            KeynoteDla(deck).Krok(deck, operacja == "nextSlide", calySlajd);
            return;
        }

        WymagajPokazu(deck, operacja);
        if (!calySlajd)
        {
            Ok(skrypt(deck.Nazwa), operacja);
            return;
        }

        // With calySlajd the slide number is read first, and stepping continues until it changes.
        // After 50 steps with no change, for example at the last slide, the method returns without
        // an error. Each pass makes two JXA calls.
        var ktory = Odczyt(deck).Slajd;
        for (var i = 0; i < 50; i++)
        {
            Ok(skrypt(deck.Nazwa), operacja);
            if (Odczyt(deck).Slajd != ktory) return;
        }
    }

    /// <summary>
    /// Pokaz kończy się i startuje od nowa na wskazanym slajdzie.
    /// </summary>
    public void IdzDo(DeckMac deck, int slajd)
    {
        if (deck.JestKeynote)
        {
            KeynoteDla(deck).IdzDo(deck, slajd);
            return;
        }

        WymagajPokazu(deck, "gotoSlide");
        // && binds tighter than ||, so a slide below 1 is always rejected, while the upper bound
        // applies only when SlideCount is above zero.
        if (slajd < 1 || deck.SlideCount > 0 && slajd > deck.SlideCount) throw PozaZakresem(deck, slajd);
        // Already on that slide, so the show is not restarted.
        if (Odczyt(deck).Slajd == slajd)
            return;

        var bylProgram = NaWierzchu == deck.DeckId;
        var monitor = deck.OnMonitor;
        var poprzednikNaWierzchu = NaWierzchu;

        Ok(SkryptyPpt.Zakoncz(deck.Nazwa), "gotoSlide");
        // ShowId stays null from here until the restart succeeds. If Start or CzekajNaOkno throws,
        // the deck counts as not running, and the counter has already advanced.
        deck.ShowId = null;
        ZapomnijOknoPokazu(deck);

        var noweId = $"show_{++_numer:D3}";
        var jedenEkran = Ekrany.JedenEkran();
        Ok(SkryptyPpt.Start(deck.Nazwa, slajd, prezenter: !jedenEkran), "gotoSlide", sekundy: 60);
        deck.OknoPokazu = CzekajNaOkno(deck);
        if (jedenEkran)
        {
            ZapamietajBezPrezentera(deck);
            // A deck that currently covers the single screen keeps covering it after the restart,
            // so NaAntene is not needed again. Any other deck is moved off screen.
            if (_zakrywaEkran != deck.DeckId) OdsunPokaz(deck);
        }
        else
        {
            SchowajPrezentera(deck);
            if (BezSali(monitor, deck.DisplayIdSali)) OdsunPokaz(deck);
            else PostawNaSali(deck);
        }
        // Nowy pokaz — dyżur znowu chowa okno dokumentu.
        foreach (var d in _decki.Wszystkie) d.OknoWRogu = true;

        deck.ShowId = noweId;
        deck.OnMonitor = monitor;
        // Restores the top window as it was before the restart. The result of Podnies is ignored
        // here.
        if (!bylProgram && poprzednikNaWierzchu is not null &&
            _decki.Znajdz(poprzednikNaWierzchu) is { ShowRunning: true } poprzednik)
            Podnies(poprzednik);
        else NaWierzchu = deck.DeckId;
    }

    /// <summary>
    /// Czerń na ekranie pokazu.
    /// </summary>
    public void Czern(DeckMac deck, bool wlacz)
    {
        if (deck.JestKeynote)
            throw MacProgram.BrakMozliwosci("setBlackScreen", "Keynote nie ma czerni — warstwa BLACK hosta");
        WymagajPokazu(deck, "setBlackScreen");
        Ok(SkryptyPpt.Czern(deck.Nazwa, wlacz), "setBlackScreen");
    }

    public Stan Odczyt(DeckMac deck)
    {
        if (deck.JestKeynote) return KeynoteDla(deck).Odczyt(deck);
        // Numer slajdu i czerń przychodzą w jednym napisie, rozdzielone znakiem „|”.
        var czesci = Ok(SkryptyPpt.Stan(deck.Nazwa), "getState").Wynik.Split('|');
        // A missing, unparsable or sub-1 slide number means no show is running.
        if (!int.TryParse(czesci.ElementAtOrDefault(0), out var slajd) || slajd < 1)
            throw new RpcException(ErrorCodes.ShowNotRunning.Name, ErrorCodes.ShowNotRunning.Value,
                "getState: pokaz " + deck.DeckId + " nie działa.");
        // IdSlajdu is 0 when the deck has no such slide. Black screen is reported when the second
        // field contains "black".
        return new Stan(slajd, deck.Slajd(slajd)?.Id ?? 0, czesci.ElementAtOrDefault(1)?.Contains("black") ?? false);
    }

    /// <summary>Bieżący numer slajdu; <c>zniknal</c> mówi, że pokaz nie działa.</summary>
    public int? Podglad(DeckMac deck, out bool zniknal)
    {
        zniknal = false;
        try
        {
            return Odczyt(deck).Slajd;
        }
        catch (RpcException e)
        {
            // Only ShowNotRunning sets zniknal; other RPC errors return null with zniknal false.
            zniknal = e.Code == ErrorCodes.ShowNotRunning.Name;
            return null;
        }
    }

    public JsonObject? StanJson(DeckMac deck)
    {
        if (!deck.ShowRunning) return null;
        Stan stan;
        try
        {
            stan = Odczyt(deck);
        }
        catch (RpcException)
        {
            // Any RPC error reports no state, the same as a show that is not running.
            return null;
        }

        return new JsonObject
        {
            ["showId"] = deck.ShowId,
            ["currentSlide"] = stan.Slajd,
            ["currentSlideId"] = stan.IdSlajdu,
            ["buildStep"] = 0,
            ["buildCount"] = 0,
            ["isBlackScreen"] = stan.Czern,
            ["isWhiteScreen"] = false,
            ["isPaused"] = false,
            ["onMonitor"] = deck.OnMonitor,
            ["embeddedMedia"] = Film?.Stan(deck, stan.Slajd),
        };
    }

    private PokazKeynote KeynoteDla(DeckMac deck) =>
        Keynote ?? throw MacProgram.BrakMozliwosci("keynote", "Keynote nie jest podpięty w mostku (" + deck.DeckId + ")");

    private static void WymagajPokazu(DeckMac deck, string operacja)
    {
        if (!deck.ShowRunning)
            throw new RpcException(ErrorCodes.ShowNotRunning.Name, ErrorCodes.ShowNotRunning.Value,
                operacja + ": pokaz " + deck.DeckId + " nie działa.");
    }

    private static RpcException PozaZakresem(DeckMac deck, int slajd) =>
        new(ErrorCodes.SlideOutOfRange.Name, ErrorCodes.SlideOutOfRange.Value, $"Slajd {slajd} poza zakresem 1–{deck.SlideCount}.",
            parameters: new JsonObject { ["slide"] = slajd, ["slideCount"] = deck.SlideCount });

    public sealed record Wynik(string ShowId, JsonObject Placement, double RunDurationMs);

    public sealed record Stan(int Slajd, int IdSlajdu, bool Czern);
}
