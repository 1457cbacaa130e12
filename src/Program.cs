using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Displays;
using Welnerex.PPTBridge.Interop;
using Welnerex.PPTBridge.Notes;
using Welnerex.PPTBridge.Ppt;
using Welnerex.PPTBridge.Input;
using Welnerex.PPTBridge.Okna;
using Welnerex.PPTBridge.Preflight;
using Welnerex.PPTBridge.Rpc;
using Welnerex.PPTBridge.Thumbs;
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge;

internal static class Program
{
    private const string ProtocolVersion = "1.13.0";
    private static readonly string SidecarVersion =
        typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private static StaDispatcher _sta = null!;
    private static NamedPipeServer _pipe = null!;
    private static readonly JsonRpcDispatcher Methods = new();

    private static readonly PowerPointHost PowerPoint = new();
    private static readonly DeckManager Decks = new(PowerPoint);
    private static readonly ShowWindowFinder ShowFinder = new(new Win32WindowEnumerator());
    private static readonly SlideShowController Shows = new(PowerPoint, ShowFinder);
    private static readonly ThumbnailService Thumbnails = new(null);

    private static bool _helloDone;
    private static bool _shuttingDown;
    private static Timer? _pptWatchdog;
    private static InputThread? _input;

    private static readonly StraznikSta Straznik = new();
    private static WykonanieSta _wykonanie = null!;
    private static Timer? _straznikZegar;

    [STAThread]
    private static int Main(string[] args)
    {
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);

        // Worker modes are checked before the pipe argument, so child processes started for
        // thumbnails or the open test never need --pipe.
        if (args.Contains("--worker=thumbs", StringComparer.Ordinal))
            return ThumbnailWorker.Run(args);
        if (args.Contains("--worker=preflight", StringComparer.Ordinal))
            return Preflight.OpenTestWorker.Run(args);

        var pipeName = ReadArg(args, "--pipe");
        if (string.IsNullOrWhiteSpace(pipeName))
        {
            Console.Error.WriteLine("Brak wymaganego argumentu --pipe <nazwa>.");
            return 2;
        }

        try { _sta = new StaDispatcher(); }
        catch (Exception ex) { Console.Error.WriteLine($"FATAL: {ex}"); return 1; }

        RegisterMethods();
        RegisterNotifications();
        StartPowerPointWatchdog();
        StartSlideWatcher();
        StartStraznikSta();
        _pipe = new NamedPipeServer(pipeName, HandleLineAsync);
        StartInputThread();

        EventLog.Sink = payload => _pipe.SendAsync(JsonRpc.Notification("sidecarLog", payload));
        // Losing the host connection stops the STA message loop, which leads to Cleanup and
        // process exit.
        _pipe.Disconnected += () => _sta.Stop();

        var pipeTask = Task.Run(async () =>
        {
            try { await _pipe.RunAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                EventLog.Error("PIPE_FAILED", ex.ToString());
                // A pipe failure also stops the message loop, so the sidecar never keeps running
                // without a host.
                _sta.Stop();
            }
        });

        EventLog.Info("DPI_CONTEXT", DpiDiagnostics.OpiszKontekstProcesu());
        EventLog.Info("SIDECAR_READY", $"pid={Environment.ProcessId} pipe={_pipe.FullName}");
        _sta.RunMessageLoop();

