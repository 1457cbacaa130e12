using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welnerex.PPTBridge.Tests.Jobs;

/// <summary>The real bridge under Wine: <c>wine64 Host.exe</c> (the host stand-in) starts
/// <c>PPTBridge.exe --pipe</c> and relays the pipe to this process's stdin/stdout.
/// <c>scripts/test.sh</c> sets PPTBRIDGE_WIN_DIR, WINEPREFIX and runs under Xvfb.</summary>
public sealed class Bridge : IDisposable
{
    /// <summary>
    /// The variable is read on every access. A missing variable fails the test with the hint to use
    /// the script.
    /// </summary>
    public static string WinDir => Environment.GetEnvironmentVariable("PPTBRIDGE_WIN_DIR")
        ?? throw new InvalidOperationException("PPTBRIDGE_WIN_DIR is not set: run the tests with scripts/test.sh");

    public static string Wine => File.Exists("/usr/lib/wine/wine64") ? "/usr/lib/wine/wine64" : "wine64";

    /// <summary>A Linux path as the bridge sees it inside Wine.</summary>
    public static string WinPath(string linuxPath) => "Z:" + linuxPath.Replace('/', '\\');

    private readonly Process _host;
    /// <summary>
    /// Maps a request id to the call waiting for it. The reader removes the entry when the answer
    /// arrives.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// Holds notifications and lines that matched no pending id. Access is guarded by locking the
    /// list itself, which is also the monitor that WaitFor waits on.
    /// </summary>
    private readonly List<JsonObject> _notifications = new();
    /// <summary>
    /// Increment returns the new value, so the first request gets id 1.
    /// </summary>
    private long _nextId;

    public Bridge(bool hello = true, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(Wine, Path.Combine(WinDir, "Host.exe"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, WorkingDirectory = WinDir,
        };
        // This silences Wine's debug output on stderr. The caller's env below is applied
        // afterwards, so it can override this.
        psi.Environment["WINEDEBUG"] = "-all";
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        _host = Process.Start(psi)!;
        _host.StandardInput.AutoFlush = true;
        // stderr is drained and discarded so the child can never block on a full stderr pipe.
        _host.ErrorDataReceived += (_, _) => { };
        _host.BeginErrorReadLine();
        // The thread is a background thread, so a ReadLine blocked on a live host does not keep
        // the test process alive.
        new Thread(ReadLoop) { IsBackground = true }.Start();
        // Unless hello is false, the constructor completes the handshake itself, requesting 1.0.0,
        // asserting success and allowing 90 s.
        if (hello) Result("hello", new JsonObject { ["requestedProtocolVersion"] = "1.0.0" }, 90_000);
    }

    private void ReadLoop()
    {
        // ReadLine returns null at end of stream when the host exits, which ends the loop.
        while (_host.StandardOutput.ReadLine() is { } line)
        {
            JsonObject msg;
            // Lines that are not a JSON object are dropped without a trace.
            try { msg = JsonNode.Parse(line)!.AsObject(); } catch { continue; }
            if (msg["method"] is not null)
            {
                // Anything with a method is queued as a notification. A reply whose numeric id is
                // pending completes that call. Everything else, such as an error reply to an
                // unparsable line, is queued too; it has no method, so WaitFor(null) finds it.
                lock (_notifications) { _notifications.Add(msg); Monitor.PulseAll(_notifications); }
            }
            else if (msg["id"] is JsonValue v && v.TryGetValue<long>(out var id) && _pending.TryRemove(id, out var tcs))
                tcs.TrySetResult(msg);
            else lock (_notifications) { _notifications.Add(msg); Monitor.PulseAll(_notifications); }
        }
    }

    public void SendLine(string line) => _host.StandardInput.WriteLine(line);

    /// <summary>Sends a request and returns the whole response object.</summary>
    public JsonObject Call(string method, JsonObject? parameters = null, int timeoutMs = 30_000, long? wygasaPoMs = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run off the reader thread, so a slow continuation cannot stall reading.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the line is sent, so even an immediate answer finds its
        // entry.
        _pending[id] = tcs;
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        // wygasaPoMs goes in as a top-level request field beside params, and only when given.
        if (wygasaPoMs is { } w) request["wygasaPoMs"] = w;
        SendLine(request.ToJsonString());
        // Blocks the calling thread. A timeout throws, and an answer that comes later completes a
        // source nobody waits on.
        if (!tcs.Task.Wait(timeoutMs)) throw new TimeoutException($"{method}: no answer in {timeoutMs} ms");
        return tcs.Task.Result;
    }

    /// <summary>
    /// Runs Call on the thread pool with a fixed 60 s limit, so a test can send another request
    /// while this one is outstanding.
    /// </summary>
    public Task<JsonObject> CallAsync(string method, JsonObject? parameters = null, long? wygasaPoMs = null) =>
        Task.Run(() => Call(method, parameters, 60_000, wygasaPoMs));

    public JsonObject Result(string method, JsonObject? parameters = null, int timeoutMs = 30_000)
    {
        var response = Call(method, parameters, timeoutMs);
        Assert.True(response["error"] is null, $"{method}: {response["error"]?.ToJsonString()}");
        return response["result"]!.AsObject();
    }

    /// <summary>The error code (data.code) of a request that must fail.</summary>
    public string ErrorCode(string method, JsonObject? parameters = null, int timeoutMs = 30_000)
    {
        var response = Call(method, parameters, timeoutMs);
        Assert.True(response["error"] is not null, $"{method}: expected an error, got {response.ToJsonString()}");
        // The code asserted on is the string at error.data.code, not the numeric JSON-RPC error
        // code.
        return response["error"]!["data"]!["code"]!.GetValue<string>();
    }

    /// <summary>Waits for a notification (or an unmatched line when <paramref name="method"/> is null)
    /// and takes it off the list; returns its whole object.</summary>
    public JsonObject WaitFor(string? method, Func<JsonObject, bool>? match = null, int timeoutMs = 20_000)
    {
        // The deadline is fixed once, so repeated wakeups do not extend the total wait.
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (_notifications)
        {
            while (true)
            {
                // A null method matches only entries without a method, that is, unmatched replies.
                // match is given params when it is an object, else the whole message. The first,
                // oldest match wins.
                var found = _notifications.FirstOrDefault(n => n["method"]?.GetValue<string>() == method
                    && (match is null || match(n["params"] as JsonObject ?? n)));
                if (found is not null) { _notifications.Remove(found); return found; }
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException($"no {method ?? "line"} in {timeoutMs} ms; seen: " +
                        string.Join(" ", _notifications.Select(n => n["method"]?.GetValue<string>())));
                // Wait releases the lock until the reader's PulseAll or the time left runs out.
                // Either way the loop scans again and recomputes the time left.
                Monitor.Wait(_notifications, left);
            }
        }
    }

    public void ClearNotifications() { lock (_notifications) _notifications.Clear(); }

    public bool Exited(int timeoutMs) => _host.WaitForExit(timeoutMs);

    public void Dispose()
    {
        try { _host.StandardInput.Close(); } catch { }
        // If the host is still running 10 s after its stdin closes, the whole process tree is
        // killed, and errors from that are ignored.
        if (!_host.WaitForExit(10_000)) try { _host.Kill(true); } catch { }
        _host.Dispose();
    }
}
