namespace Welnerex.PPTBridge.Ppt;

/// <summary>
/// Decyzje odpytywania pokazów (Program.PollSlidePositions): zmiana slajdu i koniec pokazu poza API.
/// </summary>
internal static class SlideWatcher
{
    /// <summary>Nasz pokaz, którego znane okno przestało istnieć.</summary>
    public static bool ShowVanished(string? showId, bool handleKnown, bool handleAlive) =>
        showId is not null && handleKnown && !handleAlive;

    /// <summary>
    /// Powód showEnded dla pokazu zakończonego poza API: "completed", gdy widziano ostatni slajd,
    /// inaczej "closed".
    /// </summary>
    public static string EndReason(int lastSeenSlide, int slideCount) =>
        lastSeenSlide > 0 && lastSeenSlide >= slideCount ? "completed" : "closed";

    /// <summary>
    /// Skip bez odczytu albo bez zmiany, Remember przy pierwszym odczycie (poprzedni 0), Notify przy
    /// zmianie slajdu.
    /// </summary>
    public static SlideWatchOutcome Decide(int previous, int? current)
    {
        if (current is not { } teraz || teraz == previous) return SlideWatchOutcome.Skip;
        return previous == 0 ? SlideWatchOutcome.Remember : SlideWatchOutcome.Notify;
    }
}
