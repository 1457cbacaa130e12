/*
 * Declares handler thread affinity and the delegate mapping JSON parameters to results.
 */
using System.Text.Json.Nodes;

namespace Welnerex.PPTBridge.Rpc;

public enum ExecutionAffinity
{
    Any,
    SingleThreadedApartment
}

public delegate JsonNode RpcHandler(JsonObject parameters);
