using System.Diagnostics;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac.Jxa;
using Welnerex.PPTBridge.Mac.Okna;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>
/// Stan połączenia z aplikacją Office na Macu: obserwuje proces co 500 ms, uruchamia go na żądanie
/// i tłumaczy błędy AppleScriptu na błędy RPC.
/// </summary>
internal sealed class ZdrowieMac : IDisposable
{
    private readonly JxaWorker _jxa;

    /// <summary>Pid procesu, gdy aplikacja żyje; null przed startem lub po awarii.</summary>
    public int? Pid { get; internal set; }
    private readonly object _bramka = new();
    private Timer? _obserwator;
    private bool _byloAwarii;

    /// <summary>
    /// Pid procesu uruchomionego przez mostek — zamknąć wolno tylko własny.
    /// </summary>
    public int? UruchomionyPrzezMostek { get; internal set; }

    /// <summary>Wolno zamknąć tylko proces uruchomiony przez mostek, gdy nie ma otwartych dokumentów.</summary>
    public static bool WolnoZamknac(int? uruchomionyPrzezMostek, int? pidTeraz, int? otwartychDokumentow) =>
        uruchomionyPrzezMostek is { } m && pidTeraz == m && otwartychDokumentow == 0;

    public string? Wersja { get; private set; }
    public string Status { get; private set; } = "ABSENT";
    public double? OstatniCzasMs { get; set; }
    public int Odrzucen { get; set; }

    /// <summary>Obserwowana aplikacja.</summary>
    public AplikacjaMac Aplikacja { get; }

    /// <summary>Powiadamiane, gdy aplikacja zginie.</summary>
    public event Action<int>? Awaria;

    /// <summary>Powiadamiane, gdy wstała po awarii.</summary>
    public event Action<int, double>? Odzyskany;

    public ZdrowieMac(JxaWorker jxa, AplikacjaMac? aplikacja = null)
    {
        _jxa = jxa;
        Aplikacja = aplikacja ?? AplikacjaMac.PowerPoint;
    }

    /// <summary>Nie uruchamia aplikacji — zapamiętuje, co znajdzie, i zaczyna obserwować.</summary>
    public void Start()
    {
        Pid = Procesy.Znajdz(Aplikacja.Plik);
        Status = Pid is null ? "ABSENT" : "READY";
        _obserwator = new Timer(_ => Obserwuj(), null, 500, 500);
    }

    private void Obserwuj() => SprawdzAwarie();

    /// <summary>Zwraca true, gdy znany proces właśnie zniknął.</summary>
    private bool SprawdzAwarie()
    {
        int pid;
        // The timer and Wymagaj can both get here; the lock lets only one of them clear Pid and
        // report the crash.
        lock (_bramka)
        {
            if (Pid is not { } znany) return false;
            if (Procesy.Zyje(znany)) return false;
            pid = znany;
            Pid = null;
            Status = "CRASHED";
            _byloAwarii = true;
        }
        // Logged and raised outside the lock, so handlers never run while holding it.
        EventLog.Error(Aplikacja.Nazwa.ToUpperInvariant() + "_CRASHED", $"pid={pid} zniknął");
        Awaria?.Invoke(pid);
        return true;
    }

    /// <summary>
    /// Zapomina proces bez zgłaszania awarii — gdy zamknięcie było zamierzone.
    /// </summary>
    public void ZapomnijCelowo()
    {
        lock (_bramka)
        {
            // _byloAwarii is kept, so a later successful Upewnij still raises Odzyskany.
            Pid = null;
            Status = "ABSENT";
        }
    }

    /// <summary>
    /// Wymaga działającej aplikacji; sama jej nie uruchamia.
    /// </summary>
    public void Wymagaj()
    {
        if (Pid is { } p && Procesy.Zyje(p)) return;
        SprawdzAwarie();
        // Only Upewnij, Start or ZapomnijCelowo leave CRASHED, so this keeps failing even after
        // the app is restarted by hand.
        if (Status == "CRASHED")
            throw new RpcException(ErrorCodes.PowerPointCrashed.Name, ErrorCodes.PowerPointCrashed.Value,
                "PowerPoint zakończył działanie — mostek nie uruchamia go sam.", retryable: true);
        Pid = Procesy.Znajdz(Aplikacja.Plik);
        if (Pid is not null) { Status = "READY"; return; }
        // After ZapomnijCelowo the status is ABSENT but _byloAwarii stays set, so a missing app is
        // still reported as a crash.
        throw _byloAwarii
            ? new RpcException(ErrorCodes.PowerPointCrashed.Name, ErrorCodes.PowerPointCrashed.Value,
                "PowerPoint zakończył działanie — mostek nie uruchamia go sam.", retryable: true)
            : new RpcException(ErrorCodes.PowerPointUnavailable.Name, ErrorCodes.PowerPointUnavailable.Value,
                "PowerPoint nie działa.", retryable: true);
    }

