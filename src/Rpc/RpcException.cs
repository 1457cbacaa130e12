/*
 * Carries one client-facing error. The constructor stores the code name, numeric code, retryable
 * flag, params and debug message, and JsonRpc.Error copies them into the response. The base
 * Exception message joins code and debug message for local logs.
 */
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge.Rpc;

/// Blad zwracany klientowi jako odpowiedz JSON-RPC: kod liczbowy plus data.{code, params, retryable, debugMessage}.
/// INTERNAL_ERROR jest ostatnim wyborem, nie pierwszym.
public sealed class RpcException : Exception {
    public string Code { get; }
    public int NumericCode { get; }
    public bool Retryable { get; }
    public JsonObject Params { get; }
    public string DebugMessage { get; }

    public RpcException(string code, int numericCode, string debugMessage,
                        bool retryable = false, JsonObject? parameters = null,
                        Exception? inner = null)
        : base($"{code}: {debugMessage}", inner) {
        Code = code;
        NumericCode = numericCode;
        Retryable = retryable;
        DebugMessage = debugMessage;
        // A missing argument becomes an empty JsonObject, so JsonRpc.Error always writes an object
        // under data.params, never null.
        Params = parameters ?? new JsonObject();
    }

    public static RpcException MethodNotFound(string method) =>
        new(ErrorCodes.MethodNotFound.Name, ErrorCodes.MethodNotFound.Value, $"Nieznana metoda: {method}");

    public static RpcException InvalidParams(string detail) =>
        new(ErrorCodes.InvalidParams.Name, ErrorCodes.InvalidParams.Value, detail);

    /// <summary>
    /// ex.ToString() includes the exception type and stack trace, and JsonRpc.Error sends all of it
    /// to the client as data.debugMessage.
    /// </summary>
    public static RpcException Internal(Exception ex) =>
        new(ErrorCodes.InternalError.Name, ErrorCodes.InternalError.Value, ex.ToString(), inner: ex);
}
