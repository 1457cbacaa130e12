/*
 * Drives displays and windows, input devices and capture, the slide watcher, the PowerPoint
 * watchdog and request expiry through a real bridge under Wine. Real key presses are sent with
 * xdotool on the X display the Wine windows live on. Each key press first focuses the show window
 * found by its title. Every answer checked is also written to the test output through Log, so
 * values that are only recorded, not asserted, still show up. Each test opens a fresh three-slide
 * deck in its own temporary directory.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;
using Xunit.Abstractions;

namespace Welnerex.PPTBridge.Tests.Jobs;

/// <summary>Displays, windows, show order, input devices and capture, the slide watcher, the PowerPoint
/// watchdog and request expiry through the pipe of the real bridge under Wine; keys come from xdotool.</summary>
public sealed class WindowsInputWatchdogJobTests(ITestOutputHelper log)
{
    private static JsonObject P(string deckId) => new() { ["deckId"] = deckId };

    private static string Open(Bridge bridge) => bridge.Result("openDeck", new JsonObject
        { ["filePath"] = Bridge.WinPath(TestDecks.Plain(TestDecks.TempDir(), 3)) }, 90_000)["deck"]!["deckId"]!.GetValue<string>();

    private static JsonObject Run(Bridge bridge, string deckId) =>
        bridge.Result("runSlideShow", new JsonObject { ["deckId"] = deckId, ["monitor"] = 0 }, 60_000);

    private static int Slide(Bridge bridge, string deckId) =>
        bridge.Result("getDeckInfo", P(deckId))["deck"]!["slideShow"]!["currentSlide"]!.GetValue<int>();

    /// <summary>
    /// Reads the virtual key from a rawInputReceived notification's params.
    /// </summary>
    private static int Key(JsonObject raw) => raw["event"]!["virtualKey"]!.GetValue<int>();

    private JsonObject Log(string what, JsonObject o) { log.WriteLine($"{what}: {o.ToJsonString()}"); return o; }

    private static string Tool(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is read to the end before waiting, so a child with a full stdout pipe cannot
        // block. The exit code is not looked at.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(15_000);
        return output.Trim();
    }

    /// <summary>A key pressed in the show window: the pointer over it and the X focus on it first.</summary>
    private static void PressInShow(string key)
    {
        // Takes the first matching window id. An empty search gives "", which the next line
        // rejects.
        var window = Tool("xdotool", "search", "--name", "PowerPoint Slide Show").Split('\n')[0];
        Assert.NotEqual("", window);
        Tool("xdotool", "mousemove", "200", "200");
        Tool("xdotool", "windowfocus", window);
        // A short pause before the key is sent, after the focus change.
        Thread.Sleep(300);
        Tool("xdotool", "key", key);
    }

    /// <summary>Windows' service control manager drops the class registration of a COM server that died; Wine 8's
    /// rpcss keeps it, and CoCreateInstance then reaches the dead server. Ending this prefix's rpcss (COM starts it
    /// again on the next call) stands in for that.</summary>
    private static void DropDeadServerRegistrations()
    {
        // rpcss processes are matched by this WINEPREFIX in their environment, so those of other
        // prefixes are left running.
        var prefix = "WINEPREFIX=" + Environment.GetEnvironmentVariable("WINEPREFIX");
        // Only the numeric entries of /proc are process directories.
        foreach (var dir in Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)))
            try
            {
                if (File.ReadAllText(dir + "/cmdline").Contains("rpcss.exe")
                    && File.ReadAllText(dir + "/environ").Split('\0').Contains(prefix))
                    Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public void Displays_windows_on_monitor_and_show_order()
    {
        using var bridge = new Bridge();
        // getdisplaygeometry prints width and height, so "1024 768" becomes [1024, 768].
        var size = Tool("xdotool", "getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
        var display = Log("listDisplays", bridge.Result("listDisplays"))["displays"]![0]!;
        Assert.Equal(0, display["index"]!.GetValue<int>());
        Assert.True(display["isPrimary"]!.GetValue<bool>());
        var bounds = display["bounds"]!;
        // The primary display must start at 0,0 and cover the whole X screen.
        Assert.Equal(new[] { 0, 0, size[0], size[1] },
            new[] { "x", "y", "width", "height" }.Select(k => bounds[k]!.GetValue<int>()).ToArray());

        var deckId = Open(bridge);
        var handle = Run(bridge, deckId)["deck"]!["windowHandle"]!.GetValue<string>();
        var windows = Log("listWindowsOnMonitor", bridge.Result("listWindowsOnMonitor",
            new JsonObject { ["bounds"] = bounds.DeepClone() }))["windows"]!.AsArray();
        // The running show appears among the monitor's windows as class screenClass, owned by
        // POWERPNT.
        Assert.Contains(windows, w => w!["className"]!.GetValue<string>() == "screenClass"
            && w["processName"]!.GetValue<string>() == "POWERPNT");

        var front = Log("setShowOrder front", bridge.Result("setShowOrder", new JsonObject { ["windowHandle"] = handle, ["order"] = "front" }));
        Assert.True(front["applied"]!.GetValue<bool>());
        var back = Log("setShowOrder back", bridge.Result("setShowOrder", new JsonObject { ["windowHandle"] = handle, ["order"] = "back" }));
        Assert.True(back["applied"]!.GetValue<bool>());
        // A handle that belongs to no running show gives SHOW_NOT_RUNNING.
        Assert.Equal("SHOW_NOT_RUNNING", bridge.ErrorCode("setShowOrder", new JsonObject { ["windowHandle"] = "0x1", ["order"] = "front" }));
        bridge.Result("endSlideShow", P(deckId));
    }

    [Fact]
    public void Input_devices_profile_capture_and_learning()
    {
        using var bridge = new Bridge();
        var devices = Log("listInputDevices", bridge.Result("listInputDevices", new JsonObject { ["refresh"] = true }))["devices"]!.AsArray();
        // Wine's keyboard: \\?\HID#VID_845E&PID_0002#...
        var keyboard = devices.First(d => d!["vendorId"]?.GetValue<int>() == 0x845E && d["productId"]?.GetValue<int>() == 2)!;
        // The bridge names devices by its own ids, which start with dev_, rather than by the raw
        // device path.
        var deviceId = keyboard["deviceId"]!.GetValue<string>();
        Assert.StartsWith("dev_", deviceId);

        var profile = Log("setDeviceProfile", bridge.Result("setDeviceProfile", new JsonObject
        {
            ["deviceId"] = deviceId,
            ["bindings"] = new JsonArray(new JsonObject { ["virtualKey"] = 34, ["action"] = "next-slide" })
        }));
        // The answer reports how many bindings were stored: one here, virtual key 34 to
        // next-slide.
        Assert.Equal(1, profile["bindings"]!.GetValue<int>());
        var capture = Log("setInputCapture", bridge.Result("setInputCapture", new JsonObject { ["enabled"] = true }));
        // With capture on, the device with a profile is among the active devices and the hook is
        // installed.
        Assert.Contains(capture["activeDevices"]!.AsArray(), d => d!.GetValue<string>() == deviceId);
        Assert.True(capture["hookInstalled"]!.GetValue<bool>());

        var deckId = Open(bridge);
        Run(bridge, deckId);
        Thread.Sleep(1000);
        PressInShow("Next");
        // The Next key press is expected to arrive as virtual key 34 from the profiled keyboard
        // and to resolve to the bound action.
        var raw = Log("rawInputReceived", bridge.WaitFor("rawInputReceived", p => Key(p) == 34)["params"]!.AsObject());
        Assert.Equal(deviceId, raw["event"]!["deviceId"]!.GetValue<string>());
        Assert.Equal("next-slide", raw["resolvedAction"]!.GetValue<string>());
        Thread.Sleep(500);   // swallowed, failOpenCount and the slide are recorded, not asserted: the hook decides in its own time
        log.WriteLine($"show slide after PageDown: {Slide(bridge, deckId)}");

        var learning = Log("setInputCapture learning", bridge.Result("setInputCapture", new JsonObject { ["enabled"] = true, ["learning"] = true }));
        // Learning is switched on with capture still enabled.
        Assert.True(learning["learning"]!.GetValue<bool>());
        PressInShow("a");
        var unbound = Log("rawInputReceived learning", bridge.WaitFor("rawInputReceived", p => Key(p) == 0x41)["params"]!.AsObject());
        Assert.Equal(deviceId, unbound["event"]!["deviceId"]!.GetValue<string>());
        // In learning mode the unbound "a" key still arrives, as 0x41, from the same device, but
        // with no resolved action.
        Assert.Null(unbound["resolvedAction"]);
        bridge.Result("endSlideShow", P(deckId));
    }

    [Fact]
    public void Slide_watcher_sees_keys_and_the_end_outside_the_api()
    {
        using var bridge = new Bridge();
        var deckId = Open(bridge);
        Run(bridge, deckId);
        Thread.Sleep(1000);   // the watcher remembers slide 1 first
        PressInShow("Right");
        var changed = Log("slideChanged", bridge.WaitFor("slideChanged")["params"]!.AsObject());
        // The slide moved by a key in the show window, not by an API call, so the notification's
        // cause is unknown.
        Assert.Equal("unknown", changed["cause"]!.GetValue<string>());
        Assert.Equal(2, changed["slideShow"]!["currentSlide"]!.GetValue<int>());
        Assert.Equal(1, changed["previousSlide"]!.GetValue<int>());

        PressInShow("Escape");
        var ended = Log("showEnded", bridge.WaitFor("showEnded")["params"]!.AsObject());
        Assert.Equal(deckId, ended["deckId"]!.GetValue<string>());
        // Escape ends the show from inside PowerPoint: the reason is closed, unlike requested
        // after endSlideShow, and the deck stays open as LOADED.
        Assert.Equal("closed", ended["reason"]!.GetValue<string>());
        Assert.Equal("LOADED", bridge.Result("getDeckInfo", P(deckId))["deck"]!["lifecycle"]!.GetValue<string>());
    }

    [Fact]
    public void Watchdog_reports_a_crash_and_the_recovery()
    {
        using var bridge = new Bridge();
        var deckId = Open(bridge);
        var pid = bridge.Result("getState")["powerPoint"]!["processId"]!.GetValue<int>();
        // PowerPoint's process is ended forcibly with Wine's taskkill, using the process id that
        // getState reported.
        Tool(Bridge.Wine, "taskkill", "/F", "/PID", pid.ToString());
        var crashed = Log("pptCrashed", bridge.WaitFor("pptCrashed")["params"]!.AsObject());
        Assert.Equal(pid, crashed["processId"]!.GetValue<int>());
        // The crash notification names the process id and the deck that was open in it.
        Assert.Contains(crashed["affectedDecks"]!.AsArray(), d => d!.GetValue<string>() == deckId);
        DropDeadServerRegistrations();

        // Opening another deck makes the bridge start PowerPoint again, and pptRecovered must
        // report a new process id.
        Open(bridge);
        var recovered = Log("pptRecovered", bridge.WaitFor("pptRecovered")["params"]!.AsObject());
        Assert.NotEqual(pid, recovered["processId"]!.GetValue<int>());
    }

    [Fact]
    public void Request_waiting_past_its_limit_expires_unrun()
    {
        // The debug variable set here makes the bridge accept debugBlockSta.
        using var bridge = new Bridge(env: new Dictionary<string, string> { ["WELNEREX_DEBUG_STA"] = "1" });
        // Holds the bridge's STA for 3000 ms. CallAsync runs the request on the thread pool so the
        // test can go on.
        var slow = bridge.CallAsync("debugBlockSta", new JsonObject { ["ms"] = 3000 });
        Thread.Sleep(500);
        // Trace: listDecks is sent at about 500 ms with a 500 ms limit, while the STA stays busy
        // until about 3000 ms. The wait passes the limit, so the request expires without running.
        var expired = Log("listDecks expired", bridge.Call("listDecks", wygasaPoMs: 500));
        Assert.Equal("REQUEST_EXPIRED", expired["error"]!["data"]!["code"]!.GetValue<string>());
        // The blocking request still finishes and reports the full 3000 ms.
        Assert.Equal(3000, slow.Result["result"]!["blockedMs"]!.GetValue<int>());
        // Once the STA is free, the same 500 ms limit is met and listDecks succeeds.
        Assert.NotNull(bridge.Call("listDecks", wygasaPoMs: 500)["result"]);
    }
}
