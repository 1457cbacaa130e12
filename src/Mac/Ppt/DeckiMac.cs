/*
 * Keeps the registry of open decks, keyed by generated deck id and shared by PowerPoint and
 * Keynote decks. Otworz checks the path and extension first, then returns the existing deck for a
 * path already open, then enforces the limit. A PowerPoint path runs the open script through the
 * shared worker, builds a DeckMac from the reply, the file hash, the slide size and the structure,
 * registers it and marks it Loaded. Zamknij asks the program to close the document and then always
 * calls Porzuc, which drops the deck and raises Zamkniety. State changes made through UstawCykl
 * raise CyklZmieniony with the previous state. The Keynote helpers are properties set by the
 * caller, and without them the Keynote preparation does nothing.
 */
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac;
using Welnerex.PPTBridge.Mac.Jxa;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>
/// Decki po stronie macOS: otwarcie po ścieżce, cykl Loaded, zamknięcie. Jeden wspólny serwer
/// PowerPoint, dokumenty rozróżniane po nazwie. Limit 8. Format sprawdzany przed jakimkolwiek
/// skryptem. Skrót pliku liczony tutaj.
/// </summary>
internal sealed partial class DeckiMac
{
    /// <summary>
    /// Counts decks of both programs; it is checked after the same-path lookup, so reopening an
    /// already open path still succeeds at the limit.
    /// </summary>
    public const int MaxDecks = 8;
    public static readonly ErrorCode KeynoteShowRunning = new("KEYNOTE_SHOW_RUNNING", -32090);
    public static readonly ErrorCode KeynoteRestartRequired = new("KEYNOTE_RESTART_REQUIRED", -32091);
    /// <summary>
    /// Compared case-insensitively with Path.GetExtension; .key is listed so Keynote packages pass
    /// the format check.
    /// </summary>
    private static readonly string[] Rozszerzenia = [".pptx", ".ppsx", ".pptm", ".ppsm", ".ppt", ".pps", ".key"];
    private readonly Dictionary<string, DeckMac> _decki = [];
    private readonly JxaWorker _jxa;
    private readonly ZdrowieMac _zdrowie;
    /// <summary>
    /// Pre-incremented for each PowerPoint deck id; Porzuc leaves it unchanged, so ids of closed
    /// decks are not reused.
    /// </summary>
    private int _numer;
    public Keynote.MonitorKeynote? PreferencjeKeynote { get; set; }

    public JxaWorker? JxaKeynote { get; set; }

    public ZdrowieMac? ZdrowieKeynote { get; set; }

    /// <summary>Czy Keynote prezentuje.</summary>
    public Func<bool>? KeynoteGra { get; set; }

    /// <summary>
    /// The trailing slash is trimmed because a .key package is a directory: "/x/Talk.key/" gives
    /// ".key", while untrimmed it would give an empty extension.
    /// </summary>
    public static bool JestKeynote(string sciezka) =>
        string.Equals(Path.GetExtension(sciezka.TrimEnd('/')), ".key", StringComparison.OrdinalIgnoreCase);

    /// <summary>Przygotowanie Keynote przed pierwszym odwołaniem: działający bez naszej opcji i bez
    /// dokumentów jest restartowany z tą opcją; z dokumentami — błąd KEYNOTE_RESTART_REQUIRED.</summary>
    private void PrzygotujKeynote()
    {
        var pref = PreferencjeKeynote;
        var jxa = JxaKeynote;
        var zdrowie = ZdrowieKeynote;
        // All three helpers are needed; if any is missing the check is skipped and opening goes
        // ahead.
        if (pref is null || jxa is null || zdrowie is null)
        {
            return; // nie da się sprawdzić
        }

        // With no Keynote process running there is nothing to restart; the option is only set for
        // the next launch.
        var pid = Okna.Procesy.Znajdz(AplikacjaMac.Keynote.Plik);
        if (pid is null)
        {
            pref.ZezwolInnym();
            return;
        }

        if (pref.UruchomionyPrzezNas(pid.Value))
        {
            return;
        }

        // deck Keynote już otwarty — bez restartu
        if (_decki.Values.Any(d => d.JestKeynote))
        {
            return;
        }

        // Keynote uruchomiony nie przez nas: restart tylko bez otwartych dokumentów
        var jest = jxa.Wykonaj("tell application \"Keynote\" to return count of documents", TimeSpan.FromSeconds(10));
        // Only a successful reply of exactly "0" allows a restart; a failed script counts the same
        // as open documents and throws.
        if (!jest.Ok || jest.Wynik.Trim() != "0")
        {
            throw new RpcException(KeynoteRestartRequired.Name, KeynoteRestartRequired.Value, "Keynote ma otwarte dokumenty i działa bez opcji potrzebnej na sali — zamknij Keynote, program uruchomi go sam.", true, new System.Text.Json.Nodes.JsonObject { ["application"] = "keynote" });
        }

        EventLog.Info("KEYNOTE_RESTART", $"pid={pid} — bez dokumentów, restart z opcją „pozwól innym używać ekranu\"");
        zdrowie.ZapomnijCelowo(); // zamknięcie celowe — bez automatycznej naprawy
        jxa.Wykonaj("tell application \"Keynote\" to quit", TimeSpan.FromSeconds(15));
        // Polls every 100 ms for at most 10 s; if the old process is still alive afterwards, the
        // option is set anyway.
        var granica = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < granica && Okna.Procesy.Zyje(pid.Value))
        {
            Thread.Sleep(100);
        }

