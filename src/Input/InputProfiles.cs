using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Welnerex.PPTBridge.Input;

/// <summary>
/// Jeden klawisz przypisany do akcji w profilu danego urządzenia.
/// </summary>
/// <remarks>
/// <paramref name="Action"/> to identyfikator semantyczny (np. <c>next-slide</c>, <c>blank-black</c>, <c>none</c>).
/// Wartość <c>none</c> oznacza jawne wyłączenie klawisza — tak samo jak brak wpisu.
/// </remarks>
public sealed record KeyBinding(int VirtualKey, string Action);

/// <summary>
/// Profil powiązań klawiszy dla jednego urządzenia, kluczowany <see cref="DeviceIdentity.DeviceId"/>.
/// </summary>
public sealed record DeviceProfile(string DeviceId, bool Enabled, IReadOnlyList<KeyBinding> Bindings);

/// <summary>
/// Magazyn profili klawiszy.
/// </summary>
public sealed class InputProfiles
{
    /// <summary>
    /// Resolve and the candidate set both treat this action the same as a blank or missing entry.
    /// </summary>
    public const string NoAction = "none";

    /// <summary>Pseudourządzenie dla klawiszy wstrzykniętych programowo — nie identyfikator HID.</summary>
    public const string PseudoDeviceId = "dev_injected";

    private readonly ConcurrentDictionary<string, DeviceProfile> _profiles = new();
    /// <summary>
    /// Each recompute publishes a new set and never mutates a published one. Readers on the hook
    /// thread therefore see either the old set or the new one in full, and volatile makes the new
    /// reference visible to them.
    /// </summary>
    private volatile IReadOnlySet<int> _kandydaci = new System.Collections.Generic.HashSet<int>();

    public void Set(DeviceProfile profile)
    {
        _profiles[profile.DeviceId] = profile;
        // Every mutation recomputes the set. Otherwise SwallowCandidates would lag behind the
        // profiles, and MightSwallow would reject keys that are now bound.
        PrzeliczKandydatow();
    }

    public void Remove(string deviceId)
    {
        _profiles.TryRemove(deviceId, out _);
        PrzeliczKandydatow();
    }

    public void Clear()
    {
        _profiles.Clear();
        PrzeliczKandydatow();
    }

    /// <summary>
    /// This is a copied snapshot, so callers can iterate it while profiles change.
    /// </summary>
    public IReadOnlyCollection<DeviceProfile> All => _profiles.Values.ToArray();

    public bool HasProfile(string deviceId)
        => _profiles.TryGetValue(deviceId, out var profil) && profil.Enabled;

    /// <summary>
    /// Zwraca identyfikator akcji dla klawisza na danym urządzeniu. <c>null</c> oznacza brak świadomego przypisania
    /// — klawisz pozostaje wtedy natywny.
    /// </summary>
    public string? Resolve(string deviceId, int virtualKey)
    {
        if (!_profiles.TryGetValue(deviceId, out var profil) || !profil.Enabled)
        {
            return null;
        }

        // If a key has duplicate entries, the first one wins.
        var wpis = profil.Bindings.FirstOrDefault(b => b.VirtualKey == virtualKey);
        return wpis is null || string.IsNullOrWhiteSpace(wpis.Action) || wpis.Action == NoAction
            ? null
            : wpis.Action;
    }

    /// <summary>
    /// Czy nienatywne zdarzenie klawisza wolno połknąć.
    /// </summary>
    /// <remarks>
    /// Modyfikatory nigdy nie są połykane niezależnie od profilu — inaczej
    /// zepsulibyśmy każdy skrót systemowy obejmujący klawisze pilota.
    /// </remarks>
    public bool ShouldSwallow(string deviceId, int virtualKey)
    {
        // The modifier check runs before Resolve, so a profile that binds a modifier still never
        // swallows it.
        if (VirtualKeys.IsModifier(virtualKey))
        {
            return false;
        }

        return Resolve(deviceId, virtualKey) is not null;
    }

    /// <summary>
    /// Klawisze potencjalnych kandydatów do połknięcia ze wszystkich włączonych profili (także pseudourządzenia).
    /// Tani podzbiór hotpathu: klawisz spoza tego zbioru nie jest połykany, więc nie wymaga korelacji RAWINPUT.
    /// </summary>
    public IReadOnlySet<int> SwallowCandidates() => _kandydaci;

    // Serialised, so the recompute that scans last also publishes last.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void PrzeliczKandydatow()
    {
        var zbior = new System.Collections.Generic.HashSet<int>();
        foreach (var profil in _profiles.Values)
        {
            if (!profil.Enabled)
            {
                continue;
            }

            foreach (var wpis in profil.Bindings)
            {
                // This filter must agree with Resolve and ShouldSwallow. A swallowable key left
                // out would be dropped early by MightSwallow.
                if (wpis.Action != NoAction && !string.IsNullOrWhiteSpace(wpis.Action) && !VirtualKeys.IsModifier(wpis.VirtualKey))
                {
                    zbior.Add(wpis.VirtualKey);
                }
            }
        }

        _kandydaci = zbior;
    }
}
