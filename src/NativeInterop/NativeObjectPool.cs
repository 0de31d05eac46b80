/*
 * Owns unmanaged copies of managed interop structures for the span of one native call. Get
 * allocates a block the first time it sees an object and copies the object into that block on
 * every call. This lets a pointer be taken early and refreshed later. ReadBackToManaged copies
 * native changes back into the same objects, and Dispose frees every block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Zenlavo.DigitalSignatureCheck.NativeInterop
{
    class NativeObjectPool : IDisposable
    {
        protected Dictionary<object, IntPtr> Items { get; } = new Dictionary<object, IntPtr>();

        public IntPtr Get(object obj)
        {
            IntPtr ptr;

            // The key is the object itself, so passing the same instance again reuses its block.
            if (!Items.ContainsKey(obj))
            {
                var t = obj.GetType();
                var size = Marshal.SizeOf(obj);

                // cbStruct is special
                var cbStructField = t.GetField("cbStruct");
                if (cbStructField == null)
                    throw new Exception($"AssertError: cbStruct field is missing on type '{t.Name}'");

                // Each object passed here needs a public uint field named cbStruct. It is set to
                // the marshaled size before the first copy, so the native structure carries its
                // own size.
                cbStructField.SetValue(obj, (uint)size);

                ptr = Marshal.AllocHGlobal(size);

                Items[obj] = ptr;
            }
            else
            {
                ptr = Items[obj];
            }

            // Runs on both paths, so a later Get after changing fields pushes the new values into
            // the existing block.
            Marshal.StructureToPtr(obj, ptr, false);

            return ptr;
        }

        /// <summary>
        /// Refreshes the natives values based on the managed ones
        /// </summary>
        public void RefreshNatives()
        {
            foreach (var item in Items)
                Marshal.StructureToPtr(item.Key, item.Value, false);
        }

        public void ReadBackToManaged()
        {
            // Fills the existing managed objects in place, which requires the keys to be class
            // instances with a formatted layout.
            foreach (var item in Items)
                Marshal.PtrToStructure(item.Value, item.Key);
        }

        public void Dispose()
        {
            foreach (var item in Items)
            {
                // DestroyStructure releases memory the marshaler allocated for fields such as
                // strings, and then the block itself is freed.
                Marshal.DestroyStructure(item.Value, item.Key.GetType());
                Marshal.FreeHGlobal(item.Value);
            }
        }
    }
}
