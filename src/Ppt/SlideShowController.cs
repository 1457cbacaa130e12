/*
 * Runs and controls a PowerPoint slide show for a deck through COM. Run sets SlideShowSettings,
 * starts the show and finds the show window as the one window of the PowerPoint process that was
 * not there before the start. It then places that window on a monitor or offscreen and records the
 * window handle, show id and monitor on the Deck. Navigation, screen state, state reads and media
 * control all get SlideShowWindow.View through GetView and release it in a finally block. Most COM
 * calls go through ComRetryPolicy.Execute, with a label naming the call.
 */
using System;
using System.Linq;
using System.Threading;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Okna;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Ppt;

/// <summary>
/// Pokaz slajdów decku: start/stop, nawigacja, ekrany specjalne. Operuje na
/// <see cref="Deck"/> utworzonym przez <see cref="PowerPointHost"/>.
/// </summary>
internal sealed class SlideShowController
{
    private readonly PowerPointHost _host;
    private readonly ShowWindowFinder _finder;
    /// <summary>
    /// Shared by all decks of this controller and incremented before formatting, so the first show
    /// is show_001; D3 only pads, so the thousandth show becomes show_1000.
    /// </summary>
    private int _showSequence;
    /// <summary>
    /// The HRESULT that IsDeadPresentation treats as the presentation no longer existing.
    /// </summary>
    private const int PP_OBJECT_DOES_NOT_EXIST = -2147188720;

    public SlideShowController(PowerPointHost host, ShowWindowFinder finder)
    {
        _host = host;
        _finder = finder;
    }

    // ------------------------------------------------------------------
    // Lifecycle pokazu
    // ------------------------------------------------------------------

