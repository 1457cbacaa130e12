using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge.Thumbs;

/// <summary>
/// Zarządca miniatur.
///
/// Worker renderuje w OSOBNYM procesie, nigdy handlerem RPC. Dwie warstwy:
///
///   1. KLUCZ zawiera wymiary — <c>sha256_480x270.png</c>. Zmiana rozmiaru nie
///      może nadpisywać wcześniejszej zawartości.
///   2. CACHE na dysku — jeżeli miniatury o tych wymiarach już istnieją,
///      nie ma ponownego renderu.
/// </summary>
internal sealed class ThumbnailService
{
    /// <summary>
    /// Jobs are never removed, so this map grows by one entry per new job for the life of the
    /// service.
    /// </summary>
    private readonly Dictionary<string, Job> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the latest job per deck and size is kept here; a later request for the same
    /// "deckId:WxH" replaces the earlier one, and Find returns that latest one.
    /// </summary>
    private readonly Dictionary<string, Job> _byDeckAndSize = new(StringComparer.Ordinal);
    private readonly string _cacheRoot;
    private int _sequence;

    public ThumbnailService(string? cacheRoot = null)
    {
        _cacheRoot = cacheRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelnerexSWITCH", "thumbs");
        Directory.CreateDirectory(_cacheRoot);
    }

    public string CacheRoot => _cacheRoot;

    public event Action<Job>? Progress;
    public event Action<Job>? Completed;

    public Job? Find(string deckId, int width, int height)
        => _byDeckAndSize.TryGetValue($"{deckId}:{width}x{height}", out var job) ? job : null;

    /// <summary>Klucz cache zawiera wymiary — różne rozmiary nie nadpisują sobie plików.</summary>
    private static string CacheKey(string fileHash, int width, int height, string format)
        => $"{fileHash.Replace("sha256:", string.Empty)}_{width}x{height}.{format}";

    /// <summary>
    /// Startuje job o tych wymiarach albo zwraca gotowy wynik z cache. Wymiar
    /// zmieniony → nowa praca, stare pliki nie są dotykane.
    /// </summary>
    public (Job Job, bool Cached) Request(
        string deckId, string filePath, string fileHash,
        int width, int height, string format, string workerExecutable, bool useCache = true)
    {
        // The cache folder name carries the size, e.g. hash "sha256:ab12" at 480x270 png gives
        // "ab12_480x270.png", so another size never shares or overwrites these files.
        var cacheDir = Path.Combine(_cacheRoot, CacheKey(fileHash, width, height, format));
        // A worker still rendering into that folder is no cache hit: its own job is handed back.
        if (Find(deckId, width, height) is { State: "RUNNING" } running && running.CacheDir == cacheDir)
            return (running, false);
        var job = new Job(
            $"job_{++_sequence:D3}", deckId, cacheDir, width, height, format);
        // The job is registered before the cache check, so a cache hit is also findable by id and
        // by deck and size.
        _jobs[job.JobId] = job;
        _byDeckAndSize[$"{deckId}:{width}x{height}"] = job;

        // cache na dysku — istniejące miniatury nie wymagają drugiego renderu
        var existing = Directory.Exists(cacheDir)
            ? Directory.GetFiles(cacheDir, "*." + format).Length : 0;
        // useCache:false = odśwież świadomie (np. po zamknięciu i otwarciu
        // prezentacji, żeby nie wisiały stare osierocone miniatury).
        if (existing > 0 && !useCache)
        {
            // Zeroing the count sends the request down the render path; the old files stay and the
            // worker overwrites them by name.
            existing = 0;
            Welnerex.PPTBridge.Diagnostics.EventLog.Info(
                "THUMBS_CACHE_BYPASS", $"{deckId} {width}x{height} → liczę od nowa");
        }
        // Any matching file counts as a hit, even if fewer slides were exported than the deck has.
        if (existing > 0)
        {
            job.Total = existing;
            job.Completed = existing;
            job.State = "DONE";
            Welnerex.PPTBridge.Diagnostics.EventLog.Info(
                "THUMBS_CACHE_HIT", $"{deckId} {width}x{height} → {existing} plików");
            // On a hit Completed fires synchronously inside Request, before the caller gets the
            // tuple back.
            Completed?.Invoke(job);
            return (job, true);
        }

        job.State = "RUNNING";
        // The worker runs fire-and-forget on the thread pool, so Progress and Completed fire on
        // pool threads, not the caller's.
        _ = Task.Run(() => RunWorker(job, filePath, workerExecutable));
        return (job, false);
    }

