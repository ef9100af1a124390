/*
 * Drives one automation server object: the constructor creates it and finds its process by
 * comparing VFPA process IDs before and after, and the command methods pass straight through to
 * the COM object. Quit asks the server to clear, close its databases and quit, falls back to
 * killing the recorded process if any of that throws, and nulls both fields afterwards in every
 * case. After that DoCmd, SetVar, Eval and SetVisible throw and IsHealthy returns false.
 * Environment text is kept in a local buffer and is not sent to the server here.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Interop.vfp9;
using FoxServer;

namespace FoxServer
{
    public class VFP9Adapter : IVFPInstance
    {
        private FoxApplicationClass _foxApp;
        /// <summary>
        /// Null when no new process appeared within five seconds; Quit can then only ask the server
        /// to quit, not kill it.
        /// </summary>
        private int? _processId;

        private StringBuilder _environment;
        public VFP9Adapter()
        {
            // Takes a snapshot of the VFPA processes that already exist before the engine starts,
            // so that its own process is the new one.
            var currentProcesses = Process.GetProcessesByName("VFPA").Select(p => p.Id).ToList();
            // The snapshot must be taken before this line; taken after, the new process would
            // already be in it and never be found.
            _foxApp = new FoxApplicationClass();
            _processId = GetVFPProcessId(currentProcesses);
            _environment=new StringBuilder();
            Logger.LogInfo($"VFP instance initialized with ProcessId: {_processId}");
        }

        /// <summary>
        /// Polls the process list every 100 ms for up to five seconds, about 50 tries, and returns
        /// the first VFPA ID missing from the snapshot; null on timeout or error.
        /// </summary>
        private int? GetVFPProcessId(System.Collections.Generic.List<int> currentProcesses)
        {
            try
            {
                var start = DateTime.Now;

                    while ((DateTime.Now - start).TotalSeconds < 5)
                {
                    var allProcesses = Process.GetProcessesByName("VFPA").ToList();
                    // Processes are compared by ID, because each lookup returns new Process
                    // objects.
                    var foxProcess = allProcesses.FirstOrDefault(p => !currentProcesses.Contains(p.Id));

                    if (foxProcess != null)
                    {
                        Logger.LogInfo($"Found new VFP process with ID: {foxProcess.Id}");
                        return foxProcess.Id;
                    }

                    Thread.Sleep(100);
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error getting VFP process ID: {ex.Message}");
                return null;
            }
        }

        private void KillSpecificProcess()
        {
            if (!_processId.HasValue)
            {
                Logger.LogWarning("No hay proceso para matar, _processId está nulo.");
                return;
            }

            try
            {
                // GetProcessById throws when no process has that ID, which sends control to the
                // taskkill fallback.
                int id = _processId.Value;
                // First try to kill the specific process
                var process = Process.GetProcessById(id);
                if (process != null)
                {
                    process.Kill();
                    process.WaitForExit(1000);
                    Logger.LogInfo($"Killed specific VFP process {id}");
                }
            }
            catch
            {
                // taskkill is started and not awaited, so the log line is written before it
                // finishes.
                try
                {
                    int id = _processId.Value;
                    // If that fails, force kill using taskkill
                    Process.Start("taskkill", $"/F /PID {id}");
                    Logger.LogInfo($"Force killed specific VFP process {id}");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to kill VFP process {_processId}: {ex.Message}");
                }
            }
        }

        public void DoCmd(string command)
        {
            _foxApp.DoCmd(command);
        }

        public void SetVar(string name, object value)
        {
            // The COM method takes the value by reference; passing the parameter keeps the
            // caller's variable untouched.
            _foxApp.SetVar(name, ref value);
        }

        public object Eval(string expression)
        {
            return _foxApp.Eval(expression);
        }

        public void Quit()
        {
            try
            {
                try
                {
                    Logger.LogInfo("Ejecutando Quit del adaptador");
                    // A throw in any of these three commands skips the rest and goes straight to
                    // the kill.
                    _foxApp.DoCmd("CLEAR ALL");
                    _foxApp.DoCmd("CLOSE DATABASES ALL");
                    _foxApp.DoCmd("QUIT");
                }
                catch
                {
                    KillSpecificProcess();
                }
            }
            finally
            {
                // Runs even when killing fails. A second Quit then hits a null _foxApp, and that
                // exception leads to KillSpecificProcess, which only logs a warning.
                _processId = null;
                _foxApp = null;

            }
            
        }

        /// <summary>
        /// Checks that the process is alive and that the server still evaluates an expression; any
        /// exception counts as unhealthy.
        /// </summary>
        public bool IsHealthy()
        {
            Logger.LogInfo("Ejecutando IsHealthy del adaptador");
            try
            {
                if (!_processId.HasValue) return false;
                // GetProcessById throws once the process is gone, which the catch turns into
                // false.
                using (var proc = Process.GetProcessById(_processId.Value))
                {
                    if (proc == null || proc.HasExited) return false;
                }
                // Only the absence of an exception matters; the result is discarded.
                _foxApp.Eval("1+1");
                return true;
            }
            catch { return false; }
        }
        
        public string GetEnvironment()
        {
            return _environment.ToString();
        }
        
        public void AppendEnvLine(string content)
        {
            _environment.AppendLine(content);
        }

        public void SetVisible( bool visible)
        {
            _foxApp.Visible = visible;
        }
    }
}
