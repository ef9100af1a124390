/*
 * Holds one object with its Type so callers can invoke its methods by name and later dispose of
 * it. Initialize must come first; it stores the pair plus a new GUID id that tags every log line.
 * InvokeMethod looks up public methods on the stored Type. Cleanup calls an optional CleanUp
 * method, releases the runtime callable wrapper if the object is a COM object, and clears the
 * reference, after which IsValid is false.
 */
using System;
using System.Reflection;

namespace FoxServer
{
    [Serializable]
    public class ComObjectWrapper : MarshalByRefObject
    {
        /// <summary>
        /// Null before Initialize and after Cleanup; InvokeMethod and IsValid both test it.
        /// </summary>
        private object _instance;
        /// <summary>
        /// Method lookups use this stored Type, not _instance.GetType().
        /// </summary>
        private Type _type;
        private string _instanceId;

        public override object InitializeLifetimeService()
        {
            // Keep the object alive indefinitely
            return null;
        }

        public void Initialize(object instance, Type type)
        {
            _instance = instance;
            _type = type;
            // A new id on each call, so re-initializing changes the id seen in logs.
            _instanceId = Guid.NewGuid().ToString();
            Logger.LogInfo($"ComObjectWrapper initialized: {_instanceId}");
        }

        public object InvokeMethod(string methodName, object[] parameters)
        {
            try
            {
                if (_instance == null)
                {
                    Logger.LogError($"Instance is null in wrapper {_instanceId}");
                    return null;
                }

                Logger.LogInfo($"Wrapper {_instanceId} invoking: {methodName}");

                // Finds public methods only; an overloaded name throws AmbiguousMatchException,
                // which is logged and rethrown.
                MethodInfo method = _type.GetMethod(methodName);
                if (method == null)
                {
                    Logger.LogWarning($"Method not found: {methodName} in wrapper {_instanceId}");
                    return null;
                }

                // Errors raised inside the method come back wrapped in TargetInvocationException.
                object result = method.Invoke(_instance, parameters);
                Logger.LogInfo($"Wrapper {_instanceId} method {methodName} completed");
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in wrapper {_instanceId} method {methodName}: {ex.Message}");
                throw; // Re-throw to be handled by caller
            }
        }

        public string GetInstanceId()
        {
            return _instanceId;
        }

        public bool IsValid()
        {
            // Reports only whether an instance is held, not whether it still works.
            return _instance != null;
        }

        /// <summary>
        /// A second call finds _instance null and does nothing; no exception escapes.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (_instance != null)
                {
                    Logger.LogInfo($"Cleaning up wrapper {_instanceId}");

                    // Try to call a cleanup method if it exists
                    try
                    {
                        // Looks for a parameterless public method named exactly "CleanUp". If that
                        // method takes parameters, invoking it with null throws and only a warning
                        // is logged.
                        MethodInfo cleanupMethod = _type.GetMethod("CleanUp");
                        if (cleanupMethod != null)
                        {
                            cleanupMethod.Invoke(_instance, null);
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        Logger.LogWarning($"Error in cleanup method for wrapper {_instanceId}: {cleanupEx.Message}");
                    }

                    // Release COM object if applicable
                    if (System.Runtime.InteropServices.Marshal.IsComObject(_instance))
                    {
                        // Decrements the runtime callable wrapper's reference count; non-COM
                        // objects skip this.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(_instance);
                    }

                    // Cleared even when CleanUp failed, so later InvokeMethod calls return null.
                    _instance = null;
                    Logger.LogInfo($"Wrapper {_instanceId} cleaned up successfully");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error cleaning up wrapper {_instanceId}: {ex.Message}");
            }
        }
    }
}
