/*
 * Drives getNotes, runPreflight and exportThumbnails end to end through the real bridge, each test
 * with its own Bridge and its own temporary decks. F builds the file request with a fixed font
 * list, so only Calibri and Calibri Light count as installed for the font check. Notes answers are
 * flattened to "slide=text" strings for whole-array comparison. Thumbnail sets are checked file by
 * file: returned Windows paths are mapped back to Linux paths and each PNG's header is read for
 * its pixel size.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Jobs;

/// <summary>Notes, preflight and thumbnails through the pipe of the real bridge under Wine.</summary>
public sealed class NotesPreflightThumbsJobTests
{
    /// <summary>
    /// The same parameters are reused for getNotes and openDeck, not only for runPreflight.
    /// </summary>
    private static JsonObject F(string path, bool openTest = false) =>
        new() { ["filePath"] = Bridge.WinPath(path), ["withOpenTest"] = openTest, ["installedFonts"] = new JsonArray("Calibri", "Calibri Light") };

    /// <summary>
    /// Example: slide 1 with notes "Koniec" gives "1=Koniec", and a slide with no notes gives "2=".
    /// </summary>
    private static string[] Texts(JsonObject result) =>
        result["notes"]!.AsArray().Select(n => $"{n!["slide"]}={n["text"]}").ToArray();

    [Fact]
    public void GetNotes_by_file_and_deck_with_subset_and_errors()
    {
        var dir = TestDecks.TempDir();
        var path = TestDecks.Build(Path.Combine(dir, "notes.pptx"),
            [new TestSlide(Notes: ["Powitanie", "drugi akapit"]), new TestSlide(), new TestSlide(Notes: ["Koniec"])]);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "no presentation");
        using var bridge = new Bridge();

        // getNotes reads straight from the file, without an open deck.
        Assert.Equal(["1=Powitanie\ndrugi akapit", "2=", "3=Koniec"], Texts(bridge.Result("getNotes", F(path))));
        var deckId = bridge.Result("openDeck", F(path), 90_000)["deck"]!["deckId"]!.GetValue<string>();
        Assert.Equal(["1=Powitanie\ndrugi akapit", "2=", "3=Koniec"], Texts(bridge.Result("getNotes", new JsonObject { ["deckId"] = deckId })));
        // The subset is asked for as [3, 2] but comes back in slide order, 2 then 3.
        Assert.Equal(["2=", "3=Koniec"], Texts(bridge.Result("getNotes", new JsonObject { ["deckId"] = deckId, ["slides"] = new JsonArray(3, 2) })));
        Assert.Equal(["1=Powitanie\ndrugi akapit"], Texts(bridge.Result("getNotes", new JsonObject { ["filePath"] = Bridge.WinPath(path), ["slides"] = new JsonArray(1) })));
        Assert.Equal("FILE_NOT_FOUND", bridge.ErrorCode("getNotes", F(Path.Combine(dir, "missing.pptx"))));
        // A text file fails in the OpenXML reader, not as UNSUPPORTED_FORMAT as openDeck reports
        // it.
        Assert.Equal("OPENXML_READ_FAILED", bridge.ErrorCode("getNotes", F(Path.Combine(dir, "notes.txt"))));
    }

    [Fact]
    public void RunPreflight_reports_findings_and_runs_the_open_test()
    {
        var dir = TestDecks.TempDir();
        // The bad deck combines a 4:3 page size, an unknown font, a missing linked video and an
        // auto-advance after 5000 ms on slide 2.
        var bad = TestDecks.Build(Path.Combine(dir, "bad.pptx"),
            [new TestSlide(Font: "Nieznana Czcionka"), new TestSlide(LinkedMedia: "film-brak.mp4", AdvanceAfterMs: 5000)],
            TestDecks.Emu4x3Width, TestDecks.Emu4x3Height);
        var clean = TestDecks.Plain(dir, 2, "clean.pptx");
        // Damaged for PowerPoint only: a slide id that points at the master instead of a slide.
        var damaged = TestDecks.Plain(dir, 2, "damaged.pptx");
        // Opened for editing; disposing the document writes the change back into the file.
        using (var doc = PresentationDocument.Open(damaged, true))
            doc.PresentationPart!.Presentation!.SlideIdList!.Append(new SlideId { Id = 300U, RelationshipId = "rIdM" });
        // A few bytes under a .pptx name that the OpenXML reader cannot parse.
        File.WriteAllBytes(Path.Combine(dir, "garbage.pptx"), [0x50, 0x4B, 0x03, 0x04, 1, 2, 3, 4, 5]);
        using var bridge = new Bridge();

        var report = bridge.Result("runPreflight", F(bad))["report"]!;
        var codes = report["findings"]!.AsArray().Select(f => f!["code"]!.GetValue<string>()).ToList();
        // Findings come in this fixed order. The open test is reported as skipped because
        // withOpenTest is false here. The ERROR on linked media makes the overall result ERROR.
        Assert.Equal(["ASPECT_NARROW", "FONT_MISSING", "LINKED_MEDIA_UNREACHABLE", "AUTO_ADVANCE", "OPEN_TEST_SKIPPED"], codes);
        Assert.Equal("ERROR", report["overall"]!.GetValue<string>());
        Assert.Equal("4:3", report["aspectRatio"]!.GetValue<string>());
        Assert.Equal("WARNING", report["checks"]!["fonts"]!.GetValue<string>());
        Assert.Equal("ERROR", report["checks"]!["linkedMedia"]!.GetValue<string>());
        // findings[1] is the font finding and findings[3] is the auto-advance finding, which lists
        // slide 2.
        Assert.Equal("Nieznana Czcionka", report["findings"]![1]!["params"]!["fontName"]!.GetValue<string>());
        Assert.Equal(2, report["findings"]![3]!["params"]!["slides"]![0]!.GetValue<int>());

        report = bridge.Result("runPreflight", F(clean, openTest: true), 90_000)["report"]!;
        Assert.Equal("OK", report["overall"]!.GetValue<string>());
        // With the open test on, the clean deck yields only the pass finding.
        Assert.Equal("OPEN_TEST_PASSED", Assert.Single(report["findings"]!.AsArray())!["code"]!.GetValue<string>());

        report = bridge.Result("runPreflight", F(damaged, openTest: true), 90_000)["report"]!;
        Assert.Equal("ERROR", report["checks"]!["openTest"]!.GetValue<string>());
        // The damaged deck still gets a report, so OpenXML reading passed. Opening it in
        // PowerPoint fails and is reported as FILE_CORRUPT under openTest.
        Assert.Equal("FILE_CORRUPT", report["findings"]!.AsArray().Single(f => f!["check"]!.GetValue<string>() == "openTest")!["code"]!.GetValue<string>());
        // The unparsable file fails as a request error before any open test runs.
        Assert.Equal("OPENXML_READ_FAILED", bridge.ErrorCode("runPreflight", F(Path.Combine(dir, "garbage.pptx"), openTest: true)));
    }

    [Fact]
    public void ExportThumbnails_renders_in_a_worker_and_caches_by_size()
    {
        var dir = TestDecks.TempDir();
        // Unique bytes, so the hash-keyed cache of an earlier run is never hit.
        var path = TestDecks.Build(Path.Combine(dir, "thumbs.pptx"), [new TestSlide(Notes: [dir]), new TestSlide(), new TestSlide()]);
        using var bridge = new Bridge();
        var deckId = bridge.Result("openDeck", F(path), 90_000)["deck"]!["deckId"]!.GetValue<string>();
        // Export returns the immediate answer for one size. Ready waits up to 120 s for the
        // thumbnailsReady notification of one job id and returns its set.
        JsonObject Export(int w, int h, bool useCache = true) => bridge.Result("exportThumbnails",
            new JsonObject { ["deckId"] = deckId, ["width"] = w, ["height"] = h, ["useCache"] = useCache }, 60_000);
        JsonObject Ready(string jobId) => bridge.WaitFor("thumbnailsReady", p => p["set"]!["jobId"]!.GetValue<string>() == jobId, 120_000)["params"]!["set"]!.AsObject();

        var first = Export(320, 180);
        // The first 320x180 export misses the cache and renders asynchronously; the answer carries
        // the jobId to wait for.
        Assert.False(first["cachedHit"]!.GetValue<bool>());
        var set = Ready(first["jobId"]!.GetValue<string>());
        // Progress for the three slides ends with completed 3 of total 3.
        Assert.Equal(3, bridge.WaitFor("thumbnailProgress", p => p["completed"]!.GetValue<int>() == 3)["params"]!["total"]!.GetValue<int>());
        AssertSet(set, 320, 180);
        // getThumbnails for the same size must return exactly the set the notification carried.
        Assert.Equal(set.ToJsonString(), bridge.Result("getThumbnails", new JsonObject { ["deckId"] = deckId, ["width"] = 320, ["height"] = 180 })["set"]!.ToJsonString());

        var again = Export(320, 180);
        // The same size again hits the cache and comes back already DONE, with no wait for a
        // notification.
        Assert.True(again["cachedHit"]!.GetValue<bool>());
        Assert.Equal("DONE", again["state"]!.GetValue<string>());
        var other = Export(160, 120);
        // A different size misses, so the cache is keyed by size as well.
        Assert.False(other["cachedHit"]!.GetValue<bool>());
        AssertSet(Ready(other["jobId"]!.GetValue<string>()), 160, 120);
        var fresh = Export(320, 180, useCache: false);
        // useCache false renders again even though 320x180 is cached.
        Assert.False(fresh["cachedHit"]!.GetValue<bool>());
        AssertSet(Ready(fresh["jobId"]!.GetValue<string>()), 320, 180);
    }

    private static void AssertSet(JsonObject set, int width, int height)
    {
        Assert.Equal("DONE", set["state"]!.GetValue<string>());
        var files = set["files"]!.AsArray().Select(f => LinuxPath(f!.GetValue<string>())).ToList();
        // One file per slide, named by its 1-based number padded to four digits.
        Assert.Equal(["0001.png", "0002.png", "0003.png"], files.Select(Path.GetFileName));
        foreach (var png in files.Select(File.ReadAllBytes))
        {
            // In a PNG the 8-byte signature is followed by the IHDR chunk's 4-byte length. So its
            // type sits at bytes 12 to 15, and width and height are big-endian 32-bit integers at
            // 16 and 20.
            Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
            Assert.Equal((width, height), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        }
    }

    /// <summary>Z:\x → /x; C:\x → $WINEPREFIX/drive_c/x.</summary>
    private static string LinuxPath(string win) => win.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase)
        ? win[2..].Replace('\\', '/')
        : Path.Combine(Environment.GetEnvironmentVariable("WINEPREFIX")!, "drive_" + char.ToLowerInvariant(win[0]), win[3..].Replace('\\', '/'));
}