    /// <summary>
    /// Uruchamia pokaz i wykrywa nowe HWND okna pokazu w procesie PowerPointa.
    /// </summary>
    public RunResult Run(Deck deck, RunOptions options)
    {
        // A second Run on a running deck is rejected, not restarted.
        if (deck.ShowRunning)
            throw new RpcException(ErrorCodes.ShowAlreadyRunning.Name, ErrorCodes.ShowAlreadyRunning.Value,
                $"Pokaz decku {deck.DeckId} już działa.", false,
                new System.Text.Json.Nodes.JsonObject { ["deckId"] = deck.DeckId });

        // Only values above SlideCount are rejected; 0 or negative skips the check and also skips
        // the later GotoSlide. For example, 12 on a 10-slide deck fails here.
        if (options.StartSlide > 0 && options.StartSlide > deck.SlideCount)
            throw new RpcException(ErrorCodes.SlideOutOfRange.Name, ErrorCodes.SlideOutOfRange.Value,
                $"Slajd {options.StartSlide} poza zakresem 1..{deck.SlideCount}.", false,
                new System.Text.Json.Nodes.JsonObject { ["requested"] = options.StartSlide, ["slideCount"] = deck.SlideCount });

        // With no known process id, 0 is passed to the window finder.
        var pid = _host.ProcessId ?? 0;
        // Nowe okno pokazu to różnica zbiorów "okna po Run minus okna obecne".
        // Zapisujemy stan PRZED wywołaniem SlideShowSettings.Run.
        var before = _finder.Current(pid).ToHashSet();
        // Fetched before the sentinel thread starts, so a dead presentation throws DeckNotLoaded
        // here and no background thread is left running.
        var settings = GetSettings(deck);
        // runDuration is measured from here, so it covers the settings writes, Saved, Run and the
        // wait for the window.
        var armedAtMonotonic = EventLog.MonotonicMs;

        // Pętla kontrolna startuje PRZED ustawieniami pokazu i wywołaniem Run, żeby
        // złapać okno pokazu zaraz po jego powstaniu (join ograniczony niżej).
        ShowWindowSentinel? sentinel = null;
        Thread? sentinelThread = null;
        // Without BringToFront, a background sentinel watches for the new window and acts on it at
        // once: push to bottom when a monitor index is given, move offscreen when the index is
        // negative.
        if (!options.BringToFront)
        {
            // Monitor w zasięgu → push-to-bottom; bez monitora → przesunięcie poza ekran.
            sentinel = new ShowWindowSentinel(
                _finder,
                options.MonitorEnumIndex >= 0
                    ? ShowWindowSentinel.PushToBottom
                    : ShowWindowSentinel.MoveOffscreen,
                () => EventLog.MonotonicMs,
                () => Thread.Sleep(1),
                1);
            // It compares windows against the same before snapshot that WaitForNew uses later.
            sentinelThread = sentinel.StartBackground(before, pid, 10000);
        }

        try
        {
            // --- ustawienia pokazu, ZANIM okno powstanie ---
            ComRetryPolicy.Execute(() =>
            {
                // The match is exact and case-sensitive: "kiosk" gives 3, "window" gives 2, and
                // any other value gives 1.
                Com.Set(settings, "ShowType", options.ShowType switch
                {
                    "kiosk" => 3,
                    "window" => 2,
                    _ => 1
                });
                // UseTimings selects 2, otherwise 1.
                Com.Set(settings, "AdvanceMode", options.UseTimings ? 2 : 1);
                Com.Set(settings, "LoopUntilStopped", options.Loop ? MsoTriState.msoTrue : MsoTriState.msoFalse);
                Com.Set(settings, "ShowPresenterView", MsoTriState.msoFalse);
                Com.Set(settings, "RangeType", 1);
            }, "SlideShowSettings.*");

            // A failure to set Saved is only logged, and the show still starts.
            try
            {
                ComRetryPolicy.Execute(() =>
                {
                    // Marking the presentation as saved before Run.
                    Com.Set(deck.Presentation, "Saved", MsoTriState.msoTrue);
                }, "Presentation.Saved");
            }
            catch (Exception e)
            {
                EventLog.Warn("PRESENTATION_SAVED_FAILED", $"{deck.DeckId}: {e.Message}");
            }

            ComRetryPolicy.Execute(() => Com.Call(settings, "Run"), "SlideShowSettings.Run");
        }
        finally
        {
            // Released even when Run or a settings write throws.
            Com.Release(settings);
        }

        // --- NOWE okno = różnica zbiorów po Run ---
        var hwnd = _finder.WaitForNew(before, pid, TimeSpan.FromSeconds(10));
        // runDuration is elapsed monotonic milliseconds since armedAtMonotonic, including up to 10
        // s of waiting.
        var runDuration = EventLog.MonotonicMs - armedAtMonotonic;
        // No new window within 10 s ends the call here, marked retryable, and the Deck fields
        // below stay unset.
        if (hwnd == IntPtr.Zero)
            throw new RpcException(ErrorCodes.PowerPointUnresponsive.Name, ErrorCodes.PowerPointUnresponsive.Value,
                $"Pokaz wystartował, ale w ciągu 10 s nie pojawiło się nowe okno klasy " +
                $"'screenClass' w procesie {pid}.", true,
                new System.Text.Json.Nodes.JsonObject { ["deckId"] = deck.DeckId });

        // The handle, show id and monitor stored on the Deck are what End clears and StateJson
        // reports.
        deck.ShowHwnd = hwnd;
        deck.ShowId = $"show_{++_showSequence:D3}";
        deck.OnMonitor = options.MonitorEnumIndex;

        // --- umieszczenie okna ---
        var placement = options.MonitorEnumIndex >= 0
            ? ShowWindowPlacer.PlaceOnMonitor(hwnd, options.MonitorEnumIndex)
            : ShowWindowPlacer.PlaceOffscreen(hwnd);

        // The window is pushed to the bottom again after placement, whatever placement did to the
        // z-order. The sentinel thread is then given at most 50 ms to finish; it is not stopped.
        if (!options.BringToFront)
        {
            ShowWindowSentinel.PushToBottom(hwnd);
            sentinelThread?.Join(50);
        }

        // A start slide is applied after placement with builds reset; 1 is skipped as the show
        // already starts there.
        if (options.StartSlide > 1)
            GotoSlide(deck, options.StartSlide, resetBuilds: true);

        // ExposureMs is null when there is no sentinel or it never saw the window, and the log
        // text reflects which case applies.
        var exposure = sentinel?.ExposureMs;
        var exposureInfo = exposure is { } value
            ? $" exposure={value:F1} ms (okno powstalo po {sentinel!.ArmToDetectMs:F0} ms)"
            : options.BringToFront ? "" : " exposure=? (okna nie wypatrzono)";
        EventLog.Info("SHOW_STARTED",
            $"{deck.DeckId} hwnd=0x{hwnd.ToInt64():X} monitor={options.MonitorEnumIndex} start={runDuration:F0} ms{exposureInfo}");
        return new RunResult(hwnd, deck.ShowId, placement, runDuration);
    }

