/*
 * Loads one assembly from a file path, then creates and drives objects from it by reflection,
 * logging each step. LoadAssembly must run first, because it fills the shared fields that most
 * other methods read. Without it, those methods return null or an error string, except
 * GetAssemblyLocation, which falls back to the stored path. Because the class derives from
 * MarshalByRefObject, callers in another AppDomain get a proxy, so loading, type lookup,
 * construction and invocation all run in the domain where the loader lives. CreateInstance hands
 * the raw object back, while CreateInstanceWrapper keeps it here behind a ComObjectWrapper.
 */
using System;
using System.Reflection;

namespace FoxServer
{
    [Serializable]
    public class AppDomainAssemblyLoader : MarshalByRefObject
    {
        /// <summary>
        /// Null until Assembly.LoadFile succeeds in LoadAssembly. If a later LoadAssembly fails
        /// inside LoadFile, this keeps the earlier assembly while _assemblyPath already holds the
        /// new path.
        /// </summary>
        private Assembly _assembly;
        /// <summary>
        /// Folder of the file, taken from the path that was passed in rather than from
        /// Assembly.Location.
        /// </summary>
        private string _workingDirectory;
        /// <summary>
        /// Simple name only, without version or culture; used in error logs.
        /// </summary>
        private string _assemblyName;
        /// <summary>
        /// Recorded before loading, so failure logs and GetAssemblyLocation still have it.
        /// </summary>
        private string _assemblyPath;

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so a proxy held in another domain
        /// does not lose this object after the default idle lease time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Keep the object alive indefinitely
            return null;
        }

        /// <summary>
        /// Loads the file, records its folder and name, and makes that folder the process current
        /// directory. Any exception is logged and turned into a false return instead of
        /// propagating.
        /// </summary>
        public bool LoadAssembly(string assemblyPath, string namespaceName)
        {
            try
            {
                // Assigned first so the path is known even if LoadFile throws.
                _assemblyPath = assemblyPath;
                // LoadFile loads exactly this file; a relative or missing path throws and the
                // catch returns false.
                _assembly = Assembly.LoadFile(assemblyPath);
                _workingDirectory = System.IO.Path.GetDirectoryName(assemblyPath);
                _assemblyName = _assembly.GetName().Name;

                // Set the current directory to the assembly location to ensure proper dependency resolution
                System.IO.Directory.SetCurrentDirectory(_workingDirectory);

                Logger.LogInfo($"Assembly loaded in AppDomain: {assemblyPath}");
                Logger.LogInfo($"Assembly name: {_assemblyName}");
                Logger.LogInfo($"Assembly location: {_assembly.Location}");
                Logger.LogInfo($"Assembly loaded from file: {assemblyPath}");

                // Reached only after every step above succeeded.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error loading assembly in AppDomain: {ex.Message}");
                Logger.LogError($"Assembly path: {assemblyPath}");
                return false;
            }
        }

