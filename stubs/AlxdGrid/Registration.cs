// Stand-in for the grid engine's COM server registration, which Mono has no way to do: it makes the
// engine's CLSID creatable and hands every engine object out as a COM pointer that Mono wraps in a
// real RCW, so that callers can release it with Marshal.FinalReleaseComObject (../shared/NOTES.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AlxdGrid
{
    public static class Registration
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryInterfaceFunction(IntPtr self, ref Guid iid, out IntPtr result);

        private static readonly QueryInterfaceFunction QueryInterface = CopyingQueryInterface;
        private static readonly IntPtr QueryInterfacePointer = Marshal.GetFunctionPointerForDelegate(QueryInterface);
        private static readonly Dictionary<IntPtr, IntPtr> Copies = new Dictionary<IntPtr, IntPtr>();
        private static readonly Dictionary<IntPtr, IntPtr> Originals = new Dictionary<IntPtr, IntPtr>();
        // Every object handed out stays alive, so that no interface pointer of Mono's is ever reused.
        private static readonly HashSet<object> Served = new HashSet<object>();

        /// <summary>
        /// Makes the engine's CLSID creatable, as installing the engine would.
        /// </summary>
        public static void Register()
        {
            Type type = Type.GetTypeFromCLSID(new Guid("0DA62DC9-B4C4-495B-A819-FD451C346A1F"));
            Hashtable factories = (Hashtable) typeof(ExtensibleClassFactory).GetField("hashtable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            factories[type] = new ObjectCreationDelegate(aggregator => Serve(new GridApplication()));
        }

        private static IntPtr Serve(object managed)
        {
            Served.Add(managed);
            return Copy(Marshal.GetIUnknownForObject(managed), 3);
        }

        /// <summary>
        /// A fresh RCW for the engine's object, made on each return so that none is kept.
        /// </summary>
        internal static T Wrap<T>(object managed)
        {
            return (T) Marshal.GetObjectForIUnknown(Serve(managed));
        }

        /// <summary>
        /// The engine's own object behind a value that a caller handed in.
        /// </summary>
        internal static T Unwrap<T>(object value)
        {
            if (!Marshal.IsComObject(value)) return (T) value;
            return (T) Marshal.GetObjectForIUnknown(Originals[Marshal.GetIUnknownForObject(value)]);
        }

        /// <summary>
        /// The same two words as Mono's interface pointer, with a vtable whose QueryInterface hands
        /// out such copies too. One copy per pointer.
        /// </summary>
        private static IntPtr Copy(IntPtr original, int slots)
        {
            IntPtr copy;
            if (Copies.TryGetValue(original, out copy)) return copy;
            IntPtr vtable = Marshal.AllocHGlobal(slots * IntPtr.Size);
            IntPtr source = Marshal.ReadIntPtr(original);
            Marshal.WriteIntPtr(vtable, QueryInterfacePointer);
            for (int i = 1; i < slots; i++)
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.ReadIntPtr(source, i * IntPtr.Size));
            copy = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteIntPtr(copy, vtable);
            Marshal.WriteIntPtr(copy, IntPtr.Size, Marshal.ReadIntPtr(original, IntPtr.Size));
            Copies[original] = copy;
            Originals[copy] = original;
            return copy;
        }

        private static int CopyingQueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
        {
            int hr = Marshal.QueryInterface(Originals[self], ref iid, out result);
            if (hr != 0) return hr;
            Guid wanted = iid;
            // IUnknown has 3 slots, IDispatch 7, and an engine interface 3 more than its methods.
            Type engineInterface = typeof(Registration).Assembly.GetTypes().FirstOrDefault(t => t.IsInterface && t.GUID == wanted);
            int slots = engineInterface != null ? 3 + engineInterface.GetMethods().Length : wanted == IDispatch ? 7 : 3;
            result = Copy(result, slots);
            return 0;
        }

        private static readonly Guid IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
    }
}
