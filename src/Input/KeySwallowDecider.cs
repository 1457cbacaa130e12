using System;
using System.Threading;
using Welnerex.PPTBridge.Interop;

namespace Welnerex.PPTBridge.Input;

/// <summary>
/// Wynik decyzji o połknięciu klawisza: czy połknąć, z jakiego urządzenia pochodzi, jaki identyfikator akcji
/// z profilu zastępuje klawisz oraz czy decyzja zapadła jako fail-open.
/// </summary>
public readonly record struct SwallowDecision(bool Swallow, string? DeviceId, string? Action, bool FailedOpen);

/// <summary>Rawowy odczyt klawisza ze źródła urządzenia (RAWINPUT, mechanizm korelacji).</summary>
public readonly record struct RawInputRecord(int VirtualKey, string DeviceId, long AtMs);

/// <summary>
/// Pierścień ostatnich odczytów raw input.
/// </summary>
public sealed class RawInputRing
{
    private const int Pojemnosc = 32;

    private readonly RawInputRecord[] _bufor = new RawInputRecord[Pojemnosc];
    private readonly object _zamek = new();
    private readonly ManualResetEventSlim _sygnal = new(false);
    private int _next;

    /// <param name="rekord">Klawisz z wiadomości <c>WM_INPUT</c>.</param>
    public void Record(RawInputRecord rekord)
    {
        lock (_zamek)
        {
            _bufor[_next] = rekord;
            // The write index wraps, so after 32 records the oldest is overwritten and TryMatch
            // sees at most the last 32 reads.
            _next = (_next + 1) % Pojemnosc;
        }

        // Zgłoś nowy odczyt: czekający wątek wstaje natychmiast zamiast czekać do końca okna.
        // Sygnał jest wyłącznie skrótem — decyzja zawsze bierze zawartość pierścienia.
        _sygnal.Set();
        // Set followed by Reset wakes only waiters that are already blocked. A waiter that arrives
        // later sleeps until the next record or its 1 ms timeout.
        _sygnal.Reset();
    }

