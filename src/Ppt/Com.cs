namespace Welnerex.PPTBridge.Ppt;

using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

/// <summary>Wartości MsoTriState dla argumentów COM.</summary>
internal enum MsoTriState
{
    msoTrue = -1,
    msoFalse = 0
}

/// <summary>
/// Późne wiązanie przez IDispatch (<see cref="Type.InvokeMember(string, BindingFlags, Binder?, object?, object?[]?)"/>).
/// Błąd wywołania dociera jako sam <see cref="COMException"/>, bez opakowania w TargetInvocationException.
/// </summary>
internal static class Com
{
    public static object Get(object target, string name) =>
        Invoke(target, name, BindingFlags.GetProperty)!;

    /// <summary>Wartość właściwości albo null, gdy jest pusta lub odczyt kończy się COMException
    /// (np. SlideShowWindow bez pokazu).</summary>
    public static object? GetOrNull(object target, string name)
    {
        try { return Invoke(target, name, BindingFlags.GetProperty); }
        catch (COMException) { return null; }
    }

    public static int GetInt(object target, string name) =>
        Convert.ToInt32(Get(target, name), CultureInfo.InvariantCulture);

    public static string GetString(object target, string name) =>
        Convert.ToString(Get(target, name), CultureInfo.InvariantCulture) ?? string.Empty;

    public static void Set(object target, string name, object? value) =>
        Invoke(target, name, BindingFlags.SetProperty, value);

    public static object? Call(object target, string name, params object?[] args) =>
        Invoke(target, name, BindingFlags.InvokeMethod, args);

    /// <summary>Element kolekcji COM; indeks liczony od 1.</summary>
    public static object Item(object collection, int index) =>
        Invoke(collection, "Item", BindingFlags.InvokeMethod | BindingFlags.GetProperty, index)!;

    /// <summary>Właściwość z argumentem albo metoda (np. View.Player(nazwa)); null, gdy wywołanie
    /// kończy się COMException.</summary>
    public static object? GetOrCall(object target, string name, params object?[] args)
    {
        try { return Invoke(target, name, BindingFlags.InvokeMethod | BindingFlags.GetProperty, args); }
        catch (COMException) { return null; }
    }

    /// <summary>Zwalnia referencję; null i obiekty nie-COM są pomijane.</summary>
    public static void Release(object? target)
    {
        if (target is not null && Marshal.IsComObject(target))
        {
            Marshal.ReleaseComObject(target);
        }
    }

    private static object? Invoke(object target, string name, BindingFlags flags, params object?[] args)
    {
        try
        {
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }
}
