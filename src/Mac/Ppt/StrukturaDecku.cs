/*
 * Opens the presentation read-only and walks its slide ID list in order, resolving each slide part
 * through its relationship ID to record the slide's ID, whether its show attribute is explicitly
 * false, and the name of the first picture carrying a video-from-file link. Any exception is
 * logged with only the file name and yields an empty list.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>
/// Czyta strukturę prezentacji z pliku przez OpenXML, bez PowerPointa: kolejne slajdy, ich ukrycie i nazwę
/// pierwszego filmu. Przy błędzie zwraca pustą listę.
/// </summary>
internal static class StrukturaDecku
{
    public static IReadOnlyList<SlajdOpenXml> Czytaj(string sciezka)
    {
        try
        {
            using var dok = PresentationDocument.Open(sciezka, false);
            var pp = dok.PresentationPart;
            var lista = pp?.Presentation?.SlideIdList;
            if (pp is null || lista is null) return System.Array.Empty<SlajdOpenXml>();
            var wyjscie = new List<SlajdOpenXml>();
            foreach (var id in lista.Elements<SlideId>())
            {
                // A missing ID becomes 0, so several slides can share that value.
                var n = (int)(id.Id?.Value ?? 0);
                var rel = id.RelationshipId?.Value;
                var slajd = rel is null ? null : pp.GetPartById(rel) is SlidePart sp ? sp.Slide : null;
                // An absent show attribute means the slide is visible; only an explicit false
                // marks it hidden.
                var ukryty = slajd?.Show is not null && slajd.Show.Value == false;
                wyjscie.Add(new SlajdOpenXml(n, ukryty, slajd is null ? null : Film(slajd)));
            }
            return wyjscie;
        }
        catch (Exception e)
        {
            Diagnostics.EventLog.Warn("DECK_STRUCTURE_FAILED", $"{Path.GetFileName(sciezka)}: {e.Message}");
            return System.Array.Empty<SlajdOpenXml>();
        }
    }

    /// <summary>
    /// Yields null when no picture links a video file or the matching picture has no name.
    /// </summary>
    private static string? Film(Slide slajd) =>
        slajd.Descendants<Picture>()
             .FirstOrDefault(p => p.NonVisualPictureProperties?.ApplicationNonVisualDrawingProperties
                                       ?.GetFirstChild<DocumentFormat.OpenXml.Drawing.VideoFromFile>() is not null)
             ?.NonVisualPictureProperties?.NonVisualDrawingProperties?.Name?.Value;
}
