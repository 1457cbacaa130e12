/*
 * Keeps the registry of presentations opened through the PowerPoint host, keyed by a generated
 * deckId. Open checks the path, reuses a deck already open for the same full path, enforces
 * MaxDecks, and opens the file through COM with retries. It then reads slide metadata on a
 * best-effort basis, marks the deck Loaded, registers it and adjusts the application frame. Close,
 * CloseAll and ForgetAfterCrash release the COM presentation, drop entries and reset show fields.
 * ToJson and AllToJson build the RPC view of the decks, and the LifecycleChanged and Closed events
 * let other code follow state changes.
 */
namespace Welnerex.PPTBridge.Ppt;

using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Rpc;

/// <summary>
/// Otwierane pliki prezentacji. Jeden <see cref="Deck"/> = jedna prezentacja
/// otwarta w PowerPoincie. „Otwórz ponownie" jest bezpieczne: ten sam plik, ten sam deckId — nie druga
/// kopia w pamięci.
/// </summary>
internal sealed class DeckManager
{
    /// <summary>Rozszerzenia, które bridge umie otworzyć.</summary>
    private static readonly string[] SupportedExtensions = [".pptx", ".ppsx", ".pptm", ".ppsm", ".ppt", ".pps"];

    /// <summary>
    /// Keyed by deckId with exact, case-sensitive matching; the duplicate-file check in Open is a
    /// separate linear scan over FilePath values.
    /// </summary>
    private readonly Dictionary<string, Deck> _decks = new(StringComparer.Ordinal);
    private readonly PowerPointHost _host;
    /// <summary>
    /// Only ever incremented, never reset, not even by ForgetAfterCrash, so ids are not reused:
    /// deck_001, deck_002, and past 999 the D3 padding gives deck_1000.
    /// </summary>
    private int _sequence;

    /// <summary>
    /// Ile decków może być otwartych naraz; powyżej limitu otwarcie kolejnego jest odrzucane.
    /// </summary>
    public int MaxDecks { get; set; } = 8;

    public DeckManager(PowerPointHost host)
    {
        _host = host;
    }

    /// <summary>
    /// A live view of the dictionary, not a snapshot, so enumerating it while Open or Close changes
    /// the registry throws.
    /// </summary>
    public IReadOnlyCollection<Deck> All => _decks.Values;

    /// <summary>Deck zmienił stan — drugi argument to stan poprzedni.</summary>
    public event Action<Deck, DeckLifecycle>? LifecycleChanged;

    /// <summary>Deck zamknięty — powód.</summary>
    public event Action<Deck, string>? Closed;

    public Deck Require(string deckId)
    {
        // Unlike Find, an unknown id becomes a non-retryable DeckNotFound error that carries the
        // requested deckId.
        return _decks.TryGetValue(deckId, out var deck)
            ? deck
            : throw new RpcException(ErrorCodes.DeckNotFound.Name, ErrorCodes.DeckNotFound.Value,
                "Nieznany deckId: " + deckId, false, new JsonObject { ["deckId"] = deckId });
    }

    public Deck? Find(string deckId)
    {
        return _decks.TryGetValue(deckId, out var deck) ? deck : null;
    }