    /// <summary>Kończy pokaz decku, jeśli działa; w przeciwnym razie tylko czyści stan.</summary>
    public void End(Deck deck)
    {
        // When no show is running, only the stored handle and id are cleared.
        if (!deck.ShowRunning)
        {
            deck.ShowHwnd = IntPtr.Zero;
            deck.ShowId = null;
            return;
        }
        // Any failure, including ShowNotRunning from GetView, is logged and swallowed, so the Deck
        // state is cleared anyway.
        try
        {
            var view = GetView(deck);
            try { ComRetryPolicy.Execute(() => Com.Call(view, "Exit"), "View.Exit"); }
            finally { Com.Release(view); }
        }
        catch (Exception e)
        {
            // Okno mogło zniknąć samo (użytkownik zamknął pokaz) — cel operacji osiągnięty.
            EventLog.Warn("SHOW_EXIT_FAILED", $"{deck.DeckId}: {e.Message}");
        }
        deck.ShowHwnd = IntPtr.Zero;
        deck.ShowId = null;
    }

    // ------------------------------------------------------------------
    // Nawigacja i ekrany
    // ------------------------------------------------------------------

    /// <summary>Zwraca faktyczny nr slajdu po skoku.</summary>
    public int GotoSlide(Deck deck, int slide, bool resetBuilds)
    {
        // The range is 1..SlideCount inclusive. The returned value is re-read from the view, so it
        // shows where PowerPoint actually landed.
        if (slide < 1 || slide > deck.SlideCount)
            throw new RpcException(ErrorCodes.SlideOutOfRange.Name, ErrorCodes.SlideOutOfRange.Value,
                $"Slajd {slide} poza zakresem 1..{deck.SlideCount}.", false,
                new System.Text.Json.Nodes.JsonObject { ["requested"] = slide, ["slideCount"] = deck.SlideCount });

        var view = GetView(deck);
        try
        {
            ComRetryPolicy.Execute(() => Com.Call(view, "GotoSlide", slide, resetBuilds ? MsoTriState.msoTrue : MsoTriState.msoFalse), "View.GotoSlide");
            return ComRetryPolicy.Execute(() => Com.GetInt(view, "CurrentShowPosition"), "View.CurrentShowPosition");
        }
        finally { Com.Release(view); }
    }

    /// <returns>(currentSlide, atEnd)</returns>
    public (int currentSlide, bool atEnd) Next(Deck deck, string mode)
    {
        var view = GetView(deck);
        try
        {
            var before = ComRetryPolicy.Execute(() => Com.GetInt(view, "CurrentShowPosition"), "View.CurrentShowPosition");
            // The "slide" mode jumps straight to the next slide with builds reset, skipping the
            // rest of the animations. Any other mode, or the last slide, uses View.Next, which can
            // step one animation.
            if (mode == "slide" && before < deck.SlideCount)
                ComRetryPolicy.Execute(() => Com.Call(view, "GotoSlide", before + 1, MsoTriState.msoTrue),
                    "View.GotoSlide");
            else
                ComRetryPolicy.Execute(() => Com.Call(view, "Next"), "View.Next");
            var after = ComRetryPolicy.Execute(() => Com.GetInt(view, "CurrentShowPosition"), "View.CurrentShowPosition");
            // atEnd is true only when the position did not move and is at or past SlideCount: with
            // 10 slides, 10 to 10 gives true, and 9 to 10 gives false.
            return (after, after >= deck.SlideCount && after == before);
        }
        finally { Com.Release(view); }
    }

