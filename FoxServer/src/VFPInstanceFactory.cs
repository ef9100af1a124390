/*
 * Chooses a concrete wrapper type for a tier, caches that choice per tier, and builds a fresh
 * instance by reflection on every call, so each call gets its own adapter. Construction errors are
 * logged and rethrown wrapped, with the tier in the message.
 */
using System;
using System.Collections.Concurrent;
using FoxServer;

namespace FoxServer
{
    public class VFPInstanceFactory
    {
        /// <summary>
        /// A ConcurrentDictionary, so reads outside the lock are safe beside a write inside it; the
        /// lock only keeps the type from being computed twice.
        /// </summary>
        private static ConcurrentDictionary<PatreonTier, Type> _instanceTypes = new ConcurrentDictionary<PatreonTier, Type>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Read once when the class is initialised; it decides the Enterprise choice.
        /// </summary>
        private static readonly bool _is64BitProcess = Environment.Is64BitProcess;
        /// <summary>
        /// Used only in the console message below.
        /// </summary>
        static int _instanceCount = 0;
        public static IVFPInstance CreateInstance(PatreonTier tier)
        {
            Logger.LogInfo($"Creating VFP instance for tier: {tier}");
            _instanceCount++;

            try
            {
                if (!_instanceTypes.ContainsKey(tier))
                {
                    lock (_lock)
                    {
                        if (!_instanceTypes.ContainsKey(tier))
                        {
                            _instanceTypes[tier] = GetInstanceTypeForTier(tier);
                        }
                    }
                }

                // Runs the public parameterless constructor, whose base constructor builds the
                // adapter; an exception there reaches the catch wrapped in a
                // TargetInvocationException.
                IVFPInstance instance = (IVFPInstance)Activator.CreateInstance(_instanceTypes[tier]);
                Logger.LogInfo($"VFP instance created successfully for tier: {tier}");
                Console.WriteLine($"POLICIA: Creando la instancia {_instanceCount} de VFP");
                return instance;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error creating VFP instance: {ex.Message}");
                // The original exception stays as the inner exception.
                throw new Exception($"Failed to create VFP instance for tier {tier}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Free and Symbolic give VFP9Instance; Community, Starter and Professional give the x86
        /// wrapper; Enterprise gives the x64 wrapper only in a 64-bit process. Any other value
        /// falls back to VFP9Instance.
        /// </summary>
        private static Type GetInstanceTypeForTier(PatreonTier tier)
        {
            switch (tier)
            {
                case PatreonTier.Free:
                case PatreonTier.Symbolic:
                    return typeof(VFP9Instance);
                case PatreonTier.Community:
                case PatreonTier.Starter:
                case PatreonTier.Professional:
                    return typeof(VFP101x86Instance);
                case PatreonTier.Enterprise:
                    // Para Enterprise, usar x64 si el proceso actual es de 64 bits, sino usar x86
                    return _is64BitProcess ? typeof(VFP101x64Instance) : typeof(VFP101x86Instance);
                default:
                    return typeof(VFP9Instance);
            }
        }

        /// <summary>
        /// Forgets only the tier-to-type map; existing instances keep running, and the next
        /// CreateInstance recomputes the type.
        /// </summary>
        public static void ClearCache()
        {
            lock (_lock)
            {
                _instanceTypes.Clear();
            }
        }
    }
}
