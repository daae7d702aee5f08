/*
 * Gives the native exception_ptr an 8-byte managed layout and routes its copy and destroy
 * operations to Module1 functions that take raw pointers to it.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct exception_ptr
    {
        [SpecialName]
        public static unsafe void Copy(exception_ptr* destination, exception_ptr* source)
        {
            Module1.__ExceptionPtrCopy(destination, source);
        }

        [SpecialName]
        public static unsafe void Destroy(exception_ptr* target)
        {
            Module1.__ExceptionPtrDestroy(target);
        }
    }
}