    /// <returns>(currentSlide, atStart)</returns>
    public (int currentSlide, bool atStart) Previous(Deck deck, string mode)
    {
        var view = GetView(deck);
        try
        {
            var before = ComRetryPolicy.Execute(() => Com.GetInt(view, "CurrentShowPosition"), "View.CurrentShowPosition");
            // Mirrors Next: the "slide" mode steps back a whole slide unless already on slide 1.
            if (mode == "slide" && before > 1)
                ComRetryPolicy.Execute(() => Com.Call(view, "GotoSlide", before - 1, MsoTriState.msoTrue),
                    "View.GotoSlide");
            else
                ComRetryPolicy.Execute(() => Com.Call(view, "Previous"), "View.Previous");
            var after = ComRetryPolicy.Execute(() => Com.GetInt(view, "CurrentShowPosition"), "View.CurrentShowPosition");
            // atStart is true only when the position stayed at 1 or below, so moving from 2 to 1
            // still reports false.
            return (after, after <= 1 && after == before);
        }
        finally { Com.Release(view); }
    }

    /// <summary>
    /// Disabling writes the running state, so it also leaves a white or paused screen.
    /// </summary>
    public void SetBlackScreen(Deck deck, bool enabled)
    {
        var view = GetView(deck);
        try
        {
            ComRetryPolicy.Execute(() =>
            {
                // 3 = ppSlideShowBlackScreen, 1 = ppSlideShowRunning.
                Com.Set(view, "State", enabled ? 3 : 1);
            }, "View.State");
        }
        finally { Com.Release(view); }
    }

    /// <summary>Aktualny nr slajdu pokazu albo <c>null</c>, gdy pokaz nie działa lub odczyt się nie udał.</summary>
    public int? PeekSlide(Deck deck)
    {
        // This is a single read without retry, and any failure gives null instead of an exception.
        if (!deck.ShowRunning) return null;
        object? view = null;
        try
        {
            view = GetView(deck);
            return Com.GetInt(view, "CurrentShowPosition");
        }
        catch { return null; }
        finally { Com.Release(view); }
    }

    /// <summary>Stan pokazu: slajd, krok animacji, stan ekranu (czarny/biały/pauza), monitor i media.
    /// <c>null</c> = pokaz niedostępny.</summary>
    public System.Text.Json.Nodes.JsonObject? StateJson(Deck deck)
    {
        // Both a running show and a stored ShowId are required, so a show started outside Run
        // yields null.
        if (!deck.ShowRunning || deck.ShowId == null) return null;
        object? view = null;
        try
        {
            view = GetView(deck);
            var currentSlide = ComRetryPolicy.Execute(() => Com.GetInt(view, "CurrentShowPosition"), "CurrentShowPosition");
            // View.State surfaces the active show mode (1=running, 2=paused, 3=black screen, 4=white screen).
            var state = ComRetryPolicy.Execute(() => Com.GetInt(view, "State"), "View.State");
            // The slide id and click counters go through the Try helpers, so a failed read gives 0
            // rather than failing the whole state.
            return new System.Text.Json.Nodes.JsonObject
            {
                ["showId"] = deck.ShowId,
                ["currentSlide"] = currentSlide,
                ["currentSlideId"] = TryGetSlideId(view),
                ["buildStep"] = TryGetInt(view, "GetClickIndex"),
                ["buildCount"] = TryGetInt(view, "GetClickCount"),
                ["isBlackScreen"] = state == 3,
                ["isWhiteScreen"] = state == 4,
                ["isPaused"] = state == 2,
                ["onMonitor"] = deck.OnMonitor,
                ["embeddedMedia"] = MediaWSlajdzie.OpiszStan(view)
            };
        }
        catch (Exception e)
        {
            // Any other failure while building the state is logged and reported as null.
            EventLog.Warn("SHOW_STATE_FAILED", $"{deck.DeckId}: {e.Message}");
            return null;
        }
        finally { Com.Release(view); }
    }

