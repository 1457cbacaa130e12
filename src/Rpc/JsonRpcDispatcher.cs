/*
 * Holds the table of callable method names, each with an execution affinity and handler, and
 * converts one NDJSON line into a validated ParsedRequest or throws RpcException with a JSON-RPC
 * error code. Register and lookup share one ordinal dictionary; Parse is static and touches no
 * registered state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge.Rpc;

public sealed record RpcMethod(string Name, ExecutionAffinity Affinity, RpcHandler Handler);

public sealed class JsonRpcDispatcher
{
    /// <summary>
    /// Ordinal comparison makes method names case-sensitive.
    /// </summary>
    private readonly Dictionary<string, RpcMethod> _methods = new(StringComparer.Ordinal);

    /// <summary>
    /// Registering an existing name replaces its entry instead of throwing.
    /// </summary>
    public void Register(string name, ExecutionAffinity affinity, RpcHandler handler)
        => _methods[name] = new RpcMethod(name, affinity, handler);

    public bool Knows(string method) => _methods.ContainsKey(method);
    public RpcMethod? Find(string method) => _methods.TryGetValue(method, out var m) ? m : null;
    public IReadOnlyCollection<string> MethodNames => _methods.Keys;

    /// <summary>Parsuje linię ramki na obiekt. Błąd ⇒ <see cref="RpcException"/> (ParseError/InvalidRequest/InvalidParams).</summary>
    public static ParsedRequest Parse(string line)
    {
        JsonObject root;
        try
        {
            // Invalid JSON, a literal null and a non-object such as an array all end up in the
            // catch below and become ParseError.
            root = JsonNode.Parse(line)?.AsObject()
                   ?? throw new JsonException("Oczekiwano obiektu JSON.");
        }
        catch (Exception ex)
        {
            throw new RpcException(ErrorCodes.ParseError.Name, ErrorCodes.ParseError.Value, ex.Message);
        }

        // A missing or non-string "jsonrpc" gives null and is rejected the same as a wrong version.
        var jsonrpc = root["jsonrpc"] is JsonValue jv && jv.TryGetValue<string>(out var j) ? j : null;
        if (jsonrpc != "2.0")
            throw new RpcException(ErrorCodes.InvalidRequest.Name, ErrorCodes.InvalidRequest.Value,
                $"Oczekiwano jsonrpc=\"2.0\", otrzymano \"{jsonrpc}\".");

        var method = root["method"] is JsonValue mv && mv.TryGetValue<string>(out var m) ? m : null;
        if (string.IsNullOrEmpty(method))
            throw new RpcException(ErrorCodes.InvalidRequest.Name, ErrorCodes.InvalidRequest.Value,
                "Brak pola \"method\".");

        // Only integers fitting in a long are taken; a string id or 1.5 leaves Id null.
        long? id = null;
        if (root["id"] is JsonValue idv && idv.TryGetValue<long>(out var n))
            id = n;

        // A missing "params" becomes an empty object, so handlers never see null; params that are not
        // an object (a positional array) are INVALID_PARAMS.
        JsonObject parameters = root["params"] is { } p
            ? p as JsonObject ?? throw RpcException.InvalidParams("Oczekiwano \"params\" jako obiektu JSON.")
            : new JsonObject();

        // Read under the same rule as id, so a non-integer expiry is treated as absent.
        long? wygasaPoMs = null;
        if (root["wygasaPoMs"] is JsonValue wv && wv.TryGetValue<long>(out var w))
            wygasaPoMs = w;

        return new ParsedRequest(id, method, parameters, wygasaPoMs);
    }
}

public readonly record struct ParsedRequest(
    long? Id,
    string Method,
    JsonObject Params,
    long? WygasaPoMs = null);
