using System.Collections.Concurrent;

namespace Welnerex.PPTBridge.Notes;

/// Pamiec podreczna notatek odczytanych z pliku prezentacji. Klucz to znormalizowana sciezka plus czas ostatniego zapisu
/// i rozmiar pliku, wiec zmiana pliku uniewaznia wpis. Wpis zawiera notatki wszystkich slajdow; zapytanie o wybrane
/// slajdy filtruje go.
internal static class NotesCache {
    /// <summary>
    /// Each file version gets its own key. An entry for an older version stays until Forget removes
    /// it.
    /// </summary>
    private static readonly ConcurrentDictionary<Key, IReadOnlyList<SlideNote>> Entries = new();

    /// Jak <see cref="OpenXmlNotesReader.Read"/>, ale z pamiecia podreczna. Gdy pliku nie da sie sprawdzic, czyta
    /// bezposrednio i zglasza ten sam blad co odczyt bez pamieci podrecznej.
    public static IReadOnlyList<SlideNote> Read(string filePath, IReadOnlyList<int>? slides) {
        var key = KeyFor(filePath);
        // When the file is missing or cannot be inspected, nothing is cached. The reader then
        // raises FILE_NOT_FOUND or OPENXML_READ_FAILED itself.
        if (key is null) return OpenXmlNotesReader.Read(filePath, slides);

        if (Entries.TryGetValue(key.Value, out var jest)) return slides is null ? jest : Filter(jest, slides);

        // All slides are always read, so one entry can serve any later subset.
        var wszystko = OpenXmlNotesReader.Read(filePath, slides: null);
        // If two callers miss at the same time, both read the file and the last write wins. The
        // two lists are equivalent.
        Entries[key.Value] = wszystko;
        return slides is null ? wszystko : Filter(wszystko, slides);
    }

    /// Usuwa wszystkie wpisy dla tej sciezki. Zmiana pliku (czas zapisu lub rozmiar) sama odcina stary wpis.
    public static void Forget(string filePath) {
        // Keys returns a snapshot, so removing entries inside the loop is allowed.
        foreach (var key in Entries.Keys) {
            if (string.Equals(key.Path, Normalize(filePath), StringComparison.OrdinalIgnoreCase)) Entries.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// The result keeps deck order, not request order. Duplicate numbers collapse, and numbers with
    /// no slide yield nothing.
    /// </summary>
    private static IReadOnlyList<SlideNote> Filter(IReadOnlyList<SlideNote> notes, IReadOnlyList<int> slides) {
        var wanted = new HashSet<int>(slides);
        return notes.Where(n => wanted.Contains(n.Slide)).ToList();
    }

    private static Key? KeyFor(string filePath) {
        try {
            var info = new FileInfo(filePath);
            return info.Exists ? new Key(Normalize(filePath), info.LastWriteTimeUtc.Ticks, info.Length) : null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Only case is folded. A relative and an absolute path to the same file therefore get separate
    /// keys.
    /// </summary>
    private static string Normalize(string filePath) => filePath.ToLowerInvariant();

    private readonly record struct Key(string Path, long Ticks, long Length);
}
