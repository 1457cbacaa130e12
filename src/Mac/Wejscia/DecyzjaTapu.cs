using Welnerex.PPTBridge.Input;

namespace Welnerex.PPTBridge.Mac.Wejscia;

/// <summary>
/// Decyzja tapu zależna od zdarzenia, nie od migawki: puszczenie i powtórzenie HID
/// tłumią tylko to, co zostało połknięte przy naciśnięciu.
/// </summary>
internal sealed class DecyzjaTapu
{
    /// <summary>Budżet dogonienia klawisza do strumienia HID; i nie więcej.</summary>
    private const int BudzetKorelacjiMs = 3;

    private readonly KeySwallowDecider _decider;
    private readonly RawInputRing _korelacja;
    private readonly Func<long> _zegarMs;
    /// <summary>
    /// These are keys swallowed at press; release and repeat follow this set, so a press and its
    /// release are always treated alike.
    /// </summary>
    private readonly HashSet<int> _polkniete = [];

    public DecyzjaTapu(KeySwallowDecider decider, RawInputRing korelacja, Func<long> zegarMs)
    {
        _decider = decider;
        _korelacja = korelacja;
        _zegarMs = zegarMs;
    }

    public bool Polknac(int vk, bool naciskany, bool powtorzenie)
    {
        if (!naciskany)
        {
            // A release is swallowed only if its press was, and removing the key ends its
            // tracking.
            return _polkniete.Remove(vk);
        }
        if (powtorzenie)
        {
            return _polkniete.Contains(vk);
        }
        var wziete = false;
        if (_decider.MightSwallow(vk, false))
        {
            // This waits at most 3 ms for the matching HID record so the tap callback stays short.
            var kod = _korelacja.WaitForMatch(
                vk,
                _zegarMs(),
                BudzetKorelacjiMs,
                40);
            wziete = _decider.Decide(vk, false, kod).Swallow;
        }
        if (wziete)
        {
            _polkniete.Add(vk);
        }
        else
        {
            // A delivered press drops any stale entry so its release is delivered too.
            _polkniete.Remove(vk);
        }
        return wziete;
    }
}
