using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace Welnerex.PPTBridge.Preflight;

/// Odczyt faktow do preflightu z pliku offline, bez programu PowerPoint, bezposrednio z czesci OOXML.
internal static class OpenXmlPreflightReader {
    /// Rozmiar slajdu, czcionki slajdow i motywow, media zewnetrzne i osadzone, przejscia czasowe, kroki animacji.
    /// Brak pliku: <c>FILE_NOT_FOUND</c>; plik niecaly, uszkodzony lub niedajacy sie otworzyc: <c>OPENXML_READ_FAILED</c>.
    public static PreflightFacts Read(string filePath) {
        if (!File.Exists(filePath)) {
            throw new Rpc.RpcException(
                Rpc.ErrorCodes.FileNotFound.Name, Rpc.ErrorCodes.FileNotFound.Value,
                $"Nie ma pliku {filePath}.", parameters: JsonParams(filePath));
        }

        try {
            // ReadWrite: plik moze byc jednoczesnie otwarty do zapisu przez inny program.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var doc = PresentationDocument.Open(fs, false);

            var presentationPart = doc.PresentationPart ?? throw new InvalidOperationException("Plik nie ma części prezentacji.");
            var folder = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? string.Empty;
            var fonts = new Dictionary<string, SortedSet<int>>(StringComparer.OrdinalIgnoreCase);
            var linked = new List<LinkedMedia>();
            var embedded = new List<EmbeddedMedia>();
            // A media part shared by several slides is stored once, so it is counted once, on its first slide.
            var seenMedia = new HashSet<Uri>();
            var autoAdvance = new List<int>();
            var clickSteps = 0;

            // Every slide ID is counted, as in the notes reader, so numbers follow deck order.
            var position = 0;
            foreach (var slideId in presentationPart.Presentation?.SlideIdList?.Elements<SlideId>() ?? Enumerable.Empty<SlideId>()) {
                position++;
                var relationshipId = slideId.RelationshipId?.Value;
                if (relationshipId is null) continue;
                if (presentationPart.GetPartById(relationshipId) is not SlidePart slidePart) continue;
                if (slidePart.Slide is not { } slide) continue;

                // A layout without a link to its master falls back to the deck's first master.
                var master = slidePart.SlideLayoutPart?.SlideMasterPart ?? presentationPart.SlideMasterParts.FirstOrDefault();
                var scheme = master?.ThemePart?.Theme?.ThemeElements?.FontScheme;
                foreach (var font in slide.Descendants<A.RunProperties>().SelectMany(r => r.Elements<A.TextFontType>())) {
                    var name = ThemeFont(font.Typeface?.Value, scheme);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!fonts.TryGetValue(name, out var slides)) fonts[name] = slides = [];
                    slides.Add(position);
                }

                // PowerPoint links one file twice (a:videoFile and p14:media), so a target counts once per slide.
                foreach (var link in slidePart.ExternalRelationships.DistinctBy(r => r.Uri.OriginalString))
                    linked.Add(Link(link.Uri, position, folder));

                foreach (var reference in slidePart.DataPartReferenceRelationships) {
                    if (!seenMedia.Add(reference.DataPart.Uri)) continue;
                    using var stream = reference.DataPart.GetStream(FileMode.Open, FileAccess.Read);
                    embedded.Add(new EmbeddedMedia(reference.DataPart.ContentType, stream.Length, position));
                }

                if (slide.Descendants<Transition>().Any(t => t.AdvanceAfterTime is not null)) autoAdvance.Add(position);
                clickSteps += slide.Descendants<CommonTimeNode>().Count(n => n.NodeType?.Value == TimeNodeValues.ClickEffect);
            }

            // Theme fonts keep the masters' order, major before minor.
            var themeFonts = presentationPart.SlideMasterParts
                .Select(m => m.ThemePart?.Theme?.ThemeElements?.FontScheme)
                .SelectMany(s => new[] { s?.MajorFont?.LatinFont?.Typeface?.Value, s?.MinorFont?.LatinFont?.Typeface?.Value })
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var size = presentationPart.Presentation?.SlideSize;

            return new PreflightFacts(position, size?.Cx?.Value ?? 0, size?.Cy?.Value ?? 0,
                fonts.ToDictionary(p => p.Key, p => (IReadOnlyList<int>)[.. p.Value], StringComparer.OrdinalIgnoreCase),
                themeFonts, linked, embedded, autoAdvance, clickSteps);
        } catch (Rpc.RpcException) {
            throw;
        } catch (Exception ex) {
            throw new Rpc.RpcException(
                Rpc.ErrorCodes.OpenXmlReadFailed.Name, Rpc.ErrorCodes.OpenXmlReadFailed.Value,
                $"Nie udało się odczytać pliku {filePath}: {ex.Message}",
                parameters: JsonParams(filePath), inner: ex);
        }
    }

    /// "+mj-lt", "+mn-ea" itd. to czcionki motywu: mj/mn = major/minor, lt/ea/cs = latin/east asian/complex script.
    private static string? ThemeFont(string? typeface, A.FontScheme? scheme) {
        if (typeface is not { Length: 6 } || typeface[0] != '+') return typeface;
        A.FontCollectionType? set = typeface[1..3] == "mj" ? scheme?.MajorFont : scheme?.MinorFont;
        return typeface[4..] switch {
            "lt" => set?.LatinFont?.Typeface?.Value,
            "ea" => set?.EastAsianFont?.Typeface?.Value,
            "cs" => set?.ComplexScriptFont?.Typeface?.Value,
            _ => null
        };
    }

    /// A URL cannot be checked offline, so it counts as reachable and only as a network path; a file (local, UNC,
    /// or relative to the deck's folder) is reachable when it exists.
    private static LinkedMedia Link(Uri uri, int slide, string folder) {
        var target = uri.OriginalString;
        if (uri.IsAbsoluteUri && !uri.IsFile) return new LinkedMedia(target, slide, Reachable: true, NetworkPath: true);
        var path = uri.IsAbsoluteUri ? uri.LocalPath : Path.Combine(folder, Uri.UnescapeDataString(target));
        return new LinkedMedia(target, slide, File.Exists(path), NetworkPath: uri.IsAbsoluteUri && uri.IsUnc);
    }

    private static System.Text.Json.Nodes.JsonObject JsonParams(string filePath) =>
        new() { ["filePath"] = filePath };
}
