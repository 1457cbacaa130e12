using Welnerex.PPTBridge.Diagnostics;

namespace Welnerex.PPTBridge.Mac.Wejscia;

/// <summary>
/// Tap klawiatury założony tylko wtedy, gdy jest do czego tłumić i jest zgoda Dostępność.
/// Bez potrzeby albo bez zgody tapu nie ma, zero narzutu.
/// </summary>
internal sealed class TapKlawiatury : IDisposable
{
    private readonly Func<int, bool, bool, bool> _polknac;
    private readonly Func<bool> _zaufany;
    private readonly object _zamek = new();
    private NatywneWejscia.OdbiorTapu? _odbior;
    private nint _tap;
    private nint _petla;
    private Thread? _watek;
    private Timer? _straz;
    private const int StrazMs = 500;
    private const uint SesjaUzytkownika = 1u;
    private const uint NaPoczatku = 0u;
    private const uint Aktywny = 0u;
    private const uint TypNacisniety = 10u;
    private const uint TypPuszczony = 11u;
    /// <summary>
    /// The system sends these types to the callback when it disables the tap; Odbior re-enables it.
    /// </summary>
    private const uint WylaczonyCzas = 0xFFFFFFFEu;
    private const uint WylaczonyUzytkownik = 0xFFFFFFFFu;
    private const uint PolePowtorzenie = 8u;
    private const uint PoleKod = 9u;
    private const uint PoleProces = 41u;
    private bool _potrzebny;
    private long _wywolania;
    private long _wylaczenia;
    private bool _zgloszonoBrak;

    public TapKlawiatury(Func<int, bool, bool, bool> polknac, Func<bool> zaufany)
    {
        _polknac = polknac;
        _zaufany = zaufany;
    }

    /// <summary>
    /// Maszyna stanu strażnika jako czysta funkcja: 1 zakłada tap, -1 go zdejmuje, 0 nic nie zmienia.
    /// Tap powstaje wyłącznie wtedy, gdy jest potrzebny i istnieje zgoda Dostępność.
    /// </summary>
    internal static int Krok(bool maTap, bool potrzebny, bool maZgode) =>
        (maTap, potrzebny && maZgode) switch
        {
            (false, true) => 1,
            (true, false) => -1,
            _ => 0
        };

    /// <summary>
    /// This is read without the lock; the tap thread writes _tap.
    /// </summary>
    public bool Zalozony => Volatile.Read(ref _tap) != nint.Zero;
    public long Wywolania => Interlocked.Read(ref _wywolania);
    public long Wylaczenia => Interlocked.Read(ref _wylaczenia);

    public void Ustaw(bool potrzebny)
    {
        lock (_zamek)
        {
            _potrzebny = potrzebny;
            Synchronizuj();
            if (potrzebny)
            {
                // macOS może ściąć tap bez zgłoszenia: strażnik przywraca go,
                // gdy zgoda jest, a zdejmuje, gdy zgody nie ma
                _straz ??= new Timer(_ => Pilnuj(), null, StrazMs, StrazMs);
            }
            else
            {
                _straz?.Dispose();
                _straz = null;
            }
        }
    }

    /// <summary>
    /// Strażnik z zewnątrz pilnuje zgody: odebranie jej w ustawieniach macOS ma cofnąć tap
    /// bez restartu aplikacji.
    /// </summary>
    private void Pilnuj()
    {
        try
        {
            lock (_zamek)
            {
                if (_potrzebny)
                {
                    Synchronizuj();
                }
            }
        }
        catch (Exception ex)
        {
            EventLog.Error("INPUT_TAP_STRAZ", ex.GetType().Name);
        }
    }

    private void Synchronizuj()
    {
        var maTap = _tap != nint.Zero;
        // zgoda Dostępność jest sprawdzana tylko wtedy, gdy tap jest potrzebny
        var maZgode = !_potrzebny || _zaufany();
        var krok = Krok(maTap, _potrzebny, maZgode);
        if (krok == -1)
        {
            Zdejmij();
            if (_potrzebny) // zdjęcie CZYMKOLWIEK oprócz własnego Dispose to utrata zgody
            {
                EventLog.Warn("INPUT_TAP_ODEBRANY", "cofnięto zgodę Dostępność: połykanie wyłączone");
                _zgloszonoBrak = true;
            }
        }
        else if (krok == 1)
        {
            Zaloz();
        }
        // The warning is reported once; only a successful Zaloz clears the flag.
        if (_potrzebny && !maZgode && !_zgloszonoBrak)
        {
            // brak zgody to STAŁY stan, nie zdarzenie: nie wolno ogłaszać go przy każdym przebiegu strażnika
            _zgloszonoBrak = true;
            EventLog.Warn("INPUT_TAP_BRAK", "brak zgody Dostępność: pilot działa, klawisz trafia też do aktywnego okna");
        }
    }

