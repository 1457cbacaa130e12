using System.Collections.Concurrent;
using Welnerex.PPTBridge.Diagnostics;

namespace Welnerex.PPTBridge.Mac;

/// <summary>Kolejka zadań: wątek wywołujący <see cref="Run"/> wykonuje je po kolei, a błędy
/// pojedynczych zadań trafiają do dziennika.</summary>
internal sealed class Kolejka
{
    private readonly BlockingCollection<Action> _zadania = new();

    /// <summary>
    /// Post after Stop throws InvalidOperationException from BlockingCollection.
    /// </summary>
    public void Post(Action zadanie) => _zadania.Add(zadanie);
    public void Stop() => _zadania.CompleteAdding();

    public void Run()
    {
        // Blocks until a task arrives. After Stop it drains the remaining tasks, then returns.
        foreach (var zadanie in _zadania.GetConsumingEnumerable())
        {
            // A failing task is logged and the loop moves on to the next one.
            try { zadanie(); }
            catch (Exception ex) { EventLog.Error("QUEUE_TASK_FAILED", ex.ToString()); }
        }
    }
}
