/*
 * Builds a JSON preflight report for a presentation file from facts already gathered about it, the
 * host's list of installed fonts and an optional open-test result. Report runs six checks, and
 * each returns a list of Finding values. Ocen turns every finding into an entry of one shared
 * findings array and returns the worst severity in its list as that check's status. Najgorsze then
 * folds the six statuses into the overall value, using the ranking in Waga. No check reads the
 * file itself: all input arrives through PreflightFacts and the method arguments.
 */
namespace Welnerex.PPTBridge.Preflight;

/// <summary>
/// One linked media target as seen on one slide. Linki reports it as an error when it is
/// unreachable, or as a warning when it is reachable but on a network path.
/// </summary>
internal readonly record struct LinkedMedia(string Target, int Slide, bool Reachable, bool NetworkPath);

/// <summary>
/// One embedded media item. Osadzone only sums Bytes and counts the items; ContentType and Slide
/// are not read there.
/// </summary>
internal readonly record struct EmbeddedMedia(string ContentType, long Bytes, int Slide);

/// <summary>
/// <c>preflight/report</c>: cheap guaranteed checks performed right before open —
/// fast, no PowerPoint, works offline. <c>fileHash</c> is computed by the host so the report
/// is tied to the exact bytes that will be opened.
/// </summary>
internal static class PreflightService
{
    /// <summary>
    /// Both thresholds are compared with strict greater-than, so exactly 150 click steps or exactly
    /// 200 MB produce no finding.
    /// </summary>
    public const int ProgKrokowAnimacji = 150;
    public const int ProgOsadzonegoMb = 200;
    /// <summary>
    /// Ratios are width divided by height. Szerokie and BardzoSzerokie bracket the 16:9 label, and
    /// PionLubKwadrat separates portrait or square slides from the rest.
    /// </summary>
    private const double Szerokie = 1.7;
    private const double BardzoSzerokie = 1.85;
    private const double PionLubKwadrat = 1.2;

    /// <summary>Optional probe result (PowerPoint opening the file).</summary>
    internal readonly record struct OpenTestOutcome(bool Opened, long DurationMs, string? ErrorCode);

    /// <summary>
    /// Severity is one of ERROR, WARNING, SKIPPED or OK, ranked by Waga. Code also forms the base
    /// of remediationCode.
    /// </summary>
    private readonly record struct Finding(string Check, string Severity, string Code,
        System.Text.Json.Nodes.JsonObject Params);

