/*
 * Lazily creates backend controller objects through reflection from a loaded assembly and tears
 * them down again, alongside JSON model classes that describe controllers and their endpoints.
 * ControllerInstance builds its object on the first read of Instance. It then pushes the working
 * directory, the logging flag and a log file path into it, and keeps the object and its Type for
 * later calls such as SetCorrelationId. After SetServerStopping, Instance no longer builds a new
 * object. ReleaseComObject runs the object's CleanUp and drops the reference, so a later read
 * builds afresh. ApplicationLifecycle wraps one ControllerInstance and calls OnStartup and
 * OnShutdown on that same object.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FoxServer
{
    /// <summary>
    /// Maps one entry of the controllers JSON, whose keys are lowercase (classname, path, filename,
    /// endpoints); a key missing from the JSON leaves its property null.
    /// </summary>
    public class Controller
    {
        [JsonProperty("classname")]
        public string ClassName { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("filename")]
        public string FileName { get; set; }
        [JsonProperty("endpoints")]
        public List<Endpoint> Endpoints { get; set; }
    }

    /// <summary>
    /// Root of that JSON: the list sits under a "collection" key, as in
    /// {"collection":[{"classname":...,"endpoints":[...]}]}.
    /// </summary>
    public class Controllers
    {
        [JsonProperty("collection")]
        public List<Controller> Collection { get; set; }
    }

    public class ControllerInstance
    {
        /// <summary>
        /// Null until the first successful read of Instance, and null again after ReleaseComObject
        /// or a failed creation.
        /// </summary>
        private object? _instance;
        /// <summary>
        /// Set by the type lookup in Instance and kept after release; SetCorrelationId passes it on
        /// with the null-forgiving operator, so it must have been set first.
        /// </summary>
        private Type? _type;
        private System.Reflection.Assembly _assembly;
        private string _className;
        private string _namespace;
        private string _workingDir;
        private LoggingConfig _logConfig;
        /// <summary>
        /// Used only to build the backend's log file name.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Once set to true it is never reset, so this object will not build a backend object
        /// again.
        /// </summary>
        private bool _isServerStopping;


        public ControllerInstance(System.Reflection.Assembly assembly, string @namespace, string className, string workingDir, LoggingConfig loggingConfig, string fileName)
        {
            _assembly = assembly;
            _className = className;
            _namespace = @namespace;
            _workingDir = workingDir;
            _logConfig = loggingConfig;
            _fileName = fileName;
            _isServerStopping = false;
        }

        public void SetServerStopping()
        {
            _isServerStopping = true;
        }

        public object? Instance
        {
            get
            {
                // While stopping, the current object is handed back as it is, possibly null, and
                // no creation is attempted.
                if (_isServerStopping)
                {
                    Logger.LogInfo($"Servidor en proceso de cierre, no se creará instancia de {_namespace}.{_className}");
                    return _instance;
                }

                if (_instance == null)
                {
                    try
                    {
                        Logger.LogInfo($"Intentando crear la instancia de: {_namespace}.{_className}");

                        // The full name is the namespace and class joined by a dot, so "App" and
                        // "Orders" give "App.Orders". A null result is logged and returned without
                        // being cached, so the next read looks the type up again.
                        _type = _assembly.GetType($"{_namespace}.{_className}");

                        if (_type == null)
                        {
                            Logger.LogError($"Type not found {_namespace}.");
                            return null;
                        }

                        // Activator.CreateInstance needs a public parameterless constructor;
                        // exceptions thrown here, like those from the initialization calls below,
                        // land in the catch blocks.
                        _instance = Activator.CreateInstance(_type);

                        if (_instance == null)
                        {
                            Logger.LogError($"Can not create instance of {_namespace}.{_className}");
                            return null;
                        }

                        // The working directory is optional: a missing SetWorkingDirectory only
                        // logs a warning, and initialization continues.
                        var workingDirMethod = _type.GetMethod("SetWorkingDirectory");
                        if (workingDirMethod != null)
                        {
                            workingDirMethod.Invoke(_instance, new object[] { _workingDir });
                        }
                        else
                        {
                            Logger.LogWarning($"SetWorkingDirectory not found at {_namespace}.{_className}");
                        }

                        FoxServerHelper.InitializeBackendObject(_type, _instance, "SetLogging", _logConfig.Enabled);

                        // The name joins the prefix, the file name given at construction and the
                        // local date. For example, prefix "api" and file name "Orders" give
                        // "api_VfpOrdersController_", then the eight-digit date and ".log", placed
                        // under the configured log path.
                        string datePart = DateTimeOffset.Now.ToString("yyyyMMdd");
                        string fileName = $"{_logConfig.FilePrefix}_Vfp{_fileName}Controller_{datePart}.log";
                        string logFile = System.IO.Path.Combine(_logConfig.Path, fileName);

                        FoxServerHelper.InitializeBackendObject(_type, _instance, "SetLogFile", logFile);

                        Logger.LogInfo($"Instance {_namespace}.{_className} created successfully.");
                    }
                    catch (System.Reflection.TargetInvocationException tie)
                    {
                        if (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
                        {
                            FoxServerHelper.GetComExceptionMessage(comEx);
                        }
                        else
                        {
                            Console.WriteLine($"Invoking error when creating instance of {_namespace}.{_className}: {tie.Message}");
                            Console.WriteLine($"Internal error: {tie.InnerException?.Message}");
                        }
                        // Errors raised inside the backend during initialization go through this
                        // path and leave no half-initialized instance behind; one already created
                        // is released first.
                        ReleaseComObject();
                        _instance = null;
                    }
                    catch (System.Runtime.InteropServices.COMException comEx)
                    {
                        // COM failures thrown directly rather than wrapped by reflection are
                        // reported the same way and likewise leave no instance behind.
                        FoxServerHelper.GetComExceptionMessage(comEx);
                        ReleaseComObject();
                        _instance = null;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with its message only, and the object is
                        // released and cleared the same way.
                        Logger.LogError($"Error creating instance of {_namespace}.{_className}: {ex.Message}");
                        ReleaseComObject();
                        _instance = null;
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Must follow a successful read of Instance, because it hands the cached type and object
        /// straight to the backend; while stopping it only logs.
        /// </summary>
        public void SetCorrelationId(string correlationId)
        {
            if (_isServerStopping)
            {
                Logger.LogInfo($"Server in the process of shutting down, CorrelationId will not be set for {_namespace}.{_className}.");
                return;
            }
            FoxServerHelper.InitializeBackendObject(_type!, _instance!, "SetCorrelationId", correlationId);
        }

        /// <summary>
        /// Can be called more than once: with no object it only logs. Every failure is caught and
        /// logged, so it does not throw to its caller.
        /// </summary>
        public void ReleaseComObject()
        {
            try
            {
                if (_instance != null)
                {
                    Logger.LogInfo($"Releasing COM object for controller: {_className}");

                    // Call CleanUp method if it exists
                    try
                    {
                        // CleanUp runs first, while the object is still usable; its errors are
                        // logged as warnings and do not stop the release.
                        var cleanupMethod = _type?.GetMethod("CleanUp");
                        if (cleanupMethod != null)
                        {
                            cleanupMethod.Invoke(_instance, null);
                            Logger.LogInfo($"Custom cleanup method executed for controller: {_className}");
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        Logger.LogWarning($"Error executing custom cleanup for controller {_className}: {cleanupEx.Message}");
                    }

                    // Release COM object if it's a COM object
                    if (System.Runtime.InteropServices.Marshal.IsComObject(_instance))
                    {
                        // Marshal.ReleaseComObject returns the wrapper's remaining reference
                        // count; zero means this was the last .NET reference to the COM object.
                        int refCount = System.Runtime.InteropServices.Marshal.ReleaseComObject(_instance);
                        Logger.LogInfo($"COM object released for controller {_className}, remaining references: {refCount}");
                    }
                    else
                    {
                        Logger.LogInfo($"Object {_className} is not a COM object, skipping COM release");
                    }

                    // Clear reference
                    _instance = null;

                    // Because the field is now null, a later read of Instance builds a new object
                    // unless the server is stopping; _type stays cached.
                    Logger.LogInfo($"Controller instance {_className} cleaned up successfully");
                }
                else
                {
                    Logger.LogInfo($"Controller instance {_className} is already null");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error releasing COM object for controller {_className}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The backend's application lifecycle class: created like a controller, told when the server
    /// starts (OnStartup) and, once, when it stops (OnShutdown).
    /// </summary>
    public class ApplicationLifecycle
    {
        /// <summary>
        /// The lifecycle object is built through a ControllerInstance that also uses the class name
        /// as its log file name part.
        /// </summary>
        private ControllerInstance _controller;
        private bool _enabled;
        /// <summary>
        /// Makes SetServerStopping run its body, and so OnShutdown, at most once.
        /// </summary>
        private bool _shutdownDone;

        public ApplicationLifecycle(System.Reflection.Assembly assembly, string @namespace, string className, string workingDir, LoggingConfig loggingConfig, bool enabled)
        {
            _controller = new ControllerInstance(assembly, @namespace, className, workingDir, loggingConfig, className);
            _enabled = enabled;
        }

        public void ExecuteStartup()
        {
            Invoke("OnStartup");
        }

        /// <summary>
        /// OnShutdown is invoked before the inner controller is marked stopping, because afterwards
        /// Instance would refuse to create the object if it did not exist yet.
        /// </summary>
        public void SetServerStopping()
        {
            if (_shutdownDone)
            {
                return;
            }
            _shutdownDone = true;
            Invoke("OnShutdown");
            _controller.SetServerStopping();
        }

        public void ReleaseComObject()
        {
            _controller.ReleaseComObject();
        }

        /// <summary>
        /// Reads Instance, which creates the object on first use. A failed creation or a missing
        /// method only logs a warning. An exception thrown by the method itself is not caught here
        /// and reaches the caller wrapped in a TargetInvocationException. When disabled, nothing is
        /// created or called.
        /// </summary>
        private void Invoke(string method)
        {
            if (!_enabled)
            {
                return;
            }

            object? instance = _controller.Instance;
            var methodInfo = instance?.GetType().GetMethod(method);
            if (methodInfo == null)
            {
                Logger.LogWarning($"{method} not found in the application lifecycle class");
                return;
            }
            Logger.LogInfo($"Running ApplicationLifecycle.{method}");
            methodInfo.Invoke(instance, null);
        }
    }
}
