/*
 * Reads and controls the movie on the current slide of a slide-show view. OpiszStan and Steruj
 * both take View.Slide and find the first shape whose MediaType equals TypFilm by its name. They
 * ask View.Player for that name, then report State, CurrentPosition and a length looked up again
 * by name through DlugoscMs, all shaped by Stan. OpiszStan turns any failure into null, while
 * Steruj raises RPC errors. Every COM object they obtain is released in finally blocks.
 */
namespace Welnerex.PPTBridge.Ppt;

using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Rpc;

/// <summary>
/// Sterowanie filmem na bieżącym slajdzie widoku pokazu: odczyt stanu oraz play/pause/stop/toggle
/// przez View.Player. Media są własnością slajdu, nie pokazu.
/// </summary>
internal static class MediaWSlajdzie
{
    /// <summary>
    /// Player State values read through GetInt; NazwaStanu reports any value other than StanGra or
    /// StanPauza as stopped.
    /// </summary>
    public const int StanGra = 0;
    public const int StanPauza = 1;
    public const int StanZatrzymany = 2;

    private const int TypFilm = 3;

    /// <summary>Nazwa stanu odtwarzacza w odpowiedzi.</summary>
    public static string NazwaStanu(int stan) => stan switch
    {
        StanGra => "playing",
        StanPauza => "paused",
        _ => "stopped"
    };

    /// <summary>Akcje obsługiwane przez <see cref="Steruj"/>.</summary>
    public static bool AkcjaZnana(string akcja)
        => akcja is "play" or "pause" or "stop" or "toggle";

    /// <summary>toggle: gra → pauza, w każdym innym stanie → gra.</summary>
    public static string RozwinToggle(int stanTeraz) => stanTeraz == StanGra ? "pause" : "play";

