/*
 * Lifecycle states of a deck: closed, opening, loaded, show starting, running, error.
 */
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Ppt;
using Welnerex.PPTBridge.Rpc;

namespace Welnerex.PPTBridge.Mac.Ppt;

/// <summary>Cykl życia decku.</summary>
internal enum CyklDecku
{
    Closed,
    Opening,
    Loaded,
    ShowStarting,
    ShowRunning,
    Error
}
