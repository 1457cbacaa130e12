/*
 * Keeps one long-running script process (by default osascript in JavaScript mode) that runs
 * AppleScript commands sent as JSON lines and matches each reply to its caller by numeric id.
 * Wykonaj writes requests under a lock, starting or replacing the process through UpewnijSie. It
 * then waits outside the lock on a TaskCompletionSource that the background reader Czytaj
 * completes. The pending-request dictionary is shared by callers, the reader and Zabij, which
 * fails every pending request when it kills the process. The embedded serwer.js is written once to
 * a temp file, reused on each restart and deleted by Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac.Jxa;

/// <summary>
/// Proces <c>osascript -l JavaScript</c> obsługujący kolejne polecenia AppleScripta.
///
/// Protokół na stdin/stdout: jedna linia JSON-RPC na linię. Zapytania idą w kolejności; odpowiedzi
/// czytane są w tle i dopasowywane po <c>id</c>. Polecenie, które nie wróci w limicie, zabija proces –
/// restart jest dopuszczony: restart traci stan prezentacji.
/// </summary>
internal sealed class JxaWorker : IDisposable
{
    private readonly string _plik;
    /// <summary>
    /// Builds the command line from the temp script path; the default is "-l JavaScript" followed
    /// by the path.
    /// </summary>
    private readonly Func<string, string[]> _argumenty;
    /// <summary>
    /// Guards _proces and the writing of each request line; replies are awaited outside it, so
    /// several requests can be pending at once.
    /// </summary>
    private readonly object _bramka = new();
    /// <summary>
    /// Sent but unanswered requests keyed by id; whichever of the reader, the timeout path or Zabij
    /// removes an entry is the only one that completes it.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _czekajace = new();
    private Process? _proces;
    private string? _skrypt;
    /// <summary>
    /// Only ever incremented, so ids stay unique for this worker across restarts.
    /// </summary>
    private long _nastepneId;
    /// <summary>
    /// Static, so every worker in the process gets a distinct temp script name.
    /// </summary>
    private static int _instancji;

    /// <summary>
    /// Each lost process is counted once, either by Zabij or by UpewnijSie finding it exited.
    /// </summary>
    public int Restartow { get; private set; }

    public JxaWorker(string plik = "/usr/bin/osascript", Func<string, string[]>? argumenty = null)
    {
        _plik = plik;
        _argumenty = argumenty ?? (s => ["-l", "JavaScript", s]);
    }

    /// <summary>
    /// The elapsed time is measured from after the write, so process start is not included; missing
    /// ok counts as false, missing wynik as an empty string and a non-integer numer as 0.
    /// </summary>
    public WynikJxa Wykonaj(string appleScript, TimeSpan limit)
    {
        TaskCompletionSource<JsonObject> zapytanie;
        long id;
        Process? wyslanyDo;

        lock (_bramka)
        {
            UpewnijSie();
            // Lets a timeout kill only the process this request went to, not a replacement started
            // meanwhile by another caller.
            wyslanyDo = _proces;
            id = Interlocked.Increment(ref _nastepneId);
            zapytanie = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the write so that even an immediate reply finds its entry.
            _czekajace[id] = zapytanie;

            // ToJsonString escapes newlines, so a multi-line script still fits on the single line
            // the script reads, e.g. {"id":7,"as":"..."}.
            var linia = new JsonObject { ["id"] = id, ["as"] = appleScript }.ToJsonString() + "\n";
            try
            {
                _proces!.StandardInput.Write(linia);
                _proces.StandardInput.Flush();
            }
            catch (IOException e)
            {
                // Removed first so Zabij does not also fail it; the caller gets a retryable
                // unresponsive error instead of the IOException.
                _czekajace.TryRemove(id, out _);
                Zabij("zapis do JXA nieudany: " + e.Message);
                throw Niereagujacy("JXA nie przyjął polecenia", limit);
            }
        }

        var zegar = Stopwatch.StartNew();
        // If Zabij already failed this request, Wait throws an AggregateException wrapping the
        // IOException instead of returning.
        if (!zapytanie.Task.Wait(limit))
        {
            // A timeout kills the whole process, which also fails every other pending request. The
            // next call starts a fresh process. A process that was already replaced is left alone.
            _czekajace.TryRemove(id, out _);
            lock (_bramka) if (_proces == wyslanyDo) Zabij($"polecenie {id} przekroczyło {limit.TotalMilliseconds:F0} ms");
            throw Niereagujacy("polecenie nie wróciło w limicie", limit);
        }

        var odp = zapytanie.Task.Result;
        var ok = odp["ok"]?.GetValue<bool>() ?? false;
        return new WynikJxa(
            ok,
            odp["wynik"]?.ToString() ?? "",
            odp["blad"]?.ToString(),
            odp["numer"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0,
            zegar.Elapsed.TotalMilliseconds
        );
    }

    /// <summary>
    /// For example, a 5 s limit gives a message ending "(5000 ms)" and data limitMs 5000.
    /// </summary>
    private static RpcException Niereagujacy(string opis, TimeSpan limit) => new(
        ErrorCodes.PowerPointUnresponsive.Name,
        ErrorCodes.PowerPointUnresponsive.Value,
        $"{opis} ({limit.TotalMilliseconds:F0} ms)",
        retryable: true,
        new JsonObject { ["limitMs"] = limit.TotalMilliseconds });

    /// <summary>
    /// Runs under _bramka. It returns at once while the process is alive; otherwise it starts a new
    /// one and blocks until it reports ready, throwing with _proces left null if it does not.
    /// </summary>
    private void UpewnijSie()
    {
        if (_proces is { HasExited: false })
        {
            return;
        }

        if (_proces is not null)
        {
            Restartow++;
            // Restartow + 1 is the start about to happen, e.g. after the first loss it logs start
            // nr 2.
            EventLog.Warn("JXA_RESTART", $"proces JXA zakończony (kod {SafeExit(_proces)}), start nr {Restartow + 1}");
            _proces.Dispose();
            _proces = null;
        }

        _skrypt ??= ZapiszSkrypt();
        // UTF-8 without a byte-order mark, so the first line on each pipe is plain JSON.
        var start = new ProcessStartInfo(_plik)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        foreach (var arg in _argumenty(_skrypt))
        {
            start.ArgumentList.Add(arg);
        }

        var proces = Process.Start(start) ?? throw new InvalidOperationException("Nie uruchomiono procesu JXA.");
        // The script must print a line with "typ":"gotowy" within 10 s. Otherwise it is killed and
        // disposed, _proces stays null and the next call tries again.
        var gotowy = new ManualResetEventSlim(false);
        // Captures this proces rather than _proces, so the thread keeps reading the same process
        // until its stdout closes.
        new Thread(() => Czytaj(proces, gotowy)) { IsBackground = true, Name = "jxa-stdout" }.Start();
        // Stderr is only logged, never matched to requests.
        proces.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                EventLog.Warn("JXA_STDERR", e.Data);
            }
        };
        proces.BeginErrorReadLine();

        if (!gotowy.Wait(TimeSpan.FromSeconds(10)))
        {
            try { proces.Kill(entireProcessTree: true); } catch { }
            proces.Dispose();
            throw new RpcException(
                ErrorCodes.PowerPointUnavailable.Name,
                ErrorCodes.PowerPointUnavailable.Value,
                "Proces JXA nie zgłosił gotowości w 10 s.",
                retryable: true);
        }

        // Published only after readiness, so Wykonaj never writes to a process that has not
        // announced itself.
        _proces = proces;
    }

    /// <summary>
    /// Lines that are not JSON are logged and skipped, non-object JSON is skipped silently, and
    /// replies whose id is no longer pending, e.g. after a timeout, are dropped.
    /// </summary>
    private void Czytaj(Process proces, ManualResetEventSlim gotowy)
    {
        try
        {
            while (proces.StandardOutput.ReadLine() is { } linia)
            {
                JsonObject? odp;
                try
                {
                    odp = JsonNode.Parse(linia) as JsonObject;
                }
                catch (System.Text.Json.JsonException)
                {
                    EventLog.Warn("JXA_BAD_LINE", linia);
                    continue;
                }

                if (odp is null)
                {
                    continue;
                }
                if (odp["typ"]?.ToString() == "gotowy")
                {
                    gotowy.Set();
                    continue;
                }
                if (odp["id"] is JsonValue idv && idv.TryGetValue<long>(out var id) && _czekajace.TryRemove(id, out var tcs))
                {
                    tcs.TrySetResult(odp);
                }
            }
        }
        catch (Exception e)
        {
            // Ends the reader; requests still pending then end at their own limit or in Zabij.
            EventLog.Warn("JXA_READ_FAILED", e.Message);
        }
    }

    /// <summary>
    /// Both callers hold _bramka. It detaches _proces first so the next call starts afresh, then
    /// kills the tree, waits up to 2 s and fails all pending requests.
    /// </summary>
    private void Zabij(string powod)
    {
        EventLog.Warn("JXA_KILLED", powod);
        var proces = _proces;
        _proces = null;
        if (proces is null)
        {
            return;
        }
        try { proces.Kill(entireProcessTree: true); } catch { }
        try { proces.WaitForExit(2000); } catch { }
        proces.Dispose();
        Restartow++;
        foreach (var (id, tcs) in _czekajace)
        {
            if (_czekajace.TryRemove(id, out _))
            {
                tcs.TrySetException(new IOException("proces JXA zabity"));
            }
        }
    }

    /// <summary>
    /// ExitCode throws when it is unavailable; -1 then stands for unknown in the log.
    /// </summary>
    private static int SafeExit(Process p)
    {
        try { return p.ExitCode; } catch { return -1; }
    }

    private static string ZapiszSkrypt()
    {
        // Throws InvalidOperationException when the assembly has no serwer.js resource.
        using var zasob = Assembly.GetExecutingAssembly().GetManifestResourceStream("serwer.js")
            ?? throw new InvalidOperationException("Brak zasobu serwer.js w mostku.");
        // Unikatowa nazwa (pid + licznik) – testy i kilka instancji nie nadpisują sobie skryptu.
        var plik = Path.Combine(Path.GetTempPath(), $"welnerex-jxa-{Environment.ProcessId}-{Interlocked.Increment(ref _instancji)}.js");
        using (var wyjscie = File.Create(plik))
        {
            zasob.CopyTo(wyjscie);
        }

        return plik;
    }

    /// <summary>
    /// Closing stdin gives the script end of input before the kill; each step swallows errors so
    /// the temp script is still deleted, and pending requests end at their own limits.
    /// </summary>
    public void Dispose()
    {
        lock (_bramka)
        {
            try { _proces?.StandardInput.Close(); } catch { }
            try
            {
                if (_proces is { HasExited: false })
                {
                    _proces.Kill(entireProcessTree: true);
                }
            }
            catch { }
            _proces?.Dispose();
            _proces = null;
        }
        if (_skrypt is not null)
        {
            try { File.Delete(_skrypt); } catch { }
        }
    }
}
