/*
 * Copies a native array of structures into a managed array, reading count elements at a stride of
 * Marshal.SizeOf(T) from basePtr. For example, count 3 with a 24-byte element reads offsets 0, 24
 * and 48, and count 0 reads nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlavo.DigitalSignatureCheck.NativeInterop
{

    static class NativeHelper
    {
        public static T[] ArrayToManaged<T>(IntPtr basePtr, uint count)
        {
            var elementSize = Marshal.SizeOf(typeof(T));
            var rv = new T[count];
            for (long i = 0; i < count; i++)
            {
                rv[i] = (T)Marshal.PtrToStructure(
                    new IntPtr(basePtr.ToInt64() + i * elementSize),
                    typeof(T));
            }
            return rv;
        }
    }
}
