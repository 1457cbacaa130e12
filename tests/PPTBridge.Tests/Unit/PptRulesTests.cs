/*
 * Unit tests pin down the PowerPoint-side decision rules as pure functions. They cover when the
 * frame window is acted on, when a show counts as vanished or completed, how slide polls and
 * open-error messages map to outcomes, how COM rejections are retried, and how show windows are
 * found, awaited, matched and placed on monitors. Window enumeration, clocks and sleeps are
 * replaced by FakeWindows and plain delegates, so no PowerPoint or real window is needed.
 * ComRetryPolicy.LimitMs is static shared state, so the test that lowers it restores it in a
 * finally block.
 */
using System.Runtime.InteropServices;
using Welnerex.PPTBridge.Displays;
using Welnerex.PPTBridge.Interop;
using Welnerex.PPTBridge.Ppt;
using Welnerex.PPTBridge.Rpc;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Unit;

public class PptRulesTests
{
    /// <summary>
    /// Zero document windows gives ZepchnijIMinimalizuj, while a count of -1 gives NieRuszaj.
    /// </summary>
    [Theory]
    [InlineData(0, "ZepchnijIMinimalizuj")]
    [InlineData(-1, "NieRuszaj")]
    public void Frame_is_tamed_only_without_document_windows(int windows, string action) =>
        Assert.Equal(action, FrameDecision.Decide(windows).ToString());

    /// <summary>
    /// Dropping any one of the three conditions turns the answer to false: an id must be present,
    /// its window known, and that window no longer alive.
    /// </summary>
    [Theory]
    [InlineData("s1", true, false, true)]
    [InlineData(null, true, false, false)]
    [InlineData("s1", false, false, false)]
    [InlineData("s1", true, true, false)]
    public void Show_vanished_only_when_known_window_died(string? showId, bool known, bool alive, bool vanished) =>
        Assert.Equal(vanished, SlideWatcher.ShowVanished(showId, known, alive));

    /// <summary>
    /// An empty deck (0 of 0) still reports closed, so equal counts alone are not enough for
    /// completed.
    /// </summary>
    [Theory]
    [InlineData(5, 5, "completed")]
    [InlineData(4, 5, "closed")]
    [InlineData(0, 0, "closed")]
    public void End_reason_completed_only_after_last_slide(int lastSeen, int count, string reason) =>
        Assert.Equal(reason, SlideWatcher.EndReason(lastSeen, count));

    /// <summary>
    /// Moving from 0 to 1 is only remembered while 2 to 3 notifies, so a previous value of 0 is
    /// handled apart from a real earlier slide.
    /// </summary>
    [Theory]
    [InlineData(3, null, "Skip")]
    [InlineData(3, 3, "Skip")]
    [InlineData(0, 1, "Remember")]
    [InlineData(2, 3, "Notify")]
    public void Slide_poll_decision(int previous, int? current, string outcome) =>
        Assert.Equal(outcome, SlideWatcher.Decide(previous, current).ToString());

    /// <summary>
    /// Matching ignores case, and in the first row the password rule wins even though the message
    /// also says locked.
    /// </summary>
    [Theory]
    [InlineData("The PASSWORD-protected file is locked", "PASSWORD_PROTECTED")]
    [InlineData("File is Locked for editing", "FILE_NOT_READABLE")]
    [InlineData("The file is in use by another process", "FILE_NOT_READABLE")]
    [InlineData("Access denied", "FILE_NOT_READABLE")]
    [InlineData("PowerPoint can't read x.pptx", "FILE_CORRUPT")]
    public void Open_error_code_from_message(string message, string code) =>
        Assert.Equal(code, OpenErrorCode.FromMessage(message));