    public Deck Open(string filePath, bool readOnly, bool withWindow)
    {
        // Normalising to a full path lets relative and absolute spellings of one file meet in the
        // duplicate check below.
        var full = Path.GetFullPath(filePath);
        if (!File.Exists(full))
        {
            throw new RpcException(ErrorCodes.FileNotFound.Name, ErrorCodes.FileNotFound.Value,
                "Nie ma pliku: " + full, false, new JsonObject { ["filePath"] = full });
        }

        if (!IsSupported(full))
        {
            throw new RpcException(ErrorCodes.UnsupportedFormat.Name, ErrorCodes.UnsupportedFormat.Value,
                "Nieobsługiwane rozszerzenie: " + Path.GetExtension(full),
                false, new JsonObject { ["filePath"] = full });
        }

        // The duplicate check runs before the limit check, so reopening a file that is already
        // open succeeds even at MaxDecks. The readOnly and withWindow flags of the repeated
        // request are ignored.
        var existing = _decks.Values.FirstOrDefault(d =>
            string.Equals(d.FilePath, full, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            EventLog.Info("DECK_ALREADY_OPEN", full + " → " + existing.DeckId);
            return existing;
        }

        // With MaxDecks 8 and 8 decks registered, a ninth distinct file is rejected with the
        // current count and the limit.
        if (_decks.Count >= MaxDecks)
        {
            throw new RpcException(ErrorCodes.DeckLimitReached.Name, ErrorCodes.DeckLimitReached.Value,
                $"Otwartych decków: {_decks.Count}, limit: {MaxDecks}.",
                false, new JsonObject { ["limit"] = MaxDecks });
        }

        // The host must be running before _host.App is used.
        _host.Ensure();

        var presentations = Com.Get(_host.App, "Presentations");
        object presentation;
        try
        {
            // The third argument (Untitled) is always msoFalse.
            presentation = ComRetryPolicy.Execute(
                () => Com.Call(presentations, "Open", full, readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse,
                        MsoTriState.msoFalse, withWindow ? MsoTriState.msoTrue : MsoTriState.msoFalse)
                      ?? throw new InvalidOperationException("Presentations.Open zwróciło null."),
                "Presentations.Open");
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // Only COMException is translated into an RPC error; other exceptions, including the
            // InvalidOperationException for a null result, pass through unchanged.
            throw TranslateOpenFailure(ex, full);
        }
        finally
        {
            // The Presentations collection is released whether Open succeeded or failed.
            Com.Release(presentations);
        }

        // The hash is computed after PowerPoint opened the file. A read failure leaves an empty
        // FileHash rather than failing the open.
        var deck = new Deck
        {
            DeckId = $"deck_{++_sequence:D3}",
            FilePath = full,
            FileHash = HashFile(full),
            Presentation = presentation,
            ReadOnly = readOnly,
            OpenedAtMs = EventLog.MonotonicMs
        };

        // Metadata is best effort: a failure is only logged, and the fields not yet set keep the
        // deck's initial values. A failure after SlideWidth is read can leave the width set
        // without the height.
        try
        {
            var slides = Com.Get(presentation, "Slides");
            try
            {
                deck.SlideCount = ComRetryPolicy.Execute(() => Com.GetInt(slides, "Count"), "Slides.Count");
            }
            finally
            {
                Com.Release(slides);
            }

            var setup = Com.Get(presentation, "PageSetup");
            try
            {
                deck.SlideWidth = Convert.ToDouble(Com.Get(setup, "SlideWidth"));
                deck.SlideHeight = Convert.ToDouble(Com.Get(setup, "SlideHeight"));
            }
            finally
            {
                Com.Release(setup);
            }
        }
        catch (Exception ex)
        {
            EventLog.Warn("DECK_METADATA_FAILED", ex.Message);
        }

        // The lifecycle event fires before the deck is added to _decks, so handlers cannot find it
        // yet through Find or Require.
        SetLifecycle(deck, DeckLifecycle.Loaded);
        _decks[deck.DeckId] = deck;
        // The frame is adjusted only after the new deck is registered.
        _host.TameAppFrame();
        EventLog.Info("DECK_OPENED",
            $"{deck.DeckId} {Path.GetFileName(full)} slajdów={deck.SlideCount} {deck.AspectRatio}");
        return deck;
    }

    /// <summary>
    /// An unknown id is a silent no-op, so closing twice is harmless.
    /// </summary>
    public void Close(string deckId, string reason)
    {
        var deck = Find(deckId);
        if (deck == null)
        {
            return;
        }

        try
        {
            // A failed COM Close is only logged; the release and removal still run so no dead
            // entry stays registered.
            ComRetryPolicy.Execute(() => Com.Call(deck.Presentation, "Close"), "Presentation.Close");
        }
        catch (Exception ex)
        {
            EventLog.Warn("DECK_CLOSE_FAILED", deckId + ": " + ex.Message);
        }

        Com.Release(deck.Presentation);
        _decks.Remove(deckId);
        // The lifecycle is set directly rather than through SetLifecycle, so LifecycleChanged is
        // not raised here; listeners learn of it through Closed, which fires after removal.
        deck.Lifecycle = DeckLifecycle.Closed;
        deck.ShowHwnd = IntPtr.Zero;
        deck.ShowId = null;
        EventLog.Info("DECK_CLOSED", deckId + " powód=" + reason);
        Closed?.Invoke(deck, reason);
    }

    public void SetLifecycle(Deck deck, DeckLifecycle next)
    {
        // Setting the same state again raises no event.
        if (deck.Lifecycle == next)
        {
            return;
        }

        var previous = deck.Lifecycle;
        deck.Lifecycle = next;
        LifecycleChanged?.Invoke(deck, previous);
    }

    /// <summary>
    /// Decki po crashu procesu: obiekty COM zginęły razem z nim. Zwalniamy referencje, oznaczamy decki
    /// jako CLOSED, czyścimy HWND i id pokazu, po czym zapominamy wszystkie wpisy. Zwraca ich liczbę.
    /// </summary>
    public int ForgetAfterCrash()
    {
        // The lifecycle is set directly, and neither LifecycleChanged nor Closed is raised for
        // forgotten decks.
        var count = _decks.Count;
        foreach (var deck in _decks.Values)
        {
            Com.Release(deck.Presentation);
            deck.Lifecycle = DeckLifecycle.Closed;
            deck.ShowHwnd = IntPtr.Zero;
            deck.ShowId = null;
        }

        _decks.Clear();
        if (count > 0)
        {
            EventLog.Info("DECKS_FORGOTTEN_AFTER_CRASH", "zapomniano decków=" + count);
        }

        return count;
    }

    /// <summary>Test-only: wstrzykuje deck bez dotykania PowerPointa.</summary>
    internal void TrackForTests(Deck deck)
    {
        // Replaces any entry with the same id and does not advance _sequence.
        _decks[deck.DeckId] = deck;
    }

    /// <summary>
    /// Shutdown: zamyka każdy deck. Błąd zamknięcia jednego decka nie rwie reszty
    /// — sprzątanie idzie dalej.
    /// </summary>
    public void CloseAll()
    {
        // The key list is copied because Close removes entries while the loop runs.
        foreach (var deckId in _decks.Keys.ToList())
        {
            try { Close(deckId, "shutdown"); }
            catch { /* sprzątanie bezwarunkowe */ }
        }
    }

    public static bool IsSupported(string path)
    {
        // The comparison ignores case, so ".PPTX" is accepted; a path without an extension yields
        // "" and is rejected.
        return SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    public static string HashFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // The result is "sha256:" followed by 64 lowercase hex digits.
            return "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            EventLog.Warn("HASH_FAILED", path + ": " + ex.Message);
            return string.Empty;
        }
    }

