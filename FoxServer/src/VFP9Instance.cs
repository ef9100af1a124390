/*
 * Binds the base wrapper to VFP9Adapter, built by the base constructor through CreateInstance.
 */
using FoxServer;
using Interop.vfp9;

namespace FoxServer
{
    public class VFP9Instance : BaseVFPInstance<VFP9Adapter>
    {
        protected override VFP9Adapter CreateInstance()
        {
            return new VFP9Adapter();
        }
    }
}
