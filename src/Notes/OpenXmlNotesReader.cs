using System.Text;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;

namespace Welnerex.PPTBridge.Notes;

/// Odczyt notatek prelegenta z pliku offline, bez programu PowerPoint, bezposrednio z czesci OOXML.
internal static class OpenXmlNotesReader {
    /// Notatki wybranych slajdow (numeracja od 1); <c>null</c> oznacza wszystkie slajdy. Slajdy bez czesci slajdu sa pomijane.
    /// Brak pliku: <c>FILE_NOT_FOUND</c>; plik niecaly, uszkodzony lub niedajacy sie otworzyc: <c>OPENXML_READ_FAILED</c>.
    public static IReadOnlyList<SlideNote> Read(string filePath, IReadOnlyList<int>? slides) {
        // The existence check comes first so that a missing file reports FILE_NOT_FOUND. A file
        // deleted after this check fails when it is opened and is reported as OPENXML_READ_FAILED.
        if (!File.Exists(filePath)) {
            throw new Rpc.RpcException(
                Rpc.ErrorCodes.FileNotFound.Name, Rpc.ErrorCodes.FileNotFound.Value,
                $"Nie ma pliku {filePath}.", parameters: JsonParams(filePath));
        }

        try {
            // ReadWrite: plik moze byc jednoczesnie otwarty do zapisu przez inny program.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var doc = PresentationDocument.Open(fs, false);

            // This exception is caught below and reported as OPENXML_READ_FAILED.
            var presentationPart = doc.PresentationPart ?? throw new InvalidOperationException("Plik nie ma części prezentacji.");
            var wanted = slides is null ? null : new HashSet<int>(slides);
            var result = new List<SlideNote>();

            // Every slide ID is counted, including ones skipped later, so numbers follow deck
            // order. Example: if the second ID has no slide part, the third slide is still
            // reported as 3.
            var position = 0;
            foreach (var slideId in presentationPart.Presentation?.SlideIdList?.Elements<SlideId>() ?? Enumerable.Empty<SlideId>()) {
                position++;
                // Requested numbers beyond the slide count simply produce no entry; they raise no
                // error.
                if (wanted is not null && !wanted.Contains(position)) continue;

                var relationshipId = slideId.RelationshipId?.Value;
                if (relationshipId is null) continue;
                if (presentationPart.GetPartById(relationshipId) is not SlidePart slidePart) continue;

                // A slide without a notes part is still listed, with empty text.
                result.Add(new SlideNote(position, ExtractText(slidePart), PlainOnly: true));
            }

            return result;
        } catch (Rpc.RpcException) {
            // Rethrowing unchanged keeps an RpcException from being wrapped again as
            // OPENXML_READ_FAILED.
            throw;
        } catch (Exception ex) {
            // Kazdy inny blad odczytu (uszkodzony pakiet, brak dostepu, blad wejscia/wyjscia) to OPENXML_READ_FAILED.
            throw new Rpc.RpcException(
                Rpc.ErrorCodes.OpenXmlReadFailed.Name, Rpc.ErrorCodes.OpenXmlReadFailed.Value,
                $"Nie udało się odczytać notatek z {filePath}: {ex.Message}",
                parameters: JsonParams(filePath), inner: ex);
        }
    }

    /// Notes are split into pieces along paragraph breaks, not line breaks, so one paragraph with several lines yields a single element.
    private static string ExtractText(SlidePart slidePart) {
        var notesSlide = slidePart.NotesSlidePart?.NotesSlide;
        if (notesSlide is null) return string.Empty;

        var paragraphs = new List<string>();
        foreach (var shape in notesSlide.Descendants<Shape>()) {
            if (!IsNotesBody(shape)) continue;
            // Paragraphs from every body shape are joined in document order.
            foreach (var paragraph in shape.Descendants<Paragraph>()) paragraphs.Add(ParagraphText(paragraph));
        }

        while (paragraphs.Count > 0 && paragraphs[^1].Length == 0) paragraphs.RemoveAt(paragraphs.Count - 1);
        // Only trailing empty paragraphs are dropped; leading and inner ones stay as blank lines.
        // Example: "a", "", "b", "", "" gives "a\n\nb".
        return string.Join("\n", paragraphs);
    }

    /// PowerPoint leaves the placeholder type off its body placeholder, so an absent type counts as the body.
    private static bool IsNotesBody(Shape shape) {
        var placeholder = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
        if (placeholder is null) return false;

        var type = placeholder.Type?.Value;
        // Any other placeholder type, such as a slide image or slide number, is excluded.
        return type is null || type == PlaceholderValues.Body;
    }

    private static string ParagraphText(Paragraph paragraph) {
        var sb = new StringBuilder();
        foreach (var child in paragraph.ChildElements) {
            // Only runs and line breaks contribute text; any other child element adds nothing.
            if (child is Run run) { sb.Append(run.Text?.Text ?? string.Empty); continue; }
            if (child is Break) sb.Append('\n');
        }
        // Trim also removes line breaks at the start or end of a paragraph.
        return sb.ToString().Trim();
    }

    private static System.Text.Json.Nodes.JsonObject JsonParams(string filePath) =>
        new() { ["filePath"] = filePath };
}