    /// <summary>
    /// Stan pierwszego filmu na bieżącym slajdzie widoku; null, gdy filmu nie ma
    /// albo odczyt się nie udał.
    /// </summary>
    public static JsonNode? OpiszStan(object view)
    {
        try
        {
            // View.Slide is fetched inside the outer try, so even that failure yields null.
            var slide = ComRetryPolicy.Execute(() => Com.Get(view, "Slide"), "View.Slide");
            try
            {
                var film = ZnajdzFilm(slide);
                if (film is null)
                {
                    return null;
                }

                // The length is read before the player, in a second pass over the shapes that
                // matches by name.
                var dlugosc = DlugoscMs(slide, film);
                object? player = null;
                try
                {
                    // Unlike in Steruj, this call has no retry wrapper.
                    player = Com.GetOrCall(view, "Player", film);
                    if (player is null)
                    {
                        // film bez playera — stan nieosiągalny, długość i tak ma sens
                        return Stan("stopped", 0, dlugosc);
                    }

                    // Example: State 1, position 1500 and length 60000 give
                    // {"state":"paused","positionMs":1500,"durationMs":60000}.
                    return Stan(NazwaStanu(Com.GetInt(player, "State")), Com.GetInt(player, "CurrentPosition"), dlugosc);
                }
                finally
                {
                    Com.Release(player);
                }
            }
            finally
            {
                Com.Release(slide);
            }
        }
        catch (Exception ex)
        {
            // stan mediów jest tylko telemetrycznie użyteczny — pokaz gra dalej
            EventLog.Warn("SLIDE_MEDIA_READ_FAILED", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Polecenie play/pause/stop/toggle dla filmu na bieżącym slajdzie.
    /// Brak filmu → NO_MEDIA_ON_SLIDE; film bez odtwarzacza → MEDIA_NOT_CONTROLLABLE.
    /// </summary>
    public static JsonNode? Steruj(object view, string deckId, string akcja)
    {
        // Unknown actions are rejected before any COM call.
        if (!AkcjaZnana(akcja))
        {
            throw new RpcException(ErrorCodes.InvalidParams.Name, ErrorCodes.InvalidParams.Value,
                "Nieznana akcja mediów: " + akcja + ".",
                parameters: new JsonObject { ["action"] = akcja });
        }

        // The slide is fetched outside the try; if this fails the exception propagates and nothing
        // needs releasing yet.
        var slide = ComRetryPolicy.Execute(() => Com.Get(view, "Slide"), "View.Slide");
        object? player = null;
        try
        {
            var film = ZnajdzFilm(slide);
            if (film is null)
            {
                throw new RpcException(ErrorCodes.NoMediaOnSlide.Name, ErrorCodes.NoMediaOnSlide.Value,
                    "Biezacy slajd decku " + deckId + " nie ma filmu.",
                    parameters: new JsonObject { ["deckId"] = deckId });
            }

            player = ComRetryPolicy.Execute(() => Com.GetOrCall(view, "Player", film), "View.Player");
            if (player is null)
            {
                // bez playera nie ma sterowania
                throw new RpcException(ErrorCodes.MediaNotControllable.Name, ErrorCodes.MediaNotControllable.Value,
                    "PowerPoint nie dal odtwarzacza dla ksztaltu '" + film + "'.",
                    parameters: new JsonObject { ["deckId"] = deckId, ["shapeName"] = film });
            }

            // Toggle reads State once: from StanGra it pauses, from paused, stopped or any other
            // value it plays.
            var wynik = akcja == "toggle"
                ? RozwinToggle(Com.GetInt(player, "State"))
                : akcja;

            switch (wynik)
            {
                case "pause":
                    ComRetryPolicy.Execute(() => Com.Call(player, "Pause"), "Player.Pause");
                    break;
                case "stop":
                    ComRetryPolicy.Execute(() => Com.Call(player, "Stop"), "Player.Stop");
                    break;
                // After the AkcjaZnana filter and toggle resolution, the default branch is reached
                // only by "play".
                default:
                    ComRetryPolicy.Execute(() => Com.Call(player, "Play"), "Player.Play");
                    break;
            }

            // The returned state is read after the command, and the length is found by a fresh
            // scan of the shapes.
            return Stan(NazwaStanu(Com.GetInt(player, "State")), Com.GetInt(player, "CurrentPosition"), DlugoscMs(slide, film));
        }
        finally
        {
            // The player is released before the slide it came from; both releases run even when an
            // RPC error was thrown.
            Com.Release(player);
            Com.Release(slide);
        }
    }

    // Stan filmu; durationMs null, gdy długość nieznana (0).
    private static JsonObject Stan(string stan, int pozycjaMs, int? dlugoscMs)
        => new()
        {
            ["state"] = stan,
            ["positionMs"] = pozycjaMs,
            ["durationMs"] = dlugoscMs is null or 0
                ? null
                : System.Text.Json.Nodes.JsonValue.Create(dlugoscMs.Value)
        };

    /// <summary>Nazwa pierwszego kształtu filmowego na slajdzie; null, gdy go nie ma.</summary>
    private static string? ZnajdzFilm(object slide)
    {
        var shapes = Com.Get(slide, "Shapes");
        try
        {
            var count = Com.GetInt(shapes, "Count");
            // The loop runs from 1 to Count, matching the index range Com.Item is given.
            for (var i = 1; i <= count; i++)
            {
                var shape = Com.Item(shapes, i);
                try
                {
                    int typ;
                    try
                    {
                        // A shape that throws on MediaType is skipped; the continue still passes
                        // through the finally that releases it.
                        typ = Com.GetInt(shape, "MediaType");
                    }
                    catch
                    {
                        continue; // ksztalt bez MediaType
                    }

                    if (typ == TypFilm)
                    {
                        // The first match wins. DlugoscMs later finds the shape again by name, so
                        // with duplicate names it reads the first shape carrying that name.
                        return Com.GetString(shape, "Name");
                    }
                }
                finally
                {
                    Com.Release(shape);
                }
            }

            return null;
        }
        finally
        {
            Com.Release(shapes);
        }
    }

    /// <summary>Długość filmu (MediaFormat.Length) kształtu o danej nazwie.
    /// Brak kształtu, brak MediaFormat lub błąd odczytu → 0.</summary>
    private static int DlugoscMs(object slide, string nazwaKsztaltu)
    {
        var shapes = Com.Get(slide, "Shapes");
        try
        {
            var count = Com.GetInt(shapes, "Count");
            for (var i = 1; i <= count; i++)
            {
                var shape = Com.Item(shapes, i);
                try
                {
                    // Shapes with other names are skipped; the finally still releases each one.
                    if (Com.GetString(shape, "Name") != nazwaKsztaltu)
                    {
                        continue;
                    }

                    // A shape without MediaFormat reports length 0, which Stan turns into
                    // durationMs null.
                    var format = Com.GetOrNull(shape, "MediaFormat");
                    if (format is null)
                    {
                        return 0;
                    }

                    try
                    {
                        return Com.GetInt(format, "Length");
                    }
                    catch
                    {
                        return 0;
                    }
                    finally
                    {
                        Com.Release(format);
                    }
                }
                catch
                {
                    // Any failure while inspecting a shape, even reading its Name, ends the search
                    // with 0 instead of checking later shapes.
                    return 0;
                }
                finally
                {
                    Com.Release(shape);
                }
            }

            // No shape carries the given name, so the length is 0.
            return 0;
        }
        finally
        {
            Com.Release(shapes);
        }
    }
}