    /// <summary>
    /// Szuka najnowszego odczytu o podanym klawiszu w przedziale <c>[odMs, doMs]</c>.
    /// Jeśli kilka pasuje, zwraca ostatni — przy burstach to najbardziej aktualny naciskający.
    /// </summary>
    public string? TryMatch(int virtualKey, long odMs, long doMs)
    {
        lock (_zamek)
        {
            for (var i = 0; i < Pojemnosc; i++)
            {
                // The loop walks from newest to oldest. The double modulo keeps the slot
                // non-negative: with _next=0 and i=0 it gives (-1%32+32)%32 = 31.
                var slot = ((_next - 1 - i) % Pojemnosc + Pojemnosc) % Pojemnosc;
                var wpis = _bufor[slot];
                // A null DeviceId marks a default slot that has never been written.
                if (wpis.DeviceId is not null && wpis.VirtualKey == virtualKey && wpis.AtMs >= odMs && wpis.AtMs <= doMs)
                {
                    return wpis.DeviceId;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Czeka do <paramref name="budzetMs"/> na pasujący odczyt, sprawdzając ponownie po każdym nowym odczycie
    /// albo najpóźniej co 1 ms; twardy budżet pozostaje jako siatka bezpieczeństwa, gdyby coś zgubiło sygnał.
    /// </summary>
    public string? WaitForMatch(int virtualKey, long terazMs, int budzetMs,
        int tolerancjaWsteczMs = 40)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // By default the window starts 40 ms before now, to catch a WM_INPUT that arrived
            // before the hook event, and it ends at the end of the budget.
            var match = TryMatch(virtualKey, terazMs - tolerancjaWsteczMs, terazMs + budzetMs);
            if (match is not null)
            {
                return match;
            }

            // Elapsed time is measured from entry, so the total wait stays within budzetMs however
            // many wakeups occur.
            var pozostal = budzetMs - (int)sw.ElapsedMilliseconds;
            if (pozostal <= 0)
            {
                return null;
            }

            // A missed signal costs at most 1 ms before the ring is checked again.
            _sygnal.Wait(Math.Min(pozostal, 1));
        }
    }
}

/// <summary>
/// Decyduje, czy nienatywne zdarzenie klawisza wolno połknąć, oraz na jaki identyfikator akcji je zamienić.
/// Rozróżnia klawisze wstrzyknięte programowo oraz klawisze fizyczne skorelowane z urządzeniem przez RAWINPUT.
/// </summary>
/// <remarks>
/// FailedOpen oznacza klawisz fizyczny bez skorelowanego urządzenia — pozostaje on wtedy natywny.
/// </remarks>
public sealed class KeySwallowDecider
{
    private InputProfiles _profiles;
    /// <summary>
    /// Interlocked on a long keeps increments from the hook and reads from other threads from
    /// tearing.
    /// </summary>
    private long _failOpen;

    public KeySwallowDecider(InputProfiles profiles) => _profiles = profiles;

    /// <summary>Liczba zdarzeń fail-open od ResetCounters, liczonych tylko dla klawiszy-kandydatów.</summary>
    public long FailOpenCount => Interlocked.Read(ref _failOpen);

    public void ResetCounters() => Interlocked.Exchange(ref _failOpen, 0);

    /// <summary>
    /// Na szybkim torze: czy klawisz w ogóle <i>może</i> być połknięty (tani odrzut bez korelacji RAWINPUT).
    /// </summary>
    /// <remarks>
    /// <paramref name="injected"/> = zdarzenie z programowej syntezy (<c>SendInput</c>/<c>keybd_event</c>,
    /// LLKHF_INJECTED); takie klawisze rozstrzyga profil pseudourządzenia <c>InputProfiles.PseudoDeviceId</c>.
    /// </remarks>
    public bool MightSwallow(int virtualKey, bool injected)
    {
        if (VirtualKeys.IsModifier(virtualKey))
        {
            return false;
        }

        // Modyfikator już wciśnięty (Ctrl/Alt/Win) ⇒ zdarzenie jest elementem skrótu systemowego albo
        // kombinacji użytkownika — przepuść natywnie, nie czytaj RAWINPUT.
        if (ModifierHeldDown())
        {
            return false;
        }

        // Injected keys are checked against the pseudo-device profile directly. Physical keys get
        // only the cheap set lookup here, and the per-device check happens in Decide.
        return injected
            ? _profiles.Resolve(InputProfiles.PseudoDeviceId, virtualKey) is not null
            : _profiles.SwallowCandidates().Contains(virtualKey);
    }

    /// <summary>
    /// Faza 2: rozstrzyga połknięcie na podstawie urządzenia skorelowanego przez RAWINPUT.
    /// Klawisze wstrzyknięte rozstrzyga profil <c>InputProfiles.PseudoDeviceId</c>.
    /// </summary>
    public SwallowDecision Decide(int virtualKey, bool injected, string? correlatedDeviceId)
    {
        if (VirtualKeys.IsModifier(virtualKey))
        {
            // The modifier check is repeated so that callers who skip MightSwallow still never
            // swallow a modifier.
            return new SwallowDecision(false, null, null, false);
        }

        // Injected events are handled before correlation, so any correlated id passed with them is
        // ignored.
        if (injected)
        {
            // Klawisz wstrzyknięty programowo: rozstrzyga profil pseudourządzenia.
            string? pseudo = _profiles.Resolve(InputProfiles.PseudoDeviceId, virtualKey);
            return pseudo is not null
                ? new SwallowDecision(true, InputProfiles.PseudoDeviceId, pseudo, false)
                : new SwallowDecision(false, null, null, false);
        }

        if (correlatedDeviceId is null)
        {
            // Źródło bez skorelowanego urządzenia — np. zwykła klawiatura.
            // Klawisz w zbiorze kandydatów ⇒ nie wiemy, czy to pilot ⇒ fail-open (zostaw natywnie).
            if (_profiles.SwallowCandidates().Contains(virtualKey))
            {
                // Only candidate keys are counted, so ordinary typing does not inflate
                // FailOpenCount. FailedOpen is still true for every uncorrelated physical key.
                Interlocked.Increment(ref _failOpen);
            }

            return new SwallowDecision(false, null, null, true);
        }

        // Skorelowane urządzenie: akcja z jego profilu zastępuje klawisz.
        var zKlikera = _profiles.Resolve(correlatedDeviceId, virtualKey);
        // A correlated device with no binding still reports its DeviceId while the key passes
        // through.
        return zKlikera is not null
            ? new SwallowDecision(true, correlatedDeviceId, zKlikera, false)
            : new SwallowDecision(false, correlatedDeviceId, null, false);
    }

    // VK_CONTROL, VK_MENU (Alt), VK_LWIN, VK_RWIN.
    private static bool ModifierHeldDown() =>
        NativeKeyState.IsDown(17) || NativeKeyState.IsDown(18) ||
        NativeKeyState.IsDown(91) || NativeKeyState.IsDown(92);
}

/// <summary>
/// Odczyt fizycznego stanu klawiszy modyfikacyjnych. <c>Override</c> pozwala podmienić odczyt w testach.
/// </summary>
internal static class NativeKeyState
{
    /// <summary>Hook przeciążający — ustawiany w testach, żeby symulować skrót systemowy.</summary>
    internal static Func<int, bool>? Override;

    /// <summary>
    /// Override takes precedence over the real key state. Bit 0x8000 of GetAsyncKeyState means the
    /// key is down at the moment of the call.
    /// </summary>
    public static bool IsDown(int vk) => Override?.Invoke(vk) ?? (Win32.GetAsyncKeyState(vk) & 0x8000) != 0;
}
