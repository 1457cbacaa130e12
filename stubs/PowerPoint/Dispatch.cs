// Part of the PowerPoint stand-in (POWERPNT.exe, see Program.cs), not PowerPoint: the IDispatch that serves its object model to COM.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.ComWrappers;

namespace PowerPointStandIn;

/// <summary>
/// IDispatch for the object model, by name and reflection over public members (methods and properties, case-insensitive).
/// Written out with ComWrappers instead of ClassInterface(AutoDispatch): under Wine a managed exception thrown through
/// the runtime's own IDispatch (a presentation that fails to open, say) left the call hanging; here every exception is
/// caught in managed code and goes back as DISP_E_EXCEPTION with its message and HRESULT in EXCEPINFO.
/// </summary>
internal sealed unsafe class Dispatch : ComWrappers
{
    public static readonly Dispatch Wrappers = new();
    private static readonly Guid IID_IDispatch = new("00020400-0000-0000-C000-000000000046");
    private const int DISP_E_MEMBERNOTFOUND = unchecked((int)0x80020003), DISP_E_UNKNOWNNAME = unchecked((int)0x80020006),
        DISP_E_EXCEPTION = unchecked((int)0x80020009);
    private const BindingFlags Lookup = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
    /// <summary>
    /// In this stub DISPIDs are handed out in the order names are first asked for, and all object
    /// types share them. In PowerPoint, DISPIDs are fixed by its type library.
    /// </summary>
    private static readonly List<string> Names = [];   // DISPID n is Names[n - 1]
    private static readonly ComInterfaceEntry* Entry = MakeEntry();

