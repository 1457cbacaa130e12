/*
 * Unit tests for the JSON-RPC layer cover NDJSON framing, request parsing and validation, response
 * and error shapes, and request expiry. They also cover the StraznikSta guard, which logs long or
 * skipped STA work, and WykonanieSta, which queues a handler for the STA and answers through
 * callbacks. Time is a plain double and the STA queue is a list drained by hand, so every ordering
 * and timeout is deterministic. xUnit creates a new class instance per test, so the fixture fields
 * start fresh each time.
 */
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Rpc;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Unit;

public class RpcTests
{
    /// <summary>
    /// Lines split on \n, and a final \r is dropped while an inner \r is kept. Blank lines,
    /// including whitespace, BOM or zero-width-space-only ones, give nothing, and a leading BOM is
    /// stripped. A frame split across chunks is rejoined, and unterminated text stays buffered ("b"
    /// after "a\r\nb").
    /// </summary>
    [Theory]
    [InlineData("a|b", 0, "a\nb\n")]
    [InlineData("a", 1, "a\r\nb")]
    [InlineData("{\"x\":1}", 0, "{\"x\"", ":1}\n")]
    [InlineData("", 0, "\n \t\n\uFEFF\r\n\u200B\n")]
    [InlineData("{}", 0, "\uFEFF{}\r\n")]
    [InlineData("a\rb", 0, "a\rb\n")]
    public void Framing_returns_complete_lines_and_keeps_tail(string frames, int tail, params string[] chunks)
    {
        var f = new NdjsonFraming();
        var got = chunks.SelectMany(f.Push).ToList();
        Assert.Equal(frames, string.Join("|", got));
        Assert.Equal(tail, f.BufferedChars);
    }

    /// <summary>
    /// Pushing MaxFrameBytes more on top of 5 buffered characters throws INVALID_REQUEST and clears
    /// the buffer. The next line is then read on its own instead of being glued to the rejected
    /// prefix.
    /// </summary>
    [Fact]
    public void Framing_oversize_throws_and_clears()
    {
        var f = new NdjsonFraming();
        f.Push("{\"a\":");
        var ex = Assert.Throws<RpcException>(() => f.Push(new string('x', NdjsonFraming.MaxFrameBytes)));
        Assert.Equal("INVALID_REQUEST", ex.Code);
        Assert.Equal(0, f.BufferedChars);
        Assert.Equal(["ok"], f.Push("ok\n"));
    }

