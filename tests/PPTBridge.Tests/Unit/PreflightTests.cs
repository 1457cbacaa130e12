/*
 * Unit tests for the preflight report feed PreflightService.Report hand-built PreflightFacts, an
 * installed-font list and an optional open-test outcome. Each test reads back the JSON findings,
 * the per-check statuses and the overall verdict. Other tests cover SystemFontIndex name matching
 * and OpenXmlPreflightReader, which builds PreflightFacts from a deck that TestDecks writes to a
 * temp folder. Findings are flattened to "SEVERITY CODE params" strings, so a whole set, including
 * its order, is compared in one assertion.
 */
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Preflight;
using Welnerex.PPTBridge.Rpc;
using Xunit;
using Outcome = Welnerex.PPTBridge.Preflight.PreflightService.OpenTestOutcome;

namespace Welnerex.PPTBridge.Tests.Unit;

public class PreflightTests
{
    /// <summary>
    /// The defaults describe a 3-slide 16:9 deck with no fonts, media, auto-advance or click steps.
    /// Each test sets only the field it checks, and every other check stays clean.
    /// </summary>
    private static PreflightFacts Facts(long cx = TestDecks.Emu16x9Width, long cy = TestDecks.Emu16x9Height,
        Dictionary<string, IReadOnlyList<int>>? fonts = null, string[]? themeFonts = null, LinkedMedia[]? linked = null,
        EmbeddedMedia[]? embedded = null, int[]? autoAdvance = null, int clickSteps = 0) =>
        new(3, cx, cy, fonts ?? [], themeFonts ?? [], linked ?? [], embedded ?? [], autoAdvance ?? [], clickSteps);

    /// <summary>
    /// Calibri is the only installed font and the open test passes in 900 ms by default. Passing
    /// openTest false sends a null outcome, which the report turns into a SKIPPED open-test check.
    /// </summary>
    private static JsonObject Report(PreflightFacts f, string[]? installed = null, bool openTest = true) =>
        PreflightService.Report("d.pptx", "sha256:00", f, installed ?? ["Calibri"], openTest ? new Outcome(true, 900, null) : null);

    /// <summary>Findings of one check as "SEVERITY CODE params".</summary>
    private static string[] Of(JsonObject report, string check) => report["findings"]!.AsArray()
        .Where(n => (string)n!["check"]! == check)
        .Select(n => $"{n!["severity"]} {n["code"]} {n["params"]!.ToJsonString()}").ToArray();

    /// <summary>
    /// The ratio is width over height, shown to three decimals: 9144000/6858000 = 1.333 warns as
    /// 4:3. Ratios from 1.55 to 1.85 pass with the nearest label, 2.0 is too wide, and a ratio
    /// below 1 is an ERROR labelled pion. A zero width gives ASPECT_UNKNOWN with label "?".
    /// </summary>
    [Theory]
    [InlineData(9144000, 6858000, "WARNING", "WARNING ASPECT_NARROW {\"ratio\":1.333,\"label\":\"4:3\"}", "4:3")]
    [InlineData(10972800, 6858000, "OK", null, "16:10")]
    [InlineData(1550, 1000, "OK", null, "16:10")]    // lower bound of the accepted range
    [InlineData(1850, 1000, "OK", null, "16:9")]     // upper bound
    [InlineData(2000, 1000, "WARNING", "WARNING ASPECT_WIDE {\"ratio\":2,\"label\":\"inne\"}", "inne")]
    [InlineData(6858000, 9144000, "ERROR", "ERROR ASPECT_PORTRAIT {\"ratio\":0.75,\"label\":\"pion\"}", "pion")]
    [InlineData(0, 6858000, "WARNING", "WARNING ASPECT_UNKNOWN {}", "?")]
    public void AspectRatio_is_judged_by_width_over_height(long cx, long cy, string check, string? finding, string label)
    {
        var r = Report(Facts(cx, cy));
        Assert.Equal(check, (string)r["checks"]!["aspectRatio"]!);
        Assert.Equal(label, (string)r["aspectRatio"]!);
        Assert.Equal(finding is null ? [] : new[] { finding }, Of(r, "aspectRatio"));
    }

