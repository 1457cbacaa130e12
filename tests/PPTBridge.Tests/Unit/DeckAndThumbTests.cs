using Welnerex.PPTBridge.Ppt;
using Welnerex.PPTBridge.Rpc;
using Welnerex.PPTBridge.Thumbs;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Unit;

/// <summary>DeckManager checks that fail before PowerPoint is touched (the host is never started), and the
/// thumbnail disk cache.</summary>
public class DeckAndThumbTests
{
    private readonly string _dir = TestDecks.TempDir();

    [Theory]
    [InlineData("none.pptx", false, "FILE_NOT_FOUND")]
    [InlineData("none.txt", false, "FILE_NOT_FOUND")]   // existence is checked before the extension
    [InlineData("notes.txt", true, "UNSUPPORTED_FORMAT")]
    public void Open_rejects_missing_file_and_unsupported_format(string name, bool exists, string code)
    {
        var path = Path.Combine(_dir, name);
        if (exists) File.WriteAllText(path, "x");
        var ex = Assert.Throws<RpcException>(() => new DeckManager(new PowerPointHost()).Open(path, false, false));
        Assert.Equal((code, path), (ex.Code, (string)ex.Params["filePath"]!));
    }

    [Theory]
    [InlineData("a.PPSM", true)]
    [InlineData("a.pptx.txt", false)]
    public void IsSupported_looks_at_last_extension_ignoring_case(string name, bool supported) =>
        Assert.Equal(supported, DeckManager.IsSupported(name));

    [Fact]
    public void Open_at_default_limit_reopens_tracked_file_and_rejects_ninth()
    {
        var manager = new DeckManager(new PowerPointHost());
        var first = new Deck { DeckId = "deck_001", FilePath = Path.Combine(_dir, "D0.PPTX") };
        manager.TrackForTests(first);
        for (var i = 1; i < 8; i++) manager.TrackForTests(new Deck { DeckId = $"deck_00{i + 1}", FilePath = Path.Combine(_dir, $"d{i}.pptx") });
        TestDecks.Plain(_dir, 1, "d0.pptx");
        var ninth = TestDecks.Plain(_dir, 1, "d9.pptx");

        // another spelling (relative segment, other case) of a tracked path gives that deck, whatever the flags
        Assert.Same(first, manager.Open(Path.Combine(_dir, "sub", "..", "d0.pptx"), readOnly: true, withWindow: true));
        var ex = Assert.Throws<RpcException>(() => manager.Open(ninth, false, false));
        Assert.Equal(("DECK_LIMIT_REACHED", 8), (ex.Code, (int)ex.Params["limit"]!));
    }

    [Theory]
    [InlineData("abc", "sha256:ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
    [InlineData(null, "")]   // unreadable: empty, no exception
    public void HashFile_gives_prefixed_lowercase_sha256(string? content, string expected)
    {
        var path = Path.Combine(_dir, "h.bin");
        if (content is not null) File.WriteAllText(path, content);
        Assert.Equal(expected, DeckManager.HashFile(path));
    }

    /// <summary>A service whose cache already holds two 480x270 png thumbnails of deck hash ab12.</summary>
    private (ThumbnailService Service, string Set) CachedService()
    {
        var service = new ThumbnailService(Path.Combine(_dir, "thumbs"));
        var set = Path.Combine(service.CacheRoot, "ab12_480x270.png");
        Directory.CreateDirectory(set);
        foreach (var name in new[] { "001.png", "002.png", "note.txt" }) File.WriteAllBytes(Path.Combine(set, name), [1]);
        return (service, set);
    }

    private string NoWorker => Path.Combine(_dir, "no-worker.exe");

    [Fact]
    public void Thumbs_cached_set_answers_hit_without_worker()
    {
        var (service, set) = CachedService();
        var completed = new List<string>();
        service.Completed += j => completed.Add(j.State);

        var (job, cached) = service.Request("deck_001", "d.pptx", "sha256:ab12", 480, 270, "png", NoWorker);

        Assert.True(cached);
        Assert.Equal((set, "DONE", 2, 2), (job.CacheDir, job.State, job.Completed, job.Total));
        Assert.Equal(["DONE"], completed);   // fired inside Request
        Assert.Same(job, service.Find("deck_001", 480, 270));
    }

    [Theory]
    [InlineData(640, 360, "png", true)]    // another size
    [InlineData(480, 270, "jpg", true)]    // another format
    [InlineData(480, 270, "png", false)]   // useCache false: render anew
    public async Task Thumbs_other_size_or_no_cache_starts_worker(int width, int height, string format, bool useCache)
    {
        var (service, set) = CachedService();
        var done = new TaskCompletionSource<ThumbnailService.Job>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.Completed += j => done.TrySetResult(j);

        var (job, cached) = service.Request("deck_001", "d.pptx", "sha256:ab12", width, height, format, NoWorker, useCache);

        Assert.False(cached);
        Assert.Equal(Path.Combine(service.CacheRoot, $"ab12_{width}x{height}.{format}"), job.CacheDir);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("FAILED", job.State);   // the worker was started and could not run
        Assert.Equal(3, Directory.GetFiles(set).Length);   // old files stay
    }

    [Fact]
    public async Task Thumbs_request_while_worker_renders_gets_that_job_and_chatty_worker_ends()
    {
        // a worker that writes its first thumbnail, waits for the --file path to appear, then fills its error pipe
        var release = Path.Combine(_dir, "go.pptx");
        var worker = Path.Combine(_dir, "worker.sh");
        File.WriteAllText(worker, "#!/bin/sh\nmkdir -p \"$5\"; echo x > \"$5/0001.png\"\n"
            + "while [ ! -f \"$3\" ]; do sleep 0.05; done\nhead -c 300000 /dev/zero >&2\necho '{\"type\":\"workerDone\"}'\n");
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var service = new ThumbnailService(Path.Combine(_dir, "thumbs"));
        var done = new TaskCompletionSource<ThumbnailService.Job>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.Completed += j => done.TrySetResult(j);

        var (first, _) = service.Request("deck_001", release, "sha256:cd34", 320, 180, "png", worker);
        for (var i = 0; i < 200 && !File.Exists(Path.Combine(first.CacheDir, "0001.png")); i++) await Task.Delay(50);
        var (again, cached) = service.Request("deck_001", release, "sha256:cd34", 320, 180, "png", worker);

        Assert.Same(first, again);   // one file of the set is no cache hit
        Assert.False(cached);
        File.WriteAllText(release, "x");
        Assert.Equal("DONE", (await done.Task.WaitAsync(TimeSpan.FromSeconds(10))).State);
    }
}
