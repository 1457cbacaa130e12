/*
 * Unit tests run the window z-order and placement rules over plain OpisOkna lists. They check
 * where a show window is inserted among topmost windows, whether it is on top or covered, which
 * windows lie on a monitor and how they are reported, and how an off-screen rectangle is chosen.
 * Lists are built top-first from a short spec string, so list order stands for z-order.
 */
using Welnerex.PPTBridge.Displays;
using Welnerex.PPTBridge.Interop;
using Welnerex.PPTBridge.Okna;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Unit;

public class WindowTests
{
    /// <summary>"1t:50,2h,9" = top first: hwnd, flags (t topmost, h hidden, i iconic), optional left; 100x100 at top 0.</summary>
    private static List<OpisOkna> Okna(string spec) => spec.Split(',').Select(t =>
    {
        var (head, left) = t.Contains(':') ? (t[..t.IndexOf(':')], int.Parse(t[(t.IndexOf(':') + 1)..])) : (t, 0);
        var hwnd = int.Parse(new string(head.TakeWhile(char.IsDigit).ToArray()));
        // The pid is always hwnd*10 and the class and title are C or T plus the hwnd; the response
        // test relies on this (pid 40 for window 4).
        return new OpisOkna(hwnd, (uint)hwnd * 10, "C" + hwnd, "T" + hwnd, left, 0, left + 100, 100,
            !head.Contains('h'), head.Contains('i'), head.Contains('t'));
    }).ToList();

    /// <summary>
    /// This R takes right and bottom, unlike the width-and-height R in PptRulesTests.
    /// </summary>
    private static Win32.RECT R(int l, int t, int r, int b) => new() { left = l, top = t, right = r, bottom = b };

    /// <summary>
    /// The lowest visible topmost window other than the show (9) is chosen, so 2 wins over 1. A
    /// hidden topmost is skipped, and 0 means there is none.
    /// </summary>
    [Theory]
    [InlineData("1t,2t,9,3", 2)]
    [InlineData("9t,1", 0)]
    [InlineData("1t,2th,9", 1)]
    public void Insertion_point_is_lowest_visible_topmost_other_than_show(string spec, int expected) =>
        Assert.Equal((nint)expected, KolejnoscPokazu.PunktWstawienia(Okna(spec), 9));

    /// <summary>
    /// Only ordinary windows above the show that overlap it cover it. A left of 100 only touches
    /// the show's right edge, while -99 overlaps by one pixel. Topmost, iconic and hidden windows,
    /// and windows below, never cover it, and a show missing from the list is not on top.
    /// </summary>
    [Theory]
    [InlineData("1:50,2:-99,9", false, "1,2")]
    [InlineData("1:100,9", true, "")]
    [InlineData("1t,9", true, "")]
    [InlineData("1i,2h,9", true, "")]
    [InlineData("9,1", true, "")]
    [InlineData("1", false, "")]
    public void Show_is_on_top_unless_ordinary_window_above_overlaps(string spec, bool onTop, string covering)
    {
        var o = KolejnoscPokazu.Ocen(Okna(spec), 9);
        Assert.Equal(onTop, o.NaWierzchu);
        Assert.Equal(covering, string.Join(",", o.Zaslaniajace.Select(w => w.Hwnd)));
    }

    /// <summary>
    /// Window 2 is iconic and 4 hidden, while 3 (starting at 1920) and 6 (ending at 0) only touch
    /// an edge. Windows 5 and 7, which are only partly on the monitor, are kept.
    /// </summary>
    [Fact]
    public void Windows_on_monitor_keep_order_and_skip_hidden_minimized_edge_touching() =>
        Assert.Equal("1,5,7", string.Join(",", OknaNaMonitorze.Wybierz(Okna("1,2i,3:1920,4h,5:-50,6:-100,7:1800"),
            R(0, 0, 1920, 1080)).Select(w => w.Hwnd)));

    /// <summary>
    /// zOrder is the list index and processName comes from the supplied lookup. Bounds turn right
    /// and bottom into width and height, and no visibility or iconic field is written.
    /// </summary>
    [Fact]
    public void Windows_response_reports_z_order_and_exclusive_size()
    {
        var j = OknaNaMonitorze.Odpowiedz(Okna("4t:10,2"), pid => "p" + pid);
        Assert.Equal("{\"windows\":[{\"zOrder\":0,\"pid\":40,\"processName\":\"p40\",\"className\":\"C4\",\"title\":\"T4\"," +
            "\"bounds\":{\"x\":10,\"y\":0,\"width\":100,\"height\":100},\"topmost\":true},{\"zOrder\":1,\"pid\":20,\"processName\":\"p20\"," +
            "\"className\":\"C2\",\"title\":\"T2\",\"bounds\":{\"x\":0,\"y\":0,\"width\":100,\"height\":100},\"topmost\":false}]}",
            j.ToJsonString());
    }

    /// <summary>
    /// The rectangle has the primary's size and top, and its right edge lies 100 pixels left of the
    /// leftmost monitor. In the second row the primary is 1920x1080 at top 200 and the leftmost
    /// edge is -1600, giving right -1700 and left -3620.
    /// </summary>
    [Theory]
    [InlineData("0,0,1920,1080,p", -2020, 0, -100, 1080)]
    [InlineData("0,0,1280,1024;1280,200,3200,1280,p;-1600,-300,0,900", -3620, 200, -1700, 1280)]
    public void Offscreen_rect_has_primary_size_and_touches_no_monitor(string spec, int l, int t, int r, int b)
    {
        var mon = spec.Split(';').Select(m => m.Split(',')).Select(p =>
            (Bounds: R(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3])), IsPrimary: p.Length > 4)).ToList();
        var x = PozaEkranami.Prostokat(mon);
        Assert.Equal((l, t, r, b), (x.left, x.top, x.right, x.bottom));
        Assert.DoesNotContain(mon, m => x.left <= m.Bounds.right && x.right >= m.Bounds.left
                                        && x.top <= m.Bounds.bottom && x.bottom >= m.Bounds.top);
    }

    /// <summary>
    /// Shared edges do not count: starting at 3840 or ending at top 0 misses, while starting one
    /// pixel inside at (3839,1079) crosses.
    /// </summary>
    [Theory]
    [InlineData(3840, 0, 4000, 100, false)]
    [InlineData(100, -50, 200, 0, false)]
    [InlineData(3839, 1079, 3900, 1200, true)]
    public void Intersection_ignores_shared_edges(int l, int t, int r, int b, bool crosses) =>
        Assert.Equal(crosses, PozaEkranami.PrzecinaMonitor(R(l, t, r, b), [R(0, 0, 1920, 1080), R(1920, 0, 3840, 1080)]));

    /// <summary>
    /// The show returns only with one monitor present and only when it is off-screen.
    /// </summary>
    [Theory]
    [InlineData(1, true, true)]
    [InlineData(2, true, false)]
    [InlineData(1, false, false)]
    public void Show_returns_only_to_a_single_screen(int monitors, bool offscreen, bool back) =>
        Assert.Equal(back, PozaEkranami.PrzywrocicNaJedynyEkran(monitors, offscreen));
}