    /// <summary>
    /// Calibri-Bold counts as installed through the style-suffix rule, leaving Alpha and zeta,
    /// which are sorted by name. Theme findings follow in their given order, which is why Zed Major
    /// precedes Ace Minor.
    /// </summary>
    [Fact]
    public void Fonts_missing_slide_fonts_sorted_then_theme_fonts_in_source_order()
    {
        var f = Facts(fonts: new() { ["zeta"] = [2], ["Calibri"] = [1], ["Alpha"] = [1, 3], ["Calibri-Bold"] = [4] },
            themeFonts: ["Zed Major", "Calibri", "Ace Minor"]);
        Assert.Equal(new[]
        {
            "WARNING FONT_MISSING {\"fontName\":\"Alpha\",\"slides\":[1,3]}",
            "WARNING FONT_MISSING {\"fontName\":\"zeta\",\"slides\":[2]}",
            "WARNING THEME_FONT_MISSING {\"fontName\":\"Zed Major\"}",
            "WARNING THEME_FONT_MISSING {\"fontName\":\"Ace Minor\"}",
        }, Of(Report(f), "fonts"));
    }

    /// <summary>
    /// An empty installed list gives a single FONTS_NOT_CHECKED warning instead of flagging every
    /// font.
    /// </summary>
    [Fact]
    public void Fonts_without_installed_list_are_not_checked()
    {
        var r = Report(Facts(fonts: new() { ["Nowhere"] = [1] }, themeFonts: ["Nowhere"]), installed: []);
        Assert.Equal(["WARNING FONTS_NOT_CHECKED {}"], Of(r, "fonts"));
    }

    /// <summary>
    /// Each reference is judged on its own, so the unreachable target on slides 1 and 4 gives two
    /// findings in input order. A reachable local file gives none, and any unreachable item makes
    /// the whole check ERROR. The doubled backslashes come from C# escaping over JSON escaping of a
    /// UNC path.
    /// </summary>
    [Fact]
    public void LinkedMedia_unreachable_is_error_only_and_reachable_network_is_warning()
    {
        var r = Report(Facts(linked: [new("\\\\srv\\a.mp4", 1, false, true), new("https://x/b.mp4", 2, true, true),
            new("c.mp4", 3, true, false), new("\\\\srv\\a.mp4", 4, false, true)]));
        Assert.Equal(new[]
        {
            "ERROR LINKED_MEDIA_UNREACHABLE {\"target\":\"\\\\\\\\srv\\\\a.mp4\",\"slides\":[1]}",
            "WARNING LINKED_MEDIA_NETWORK {\"target\":\"https://x/b.mp4\",\"slides\":[2]}",
            "ERROR LINKED_MEDIA_UNREACHABLE {\"target\":\"\\\\\\\\srv\\\\a.mp4\",\"slides\":[4]}",
        }, Of(r, "linkedMedia"));
        Assert.Equal("ERROR", (string)r["checks"]!["linkedMedia"]!);
    }

    /// <summary>
    /// The limit is strictly above 200, and the finding reports the truncated total and the number
    /// of embedded items.
    /// </summary>
    [Theory]
    [InlineData(100L << 20, (100L << 20) + 500 * 1024, null)]   // 200 MiB + 500 KiB truncates to 200: not over
    [InlineData(110L << 20, 100L << 20, "WARNING EMBEDDED_MEDIA_LARGE {\"megabytes\":210,\"count\":2}")]
    public void EmbeddedMedia_total_over_200_MiB_warns(long a, long b, string? finding)
    {
        var r = Report(Facts(embedded: [new("video/mp4", a, 1), new("video/mp4", b, 2)]));
        Assert.Equal(finding is null ? [] : new[] { finding }, Of(r, "embeddedVideo"));
    }