    /// <summary>
    /// The checks initializer runs left to right, so findings appear grouped by check in the listed
    /// order. Each check's value is its worst severity, or OK when it found nothing.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Report(string filePath, string fileHash, PreflightFacts facts,
        System.Collections.Generic.IReadOnlyCollection<string> installedFonts, OpenTestOutcome? openTest)
    {
        System.Text.Json.Nodes.JsonArray findings = [];
        System.Text.Json.Nodes.JsonObject checks = new()
        {
            ["aspectRatio"] = Ocen(findings, Proporcje(facts)),
            ["fonts"] = Ocen(findings, Czcionki(facts, installedFonts)),
            ["linkedMedia"] = Ocen(findings, Linki(facts)),
            ["embeddedVideo"] = Ocen(findings, Osadzone(facts)),
            ["animations"] = Ocen(findings, Animacje(facts)),
            ["openTest"] = Ocen(findings, ProbneOtwarcie(openTest))
        };
        // overall is derived only from the six check statuses. The top-level aspectRatio is a
        // label, "?" when a dimension is not positive, while checks.aspectRatio holds a severity.
        return new System.Text.Json.Nodes.JsonObject
        {
            ["filePath"] = filePath,
            ["fileHash"] = fileHash, // host-computed: findings are valid only for these exact bytes
            ["overall"] = Najgorsze(checks), // OK | WARNING | ERROR
            ["slideCount"] = facts.SlideCount,
            ["aspectRatio"] = OpisProporcji(facts),
            ["checks"] = checks,
            ["findings"] = findings
        };
    }

    // ----- checki -----

    private static System.Collections.Generic.IReadOnlyList<Finding> Proporcje(PreflightFacts f)
    {
        // Non-positive dimensions would give a zero, negative or infinite ratio, so the check
        // stops with a warning and empty params.
        if (f.SlideWidthEmu <= 0 || f.SlideHeightEmu <= 0)
            return [new Finding("aspectRatio", "WARNING", "ASPECT_UNKNOWN", new System.Text.Json.Nodes.JsonObject())];
        double r = (double)f.SlideWidthEmu / f.SlideHeightEmu;
        System.Text.Json.Nodes.JsonObject p = new()
        {
            ["ratio"] = System.Math.Round(r, 3),
            ["label"] = Etykieta(r)
        };
        // Example: 4:3 gives 1.333, which lands here as ASPECT_NARROW, while 16:9 gives 1.778 and
        // 16:10 gives 1.6, and both produce no finding.
        if (r < PionLubKwadrat) return [new Finding("aspectRatio", "ERROR", "ASPECT_PORTRAIT", p)];   // format pionowy
        // This line is reached only for ratios of at least 1.2, because portrait is tested first.
        // For example, 9:16 gives 0.5625 and stops as ASPECT_PORTRAIT, while 1.5 lands here.
        if (r < 1.55) return [new Finding("aspectRatio", "WARNING", "ASPECT_NARROW", p)];   // 4:3, 1.2:1, 1.4:1
        // Ratios from 1.55 up to and including 1.85 fall through with no finding. 21:9 gives about
        // 2.333 and is flagged here.
        if (r > BardzoSzerokie) return [new Finding("aspectRatio", "WARNING", "ASPECT_WIDE", p)];    // superszeroki >16:9
        return [];                                                                          // 16:9 / 16:10
    }

    private static System.Collections.Generic.IReadOnlyList<Finding> Czcionki(PreflightFacts f,
        System.Collections.Generic.IReadOnlyCollection<string> installed)
    {
        if (installed.Count == 0)
            // The host passed no system fonts (e.g. the font cache is missing) — admit ignorance instead
            // of reporting every font on the machine as absent.
            return [new Finding("fonts", "WARNING", "FONTS_NOT_CHECKED", new System.Text.Json.Nodes.JsonObject())];

        // The index is built once and queried for both document and theme fonts. How names match
        // is decided by SystemFontIndex.Ma.
        SystemFontIndex index = new(installed);
        System.Collections.Generic.List<Finding> lista = [];
        // Fonts are sorted case-insensitively by name so FONT_MISSING findings come out in a
        // stable order. Each finding carries the slide numbers where that font is used.
        foreach ((string nazwa, System.Collections.Generic.IReadOnlyList<int> slajdy)
                 in f.Fonts.OrderBy(p => p.Key, System.StringComparer.OrdinalIgnoreCase))
        {
            if (index.Ma(nazwa)) continue;
            lista.Add(new Finding("fonts", "WARNING", "FONT_MISSING", new System.Text.Json.Nodes.JsonObject
            {
                ["fontName"] = nazwa,
                ["slides"] = new System.Text.Json.Nodes.JsonArray([.. slajdy.Select(s =>
                    System.Text.Json.Nodes.JsonValue.Create(s))])
            }));
        }
        // Theme fonts are checked in their given order and carry no slide list. A name missing
        // from both collections yields both a FONT_MISSING and a THEME_FONT_MISSING finding.
        foreach (string nazwa in f.ThemeFonts.Where(n => !index.Ma(n)))
            lista.Add(new Finding("fonts", "WARNING", "THEME_FONT_MISSING", new System.Text.Json.Nodes.JsonObject
            {
                ["fontName"] = nazwa
            }));
        return lista;
    }

    private static System.Collections.Generic.IReadOnlyList<Finding> Linki(PreflightFacts f)
    {
        System.Collections.Generic.List<Finding> lista = [];
        // Each entry yields at most one finding, and unreachable takes precedence over network. A
        // target listed several times appears once per entry, each time with a one-element slides
        // array.
        foreach (LinkedMedia element in f.Linked)
        {
            if (!element.Reachable)
                lista.Add(new Finding("linkedMedia", "ERROR", "LINKED_MEDIA_UNREACHABLE",
                    new System.Text.Json.Nodes.JsonObject
                    {
                        ["target"] = element.Target,
                        ["slides"] = new System.Text.Json.Nodes.JsonArray(System.Text.Json.Nodes.JsonValue.Create(element.Slide))
                    }));
            else if (element.NetworkPath) // sieć/UNC — wolne, zawodne na prezentacjach
                lista.Add(new Finding("linkedMedia", "WARNING", "LINKED_MEDIA_NETWORK",
                    new System.Text.Json.Nodes.JsonObject
                    {
                        ["target"] = element.Target,
                        ["slides"] = new System.Text.Json.Nodes.JsonArray(System.Text.Json.Nodes.JsonValue.Create(element.Slide))
                    }));
        }
        return lista;
    }

    private static System.Collections.Generic.IReadOnlyList<Finding> Osadzone(PreflightFacts f)
    {
        if (f.Embedded.Count == 0) return [];
        // Integer division truncates to whole megabytes before the comparison. For example,
        // 210,000,000 bytes is about 200.27 MB, which becomes 200; that is not above 200, so no
        // finding is produced.
        long mb = f.Embedded.Sum(e => e.Bytes) / (1024 * 1024);
        return mb > ProgOsadzonegoMb
            ? [new Finding("embeddedVideo", "WARNING", "EMBEDDED_MEDIA_LARGE", new System.Text.Json.Nodes.JsonObject
            {
                ["megabytes"] = mb,
                ["count"] = f.Embedded.Count
            })]
            : [];
    }

    private static System.Collections.Generic.IReadOnlyList<Finding> Animacje(PreflightFacts f)
    {
        System.Collections.Generic.List<Finding> lista = [];
        // All auto-advance slides go into a single finding rather than one finding per slide.
        if (f.AutoAdvanceSlides.Count > 0)
            lista.Add(new Finding("animations", "WARNING", "AUTO_ADVANCE", new System.Text.Json.Nodes.JsonObject
            {
                ["slides"] = new System.Text.Json.Nodes.JsonArray([.. f.AutoAdvanceSlides.Select(s =>
                    System.Text.Json.Nodes.JsonValue.Create(s))])
            }));
        if (f.ClickSteps > ProgKrokowAnimacji)
            lista.Add(new Finding("animations", "WARNING", "ANIMATION_HEAVY", new System.Text.Json.Nodes.JsonObject
            {
                ["buildCount"] = f.ClickSteps
            }));
        return lista;
    }

    private static System.Collections.Generic.IReadOnlyList<Finding> ProbneOtwarcie(OpenTestOutcome? o)
    {
        // A missing probe yields SKIPPED, which ranks above OK, so the overall becomes SKIPPED
        // when every other check is clean.
        if (o == null)
            return [new Finding("openTest", "SKIPPED", "OPEN_TEST_SKIPPED", new System.Text.Json.Nodes.JsonObject())];
        // A failed open uses the probe's own error code when one is given, so remediationCode
        // becomes that code plus _FIX.
        if (!o.Value.Opened)
            return [new Finding("openTest", "ERROR", o.Value.ErrorCode ?? "OPEN_TEST_FAILED",
                new System.Text.Json.Nodes.JsonObject
                {
                    ["durationMs"] = o.Value.DurationMs
                })];
        // Unlike the other checks, a passing probe still emits a finding, with severity OK.
        // Exactly 10,000 ms counts as passing and 10,001 as slow.
        string severity = o.Value.DurationMs > 10_000 ? "WARNING" : "OK";
        return
        [
            new Finding("openTest", severity,
                severity == "OK" ? "OPEN_TEST_PASSED" : "OPEN_TEST_SLOW",
                new System.Text.Json.Nodes.JsonObject
                {
                    ["durationMs"] = o.Value.DurationMs
                })
        ];
    }

    /// <summary>
    /// Ocen appends every finding to the shared array as a side effect, so it must run once per
    /// check. autoFixable is always false here.
    /// </summary>
    private static string Ocen(System.Text.Json.Nodes.JsonArray findings,
        System.Collections.Generic.IReadOnlyList<Finding> lista)
    {
        // Starting from OK means an empty list reports OK.
        string worst = "OK";
        foreach (Finding f in lista)
        {
            findings.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["check"] = f.Check,
                ["severity"] = f.Severity,
                ["code"] = f.Code,
                ["params"] = f.Params,
                // stable remediation pointer (contract defines names; fixers appear as capabilities grow)
                ["remediationCode"] = f.Code + "_FIX",
                ["autoFixable"] = false
            });
            worst = Gorsze(worst, f.Severity);
        }
        return worst;
    }

    private static string Najgorsze(System.Text.Json.Nodes.JsonObject checks)
    {
        string worst = "OK";
        // The values are the severity strings written by Ocen; a null node counts as OK.
        foreach ((string _, System.Text.Json.Nodes.JsonNode? node) in checks)
            worst = Gorsze(worst, node?.GetValue<string>() ?? "OK");
        return worst;
    }

    /// <summary>
    /// On equal weight the first argument is kept, so ties leave worst unchanged. Unknown strings
    /// weigh 0, the same as OK.
    /// </summary>
    private static string Gorsze(string a, string b) => Waga(b) > Waga(a) ? b : a;

    private static int Waga(string severity) => severity switch
    {
        "ERROR" => 3,
        "WARNING" => 2,
        "SKIPPED" => 1, // not run ≠ failed, but worse than a clean pass
        _ => 0
    };

    /// <summary>
    /// The label ranges leave gaps that fall to "inne". For instance, 1.25, 1.5 and 1.9 all give
    /// "inne", while 1.333 gives "4:3", 1.6 gives "16:10" and exactly 1.85 gives "16:9".
    /// </summary>
    private static string Etykieta(double r) =>
        r >= Szerokie && r <= BardzoSzerokie ? "16:9" :
        r >= 1.55 && r < Szerokie ? "16:10" :
        r >= 1.28 && r < 1.45 ? "4:3" :
        r < PionLubKwadrat ? "pion" : "inne";

    /// <summary>
    /// This uses the same guard as Proporcje, so the label agrees with that check, and "?" pairs
    /// with ASPECT_UNKNOWN.
    /// </summary>
    private static string OpisProporcji(PreflightFacts f) =>
        f.SlideWidthEmu > 0 && f.SlideHeightEmu > 0 ? Etykieta((double)f.SlideWidthEmu / f.SlideHeightEmu) : "?";
}
