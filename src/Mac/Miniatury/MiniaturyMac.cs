/*
 * Generates slide thumbnails on one background thread. Zlec registers a job under the _bramka
 * lock, keyed by deck and size. It returns a finished job at once when the cache directory already
 * holds enough files, returns a queued or running job of the same format again, and otherwise
 * enqueues the job and wakes the loop. Petla takes the job with the highest priority and then the
 * oldest one. Licz exports or reuses the deck's PDF, renders its pages, and raises Postep and
 * Gotowe. Zapomnij marks a deck closed, which cancels its queued jobs, stops rendering and deletes
 * its PDF.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac.Jxa;
using Welnerex.PPTBridge.Mac.Keynote;
using Welnerex.PPTBridge.Mac.Ppt;
using static Welnerex.PPTBridge.Mac.Jxa.SkryptyPpt;

namespace Welnerex.PPTBridge.Mac.Miniatury;

/// <summary>
/// Miniatury slajdów: zadania per deck i rozmiar, wspólna bramka, kolejka po
/// priorytetach, trafiony cache zwracany od razu, okresowy postęp.
///
/// Prezentacja jest raz eksportowana do PDF-a (PowerPoint albo Keynote przez JXA),
/// a strony PDF-a są rysowane do plików w katalogu cache danego rozmiaru.
/// </summary>
internal sealed class MiniaturyMac : IDisposable
{
    public sealed class Zadanie
    {
        public required string JobId { get; init; }
        public required string DeckId { get; init; }
        public required string CacheDir { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required string Format { get; init; }
        public required string Nazwa { get; init; }
        public required string FileHash { get; init; }
        public required IReadOnlyList<bool> Ukryte { get; init; }
        public AplikacjaMac Aplikacja { get; init; } = AplikacjaMac.PowerPoint;
        public int Priorytet { get; set; }
        public int Completed { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Takes the values QUEUED, RUNNING, DONE, CANCELLED or FAILED, and only Zlec, Zapomnij,
        /// Petla and Licz change it.
        /// </summary>
        public string State { get; set; } = "QUEUED";
        /// <summary>
        /// Copied from _numer when the job is created, so among jobs of equal priority the lower
        /// value is taken first.
        /// </summary>
        public long Kolejnosc { get; init; }
    }

    private readonly ZdrowieMac _zdrowie;

    /// <summary>Zdrowie workera <b>Keynote'a</b> — używane dla decków z Keynote'a.</summary>
    private readonly ZdrowieMac _zdrowieKeynote;
    private readonly JxaWorker _jxa;
    private readonly string _katalogCache;
    private readonly string _katalogPdf;
    private readonly Thread _watek;
    private volatile bool _koniec;

    private readonly object _bramka = new();
    private readonly List<Zadanie> _kolejka = [];
    /// <summary>
    /// Keyed "deckId:WxH" and holds the most recent job for that key, including finished ones, so
    /// Znajdz can still return a completed job.
    /// </summary>
    private readonly Dictionary<string, Zadanie> _wgRozmiaru = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a deck id to its exported PDF path, so every size of the same deck reuses one export.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pdfDecku = new(StringComparer.Ordinal);
    /// <summary>
    /// Decks marked closed by Zapomnij; the loop, the PDF export and the page renderer all poll it
    /// to cancel work.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _zamkniete = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented only inside the _bramka lock, so job ids and Kolejnosc are unique and
    /// increasing.
    /// </summary>
    private int _numer;

    public event Action<Zadanie>? Postep;
    public event Action<Zadanie>? Gotowe;

    public MiniaturyMac(ZdrowieMac zdrowie, string? katalogCache = null, string? katalogPdf = null,
        JxaWorker? jxa = null, ZdrowieMac? zdrowieKeynote = null)
    {
        _zdrowie = zdrowie;
        _zdrowieKeynote = zdrowieKeynote!;
        _jxa = jxa ?? new JxaWorker("/usr/bin/osascript", null);
        string dom = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _katalogCache = katalogCache ?? Path.Combine(dom,
            "Library", "Application Support", "WelnerexSWITCH", "thumbs");
        _katalogPdf = katalogPdf ?? Path.Combine(dom,
            "Library", "Containers", "com.microsoft.Powerpoint", "Data", "tmp", "WelnerexSWITCH");
        _watek = new Thread(Petla) { IsBackground = true, Name = "miniatury" };
        _watek.Start();
    }

    public string KatalogCache => _katalogCache;

    /// <summary>Katalog tymczasowych PDF-ów Keynote'a — w kontenerze Keynote'a.</summary>
    private static string KatalogPdfKeynote => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Containers", "com.apple.iWork.Keynote", "Data", "tmp", "WelnerexSWITCH");

    /// <summary>
    /// Maps "high" to 2 and "idle" to 0; null and any other text give 1.
    /// </summary>
    public static int Priorytet(string? nazwa) => nazwa switch
    {
        "high" => 2,
        "idle" => 0,
        _ => 1,
    };

    public Zadanie? Znajdz(string deckId, int w, int h)
    {
        lock (_bramka)
            return _wgRozmiaru.GetValueOrDefault($"{deckId}:{w}x{h}");
    }

    /// <summary>Zwraca zadanie i <c>cacheHit</c>. Trafiony cache idzie OD RAZU jako
    /// gotowy; trwające zadanie tego samego rozmiaru i formatu jest zwracane ponownie
    /// z podniesionym priorytetem.</summary>
    public (Zadanie zadanie, bool cacheHit) Zlec(DeckMac deck, int w, int h, string format,
        string? priorytet, bool useCache)
    {
        // For a hash "sha256:abc", size 320x180 and format png, the directory is "abc_320x180.png"
        // under the cache root.
        string cacheDir = Path.Combine(_katalogCache,
            $"{deck.FileHash.Replace("sha256:", string.Empty)}_{w}x{h}.{format}");
        // When the deck lists no slides, this stays null and the count falls back to SlideCount,
        // with no slide hidden.
        IReadOnlyList<bool>? ukryte = deck.Slajdy.Count > 0 ? [.. deck.Slajdy.Select(s => s.Ukryty)] : null;
        int liczba = ukryte?.Count ?? deck.SlideCount;

        // Requesting thumbnails again clears a closed mark, so the new job is not cancelled
        // straight away.
        _zamkniete.TryRemove(deck.DeckId, out _);
        lock (_bramka)
        {
            string klucz = $"{deck.DeckId}:{w}x{h}";
            // A finished job, or one in a different format, is not reused; the new job below
            // replaces it under the same key.
            if (_wgRozmiaru.TryGetValue(klucz, out Zadanie? stare) && stare.Format == format
                && stare.State is "QUEUED" or "RUNNING")
            {
                // The priority is only ever raised: an idle request never lowers a queued
                // high-priority job.
                stare.Priorytet = Math.Max(stare.Priorytet, Priorytet(priorytet));
                return (stare, false);
            }

            Zadanie nowe = new()
            {
                JobId = $"job_{++_numer:D3}",
                DeckId = deck.DeckId,
                CacheDir = cacheDir,
                Width = w,
                Height = h,
                Format = format,
                Nazwa = deck.Nazwa,
                FileHash = deck.FileHash,
                Ukryte = ukryte ?? [.. Enumerable.Repeat(false, deck.SlideCount)],
                Aplikacja = deck.Aplikacja,
                Priorytet = Priorytet(priorytet),
                Total = liczba,
                Kolejnosc = _numer,
            };
            _wgRozmiaru[klucz] = nowe;

            int trafione = Directory.Exists(cacheDir)
                ? Directory.GetFiles(cacheDir, "*." + format).Length
                : 0;

            // For example, 12 slides with 12 or more matching files gives DONE with no export. A
            // deck with zero slides is never treated as a cache hit.
            if (useCache && liczba > 0 && trafione >= liczba)
            {
                nowe.Completed = liczba;
                nowe.State = "DONE";
                EventLog.Info("THUMBS_CACHE_HIT", $"{deck.DeckId} {w}x{h} → {trafione} plików");
                // The handler runs while _bramka is held and before Zlec returns.
                Gotowe?.Invoke(nowe);
                return (nowe, true);
            }

            if (!useCache && trafione > 0)
                EventLog.Info("THUMBS_CACHE_BYPASS", $"{deck.DeckId} {w}x{h} → liczę od nowa");

            _kolejka.Add(nowe);
            // Wakes Petla if it is waiting on an empty queue.
            Monitor.Pulse(_bramka);
            return (nowe, false);
        }
    }

    public void Zapomnij(string deckId)
    {
        // Set before taking the lock, so a render already running outside the lock sees the mark
        // through its cancel callback.
        _zamkniete[deckId] = true;
        lock (_bramka)
        {
            // Copying the matches to a list first lets the loop remove items from _kolejka while
            // iterating.
            foreach (Zadanie z in _kolejka.Where(z => z.DeckId == deckId).ToList())
            {
                _kolejka.Remove(z);
                z.State = "CANCELLED";
                Gotowe?.Invoke(z);
            }
        }

        // The PDF is deleted only after the queue is cleared, so no queued job of this deck can
        // ask for it again.
        if (_pdfDecku.TryRemove(deckId, out string? pdf))
            Usun(pdf);
    }

    public JsonObject Json(Zadanie z)
    {
        JsonArray pliki = [];
        if (Directory.Exists(z.CacheDir))
            foreach (string plik in Directory.GetFiles(z.CacheDir, "*." + z.Format).OrderBy(f => f, StringComparer.Ordinal))
                pliki.Add(JsonValue.Create(plik));

        return new JsonObject
        {
            ["deckId"] = z.DeckId,
            ["jobId"] = z.JobId,
            ["width"] = z.Width,
            ["height"] = z.Height,
            ["format"] = z.Format,
            ["cacheDir"] = z.CacheDir,
            ["files"] = pliki,
            ["completed"] = z.Completed,
            ["total"] = z.Total,
            ["state"] = z.State,
        };
    }

    private void Petla()
    {
        while (!_koniec)
        {
            Zadanie z;
            lock (_bramka)
            {
                // The wait is inside a loop because Pulse wakes the thread for both new work and
                // shutdown, and the condition must be checked again.
                while (!_koniec && _kolejka.Count == 0)
                    Monitor.Wait(_bramka);
                if (_koniec)
                    break;
                // For example, jobs (priority 1, order 3), (2, 5) and (2, 4) are taken in the
                // order 4, 5, 3.
                z = _kolejka.OrderByDescending(x => x.Priorytet).ThenBy(x => x.Kolejnosc).First();
                _kolejka.Remove(z);
                z.State = "RUNNING";
            }

            // Runs outside the lock, so Zlec and Zapomnij are not blocked during a long export or
            // render.
            Licz(z);
        }
    }

    private void Licz(Zadanie z)
    {
        Stopwatch czas = Stopwatch.StartNew();
        try
        {
            string? pdf = Pdf(z);
            // A null result means the deck was closed before or during the export.
            if (pdf is null)
            {
                z.State = "CANCELLED";
                return;
            }

            IReadOnlyList<bool> ukryte = PdfNaObrazy.Stron(pdf) != z.Ukryte.Count
                ? z.Ukryte
                : [.. Enumerable.Repeat(false, z.Ukryte.Count)];

            PdfNaObrazy.Rysuj(pdf, z.CacheDir, z.Width, z.Height, z.Format, ukryte,
                (gotowe, wszystkie) =>
                {
                    z.Completed = gotowe;
                    z.Total = wszystkie;
                    // With 12 pages, progress is reported after pages 5, 10 and 12.
                    if (gotowe % 5 == 0 || gotowe == wszystkie)
                        Postep?.Invoke(z);
                },
                () => _koniec || _zamkniete.ContainsKey(z.DeckId));

            z.State = _zamkniete.ContainsKey(z.DeckId) || _koniec ? "CANCELLED" : "DONE";
            EventLog.Info("THUMBS_DONE", $"{z.JobId} {z.DeckId} {z.Width}x{z.Height} {z.Completed}/{z.Total} w {czas.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            z.State = "FAILED";
            EventLog.Error("THUMBS_FAILED", $"{z.JobId} {z.DeckId}: {ex.Message}");
        }
        finally
        {
            // During shutdown Gotowe is not raised, so listeners get no final event for the job
            // that was running.
            if (!_koniec)
                Gotowe?.Invoke(z);
        }
    }

    /// <summary>PDF prezentacji — eksport przez worker JXA PowerPointa albo Keynote'a.
    /// Wyeksportowany PDF jest pamiętany per deck i używany ponownie, dopóki istnieje.</summary>
    private string? Pdf(Zadanie z)
    {
        // The cached path is used only while the file still exists; if it was deleted, the PDF is
        // exported again.
        if (_pdfDecku.TryGetValue(z.DeckId, out string? pamiec) && File.Exists(pamiec))
            return pamiec;

        if (_zamkniete.ContainsKey(z.DeckId))
            return null;

        bool keynote = z.Aplikacja == AplikacjaMac.Keynote;
        // Decks from Keynote need the Keynote health object; without one the job throws and ends
        // as FAILED.
        ZdrowieMac zdrowie = keynote
            ? _zdrowieKeynote ?? throw new InvalidOperationException("Keynote nie jest podpięty")
            : _zdrowie;
        zdrowie.Wymagaj();

        string katalog = keynote ? KatalogPdfKeynote : _katalogPdf;
        Directory.CreateDirectory(katalog);
        // The name joins the deck id with the first 16 characters of the hash after its prefix. A
        // shorter hash makes the range throw, and the job fails.
        string cel = Path.Combine(katalog, z.DeckId + "-" + z.FileHash.Replace("sha256:", string.Empty)[..16] + ".pdf");
        string skrypt = keynote
            ? SkryptyKeynote.ZapiszPdf(z.Nazwa, cel)
            : ZapiszPdf(z.Nazwa, cel);

        // The export can take up to 300 seconds, and the thumbnail thread is blocked for that
        // whole time.
        WynikJxa wynik = _jxa.Wykonaj(skrypt, TimeSpan.FromSeconds(300));
        if (!wynik.Ok)
            throw zdrowie.Przetlumacz(wynik, "exportThumbnails");
        if (!File.Exists(cel))
            throw new IOException("PowerPoint nie zapisał " + cel + ".");

        EventLog.Info("THUMBS_PDF", $"{z.DeckId} PDF w {wynik.Ms:F0} ms");
        // If the deck was closed while the export ran, the new PDF is deleted and not remembered.
        if (_zamkniete.ContainsKey(z.DeckId))
        {
            Usun(cel);
            return null;
        }

        _pdfDecku[z.DeckId] = cel;
        return cel;
    }

    private static void Usun(string plik)
    {
        // A failed deletion is only logged and is never rethrown to the caller.
        try { File.Delete(plik); }
        catch (Exception ex) { EventLog.Warn("THUMBS_PDF_DELETE_FAILED", plik + ": " + ex.Message); }
    }

    public void Dispose()
    {
        _koniec = true;
        lock (_bramka)
            Monitor.PulseAll(_bramka);
        // Waits at most 3 seconds, then deletes the PDFs and disposes the worker even if a job is
        // still running.
        _watek.Join(TimeSpan.FromSeconds(3));
        foreach (string plik in _pdfDecku.Values)
            Usun(plik);
        _pdfDecku.Clear();
        _jxa.Dispose();
    }
}
