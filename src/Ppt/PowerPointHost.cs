/*
 * Creates a PowerPoint.Application COM object, finds the POWERPNT process behind it, and reports
 * its state for health checks. Ensure creates the object when none is alive and compares POWERPNT
 * process ids taken before and after creation to tell whether it started that process. If
 * MarkCrashed ran earlier, Ensure raises Odzyskany once the restart succeeds. Probe and HealthJson
 * classify the instance by reading a cheap property. Dispose calls Quit only on an instance this
 * class started, then waits for its process and kills it if it stays. The fields _app, _process,
 * _weStartedIt and Status are shared by all these methods.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Ppt;

/// <summary>
/// Dostęp do PowerPointa przez COM. Nie używamy GetObject.
/// </summary>
internal sealed class PowerPointHost : IDisposable
{
    /// <summary>
    /// A null value means there is no usable instance; App, IsAlive, Probe, TameAppFrame and
    /// Dispose all branch on it.
    /// </summary>
    object? _app;
    Process? _process;
    /// <summary>
    /// Set to true only when Ensure saw a new POWERPNT process id appear; Dispose and
    /// EnsureProcessGone quit or kill the process only when it is true.
    /// </summary>
    bool _weStartedIt;
    /// <summary>
    /// Started by MarkCrashed and cleared by a successful Ensure; its elapsed time becomes the
    /// milliseconds argument of Odzyskany.
    /// </summary>
    Stopwatch? _awariaOd;
    private readonly AppFrameTamer _frameTamer = new(new Win32WindowEnumerator());

    public PowerPointStatus Status { get; private set; } = PowerPointStatus.Absent;
    public string? Version { get; private set; }
    public string Bitness => IntPtr.Size == 8 ? "x64" : "x86";
    public int? ProcessId => _process?.Id;
    public double? LastComRoundTripMs { get; private set; }

    /// <summary>
    /// Przypina ramki okna aplikacji na dół Z-order, gdy FrameDecision na to pozwala.
    /// </summary>
    public void TameAppFrame()
    {
        if (_app is null || ProcessId is null) return;
        var liczbaOkienDokumentu = DocumentWindowCount();
        // The count is -1 when it could not be read, and FrameDecision gets that value unchanged.
        if (FrameDecision.Decide(liczbaOkienDokumentu) == FrameAction.NieRuszaj) return;

        int przypiete = _frameTamer.Tame(ProcessId.Value);
        if (przypiete > 0)
            EventLog.Info("APP_FRAME_TAMED", $"ramek={przypiete} okienDokumentu={liczbaOkienDokumentu}");
    }

    /// <summary>
    /// Liczba okien w `app.Windows`; -1, gdy nie da się jej odczytać.
    /// </summary>
    private int DocumentWindowCount()
    {
        try
        {
            // The Windows collection is its own COM reference, released in finally whether or not
            // reading Count succeeds.
            object windows = Com.Get(_app!, "Windows");
            try
            {
                return ComRetryPolicy.Execute(() => Com.GetInt(windows, "Count"), "app.Windows.Count");
            }
            finally { Com.Release(windows); }
        }
        catch { return -1; }   // nie mierzymy → nie ruszamy
    }

    public object App =>
        _app ?? throw new RpcException(ErrorCodes.PowerPointUnavailable.Name, ErrorCodes.PowerPointUnavailable.Value, "PowerPoint nie jest uruchomiony.", true, null, null);

    public bool IsAlive
    {
        get
        {
            if (_app is null) return false;
            // When no process was identified (_process is null), the instance counts as alive for
            // as long as _app is set.
            if (_process is { HasExited: true }) return false;
            return true;
        }
    }

    /// <summary>
    /// Unlike !IsAlive, this is false when _app is null, so it flags only an instance that is still
    /// held after its process has exited.
    /// </summary>
    public bool ProcessGone => _app is not null && _process is { HasExited: true };

    public void MarkCrashed()
    {
        Status = PowerPointStatus.Crashed;
        if (_app is not null) Com.Release(_app);
        _app = null;
        _weStartedIt = false;
        // Status stays Crashed until Ensure succeeds; this clock measures the time to recovery.
        _awariaOd = Stopwatch.StartNew();
    }

    /// <summary>Zgłaszane, gdy instancja wróciła po awarii: pid i milisekundy od awarii.</summary>
    public event Action<int, long>? Odzyskany;

    public void Ensure()
    {
        if (IsAlive) return;
        // What is left of an instance that exited, with or without MarkCrashed, is let go first.
        Com.Release(_app);
        _app = null;
        _process?.Dispose();
        _process = null;

        Status = PowerPointStatus.Starting;
        var appType = Type.GetTypeFromProgID("PowerPoint.Application", throwOnError: false)
            ?? throw new RpcException(ErrorCodes.PowerPointUnavailable.Name, ErrorCodes.PowerPointUnavailable.Value, "PowerPoint nie jest zainstalowany albo ProgID jest niedostępne.", false, null, null);

        // Snapshot of running POWERPNT ids before creation, compared at the process lookup below.
        var before = Process.GetProcessesByName("POWERPNT").Select(p => p.Id).ToHashSet();

        var sw = Stopwatch.StartNew();
        try
        {
            _app = Activator.CreateInstance(appType)
                ?? throw new InvalidOperationException("Nie udało się utworzyć PowerPoint.Application.");
            // Visible ustawiane raz, przy tworzeniu.
            ComRetryPolicy.Execute(() => Com.Set(_app, "Visible", MsoTriState.msoTrue), "app.Visible");
            Version = ComRetryPolicy.Execute(() => Com.GetString(_app, "Version"), "app.Version");
        }
        catch (RpcException) { Status = PowerPointStatus.Unresponsive; Com.Release(_app); _app = null; throw; }
        catch (COMException ex)
        {
            // A COMException during creation or a property call means the instance is unavailable;
            // other RpcExceptions from the retry policy leave the status Unresponsive.
            Status = PowerPointStatus.Absent;
            Com.Release(_app);
            _app = null;
            throw new RpcException(ErrorCodes.PowerPointUnavailable.Name, ErrorCodes.PowerPointUnavailable.Value, $"Nie udało się uruchomić PowerPointa: 0x{ex.HResult:X8} {ex.Message}", true, null, ex);
        }

        // Covers creation plus the Visible and Version calls, so this first value is larger than
        // what Probe later measures.
        LastComRoundTripMs = sw.Elapsed.TotalMilliseconds;

        var after = Process.GetProcessesByName("POWERPNT").ToList();
        // With before {100} and after {100, 250}, process 250 is chosen and _weStartedIt becomes
        // true; if no new id appears, the first listed POWERPNT process is used and _weStartedIt
        // stays false.
        var nowy = after.FirstOrDefault(p => !before.Contains(p.Id));
        _weStartedIt = nowy is not null;
        _process = nowy ?? after.FirstOrDefault();

        Status = PowerPointStatus.Ready;
        EventLog.Info("POWERPOINT_READY", $"wersja={Version} {Bitness} pid={ProcessId} nasz={_weStartedIt}");

        // Recovery is reported only after MarkCrashed; when no process was found, pid 0 is passed.
        if (_awariaOd is not null)
        {
            var ms = _awariaOd.ElapsedMilliseconds;
            _awariaOd = null;
            Odzyskany?.Invoke(ProcessId ?? 0, ms);
        }
    }

    /// <summary>Lekki ping COM, żeby health odróżnił CRASHED/UNRESPONSIVE od ABSENT.</summary>
    public void Probe()
    {
        if (_app is null) { Status = PowerPointStatus.Absent; return; }
        if (_process is { HasExited: true }) { Status = PowerPointStatus.Crashed; EventLog.Error("POWERPOINT_PROCESS_GONE", $"pid={_process.Id} zniknął"); return; }

        var sw = Stopwatch.StartNew();
        try
        {
            _ = Com.GetString(_app, "Version");           // tani odczyt
            LastComRoundTripMs = sw.Elapsed.TotalMilliseconds;
            // A successful read still reports Busy while the retry policy has counted recent
            // rejections.
            Status = ComRetryPolicy.RecentRejectionCount() > 0 ? PowerPointStatus.Busy : PowerPointStatus.Ready;
        }
        catch (COMException)
        {
            // Only COMException is caught here; any other exception reaches the caller with Status
            // unchanged.
            Status = PowerPointStatus.Unresponsive;
        }
    }

    public JsonObject HealthJson()
    {
        // Probe runs first so the reported status comes from a fresh ping, and it can change
        // Status.
        Probe();
        return new JsonObject
        {
            ["status"] = Status switch
            {
                PowerPointStatus.Absent => "ABSENT",
                PowerPointStatus.Starting => "STARTING",
                PowerPointStatus.Ready => "READY",
                PowerPointStatus.Busy => "BUSY",
                PowerPointStatus.Unresponsive => "UNRESPONSIVE",
                PowerPointStatus.Crashed => "CRASHED",
                _ => "ABSENT",
            },
            ["version"] = Version,
            ["bitness"] = _app is null ? null : Bitness,
            ["processId"] = ProcessId,
            ["lastComRoundTripMs"] = LastComRoundTripMs is null ? null : Math.Round(LastComRoundTripMs.Value, 3),
            ["recentRejections"] = ComRetryPolicy.RecentRejectionCount(),
        };
    }

    /// <summary>
    /// Quit wyłącznie na tym, co sami odpaliliśmy. Cudzej instancji ani dokumentów nie ruszamy;
    /// nie używamy GetObject.
    /// </summary>
    public void Dispose()
    {
        if (_app is null) return;

        if (_weStartedIt)
        {
            // A failed Quit is only logged, so the release and cleanup steps below still run.
            try { ComRetryPolicy.Execute(() => Com.Call(_app, "Quit"), "app.Quit"); }
            catch (Exception ex) { EventLog.Warn("POWERPOINT_QUIT_FAILED", ex.Message); }
        }
        else
        {
            EventLog.Info("POWERPOINT_LEFT_RUNNING", "instancja nie nasza — nie zamykamy");
        }

        Com.Release(_app);
        _app = null;
        // Must run before _weStartedIt is reset, because EnsureProcessGone returns at once when
        // the flag is false.
        EnsureProcessGone();
        _process?.Dispose();
        _process = null;
        _weStartedIt = false;
        Status = PowerPointStatus.Absent;
    }

    /// <summary>
    /// `Application.Quit` bywa asynchroniczne: czekamy na koniec procesu, a gdy nie nadchodzi —
    /// wymuszamy zakończenie.
    /// </summary>
    private void EnsureProcessGone()
    {
        if (!_weStartedIt || _process is null) return;
        try
        {
            // Waits up to 3000 ms for a normal exit, then kills the process and waits up to 2000
            // ms more, so this blocks for at most about 5 seconds.
            if (_process.WaitForExit(3000)) return;
            EventLog.Warn("POWERPOINT_QUIT_TIMEOUT", $"pid={_process.Id} nie zakończył się po Quit() — zamykam wymuszenie");
            _process.Kill(entireProcessTree: false);
            _ = _process.WaitForExit(2000);
        }
        catch (InvalidOperationException) { }   // proces zniknął sam
        catch (Exception ex) { EventLog.Warn("POWERPOINT_KILL_FAILED", ex.Message); }
    }
}