        pref.ZezwolInnym();
    }

    /// <summary>
    /// Slajdy decku Keynote z flagą pominięcia odczytaną skryptem; bez odpowiedzi wszystkie
    /// są niepominięte.
    /// </summary>
    private IReadOnlyList<SlajdOpenXml> SlajdyKeynote(string nazwa, int ile)
    {
        // JxaKeynote must already be set when this runs; the reply is waited on for up to 30 s.
        var r = JxaKeynote!.Wykonaj(Keynote.SkryptyKeynote.Pominiete(nazwa), TimeSpan.FromSeconds(30));
        var flagi = r.Ok ? r.Wynik.Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
        // The reply holds one comma-separated flag per slide, where "1" means skipped. For ile = 3
        // and reply "0,1", slides 1 and 3 come out unskipped and slide 2 skipped, because
        // ElementAtOrDefault gives null past the end.
        return Enumerable.Range(1, ile)
            .Select(i => new SlajdOpenXml(i, flagi.ElementAtOrDefault(i - 1) == "1", null)).ToList();
    }

    private void ZamknijKeynote(DeckMac deck)
    {
        // Without a Keynote pid or worker no script runs; Zamknij still removes the deck
        // afterwards.
        if (ZdrowieKeynote?.Pid is null || JxaKeynote is null)
        {
            return;
        }

        var r = JxaKeynote.Wykonaj(Keynote.SkryptyKeynote.Zamknij(deck.Nazwa), TimeSpan.FromSeconds(60));
        if (!r.Ok)
        {
            EventLog.Warn("DECK_CLOSE_FAILED", deck.DeckId + ": " + r.Blad);
        }
    }

    /// <summary>Skrót pakietu .key: SHA-256 po ścieżkach względnych i treści plików w kolejności
    /// porządkowej; zwykły plik — jak <see cref="Skrot"/>.</summary>
    public static string SkrotKeynote(string sciezka)
    {
        // A .key package is a directory; any other path falls back to Skrot, which throws if the
        // file is missing.
        if (!Directory.Exists(sciezka))
        {
            return Skrot(sciezka);
        }

        using var suma = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Ordinal sorting makes the hash independent of how the file system lists the files; each
        // file adds its relative path, then its bytes.
        foreach (var plik in Directory.GetFiles(sciezka, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            suma.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetRelativePath(sciezka, plik)));
            suma.AppendData(File.ReadAllBytes(plik));
        }

        // Lower-case hex with the same sha256: prefix as Skrot, so both kinds of deck report
        // hashes in one format.
        return "sha256:" + Convert.ToHexString(suma.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Stan pokazu do pakietu decku, dostarczany przez wywołującego.
    /// </summary>
    public Func<DeckMac, System.Text.Json.Nodes.JsonObject>? StanPokazu { get; set; }

    /// <summary>
    /// The second argument is the state before the change; it is raised only by UstawCykl, and only
    /// when the state actually differs.
    /// </summary>
    public event Action<DeckMac, CyklDecku>? CyklZmieniony;

    public event Action<DeckMac, string>? Zamkniety;

    public DeckiMac(JxaWorker jxa, ZdrowieMac zdrowie) { _jxa = jxa; _zdrowie = zdrowie; }

    public IReadOnlyCollection<DeckMac> Wszystkie => _decki.Values;

    public DeckMac? Znajdz(string deckId) => _decki.GetValueOrDefault(deckId);

    /// <summary>
    /// Unknown ids throw DeckNotFound with the id in the parameters; Znajdz returns null instead.
    /// </summary>
    public DeckMac Wymagaj(string deckId) =>
        Znajdz(deckId) ?? throw new RpcException(ErrorCodes.DeckNotFound.Name, ErrorCodes.DeckNotFound.Value, $"Nieznany deck {deckId}.", false, new System.Text.Json.Nodes.JsonObject { ["deckId"] = deckId });

    /// <param name="bezOkna">Po otwarciu ukrywa okno edycji dokumentu</param>
    public DeckMac Otworz(string sciezka, bool readOnly, bool bezOkna)
    {
        // Trimming before GetFullPath gives "/a/T.key/" and "/a/T.key" the same key for the
        // duplicate check below.
        var pelna = Path.GetFullPath(sciezka.TrimEnd('/')); // pakiet .key jest „plikiem" z końcowym ukośnikiem
        // A directory is accepted only with the .key extension; a folder named x.pptx reports
        // FileNotFound.
        if (!File.Exists(pelna) && !(JestKeynote(pelna) && Directory.Exists(pelna)))
        {
            throw new RpcException(ErrorCodes.FileNotFound.Name, ErrorCodes.FileNotFound.Value, $"Brak pliku {pelna}.", false, new System.Text.Json.Nodes.JsonObject { ["filePath"] = pelna });
        }
        // Runs after the existence check, so a missing file with an unsupported extension reports
        // FileNotFound.
        if (!Rozszerzenia.Contains(Path.GetExtension(pelna), StringComparer.OrdinalIgnoreCase))
        {
            throw new RpcException(ErrorCodes.UnsupportedFormat.Name, ErrorCodes.UnsupportedFormat.Value, $"Nieobsługiwany format: {Path.GetExtension(pelna)}.", false, new System.Text.Json.Nodes.JsonObject { ["filePath"] = pelna });
        }

        // idempotencja: to samo (canonical path) znane otwarcie oddaje istniejący deck
        var istniejacy = _decki.Values.FirstOrDefault(d => string.Equals(d.FilePath, pelna, StringComparison.OrdinalIgnoreCase));
        if (istniejacy is not null)
        {
            return istniejacy;
        }

        if (_decki.Count >= MaxDecks)
        {
            throw new RpcException(ErrorCodes.DeckLimitReached.Name, ErrorCodes.DeckLimitReached.Value, $"Otwartych decków: {_decki.Count}, limit: {MaxDecks}.", false, new System.Text.Json.Nodes.JsonObject { ["limit"] = MaxDecks });
        }

        if (JestKeynote(pelna))
        {
            return OtworzKeynote(pelna, readOnly);
        }

        _zdrowie.Upewnij();
        var r = _jxa.Wykonaj(SkryptyPpt.Otworz(pelna), TimeSpan.FromSeconds(120));
        _zdrowie.OstatniCzasMs = r.Ms;
        if (!r.Ok)
        {
            throw Otwarcie(r, pelna);
        }

        // The reply is "name|count": "Talk.pptx|12" gives Nazwa "Talk.pptx" and 12 slides; a
        // missing or non-numeric count gives 0, reported later as a null slideCount.
        var czesci = r.Wynik.Split('|');
        var deck = new DeckMac
        {
            DeckId = $"deck_{++_numer:D3}",
            FilePath = pelna,
            FileHash = Skrot(pelna),
            Nazwa = czesci[0],
            ReadOnly = readOnly,
            OpenedAtMs = (long)EventLog.MonotonicMs,
            SlideCount = czesci.Length > 1 && int.TryParse(czesci[1], out var n) ? n : 0,
        };
        (deck.SlideWidth, deck.SlideHeight) = RozmiarSlajdu(pelna);
        deck.Slajdy = StrukturaDecku.Czytaj(pelna);
        // Registered before UstawCykl so CyklZmieniony handlers can already look the deck up by
        // id.
        _decki[deck.DeckId] = deck;

        // Loaded is reported before the window is hidden, so a failed hide does not undo it.
        UstawCykl(deck, CyklDecku.Loaded);
        if (bezOkna)
        {
            SchowajOknoDokumentu(deck, TimeSpan.FromMilliseconds(1500));
        }

        EventLog.Info("DECK_OPENED", $"{deck.DeckId} {deck.Nazwa} slajdów={deck.SlideCount} {deck.AspectRatio}");
        return deck;
    }

    private RpcException Otwarcie(WynikJxa w, string pelna)
    {
        // Only InternalError becomes FileCorrupt, carrying the AppleScript error number; every
        // other translated error passes through unchanged.
        var ex = _zdrowie.Przetlumacz(w, "openDeck");
        return ex.Code == ErrorCodes.InternalError.Name
            ? new RpcException(ErrorCodes.FileCorrupt.Name, ErrorCodes.FileCorrupt.Value, $"PowerPoint nie otworzył {pelna}: {w.Blad} ({w.Numer})", false,
                new System.Text.Json.Nodes.JsonObject { ["filePath"] = pelna, ["appleScriptError"] = (int?)w.Numer })
            : ex;
    }

    /// <summary>
    /// Ukrywanie okna edycji decku: okna o tytule decku są minimalizowane; gdy minimalizacja
    /// trwa za długo, okno jest zmniejszane i przesuwane daleko poza ekran. Czeka najwyżej
    /// <paramref name="limit"/>. Okna niepasujące do nazwy decku nie są ruszane.
    /// </summary>
    public void SchowajOknoDokumentu(DeckMac deck, TimeSpan limit)
    {
        var start = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            // The pid is read again on each pass; once the server is gone the method returns
            // without logging.
            if (_zdrowie.Pid is not { } pid)
            {
                return;
            }

            var okna = Okna.Ax.Okna(pid);
            try
            {
                var edycji = okna.Where(o => o.Tytul == deck.NazwaWOknach || o.Tytul == deck.Nazwa).ToList();
                var widoczne = edycji.Where(o => !Okna.Ax.Zminimalizowane(o.Element)).ToList();
                // Finishes only when matching windows exist and all are minimized; with no
                // matching window yet it keeps polling until the limit.
                if (edycji.Count > 0 && widoczne.Count == 0)
                {
                    return;
                }

                // Minimizing is tried during roughly the first 300 ms, about two or three passes
                // at the 150 ms pace; later passes shrink and move the window instead.
                var awaryjnie = start.ElapsedMilliseconds > 300; // minimalizacja nie zadziałała na czas
                foreach (var o in widoczne)
                {
                    if (!awaryjnie)
                    {
                        Okna.Ax.Minimalizuj(o.Element);
                    }
                    else
                    {
                        // mały rozmiar + daleko za ekran
                        Okna.Ax.UstawRozmiar(o.Element, 200, 120);
                        Okna.Ax.Przesun(o.Element, Okna.OknaPokazu.PozaEkranem, 100000);
                    }
                }

                // Stops once visible matching windows exist and every one reports X below zero.
                if (awaryjnie && widoczne.Count > 0 && widoczne.All(o => Okna.Ax.Pozycja(o.Element).X < 0))
                {
                    // okno wciśnięte w róg zamiast zniknięcia (prezentacja w trakcie)
                    EventLog.Info("DOC_WINDOW_CORNERED", deck.DeckId + ": minimalizacja zignorowana (trwa pokaz) — okno edycji w rogu");
                    // Set only on the fallback path; a successful minimization returns without
                    // setting this flag.
                    deck.OknoWRogu = true;
                    return;
                }
            }
            finally
            {
                // The window list from Okna.Ax is released on every pass, including the early
                // returns.
                Okna.Ax.Zwolnij(okna);
            }

            // The do-while runs at least one pass even when limit is zero; running out of time
            // only logs a warning.
            Thread.Sleep(150);
        } while (start.Elapsed < limit);

        EventLog.Warn("DOC_WINDOW_NOT_HIDDEN", $"{deck.DeckId}: okno edycji nadal widoczne po {limit.TotalMilliseconds:F0} ms");
    }

    /// <summary>Zamknięcie dokumentu. Deck znika niezależnie od wyniku.</summary>
    public void Zamknij(string deckId, string powod)
    {
        // An unknown id is ignored rather than reported.
        if (Znajdz(deckId) is not { } deck)
        {
            return;
        }

        if (deck.JestKeynote)
        {
            ZamknijKeynote(deck);
        }
        else if (_zdrowie.Pid is not null) // serwer podpięty; bez niego żadnych odwołań
        {
            // A failed close is only logged; the deck is still removed below.
            var r = _jxa.Wykonaj(SkryptyPpt.Zamknij(deck.Nazwa), TimeSpan.FromSeconds(60));
            if (!r.Ok)
            {
                EventLog.Warn("DECK_CLOSE_FAILED", deckId + ": " + r.Blad);
            }
        }

        Porzuc(deck, powod);
    }

    /// <summary>Sprzątanie po decku bez rozmowy z serwerem (wymuszone zamknięcie PPT, utrata procesu).</summary>
    public void Porzuc(DeckMac deck, string powod)
    {
        // Cykl is assigned directly rather than through UstawCykl, so CyklZmieniony is not raised
        // for Closed; listeners learn of it through Zamkniety.
        _decki.Remove(deck.DeckId);
        deck.Cykl = CyklDecku.Closed;
        deck.ShowId = null;
        deck.OknoPokazu = null;
        // The AX element of the show window is released before the handle is zeroed, so it cannot
        // be released twice.
        Okna.Ax.Pusc(deck.OknoPokazuAx);
        deck.OknoPokazuAx = nint.Zero;
        EventLog.Info("DECK_CLOSED", deck.DeckId + " powód=" + powod);
        Zamkniety?.Invoke(deck, powod);
    }

    public void UstawCykl(DeckMac deck, CyklDecku nastepny)
    {
        if (deck.Cykl == nastepny)
        {
            return;
        }

        var poprzedni = deck.Cykl;
        deck.Cykl = nastepny;
        CyklZmieniony?.Invoke(deck, poprzedni);
    }

    /// <summary>
    /// Any value not listed, including error states, is reported as ERROR.
    /// </summary>
    public static string NazwaCyklu(CyklDecku c) => c switch
    {
        CyklDecku.Closed => "CLOSED",
        CyklDecku.Opening => "OPENING",
        CyklDecku.Loaded => "LOADED",
        CyklDecku.ShowStarting => "SHOW_STARTING",
        CyklDecku.ShowRunning => "SHOW_RUNNING",
        _ => "ERROR",
    };

    /// <summary>Pakiet decku macOS.</summary>
    public System.Text.Json.Nodes.JsonObject Json(DeckMac deck) => new()
    {
        ["deckId"] = deck.DeckId,
        ["application"] = deck.Aplikacja.Kod,
        ["filePath"] = deck.FilePath,
        ["fileHash"] = deck.FileHash,
        ["lifecycle"] = NazwaCyklu(deck.Cykl),
        ["readOnly"] = deck.ReadOnly,
        ["slideCount"] = deck.SlideCount == 0 ? null : deck.SlideCount,
        ["slideSize"] = deck.SlideWidth > 0 ? new System.Text.Json.Nodes.JsonObject { ["width"] = deck.SlideWidth, ["height"] = deck.SlideHeight } : null,
        ["aspectRatio"] = deck.SlideWidth > 0 ? deck.AspectRatio : null,
        ["slideShow"] = StanPokazu?.Invoke(deck),
        ["windowHandle"] = deck.ShowRunning ? "ax:" + deck.DeckId : null,
        ["sections"] = new System.Text.Json.Nodes.JsonArray(),
        ["openedAtMs"] = deck.OpenedAtMs,
        ["lastError"] = deck.LastError is { } e
            ? new System.Text.Json.Nodes.JsonObject { ["code"] = e.Code, ["params"] = e.Params.DeepClone(), ["retryable"] = e.Retryable, ["debugMessage"] = e.DebugMessage }
            : null,
    };

    /// <summary>Tablica pakietów wszystkich decków.</summary>
    public System.Text.Json.Nodes.JsonArray WszystkieJson() => new(_decki.Values.Select(Json).Cast<System.Text.Json.Nodes.JsonNode?>().ToArray());

    /// <summary>SHA-256 pliku w formacie pakietu (sha256:&lt;hex&gt;).</summary>
    public static string Skrot(string sciezka)
    {
        // The whole file is read through a stream; a missing path throws from File.OpenRead.
        using var strumien = File.OpenRead(sciezka);
        return "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(strumien)).ToLowerInvariant();
    }

    /// <summary>
    /// Rozmiar slajdu w punktach z presentation.xml pakietu OOXML — tylko odczyt
    /// (DocumentFormat.OpenXml). Błąd odczytu daje (0, 0).
    /// </summary>
    public static (double W, double H) RozmiarSlajdu(string sciezka)
    {
        try
        {
            // Opened read-only (false), so the file is not modified.
            using var pakiet = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(sciezka, false);
            var rozmiar = pakiet.PresentationPart?.Presentation?.SlideSize;
            return rozmiar?.Cx is null || rozmiar.Cy is null
                ? (0, 0)
                : (rozmiar.Cx.Value / 12700d, rozmiar.Cy.Value / 12700d);
        }
        catch (Exception ex)
        {
            // Any failure, including a file that is not OOXML, is logged with only the file name
            // and yields (0, 0).
            EventLog.Warn("DECK_SIZE_FAILED", Path.GetFileName(sciezka) + ": " + ex.Message);
            return (0, 0);
        }
    }
}
