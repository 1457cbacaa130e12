/*
 * Two positional records carry input data: metadata for one listened device, and a single key
 * event with its resolved action.
 */
using Welnerex.PPTBridge.Input;

namespace Welnerex.PPTBridge.Mac.Wejscia;

/// <summary>
/// Metadane jednego słuchanego urządzenia.
/// </summary>
internal sealed record UrzadzenieWejscia(
    DeviceIdentity Tozsamosc, string Nazwa, string Producent, bool Polaczone, long WidzianeMs);

/// <summary>
/// NaKlawisz sets IsRepeat for the same key and device within 80 ms, and sets Swallowed only when
/// an action resolved and the tap works.
/// </summary>
internal sealed record ZdarzenieWejscia(
    string DeviceId, int VirtualKey, string ButtonLabel, bool IsRepeat,
    string? ResolvedAction, bool Swallowed, long MonotonicMs);