    private static RpcException TranslateOpenFailure(System.Runtime.InteropServices.COMException ex, string path)
    {
        var extra = new JsonObject { ["filePath"] = path };
        // The error kind is chosen from the COM message text. Only FileNotReadable is marked
        // retryable, and anything unrecognised becomes FileCorrupt.
        var code = OpenErrorCode.FromMessage(ex.Message);
        if (code == ErrorCodes.PasswordProtected.Name)
        {
            return new RpcException(ErrorCodes.PasswordProtected.Name, ErrorCodes.PasswordProtected.Value,
                ex.Message, false, extra, ex);
        }

        if (code == ErrorCodes.FileNotReadable.Name)
        {
            return new RpcException(ErrorCodes.FileNotReadable.Name, ErrorCodes.FileNotReadable.Value,
                ex.Message, true, extra, ex);
        }

        // The HRESULT is printed as eight hex digits, so an HResult of -1 appears as 0xFFFFFFFF.
        return new RpcException(ErrorCodes.FileCorrupt.Name, ErrorCodes.FileCorrupt.Value,
            $"PowerPoint odmówił otwarcia pliku: 0x{ex.HResult:X8} {ex.Message}", false, extra, ex);
    }

    /// <summary>
    /// Dostawca stanu pokazu dla decku; null → slideShow: null.
    /// </summary>
    public Func<Deck, JsonObject>? SlideShowStateProvider { get; set; }

    /// <summary>
    /// Zero or negative values become JSON null: SlideCount 0 gives slideCount null, and SlideWidth
    /// 0 nulls both slideSize and aspectRatio. ShowHwnd is written in hex, e.g. 0x1A2B. The
    /// sections array is always empty.
    /// </summary>
    public JsonObject ToJson(Deck deck)
    {
        var slideShow = SlideShowStateProvider?.Invoke(deck);
        // lastError params are deep-cloned because a JsonNode can belong to only one parent, and
        // the deck keeps its own copy.
        return new JsonObject
        {
            ["deckId"] = deck.DeckId,
            ["filePath"] = deck.FilePath,
            ["fileHash"] = deck.FileHash,
            ["lifecycle"] = LifecycleName(deck.Lifecycle),
            ["readOnly"] = deck.ReadOnly,
            ["slideCount"] = deck.SlideCount == 0 ? null : deck.SlideCount,
            ["slideSize"] = deck.SlideWidth <= 0
                ? null
                : new JsonObject { ["width"] = deck.SlideWidth, ["height"] = deck.SlideHeight },
            ["aspectRatio"] = deck.SlideWidth <= 0 ? null : deck.AspectRatio,
            ["slideShow"] = slideShow,
            ["windowHandle"] = deck.ShowHwnd == IntPtr.Zero ? null : $"0x{deck.ShowHwnd.ToInt64():X}",
            ["sections"] = new JsonArray(),
            ["openedAtMs"] = deck.OpenedAtMs,
            ["lastError"] = deck.LastError == null
                ? null
                : new JsonObject
                {
                    ["code"] = deck.LastError.Code,
                    ["params"] = deck.LastError.Params.DeepClone(),
                    ["retryable"] = deck.LastError.Retryable,
                    ["debugMessage"] = deck.LastError.DebugMessage
                }
        };
    }

    public JsonArray AllToJson()
    {
        var array = new JsonArray();
        // The order follows the dictionary's enumeration, not the deckId number.
        foreach (var deck in _decks.Values)
        {
            array.Add(ToJson(deck));
        }

        return array;
    }

    public static string LifecycleName(DeckLifecycle lifecycle)
    {
        // Any value not listed is reported as CLOSED.
        return lifecycle switch
        {
            DeckLifecycle.Closed => "CLOSED",
            DeckLifecycle.Opening => "OPENING",
            DeckLifecycle.Loaded => "LOADED",
            DeckLifecycle.ShowStarting => "SHOW_STARTING",
            DeckLifecycle.ShowRunning => "SHOW_RUNNING",
            DeckLifecycle.Error => "ERROR",
            _ => "CLOSED"
        };
    }
}