    /// <summary>A new reference to the IDispatch of <paramref name="obj"/>.</summary>
    public static IntPtr For(object obj)
    {
        var unk = Wrappers.GetOrCreateComInterfaceForObject(obj, CreateComInterfaceFlags.None);
        try { Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unk, in IID_IDispatch, out var dispatch)); return dispatch; }
        finally { Marshal.Release(unk); }
    }

    protected override ComInterfaceEntry* ComputeVtables(object obj, CreateComInterfaceFlags flags, out int count)
    {
        count = 1;
        return Entry;
    }

    protected override object CreateObject(IntPtr externalComObject, CreateObjectFlags flags) => throw new NotSupportedException();
    protected override void ReleaseObjects(IEnumerable objects) => throw new NotSupportedException();

    private static ComInterfaceEntry* MakeEntry()
    {
        var vtable = (IntPtr*)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(Dispatch), IntPtr.Size * 7);
        GetIUnknownImpl(out vtable[0], out vtable[1], out vtable[2]);
        vtable[3] = (IntPtr)(delegate* unmanaged<IntPtr, uint*, int>)&GetTypeInfoCount;
        vtable[4] = (IntPtr)(delegate* unmanaged<IntPtr, uint, uint, IntPtr*, int>)&GetTypeInfo;
        vtable[5] = (IntPtr)(delegate* unmanaged<IntPtr, Guid*, IntPtr*, uint, uint, int*, int>)&GetIDsOfNames;
        vtable[6] = (IntPtr)(delegate* unmanaged<IntPtr, int, Guid*, uint, ushort, DispParams*, IntPtr, ExcepInfo*, uint*, int>)&Invoke;
        var entry = (ComInterfaceEntry*)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(Dispatch), sizeof(ComInterfaceEntry));
        entry->IID = IID_IDispatch;
        entry->Vtable = (IntPtr)vtable;
        return entry;
    }

    [UnmanagedCallersOnly]
    private static int GetTypeInfoCount(IntPtr self, uint* count) { *count = 0; return 0; }

    [UnmanagedCallersOnly]
    private static int GetTypeInfo(IntPtr self, uint index, uint lcid, IntPtr* info) { *info = 0; return unchecked((int)0x80004001); }

    [UnmanagedCallersOnly]
    private static int GetIDsOfNames(IntPtr self, Guid* riid, IntPtr* names, uint count, uint lcid, int* ids)
    {
        // In this stub every name after the first gets -1, and the call as a whole returns
        // DISP_E_UNKNOWNNAME. PowerPoint's dispatch resolves named arguments.
        for (var i = 1; i < count; i++) ids[i] = -1;   // named arguments are not served
        var name = Marshal.PtrToStringUni(names[0])!;
        var type = ComInterfaceDispatch.GetInstance<object>((ComInterfaceDispatch*)self).GetType();
        if (type.GetMember(name, Lookup).Length == 0) { ids[0] = -1; return DISP_E_UNKNOWNNAME; }
        lock (Names)
        {
            var at = Names.FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (at < 0) { Names.Add(name); at = Names.Count - 1; }
            ids[0] = at + 1;
        }
        return count > 1 ? DISP_E_UNKNOWNNAME : 0;
    }

    [UnmanagedCallersOnly]
    private static int Invoke(IntPtr self, int dispId, Guid* riid, uint lcid, ushort flags, DispParams* parameters, IntPtr result, ExcepInfo* error, uint* argError)
    {
        try
        {
            var target = ComInterfaceDispatch.GetInstance<object>((ComInterfaceDispatch*)self);
            string name;
            lock (Names) { if (dispId < 1 || dispId > Names.Count) return DISP_E_MEMBERNOTFOUND; name = Names[dispId - 1]; }
            var args = new object?[parameters->cArgs];   // VARIANTs come last argument first
            for (var i = 0; i < args.Length; i++)
                args[i] = Marshal.GetObjectForNativeVariant(parameters->rgvarg + (args.Length - 1 - i) * (8 + 2 * IntPtr.Size));
            var type = target.GetType();
            object? value = null;
            if ((flags & 12) != 0)   // DISPATCH_PROPERTYPUT(REF): the value is the last argument
            {
                if (type.GetProperty(name, Lookup) is not { SetMethod.IsPublic: true } property) return DISP_E_MEMBERNOTFOUND;
                property.SetValue(target, To(args[^1], property.PropertyType));
            }
            else if (type.GetMethods().FirstOrDefault(m => !m.IsSpecialName && m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                         && m.GetParameters().Length == args.Length) is { } method)
                value = method.Invoke(target, method.GetParameters().Select((p, i) => To(args[i], p.ParameterType)).ToArray());
            else if (args.Length == 0 && type.GetProperty(name, Lookup) is { GetMethod.IsPublic: true } property)
                value = property.GetValue(target);
            else return DISP_E_MEMBERNOTFOUND;

            if (result == 0) return 0;
            if (value is null) Marshal.WriteInt16(result, 0);   // VT_EMPTY
            else if (value.GetType().Namespace == typeof(Dispatch).Namespace)
            {
                Marshal.WriteInt16(result, 9);   // VT_DISPATCH
                Marshal.WriteIntPtr(result, 8, For(value));
            }
            else Marshal.GetNativeVariantForObject(value, result);
            return 0;
        }
        catch (Exception e)
        {
            if (e is TargetInvocationException { InnerException: { } inner }) e = inner;
            if (error != null)
            {
                *error = default;
                error->bstrSource = Marshal.StringToBSTR("PowerPoint");
                error->bstrDescription = Marshal.StringToBSTR(e.Message);
                error->scode = e.HResult;
            }
            return DISP_E_EXCEPTION;
        }
    }

    private static object? To(object? value, Type type) =>
        value is null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

    private struct DispParams { public IntPtr rgvarg, rgdispidNamedArgs; public uint cArgs, cNamedArgs; }

    private struct ExcepInfo
    {
        public ushort wCode, wReserved;
        public IntPtr bstrSource, bstrDescription, bstrHelpFile;
        public uint dwHelpContext;
        public IntPtr pvReserved, pfnDeferredFillIn;
        public int scode;
    }
}