    /// <summary>
    /// A total of 150 click steps is still fine and 151 warns. All auto-advance slides share one
    /// finding, placed before the animation one.
    /// </summary>
    [Theory]
    [InlineData(new int[0], 150, new string[0])]
    [InlineData(new[] { 2, 5 }, 151, new[] { "WARNING AUTO_ADVANCE {\"slides\":[2,5]}", "WARNING ANIMATION_HEAVY {\"buildCount\":151}" })]
    public void Animations_warn_on_auto_advance_and_over_150_click_steps(int[] auto, int clicks, string[] findings) =>
        Assert.Equal(findings, Of(Report(Facts(autoAdvance: auto, clickSteps: clicks)), "animations"));

    /// <summary>
    /// A null outcome means SKIPPED, and a failure reports its error code or else OPEN_TEST_FAILED.
    /// A pass up to 10000 ms inclusive is OK, while 10001 is slow. The check status must match the
    /// finding's severity, taken from its first word.
    /// </summary>
    [Theory]
    [InlineData(null, 0L, null, "SKIPPED OPEN_TEST_SKIPPED {}")]
    [InlineData(false, 1200L, "PASSWORD_PROTECTED", "ERROR PASSWORD_PROTECTED {\"durationMs\":1200}")]
    [InlineData(false, 60000L, null, "ERROR OPEN_TEST_FAILED {\"durationMs\":60000}")]
    [InlineData(true, 10000L, null, "OK OPEN_TEST_PASSED {\"durationMs\":10000}")]
    [InlineData(true, 10001L, null, "WARNING OPEN_TEST_SLOW {\"durationMs\":10001}")]
    public void OpenTest_outcome_gives_one_finding(bool? opened, long ms, string? error, string finding)
    {
        var r = PreflightService.Report("d.pptx", "h", Facts(), ["Calibri"],
            opened is { } o ? new Outcome(o, ms, error) : null);
        Assert.Equal([finding], Of(r, "openTest"));
        Assert.Equal(finding.Split(' ')[0], (string)r["checks"]!["openTest"]!);
    }

    /// <summary>
    /// The overall result is the most severe check, ranked OK &lt; SKIPPED &lt; WARNING &lt; ERROR.
    /// The height stays 16:9, so in the last two rows the aspect check alone outranks the skipped
    /// open test.
    /// </summary>
    [Theory]
    [InlineData(TestDecks.Emu16x9Width, true, "OK")]
    [InlineData(TestDecks.Emu16x9Width, false, "SKIPPED")]  // Waga: a skipped check ranks above a clean pass
    [InlineData(TestDecks.Emu4x3Width, false, "WARNING")]
    [InlineData(1000, false, "ERROR")]                      // portrait
    public void Overall_is_the_worst_check(long cx, bool openTest, string overall) =>
        Assert.Equal(overall, (string)Report(Facts(cx, TestDecks.Emu16x9Height), openTest: openTest)["overall"]!);

    /// <summary>
    /// Names are compared case-insensitively on letters and digits only, and at most one style
    /// suffix is removed from either side. An installed name of 31 characters is taken as cut short
    /// and matches the longer asked name, while one of 30 is not. Blank or symbol-only names count
    /// as present.
    /// </summary>
    [Theory]
    [InlineData("Arial", "ARIAL", true)]                        // exact, case ignored
    [InlineData("Segoe UI", "segoe-ui", true)]                  // letters and digits only
    [InlineData("Helvetica", "Helvetica-Bold", true)]           // asked name minus a style suffix
    [InlineData("Arial Bold", "Arial", true)]                   // installed name minus a style suffix
    [InlineData("Arial", "Arial Bold Italic", true)]            // compound suffix is tried first
    [InlineData("Segoe UI", "Segoe UI Semibold Italic", true)]  // longer compound before the one that ends it
    [InlineData("Arial", "Arial Condensed Bold", false)]        // only one suffix is removed
    [InlineData("Abcdefghij Klmnopqrst Uvwxyz 12", "Abcdefghij Klmnopqrst Uvwxyz 12 Pro", true)] // 31 chars: GDI-cut
    [InlineData("Abcdefghij Klmnopqrst Uvwxyz 1", "Abcdefghij Klmnopqrst Uvwxyz 1 Pro", false)]  // 30 chars: not cut
    [InlineData("Arial", " ", true)]                            // nothing to check
    [InlineData("Arial", "--", true)]                           // no letter or digit
    [InlineData("Arial", "Calibri", false)]
    public void SystemFontIndex_matching(string installed, string asked, bool has) =>
        Assert.Equal(has, new SystemFontIndex([installed]).Ma(asked));

