/*
 * Wraps Visual FoxPro automation server objects behind IVFPApplication so callers can run FoxPro
 * commands, set variables and evaluate expressions without knowing which server build is loaded.
 * VFPApplicationFactory maps an integer version to one of seven wrapper classes, and each wrapper
 * either starts a new server object when given a null context or adopts the object passed in.
 * SetVar, Eval and DoCmd forward straight to the server: VFP9Application calls by method name
 * through helpers inherited from FoxProContext, and the others call through typed interop
 * interfaces. Quit must be the last call, because it shuts the server down, drops the wrapper's
 * reference and forces a collection so the COM object is released.
 */
using System;
using System.Runtime.InteropServices;

namespace CalreRen.FoxCore
{
    /// <summary>
    /// Unlike the other wrappers, it keeps the server in fields inherited from FoxProContext and
    /// invokes members by name, so no cast is made on a supplied context.
    /// </summary>
    public class VFP9Application : FoxProContext, IVFPApplication
    {
        /// <summary>
        /// True only when the factory's runtimeMode string is exactly "dll"; the comparison is
        /// case-sensitive, so "DLL" gives false.
        /// </summary>
        private bool _isDllMode;

        /// <summary>
        /// Late-bound wrapper: a null context starts a new VFP 9 instance, any other context is
        /// used as it is.
        /// </summary>
        public VFP9Application(object context, bool isDllMode)
        {
            _isDllMode = isDllMode;
            // A non-null context is kept as it is, whatever its type; no type check happens at
            // this point.
            _foxApp = context ?? new Interop.vfp9.FoxApplicationClass();
            // Taken from the object actually stored, so for a supplied context it is that object's
            // own type rather than FoxApplicationClass.
            _type = _foxApp.GetType();
        }

        public void SetVar(string varName, object value)
        {
            // Both arguments travel in one object array in the order name, value, the same order
            // the typed wrappers pass to the server's SetVar.
            ExecuteVoidMethod("SetVar", new object[] { varName, value });
        }

        public object Eval(string expression)
        {
            // Returns whatever ExecuteMethod yields for the server's Eval, unconverted, so callers
            // cast the result themselves.
            return ExecuteMethod("Eval", new object[] { expression });
        }

        public void DoCmd(string command)
        {
            ExecuteVoidMethod("DoCmd", new object[] { command });
        }