        /// <summary>
        /// Builds "namespace.class", looks it up in the loaded assembly and constructs it. Every
        /// failure is logged and turned into a null return, so callers cannot tell a missing type
        /// from a failing constructor without reading the log.
        /// </summary>
        public object CreateInstance(string namespaceName, string className)
        {
            try
            {
                // Log detailed information about the assembly and AppDomain
                Logger.LogInfo("=== CreateInstance called ===");
                Logger.LogInfo($"Namespace: {namespaceName}");
                Logger.LogInfo($"Class: {className}");
                Logger.LogInfo($"AppDomain: {AppDomain.CurrentDomain.FriendlyName}");

                // Guards against calls made before a successful LoadAssembly.
                if (_assembly == null)
                {
                    Logger.LogError("Assembly is null in CreateInstance");
                    return null;
                }

                // Verify assembly is still valid by accessing a basic property
                try
                {
                    // A property read that throws here marks the assembly as unusable, and null is
                    // returned before any lookup.
                    var assemblyName = _assembly.GetName().Name;
                    Logger.LogInfo($"Assembly verification: {assemblyName}");
                }
                catch (Exception assemblyEx)
                {
                    Logger.LogError($"Assembly verification failed: {assemblyEx.Message}");
                    return null;
                }

                // For namespace "Acme.Tools" and class "Report" this is "Acme.Tools.Report".
                string fullClassName = $"{namespaceName}.{className}";
                Logger.LogInfo($"Attempting to create instance: {fullClassName}");
                Logger.LogInfo($"Assembly available: {_assembly.FullName}");

                // Assembly.GetType(string) returns null rather than throwing when the name is
                // absent, which the branch below handles.
                Type type = _assembly.GetType(fullClassName);
                if (type == null)
                {
                    Logger.LogError($"Type not found: {fullClassName}");
                    Logger.LogError($"Assembly name: {_assemblyName}");
                    Logger.LogError($"Assembly location: {_assembly.Location}");

                    // List available types for debugging
                    Logger.LogError("Available types in assembly:");
                    try
                    {
                        // GetTypes can throw ReflectionTypeLoadException when a type's
                        // dependencies cannot load; the inner catch keeps that from replacing the
                        // type-not-found result.
                        var types = _assembly.GetTypes();
                        foreach (var t in types)
                        {
                            Logger.LogError($"  - {t.FullName}");
                        }
                    }
                    catch (Exception typeEx)
                    {
                        Logger.LogError($"Error listing types: {typeEx.Message}");
                    }

                    return null;
                }

                Logger.LogInfo($"Type found: {type.FullName}");
                Logger.LogInfo("Creating instance...");

                // Needs a public parameterless constructor; otherwise MissingMethodException
                // reaches the outer catch and null is returned. Exceptions thrown by the
                // constructor arrive wrapped in TargetInvocationException.
                object instance = Activator.CreateInstance(type);

                Logger.LogInfo($"Instance created successfully: {fullClassName}");
                Logger.LogInfo($"Instance type: {instance.GetType().FullName}");
                return instance;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error creating instance: {ex.Message}");
                Logger.LogError($"Assembly name: {_assemblyName}");
                Logger.LogError($"Assembly path: {_assemblyPath}");
                Logger.LogError($"Stack trace: {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Same lookup and construction as CreateInstance, but the object stays in this domain and
        /// the caller receives a ComObjectWrapper that forwards calls to it.
        /// </summary>
        public ComObjectWrapper CreateInstanceWrapper(string namespaceName, string className)
        {
            try
            {
                // Log detailed information about the assembly and AppDomain
                Logger.LogInfo("=== CreateInstanceWrapper called ===");
                Logger.LogInfo($"Namespace: {namespaceName}");
                Logger.LogInfo($"Class: {className}");
                Logger.LogInfo($"AppDomain: {AppDomain.CurrentDomain.FriendlyName}");

                if (_assembly == null)
                {
                    Logger.LogError("Assembly is null in CreateInstanceWrapper");
                    return null;
                }

                string fullClassName = $"{namespaceName}.{className}";
                Logger.LogInfo($"Attempting to create instance: {fullClassName}");

                Type type = _assembly.GetType(fullClassName);
                if (type == null)
                {
                    Logger.LogError($"Type not found: {fullClassName}");
                    return null;
                }

                Logger.LogInfo($"Type found: {type.FullName}");
                Logger.LogInfo("Creating instance...");

                object instance = Activator.CreateInstance(type);

                Logger.LogInfo($"Instance created successfully: {fullClassName}");

                // The wrapper is created here, so across a domain boundary the caller holds a
                // proxy to the wrapper, not the instance itself.
                var wrapper = new ComObjectWrapper();
                // Gives the wrapper a fresh id and the Type used for its later method lookups.
                wrapper.Initialize(instance, type);

                Logger.LogInfo($"Wrapper created for: {fullClassName}");
                return wrapper;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error creating instance wrapper: {ex.Message}");
                Logger.LogError($"Stack trace: {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Resolves methodName on the instance's runtime type and calls it with parameters. A null
        /// instance or unknown name returns null, but any other failure is logged and rethrown.
        /// </summary>
        public object InvokeMethod(object instance, string methodName, object[] parameters)
        {
            try
            {
                if (instance == null)
                {
                    Logger.LogError("Instance is null in InvokeMethod");
                    return null;
                }

                Type type = instance.GetType();
                Logger.LogInfo($"Invoking method: {methodName} on type: {type.FullName}");

                // GetMethod(string) sees public methods only and throws AmbiguousMatchException
                // when the name is overloaded; that exception reaches the catch and is rethrown.
                MethodInfo method = type.GetMethod(methodName);

                if (method == null)
                {
                    Logger.LogWarning($"Method not found: {methodName} on type: {type.FullName}");
                    Logger.LogWarning($"Available methods:");
                    foreach (var m in type.GetMethods())
                    {
                        Logger.LogWarning($"  - {m.Name}");
                    }
                    return null;
                }

                // Exceptions from the called method arrive as TargetInvocationException, so the
                // logged message is the wrapper's and the real cause sits in InnerException.
                object result = method.Invoke(instance, parameters);
                Logger.LogInfo($"Method invoked successfully: {methodName}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error invoking method {methodName}: {ex.Message}");
                Logger.LogError($"Stack trace: {ex.StackTrace}");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Builds a multi-line summary; any exception becomes an error string instead of
        /// propagating.
        /// </summary>
        public string GetAssemblyInfo()
        {
            try
            {
                if (_assembly == null)
                    return "Assembly is null";

                string info = $"Assembly Name: {_assembly.GetName().Name}" + Environment.NewLine;
                info += $"Assembly Location: {_assembly.Location}" + Environment.NewLine;
                info += $"Assembly FullName: {_assembly.FullName}" + Environment.NewLine;
                info += $"Assembly Path: {_assemblyPath}" + Environment.NewLine;
                // GetTypes loads every type and can throw when a dependency is missing, which
                // sends the whole summary to the catch.
                info += $"Types Count: {_assembly.GetTypes().Length}" + Environment.NewLine;
                info += $"Working Directory: {_workingDirectory}" + Environment.NewLine;
                return info;
            }
            catch (Exception ex)
            {
                return $"Error getting assembly info: {ex.Message}";
            }
        }

        /// <summary>
        /// Overloads object.GetType(), so the parameterless call still returns this loader's own
        /// type. Returns null when nothing is loaded, the name is absent or the lookup throws.
        /// </summary>
        public Type GetType(string namespaceName, string className)
        {
            try
            {
                if (_assembly == null)
                    return null;

                string fullClassName = $"{namespaceName}.{className}";
                return _assembly.GetType(fullClassName);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error getting type {namespaceName}.{className}: {ex.Message}");
                return null;
            }
        }

        public string GetAssemblyLocation()
        {
            // Prefers the loaded assembly's location and falls back to the path given to
            // LoadAssembly when loading failed; null if LoadAssembly never ran.
            return _assembly?.Location ?? _assemblyPath;
        }

        public string GetWorkingDirectory()
        {
            // Null until LoadAssembly gets past LoadFile.
            return _workingDirectory;
        }

        /// <summary>
        /// Like GetAssemblyInfo, but also reports the process current directory and the executing
        /// AppDomain, and logs both the call and any error.
        /// </summary>
        public string VerifyAssemblyState()
        {
            try
            {
                Logger.LogInfo("=== VerifyAssemblyState called ===");

                if (_assembly == null)
                    return "Assembly is null";

                string info = "Assembly state verification:" + Environment.NewLine;
                info += $"- Assembly name: {_assembly.GetName().Name}" + Environment.NewLine;
                info += $"- Assembly location: {_assembly.Location}" + Environment.NewLine;
                info += $"- Assembly path: {_assemblyPath}" + Environment.NewLine;
                info += $"- Working directory: {_workingDirectory}" + Environment.NewLine;
                info += $"- Current directory: {System.IO.Directory.GetCurrentDirectory()}" + Environment.NewLine;
                info += $"- AppDomain: {AppDomain.CurrentDomain.FriendlyName}" + Environment.NewLine;

                // Try to access types to verify assembly is still valid
                var types = _assembly.GetTypes();
                // Reached only if GetTypes succeeded, so a count here means every type in the
                // assembly could be loaded.
                info += $"- Available types: {types.Length}" + Environment.NewLine;

                Logger.LogInfo("VerifyAssemblyState completed successfully");
                return info;
            }
            catch (Exception ex)
            {
                string error = $"Error verifying assembly state: {ex.Message}";
                Logger.LogError(error);
                return error;
            }
        }

        /// <summary>
        /// Reports the FriendlyName of the domain that actually runs the call, so through a proxy
        /// it names the loader's domain, not the caller's.
        /// </summary>
        public string TestCrossDomainConnectivity()
        {
            try
            {
                return $"Cross-domain connectivity OK from {AppDomain.CurrentDomain.FriendlyName}";
            }
            catch (Exception ex)
            {
                return $"Cross-domain connectivity failed: {ex.Message}";
            }
        }
    }
}
