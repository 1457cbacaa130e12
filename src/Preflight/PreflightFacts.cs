namespace Welnerex.PPTBridge.Preflight;

/// <summary>
/// What <see cref="OpenXmlPreflightReader"/> read from the file for <see cref="PreflightService.Report"/>. Slides are
/// numbered from 1 in deck order; sizes are in EMU; <c>Fonts</c> maps each font named by text runs (theme references
/// resolved) to the slides using it; <c>ThemeFonts</c> are the themes' major and minor fonts; <c>ClickSteps</c> is the
/// number of click-triggered animation steps in the whole deck.
/// </summary>
internal sealed record PreflightFacts(
    int SlideCount, long SlideWidthEmu, long SlideHeightEmu,
    IReadOnlyDictionary<string, IReadOnlyList<int>> Fonts, IReadOnlyList<string> ThemeFonts,
    IReadOnlyList<LinkedMedia> Linked, IReadOnlyList<EmbeddedMedia> Embedded,
    IReadOnlyList<int> AutoAdvanceSlides, int ClickSteps);