    /// <summary>
    /// Anything that is not a JSON object is PARSE_ERROR (-32700). An object without jsonrpc "2.0"
    /// or without a non-empty method is INVALID_REQUEST (-32600).
    /// </summary>
    [Theory]
    [InlineData("null", "PARSE_ERROR")]
    [InlineData("[1]", "PARSE_ERROR")]
    [InlineData("{not json", "PARSE_ERROR")]
    [InlineData("{\"method\":\"ping\"}", "INVALID_REQUEST")]
    [InlineData("{\"jsonrpc\":\"1.0\",\"method\":\"ping\"}", "INVALID_REQUEST")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1}", "INVALID_REQUEST")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"method\":\"\"}", "INVALID_REQUEST")]
    // A non-string "jsonrpc" or "method" is an invalid request too, not an escaped InvalidOperationException.
    [InlineData("{\"jsonrpc\":2,\"method\":\"ping\"}", "INVALID_REQUEST")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"method\":5}", "INVALID_REQUEST")]
    public void Parse_rejects_bad_frames_with_rpc_error(string line, string code)
    {
        var ex = Assert.Throws<RpcException>(() => JsonRpcDispatcher.Parse(line));
        Assert.Equal(code, ex.Code);
        Assert.Equal(code == "PARSE_ERROR" ? -32700 : -32600, ex.NumericCode);
    }

    /// <summary>
    /// Only an integer id and a numeric wygasaPoMs are read: a string id, a fractional id and a
    /// string wygasaPoMs all give null. A missing params gives an empty object.
    /// </summary>
    [Theory]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"m\",\"params\":{\"a\":1},\"wygasaPoMs\":250}", 7L, 1, 250L)]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":\"7\",\"method\":\"m\",\"wygasaPoMs\":\"250\"}", null, 0, null)]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1.5,\"method\":\"m\"}", null, 0, null)]
    public void Parse_reads_id_params_and_expiry(string line, long? id, int paramCount, long? wygasa)
    {
        var r = JsonRpcDispatcher.Parse(line);
        Assert.Equal(id, r.Id);
        Assert.Equal("m", r.Method);
        Assert.Equal(paramCount, r.Params.Count);
        Assert.Equal(wygasa, r.WygasaPoMs);
    }

    /// <summary>
    /// The string code doubles as message and as data.code, and a null id is written as JSON null
    /// rather than omitted.
    /// </summary>
    [Theory]
    [InlineData(3L)]
    [InlineData(null)]
    public void Error_has_jsonrpc_shape(long? id)
    {
        var e = JsonRpc.Error(id, new RpcException("POWERPOINT_BUSY", -32041, "dbg", true));
        Assert.Equal(
            "{\"jsonrpc\":\"2.0\",\"id\":" + (id?.ToString() ?? "null") + ",\"error\":{\"code\":-32041,\"message\":\"POWERPOINT_BUSY\"," +
            "\"data\":{\"code\":\"POWERPOINT_BUSY\",\"params\":{},\"retryable\":true,\"debugMessage\":\"dbg\"}}}",
            e.ToJsonString(JsonRpc.Options));
    }

    [Fact]
    public void Result_null_becomes_empty_object() =>
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{}}", JsonRpc.Result(1, null).ToJsonString(JsonRpc.Options));

    /// <summary>
    /// A start at 1000 reports STA_ZAJETY at 6000 but not at 5999, and only once. Koniec after that
    /// gives STA_WOLNY naming the deck, after which Tik stays silent.
    /// </summary>
    [Fact]
    public void Guard_reports_busy_once_then_free()
    {
        var s = new StraznikSta();
        s.Start("deck.open", "d1", 1000);
        Assert.Empty(s.Tik(5999));
        Assert.Equal("STA_ZAJETY", Assert.Single(s.Tik(6000)).Kod);
        Assert.Empty(s.Tik(9000));
        var end = s.Koniec(9000);
        Assert.Equal("STA_WOLNY", end?.Kod);
        Assert.Contains("deck=d1", end?.Tresc);
        Assert.Empty(s.Tik(20000));
    }

    /// <summary>
    /// A run of 4999 ms logs nothing, while 6200 ms logs the method, the deck (— when null) and the
    /// duration. Koniec without Start returns null.
    /// </summary>
    [Theory]
    [InlineData(true, 1000, 5999, null)]
    [InlineData(true, 1000, 7200, "metoda=m deck=— trwało=6200 ms")]
    [InlineData(false, 0, 9000, null)]
    public void Guard_end_logs_only_long_operations(bool started, double startMs, double endMs, string? text)
    {
        var s = new StraznikSta();
        if (started) s.Start("m", null, startMs);
        Assert.Equal(text, s.Koniec(endMs)?.Tresc);
    }

    /// <summary>
    /// Skips are reported together 500 ms after the last one: the last was at 450, so 949 is silent
    /// and 950 reports all three. The batch is then cleared.
    /// </summary>
    [Fact]
    public void Guard_batches_skips_after_silence()
    {
        var s = new StraznikSta();
        s.Pominieto(100); s.Pominieto(300); s.Pominieto(450);
        Assert.Empty(s.Tik(949));
        var l = Assert.Single(s.Tik(950));
        Assert.Equal("STA_POMINIETO", l.Kod);
        Assert.StartsWith("pominięto=3 ", l.Tresc);
        Assert.Empty(s.Tik(5000));
    }

    /// <summary>
    /// A limit of 0 or null means no expiry, and an equal wait is not yet expired.
    /// </summary>
    [Theory]
    [InlineData(150, 100L, true)]
    [InlineData(100, 100L, false)]
    [InlineData(500, 0L, false)]
    [InlineData(500, null, false)]
    public void Expiry_counts_only_positive_limits_strictly(double czekalo, long? wygasa, bool expired) =>
        Assert.Equal(expired, Przeterminowanie.CzyPrzeterminowane(czekalo, wygasa));

    private double _now;
    private readonly List<Action> _queue = new();
    private readonly List<StraznikSta.Linia> _log = new();
    private readonly StraznikSta _guard = new();
    /// <summary>
    /// Holds the last answer from either callback, with Ok set on success and Err on failure.
    /// </summary>
    private (long Id, JsonNode? Ok, RpcException? Err) _answer;

    /// <summary>
    /// Queues one deck.goto request with id 9 received at receivedMs. It then moves the clock to
    /// runAtMs and runs the single queued action, so the gap is how long the request waited for the
    /// STA.
    /// </summary>
    private void Run(RpcHandler handler, long? wygasa, double receivedMs, double runAtMs, JsonObject? p = null)
    {
        var w = new WykonanieSta(_queue.Add, () => _now, _guard, _log.Add);
        w.Zlec(9, new RpcMethod("deck.goto", ExecutionAffinity.SingleThreadedApartment, handler), p ?? new JsonObject(),
            wygasa, receivedMs, (id, r) => { _answer = (id, r, null); return Task.CompletedTask; },
            (id, e) => { _answer = (id, null, e); return Task.CompletedTask; });
        _now = runAtMs;
        Assert.Single(_queue).Invoke();
    }

    /// <summary>
    /// Received at 0 and run at 150 with a 100 ms limit, the request fails with czekaloMs 150 and
    /// its handler never runs. The skip goes to the guard, which reports it at 650, 500 ms later.
    /// </summary>
    [Fact]
    public void Expired_request_is_answered_without_running_handler()
    {
        var ran = false;
        Run(_ => { ran = true; return new JsonObject(); }, 100, 0, 150);
        Assert.False(ran);
        Assert.Equal(9, _answer.Id);
        Assert.Equal("REQUEST_EXPIRED", _answer.Err?.Code);
        Assert.Equal(150, (long)_answer.Err!.Params["czekaloMs"]!);
        Assert.Equal("STA_POMINIETO", Assert.Single(_guard.Tik(650)).Kod);
    }

    /// <summary>
    /// The handler advances the clock 6000 ms before throwing, so the guard sees a long operation.
    /// An RpcException passes through as the same object, and anything else becomes INTERNAL_ERROR
    /// naming the exception type and message. Either way STA_WOLNY is logged with the deckId from
    /// params.
    /// </summary>
    [Theory]
    [InlineData(false, "INTERNAL_ERROR", -32603)]
    [InlineData(true, "DECK_NOT_FOUND", -32020)]
    public void Handler_exceptions_become_errors_and_end_guard(bool rpc, string code, int numeric)
    {
        Exception thrown = rpc ? new RpcException("DECK_NOT_FOUND", -32020, "x") : new InvalidOperationException("boom");
        Run(_ => { _now += 6000; throw thrown; }, 1000, 0, 10, new JsonObject { ["deckId"] = "d1" });
        Assert.Equal(code, _answer.Err?.Code);
        Assert.Equal(numeric, _answer.Err?.NumericCode);
        if (rpc) Assert.Same(thrown, _answer.Err);
        else Assert.Contains("InvalidOperationException: boom", _answer.Err?.DebugMessage);
        var l = Assert.Single(_log);
        Assert.Equal("STA_WOLNY", l.Kod);
        Assert.Contains("deck=d1", l.Tresc);
    }

    /// <summary>
    /// A quick handler's result is passed through unchanged and nothing is logged. A null wygasa
    /// never expires, even 10 s after receipt.
    /// </summary>
    [Fact]
    public void Handler_result_is_answered()
    {
        Run(_ => new JsonObject { ["ok"] = true }, null, 0, 10_000);
        Assert.Equal("{\"ok\":true}", _answer.Ok?.ToJsonString());
        Assert.Empty(_log);
    }
}