    /// <summary>
    /// The deck has five 4:3 slides with theme major and minor faces set, linked files created next
    /// to it, and one linked file left absent.
    /// </summary>
    [Fact]
    public void Reader_collects_slide_size_fonts_media_transitions_and_click_steps()
    {
        var dir = TestDecks.TempDir();
        File.WriteAllBytes(Path.Combine(dir, "here.mp4"), [1]);
        File.WriteAllBytes(Path.Combine(dir, "my clip.mp4"), [1]);
        var path = TestDecks.Build(Path.Combine(dir, "d.pptx"), [
            new(Font: "Aptos"), new(Font: "+mn-lt", LinkedMedia: "here.mp4"),
            new(Font: "+mj-lt", AdvanceAfterMs: 3000, ClickSteps: 2, LinkedMedia: "gone.mp4"),
            new(Video: true, ClickSteps: 1, LinkedMedia: "https://example.com/v.mp4"),
            new(Font: "aptos", LinkedMedia: "my%20clip.mp4")],
            TestDecks.Emu4x3Width, TestDecks.Emu4x3Height, majorFont: "Major Face", minorFont: "Minor Face");

        var f = OpenXmlPreflightReader.Read(path);

        Assert.Equal((5, TestDecks.Emu4x3Width, TestDecks.Emu4x3Height), (f.SlideCount, f.SlideWidthEmu, f.SlideHeightEmu));
        // The +mj-lt and +mn-lt placeholders resolve to the theme faces, and "Aptos" on slide 1
        // merges with "aptos" on slide 5 under one key.
        Assert.Equal(["Aptos 1,5", "Major Face 3", "Minor Face 2"],
            f.Fonts.Select(p => $"{p.Key} {string.Join(",", p.Value)}").Order(StringComparer.Ordinal));
        Assert.Equal(["Major Face", "Minor Face"], f.ThemeFonts);
        // Targets are kept as written, yet my%20clip.mp4 counts as reachable because it finds "my
        // clip.mp4". gone.mp4 does not exist, and only the https target is marked as network.
        Assert.Equal(new LinkedMedia[] { new("here.mp4", 2, true, false), new("gone.mp4", 3, false, false),
            new("https://example.com/v.mp4", 4, true, true), new("my%20clip.mp4", 5, true, false) }, f.Linked);
        Assert.Equal([new EmbeddedMedia("video/mp4", 2048, 4)], f.Embedded); // two references, one part
        Assert.Equal([3], f.AutoAdvanceSlides);
        // The click steps are summed across slides: 2 on slide 3 plus 1 on slide 4.
        Assert.Equal(3, f.ClickSteps);
    }

    /// <summary>
    /// A missing path gives FILE_NOT_FOUND, and a file that is not a package gives
    /// OPENXML_READ_FAILED. Both carry the path as filePath.
    /// </summary>
    [Theory]
    [InlineData(false, "FILE_NOT_FOUND")]
    [InlineData(true, "OPENXML_READ_FAILED")]
    public void Reader_reports_missing_or_unreadable_file(bool exists, string code)
    {
        var path = Path.Combine(TestDecks.TempDir(), "x.pptx");
        if (exists) File.WriteAllText(path, "not a package");
        var ex = Assert.Throws<RpcException>(() => OpenXmlPreflightReader.Read(path));
        Assert.Equal((code, path), (ex.Code, (string)ex.Params["filePath"]!));
    }
}