    private void Zaloz()
    {
        // The caller waits at most 2 s for the tap thread to report success or failure.
        using var gotowe = new ManualResetEventSlim(false);
        // The delegate is held in a field so the GC cannot collect it while native code holds the
        // callback.
        _odbior ??= Odbior;
        _watek = new Thread(() =>
        {
            var tap = NatywneWejscia.CGEventTapCreate(
                SesjaUzytkownika, NaPoczatku, Aktywny,
                (1UL << (int)TypNacisniety) | (1UL << (int)TypPuszczony),
                _odbior!, nint.Zero);
            if (tap == nint.Zero)
            {
                gotowe.Set();
                return;
            }
            var zrodlo = NatywneWejscia.CFMachPortCreateRunLoopSource(nint.Zero, tap, 0);
            var petla = NatywneWejscia.CFRunLoopGetCurrent();
            NatywneWejscia.CFRunLoopAddSource(petla, zrodlo, NatywneWejscia.Stala("kCFRunLoopCommonModes"));
            NatywneWejscia.CGEventTapEnable(tap, true);
            _tap = tap;
            _petla = petla;
            gotowe.Set();
            // The loop runs until Zdejmij stops it; cleanup then happens on this same thread.
            NatywneWejscia.CFRunLoopRun();
            NatywneWejscia.CFMachPortInvalidate(tap);
            NatywneWejscia.CFRelease(zrodlo);
            NatywneWejscia.CFRelease(tap);
        })
        {
            IsBackground = true,
            Name = "welnerex-tap",
            Priority = ThreadPriority.AboveNormal
        };
        _watek.Start();
        gotowe.Wait(TimeSpan.FromSeconds(2));
        if (_tap != nint.Zero)
        {
            _zgloszonoBrak = false; // wstał: kolejna utrata zgody znów się ogłosi
            EventLog.Info("INPUT_TAP", "połykanie włączone");
        }
        else if (!_zgloszonoBrak)
        {
            _zgloszonoBrak = true;
            EventLog.Warn("INPUT_TAP_BRAK", "tap nie wstał mimo zgody: pilot działa, klawisz trafia też do aktywnego okna");
        }
    }

    private void Zdejmij()
    {
        // The tap is disabled first so nothing more is swallowed while the run loop shuts down.
        NatywneWejscia.CGEventTapEnable(_tap, false);
        NatywneWejscia.CFRunLoopStop(_petla);
        _watek?.Join(TimeSpan.FromSeconds(2));
        _tap = nint.Zero;
        _petla = nint.Zero;
        _watek = null;
    }

    private nint Odbior(nint proxy, uint typ, nint zdarzenie, nint kontekst)
    {
        if (typ is WylaczonyCzas or WylaczonyUzytkownik)
        {
            Interlocked.Increment(ref _wylaczenia);
            var t = _tap;
            if (t != nint.Zero)
            {
                NatywneWejscia.CGEventTapEnable(t, true); // sam przywraca to, co macOS uciął
            }
            // The disable notice itself is always passed through unchanged.
            return zdarzenie;
        }
        Interlocked.Increment(ref _wywolania);
        if (typ is not (TypNacisniety or TypPuszczony))
        {
            return zdarzenie;
        }
        try
        {
            // zdarzenia wysłane przez procesy (niezerowy PID źródła) przechodzą bez zmian
            if (NatywneWejscia.CGEventGetIntegerValueField(zdarzenie, PoleProces) != 0)
            {
                return zdarzenie;
            }
            var vk = KlawiszeHid.KodNaVk((int)NatywneWejscia.CGEventGetIntegerValueField(
                zdarzenie, PoleKod));
            if (vk == 0)
            {
                return zdarzenie; // klawisz spoza mapy przechodzi
            }
            var powtorzenie = NatywneWejscia.CGEventGetIntegerValueField(zdarzenie, PolePowtorzenie) != 0;
            // Returning zero drops the event; otherwise it reaches the active window unchanged.
            return _polknac(vk, typ == TypNacisniety, powtorzenie) ? nint.Zero : zdarzenie;
        }
        catch
        {
            // błąd nigdy nie połyka klawisza
            return zdarzenie;
        }
    }

    /// <summary>
    /// This goes through Ustaw(false), so the tap and watchdog are removed under the lock and no
    /// loss warning is logged.
    /// </summary>
    public void Dispose() => Ustaw(false);
}
