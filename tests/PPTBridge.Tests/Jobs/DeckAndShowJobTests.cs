/*
 * Drives the bridge end to end: the handshake and its error codes, opening, listing and closing
 * decks, and a slide show through navigation, media, blackout, ending and off-screen placement.
 * Each test starts its own Bridge, which is a fresh host under Wine, and disposes it at the end.
 * Decks are built by TestDecks in a temporary directory and passed as Z: paths. A notification
 * caused by a request is checked after that request returns. WaitFor still finds it even if it
 * arrived earlier, because notifications are queued.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Jobs;

/// <summary>Handshake, decks and slide shows through the pipe of the real bridge under Wine.</summary>
public sealed class DeckAndShowJobTests
{
    private static JsonObject P(string deckId) => new() { ["deckId"] = deckId };

    [Fact]
    public void Handshake_errors_and_shutdown()
    {
        // hello: false lets the test send requests before any handshake.
        using var bridge = new Bridge(hello: false);
        // Before hello, getState is refused with NOT_READY. The 90 s limit covers the bridge's
        // first start.
        Assert.Equal("NOT_READY", bridge.ErrorCode("getState", timeoutMs: 90_000));
        // ping is answered even before the handshake.
        Assert.NotNull(bridge.Result("ping")["monotonicMs"]);
        // A requested 2.0.0 is refused, while 1.9.0 is accepted and answered with the bridge's own
        // version, 1.13.0.
        Assert.Equal("PROTOCOL_MISMATCH", bridge.ErrorCode("hello", new JsonObject { ["requestedProtocolVersion"] = "2.0.0" }));
        var hello = bridge.Result("hello", new JsonObject { ["requestedProtocolVersion"] = "1.9.0" });
        Assert.Equal("1.13.0", hello["protocolVersion"]!.GetValue<string>());
        Assert.Equal("METHOD_NOT_FOUND", bridge.ErrorCode("noSuchMethod"));
        // An unparsable line gives a reply that matches no pending id, so it lands in the queue
        // and is read with WaitFor(null).
        bridge.SendLine("{not json");
        Assert.Equal("PARSE_ERROR", bridge.WaitFor(null)["error"]!["data"]!["code"]!.GetValue<string>());
        Assert.NotNull(bridge.Result("getState")["powerPoint"]);

        bridge.Result("shutdown");
        var after = bridge.Call("ping");
        // The bridge either still answers SHUTTING_DOWN or has already gone.
        Assert.Equal("SHUTTING_DOWN", after["error"]!["data"]!["code"]!.GetValue<string>());
        // This is true only if the host process ends within 30 s.
        Assert.True(bridge.Exited(30_000));
    }

    [Fact]
    public void Decks_open_list_info_and_close()
    {
        var dir = TestDecks.TempDir();
        var path = TestDecks.Plain(dir, 3);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        using var bridge = new Bridge();

        // A missing file gives FILE_NOT_FOUND and an existing text file gives UNSUPPORTED_FORMAT.
        // Neither leaves a deck behind, so listDecks later counts exactly one.
        Assert.Equal("FILE_NOT_FOUND", bridge.ErrorCode("openDeck",
            new JsonObject { ["filePath"] = Bridge.WinPath(Path.Combine(dir, "missing.pptx")) }));
        Assert.Equal("UNSUPPORTED_FORMAT", bridge.ErrorCode("openDeck",
            new JsonObject { ["filePath"] = Bridge.WinPath(Path.Combine(dir, "notes.txt")) }));

        // Plain(dir, 3) builds three slides, and the deck is expected to report 16:9 and LOADED.
        var deck = bridge.Result("openDeck", new JsonObject { ["filePath"] = Bridge.WinPath(path) }, 90_000)["deck"]!;
        var deckId = deck["deckId"]!.GetValue<string>();
        Assert.Equal(3, deck["slideCount"]!.GetValue<int>());
        Assert.Equal("16:9", deck["aspectRatio"]!.GetValue<string>());
        Assert.Equal("LOADED", deck["lifecycle"]!.GetValue<string>());

        Assert.Equal(deckId, bridge.Result("getDeckInfo", P(deckId))["deck"]!["deckId"]!.GetValue<string>());
        // listDecks and getState must both show just the one deck opened above.
        Assert.Single(bridge.Result("listDecks")["decks"]!.AsArray());
        Assert.Single(bridge.Result("getState")["decks"]!.AsArray());

        bridge.Result("closeDeck", P(deckId));
        // closeDeck answers first. The deckClosed notification, with reason requested, is awaited
        // separately.
        Assert.Equal("requested", bridge.WaitFor("deckClosed")["params"]!["reason"]!.GetValue<string>());
        Assert.Empty(bridge.Result("listDecks")["decks"]!.AsArray());
        // After closing, the deck id is no longer known.
        Assert.Equal("DECK_NOT_FOUND", bridge.ErrorCode("getDeckInfo", P(deckId)));
    }

    [Fact]
    public void Show_runs_navigates_blacks_out_controls_media_and_ends()
    {
        var dir = TestDecks.TempDir();
        // Only the middle slide carries a video, so media control works on slide 2 alone.
        var path = TestDecks.Build(Path.Combine(dir, "film.pptx"),
            new[] { new TestSlide(), new TestSlide(Video: true), new TestSlide() });
        using var bridge = new Bridge();
        var deckId = bridge.Result("openDeck", new JsonObject { ["filePath"] = Bridge.WinPath(path) }, 90_000)["deck"]!["deckId"]!.GetValue<string>();
        // Bounds of the first display, kept for the off-screen check at the end.
        var monitor = bridge.Result("listDisplays")["displays"]![0]!["bounds"]!;

        var run = bridge.Result("runSlideShow", new JsonObject { ["deckId"] = deckId, ["monitor"] = 0 }, 60_000);
        Assert.Equal("SHOW_RUNNING", run["deck"]!["lifecycle"]!.GetValue<string>());
        Assert.NotNull(run["deck"]!["windowHandle"]);
        Assert.Equal(0, run["placement"]!["landedOnMonitor"]!.GetValue<int>());
        Assert.True(run["placement"]!["sizeOk"]!.GetValue<bool>());
        Assert.Equal(deckId, bridge.WaitFor("showStarted")["params"]!["deckId"]!.GetValue<string>());
        // The lifecycle change also comes as a deckStateChanged notification. The predicate skips
        // any earlier state changes still queued.
        bridge.WaitFor("deckStateChanged", p => p["deck"]!["lifecycle"]!.GetValue<string>() == "SHOW_RUNNING");
        // A second runSlideShow on a deck that is already showing is refused.
        Assert.Equal("SHOW_ALREADY_RUNNING", bridge.ErrorCode("runSlideShow", new JsonObject { ["deckId"] = deckId, ["monitor"] = 0 }));

        var previous = bridge.Result("previousSlide", P(deckId));
        // On slide 1, previousSlide reports atStart.
        Assert.True(previous["atStart"]!.GetValue<bool>());
        var next = bridge.Result("nextSlide", P(deckId));
        Assert.False(next["atEnd"]!.GetValue<bool>());
        Assert.Equal(2, next["slideShow"]!["currentSlide"]!.GetValue<int>());
        // The matching slideChanged notification names slide 1 as the slide left.
        Assert.Equal(1, bridge.WaitFor("slideChanged", p => p["slideShow"]!["currentSlide"]!.GetValue<int>() == 2)
            ["params"]!["previousSlide"]!.GetValue<int>());

        var media = bridge.Result("controlEmbeddedMedia", new JsonObject { ["deckId"] = deckId, ["action"] = "play" })["embeddedMedia"]!;
        Assert.Equal("playing", media["state"]!.GetValue<string>());
        // With the video playing, toggle pauses it.
        media = bridge.Result("controlEmbeddedMedia", new JsonObject { ["deckId"] = deckId, ["action"] = "toggle" })["embeddedMedia"]!;
        Assert.Equal("paused", media["state"]!.GetValue<string>());

        // Trace: nextSlide from 2 to 3 gives atEnd false, and nextSlide again on the last slide
        // gives atEnd true.
        Assert.False(bridge.Result("nextSlide", P(deckId))["atEnd"]!.GetValue<bool>());
        Assert.True(bridge.Result("nextSlide", P(deckId))["atEnd"]!.GetValue<bool>());
        // Slide 3 has no video, so media control there fails.
        Assert.Equal("NO_MEDIA_ON_SLIDE", bridge.ErrorCode("controlEmbeddedMedia", new JsonObject { ["deckId"] = deckId, ["action"] = "play" }));
        // Slide 9 is past the deck's three slides. The failed request leaves the show usable, and
        // gotoSlide 1 then works.
        Assert.Equal("SLIDE_OUT_OF_RANGE", bridge.ErrorCode("gotoSlide", new JsonObject { ["deckId"] = deckId, ["slide"] = 9 }));
        Assert.Equal(1, bridge.Result("gotoSlide", new JsonObject { ["deckId"] = deckId, ["slide"] = 1 })["slideShow"]!["currentSlide"]!.GetValue<int>());

        Assert.True(bridge.Result("setBlackScreen", new JsonObject { ["deckId"] = deckId, ["enabled"] = true })["slideShow"]!["isBlackScreen"]!.GetValue<bool>());
        Assert.False(bridge.Result("setBlackScreen", new JsonObject { ["deckId"] = deckId, ["enabled"] = false })["slideShow"]!["isBlackScreen"]!.GetValue<bool>());

        bridge.Result("endSlideShow", P(deckId));
        // Ending the show through the API reports reason requested and returns the deck to LOADED,
        // still open.
        Assert.Equal("requested", bridge.WaitFor("showEnded")["params"]!["reason"]!.GetValue<string>());
        Assert.Equal("LOADED", bridge.Result("getDeckInfo", P(deckId))["deck"]!["lifecycle"]!.GetValue<string>());

        // Monitor -1: the show is placed off every monitor.
        var off = bridge.Result("runSlideShow", new JsonObject { ["deckId"] = deckId, ["monitor"] = -1 }, 60_000);
        Assert.True(off["placement"]!["offscreen"]!.GetValue<bool>());
        // The off-screen show window, of class screenClass, must not be among the windows listed
        // for the first monitor. DeepClone is needed because the bounds node already has a parent
        // and a JsonNode can have only one.
        var onMonitor = bridge.Result("listWindowsOnMonitor", new JsonObject { ["bounds"] = monitor.DeepClone() })["windows"]!.AsArray();
        Assert.DoesNotContain(onMonitor, w => w!["className"]!.GetValue<string>() == "screenClass");
        bridge.Result("endSlideShow", P(deckId));
    }
}
