using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Welnerex.PPTBridge.Rpc;

/// Budowanie komunikatow JSON-RPC 2.0: odpowiedzi, bledow i powiadomien.
/// Komunikaty sa serializowane bez wciec, jeden obiekt w jednej linii.
public static class JsonRpc {
    public const string Version = "2.0";

    // Jawny TypeInfoResolver oparty na refleksji.
    public static readonly JsonSerializerOptions Options = new() {
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// A null result becomes {}, so a success response always carries "result".
    /// </summary>
    public static JsonObject Result(long id, JsonNode? result) => new() {
        ["jsonrpc"] = Version,
        ["id"] = id,
        ["result"] = result ?? new JsonObject(),
    };

    /// Odpowiedz bledu; <c>id</c> jest <c>null</c>, gdy identyfikatora zadania nie ma.
    public static JsonObject Error(long? id, RpcException error) => new() {
        ["jsonrpc"] = Version,
        ["id"] = id,
        ["error"] = new JsonObject {
            ["code"] = error.NumericCode,
            ["message"] = error.Code,
            ["data"] = new JsonObject {
                ["code"] = error.Code,
                ["params"] = error.Params,
                ["retryable"] = error.Retryable,
                ["debugMessage"] = error.DebugMessage,
            }
        },
    };

    /// Powiadomienie bez „id” — nie oczekuje odpowiedzi.
    public static JsonObject Notification(string method, JsonObject parameters) => new() {
        ["jsonrpc"] = Version,
        ["method"] = method,
        ["params"] = parameters,
    };
}
