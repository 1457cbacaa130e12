/*
 * Immutable description of one captured key press or release: source device, key codes, label,
 * repeat flag, optional resolved action, swallow flag and a monotonic timestamp.
 */
namespace Welnerex.PPTBridge.Input;

/// <summary>Przechwycone wciśnięcie lub puszczenie klawisza.</summary>
public sealed record InputEvent
{
    /// <summary>Identyfikator urządzenia wejściowego.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Kod wirtualnego klawisza.</summary>
    public required int VirtualKey { get; init; }

    public required int ScanCode { get; init; }

    public required string ButtonLabel { get; init; }

    public required bool IsKeyUp { get; init; }

    public required bool IsRepeat { get; init; }

    /// <summary>
    /// Optional; stays null unless set at creation.
    /// </summary>
    public string? ResolvedAction { get; init; }

    public bool Swallowed { get; init; }

    public required long MonotonicMs { get; init; }
}
