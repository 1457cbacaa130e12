/*
 * Runs a background STA thread that owns a Raw Input window and its message loop. Every WM_INPUT
 * key goes through OnRawKey: its handle is mapped to a device ID, keydowns are recorded in the
 * ring, the key is resolved against the profiles, and an InputEvent with repeat detection goes to
 * the callback. On its own thread, KeyboardHookThread calls DecideSwallow. Injected keys are
 * decided directly and emitted as pseudo-device events. Physical keydowns briefly wait on the ring
 * to learn which device produced them. SyncHook runs after every profile or capture change and
 * keeps the hook installed only while capture is on and some profile has swallow candidates.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Input;

/// Wątek wejść. Tworzy okno Raw Input i
/// pętlę wiadomości, oraz — w trybie przechwytu (wymaga wykrytego profilu) —
/// wątek low-level hooka klawiatury (KeyboardHookThread.cs).
///
/// ID urządzenia to ten sam Raw Input device name używany przez Windows —
/// DevicePath_handle z RAWINPUTHEADER. Informacja naładunku (GetRawInputDeviceInfo)
/// wzbogaca tylko nazwę wyświetlaną; pominięcia nie przerywają przyjmowania.
public sealed class InputThread : IDisposable
{
    private Thread? _thread;
    private RawInputWindow? _window;
    private KeyboardHookThread? _hookThread;
    private readonly InputProfiles _profiles = new();
    /// <summary>
    /// Shared between the window thread, which writes keydown records, and the hook thread, which
    /// waits for a matching record.
    /// </summary>
    private readonly RawInputRing _ring = new();
    /// <summary>
    /// Built over the same _profiles instance, so profile changes are visible to swallow decisions
    /// without re-creation.
    /// </summary>
    private readonly KeySwallowDecider _decider;
    private readonly Action<InputEvent> _onEvent;
    private readonly Action _onDevicesChanged;
    /// <summary>
    /// Written by the input thread and read by IsRunning from other threads.
    /// </summary>
    private volatile bool _running;

    /// Budżet czasu na skojarzenie keydownu z hooka z zapisem Raw Input
    /// tego samego klawisza.
    private const int BudzetKorelacjiMs = 3;
    private volatile bool _captureEnabled;
    private volatile bool _learning;

    /// <summary>
    /// Last keydown state used for repeat detection. -1 and the empty string mean no previous
    /// press. Both OnRawKey and EmitInjected update it.
    /// </summary>
    private long _ostatniKlawisz = -1;
    private string _ostatnieUrzadzenie = string.Empty;
    private long _ostatnieNacisniecieMs = -1;
    private readonly ConcurrentDictionary<string, InputDeviceInfo> _devices = new();
    /// <summary>
    /// Caches Raw Input handle to device ID so the path lookup runs once per handle. It is cleared
    /// on every refresh.
    /// </summary>
    private readonly ConcurrentDictionary<nint, string> _handleCache = new();
    /// <summary>
    /// Monotonic clock that supplies every millisecond timestamp in this class and in ring records.
    /// </summary>
    private readonly Stopwatch _zegar = Stopwatch.StartNew();

    /// Autopowtórzenie: w obrębie okna standardowego autorepeatu Windows
    /// (~500–620 ms opóźnienia, ~30 Hz powtórzeń) odstęp jest ciasny — kolejne
    /// naciśnięcie tego samego klawisza z tego samego urządzenia poniżej tego
    /// progu liczy się jako powtórzenie.
    private const int AutorepeatMs = 80;
    /// <summary>
    /// Diagnostic counters, incremented with Interlocked from the hook and window threads.
    /// </summary>
    private long _hookCallbacks;
    private long _rawInputEvents;
    private long _matchedEvents;

    public InputThread(Action<InputEvent> onEvent, Action onDevicesChanged)
    {
        _onEvent = onEvent;
        _onDevicesChanged = onDevicesChanged;
        _decider = new KeySwallowDecider(_profiles);
    }

    /// <summary>
    /// Returns a snapshot array, so callers can enumerate it while the dictionary changes.
    /// </summary>
    public IReadOnlyCollection<InputDeviceInfo> Devices => _devices.Values.ToArray();
    public long FailOpenCount => _decider.FailOpenCount;
    public long HookCallbackCount => Interlocked.Read(ref _hookCallbacks);
    public bool HookInstalled => _hookThread?.Installed ?? false;

    public bool IsRunning => _running;
    public long RawInputEventCount => Interlocked.Read(ref _rawInputEvents);
    public long MatchedEventCount => Interlocked.Read(ref _matchedEvents);

    /// <summary>
    /// Repeated calls do nothing once a thread exists. The wait gives up after 5 s even if Loop has
    /// not signalled.
    /// </summary>
    public void Start()
    {
        if (_thread is not null) return;
        var gotowe = new ManualResetEventSlim(false);
        _thread = new Thread(() => Loop(gotowe)) { IsBackground = true, Name = "welnerex-input", Priority = ThreadPriority.AboveNormal };
        // The apartment state can only be set before the thread starts.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        gotowe.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Setup runs before the message loop. On failure the error is logged and the thread ends with
    /// _running still false. The finally block signals readiness in both outcomes, so Start is not
    /// held for the full timeout. Devices are refreshed before the hook thread starts, so
    /// identities are known before any swallow decision is made.
    /// </summary>
    private void Loop(ManualResetEventSlim gotowe)
    {
        try
        {
            _window = new RawInputWindow(OnRawKey);
            _window.Register();
            RefreshDevices();
            _hookThread = new KeyboardHookThread(DecideSwallow, OnHookCallback);
            _hookThread.Start();
            _running = true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[input] nie wystartował wątek wejść: " + ex.Message);
            gotowe.Set();
            return;
        }
        finally
        {
            gotowe.Set();
        }

        // GetMessageW returns 0 for WM_QUIT and -1 on error, and both end the loop.
        while (Win32.GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            Win32.TranslateMessage(ref msg);
            Win32.DispatchMessageW(ref msg);
        }

        _running = false;
    }

    public void Dispose()
    {
        _running = false;
        // The hook thread is stopped before the window goes away.
        _hookThread?.Dispose();
        _hookThread = null;
        if (_window is not null)
        {
            Win32.PostMessageW(_window.Hwnd, Win32.WM_DESTROY, IntPtr.Zero, IntPtr.Zero);
            _window.Dispose();
            _window = null;
        }
        _thread = null;
    }

    /// <summary>
    /// Each profile change re-evaluates whether the hook should be installed.
    /// </summary>
    public void SetProfile(DeviceProfile profile)
    {
        _profiles.Set(profile);
        SyncHook();
    }

    public void RemoveProfile(string deviceId)
    {
        _profiles.Remove(deviceId);
        SyncHook();
    }

    /// Przechwyt — zakładanie hooka — dopuszczalny wyłącznie w trybie Aktywny przy
    /// przynajmniej jednym wykrytym profilu.
    public void SetCapture(bool enabled)
    {
        _captureEnabled = enabled;
        SyncHook();
    }

    public void SetLearning(bool on) => _learning = on;

    public IReadOnlyCollection<DeviceProfile> Profiles => _profiles.All;

    /// Hook potrzebny tylko przy przechwycie — i niewart trwałego nakładu CPU.
    private void SyncHook() => _hookThread?.SetWanted(_captureEnabled && _profiles.SwallowCandidates().Count > 0);

    private void OnHookCallback() => Interlocked.Increment(ref _hookCallbacks);

    /// Decyzja połknięcia (wątek hooka). Naciśnięcie profilowanego klawisza idzie od
    /// razu (~1 ms); rozstrzygnięcie zdarzenia Raw Input trwa do
    /// BudzetKorelacjiMs — okno to wyłącznie pytanie o pochodzenie fizyczne.
    private bool DecideSwallow(int virtualKey, bool injected)
    {
        if (!_decider.MightSwallow(virtualKey, injected)) return false;

        if (injected)
        {
            var rozstrzygniecie = _decider.Decide(virtualKey, injected: true, null);
            if (rozstrzygniecie.Swallow)
                EmitInjected(virtualKey, rozstrzygniecie.Action!);
            return rozstrzygniecie.Swallow;
        }

        var urzadzenie = _ring.WaitForMatch(virtualKey, _zegar.ElapsedMilliseconds,
            BudzetKorelacjiMs, tolerancjaWsteczMs: 40);
        return _decider.Decide(virtualKey, injected: false, urzadzenie).Swallow;
    }

    /// Wstrzyknięty keystroke profilowanego klawisza (tryb przechwytu): Raw Input
    /// go nie dostaje, więc syntetyzujemy zdarzenie z urządzenia "wstrzyknięty".
    private void EmitInjected(int virtualKey, string akcja)
    {
        // A missing action emits nothing.
        if (akcja is null) return;
        var now = _zegar.ElapsedMilliseconds;
        // Same key from the pseudo device 50 ms after the last press: 50 < 80, so it is a repeat.
        // After 100 ms it is a new press.
        bool repeat = _ostatniKlawisz == virtualKey && _ostatnieUrzadzenie == InputProfiles.PseudoDeviceId
                      && _ostatnieNacisniecieMs >= 0 && now - _ostatnieNacisniecieMs < AutorepeatMs;
        _ostatniKlawisz = virtualKey; _ostatnieUrzadzenie = InputProfiles.PseudoDeviceId; _ostatnieNacisniecieMs = now;

        Interlocked.Increment(ref _matchedEvents);
        // Adds the pseudo device to Devices the first time an injected key is emitted.
        EnsurePseudoDevice();
        _onEvent(new InputEvent
        {
            DeviceId = InputProfiles.PseudoDeviceId,
            VirtualKey = virtualKey,
            ScanCode = 0,
            ButtonLabel = VirtualKeys.Label(virtualKey),
            IsKeyUp = false,
            IsRepeat = repeat,
            ResolvedAction = akcja,
            Swallowed = true,                         // odjęte wcześniej w locie
            MonotonicMs = now,
        });
    }

    /// <summary>
    /// Merges a fresh enumeration into _devices. A device counts as changed when it is new, has
    /// reconnected, or was connected and is now missing. Missing devices are kept but marked
    /// disconnected rather than removed, so their IDs stay known.
    /// </summary>
    public void RefreshDevices()
    {
        var current = DeviceEnumerator.List();
        var now = _zegar.ElapsedMilliseconds;
        var seen = new HashSet<string>();
        bool changed = false;

        foreach (var d in current)
        {
            d.LastSeenMs = now;
            seen.Add(d.Identity.DeviceId);
            // A device seen earlier as disconnected that reappears also triggers the change
            // callback.
            if (!_devices.TryGetValue(d.Identity.DeviceId, out var byl) || !byl.IsConnected) changed = true;
            _devices[d.Identity.DeviceId] = d;
        }

        foreach (var (id, d) in _devices)
        {
            if (!seen.Contains(id) && d.IsConnected)
            {
                // IsConnected is init-only, so a modified copy replaces the stored record.
                _devices[id] = d with { IsConnected = false };
                changed = true;
            }
        }

        // Handles are resolved again against the refreshed table on their next event.
        _handleCache.Clear();
        if (changed) _onDevicesChanged();
    }

    /// Uchwyt Raw Input → ID urządzenia. Ścieżka bez własnego wpisu, która wygląda
    /// na ten sam sprzęt co znane urządzenie (np. druga kolekcja HID tego samego
    /// klikera), dostaje jego ID — para kanałów USB klikera pozostaje jednym
    /// fizycznym urządzeniem. Nieznana ścieżka rejestruje nowe urządzenie.
    private string DeviceIdFor(IntPtr hDevice)
    {
        if (_handleCache.TryGetValue(hDevice, out var cached)) return cached;
        var path = DeviceEnumerator.DevicePath(hDevice);
        if (path is null)
        {
            _handleCache[hDevice] = InputProfiles.PseudoDeviceId;
            EnsurePseudoDevice();
            return InputProfiles.PseudoDeviceId;
        }

        var match = _devices.Values.FirstOrDefault(device =>
            string.Equals(device.Identity.DevicePath, path, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            var identity = DeviceRegistry.Identify(path);
            match = _devices.Values.FirstOrDefault(device =>
                DeviceRegistry.LooksLikeSameHardware(device.Identity, identity));
            if (match is not null)
                EventLog.Info("INPUT_SIBLING_COLLECTION", path + " → " + match.Identity.DeviceId + " (ta sama sztuka sprzętu)");
        }
        var deviceId = match?.Identity.DeviceId;
        if (deviceId is null)
        {
            var identity = DeviceRegistry.Identify(path);
            deviceId = identity.DeviceId;
            _devices[deviceId] = new InputDeviceInfo { Identity = identity, LastSeenMs = _zegar.ElapsedMilliseconds };
            _onDevicesChanged();
        }
        _handleCache[hDevice] = deviceId;
        return deviceId;
    }

    /// <summary>
    /// Creates the pseudo entry at most once and notifies listeners only when it is added.
    /// </summary>
    private void EnsurePseudoDevice()
    {
        if (_devices.ContainsKey(InputProfiles.PseudoDeviceId)) return;
        _devices[InputProfiles.PseudoDeviceId] = new InputDeviceInfo
        {
            Identity = new DeviceIdentity { DeviceId = InputProfiles.PseudoDeviceId, DevicePath = string.Empty, IsPortIndependent = true },
            LastSeenMs = _zegar.ElapsedMilliseconds,
        };
        _onDevicesChanged();
    }

    /// <summary>
    /// Runs on the input thread for every key event. Only keydowns enter the ring, because the hook
    /// asks only about keydowns.
    /// </summary>
    private void OnRawKey(int virtualKey, bool keyUp, IntPtr hDevice)
    {
        Interlocked.Increment(ref _rawInputEvents);
        var deviceId = DeviceIdFor(hDevice);
        var now = _zegar.ElapsedMilliseconds;
        if (!keyUp) _ring.Record(new RawInputRecord(virtualKey, deviceId, now));
        // LastSeenMs is settable, so the stored record is updated in place.
        if (_devices.TryGetValue(deviceId, out var seen)) seen.LastSeenMs = now;

        var action = _profiles.Resolve(deviceId, virtualKey);
        if (action is not null) Interlocked.Increment(ref _matchedEvents);

        // Unmapped keys are dropped unless learning is on. In learning mode they are emitted with
        // a null ResolvedAction.
        if (action is null && !_learning)
            return;

        // A key-up emits nothing but resets repeat state, so the next press of that key is never a
        // repeat.
        if (keyUp)
        {
            _ostatniKlawisz = -1; _ostatnieUrzadzenie = string.Empty; _ostatnieNacisniecieMs = -1;
            return;
        }
        bool repeat = _ostatniKlawisz == virtualKey && _ostatnieUrzadzenie == deviceId
                      && _ostatnieNacisniecieMs >= 0 && now - _ostatnieNacisniecieMs < AutorepeatMs;
        _ostatniKlawisz = virtualKey; _ostatnieUrzadzenie = deviceId; _ostatnieNacisniecieMs = now;
        _onEvent(new InputEvent
        {
            DeviceId = deviceId,
            VirtualKey = virtualKey,
            ScanCode = 0,                              // WM_INPUT nie niesie scan code
            ButtonLabel = VirtualKeys.Label(virtualKey),
            IsKeyUp = false,
            IsRepeat = repeat,
            ResolvedAction = action,
            Swallowed = action is not null && HookInstalled,
            MonotonicMs = now,
        });
    }
}
