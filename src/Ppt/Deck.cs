namespace Welnerex.PPTBridge.Ppt;

using Welnerex.PPTBridge.Rpc;

/// <summary>Cykl życia decku.</summary>
internal enum DeckLifecycle
{
    /// <summary>
    /// Closed is the first member, so a default value means Closed.
    /// </summary>
    Closed,
    Opening,
    Loaded,
    ShowStarting,
    ShowRunning,
    Error
}

/// <summary>
/// Prezentacja otwarta w PowerPoincie przez <see cref="DeckManager"/>, razem ze stanem jej pokazu.
/// </summary>
internal sealed class Deck
{
    public string DeckId { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public string FileHash { get; init; } = string.Empty;

    /// <summary>Obiekt COM prezentacji (Presentation).</summary>
    public object Presentation { get; init; } = null!;

    public bool ReadOnly { get; init; }
    public double OpenedAtMs { get; init; }
    public int SlideCount { get; set; }

    /// <summary>Rozmiar slajdu w punktach.</summary>
    public double SlideWidth { get; set; }
    public double SlideHeight { get; set; }

    public DeckLifecycle Lifecycle { get; set; } = DeckLifecycle.Opening;

    /// <summary>Okno pokazu; zero, gdy pokazu nie ma.</summary>
    public nint ShowHwnd { get; set; }
    public string? ShowId { get; set; }

    /// <summary>Pokaz działa, dopóki deck trzyma uchwyt okna pokazu.</summary>
    public bool ShowRunning => ShowHwnd != IntPtr.Zero;

    /// <summary>Ostatni widziany slajd pokazu; 0 = jeszcze żaden.</summary>
    public int LastSeenSlide { get; set; }

    /// <summary>EnumIndex monitora pokazu; -1 = żaden.</summary>
    public int OnMonitor { get; set; } = -1;

    public RpcException? LastError { get; set; }

    public string AspectRatio
    {
        get
        {
            // Sizes not read yet (zero) give "other" and keep the division below from dividing by
            // zero.
            if (SlideWidth <= 0 || SlideHeight <= 0)
            {
                return "other";
            }

            // A tolerance of 0.02 on the ratio: 960 by 540 gives 1.778, so "16:9"; 960 by 720
            // gives 1.333, so "4:3".
            var stosunek = SlideWidth / SlideHeight;
            if (Math.Abs(stosunek - 16.0 / 9.0) < 0.02)
            {
                return "16:9";
            }

            return Math.Abs(stosunek - 4.0 / 3.0) < 0.02 ? "4:3" : "other";
        }
    }
}
