/*
 * Runs in a worker process and exports every slide of one presentation to numbered image files
 * through PowerPoint COM. Arguments arrive as --file, --out, --width, --height and --format pairs.
 * Each step is reported as one JSON object per stdout line: workerStarted, then one workerProgress
 * per slide, then workerDone, or workerError on failure. A presentation already open in the
 * PowerPoint instance is reused and left open; otherwise it is opened read-only without a window
 * and closed at the end. The exit code is 0 on success, 1 on an export failure and 2 on missing
 * arguments.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Ppt;

namespace Welnerex.PPTBridge.Thumbs;

/// <summary>
/// Worker miniatur (tryb --worker=thumbs). Jedyne miejsce, gdzie wolno
/// renderować - osobny proces, niezależny od jądra.
///
/// Eksport idzie przez COM: jeżeli prezentacja nie jest już otwarta, otwierana
/// jest TYMCZASOWO (ReadOnly, WithWindow=False) i zamykana. Customer nigdy nie
/// widzi prezentacji otwartej przez nas.
/// </summary>
internal static class ThumbnailWorker
{
    public static int Run(string[] args)
    {
        var filePath = ReadArg(args, "--file");
        var cacheDir = ReadArg(args, "--out");
        // A missing or non-numeric value falls back to the default. For example, "--width abc"
        // gives 480, and an absent --height gives 270.
        var width = int.TryParse(ReadArg(args, "--width"), out var w) ? w : 480;
        var height = int.TryParse(ReadArg(args, "--height"), out var h) ? h : 270;
        // Lowercased so it matches the file extension; Export later receives the uppercase form as
        // its filter name.
        var format = (ReadArg(args, "--format") ?? "png").ToLowerInvariant();

        // Checked before any PowerPoint host is created, so bad arguments never start PowerPoint.
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(cacheDir))
        {
            Emit(new JsonObject
            {
                ["type"] = "workerError",
                ["code"] = "INVALID_PARAMS",
                ["debugMessage"] = "Wymagane: --file i --out."
            });
            return 2;
        }

        var host = new PowerPointHost();
        object? presentation = null;
        // Decides in the outer finally whether this worker closes the presentation or only
        // releases it.
        var alreadyOpen = false;
        try
        {
            Directory.CreateDirectory(cacheDir);
            host.Ensure();
            // A full path is needed so the comparison against each open presentation's FullName in
            // FindOpen can match a relative --file.
            var fullPath = Path.GetFullPath(filePath);
            var presentations = Com.Get(host.App, "Presentations");
            try
            {
                // jeżeli prezentacja już jest otwarta w tej instancji, NIE
                // otwieramy drugi raz ani jej nie zamykamy - rozmiary się różnią
                // i COM wyrzuca "rozmiar prezentacji nie jest tym co powinien"
                presentation = FindOpen(presentations, fullPath);
                alreadyOpen = presentation is not null;
                if (alreadyOpen)
                {
                    Emit(new JsonObject
                    {
                        ["type"] = "workerNote",
                        ["debugMessage"] = "prezentacja juz otwarta w tej instancji — uzywam jej i NIE zamykam"
                    });
                }
                else
                {
                    // A null result counts as a failure and is thrown inside the retried call.
                    presentation = ComRetryPolicy.Execute(
                        () => Com.Call(presentations, "Open",
                                fullPath,        // FileName
                                MsoTriState.msoTrue,        // ReadOnly
                                MsoTriState.msoFalse,       // Untitled
                                MsoTriState.msoFalse)       // WithWindow
                              ?? throw new InvalidOperationException("Presentations.Open zwróciło null."),
                        "Presentations.Open");
                }
            }
            finally
            {
                // Only the collection is released here; the presentation itself stays live for
                // export and is released in the outer finally.
                Com.Release(presentations);
            }

            if (presentation is null)
            {
                throw new InvalidOperationException("Nie udało się uzyskać prezentacji do eksportu.");
            }

            var slides = Com.Get(presentation, "Slides");
            try
            {
                // Count is read once and fixes how many slides are exported and reported.
                var total = ComRetryPolicy.Execute(() => Com.GetInt(slides, "Count"), "Slides.Count");
                Emit(new JsonObject
                {
                    ["type"] = "workerStarted",
                    ["total"] = total,
                    ["width"] = width,
                    ["height"] = height
                });

                // Slides are indexed from 1. Names are zero-padded to four digits, so slide 7
                // becomes 0007.png and ordinal sorting keeps slide order up to 9999 slides.
                for (var index = 1; index <= total; index++)
                {
                    var target = Path.Combine(cacheDir, $"{index:D4}.{format}");
                    var slide = Com.Item(slides, index);
                    try
                    {
                        ComRetryPolicy.Execute(
                            () => Com.Call(slide, "Export", target,
                                format.ToUpperInvariant(), width, height)!,
                            $"Slide[{index}].Export");
                    }
                    finally
                    {
                        // The slide is released even when Export throws after all retries.
                        Com.Release(slide);
                    }

                    // Sent after the file is written, so completed equals the number of slides
                    // exported so far.
                    Emit(new JsonObject
                    {
                        ["type"] = "workerProgress",
                        ["completed"] = index,
                        ["total"] = total,
                        ["file"] = Path.GetFileName(target)
                    });
                }

                // Returning here still runs both finally blocks, which release slides and close
                // the presentation.
                Emit(new JsonObject { ["type"] = "workerDone", ["total"] = total });
                return 0;
            }
            finally
            {
                Com.Release(slides);
            }
        }
        catch (Exception exception)
        {
            // ToString includes the stack trace, which the parent logs from debugMessage.
            Emit(new JsonObject
            {
                ["type"] = "workerError",
                ["code"] = "THUMBNAIL_JOB_FAILED",
                ["debugMessage"] = exception.ToString()
            });
            return 1;
        }
        finally
        {
            if (presentation is not null)
            {
                // Only a presentation this worker opened is closed; one found already open is only
                // released.
                if (!alreadyOpen)
                {
                    try
                    {
                        // A failed close is ignored so the release and host disposal still run.
                        ComRetryPolicy.Execute(() => Com.Call(presentation, "Close")!, "Presentation.Close");
                    }
                    catch
                    {
                        // best-effort
                    }
                }
                Com.Release(presentation);
            }

            host.Dispose();
        }
    }

    /// <summary>
    /// Szuka, czy w tej instancji PowerPoint jest już otwarta dokładnie ta
    /// prezentacja. Wtedy NIE wolno jej otwierać ponownie (rozmiary się różnią
    /// i COM wyrzuca "rozmiar prezentacji nie jest tym co powinien") ani
    /// zamykać na końcu — zrobiłby to ktoś, kto ją właśnie podglądał.
    /// </summary>
    private static object? FindOpen(object presentations, string fullPath)
    {
        // If Count cannot be read, FindOpen returns null, and the caller then opens its own
        // read-only copy.
        int count;
        try
        {
            count = ComRetryPolicy.Execute(() => Com.GetInt(presentations, "Count"), "Presentations.Count");
        }
        catch
        {
            return null;
        }

        for (var index = 1; index <= count; index++)
        {
            object? candidate = null;
            try
            {
                candidate = Com.Item(presentations, index);
                var candidatePath = Com.GetString(candidate, "FullName");
                // Paths are compared case-insensitively, so C:\Decks\A.pptx matches
                // c:\decks\a.pptx.
                if (string.Equals(candidatePath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    // The match is returned unreleased; Run owns it and releases it in its
                    // finally.
                    return candidate;
                }
            }
            catch
            {
                // włożony item nie działa - pomijamy
            }

            // Every non-matching candidate is released, including after an exception in the try.
            Com.Release(candidate);
        }

        return null;
    }

    /// <summary>
    /// Writing one object per line and flushing after each lets the parent read progress line by
    /// line while the export runs, rather than only at exit.
    /// </summary>
    internal static void Emit(JsonObject payload)
    {
        var json = payload.ToJsonString();
        Console.Out.Write(json);
        Console.Out.Write('\n');
        Console.Out.Flush();
    }

    /// <summary>
    /// Returns the value after the first case-sensitive match. The loop stops before the last
    /// argument, so a trailing flag with no value yields null; for example, "--file a.pptx --out"
    /// gives null for --out.
    /// </summary>
    internal static string? ReadArg(string[] args, string name)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.Ordinal))
            {
                return args[index + 1];
            }
        }
        return null;
    }
}
