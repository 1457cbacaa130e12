using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Mac.Jxa;
using Welnerex.PPTBridge.Rpc;
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>
/// getEmbeddedMediaState + controlEmbeddedMedia — przez AppleScript.
///
/// 0,24 s nie dotyczy Maca: JXA to ~1-3 ms, RunningBox tu nie wchodzi
/// (skrypt jest synchroniczny, nie ma czasów podglądu do głosowania).
///
/// controlEmbeddedMedia na osadzonym filmie w pokazie bywa ograniczone.
/// Gdy nie działa: MEDIA_NOT_CONTROLLABLE z
/// powodem, nigdy ciche udawanie sukcesu.
/// </summary>
internal sealed class FilmMac
{
    private readonly JxaWorker _jxa;
    private readonly ZdrowieMac _zdrowie;

    public FilmMac(JxaWorker jxa, ZdrowieMac zdrowie)
    {
        _jxa = jxa;
        _zdrowie = zdrowie;
    }

    /// <summary>getEmbeddedMediaState. null, gdy slajd bez filmu.</summary>
    public JsonObject? Stan(DeckMac deck, int slajd)
    {
        string? kształt = deck.Slajd(slajd)?.Film;
        if (kształt is null)
        {
            return null;
        }

        WynikJxa wynik = _jxa.Wykonaj(
            SkryptyPpt.Film(deck.Nazwa, kształt, null),
            TimeSpan.FromSeconds(10));
        // Unlike Steruj, a failed read here does not throw and is reported as stopped at position
        // 0; its timing is also not recorded.
        return wynik.Ok ? Parsuj(wynik.Wynik!) : Json("stopped", 0);
    }

    public JsonObject Steruj(DeckMac deck, int slajd, string akcja)
    {
        if (akcja is not ("play" or "pause" or "stop" or "toggle"))
        {
            throw new RpcException(ErrorCodes.InvalidParams.Name, ErrorCodes.InvalidParams.Value,
                $"Nieznana akcja mediów: {akcja}.");
        }

        string? kształt = deck.Slajd(slajd)?.Film;
        if (kształt is null)
        {
            throw new RpcException(ErrorCodes.NoMediaOnSlide.Name, ErrorCodes.NoMediaOnSlide.Value,
                $"Bieżący slajd decku {deck.DeckId} nie ma filmu.", false,
                new JsonObject { ["deckId"] = deck.DeckId, ["slide"] = slajd });
        }

        // Runs only after the action and slide checks, so parameter and no-media errors are
        // reported first.
        _zdrowie.Wymagaj();

        // toggle: odczyt, potem przeciwne. Dwoma AppleScriptami.
        if (akcja == "toggle")
        {
            // Anything but "playing" (paused, stopped or unparsed) turns into play. The state can
            // change between this read and the second script.
            string? stan = Wykonaj(deck, kształt, null)["state"]?.GetValue<string>();
            akcja = stan == "playing" ? "pause" : "play";
        }

        JsonObject wynikAs = Wykonaj(deck, kształt, akcja);
        EventLog.Info("MEDIA_CONTROL", $"{deck.DeckId} slajd {slajd} {akcja} → {wynikAs["state"]}");
        return wynikAs;
    }

    private JsonObject Wykonaj(DeckMac deck, string kształt, string? polecenie)
    {
        WynikJxa wynik = _jxa.Wykonaj(
            SkryptyPpt.Film(deck.Nazwa, kształt, polecenie),
            TimeSpan.FromSeconds(10));

        // Recorded before checking success, so failed calls update it too.
        _zdrowie.OstatniCzasMs = wynik.Ms;

        if (wynik.Ok)
        {
            return Parsuj(wynik.Wynik!);
        }

        // Only these two error numbers get their own mapping; every other failure becomes
        // MEDIA_NOT_CONTROLLABLE carrying the raw message and number.
        if (wynik.Numer == 10024)
        {
            throw new RpcException(ErrorCodes.ShowNotRunning.Name, ErrorCodes.ShowNotRunning.Value,
                "controlEmbeddedMedia: pokaz nie działa.");
        }

        if (wynik.Numer == -1712)
        {
            throw _zdrowie.Przetlumacz(wynik, "controlEmbeddedMedia");
        }

        // Film jest na slajdzie, jest w pokazie (wymagane wyżej) — a PowerPoint nie chce z nim
        // negocjować. Komunikat wymienia powód taki, jaki jest: nie wymyślony.
        throw new RpcException(ErrorCodes.MediaNotControllable.Name, ErrorCodes.MediaNotControllable.Value,
            $"PowerPoint nie dał odtwarzacza dla kształtu '{kształt}': {wynik.Blad} ({wynik.Numer})",
            true, new JsonObject { ["appleScriptError"] = wynik.Numer });
    }

    /// <summary>"playing|1840" → state + positionMs.</summary>
    internal static JsonObject Parsuj(string wynik)
    {
        // Substring match with "playing" tested before "paused": "playing|1840" gives playing at
        // 1840, "paused" alone gives position 0, and unknown text gives stopped.
        string[] części = wynik.Split('|');
        string stan = części.ElementAtOrDefault(0) ?? "";
        int pozycja = int.TryParse(części.ElementAtOrDefault(1), out int p) ? p : 0;

        return Json(
            stan.Contains("playing", StringComparison.Ordinal) ? "playing" :
            stan.Contains("paused", StringComparison.Ordinal) ? "paused" :
            "stopped",
            pozycja);
    }

    private static JsonObject Json(string stan, int pozycjaMs) => new()
    {
        ["state"] = stan,
        ["positionMs"] = pozycjaMs,

        // PowerPoint nie zdradza czasu trwania.
        ["durationMs"] = null,
    };
}