    /// <summary>
    /// Upewnia się, że aplikacja działa; w razie potrzeby uruchamia ją i czeka do 30 s.
    /// </summary>
    public void Upewnij()
    {
        // READY is also required, so after a crash or an unfinished start the version check runs
        // again.
        if (Pid is { } pid && Procesy.Zyje(pid) && Status == "READY") return;

        var sw = Stopwatch.StartNew();
        Pid = Procesy.Znajdz(Aplikacja.Plik);
        if (Pid is null)
        {
            Status = "STARTING";
            EventLog.Info(Aplikacja.Nazwa.ToUpperInvariant() + "_STARTING", "open -g -b " + Aplikacja.Pakiet);
            using (var p = Process.Start(new ProcessStartInfo("/usr/bin/open", ["-g", "-b", Aplikacja.Pakiet])
                   { UseShellExecute = false }))
                p?.WaitForExit(10000);
            // The 30 s limit counts from before the launch, so the up-to-10 s wait for open is
            // part of it; polls every 200 ms.
            while (sw.Elapsed < TimeSpan.FromSeconds(30) && (Pid = Procesy.Znajdz(Aplikacja.Plik)) is null)
                Thread.Sleep(200);
            if (Pid is null)
            {
                Status = "ABSENT";
                throw new RpcException(ErrorCodes.PowerPointUnavailable.Name, ErrorCodes.PowerPointUnavailable.Value,
                    Aplikacja.Nazwa + " nie wystartował w 30 s.", retryable: true);
            }
            // Set only when this call launched the app; a process found already running leaves it
            // unchanged.
            UruchomionyPrzezMostek = Pid;
        }

        var w = _jxa.Wykonaj(Aplikacja.Wersja(), TimeSpan.FromSeconds(60));
        OstatniCzasMs = w.Ms;
        // On failure Status keeps its previous value, such as STARTING after a launch.
        if (!w.Ok) throw Przetlumacz(w, "version");

        Wersja = w.Wynik;
        Status = "READY";
        EventLog.Info(Aplikacja.Nazwa.ToUpperInvariant() + "_READY", $"wersja={Wersja} pid={Pid}");

        // Raised once per crash; the reported time covers the launch and the version check.
        if (_byloAwarii) { _byloAwarii = false; Odzyskany?.Invoke(Pid!.Value, sw.Elapsed.TotalMilliseconds); }
    }

    /// <summary>
    /// Tłumaczy błąd AppleScriptu na błąd RPC; okna blokujące skrypt mają pierwszeństwo.
    /// </summary>
    public RpcException Przetlumacz(WynikJxa w, string operacja)
    {
        // An open blocking window wins over any script error number, so such failures are reported
        // as dialog-blocked.
        var zablokowane = OknaBlokujace();
        if (zablokowane.Count > 0)
        {
            var tablica = new JsonArray(zablokowane.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray());
            return new RpcException(ErrorCodes.PowerPointDialogBlocking.Name, ErrorCodes.PowerPointDialogBlocking.Value,
                $"{operacja}: okno PowerPointa blokuje skrypt: {string.Join(", ", zablokowane)}", retryable: true,
                parameters: new JsonObject { ["windows"] = tablica, ["appleScriptError"] = w.Numer });
        }
        return w.Numer switch
        {
            -32192 or -10006 or -9074 or -128 =>
                new RpcException(ErrorCodes.PowerPointUnavailable.Name, ErrorCodes.PowerPointUnavailable.Value,
                    $"{operacja}: PowerPoint odmówił ({w.Numer}): {w.Blad}", retryable: true,
                    parameters: new JsonObject { ["appleScriptError"] = w.Numer, ["hint"] = "officeLicenseOrDialog" }),
            -1712 =>
                new RpcException(ErrorCodes.PowerPointUnresponsive.Name, ErrorCodes.PowerPointUnresponsive.Value,
                    $"{operacja}: {w.Blad}", retryable: true),
            _ => new RpcException(ErrorCodes.InternalError.Name, ErrorCodes.InternalError.Value,
                $"{operacja}: AppleScript {w.Numer}: {w.Blad}",
                parameters: new JsonObject { ["appleScriptError"] = w.Numer }),
        };
    }

    /// <summary>
    /// Tytuły okien blokujących, odczytane przez Accessibility, nie przez AppleScript.
    /// </summary>
    public List<string> OknaBlokujace()
    {
        // Without a known pid no windows are read, and errors fall through to the number mapping.
        if (Pid is not { } pid) return new();
        var okna = Ax.Okna(pid);
        // The finally block releases the window handles even when filtering throws.
        try { return OknaPokazu.Blokujace(okna).Select(o => o.Tytul).ToList(); }
        finally { Ax.Zwolnij(okna); }
    }

    /// <summary>Stan w postaci JSON; bitness na Macu zawsze null.</summary>
    public JsonObject Json() => new()
    {
        ["status"] = Status,
        ["version"] = Wersja,
        ["bitness"] = null,
        ["processId"] = Pid,
        ["lastComRoundTripMs"] = OstatniCzasMs is null ? null : Math.Round(OstatniCzasMs.Value, 3),
        ["recentRejections"] = Odrzucen,
    };

    public void Dispose() => _obserwator?.Dispose();
}
