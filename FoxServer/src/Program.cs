/*
 * Runs the server either from the console or as a Windows service, and installs or removes that
 * service. Start reads the first argument. "--install-service" and "--uninstall-service" register
 * or delete the service through sc when the process is elevated. "--service" hands control to
 * ServiceBase.Run with FoxWindowsService. No argument, or any other argument, starts FoxServer in
 * the foreground. FoxWindowsService starts the same FoxServer on a background task; on stop it
 * cancels the task's token, calls Stop and waits up to ten seconds. FoxServerInstaller describes
 * the service for installer tools that look for the RunInstaller attribute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Principal;
using System.Reflection;


namespace FoxServer
{
    public class Program
    {        
		/// <summary>
		/// Printed by HandleLicenseError as the place to read about subscription levels.
		/// </summary>
		private static string _patreonUrl = "http://www.subscription-tiers.example";
 		private static bool _isStopping = false;

        public static void Main(string[] args)
        {
            // Blocks the main thread on the async Start, because Main here is synchronous.
            Start(args).GetAwaiter().GetResult();
        }

        public static async Task Start(string[] args)
        {      
            try
            {
                // Verify service parameters
                if (args.Length > 0)
                {
                    // Only the first argument is read, and it is lowercased, so "--SERVICE" also
                    // matches. An unknown first argument falls through to console mode.
                    switch (args[0].ToLower())
                    {
                        case "--install-service":
                            HandleServiceInstallation();
                            return;

                        case "--uninstall-service":
                            HandleServiceUninstallation();
                            return;

                        case "--service":
                            // The flag is set before ServiceBase.Run, so any logging that happens
                            // during service start already sees the service mode.
                            Logger.IsService = true;
                            // ServiceBase.Run blocks until the service stops, and the return then
                            // skips the console path.
                            ServiceBase.Run(new FoxWindowsService());
                            return;
                    }
                }

                // If not we run in console mode
                Logger.IsService = false;
                ConsoleHelper.WriteHeader("Starting FoxServer in console mode...");
                // cts is local and never cancelled in this method. If Start ends by cancellation,
                // the OperationCanceledException catch reports the stop and exits with code 0.
                var cts = new CancellationTokenSource();                
                FoxServer foxServer = new FoxServer();
                await foxServer.Start(cts.Token);

            }
            catch (OperationCanceledException)
            {
                ConsoleHelper.WriteHeader("Server stopped");
                Environment.Exit(0);
            }
            catch (LicenseException licEx)
            {
                // Listed before the general catch, so license failures get their own message
                // before exiting with code 1.
                HandleLicenseError(licEx);
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                HandleGeneralError(ex);
                Environment.Exit(1);
            }
            // While _isStopping is false, the console waits for a keypress after the server
            // returns, so the output stays visible.
            if (!_isStopping)
            {
                Console.WriteLine();
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
            
            // Every path that reaches this line exits with code 0.
            Environment.Exit(0);
        }

        private static void HandleServiceInstallation()
        {
            // Creating a service needs administrator rights, so without them only an error is
            // printed and sc is never started.
            if (!IsAdministrator())
            {
                ConsoleHelper.WriteError("Administrator permissions are required to install the service");
                return;
            }

            try
            {
                // Location is the path of the running assembly. It is registered with "--service"
                // appended, so the installed service enters through the ServiceBase branch of
                // Start.
                string executablePath = Assembly.GetExecutingAssembly().Location;
                // The spaces after "binPath=" and "start=" are part of the syntax sc requires. The
                // outer quotes keep binPath as one argument to sc; the escaped inner quotes register
                // the executable path quoted, so a path with spaces is not split by the service
                // manager.
                string command = $@"sc create FoxServer binPath= """"{executablePath}"" --service"" start= auto";
                
                // Waits for sc and reports success only when it exits with 0.
                using (Process process = Process.Start("cmd.exe", $"/c {command}"))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        ConsoleHelper.WriteError($"Error installing service: sc exited with code {process.ExitCode}");
                        return;
                    }
                }
                ConsoleHelper.WriteSuccess("Service installed correctly");
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteError($"Error installing service: {ex.Message}");
            }
        }

        private static void HandleServiceUninstallation()
        {
            if (!IsAdministrator())
            {
                ConsoleHelper.WriteError("Administrator permission are required to unistall the service");
                return;
            }

            try
            {
                // The same applies here: the uninstall is reported as done only when sc exits
                // with 0.
                using (Process process = Process.Start("sc", "delete FoxServer"))
                {
                    // The process is waited for, so ExitCode is valid when it is read.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        ConsoleHelper.WriteError($"Error unistalling service: sc exited with code {process.ExitCode}");
                        return;
                    }
                }
                ConsoleHelper.WriteSuccess("Service uninstalled correctly");
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteError($"Error unistalling service: {ex.Message}");
            }
        }

        private static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // This returns true only when the current token holds the Administrators role, which
            // under UAC means an elevated process.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Writes the message to the log, then to the console along with the subscription link. The
        /// feature, required tier and current tier lines appear only when the exception names a
        /// feature.
        /// </summary>
        private static void HandleLicenseError(LicenseException ex)
        {
            // Log para el archivo
            Logger.LogError($"=== LICENSE ERROR ===");
            Logger.LogError($"{ex.Message}");
            
            // Mensaje amigable para la consola
            Console.WriteLine();
            ConsoleHelper.WriteHeader("LICENSE ERROR");
            Console.WriteLine(ex.Message);
            Console.WriteLine();
            ConsoleHelper.WriteInfo("For more information on subscription levels:");
            ConsoleHelper.WriteHighLight(_patreonUrl);
            Console.WriteLine();

            if (!string.IsNullOrEmpty(ex.Feature))
            {
                Console.ResetColor();
                ConsoleHelper.WriteWarning($"Required feature: {ex.Feature}");
                ConsoleHelper.WriteWarning($"Required tier: {ex.RequiredTier}");
                ConsoleHelper.WriteWarning($"Current tier: {ex.LicenseType}");
                Console.WriteLine();
            }
        }
        
        private static void HandleGeneralError(Exception ex)
        {
            // The log gets the full ToString, stack trace included, while the console gets only
            // the message and, if present, the message of the first inner exception.
            Logger.LogError($"{ex.ToString()}");
            ConsoleHelper.WriteError("Critical Error:");
            ConsoleHelper.WriteError($"{ex.Message}");

            if (ex.InnerException != null)
            {
                ConsoleHelper.WriteError("Inner Exception: " + ex.InnerException.Message);
            }
        }     
    }

    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find this class. It registers
    /// the service under the name FoxServer with automatic start.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class FoxServerInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller processInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        public FoxServerInstaller()
        {
            // Configura el servicio
            processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            // Configura el servicio para ejecutarse como LocalService (sin privilegios elevados)
            processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;

            // Configura los detalles del servicio
            serviceInstaller.ServiceName = "FoxServer";
            serviceInstaller.DisplayName = "Fox Server";
            serviceInstaller.Description = "Multiservice HTTP server";
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // Añade los instaladores
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
    
    /// <summary>
    /// Hosts FoxServer under the Service Control Manager. OnStart launches the server, OnStop
    /// cancels and stops it, and Dispose waits briefly for the stop task before disposing the
    /// server and the token source.
    /// </summary>
    public class FoxWindowsService : ServiceBase
    {
        private FoxServer _server;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Kept in a field so Dispose can wait for a shutdown that ran past OnStop's timeout.
        /// </summary>
        private Task _stopTask;

        public FoxWindowsService()
        {
            ServiceName = "FoxServer";
            // With CanStop set, stop requests reach OnStop; pause and continue requests are
            // refused.
            CanStop = true;
            CanPauseAndContinue = false;
            // AutoLog makes ServiceBase write start and stop entries to the Windows event log.
            AutoLog = true;

            Logger.IsService = true;
        }

        /// <summary>
        /// OnStart must return quickly to the Service Control Manager, so the server runs on a
        /// background task. A failure on that task is logged and stops the service.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                Logger.LogInfo("FoxServer service starting...");
                _cancellationTokenSource = new CancellationTokenSource();
                // Both fields are assigned before the task starts, so OnStop can reach them even
                // while Start is still running.
                _server = new FoxServer();
                
                // Ejecuta el servidor en un task separado
                Task.Run(async () =>
                {
                    try
                    {
                        await _server.Start(_cancellationTokenSource.Token);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Critical error in FoxServer: {ex.Message}");
                        Logger.LogError(ex.StackTrace);
                        
                        Logger.LogError("FoxServer will attempt graceful shutdown due to critical error");
                        // ServiceBase.Stop ends up in OnStop, so a crash on the server task shuts
                        // down through the same cancel-then-stop path as a normal stop.
                        Stop();
                    }
                });
                
                Logger.LogInfo("FoxServer service started successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error starting FoxServer service: {ex.Message}");
                // Rethrowing makes the start fail, so the Service Control Manager reports an error
                // and does not mark the service as running.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                Logger.LogInfo("FoxServer service stop requested...");
                // The shutdown runs on a worker task so OnStop can limit how long it waits.
                // Cancellation is signalled first, then Stop is called on the server.
                _stopTask = Task.Run(() =>
                {
                    try
                    {
                        Logger.LogInfo("Starting graceful shutdown process...");

                        // 1. Cancel the CancellationToken
                        if (_cancellationTokenSource != null)
                        {
                            _cancellationTokenSource.Cancel();
                        }
                        
                        // 2. Stop the server
                        if (_server != null)
                        {
                            _server.Stop();
                        }
                        
                        Logger.LogInfo("Graceful shutdown completed");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error during graceful shutdown: {ex.Message}");
                    }
                });
                
                // Esperar a que termine el proceso de parada con timeout
                if (!_stopTask.Wait(10000)) // 10 segundos de timeout
                {
                    // Reached when the shutdown task has not finished within 10000 ms. The task
                    // keeps running and OnStop returns anyway.
                    Logger.LogWarning("Graceful shutdown timeout - service will stop anyway");
                }

                Logger.LogInfo("FoxServer service stopped");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in OnStop: {ex.Message}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Asegurar que la tarea de parada termine
                    if (_stopTask != null && !_stopTask.IsCompleted)
                    {
                        // Waits at most five more seconds, and then continues whether or not the
                        // task has finished.
                        _stopTask.Wait(5000);
                    }
                    
                    if (_server != null)
                    {
                        // The field is nulled after disposal, so a second Dispose call skips the
                        // server.
                        _server.Dispose();
                        _server = null;
                    }
                    
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error in Dispose: {ex.Message}");
                }
            }
            
            // The catch above swallows cleanup errors, so base.Dispose always runs.
            base.Dispose(disposing);
        }
    }
}
