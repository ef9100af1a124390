/*
 * Bind the locked base wrapper to the x64 and x86 adapters; the base constructor calls
 * CreateInstance, so each new wrapper builds its own adapter.
 */
using Interop.vfp101.x64;
using Interop.vfp101.x86;
using FoxServer;

namespace FoxServer
{
    public class VFP101x64Instance : BaseVFPInstance<VFP101x64Adapter>
    {
        protected override VFP101x64Adapter CreateInstance()
        {
            return new VFP101x64Adapter();
        }
    }

    public class VFP101x86Instance : BaseVFPInstance<VFP101x86Adapter>
    {
        protected override VFP101x86Adapter CreateInstance()
        {
            return new VFP101x86Adapter();
        }
    }
}
