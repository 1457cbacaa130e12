/*
 * Hosts a single-client named pipe, turns the incoming character stream into NDJSON lines through
 * an NdjsonFraming instance, and awaits the supplied callback for each line in arrival order.
 * RunAsync creates the pipe, waits for the host, creates the shared writer, then reads until
 * cancellation, I/O error or end of stream and raises Disconnected. SendAsync shares that writer
 * and serializes writes with a one-permit semaphore, so replies from concurrent handlers never
 * interleave; anything sent before the host connects is dropped. DisposeAsync cancels the shared
 * token to end the loop and closes writer and pipe.
 */
using System.IO.Pipes;
using System.Text;
using Welnerex.PPTBridge.Diagnostics;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac;

/// <summary>
/// Most NDJSON na nazwanym kanale: jeden host, linie składane przez <see cref="NdjsonFraming"/>,
/// odpowiedzi wysyłane przez <see cref="SendAsync"/>.
/// </summary>
public sealed class KanalMostka : IAsyncDisposable
{
    private readonly string _nazwa;
    private readonly Func<string, Task> _naLinie;
    /// <summary>
    /// Both stay null until RunAsync has a connection; SendAsync uses the null writer as its
    /// not-yet-connected test.
    /// </summary>
    private NamedPipeServerStream? _kanal;
    private StreamWriter? _pisarz;

    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _bramaZapisu = new(1, 1);
    private readonly NdjsonFraming _ramka = new();

    public KanalMostka(string nazwa, Func<string, Task> naLinie)
    {
        _nazwa = nazwa;
        _naLinie = naLinie;
    }

    /// <summary>
    /// Computed only for the log line; the pipe itself is constructed from the bare name.
    /// </summary>
    public string FullName => Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _nazwa);

    public event Action? Disconnected;

    public async Task RunAsync()
    {
        // Asynchroniczny — czekanie na host NIE blokuje wątku głównego.
        _kanal = new NamedPipeServerStream(
            _nazwa,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 64 * 1024,
            outBufferSize: 64 * 1024);

        EventLog.Info("PIPE_LISTENING", FullName);

        // Cancellation here escapes RunAsync as OperationCanceledException, so Disconnected is not
        // raised when disposal happens before a host connects.
        await _kanal.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);

        EventLog.Info("PIPE_CONNECTED", "host podłączony");

        // AutoFlush stays off because SendAsync flushes once per complete frame.
        _pisarz = new StreamWriter(_kanal, new UTF8Encoding(false))
        {
            AutoFlush = false,
        };

        // leaveOpen keeps the pipe alive when the reader is disposed at the end of RunAsync; the
        // pipe is closed only in DisposeAsync.
        using var czytnik = new StreamReader(_kanal, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false,
            bufferSize: 64 * 1024, leaveOpen: true);

        var bufor = new char[16_384];

        while (!_cts.IsCancellationRequested)
        {
            int n;
            try { n = await czytnik.ReadAsync(bufor, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (IOException ex) { EventLog.Warn("PIPE_IO_ERROR", ex.Message); break; }
            // Zero characters means the host closed its end.
            if (n == 0) break;

            // Przepełnienie ramki: jawny błąd do hosta, kanał żyje.
            IReadOnlyList<string> linie;
            // On overflow the framer has already cleared its buffer, so the error reply carries a
            // null id and reading continues with a fresh frame.
            try { linie = _ramka.Push(new string(bufor, 0, n)); }
            catch (RpcException ex)
            {
                await SendAsync(JsonRpc.Error(null, ex)).ConfigureAwait(false);
                continue;
            }

            foreach (var linia in linie)
            {
                // Each line is awaited before the next, so a slow handler stalls reading, and an
                // exception from the callback leaves RunAsync without raising Disconnected.
                await _naLinie(linia).ConfigureAwait(false);
            }
        }

        EventLog.Info("PIPE_DISCONNECTED", "host zniknął");
        Disconnected?.Invoke();
    }

    /// <summary>Wysyła jedną ramkę; zapisy są serializowane semaforem.</summary>
    public async Task SendAsync(System.Text.Json.Nodes.JsonObject wiadomosc)
    {
        if (_pisarz is null) return;
        var linia = NdjsonFraming.Frame(wiadomosc.ToJsonString(JsonRpc.Options));
        await _bramaZapisu.WaitAsync().ConfigureAwait(false);
        // One frame per flush; an IOException is written to stderr and swallowed, and the finally
        // releases the semaphore on every path.
        try { await _pisarz.WriteAsync(linia).ConfigureAwait(false); await _pisarz.FlushAsync().ConfigureAwait(false); }
        catch (IOException ex) { Console.Error.WriteLine("[kanał] zapis nieudany: " + ex.Message); }
        finally { _bramaZapisu.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync().ConfigureAwait(false);
        try { _pisarz?.Dispose(); } catch { }
        try { _kanal?.Dispose(); } catch { }
        _cts.Dispose();
        _bramaZapisu.Dispose();
    }
}
