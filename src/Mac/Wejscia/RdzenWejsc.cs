using System.Globalization;

namespace Welnerex.PPTBridge.Mac.Wejscia;

/// <summary>
/// Klawisz na drodze: profil urządzenia decyduje, co znaczy, i uzupełnia dziennik korelacji. Pełny
/// kod zdarzenia musi pasować do wartości profilu: brak skojarzenia to brak akcji, bez udawania.
/// </summary>
internal sealed class RdzenWejsc
{
    /// <summary>
    /// Two presses of the same key from the same device less than 80 ms apart count as a hardware
    /// repeat. For example, presses at 1000 and 1079 ms repeat, but 1000 and 1080 do not.
    /// </summary>
    private const int AutorepeatMs = 80;

    private readonly Action<ZdarzenieWejscia> _wyslij;
    private int _ostatniKlawisz = -1;
    private string _ostatnieUrzadzenie = string.Empty;
    private long _ostatnieNacisniecieMs = -1;
    private long _zdarzenia;
    private long _trafione;

    public volatile bool Nauka;

    public RdzenWejsc(Action<ZdarzenieWejscia> wyslij)
    {
        _wyslij = wyslij;
        Profile = new Welnerex.PPTBridge.Input.InputProfiles();
        Korelacja = new Welnerex.PPTBridge.Input.RawInputRing();
    }

    public Welnerex.PPTBridge.Input.InputProfiles Profile { get; }
    public Welnerex.PPTBridge.Input.RawInputRing Korelacja { get; }

    public long Zdarzenia => Interlocked.Read(ref _zdarzenia);
    public long Trafione => Interlocked.Read(ref _trafione);

    /// <summary>
    /// Naciśnięcie albo puszczenie klawisza. Puszczenie czyści stan autopowtórzenia.
    /// Prawdziwy autopowtórzony HID (ten sam klawisz, to samo urządzenie, blisko) =
    /// <see cref="ZdarzenieWejscia.IsRepeat"/>.
    /// </summary>
    public void NaKlawisz(string deviceId, int vk, bool puszczony, long terazMs, bool tapDziala)
    {
        // This counts every event, mapped or not, presses and releases alike, while Trafione
        // counts only resolved ones.
        Interlocked.Increment(ref _zdarzenia);
        if (!puszczony)
        {
            // Only presses go into the correlation ring.
            Korelacja.Record(new Welnerex.PPTBridge.Input.RawInputRecord(vk, deviceId, terazMs));
        }
        var akcja = Profile.Resolve(deviceId, vk);
        if (akcja is not null)
        {
            Interlocked.Increment(ref _trafione);
        }
        // nauka widzi też to, co profil nie zna: sam produkt wymaga wpisać kod,
        // a bez jakiegokolwiek zdarzenia wpisywałby w ciemno
        if (akcja is null && !Nauka)
        {
            return;
        }
        // A release of an unmapped key outside learning already returned above, so it leaves the
        // repeat state untouched.
        if (puszczony)
        {
            _ostatniKlawisz = -1;
            _ostatnieUrzadzenie = string.Empty;
            _ostatnieNacisniecieMs = -1;
            return;
        }
        // The non-negative check makes the first press after a release or start never count as a
        // repeat.
        var prawdziwePowtorzenie = _ostatniKlawisz == vk
            && _ostatnieUrzadzenie == deviceId
            && _ostatnieNacisniecieMs >= 0
            && terazMs - _ostatnieNacisniecieMs < AutorepeatMs;
        _ostatniKlawisz = vk;
        _ostatnieUrzadzenie = deviceId;
        _ostatnieNacisniecieMs = terazMs;
        // tłumione jest tylko to, co ma akcję urządzenia, i tylko gdy tap działa
        _wyslij(new ZdarzenieWejscia(
            deviceId, vk, Welnerex.PPTBridge.Input.VirtualKeys.Label(vk), prawdziwePowtorzenie,
            akcja, Swallowed: akcja is not null && tapDziala, terazMs));
    }

    /// <summary>
    /// InvariantCulture keeps the hex independent of the current culture. For example, 0x46D,
    /// 0xC52B, 0x14100000 gives "IOHID#VID_046D&amp;PID_C52B#LOC_14100000", and X8 pads to at least
    /// eight digits.
    /// </summary>
    public static string Sciezka(int vid, int pid, long lokalizacja) =>
        string.Create(CultureInfo.InvariantCulture,
            $"IOHID#VID_{vid:X4}&PID_{pid:X4}#LOC_{lokalizacja:X8}");
}
