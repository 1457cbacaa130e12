// Stand-in for the host program: starts PPTBridge.exe --pipe <name> from its own folder and relays the pipe to stdin/stdout.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

var at = Array.IndexOf(args, "--pipe");
var name = at >= 0 && at + 1 < args.Length ? args[at + 1] : "pptbridge-" + Guid.NewGuid().ToString("N");
var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PPTBridge.exe")) { UseShellExecute = false };
start.ArgumentList.Add("--pipe");
start.ArgumentList.Add(name);
using var bridge = Process.Start(start)!;

// Same framing as the bridge's NamedPipeServer: byte mode, UTF-8 without BOM, one JSON object per "\n" line.
// Asynchronous, so a pending read does not hold up writes on the same handle.
using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
var clock = Stopwatch.StartNew();
while (!pipe.IsConnected)
{
    try { pipe.Connect(500); }
    catch (Exception e) when (e is TimeoutException or IOException)
    {
        if (bridge.HasExited) return bridge.ExitCode;
        if (clock.Elapsed > TimeSpan.FromSeconds(30)) { Console.Error.WriteLine($"[host] no pipe \\\\.\\pipe\\{name}"); return 1; }
    }
}

var utf8 = new UTF8Encoding(false);
var toPipe = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };
var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
// Ids of requests still waiting for an answer: at stdin EOF the host waits for them before closing the pipe.
var pending = new HashSet<string>();
string? IdOf(string line, bool request)
{
    try { return JsonNode.Parse(line) is JsonObject o && o.ContainsKey("method") == request && o["id"] is { } id ? id.ToJsonString() : null; }
    catch { return null; }
}

var down = Task.Run(async () =>
{
    using var reader = new StreamReader(pipe, utf8, false, 64 * 1024, leaveOpen: true);
    string? line;
    while ((line = await reader.ReadLineAsync()) != null)
    {
        await stdout.WriteLineAsync(line);
        if (IdOf(line, false) is { } id) lock (pending) pending.Remove(id);
    }
});
var up = Task.Run(async () =>
{
    string? line;
    while ((line = await stdin.ReadLineAsync()) != null)
    {
        if (IdOf(line, true) is { } id) lock (pending) pending.Add(id);
        await toPipe.WriteLineAsync(line);
    }
});

if (await Task.WhenAny(up, down) == up)
{
    // stdin ended: wait (at most 30 s) for the answers still due, then close the pipe, which ends the bridge.
    for (var i = 0; i < 300 && !down.IsCompleted && pending.Count > 0; i++) await Task.Delay(100);
    pipe.Dispose();
    bridge.WaitForExit(5000);
}
Environment.Exit(0);
return 0;
