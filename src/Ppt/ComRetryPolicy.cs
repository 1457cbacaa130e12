namespace Welnerex.PPTBridge.Ppt;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Welnerex.PPTBridge.Rpc;

/// <summary>
/// Ponawia wywołania COM, które zajęty PowerPoint odrzuca (RPC_E_CALL_REJECTED,
/// RPC_E_SERVERCALL_RETRYLATER), z rosnącą przerwą i w ograniczonym czasie; potem POWERPOINT_BUSY.
/// Każdy inny wyjątek przechodzi bez zmian.
/// </summary>
internal static class ComRetryPolicy
{
    private const int RPC_E_CALL_REJECTED = unchecked((int)0x80010001);
    private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);
    private const int PierwszaPrzerwaMs = 50;
    private const int MaksPrzerwaMs = 500;
    /// <summary>Jak długo odrzucenie liczy się jako „niedawne”.</summary>
    private const long OknoOdrzucenMs = 5000;

    /// <summary>Łączny czas ponawiania jednego wywołania.</summary>
    internal static int LimitMs = 5000;

    private static readonly Queue<long> Odrzucenia = new();

    public static void Execute(Action call, string operation) =>
        Execute(() => { call(); return 0; }, operation);

    public static T Execute<T>(Func<T> call, string operation)
    {
        var zegar = Stopwatch.StartNew();
        var przerwa = PierwszaPrzerwaMs;
        while (true)
        {
            try
            {
                return call();
            }
            catch (COMException ex) when (ex.HResult is RPC_E_CALL_REJECTED or RPC_E_SERVERCALL_RETRYLATER)
            {
                ZapiszOdrzucenie();
                // The limit counts the pause about to be taken, so the whole call never runs past
                // LimitMs because of sleeping.
                if (zegar.ElapsedMilliseconds + przerwa > LimitMs)
                {
                    throw new RpcException(ErrorCodes.PowerPointBusy.Name, ErrorCodes.PowerPointBusy.Value,
                        $"PowerPoint odrzuca {operation} od {zegar.ElapsedMilliseconds} ms: 0x{ex.HResult:X8} {ex.Message}",
                        true, new JsonObject { ["operation"] = operation }, ex);
                }

                Thread.Sleep(przerwa);
                przerwa = Math.Min(przerwa * 2, MaksPrzerwaMs);
            }
        }
    }

    /// <summary>Liczba odrzuceń z ostatnich kilku sekund; health raportuje BUSY, dopóki jest &gt; 0.</summary>
    public static int RecentRejectionCount()
    {
        lock (Odrzucenia)
        {
            var teraz = Environment.TickCount64;
            while (Odrzucenia.Count > 0 && teraz - Odrzucenia.Peek() > OknoOdrzucenMs)
            {
                Odrzucenia.Dequeue();
            }

            return Odrzucenia.Count;
        }
    }

    private static void ZapiszOdrzucenie()
    {
        lock (Odrzucenia)
        {
            Odrzucenia.Enqueue(Environment.TickCount64);
        }
    }
}
