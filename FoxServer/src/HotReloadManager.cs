/*
 * Watches the DLL file of each API server that has hot reload enabled and, after a quiet period,
 * swaps in a fresh copy of that assembly without restarting the process. File events from a
 * FileSystemWatcher go to HandleFileChange, which restarts a one-shot debounce timer for that
 * server; when the timer fires, OnFileChanged runs PerformHotReload inside a retry loop. A reload
 * marks the server as reloading, releases COM objects, unloads the old domain and loads a shadow
 * copy. It then rebuilds controller instances and the application lifecycle from the new assembly.
 * The debounce timers and the set of servers mid-reload are shared across thread-pool callbacks
 * and guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace FoxServer
{
    public class HotReloadManager
    {
        /// <summary>
        /// The caller's list is kept by reference, and watchers are set up only for servers present
        /// when the constructor runs.
        /// </summary>
        private List<Server> _servers;
        private Dictionary<string, FileSystemWatcher> _fileWatchers;
        /// <summary>
        /// Names of servers whose reload is running; a timer that fires while its server is in this
        /// set returns without reloading.
        /// </summary>
        private HashSet<string> _reloadingServers;
        private ShadowCopyManager _shadowManager;
        /// <summary>
        /// Holds at most one pending one-shot timer per server name; each new file event replaces
        /// that server's entry.
        /// </summary>
        private Dictionary<string, Timer> _debounceTimers;
        /// <summary>
        /// Guards _reloadingServers and _debounceTimers, which are touched from watcher and timer
        /// threads; _fileWatchers is written only in the constructor and in Dispose and is not
        /// locked.
        /// </summary>
        private object _lockObject = new object();

        public HotReloadManager(List<Server> servers)
        {
            _servers = servers;
            _fileWatchers = new Dictionary<string, FileSystemWatcher>();
            _reloadingServers = new HashSet<string>();
            _debounceTimers = new Dictionary<string, Timer>();
            // Shared instance from GetInstance, the same one handed out by GetShadowCopyManager,
            // so shadow copies made here and elsewhere go through one manager.
            _shadowManager = ShadowCopyManager.GetInstance();

            // Watchers start raising events as soon as each is set up here, before the constructor
            // returns.
            InitializeWatchers();
        }

        /// <summary>
        /// Get shared ShadowCopyManager instance (for Program.cs access)
        /// </summary>
        public ShadowCopyManager GetShadowCopyManager()
        {
            return _shadowManager;
        }

        private void InitializeWatchers()
        {
            int watchersCount = 0;

            foreach (var server in _servers)
            {
                // Only setup watcher for -API servers with hotReload enabled
                if (server.Type.ToLower() == "api" && 
                    !string.IsNullOrEmpty(server.DllPath) &&
                    server.HotReloadConfig?.Enabled == true)
                {
                    // The type check ignores case, and a missing HotReloadConfig counts as
                    // disabled, so a server needs type "api", a non-empty DllPath and Enabled set
                    // to true.
                    SetupFileWatcher(server);
                    // SetupFileWatcher catches its own errors, so this count also includes servers
                    // whose watcher failed to start.
                    watchersCount++;
                }
            }

            if (watchersCount > 0)
            {
                Logger.LogInfo($"Hot reload initialized for {watchersCount} server(s)");
            }
            else
            {
                Logger.LogInfo("Hot reload not enabled for any servers");
            }
        }

        private void SetupFileWatcher(Server server)
        {
            try
            {
                string dllPath = server.DllPath;
                string directory = Path.GetDirectoryName(dllPath);
                string filename = Path.GetFileName(dllPath);

                FileSystemWatcher watcher = new FileSystemWatcher();
                // A DllPath with no directory part yields an empty directory, and the Path setter
                // throws on an empty or missing directory; the catch below logs it so the
                // remaining servers still get watchers.
                watcher.Path = directory;
                // The filter is the exact file name, so only the DLL itself raises events, not
                // other files in its folder.
                watcher.Filter = filename;
                // One copy or build usually raises several Changed events for size and timestamp;
                // the debounce in HandleFileChange collapses them into a single reload.
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                watcher.EnableRaisingEvents = true;
                watcher.IncludeSubdirectories = false;

                watcher.Changed += (sender, e) =>
                {
                    Logger.LogInfo($"File CHANGED detected: {e.FullPath}");
                    HandleFileChange(server, e.FullPath);
                };

                // Created covers tools that delete and recreate the file instead of overwriting
                // it; both events take the same debounced path.
                watcher.Created += (sender, e) =>
                {
                    Logger.LogInfo($"File CREATED detected: {e.FullPath}");
                    HandleFileChange(server, e.FullPath);
                };

                // Keyed by server name so Dispose can name the server whose watcher failed to
                // close.
                _fileWatchers[server.Name] = watcher;
                Logger.LogInfo($"Hot reload file watcher enabled for server '{server.Name}': {dllPath}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to setup hot reload watcher for server '{server.Name}': {ex.Message}");
            }
        }

        private void HandleFileChange(Server server, string filePath)
        {
            string serverName = server.Name;

            // The old timer is disposed so its callback does not fire; a burst of events therefore
            // leads to one reload, DebounceMs after the last event.
            lock (_lockObject)
            {
                // Clear existing debounce timer
                if (_debounceTimers.ContainsKey(serverName))
                {
                    _debounceTimers[serverName].Dispose();
                    _debounceTimers.Remove(serverName);
                }
            }

            // Set new debounce timer
            Timer timer = null;
            // The lambda captures the timer variable, assigned only after construction, so the
            // finally block can tell whether the stored entry is still this timer. Example: events
            // at 0 ms and 300 ms with DebounceMs 500 dispose the first timer, and a single reload
            // fires at about 800 ms with the second event's path.
            timer = new Timer(_ =>
            {
                try
                {
                    OnFileChanged(server, filePath);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error in hot reload file change handler: {ex.Message}");
                }
                finally
                {
                    // Drops this server's timer entry once the reload attempt has finished, so the
                    // next change starts from an empty slot. A newer timer, set by a change during
                    // the reload, stays.
                    lock (_lockObject)
                    {
                        if (_debounceTimers.ContainsKey(serverName) && _debounceTimers[serverName] == timer)
                        {
                            _debounceTimers[serverName].Dispose();
                            _debounceTimers.Remove(serverName);
                        }
                    }
                }
            }, null, server.HotReloadConfig.DebounceMs, Timeout.Infinite);

            // Stored under the lock after creation; the callback's finally block compares against
            // this entry before removing it.
            lock (_lockObject)
            {
                _debounceTimers[serverName] = timer;
            }

            if (server.HotReloadConfig.LogVerbose)
            {
                Logger.LogInfo($"File change detected for server '{serverName}', debouncing for {server.HotReloadConfig.DebounceMs}ms");
            }
        }

        private void OnFileChanged(Server server, string filePath)
        {
            // The check and the add happen under one lock, so two timers firing together cannot
            // both start a reload for the same server.
            lock (_lockObject)
            {
                if (_reloadingServers.Contains(server.Name))
                {
                    if (server.HotReloadConfig.LogVerbose)
                    {
                        Logger.LogInfo($"Hot reload already in progress for server: {server.Name}");
                    }
                    return;
                }

                _reloadingServers.Add(server.Name);
            }

            int retryCount = 0;
            bool success = false;

            // MaxRetries counts extra attempts after the first. Example: MaxRetries 2 allows up to
            // three calls to PerformHotReload, with RetryDelayMs slept before the second and
            // third; after the third failure retryCount is 3, the failure is reported and the loop
            // ends.
            while (!success && retryCount <= server.HotReloadConfig.MaxRetries)
            {
                try
                {
                    if (retryCount > 0)
                    {
                        Logger.LogInfo($"Hot reload retry #{retryCount} for server: {server.Name}");
                        Thread.Sleep(server.HotReloadConfig.RetryDelayMs);
                    }

                    Logger.LogInfo($"Starting hot reload for server: {server.Name}");
                    PerformHotReload(server, filePath);
                    Logger.LogInfo($"Hot reload completed successfully for server: {server.Name}");
                    success = true;

                    if (server.HotReloadConfig.NotifyClients)
                    {
                        NotifyHotReloadComplete(server.Name, true, null);
                    }
                }
                catch (Exception ex)
                {
                    retryCount++;
                    string errorMsg = $"Hot reload attempt #{retryCount} failed for server '{server.Name}': {ex.Message}";
                    Logger.LogError(errorMsg);

                    // Failure is reported only once, after the last allowed attempt, not after
                    // every failed try.
                    if (retryCount > server.HotReloadConfig.MaxRetries)
                    {
                        if (server.HotReloadConfig.NotifyClients)
                        {
                            NotifyHotReloadComplete(server.Name, false, ex.Message);
                        }
                    }
                }
            }

            // Cleared whether the reload succeeded or ran out of retries, so the next file change
            // can start a new reload.
            lock (_lockObject)
            {
                _reloadingServers.Remove(server.Name);
            }
        }

        private void PerformHotReload(Server server, string filePath)
        {
            try
            {
                 // The reloading flag is set before anything is torn down and is cleared on both
                 // the success path and the catch path.
                 server.SetReloading(true);
                // Phase 1: Wait for active requests to complete
                WaitForActiveRequests(server);

                // Phase 2: Release COM instances
                ReleaseComInstances(server);

                // Phase 3.1: Unload AppDomain and old assembly
                server.UnloadAppDomain();

                // Phase 3.2: Create shadow copy
                string shadowPath = _shadowManager.CreateShadowCopy(server);

                // Phase 4: Load new assembly. LoadFile loads this exact file even when an assembly
                // with the same identity is already loaded; the old one stays in the process.
                Assembly newAssembly = Assembly.LoadFile(shadowPath);
                // Must come before the next two phases, because CreateControllerInstance and
                // RecreateApplicationLifecycle read server.Assembly and server.CurrentShadowPath.
                server.UpdateAssembly(newAssembly, shadowPath);

                // Phase 5: Recreate controller instances
                RecreateControllerInstances(server);


                // RECREATE ApplicationLifecycle
                RecreateApplicationLifecycle(server);

                // Phase 6: Cleanup old shadow copies
                if (server.HotReloadConfig.CleanupOldShadows)
                {
                    _shadowManager.CleanupOldShadows(filePath);
                }

                server.SetReloading(false);

                Logger.LogInfo($"Hot reload completed successfully for server: {server.Name}");

            }
            catch (Exception ex)
            {
                server.SetReloading(false);
                Logger.LogError($"Hot reload failed for server {server.Name}: {ex.Message}");
                // Rethrowing lets OnFileChanged count this as a failed attempt; errors inside
                // controller or lifecycle recreation are caught in those methods and do not reach
                // here, so they do not trigger a retry.
                throw;
            }
        }

        private void WaitForActiveRequests(Server server)
        {
            // Because HasActiveRequests returns false, the loop returns on its first pass; the
            // timeout warning is reached only when RequestTimeoutMs is zero or negative and the
            // loop body never runs.
            DateTime startTime = DateTime.Now;
            TimeSpan timeout = TimeSpan.FromMilliseconds(server.HotReloadConfig.RequestTimeoutMs);

            while (DateTime.Now - startTime < timeout)
            {
                // Check if server has active requests
                bool hasActiveRequests = HasActiveRequests(server);

                if (!hasActiveRequests)
                {
                    if (server.HotReloadConfig.LogVerbose)
                    {
                        Logger.LogInfo($"No active request for server '{server.Name}', procceding  with reload");
                    }
                    return;
                }

                if (server.HotReloadConfig.LogVerbose)
                {
                    Logger.LogInfo($"Waiting for active request to complete for server '{server.Name}'...");
                }

                // Polls every 100 ms, so a timeout of 5000 ms allows about 50 checks.
                Thread.Sleep(100);
            }

            Logger.LogWarning($"Timeout waiting for active requests for server '{server.Name}', procceding anyway");
        }

        private bool HasActiveRequests(Server server)
        {
            // Active requests are not tracked; it is assumed safe to proceed
            return false;
        }

        // Release COM instances in the server assembly
        public void ReleaseComInstances(Server server)
        {
            try
            {
                // Release tracked COM objects first (if any)
                ComHelper.ReleaseComObjectsInServer(server);
                
                // Force garbage collection
                GC.Collect();
                // Waiting for finalizers between the two collections lets objects freed by
                // finalization be reclaimed before the old domain is unloaded.
                GC.WaitForPendingFinalizers();
                GC.Collect(); // Second pass for COM cleanup
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a COM release failure does not stop the rest
                // of the reload.
                Logger.LogError($"Error in HotReloadManager.ReleaseComInstances: {ex.Message}");
            }
        }

        private void RecreateControllerInstances(Server server)
        {
            try
            {   
                // Clear and recreate controller instances
                server.ClearControllerInstances();

                // Each controller is created on its own; one that fails is logged and skipped, and
                // the others are still registered under their ClassName.
                foreach (var controller in server.Controllers)
                {
                    try
                    {
                        var instance = CreateControllerInstance(server, controller);
                        server.AddControllerInstance(controller.ClassName, instance);
                        Logger.LogInfo($"Recreated controller instance: {controller.ClassName}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error recreating controller '{controller.ClassName}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error recreating controller instances: {ex.Message}");
            }
        }

        private ControllerInstance CreateControllerInstance(Server server, Controller controller)
        {
            // Controllers get the directory of the current shadow copy when one exists, else the
            // directory of the original DLL.
            string execDir = Path.GetDirectoryName(server.CurrentShadowPath ?? server.DllPath);
            return new ControllerInstance(server.Assembly, server.Namespace, controller.ClassName, execDir, server?.Middleware?.Logging, controller.FileName);
        }

        private void RecreateApplicationLifecycle(Server server)
        {
            try
            {
                // Runs only when a lifecycle is configured and enabled; otherwise the server's
                // lifecycle is left unchanged.
                if (server.Lifecycle != null && server.Lifecycle.Enabled )
                {
                    string execDir = Path.GetDirectoryName(server.CurrentShadowPath ?? server.DllPath);
                    // Built from server.Assembly, which UpdateAssembly has just replaced, so the
                    // lifecycle class comes from the newly loaded code.
                    var newLifecycle = new ApplicationLifecycle(
                        server.Assembly,
                        server.Namespace,
                        server.Lifecycle.ClassName,
                        execDir,
                        server?.Middleware?.Logging,
                        server.Lifecycle.Enabled
                    );

                    // Replace old lifecycle
                    server.SetApplicationLifecycle(newLifecycle);

                    // Execute startup again
                    newLifecycle.ExecuteStartup();

                    // The new lifecycle is installed before ExecuteStartup, so if startup throws
                    // it stays installed and the error is only logged below.
                    Logger.LogInfo($"ApplicationLifecycle recreated and started");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error recreating ApplicationLifecycle: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports the outcome through the logger only; nothing is sent to clients here.
        /// </summary>
        private void NotifyHotReloadComplete(string serverName, bool success, string errorMessage)
        {
            if (success)
            {
                Logger.LogInfo($"Hot reload notification: server '{serverName}' reloaded successfully");
            }
            else
            {
                Logger.LogError($"Hot reload notification: server '{serverName}' failed to reload: {errorMessage}");
            }
        }

        public void Dispose()
        {
            // Timers are disposed under the lock so a callback's finally block cannot remove
            // entries while this loop enumerates them.
            lock (_lockObject)
            {
                // Dispose all debounce timers
                foreach (var timer in _debounceTimers)
                {
                    try
                    {
                        timer.Value.Dispose();
                    }
                    catch { }
                }
                _debounceTimers.Clear();
            }

            // Dispose all file watchers
            foreach (var watcher in _fileWatchers)
            {
                try
                {
                    // Events are switched off first so no new change event is raised while the
                    // watcher is being disposed.
                    watcher.Value.EnableRaisingEvents = false;
                    watcher.Value.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error disposing file watcher for '{watcher.Key}': {ex.Message}");
                }
            }
            _fileWatchers.Clear();
        }
    }
}