    /// <summary>
    /// The action throws on calls 1 and 2 (++calls &lt; 3) and returns 42 on call 3. Execute must
    /// therefore retry twice, and the rejection counter must grow by exactly 2. The counter is read
    /// first rather than assumed zero because it is shared across tests.
    /// </summary>
    [Theory]
    [InlineData(unchecked((int)0x80010001))]
    [InlineData(unchecked((int)0x8001010A))]
    public void Com_rejections_are_retried_until_success(int hresult)
    {
        var before = ComRetryPolicy.RecentRejectionCount();
        var calls = 0;
        var r = ComRetryPolicy.Execute(() => ++calls < 3 ? throw new COMException("busy", hresult) : 42, "op");
        Assert.Equal((42, 3), (r, calls));
        Assert.Equal(before + 2, ComRetryPolicy.RecentRejectionCount());
    }

    /// <summary>
    /// With LimitMs at 60, an always-rejecting call gives up quickly with a retryable
    /// POWERPOINT_BUSY -32041. The exception carries the operation name in params and the
    /// COMException as inner exception.
    /// </summary>
    [Fact]
    public void Com_rejections_past_limit_give_retryable_busy()
    {
        var limit = ComRetryPolicy.LimitMs;
        ComRetryPolicy.LimitMs = 60;
        try
        {
            var ex = Assert.Throws<RpcException>(() =>
                ComRetryPolicy.Execute(() => throw new COMException("busy", unchecked((int)0x80010001)), "slides.goto"));
            Assert.Equal(("POWERPOINT_BUSY", -32041, true), (ex.Code, ex.NumericCode, ex.Retryable));
            Assert.Equal("slides.goto", (string?)ex.Params["operation"]);
            Assert.IsType<COMException>(ex.InnerException);
        }
        finally { ComRetryPolicy.LimitMs = limit; }
    }

    /// <summary>
    /// A COM error with another HRESULT, and a non-COM exception, are rethrown as the same object
    /// after one call, without retry or wrapping.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Other_exceptions_pass_unchanged(bool com)
    {
        Exception thrown = com ? new COMException("fail", unchecked((int)0x80004005)) : new InvalidOperationException();
        var calls = 0;
        Assert.Same(thrown, Assert.ThrowsAny<Exception>(() => ComRetryPolicy.Execute(() => { calls++; throw thrown; }, "op")));
        Assert.Equal(1, calls);
    }

    /// <summary>
    /// The fake passes the 1-based call number to the supplied function, so a window can be made to
    /// appear on a chosen poll; Calls records how many polls ran.
    /// </summary>
    private sealed class FakeWindows(Func<int, IReadOnlyList<TopLevelWindow>> byCall) : IWindowEnumerator
    {
        public int Calls;
        public IReadOnlyList<TopLevelWindow> TopLevel() => byCall(++Calls);
    }

    /// <summary>
    /// Each window but one fails a single filter: 3 is invisible, 4 differs only in class-name
    /// case, 5 has the frame class, and 2 has another pid.
    /// </summary>
    private static readonly TopLevelWindow[] Mix =
    [
        new(1, "screenClass", 100, true), new(2, "screenClass", 200, true), new(3, "screenClass", 100, false),
        new(4, "ScreenClass", 100, true), new(5, "PPTFrameClass", 100, true),
    ];

    /// <summary>
    /// A pid of 0 lists the visible show windows of every process, which is why both 1 and 2
    /// appear. FindNew returns the first current window not in the known set, or 0 when all are
    /// known.
    /// </summary>
    [Theory]
    [InlineData(100, "", "1", 1)]
    [InlineData(0, "", "1,2", 1)]
    [InlineData(0, "1", "1,2", 2)]
    [InlineData(0, "1,2", "1,2", 0)]
    public void Finder_lists_visible_show_windows_of_process(int pid, string before, string current, int found)
    {
        var f = new ShowWindowFinder(new FakeWindows(_ => Mix));
        Assert.Equal(current, string.Join(",", f.Current(pid)));
        var known = before.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(h => (nint)int.Parse(h)).ToHashSet();
        Assert.Equal((nint)found, f.FindNew(known, pid));
    }

