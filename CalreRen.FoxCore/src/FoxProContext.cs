/*
 * Calls methods by name on an application object at run time through reflection, so no
 * compile-time binding to that object is needed. Subclasses must set _foxApp and _type before
 * either helper runs, because both dispatch through _type.InvokeMember against _foxApp. The two
 * helpers differ only in what they return and in how a failure reaches the caller. The interfaces
 * below declare the license service and the application surface used by the rest of the program.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace CalreRen.FoxCore
{
    public abstract class FoxProContext
    {
        /// <summary>
        /// Target instance for every late-bound call; it must be an instance of _type, or
        /// InvokeMember fails.
        /// </summary>
        protected object _foxApp;
        protected System.Type _type;

        /// <summary>
        /// Invokes a method and discards its result; a null parameters array means the method is
        /// called with no arguments.
        /// </summary>
        protected void ExecuteVoidMethod(string cMethod, object[] parameters = null)
        {
            try
            {
                // NonPublic is included, so non-public instance methods are found as well as
                // public ones.
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod;
                _type.InvokeMember(cMethod, flags, null, _foxApp, parameters);
            }
            catch (Exception ex)
            {
                // The caller sees the runtime's own error, as with the early-bound wrappers.
                ExceptionDispatchInfo.Capture(ex.InnerException ?? ex).Throw();
            }
        }
        /// <summary>
        /// Same lookup as ExecuteVoidMethod, but it returns the invoked method's result, and its
        /// failures reach the caller in a different form.
        /// </summary>
        protected object ExecuteMethod(string cMethod, object[] parameters = null)
        {
            try
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod;
                return _type.InvokeMember(cMethod, flags, null, _foxApp, parameters);
            }
            catch (Exception ex)
            {
                // InvokeMember wraps the runtime's error; its message and stack trace are kept.
                Exception cause = ex.InnerException ?? ex;
                // Unlike ExecuteVoidMethod, every failure becomes a plain Exception, so callers
                // can only tell causes apart through InnerException.
                throw new Exception($"Error: {cause.Message}", cause);
            }

        }
    }

    // Interfaces adicionales
    public interface ILicenseService
    {
        PatreonTier Tier { get; }
        int MaxDailyTasks { get; }
        int DailyTaskCount { get; }
        DateTime LastTaskReset { get; }
        System.Threading.Tasks.Task<bool> ValidateLicense();
        bool CanProcessTask();
        void IncrementTaskCount();
    }

    public interface IVFPApplication
    {
        void SetVar(string varName, object value);
        object Eval(string expression);
        void DoCmd(string command);
        void Quit();
        object GetInstance();
    }
}
