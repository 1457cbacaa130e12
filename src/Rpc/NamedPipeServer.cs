/*
 * Serves one client over a named pipe that only the current Windows user may open. RunAsync
 * creates the pipe, waits for a connection, then reads text chunks, splits them into lines through
 * _framing and awaits _onLine for each line in order. The loop stops on cancellation, an I/O error
 * or end of stream, and then raises Disconnected; the server does not listen again. SendAsync
 * frames JSON messages and writes them under _writeGate. Until a client has connected, SendAsync
 * does nothing. DisposeAsync cancels _cts, which ends any pending wait or read.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Diagnostics;

namespace Welnerex.PPTBridge.Rpc;

/// <summary>
/// Serwer naszego named pipe'a \\.\pipe\welnerex-switch.control.
/// Jeden klient (router), jedno połączenie.
/// </summary>
public sealed class NamedPipeServer : IAsyncDisposable
{
    private readonly string _pipeName;
    /// <summary>
    /// Each call is awaited before the next line or read, so lines are handled one at a time in
    /// arrival order.
    /// </summary>
    private readonly Func<string, Task> _onLine;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Single-slot semaphore that serializes SendAsync, so frames from concurrent callers never
    /// interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// One instance is used for every chunk read during the connection.
    /// </summary>
    private readonly NdjsonFraming _framing = new();
    private NamedPipeServerStream? _pipe;
    /// <summary>
    /// Stays null until a client connects, and SendAsync silently drops messages until then.
    /// </summary>
    private StreamWriter? _writer;

    public NamedPipeServer(string pipeName, Func<string, Task> onLine)
    {
        _pipeName = pipeName;
        _onLine = onLine;
    }

    /// <summary> Pełna ścieżka własnego pipe'a: \\.\pipe\&lt;PipeName&gt;. </summary>
    public string FullName => @"\\.\pipe\" + _pipeName;

    /// <summary>
    /// False before RunAsync has created the pipe, because null is not equal to true.
    /// </summary>
    public bool IsConnected => _pipe?.IsConnected == true;

    public event Action? Disconnected;

    public async Task RunAsync()
    {
        // Tylko bieżący użytkownik systemu (SID z WindowsIdentity) - nie ALL.
        var security = new PipeSecurity();
        // User can be null, and creating the pipe without an access rule for a known SID is
        // refused by throwing here.
        var userSid = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("Nie udało się ustalić SID bieżącego użytkownika.");
        security.AddAccessRule(new PipeAccessRule(
            userSid, PipeAccessRights.FullControl, AccessControlType.Allow));

        // With a single allowed instance, a second server with the same name cannot be created
        // while this one exists.
        _pipe = NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 64 * 1024,
            outBufferSize: 64 * 1024,
            pipeSecurity: security);

        EventLog.Info("PIPE_LISTENING", FullName);
        // This await sits outside any try, so cancellation here by DisposeAsync escapes RunAsync
        // as an exception.
        await _pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
        EventLog.Info("PIPE_CONNECTED", "host podłączony");

        // With no BOM, the first bytes the client sees are JSON. AutoFlush is off because
        // SendAsync flushes once per frame.
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = false };
        // leaveOpen keeps the pipe alive when the reader is disposed at method exit, leaving the
        // pipe to DisposeAsync.
        using var reader = new StreamReader(_pipe, new UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
        var buffer = new char[16 * 1024];

        while (!_cts.IsCancellationRequested)
        {
            int read;
            try
            {
                read = await reader.ReadAsync(buffer, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException exception)
            {
                // Host wyszedł w połowie wymiany - normalny scenariusz.
                EventLog.Warn("PIPE_IO_ERROR", exception.Message);
                break;
            }

            // Zero characters means the client closed its end.
            if (read == 0)
            {
                break;
            }

            IReadOnlyList<string> lines;
            try
            {
                // Only the first read characters are copied. For example, a 10-character read
                // ignores stale data later in the 16K buffer.
                lines = _framing.Push(new string(buffer, 0, read));
            }
            catch (RpcException exception)
            {
                // A framing error goes back to the client as an error with a null id, and reading
                // then continues.
                await SendAsync(JsonRpc.Error(null, exception)).ConfigureAwait(false);
                continue;
            }

            foreach (var line in lines)
            {
                await _onLine(line).ConfigureAwait(false);
            }
        }

        EventLog.Info("PIPE_DISCONNECTED", "host zniknął");
        // Raised on every loop exit, including cancellation and I/O errors.
        Disconnected?.Invoke();
    }

    public async Task SendAsync(JsonObject message)
    {
        // A local copy ensures the null check and the write use the same writer.
        var writer = _writer;
        if (writer == null)
        {
            return;
        }

        // Serialization happens before taking the gate, so the lock covers only the pipe write.
        var line = NdjsonFraming.Frame(message.ToJsonString(JsonRpc.Options));
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Nie używamy Task.Run: paralelne zapisy na pipe byłyby niebezpieczne,
            // gate + bezpośredni zapis wystarczają i nie przeciekają wątków.
            await writer.WriteAsync(line).ConfigureAwait(false);
            // Needed because AutoFlush is off; otherwise the frame could sit in the writer's
            // buffer.
            await writer.FlushAsync().ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            // Pipe mógł się zerwać w trakcie relayu - logujemy bez rzucania.
            Console.Error.WriteLine("[pipe] zapis nieudany: " + exception.Message);
        }
        finally
        {
            // Releasing in finally ensures a failed write cannot leave the gate held and block
            // every later send.
            _writeGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends a pending WaitForConnectionAsync or ReadAsync before the pipe is
        // disposed.
        await _cts.CancelAsync().ConfigureAwait(false);
        try
        {
            // Dispose errors are swallowed so the pipe, token source and semaphore are still
            // disposed.
            _writer?.Dispose();
        }
        catch
        {
        }
        try
        {
            _pipe?.Dispose();
        }
        catch
        {
        }
        _cts.Dispose();
        _writeGate.Dispose();
    }
}
