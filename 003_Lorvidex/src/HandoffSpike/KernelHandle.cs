/*
 * Owns a native handle, treating zero or -1 as invalid, and closes it through
 * ProcessNative.CloseHandle on release.
 */
using Microsoft.Win32.SafeHandles;

namespace Lorvidex.HandoffSpike
{
    internal sealed class KernelHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal KernelHandle() : base(true) { }
        protected override bool ReleaseHandle()
        {
            return ProcessNative.CloseHandle(handle);
        }
    }
}