    /// <summary>
    /// Returns 0 when the view has no current slide or the read fails.
    /// </summary>
    private static int TryGetSlideId(object view)
    {
        try
        {
            var slide = Com.GetOrNull(view, "Slide");
            if (slide == null) return 0;
            try { return Com.GetInt(slide, "SlideID"); }
            finally { Com.Release(slide); }
        }
        catch { return 0; }
    }

    /// <summary>
    /// Calls the named method and converts its result. A null result or any failure gives 0.
    /// </summary>
    private static int TryGetInt(object view, string method)
    {
        try { return Convert.ToInt32(Com.Call(view, method) ?? 0); }
        catch { return 0; }
    }

    /// <summary>
    /// Only errors recognised as a dead presentation are turned into DeckNotLoaded and mark the
    /// deck Error; all other errors propagate unchanged.
    /// </summary>
    private static object GetSettings(Deck deck)
    {
        try { return Com.Get(deck.Presentation, "SlideShowSettings"); }
        catch (Exception ex) when (IsDeadPresentation(ex))
        {
            // Handle martwy: okno zamknięte ręcznie albo instancja PowerPointa zamknięta.
            deck.Lifecycle = DeckLifecycle.Error;
            throw new RpcException(
                ErrorCodes.DeckNotLoaded.Name, ErrorCodes.DeckNotLoaded.Value,
                $"Prezentacja decku {deck.DeckId} nie istnieje już w PowerPoincie " +
                "(okno zamknięte ręcznie albo instancja zamknięta przez inny proces).",
                false, new System.Text.Json.Nodes.JsonObject { ["deckId"] = deck.DeckId, ["filePath"] = deck.FilePath }, ex);
        }
    }

    private static bool IsDeadPresentation(Exception ex)
    {
        // Only the exception itself and its direct inner exception are checked, not deeper inner
        // exceptions.
        var com = ex as System.Runtime.InteropServices.COMException ?? ex.InnerException as System.Runtime.InteropServices.COMException;
        if (com == null) return false;
        // Either the HRESULT or the message text, compared case-insensitively, marks the
        // presentation as gone.
        return com.HResult == PP_OBJECT_DOES_NOT_EXIST || com.Message.Contains("does not exist", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sterowanie mediami w bieżącym slajdzie pokazu. Odpowiedź: stan mediów po akcji.</summary>
    public System.Text.Json.Nodes.JsonNode SterujMediami(Deck deck, string akcja)
    {
        // The view is released after MediaWSlajdzie.Steruj has built its response.
        var view = GetView(deck);
        try { return MediaWSlajdzie.Steruj(view, deck.DeckId, akcja); }
        finally { Com.Release(view); }
    }

    private static object GetView(Deck deck)
    {
        // A missing SlideShowWindow means no show is running, and the error reports
        // ShowNotRunning.
        var window = Com.GetOrNull(deck.Presentation, "SlideShowWindow");
        if (window == null)
            throw new RpcException(ErrorCodes.ShowNotRunning.Name, ErrorCodes.ShowNotRunning.Value,
                $"Deck {deck.DeckId} nie ma uruchomionego pokazu.", false,
                new System.Text.Json.Nodes.JsonObject { ["deckId"] = deck.DeckId });
        // The window is released once View is read. The caller owns the returned view and must
        // release it.
        try { return Com.Get(window, "View"); }
        finally { Com.Release(window); }
    }

    /// <summary>
    /// A negative MonitorEnumIndex means offscreen placement. BringToFront defaults to true, which
    /// skips the sentinel and both push-to-bottom steps.
    /// </summary>
    public sealed record RunOptions(
        int MonitorEnumIndex,
        int StartSlide,
        bool UseTimings,
        bool Loop,
        string ShowType,
        bool BringToFront = true);

    /// <summary>
    /// Placement is whatever ShowWindowPlacer returned, and RunDurationMs is the runDuration value
    /// from Run.
    /// </summary>
    public sealed record RunResult(
        nint Hwnd,
        string ShowId,
        System.Text.Json.Nodes.JsonObject Placement,
        double RunDurationMs);
}
