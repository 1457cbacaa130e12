/*
 * Holds the state of one open presentation deck: its identity, file, lifecycle stage, slide size,
 * parsed slides and show-window details. Slides are numbered from 1, and the slide size is used to
 * classify the aspect ratio.
 */
using Welnerex.PPTBridge.Mac.Okna;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>
/// Deck otwarty w PowerPoincie (deckId daje Mac).
/// </summary>
internal sealed class DeckMac
{
    public required string DeckId { get; init; }
    public required string FilePath { get; init; }
    public required string FileHash { get; init; }
    public CyklDecku Cykl { get; set; } = CyklDecku.Opening;
    public int SlideCount { get; set; }
    public double SlideWidth { get; set; }
    public double SlideHeight { get; set; }

    /// <summary>
    /// PowerPoint albo podczepiony Keynote — koleżanki jednej klasy.
    /// Skrypty biorą pole zamiast zgadywać: to nie jest tożsamość dowolna (appId) — to dwa
    /// nazwane silniki prezentacji, o znanym zachowaniu.
    /// </summary>
    public AplikacjaMac Aplikacja { get; init; } = AplikacjaMac.PowerPoint;

    public bool JestKeynote => Aplikacja == AplikacjaMac.Keynote;
    public string? ShowId { get; set; }

    public uint? DisplayIdSali { get; set; }
    public Prostokat? OknoPokazu { get; set; }
    public IReadOnlyList<SlajdOpenXml> Slajdy { get; set; } = Array.Empty<SlajdOpenXml>();
    public nint OknoPokazuAx { get; set; }

    public bool PokazOdsuniety { get; set; }

    public int BrakiPokazu { get; set; }
    public int LastSeenSlide { get; set; } = 1;
    public RpcException? LastError { get; set; }
    public bool OknoWRogu { get; set; }
    public int PotwierdzenSchowania { get; set; }
    public int OnMonitor { get; set; } = -1;
    public long OpenedAtMs { get; init; }

    /// <summary>
    /// Takes a 1-based index, so index 1 maps to Slajdy[0]. Index 0 or Count+1 returns null, and an
    /// empty list always returns null.
    /// </summary>
    public SlajdOpenXml? Slajd(int indeks) =>
        indeks >= 1 && indeks <= Slajdy.Count ? Slajdy[indeks - 1] : null;

    /// <summary>Tytuł okna PowerPointa — nazwa pliku bez rozszerzenia.</summary>
    public string NazwaWOknach => Path.GetFileNameWithoutExtension(Nazwa);
    /// <summary>
    /// The show counts as running exactly when a ShowId is set.
    /// </summary>
    public bool ShowRunning => ShowId is not null;
    public int SlajdStartowy { get; set; } = 1;

    public string AspectRatio
    {
        get
        {
            // A zero or negative size, such as one not yet read, gives "other" rather than
            // dividing by zero.
            if (SlideWidth <= 0 || SlideHeight <= 0)
            {
                return "other";
            }

            double stosunek = SlideWidth / SlideHeight;
            // Allows a ratio tolerance of 0.02. For example, 960×540 gives 1.778, which is "16:9".
            // 720×540 gives 1.333, which is "4:3". 1000×600 gives 1.667, which is "other".
            if (Math.Abs(stosunek - 16.0 / 9.0) < 0.02)
            {
                return "16:9";
            }

            return Math.Abs(stosunek - 4.0 / 3.0) < 0.02 ? "4:3" : "other";
        }
    }

    public required string Nazwa { get; init; }
    public bool ReadOnly { get; init; }
}
