namespace Welnerex.PPTBridge.Rpc;

/// <summary>
/// Przeterminowanie żądania.
///
/// Host dodaje pole <c>wygasaPoMs</c> (ile jeszcze czekać, względne). Czas oczekiwania liczony jest
/// od <b>chwili przyjęcia ramki</b>.
/// </summary>
public static class Przeterminowanie
{
    /// <summary>Termin wygasł, zanim zaczęła się robota.</summary>
    public static bool CzyPrzeterminowane(double czekaloMs, long? wygasaPoMs) =>
        wygasaPoMs is { } d && d > 0 && czekaloMs > d;
}

/// <summary>
/// Straż STA: zgłasza zabiegi trwające co najmniej <see cref="ProgMs"/> oraz zbiorczo żądania
/// pominięte jako przeterminowane.
/// </summary>
public sealed class StraznikSta
{
    /// <summary>5 s.</summary>
    public const double ProgMs = 5_000;

    /// <summary>Ile ciszy po ostatnim pominięciu wystarczy, by zgłosić pominięcia zbiorczo.</summary>
    public const double CiszaPoPominieciuMs = 500;

    public readonly record struct Linia(string Poziom, string Kod, string Tresc);

    /// <summary>
    /// Every field below is read and written only under this lock.
    /// </summary>
    private readonly object _gate = new();
    private string? _metoda;
    private string? _deck;
    private double _startMs;
    /// <summary>
    /// True once Tik has logged STA_ZAJETY for the current operation, so that line appears only
    /// once.
    /// </summary>
    private bool _zgloszony;
    private int _pominiete;
    private double _ostatniePominiecieMs;

    public void Start(string metoda, string? deck, double terazMs)
    {
        lock (_gate)
        {
            _metoda = metoda;
            _deck = deck;
            _startMs = terazMs;
            // A Start without a matching Koniec overwrites the previous operation.
            _zgloszony = false;
        }
    }

    /// <summary>Zwraca linię dziennika, gdy zabieg trwał ≥ próg albo został już zgłoszony jako zajęty.</summary>
    public Linia? Koniec(double terazMs)
    {
        lock (_gate)
        {
            // Koniec without a preceding Start returns null.
            if (_metoda is null) return null;
            var ms = terazMs - _startMs;
            // Example: Start at 1000, Koniec at 7200 gives 6200 ms, which is ≥ 5000, so
            // "trwało=6200 ms" is logged.
            Linia? wynik =
                _zgloszony || ms >= ProgMs
                    ? new Linia("warn", "STA_WOLNY", $"metoda={_metoda} deck={_deck ?? "—"} trwało={ms:F0} ms")
                    : null;
            // Cleared so a later Tik cannot report an operation that has already finished.
            _metoda = null;
            _deck = null;
            _zgloszony = false;
            return wynik;
        }
    }

    public void Pominieto(double terazMs)
    {
        lock (_gate)
        {
            _pominiete++;
            _ostatniePominiecieMs = terazMs;
        }
    }

    /// <summary>Zwraca linie dziennika: zabieg trwający ponad próg i zbiorcze pominięcia.</summary>
    public IReadOnlyList<Linia> Tik(double terazMs)
    {
        var wynik = new List<Linia>();
        lock (_gate)
        {
            if (_metoda is not null && !_zgloszony && terazMs - _startMs >= ProgMs)
            {
                _zgloszony = true;
                wynik.Add(new Linia("warn", "STA_ZAJETY",
                    $"metoda={_metoda} deck={_deck ?? "—"} od={(terazMs - _startMs) / 1000:F1} s"));
            }

            // Skips are reported only after 500 ms with no new skip, so a burst becomes one line.
            // Example: skips at 100, 300 and 450, then Tik at 950, reports pominięto=3.
            if (_pominiete > 0 && terazMs - _ostatniePominiecieMs >= CiszaPoPominieciuMs)
            {
                wynik.Add(new Linia("warn", "STA_POMINIETO", $"pominięto={_pominiete} (przeterminowane w kolejce, bez COM)"));
                _pominiete = 0;
            }
        }
        // The list is built under the lock and returned after it, so the caller writes lines
        // without holding the lock.
        return wynik;
    }
}

/// <summary>
/// Wykonanie jednej wiadomości na kolejce STA: <b>przed</b> wykonaniem sprawdza termin (robota wygasła w
/// kolejce — nie odpalamy COM) i prowadzi straż. Zależności przez
/// <see cref="_post"/>/<see cref="_zegarMs"/>/<see cref="_zapisz"/>, żeby tę samą drogę dało się
/// sprawdzić w teście bez COM.
/// </summary>
public sealed class WykonanieSta
{
    private readonly Action<Action> _post;
    private readonly Func<double> _zegarMs;
    private readonly StraznikSta _straznik;
    private readonly Action<StraznikSta.Linia> _zapisz;

    public WykonanieSta(Action<Action> post, Func<double> zegarMs, StraznikSta straznik, Action<StraznikSta.Linia> zapisz)
    {
        _post = post;
        _zegarMs = zegarMs;
        _straznik = straznik;
        _zapisz = zapisz;
    }

    public void Zlec(long id, RpcMethod method, System.Text.Json.Nodes.JsonObject parameters,
        long? wygasaPoMs, double odebranoMs,
        Func<long, System.Text.Json.Nodes.JsonNode, System.Threading.Tasks.Task> wynik,
        Func<long, RpcException, System.Threading.Tasks.Task> blad)
    {
        // Everything runs inside the posted action, so the measured wait includes the time spent
        // in the queue.
        _post(() =>
        {
            // odebranoMs must come from the same clock as _zegarMs, or the wait is meaningless.
            var czekaloMs = _zegarMs() - odebranoMs;
            if (Przeterminowanie.CzyPrzeterminowane(czekaloMs, wygasaPoMs))
            {
                // An expired request never reaches Start or the handler. It is only counted for
                // the batched STA_POMINIETO line.
                _straznik.Pominieto(_zegarMs());
                blad(id, new RpcException(
                    ErrorCodes.RequestExpired.Name, ErrorCodes.RequestExpired.Value,
                    $"{method.Name} czekało {czekaloMs:F0} ms w kolejce STA (limit {wygasaPoMs} ms) — nie wykonane.",
                    false,
                    new System.Text.Json.Nodes.JsonObject
                    {
                        ["method"] = method.Name,
                        ["czekaloMs"] = (long)czekaloMs,
                        ["wygasaPoMs"] = wygasaPoMs,
                    }));
                return;
            }

            // deckId is used only when it is a string. Otherwise the log shows "—".
            var deck = parameters["deckId"] is System.Text.Json.Nodes.JsonValue dv
                       && dv.TryGetValue<string>(out var d)
                ? d
                : null;

            _straznik.Start(method.Name, deck, _zegarMs());
            try
            {
                var rezultat = method.Handler(parameters);
                // Every path calls Koniec, so the guard is cleared even when the handler throws.
                ZapiszKoniec();
                wynik(id, rezultat);
            }
            catch (RpcException ex)
            {
                ZapiszKoniec();
                blad(id, ex);
            }
            catch (Exception ex)
            {
                ZapiszKoniec();
                // Exceptions other than RpcException are wrapped as an internal error before
                // reaching the host.
                blad(id, RpcException.Internal(ex));
            }
        });
    }

    private void ZapiszKoniec()
    {
        if (_straznik.Koniec(_zegarMs()) is StraznikSta.Linia l) _zapisz(l);
    }
}