    /// <summary>
    /// Worker renderuje w osobnym procesie i raportuje postęp liniami JSON na stdout.
    /// </summary>
    private void RunWorker(Job job, string filePath, string workerExecutable)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = workerExecutable,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each value separately, so paths with spaces reach the worker intact.
        foreach (var argument in new[]
        {
            "--worker=thumbs",
            "--file", filePath,
            "--out", job.CacheDir,
            "--width", job.Width.ToString(),
            "--height", job.Height.ToString(),
            "--format", job.Format
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Nie udało się uruchomić procesu roboczego.");
            // Stdout is read to the end before waiting, and stderr is drained alongside, so the worker
            // never blocks on a full output or error pipe.
            _ = process.StandardError.ReadToEndAsync();
            while (process.StandardOutput.ReadLine() is { } line)
            {
                HandleWorkerLine(job, line);
            }
            // After stdout closes the wait is capped at 120 seconds; the return value is ignored.
            process.WaitForExit(120_000);
            // A state already set by a workerDone or workerError line wins; the exit code decides
            // only when the worker reported neither.
            if (job.State == "RUNNING")
            {
                job.State = process.ExitCode == 0 ? "DONE" : "FAILED";
            }
        }
        catch (Exception exception)
        {
            job.State = "FAILED";
            Welnerex.PPTBridge.Diagnostics.EventLog.Error(
                "THUMBS_WORKER_FAILED", $"{job.JobId}: {exception.Message}");
        }
        finally
        {
            // Completed fires exactly once per run, on success, failure or exception alike.
            Completed?.Invoke(job);
        }
    }

    private void HandleWorkerLine(Job job, string line)
    {
        JsonObject? payload;
        try
        {
            payload = JsonNode.Parse(line)?.AsObject();
        }
        catch
        {
            // Non-JSON lines and JSON arrays are skipped here, since AsObject throws for
            // non-objects.
            return; // zwykły stderr/stdout jądra, nie nasz NDJSON
        }
        if (payload is null)
        {
            return;
        }

        switch (payload["type"]?.GetValue<string>())
        {
            case "workerStarted":
                job.Total = payload["total"]?.GetValue<int>() ?? 0;
                break;

            case "workerProgress":
                // Missing fields keep the previous values, so a partial progress line never resets
                // the counters.
                job.Completed = payload["completed"]?.GetValue<int>() ?? job.Completed;
                job.Total = payload["total"]?.GetValue<int>() ?? job.Total;
                Progress?.Invoke(job);
                break;

            case "workerDone":
                job.State = "DONE";
                break;

            case "workerError":
                job.State = "FAILED";
                Welnerex.PPTBridge.Diagnostics.EventLog.Error(
                    "THUMBS_WORKER_ERROR", payload["debugMessage"]?.GetValue<string>() ?? line);
                break;
        }
    }

    public JsonObject ToJson(Job job)
    {
        var files = new JsonArray();
        if (Directory.Exists(job.CacheDir))
        {
            foreach (var file in Directory.GetFiles(job.CacheDir, "*." + job.Format)
                         .OrderBy(f => f, StringComparer.Ordinal))
            {
                files.Add(JsonValue.Create(file));
            }
        }

        return new JsonObject
        {
            ["deckId"] = job.DeckId,
            ["jobId"] = job.JobId,
            ["width"] = job.Width,
            ["height"] = job.Height,
            ["format"] = job.Format,
            ["cacheDir"] = job.CacheDir,
            ["files"] = files,
            ["completed"] = job.Completed,
            ["total"] = job.Total,
            ["state"] = job.State
        };
    }

    /// <summary>
    /// Jeden job miniatur. Progress idzie push'em z workera przez stdout JSON,
    /// router tylko nasłuchuje, nie polluje filesystemu.
    /// </summary>
    public sealed record Job(string JobId, string DeckId, string CacheDir, int Width, int Height, string Format)
    {
        public int Completed { get; set; }
        public int Total { get; set; }
        public string State { get; set; } = "QUEUED"; // QUEUED / RUNNING / DONE / FAILED
    }
}