        Cleanup(pipeTask);
        Console.Out.Flush();
        // Environment.Exit forces the process down even if foreground threads (input thread, pipe)
        // are still alive after Cleanup; the return below is never reached.
        Environment.Exit(0);
        return 0;
    }

    private static void RegisterMethods()
    {
        RegisterDebugMethods(Methods,
            Environment.GetEnvironmentVariable("WELNEREX_DEBUG_STA"));

        Methods.Register("ping", ExecutionAffinity.Any, _ =>
            new JsonObject
            {
                ["monotonicMs"] = Math.Round(EventLog.MonotonicMs, 3),
                ["wallClockIso"] = EventLog.WallClockIso
            });

        Methods.Register("hello", ExecutionAffinity.Any, p =>
        {
            var requested = p["requestedProtocolVersion"]?.GetValue<string>() ?? "0.0.0";
            // Only the major component is compared, so "1.9.0" from the host is accepted against
            // "1.13.0"; a missing version defaults to "0.0.0" and is rejected as major 0.
            var reqMajor = requested.Split('.')[0];
            var ourMajor = ProtocolVersion.Split('.')[0];
            if (reqMajor != ourMajor)
            {
                throw new RpcException(
                    ErrorCodes.ProtocolMismatch.Name,
                    ErrorCodes.ProtocolMismatch.Value,
                    $"Host prosi o protokol {requested}, sidecar mowi {ProtocolVersion}.",
                    false, new JsonObject { ["requested"] = requested, ["supported"] = ProtocolVersion });
            }
            _helloDone = true;
            return new JsonObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["sidecarVersion"] = SidecarVersion,
                ["capabilities"] = Capabilities(),
                ["powerPoint"] = PowerPoint.HealthJson()
            };
        });

        Methods.Register("shutdown", ExecutionAffinity.Any, _ =>
        {
            _shuttingDown = true;
            _sta.Stop();
            return new JsonObject();
        });

        Methods.Register("listDisplays", ExecutionAffinity.Any, _ =>
            new JsonObject { ["displays"] = DisplayEnumerator.ToJson() });

        Methods.Register("listInputDevices", ExecutionAffinity.Any, p =>
        {
            // Device list refresh is optional; without an input thread an empty list is returned.
            if (p["refresh"]?.GetValue<bool>() ?? false) _input?.RefreshDevices();
            return new JsonObject { ["devices"] = InputDevicesJson() };
        });

        Methods.Register("setInputCapture", ExecutionAffinity.Any, p =>
        {
            var enabled = p["enabled"]?.GetValue<bool>() ?? false;
            var learning = p["learning"]?.GetValue<bool>() ?? false;
            // Capture and learning are set on every call; omitted flags default to false and so
            // turn both off.
            _input?.SetCapture(enabled);
            _input?.SetLearning(learning);
            var profiles = _input?.Profiles ?? Array.Empty<DeviceProfile>();
            return new JsonObject
            {
                ["activeDevices"] = new JsonArray(
                    profiles.Where(x => x.Enabled).Select(x => (JsonNode?)JsonValue.Create(x.DeviceId)).ToArray()),
                ["learning"] = learning,
                ["failOpenCount"] = _input?.FailOpenCount ?? 0,
                ["hookInstalled"] = _input?.HookInstalled ?? false,
                ["hookCallbacks"] = _input?.HookCallbackCount ?? 0,
                ["rawInputEvents"] = _input?.RawInputEventCount ?? 0,
                ["matchedEvents"] = _input?.MatchedEventCount ?? 0
            };
        });

        Methods.Register("setDeviceProfile", ExecutionAffinity.Any, p =>
        {
            var deviceId = RequiredString(p, "deviceId");
            var enabled = p["enabled"]?.GetValue<bool>() ?? true;
            var bindings = new List<KeyBinding>();
            if (p["bindings"] is JsonArray arr)
            {
                foreach (var node in arr)
                {
                    if (node is null) continue;
                    var vk = node["virtualKey"]?.GetValue<int>();
                    var action = node["action"]?.GetValue<string>();
                    // Bindings without a key code or with a blank action are silently skipped; the
                    // reply count covers only the ones kept.
                    if (vk is { } v && !string.IsNullOrWhiteSpace(action))
                        bindings.Add(new KeyBinding(v, action));
                }
            }
            _input?.SetProfile(new DeviceProfile(deviceId, enabled, bindings));
            return new JsonObject { ["deviceId"] = deviceId, ["bindings"] = bindings.Count };
        });

        Methods.Register("setShowOrder", ExecutionAffinity.Any, p =>
        {
            var handle = RequiredString(p, "windowHandle");
            var order = p["order"]?.GetValue<string>() ?? "front";
            var hwnd = ParseHwnd(handle);
            if (!Win32.IsWindow(hwnd))
            {
                throw new RpcException(ErrorCodes.ShowNotRunning.Name,
                    ErrorCodes.ShowNotRunning.Value,
                    $"Okno {handle} nie istnieje — pokaz prawdopodobnie sie zakonczyl.",
                    false, new JsonObject { ["windowHandle"] = handle });
            }

            // Sending to the back skips the class check and the single-monitor repositioning; it
            // only needs the handle to still be a window.
            if (order == "back")
            {
                var applied = Win32.SetWindowPos(hwnd, Win32.HWND_BOTTOM,
                    0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
                return new JsonObject { ["windowHandle"] = handle, ["order"] = order, ["applied"] = applied };
            }

            var clazz = Win32.GetWindowClass(hwnd);
            // A valid handle may have been reused by another window after the show ended, so
            // anything that is not a show window class is reported as a finished show.
            if (clazz != ShowWindowFinder.SlideShowWindowClass)
            {
                throw new RpcException(ErrorCodes.ShowNotRunning.Name,
                    ErrorCodes.ShowNotRunning.Value,
                    $"Okno {handle} nie jest oknem pokazu — pokaz prawdopodobnie sie zakonczyl.",
                    false, new JsonObject { ["windowHandle"] = handle });
            }

            // Przy jednym monitorze pokaz odsunięty poza ekran wraca na ten monitor.
            var monitory = DisplayEnumerator.List();
            Win32.GetWindowRect(hwnd, out var r);
            // Repositioning happens only when the show rectangle intersects none of the monitors;
            // monitor 0 is then the only one to place it on.
            if (PozaEkranami.PrzywrocicNaJedynyEkran(monitory.Count,
                    !PozaEkranami.PrzecinaMonitor(r, monitory.Select(m => m.Bounds))))
            {
                ShowWindowPlacer.PlaceOnMonitor(hwnd, monitory[0].EnumIndex);
                EventLog.Info("SHOW_BACK_ON_SINGLE_SCREEN",
                    handle + " — jeden monitor, pokaz wraca z odsunięcia na ekran");
            }

            var okna = new Win32OknaSystemu();
            var punkt = KolejnoscPokazu.PunktWstawienia(okna.Wszystkie(), hwnd);
            // Inserting right after the computed window (or at topmost when none is found) and
            // then dropping the topmost flag raises the show above other windows without leaving
            // it pinned topmost.
            Win32.SetWindowPos(hwnd, punkt == IntPtr.Zero ? Win32.HWND_TOPMOST : punkt,
                0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
            Win32.SetWindowPos(hwnd, Win32.HWND_NOTOPMOST, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);

            if (!AktywnoscPokazu.Zglos(hwnd))
            {
                EventLog.Warn("SHOW_ACTIVATE_MSG_FAILED",
                    handle + " nie odebrał komunikatu aktywności w 200 ms");
            }

            // The order is re-read after the moves, so "applied" reports whether the show actually
            // ended up above other windows, not whether SetWindowPos returned success.
            var ocena = KolejnoscPokazu.Ocen(okna.Wszystkie(), hwnd);
            var nazwy = OknaNaMonitorze.NazwyProcesow();
            var zaslaniajace = new JsonArray();
            foreach (var o in ocena.Zaslaniajace)
            {
                zaslaniajace.Add(new JsonObject
                {
                    ["processName"] = nazwy(o.Pid),
                    ["className"] = o.ClassName,
                });
            }
            if (!ocena.NaWierzchu)
            {
                EventLog.Warn("SHOW_ORDER_FAILED",
                    $"{handle} nie jest nad oknami: " +
                    string.Join(", ", ocena.Zaslaniajace.Select(o => nazwy(o.Pid))));
            }
            return new JsonObject
            {
                ["windowHandle"] = handle,
                ["order"] = order,
                ["applied"] = ocena.NaWierzchu,
                ["zaslaniajace"] = zaslaniajace,
            };
        });

        Methods.Register("listWindowsOnMonitor", ExecutionAffinity.Any, p =>
        {
            var bounds = p["bounds"] as JsonObject
                ?? throw RpcException.InvalidParams("listWindowsOnMonitor wymaga bounds {x,y,width,height}");
            // Missing bound fields count as 0, so an empty object selects a zero-sized rectangle
            // at the origin.
            int Wartosc(string klucz) => bounds[klucz]?.GetValue<int>() ?? 0;
            var obszar = new Win32.RECT
            {
                left = Wartosc("x"),
                top = Wartosc("y"),
                right = Wartosc("x") + Wartosc("width"),
                bottom = Wartosc("y") + Wartosc("height")
            };

            var opisy = new Win32OknaSystemu().Wszystkie();
            var wybrane = OknaNaMonitorze.Wybierz(opisy, obszar);
            return OknaNaMonitorze.Odpowiedz(wybrane, OknaNaMonitorze.NazwyProcesow());
        });

        Methods.Register("getState", ExecutionAffinity.SingleThreadedApartment, _ =>
            new JsonObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["sidecarVersion"] = SidecarVersion,
                ["capabilities"] = Capabilities(),
                ["powerPoint"] = PowerPoint.HealthJson(),
                ["decks"] = Decks.AllToJson(),
                ["inputDevices"] = InputDevicesJson(),
                ["uptimeMs"] = Math.Round(EventLog.MonotonicMs, 3)
            });

        Methods.Register("openDeck", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Open(RequiredString(p, "filePath"),
                readOnly: p["readOnly"]?.GetValue<bool>() ?? true,
                withWindow: !(p["windowless"]?.GetValue<bool>() ?? false));
            return new JsonObject { ["deck"] = Decks.ToJson(deck) };
        });

        Methods.Register("closeDeck", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            Decks.Close(RequiredString(p, "deckId"), "requested");
            return new JsonObject();
        });

        Methods.Register("getDeckInfo", ExecutionAffinity.SingleThreadedApartment, p =>
            new JsonObject { ["deck"] = Decks.ToJson(Decks.Require(RequiredString(p, "deckId"))) });

        Methods.Register("listDecks", ExecutionAffinity.SingleThreadedApartment, _ =>
            new JsonObject { ["decks"] = Decks.AllToJson() });

        Methods.Register("runSlideShow", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Require(RequiredString(p, "deckId"));
            // The deck is marked as starting before the COM call so listeners see the transition;
            // any failure rolls it back to Loaded and rethrows the original error.
            Decks.SetLifecycle(deck, DeckLifecycle.ShowStarting);
            try
            {
                var result = Shows.Run(deck, new SlideShowController.RunOptions(
                    MonitorEnumIndex: p["monitor"]?.GetValue<int>() ?? -1,
                    StartSlide: p["startSlide"]?.GetValue<int>() ?? 0,
                    UseTimings: (p["advanceMode"]?.GetValue<string>() ?? "manual") == "useTimings",
                    Loop: p["loop"]?.GetValue<bool>() ?? false,
                    ShowType: p["showType"]?.GetValue<string>() ?? "speaker",
                    BringToFront: p["bringToFront"]?.GetValue<bool>() ?? true));

                Decks.SetLifecycle(deck, DeckLifecycle.ShowRunning);
                Notify("showStarted", new JsonObject
                {
                    ["deckId"] = deck.DeckId,
                    ["showId"] = result.ShowId
                });
                return new JsonObject
                {
                    ["deck"] = Decks.ToJson(deck),
                    ["placement"] = result.Placement,
                    ["runDurationMs"] = Math.Round(result.RunDurationMs, 3)
                };
            }
            catch
            {
                Decks.SetLifecycle(deck, DeckLifecycle.Loaded);
                throw;
            }
        });

        Methods.Register("endSlideShow", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Require(RequiredString(p, "deckId"));
            // The show id is captured before End clears it, so showEnded is sent only if a show
            // was actually running.
            var endedShowId = deck.ShowId;
            Shows.End(deck);
            Decks.SetLifecycle(deck, DeckLifecycle.Loaded);
            deck.LastSeenSlide = 0;
            if (endedShowId is not null)
                Notify("showEnded", new JsonObject
                {
                    ["deckId"] = deck.DeckId, ["showId"] = endedShowId, ["reason"] = "requested"
                });
            return new JsonObject();
        });

        Methods.Register("gotoSlide", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Require(RequiredString(p, "deckId"));
            var slide = (p["slide"] ?? throw RpcException.InvalidParams("Brak parametru \"slide\"."))
                .GetValue<int>();
            // The slide before the move is read first so slideChanged can carry both positions; it
            // is 0 when no show state is available.
            var previousSlide = CurrentSlideOrZero(deck);
            Shows.GotoSlide(deck, slide,
                p["resetBuilds"]?.GetValue<bool>() ?? true);
            var silent = p["silent"]?.GetValue<bool>() ?? false;
            NotifySlideChanged(deck, previousSlide, "api", silent);
            return new JsonObject { ["slideShow"] = Shows.StateJson(deck) };
        });

        Methods.Register("controlEmbeddedMedia", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Require(RequiredString(p, "deckId"));
            var action = RequiredString(p, "action");
            return new JsonObject { ["embeddedMedia"] = Shows.SterujMediami(deck, action) };
        });

        Methods.Register("nextSlide", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Require(RequiredString(p, "deckId"));
            var mode = p["mode"]?.GetValue<string>() ?? "build";
            var previousSlide = CurrentSlideOrZero(deck);
            var (_, atEnd) = Shows.Next(deck, mode);
            NotifySlideChanged(deck, previousSlide, "api", false);
            return new JsonObject
            {
                ["slideShow"] = Shows.StateJson(deck),
                ["atEnd"] = atEnd
            };
        });

        Methods.Register("previousSlide", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Require(RequiredString(p, "deckId"));
            var mode = p["mode"]?.GetValue<string>() ?? "build";
            var previousSlide = CurrentSlideOrZero(deck);
            var (_, atStart) = Shows.Previous(deck, mode);
            NotifySlideChanged(deck, previousSlide, "api", false);
            return new JsonObject
            {
                ["slideShow"] = Shows.StateJson(deck),
                ["atStart"] = atStart
            };
        });

        Methods.Register("setBlackScreen", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var deck = Decks.Require(RequiredString(p, "deckId"));
            Shows.SetBlackScreen(deck, p["enabled"]?.GetValue<bool>() ?? false);
            return new JsonObject { ["slideShow"] = Shows.StateJson(deck) };
        });

        Methods.Register("getNotes", ExecutionAffinity.Any, p =>
        {
            var filePath = p["filePath"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                var deckId = RequiredString(p, "deckId");
                filePath = Decks.Require(deckId).FilePath;
            }
            List<int>? slides = null;
            if (p["slides"] is JsonArray arr)
                slides = arr.Where(x => x is not null).Select(x => x!.GetValue<int>()).ToList();

            var notes = NotesCache.Read(filePath, slides);
            var json = new JsonArray();
            foreach (var n in notes)
            {
                json.Add(new JsonObject
                {
                    ["slide"] = n.Slide,
                    ["text"] = n.Text,
                    ["plainOnly"] = n.PlainOnly
                });
            }
            return new JsonObject { ["notes"] = json };
        });

        Methods.Register("runPreflight", ExecutionAffinity.Any, p =>
        {
            var filePath = p["filePath"]?.GetValue<string>();
            // A file path takes precedence; the deck id is required only when no path is given.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                var deckId = RequiredString(p, "deckId");
                filePath = Decks.Require(deckId).FilePath;
            }
            var installedFonts = new List<string>();
            if (p["installedFonts"] is JsonArray fonts)
            {
                foreach (var f in fonts)
                {
                    var name = f?.GetValue<string>();
                    if (name is { Length: > 0 }) installedFonts.Add(name);
                }
            }
            var facts = OpenXmlPreflightReader.Read(filePath);
            PreflightService.OpenTestOutcome? outcome = null;
            if (p["withOpenTest"]?.GetValue<bool>() ?? false)
            {
                // The open test runs this same executable as a worker process, falling back to the
                // default file name when the process path is unknown.
                outcome = OpenTestRunner.Run(filePath, System.Environment.ProcessPath ?? "PPTBridge.exe");
            }
            var report = PreflightService.Report(filePath, DeckManager.HashFile(filePath), facts,
                installedFonts, outcome);
            return new JsonObject { ["report"] = report };
        });

        Methods.Register("exportThumbnails", ExecutionAffinity.Any, p =>
        {
            var deckId = RequiredString(p, "deckId");
            var deck = Decks.Require(deckId);
            var (job, cachedHit) = Thumbnails.Request(
                deckId, deck.FilePath, deck.FileHash,
                width: p["width"]?.GetValue<int>() ?? 480,
                height: p["height"]?.GetValue<int>() ?? 270,
                format: p["format"]?.GetValue<string>() ?? "png",
                workerExecutable: System.Environment.ProcessPath ?? "PPTBridge.exe",
                useCache: p["useCache"]?.GetValue<bool>() ?? true);
            return new JsonObject
            {
                ["jobId"] = job.JobId,
                ["state"] = job.State,
                ["cachedHit"] = cachedHit,
                ["total"] = job.Total
            };
        });

        Methods.Register("getThumbnails", ExecutionAffinity.Any, p =>
        {
            var deckId = RequiredString(p, "deckId");
            var job = Thumbnails.Find(deckId,
                p["width"]?.GetValue<int>() ?? 480,
                p["height"]?.GetValue<int>() ?? 270);
            return new JsonObject
            {
                ["set"] = job is null ? null : Thumbnails.ToJson(job)
            };
        });
    }

    private static string RequiredString(JsonObject p, string name) =>
        p[name]?.GetValue<string>() ?? throw RpcException.InvalidParams($"Brak parametru \"{name}\".");

    private static nint ParseHwnd(string value)
    {
        var s = value.Trim();
        // Uchwyt bez prefiksu "0x" jest dziesiętny ("141484").
        if (!s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // A handle without a 0x prefix is parsed as decimal with the invariant culture;
            // invalid text throws and is returned to the host as an internal error.
            return new nint(long.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
        }

        // "0x1A2B" becomes 6699: the prefix is cut and the rest parsed as base 16.
        return new nint(Convert.ToInt64(s.Substring(2, s.Length - 2), 16));
    }

    private static int CurrentSlideOrZero(Deck deck) =>
        Shows.StateJson(deck)?["currentSlide"]?.GetValue<int>() ?? 0;

    private static void NotifySlideChanged(Deck deck, int previousSlide,
        string cause, bool silent)
    {
        var state = Shows.StateJson(deck);
        // No notification is sent when the deck has no running show; a current slide of 0 does not
        // overwrite the last seen slide.
        if (state is null || deck.ShowId is null) return;
        var current = state["currentSlide"]?.GetValue<int>() ?? 0;
        if (current > 0) deck.LastSeenSlide = current;
        Notify("slideChanged", new JsonObject
        {
            ["deckId"] = deck.DeckId,
            ["showId"] = deck.ShowId,
            ["slideShow"] = state,
            ["previousSlide"] = previousSlide,
            ["cause"] = cause,
            ["silent"] = silent
        });
    }

    private static void RegisterNotifications()
    {
        Decks.SlideShowStateProvider = Shows.StateJson;
        Decks.LifecycleChanged += (deck, previous) => Notify("deckStateChanged", new JsonObject
        {
            ["deck"] = Decks.ToJson(deck),
            ["previousLifecycle"] = DeckManager.LifecycleName(previous)
        });
        Thumbnails.Progress += job => Notify("thumbnailProgress", new JsonObject
        {
            ["jobId"] = job.JobId, ["deckId"] = job.DeckId,
            ["completed"] = job.Completed, ["total"] = job.Total
        });
        Thumbnails.Completed += job => Notify("thumbnailsReady", new JsonObject
        {
            ["set"] = Thumbnails.ToJson(job)
        });
        Decks.Closed += (deck, reason) => Notify("deckClosed", new JsonObject
        {
            ["deckId"] = deck.DeckId, ["reason"] = reason, ["wasOnAir"] = false
        });
        PowerPoint.Odzyskany += (pid, ms) => Notify("pptRecovered", new JsonObject
        {
            ["processId"] = pid,
            ["restoredDecks"] = new JsonArray(),
            ["failedDecks"] = new JsonArray(),
            ["durationMs"] = ms
        });
    }

    // Co ok. 400 ms odpytuje każdy pokaz o bieżący slajd i wykrywa koniec
    // pokazu, który nastąpił poza API.
    private static Timer? _slideWatcher;
    private const int SlideWatchIntervalMs = 400;
    // `PollSlidePositions` blokuje STA: bez bramki kolejne tiki zapychałyby
    // kolejkę STA.
    private static int _slideWatchInFlight;

    private static void StartSlideWatcher()
    {
        _slideWatcher = new Timer(_ =>
        {
            if (_shuttingDown || PowerPoint.ProcessGone) return;
            // Only one poll may be queued or running on the STA at a time; the flag is cleared in
            // the finally of the posted work, so a throwing poll cannot leave the watcher stuck.
            if (Interlocked.CompareExchange(ref _slideWatchInFlight, 1, 0) != 0) return;
            _sta.Post(() =>
            {
                try { PollSlidePositions(); }
                catch (Exception ex) { EventLog.Warn("SLIDE_WATCH_FAILED", ex.Message); }
                finally { Volatile.Write(ref _slideWatchInFlight, 0); }
            });
        }, null, SlideWatchIntervalMs, SlideWatchIntervalMs);
    }

    private static void PollSlidePositions()
    {
        foreach (var deck in Decks.All)
        {
            var showHwnd = deck.ShowHwnd;
            // A show counts as vanished when its window handle was known but is no longer a
            // window; its state is reset here and showEnded is sent with the computed reason
            // because the end did not go through endSlideShow.
            if (SlideWatcher.ShowVanished(deck.ShowId, showHwnd != IntPtr.Zero,
                    showHwnd != IntPtr.Zero && Win32.IsWindow(showHwnd)))
            {
                var endedShowId = deck.ShowId;
                var reason = SlideWatcher.EndReason(deck.LastSeenSlide, deck.SlideCount);
                deck.ShowHwnd = IntPtr.Zero;
                deck.ShowId = null;
                deck.LastSeenSlide = 0;
                Decks.SetLifecycle(deck, DeckLifecycle.Loaded);
                EventLog.Info("SHOW_ENDED_OUTSIDE", deck.DeckId + " powód=" + reason);
                Notify("showEnded", new JsonObject
                {
                    ["deckId"] = deck.DeckId, ["showId"] = endedShowId, ["reason"] = reason
                });
                continue;
            }
            if (!deck.ShowRunning) continue;
            var old = deck.LastSeenSlide;
            var slide = Shows.PeekSlide(deck);
            switch (SlideWatcher.Decide(old, slide))
            {
                case SlideWatchOutcome.Remember:
                    // A missing slide number is stored as 0.
                    deck.LastSeenSlide = slide.GetValueOrDefault();
                    break;
                case SlideWatchOutcome.Notify:
                    NotifySlideChanged(deck, old, "unknown", false);
                    break;
            }
        }
    }

    // Detekcja padu PowerPointa po stronie sidecara.
    private static void StartPowerPointWatchdog()
    {
        _pptWatchdog = new Timer(_ =>
        {
            try
            {
                // The watchdog reports a crash only while the process is gone; MarkCrashed is
                // expected to stop the same crash from being reported on every tick.
                if (_shuttingDown || !PowerPoint.ProcessGone) return;
                var dead = PowerPoint.ProcessId ?? 0;
                PowerPoint.MarkCrashed();
                var affected = new JsonArray();
                try
                {
                    foreach (var id in Decks.All.Select(d => d.DeckId).ToList())
                        affected.Add(JsonValue.Create(id));
                }
                catch (InvalidOperationException)
                {
                    EventLog.Warn("PPT_CRASH_DECK_LIST_RACE",
                        "lista decków zmieniła się w trakcie odczytu");
                }
                EventLog.Error("POWERPOINT_CRASHED",
                    $"pid={dead} zniknął, dotkniętych decków={affected.Count}");
                Notify("pptCrashed", new JsonObject
                {
                    ["processId"] = dead,
                    ["affectedDecks"] = affected,
                    ["onAirDeckAffected"] = false,
                    ["detection"] = "processExit",
                    ["recoveryPlan"] = "manualRequired"
                });
                // Czyszczenie decków na STA, nie w tiku puli.
                _sta.Post(() => Decks.ForgetAfterCrash());
            }
            catch (Exception ex)
            {
                EventLog.Error("PPT_WATCHDOG_FAILED", ex.ToString());
            }
        }, null, 1000, 1000);
    }

    private static void Notify(string method, JsonObject payload)
    {
        // Zegary startują przed utworzeniem pipe'u.
        if (_pipe is null) return;
        payload["monotonicMs"] = Math.Round(EventLog.MonotonicMs, 3);
        payload["wallClockIso"] = EventLog.WallClockIso;
        _pipe.SendAsync(JsonRpc.Notification(method, payload));
    }

    private static JsonArray Capabilities()
    {
        var caps = new JsonArray("windowHandleExposure", "thumbnailWorker", "openXmlNotes",
            "preflight", "embeddedMediaControl");
        if (_input?.IsRunning == true) caps.Add("rawInputPerDevice");
        return caps;
    }

    private static void StartInputThread()
    {
        try
        {
            _input = new InputThread(OnInputEvent, OnInputDevicesChanged);
            _input.Start();
            EventLog.Info("INPUT_READY", $"urzadzen={_input.Devices.Count}");
        }
        catch (Exception ex)
        {
            EventLog.Error("INPUT_FAILED", ex.ToString());
            _input = null;
        }
    }

    private static void OnInputEvent(InputEvent e)
    {
        Notify("rawInputReceived", new JsonObject
        {
            ["event"] = new JsonObject
            {
                ["deviceId"] = e.DeviceId,
                ["kind"] = e.IsKeyUp ? "keyUp" : "keyDown",
                ["virtualKey"] = e.VirtualKey,
                ["scanCode"] = e.ScanCode,
                ["hidUsagePage"] = null,
                ["hidUsage"] = null,
                ["buttonLabel"] = e.ButtonLabel,
                ["isRepeat"] = e.IsRepeat,
                ["monotonicMs"] = e.MonotonicMs
            },
            ["resolvedAction"] = e.ResolvedAction,
            ["swallowed"] = e.Swallowed
        });
    }

    private static void OnInputDevicesChanged()
    {
        Notify("inputDevicesChanged", new JsonObject { ["devices"] = InputDevicesJson() });
    }

    private static JsonArray InputDevicesJson()
    {
        var arr = new JsonArray();
        if (_input is null) return arr;
        foreach (var d in _input.Devices)
        {
            arr.Add(new JsonObject
            {
                ["deviceId"] = d.Identity.DeviceId,
                ["devicePath"] = d.Identity.DevicePath,
                ["kind"] = "keyboard",
                ["vendorId"] = d.Identity.VendorId,
                ["productId"] = d.Identity.ProductId,
                ["productName"] = d.ProductName,
                ["manufacturer"] = d.Manufacturer,
                ["isConnected"] = d.IsConnected,
                ["looksLikePresenterClicker"] =
                    d.Identity.VendorId is not null && d.KeysTotal > 0 && d.KeysTotal <= 12,
                ["portIndependentId"] = d.Identity.IsPortIndependent,
                ["lastSeenMs"] = d.LastSeenMs
            });
        }
        return arr;
    }

    private static async Task HandleLineAsync(string line)
    {
        ParsedRequest request;
        try { request = JsonRpcDispatcher.Parse(line); }
        catch (RpcException ex)
        {
            await _pipe.SendAsync(JsonRpc.Error(null, ex)).ConfigureAwait(false);
            return;
        }

        // Requests without a numeric id are treated as notifications and get no response at all,
        // even when the method is unknown.
        if (request.Id is not long id) return;

        // Once shutdown has been requested every further request is refused, including ping and
        // hello.
        if (_shuttingDown)
        {
            await Respond(id, new RpcException(ErrorCodes.ShuttingDown.Name,
                ErrorCodes.ShuttingDown.Value, "Trwa zamykanie."));
            return;
        }

        var startedMs = EventLog.MonotonicMs;
        var method = Methods.Find(request.Method);
        if (method is null)
        {
            await Respond(id, RpcException.MethodNotFound(request.Method));
            return;
        }

        // Only hello and ping run before a successful hello; everything else gets a retriable
        // NotReady error so the host can retry after the handshake.
        var allowedBeforeHello = request.Method == "hello" || request.Method == "ping";
        if (!_helloDone && !allowedBeforeHello)
        {
            await Respond(id, new RpcException(ErrorCodes.NotReady.Name,
                ErrorCodes.NotReady.Value, "Sidecar czeka na hello.", retryable: true));
            return;
        }

        // Methods with Any affinity run directly on the pipe's thread, so they must not touch
        // PowerPoint COM objects.
        if (method.Affinity == ExecutionAffinity.Any)
        {
            // Metody niedotykające PowerPointa nie czekają w kolejce STA.
            await ExecuteAndRespond(id, method, request.Params).ConfigureAwait(false);
            return;
        }

        // Pozostałe metody idą przez kolejkę wykonania na STA.
        _wykonanie.Zlec(id, method, request.Params, request.WygasaPoMs, startedMs,
            (wid, wynik) => _pipe.SendAsync(JsonRpc.Result(wid, wynik)),
            (wid, blad) => Respond(wid, blad));
    }

    internal static void RegisterDebugMethods(JsonRpcDispatcher methods, string? zmienna)
    {
        // Tylko z ustawioną zmienną WELNEREX_DEBUG_STA: metoda zajmująca STA na "ms" milisekund
        // (do sprawdzania kolejki STA i przeterminowania żądań).
        if (string.IsNullOrEmpty(zmienna)) return;
        methods.Register("debugBlockSta", ExecutionAffinity.SingleThreadedApartment, p =>
        {
            var ms = p["ms"]?.GetValue<int>() ?? 1000;
            Thread.Sleep(ms);
            return new JsonObject { ["blockedMs"] = ms };
        });
    }

    private static void StartStraznikSta()
    {
        // The execution queue and the watchdog share the same guard object, so the once-per-second
        // tick can log STA stalls observed by queued work.
        _wykonanie = new WykonanieSta(_sta.Post, () => EventLog.MonotonicMs, Straznik, LogujLinie);
        _straznikZegar = new Timer(_ =>
        {
            try { foreach (var l in Straznik.Tik(EventLog.MonotonicMs)) LogujLinie(l); }
            catch { }
        }, null, 1_000, 1_000);
    }

    internal static void LogujLinie(StraznikSta.Linia l)
    {
        if (l.Poziom == "warn") EventLog.Warn(l.Kod, l.Tresc);
        else EventLog.Info(l.Kod, l.Tresc);
    }

    private static async Task ExecuteAndRespond(long id, RpcMethod method, JsonObject parameters)
    {
        try
        {
            var result = method.Handler(parameters);
            await _pipe.SendAsync(JsonRpc.Result(id, result)).ConfigureAwait(false);
        }
        catch (RpcException ex) { await Respond(id, ex).ConfigureAwait(false); }
        catch (Exception ex) { await Respond(id, RpcException.Internal(ex)).ConfigureAwait(false); }
    }

    private static Task Respond(long id, RpcException error) =>
        _pipe.SendAsync(JsonRpc.Error(id, error));

    private static string? ReadArg(string[] args, string name)
    {
        // The loop stops one short of the end because a flag needs a following value; a trailing
        // "--pipe" with nothing after it yields null.
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.Ordinal)) return args[i + 1];
        return null;
    }

    private static void Cleanup(Task pipeTask)
    {
        // The log sink is detached first so later log calls do not try to write to a pipe being
        // disposed.
        EventLog.Sink = null;
        try { _straznikZegar?.Dispose(); } catch { }
        try { _slideWatcher?.Dispose(); } catch { }
        try { _input?.Dispose(); } catch { }
        // Decks are closed before the PowerPoint host is disposed, and the STA dispatcher last,
        // since COM objects may need the STA while being released.
        try { Decks.CloseAll(); } catch { }
        try { PowerPoint.Dispose(); } catch { }
        // Each shutdown wait is capped at 2 seconds so a hung pipe cannot keep the process alive.
        try { _pipe.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { pipeTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _sta.Dispose(); } catch { }
    }
}