        /// <summary>
        /// Same shutdown sequence as the other wrappers, and a no-op once the field is null.
        /// </summary>
        public void Quit()
        {
            // The finally block below is what nulls the field, so a second Quit stops at this
            // check.
            if (_foxApp == null) return;
            try
            {
                // The four commands run in this order through this class's own DoCmd, with QUIT
                // last so the server ends only after clearing and closing; a COMException from any
                // of them skips the commands after it.
                DoCmd("CLEAR ALL");
                DoCmd("CLOSE ALL");
                DoCmd("CLOSE DATABASES ALL");
                DoCmd("QUIT");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Only on a COMException is the runtime callable wrapper's reference count
                // decremented here; on success the reference is left to the collection in finally.
                // Exceptions of other types are not caught, but the finally block still runs
                // before they propagate.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_foxApp);
            }
            finally
            {
                // Nulling the field before collecting removes this wrapper's reference to the
                // server, so the collection that follows can reclaim it.
                _foxApp = null;
                // Collect first, then WaitForPendingFinalizers: finalizers queued by the
                // collection, including those that release COM references, finish before Quit
                // returns.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Returns the raw server object, or null once Quit has run.
        /// </summary>
        public object GetInstance()
        {
            return _foxApp;
        }
    }

    /// <summary>
    /// Typed against the vfp101.x86 interop interface; the wrappers for vfp100 and vfp102 in both
    /// bitnesses repeat this pattern and differ only in the interop namespace.
    /// </summary>
    public class VFP101x86Application : IVFPApplication
    {
        private Interop.vfp101.x86.FoxApplication _foxApp;
        private bool _isDllMode;

        public VFP101x86Application(object context, bool isDllMode)
        {
            _isDllMode = isDllMode;
            // A non-null context is cast to the interop interface, so an object of another type
            // throws InvalidCastException here rather than on a later call.
            if (context == null)
                _foxApp = new Interop.vfp101.x86.FoxApplicationClass();
            else
                _foxApp = (Interop.vfp101.x86.FoxApplication)context;
        }

        public void SetVar(string varName, object value)
        {
            // The interop method takes the value by ref, so the parameter's local copy is passed
            // and anything the server writes back is not seen by the caller.
            _foxApp.SetVar(varName, ref value);
        }

        public object Eval(string expression)
        {
            // The server's result comes back as object with no conversion.
            return _foxApp.Eval(expression);
        }

        public void DoCmd(string command)
        {
            // After Quit the field is null, so this and the other forwarding calls throw
            // NullReferenceException.
            _foxApp.DoCmd(command);
        }

        public void Quit()
        {
            if (_foxApp == null) return;
            try
            {
                // Always try to clean up, regardless of dll mode
                _foxApp.DoCmd("CLEAR ALL");
                _foxApp.DoCmd("CLOSE ALL");
                _foxApp.DoCmd("CLOSE DATABASES ALL");
                _foxApp.DoCmd("QUIT");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // If the object is already in a bad state, skip cleanup and just release
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_foxApp);
            }
            finally
            {
                // Always nullify, Force garbage collection, Wait for finalizers
                _foxApp = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Returns the typed server object as object, or null after Quit.
        /// </summary>
        public object GetInstance()
        {
            return _foxApp;
        }
    }

    /// <summary>
    /// Same as VFP101x86Application but bound to the vfp101.x64 interop interface; the factory
    /// picks it for version 5.
    /// </summary>
    public class VFP101x64Application : IVFPApplication
    {
        private Interop.vfp101.x64.FoxApplication _foxApp;
        private bool _isDllMode;

        public VFP101x64Application(object context, bool isDllMode)
        {
            _isDllMode = isDllMode;
            // The same null-or-cast rule applies: null starts a new x64 server, anything else must
            // cast to the x64 interface.
            if (context == null)
                _foxApp = new Interop.vfp101.x64.FoxApplicationClass();
            else
                _foxApp = (Interop.vfp101.x64.FoxApplication)context;
        }

        public void SetVar(string varName, object value)
        {
            _foxApp.SetVar(varName, ref value);
        }

        public object Eval(string expression)
        {
            return _foxApp.Eval(expression);
        }

        public void DoCmd(string command)
        {
            _foxApp.DoCmd(command);
        }

        public void Quit()
        {
            if (_foxApp == null) return;
            try
            {
                // Always try to clean up, regardless of dll mode
                _foxApp.DoCmd("CLEAR ALL");
                _foxApp.DoCmd("CLOSE ALL");
                _foxApp.DoCmd("CLOSE DATABASES ALL");
                _foxApp.DoCmd("QUIT");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // If the object is already in a bad state, skip cleanup and just release
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_foxApp);
            }
            finally
            {
                // Always nullify, Force garbage collection, Wait for finalizers
                _foxApp = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        public object GetInstance()
        {
            return _foxApp;
        }
    }

    /// <summary>
    /// Versions after 1 come in x86/x64 pairs: 2 and 3 give the VFP100 wrappers, 4 and 5 the VFP101
    /// wrappers, 6 and 7 the VFP102 wrappers.
    /// </summary>
    public static class VFPApplicationFactory
    {
        /// <summary>
        /// Example: CreateApplication(5, null, "dll") builds a new VFP101x64Application with
        /// isDllMode true, while CreateApplication(5, null, "DLL") builds the same class with
        /// isDllMode false; the default "exe" also gives false.
        /// </summary>
        public static IVFPApplication CreateApplication(int version, object context = null, string runtimeMode = "exe")
        {
            switch (version)
            {
                case 1:
                    // The context argument is passed through unchanged, so a null context here
                    // means a new server is started by the wrapper's constructor.
                    return new VFP9Application(context, runtimeMode == "dll");
                case 2:
                    return new VFP100x86Application(context, runtimeMode == "dll");
                case 3:
                    return new VFP100x64Application(context, runtimeMode == "dll");
                case 4:
                    return new VFP101x86Application(context, runtimeMode == "dll");
                case 5:
                    return new VFP101x64Application(context, runtimeMode == "dll");
                case 6:
                    return new VFP102x86Application(context, runtimeMode == "dll");
                case 7:
                    return new VFP102x64Application(context, runtimeMode == "dll");
                // Any other version, such as 0, 8 or a negative number, falls back to the VFP 9
                // wrapper rather than throwing.
                default:
                    return new VFP9Application(context, runtimeMode == "dll");
            }
        }
    }

    /// <summary>
    /// Bound to the vfp100.x86 interop interface and chosen by the factory for version 2.
    /// </summary>
    public class VFP100x86Application : IVFPApplication
    {
        private Interop.vfp100.x86.FoxApplication _foxApp;
        private bool _isDllMode;

        public VFP100x86Application(object context, bool isDllMode)
        {
            _isDllMode = isDllMode;
            if (context == null)
                _foxApp = new Interop.vfp100.x86.FoxApplicationClass();
            else
                _foxApp = (Interop.vfp100.x86.FoxApplication)context;
        }

        public void SetVar(string varName, object value)
        {
            _foxApp.SetVar(varName, ref value);
        }

        public object Eval(string expression)
        {
            return _foxApp.Eval(expression);
        }

        public void DoCmd(string command)
        {
            _foxApp.DoCmd(command);
        }

        public void Quit()
        {
            if (_foxApp == null) return;
            try
            {
                // Always try to clean up, regardless of dll mode
                _foxApp.DoCmd("CLEAR ALL");
                _foxApp.DoCmd("CLOSE ALL");
                _foxApp.DoCmd("CLOSE DATABASES ALL");
                _foxApp.DoCmd("QUIT");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // If the object is already in a bad state, skip cleanup and just release
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_foxApp);
            }
            finally
            {
                // Always nullify, Force garbage collection, Wait for finalizers
                _foxApp = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        public object GetInstance()
        {
            return _foxApp;
        }
    }

    /// <summary>
    /// Bound to the vfp100.x64 interop interface and chosen for version 3.
    /// </summary>
    public class VFP100x64Application : IVFPApplication
    {
        private Interop.vfp100.x64.FoxApplication _foxApp;
        private bool _isDllMode;

        public VFP100x64Application(object context, bool isDllMode)
        {
            _isDllMode = isDllMode;
            if (context == null)
                _foxApp = new Interop.vfp100.x64.FoxApplicationClass();
            else
                _foxApp = (Interop.vfp100.x64.FoxApplication)context;
        }

        public void SetVar(string varName, object value)
        {
            _foxApp.SetVar(varName, ref value);
        }

        public object Eval(string expression)
        {
            return _foxApp.Eval(expression);
        }

        public void DoCmd(string command)
        {
            _foxApp.DoCmd(command);
        }

        public void Quit()
        {
            if (_foxApp == null) return;
            try
            {
                // Always try to clean up, regardless of dll mode
                _foxApp.DoCmd("CLEAR ALL");
                _foxApp.DoCmd("CLOSE ALL");
                _foxApp.DoCmd("CLOSE DATABASES ALL");
                _foxApp.DoCmd("QUIT");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // If the object is already in a bad state, skip cleanup and just release
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_foxApp);
            }
            finally
            {
                // Always nullify, Force garbage collection, Wait for finalizers
                _foxApp = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        public object GetInstance()
        {
            return _foxApp;
        }
    }

    /// <summary>
    /// Bound to the vfp102.x64 interop interface and chosen for version 7.
    /// </summary>
    public class VFP102x64Application : IVFPApplication
    {
        private Interop.vfp102.x64.FoxApplication _foxApp;
        private bool _isDllMode;

        public VFP102x64Application(object context, bool isDllMode)
        {
            _isDllMode = isDllMode;
            if (context == null)
                _foxApp = new Interop.vfp102.x64.FoxApplicationClass();
            else
                _foxApp = (Interop.vfp102.x64.FoxApplication)context;
        }

        public void SetVar(string varName, object value)
        {
            _foxApp.SetVar(varName, ref value);
        }

        public object Eval(string expression)
        {
            return _foxApp.Eval(expression);
        }

        public void DoCmd(string command)
        {
            _foxApp.DoCmd(command);
        }

        public void Quit()
        {
            if (_foxApp == null) return;
            try
            {
                _foxApp.DoCmd("CLEAR ALL");
                _foxApp.DoCmd("CLOSE ALL");
                _foxApp.DoCmd("CLOSE DATABASES ALL");
                _foxApp.DoCmd("QUIT");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_foxApp);
            }
            finally
            {
                _foxApp = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        public object GetInstance()
        {
            return _foxApp;
        }
    }

    /// <summary>
    /// Bound to the vfp102.x86 interop interface and chosen for version 6.
    /// </summary>
    public class VFP102x86Application : IVFPApplication
    {
        private Interop.vfp102.x86.FoxApplication _foxApp;
        private bool _isDllMode;

        public VFP102x86Application(object context, bool isDllMode)
        {
            _isDllMode = isDllMode;
            if (context == null)
                _foxApp = new Interop.vfp102.x86.FoxApplicationClass();
            else
                _foxApp = (Interop.vfp102.x86.FoxApplication)context;
        }

        public void SetVar(string varName, object value)
        {
            _foxApp.SetVar(varName, ref value);
        }

        public object Eval(string expression)
        {
            return _foxApp.Eval(expression);
        }

        public void DoCmd(string command)
        {
            _foxApp.DoCmd(command);
        }

        public void Quit()
        {
            if (_foxApp == null) return;
            try
            {
                _foxApp.DoCmd("CLEAR ALL");
                _foxApp.DoCmd("CLOSE ALL");
                _foxApp.DoCmd("CLOSE DATABASES ALL");
                _foxApp.DoCmd("QUIT");
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_foxApp);
            }
            finally
            {
                _foxApp = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        public object GetInstance()
        {
            return _foxApp;
        }
    }
}
