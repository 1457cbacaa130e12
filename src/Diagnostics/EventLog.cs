using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge.Diagnostics;

/// Dziennik diagnostyczny sterownika. Kazdy wpis trafia na stderr i, jesli ustawiono <see cref="Sink"/>, jako obiekt JSON do odbiorcy.
public static class EventLog {
    /// Odbiorca wpisow dziennika; jego wyjatki sa pomijane.
    public static Action<JsonObject>? Sink { get; set; }
    /// <summary>
    /// MonotonicMs counts from when this stopwatch started at type initialization.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object Gate = new();

    /// Milisekundy od startu procesu.
    public static double MonotonicMs => Clock.Elapsed.TotalMilliseconds;

    /// Czas zegara sciennego (UTC) w formacie ISO 8601.
    public static string WallClockIso => DateTime.UtcNow.ToString("o");

    // Debug/Info/Warn/Error: jedno miejsce formatowania.
    public static void Debug(string code, string message) => Write("debug", code, message);
    public static void Info(string code, string message) => Write("info", code, message);
    public static void Warn(string code, string message) => Write("warn", code, message);
    public static void Error(string code, string message) => Write("error", code, message);

    private static void Write(string level, string code, string message) {
        // "params" is always an empty object here.
        var entry = new JsonObject {
            ["level"] = level,
            ["code"] = code,
            ["params"] = new JsonObject(),
            ["debugMessage"] = message,
            ["monotonicMs"] = Math.Round(MonotonicMs, 3),
            // Czas zegara sciennego (UTC): licznik monotoniczny liczy od startu procesu, wiec sam nie da sie zestawic z logami innych procesow.
            ["wallClockIso"] = WallClockIso,
        };
        // Only the stderr line is written under the lock. The sink runs outside it, so a slow sink
        // does not block other writers.
        lock (Gate) {
            // MonotonicMs is read again here, so the stderr timestamp (1 decimal) can differ
            // slightly from the entry's value (3 decimals).
            Console.Error.WriteLine($"[{MonotonicMs,10:F1}] {level,-5} {code} {message}");
        }
        // Blad odbiorcy nie moze przerwac logowania.
        try { Sink?.Invoke(entry); } catch { }
    }
}