    /// <summary>
    /// In the first row the window appears on the third poll. In the second, a true cancel gives 0
    /// even though the window is present on the first poll. In the third, the window never appears
    /// and the 40 ms timeout ends the wait.
    /// </summary>
    [Theory]
    [InlineData(3, false, 1000, 7)]
    [InlineData(1, true, 1000, 0)]
    [InlineData(int.MaxValue, false, 40, 0)]
    public void WaitForNew_polls_until_window_cancel_or_timeout(int appearsOnCall, bool cancel, int timeoutMs, int expected)
    {
        var f = new ShowWindowFinder(new FakeWindows(n => n >= appearsOnCall ? [new(7, "screenClass", 1, true)] : []));
        Assert.Equal((nint)expected, f.WaitForNew(new HashSet<nint>(), 0, TimeSpan.FromMilliseconds(timeoutMs), () => cancel));
    }

    /// <summary>
    /// The delegates move a fake clock by fixed steps, so ArmToDetectMs and ExposureMs are exact (3
    /// and 4 ms in the first row). With no window, the sentinel stops after 5 polls with no push
    /// and null timings.
    /// </summary>
    [Theory]
    [InlineData(4, 100, 7, 1, 3d, 4d, 4)]
    [InlineData(int.MaxValue, 5, 0, 0, null, null, 5)]
    public void Sentinel_pushes_first_new_window_and_times_on_injected_clock(int appearsOnCall, double timeoutMs,
        int found, int pushes, double? armToDetect, double? exposure, int polls)
    {
        double now = 0;
        var windows = new FakeWindows(n => n >= appearsOnCall ? [new(7, "screenClass", 1, true)] : []);
        var s = new ShowWindowSentinel(new ShowWindowFinder(windows), _ => now += 3, () => now, () => now += 1);
        s.Watch(new HashSet<nint>(), 0, timeoutMs);
        Assert.Equal(((nint)found, pushes, armToDetect, exposure, polls), (s.Found, s.PushCount, s.ArmToDetectMs, s.ExposureMs, windows.Calls));
    }

    /// <summary>
    /// Builds a RECT from left, top, width and height.
    /// </summary>
    private static Win32.RECT R(int l, int t, int w, int h) => new() { left = l, top = t, right = l + w, bottom = t + h };

    /// <summary>
    /// The first row's right edge is 4 pixels off yet still matches, so the 2-pixel tolerance
    /// applies to position and size. A left of 3 or a height of 1077 fails.
    /// </summary>
    [Theory]
    [InlineData(2, -2, 1922, 1078, true)]
    [InlineData(3, 0, 1920, 1080, false)]
    [InlineData(0, 0, 1920, 1077, false)]
    public void Rect_matches_within_two_pixels(int l, int t, int w, int h, bool ok) =>
        Assert.Equal(ok, ShowWindowPlacer.RectZgodny(R(l, t, w, h), R(0, 0, 1920, 1080)));

    /// <summary>
    /// A relayout is needed when the DPI changed or stays at 144; only 96 to 96 needs none.
    /// </summary>
    [Theory]
    [InlineData(96u, 96u, false)]
    [InlineData(96u, 144u, true)]
    [InlineData(144u, 144u, true)]
    public void Relayout_when_dpi_changed_or_scaled(uint before, uint after, bool relayout) =>
        Assert.Equal(relayout, ShowWindowPlacer.TrzebaPrzeliczyc(before, after));

    /// <summary>
    /// Right and bottom are exclusive, so x 1920 belongs to B (7), (1919,1079) is A's last pixel,
    /// and x 3840 is on no monitor (-1). The result is the monitor's first field, not its list
    /// position.
    /// </summary>
    [Theory]
    [InlineData(1920, 540, 7)]
    [InlineData(1919, 1079, 5)]
    [InlineData(3840, 0, -1)]
    public void Monitor_containing_point_uses_exclusive_right_bottom(int x, int y, int enumIndex)
    {
        var m = new List<DisplayEnumerator.Monitor>
        {
            new(5, "A", R(0, 0, 1920, 1080), R(0, 0, 1920, 1040), true),
            new(7, "B", R(1920, 0, 1920, 1080), R(1920, 0, 1920, 1040), false),
        };
        Assert.Equal(enumIndex, ShowWindowPlacer.MonitorContaining(m, x, y));
    }
}
