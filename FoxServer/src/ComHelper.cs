/*
 * Frees COM objects held by servers and registers or unregisters COM DLLs by running regsvr32
 * silently. ReleaseAllComObjects walks every server, releasing each non-web server's controller
 * instances and then its application lifecycle object. It finishes by forcing two garbage
 * collections around a wait for finalizers. The directory methods pick the DLLs in one folder
 * whose names start with a namespace, leave out Interop files, and hand each to the single-path
 * methods. Errors are logged rather than thrown, and the boolean methods report them as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

namespace FoxServer
{
    /// <summary>
    /// Holds no fields and every method is static, so calls share no state and can come in any
    /// order.
    /// </summary>
    public class ComHelper
    {        // Libera objetos COM explicitamente
        /// <summary>
        /// Returns at once for a null server, or for one whose Type is "web" in any letter case.
        /// Controllers are released before the lifecycle object, each inside its own try, so one
        /// failing release is logged and the rest still run.
        /// </summary>
        public static void ReleaseComObjectsInServer(Server server)
        {
            try
            {
                if (server == null) return;
                if (server.Type.ToLower() == "web") return;


                Logger.LogInfo($"Releasing COM objects for server: {server.Name}");


                // Releases all COM objects
                foreach (var controller in server.GetControllerInstances().Values)
                {
                    try
                    {
                        controller.ReleaseComObject();                 
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error releasing controller '{controller}': {ex.Message}");
                    }
                }
                var lifecycle = server.GetApplicationLifecycle();
                if (lifecycle != null)
                {
                    try
                    {
                        Logger.LogInfo($"Releasing ApplicationLifecycle COM instance");
                        lifecycle.ReleaseComObject();
                        Logger.LogInfo($"Released ApplicationLifecycle COM instance");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error releasing ApplicationLifecycle: {ex.Message}");
                    }
                }


                Logger.LogInfo($"COM objects released for server: {server.Name}");
            }
            catch (TargetInvocationException ex)
            {
                // Exceptions raised outside the per-object tries, such as from
                // GetControllerInstances or a null Type, end up in these catches. A
                // TargetInvocationException wrapping a COMException goes to
                // FoxServerHelper.GetComExceptionMessage, as a bare COMException does below. Any
                // other inner exception is logged with both messages.
                if (ex.InnerException is COMException comEx)
                {
                    FoxServerHelper.GetComExceptionMessage(comEx);
                }
                else
                {
                    Logger.LogError($"Invoking error when releasing all com objects: {ex.Message}");
                    Logger.LogError($"Internal error: {ex.InnerException.Message}");
                }

            }
            catch (COMException comEx)
            {
                FoxServerHelper.GetComExceptionMessage(comEx);
            }
            catch (Exception ex)
            {
                Logger.LogError($"General error when releasing all COM objects: {ex.Message}");
            }
        }

        // Libera COM de todos os servidores
        public static void ReleaseAllComObjects(Dictionary<string, Server> servers)
        {
            // A failure in one server is handled inside ReleaseComObjectsInServer, so the loop
            // goes on to the next server. A null dictionary throws here and is only logged.
            try
            {

                Logger.LogInfo("Starting release of all COM objects...");

                foreach (var server in servers.Values)
                {
                    ReleaseComObjectsInServer(server);
                }


                // Força coleta de garbage
                GC.Collect();
                // Waiting for finalizers lets those of the released, now unreachable wrappers run,
                // and the second Collect then reclaims what those finalizers let go.
                GC.WaitForPendingFinalizers();
                GC.Collect();


                Logger.LogInfo("All COM objects released successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error releasing all COM objects: {ex.Message}");
            }
        }

        // Registra DLL COM
        public static bool RegisterDllFromPath(string dllPath)
        {
            // A missing file returns false without any log line or process start.
            try
            {
                if (!File.Exists(dllPath))
                    return false;

                Logger.LogInfo($"Registering COM DLL: {dllPath}");

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "regsvr32.exe";
                // /s makes regsvr32 run silently, without its result dialog, and the quotes keep a
                // path with spaces as one argument.
                psi.Arguments = $"/s \"{dllPath}\"";
                // UseShellExecute must be false for the output redirection set below.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                Process process = Process.Start(psi);
                // Blocks the caller, with no timeout, until regsvr32 exits.
                process.WaitForExit();

                // Exit code 0 counts as success; any other code is logged with its value and gives
                // false.
                bool success = process.ExitCode == 0;
                if (success)
                {
                    Logger.LogInfo($"Successfully registered COM DLL: {dllPath}");
                }
                else
                {
                    Logger.LogError($"Failed to register COM DLL: {dllPath}, ExitCode: {process.ExitCode}");
                }

                process.Dispose();
                return success;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error registering COM DLL: {ex.Message}");
                return false;
            }
        }

        // Desregistra DLL COM
        public static bool UnregisterDllFromPath(string dllPath)
        {
            try
            {
                if (!File.Exists(dllPath))
                    return false;

                Logger.LogInfo($"Unregistering COM DLL: {dllPath}");

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "regsvr32.exe";
                // /u turns the call into an unregistration and /s keeps it silent. Unlike
                // registration, the outcome is not logged; only the exit code decides the return
                // value.
                psi.Arguments = $"/u /s \"{dllPath}\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                Process process = Process.Start(psi);
                process.WaitForExit();

                bool success = process.ExitCode == 0;
                process.Dispose();
                return success;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error registering COM DLL: {ex.Message}");
                return false;
            }
        }

        // Registra DLLs COM específicas em um diretório
        public static bool RegisterNativeDllsInDirectory(string directoryPath, string namespaceName)
        {
            // Starts false and turns true as soon as one DLL registers, so one success among
            // failures gives true. An empty folder, no matching names or all failures give false.
            // For namespace "Foo" with Foo.dll, FooBar.dll, Interop.Foo.dll and Bar.dll, only the
            // first two are registered.
            bool success = false;
            try
            {
                if (!Directory.Exists(directoryPath))
                    return false;

                // Only the folder itself is searched, not its subfolders.
                var files = Directory.GetFiles(directoryPath, "*.dll");
                foreach (var file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);

                    // Registra apenas a DLL nativa (não as Interops)
                    if (!file.Contains("Interop."))
                    {
                        // This prefix test on the name without extension is case-sensitive, so
                        // "FooBar" matches namespace "Foo" too.
                        if (fileName.StartsWith(namespaceName))
                        {
                            if (RegisterDllFromPath(file))
                                success = true;
                        }
                    }
                }

                return success;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error registering native DLLs in directory: {directoryPath}, Message: {ex.Message}");
                return false;
            }
        }

        // Desregistra DLLs COM específicas em um diretório
        public static bool UnregisterNativeDllsInDirectory(string directoryPath, string namespaceName)
        {
            // Same rule as registration: the result is true once any one DLL unregisters.
            bool success = false;
            try
            {
                if (!Directory.Exists(directoryPath))
                    return false;

                var files = Directory.GetFiles(directoryPath, "*.dll");
                foreach (var file in files)
                {
                    // Here the Interop test looks at the start of the file name, whereas
                    // registration tests the whole path.
                    string fileName = Path.GetFileNameWithoutExtension(file);

                    // Desregistra apenas a DLL nativa (não as Interops)
                    if (!fileName.StartsWith("Interop."))
                    {
                        if (fileName.StartsWith(namespaceName))
                        {
                            if (UnregisterDllFromPath(file))
                                success = true;
                        }
                    }
                }

                return success;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error unregistering native DLLs in directory: {directoryPath}, Message: {ex.Message}");
                return false;
            }
        }
    }
}
