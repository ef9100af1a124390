using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SecurityHelper;
using System.Net.Http;
using System.Text;
using System.Management;  // Para obtener información del procesador y memoria
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace CalreRen.FoxCore
{
    /// <summary>
    /// AutoDual gives COM clients a dual interface over the public members, and the ProgId is the
    /// name under which a client creates the object.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("CalreRen.FoxCore")]
    [Guid("0e052bd1-3d62-423d-9b88-e8cb78f4b958")]
    [ComVisible(true)]
    public class FoxCore
    {
        /// <summary>
        /// Replaced with a new service on every Run call, built from the WorkingDirectory in effect
        /// at that moment.
        /// </summary>
        private LicenseService _licenseService;

        /// <summary>
        /// Object passed to SetContext; each script instance receives it as its public variable
        /// "context", and every TaskInfo keeps a reference to it.
        /// </summary>
        private object _context;
		/// <summary>
		/// Version number from 1 to 7 accepted by SetContext; Run reuses it so that each script
		/// instance is created for the same version as the main instance.
		/// </summary>
		private int _version;

        /// <summary>
        /// Main instance that receives every notification and the goVfpInstance handoff; it stays
        /// null until a SetContext call passes validation, which is why NotifyProgress checks it.
        /// </summary>
        private IVFPApplication _vfp;
        /// <summary>
        /// Taken only by UpdateTaskState.
        /// </summary>
        private object _tasksLock = new object();
		/// <summary>
		/// Null or empty means the WorkingDirectory getter falls back to the application base
		/// directory.
		/// </summary>
		private string _workingDirectory;
        /// <summary>
        /// A single slot, so only one NotifyFoxPro call at a time sets the shared FoxCoreTaskId and
        /// FoxCoreTaskResult variables and calls into the main instance, even when the timer and a
        /// task drain the queue together.
        /// </summary>
        private SemaphoreSlim _notificationSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Filled by Run's outcome branches, by NotifyProgress and by NotifyFoxPro when a delivery
        /// throws; emptied only by ProcessNotificationQueue.
        /// </summary>
        private ConcurrentQueue<NotificationInfo> _notificationQueue = new ConcurrentQueue<NotificationInfo>();
        /// <summary>
        /// Run, its background tasks and Cancel reach these maps from different threads, so they are
        /// concurrent dictionaries; Add still throws on a repeated id.
        /// </summary>
        private IDictionary<string, CancellationTokenSource> _cancellationTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Holds the live TaskInfo for each id from registration in Run until Cleanup; GetTaskInfo
        /// and Cancel read it.
        /// </summary>
        private IDictionary<string, TaskInfo> _tasks = new ConcurrentDictionary<string, TaskInfo>();
        /// <summary>
        /// Filled by the background task as soon as its instance exists; Cancel uses it to write
        /// the reason marker, and the catch blocks use it to read the script's flags.
        /// </summary>
        private IDictionary<string, IVFPApplication> _instances = new ConcurrentDictionary<string, IVFPApplication>();
        /// <summary>
        /// Read when Run arms its timeout source and again when it races the script against a
        /// delay; -1 means no limit for both CancelAfter and Task.Delay.
        /// </summary>
        private int _timeout = 30000; // 30 segundos por defecto
        /// <summary>
        /// MinVersion and MaxVersion bound the version accepted by SetContext, matching the seven
        /// entries of the table it shows.
        /// </summary>
        private static int MinVersion = 1;
        private static int MaxVersion = 7;

        /// <summary>
        /// Used to locate the license file through LicenseService and as the folder for
        /// FoxCore.log.
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(_workingDirectory))
                {
                    return AppDomain.CurrentDomain.BaseDirectory;
                }
                return _workingDirectory;
            }
        }

        /// <summary>
        /// Stored without a range check; Run reads it for every task it starts after this call.
        /// </summary>
        public void SetTimeout(int milliseconds)
        {
            _timeout = milliseconds;
        }

        /// <summary>
        /// Stored as given; passing null or an empty string restores the application base
        /// directory.
        /// </summary>
        public void SetWorkingDirectory(string workingDirectory)
        {
            _workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Invalid input is reported with a message box and never thrown, and it leaves any earlier
        /// context, version and main instance in place. runtimeMode is used only for the main
        /// instance; script instances are always created with "exe".
        /// </summary>
        public void SetContext(object context, int version, string runtimeMode = "exe")
        {								
			if(context==null){
				MessageBox.Show("El contexto no puede ser nulo","FoxCore", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}else if (version<MinVersion || version>MaxVersion){
				StringBuilder sb=new StringBuilder();
				sb.AppendLine("La correspondencia de versiones es la siguiente:");
				sb.AppendLine("1 = VFP9");
				sb.AppendLine("2 = VFP10.0 x86");
				sb.AppendLine("3 = VFP10.0 x64");
				sb.AppendLine("4 = VFP10.1 x86");
				sb.AppendLine("5 = VFP10.1 x64");
				sb.AppendLine("6 = VFP10.2 x86");
				sb.AppendLine("7 = VFP10.2 x64");
				MessageBox.Show(sb.ToString(),"Atención", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}else{
				// The three fields are set only together, so _vfp always matches _version and
				// _context.
				_context = context;
				_version=version;
				_vfp = VFPApplicationFactory.CreateApplication(version, _context, runtimeMode); 												
			}						
        }

        /// <summary>
        /// Throws ArgumentException for an empty or repeated id, but a license failure only shows a
        /// message box and returns without registering anything. The returned task finishes after
        /// the background work has stored its outcome and Cleanup has removed the id.
        /// </summary>
        public async System.Threading.Tasks.Task Run(string taskId, string script)
        {						
            if (string.IsNullOrEmpty(taskId))
            {
                throw new ArgumentException("El taskId no puede estar vacío");
            }

            // An id stays taken until Cleanup runs at the end of its own Run, so the same id can
            // be used again once that Run has finished.
            if (_tasks.ContainsKey(taskId))
            {
                throw new ArgumentException($"Ya existe una tarea con el ID: {taskId}");
            }
			
			// The license is checked against the current WorkingDirectory, so SetWorkingDirectory
			// has to be called before Run for it to take effect.
			_licenseService = new LicenseService(WorkingDirectory);

			try 
			{
				LicenseService licenseService = new LicenseService(WorkingDirectory);
			
				// Blocks until validation finishes; GetAwaiter().GetResult() rethrows the original
				// exception rather than an AggregateException, so the catch blocks below see its
				// real type.
				bool licenseValid = _licenseService.ValidateLicense().GetAwaiter().GetResult();
				if (!licenseValid)
				{
					StringBuilder sb=new StringBuilder();
					sb.AppendLine("Para generar una licencia tienes que seguir estos pasos:");
					sb.AppendLine("to generate a license you have to follow these steps:");
					sb.AppendLine();
					sb.AppendLine("1. Suscríbete de forma gratuita o conviertete en mecenas de la siguiente cuenta: www.membership.example/author");
					sb.AppendLine("1. Subscribe for free or become a patron at the following account: www.membership.example/author");
					sb.AppendLine();
					sb.AppendLine("2. Copia y pega el siguiente link en tu navegador: www.licensing.example/license/tu-correo-de-patreon@servidor.com");
					sb.AppendLine("2. Copy and paste the following link into your browser: www.licensing.example/license/your-patreon-email@server.com");
					sb.AppendLine();
					sb.AppendLine("3. Copia el fichero FoxCore.lic en la carpeta raíz de FoxCore");
					sb.AppendLine("3. Copy the FoxCore.lic file to the FoxCore root folder");
					sb.AppendLine();
					sb.AppendLine("4. Vuelve a iniciar la aplicación");
					sb.AppendLine("4. Restart the application");					
					sb.AppendLine();					
					throw new LicenseException(sb.ToString());
				}

				// The daily limit is checked only after the license is valid, and the counter is
				// incremented only after both checks pass.
				if (!_licenseService.CanProcessTask())
				{
					throw new LicenseException($"Has alcanzado el límite diario de tareas ({licenseService.MaxDailyTasks}). El contador se reiniciará en 24 horas desde la última tarea.");
				}
				
				// Incrementar el contador de tareas
				_licenseService.IncrementTaskCount();
				
			}
			catch (LicenseException lex)
			{
				// Reported to the user and swallowed, so a COM caller sees Run complete normally
				// with no task started.
				MessageBox.Show($"Error de licencia: {lex.Message}","FoxCore", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Error: {ex.Message}","FoxCore", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

            // This source is cancelled only by Cancel, which lets the outcome code tell a user or
            // timeout cancellation issued through Cancel apart from the timer-based timeout below.
            var cts = new CancellationTokenSource();
            _cancellationTokens.Add(taskId, cts);
            
            // The task starts as Pending and is switched to Running just before the background
            // work starts; Cancel does nothing while the state is Pending.
            var taskInfo = new TaskInfo
            {
                Id = taskId,
                State = TaskState.Pending,
                StartTime = DateTime.Now,
                Context = _context
            };
            _tasks.Add(taskId, taskInfo);

            // The finally around all of the execution means Cleanup runs whether the background
            // work completes, throws or is cancelled before it starts.
            try
            {
                // Kept separate from cts so that linkedCts cancelled while cts is not means the
                // timeout fired.
                using (var timeoutSource = new CancellationTokenSource())
                {
                    // Configurar timeout
                    timeoutSource.CancelAfter(_timeout);
                    
                    // Crear un token combinado
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, timeoutSource.Token))
                    {
                        // Timer para actualizaciones periódicas
                        using (var updateTimer = new System.Threading.Timer(async (_) =>
                        {
                            try
                            {
                                // Solo procesar notificaciones pendientes
                                await ProcessNotificationQueue();
                            }
                            catch when (linkedCts.Token.IsCancellationRequested)
                            {
                                // Operación cancelada, no hay nada que hacer
                            }
                        }, null, 0, 100))
                        {
                            // Ejecutar la tarea
                            taskInfo.State = TaskState.Running;
                            // Passing linkedCts.Token means that, if the token is already
                            // cancelled before the delegate starts, the delegate never runs and
                            // awaiting it throws TaskCanceledException, which leaves Run after
                            // Cleanup with no notification sent.
                            await System.Threading.Tasks.Task.Run(async () =>
                            {
                                try
                                {
                                    // Each task gets its own instance created with a null context;
                                    // the real context is handed over below through SetVar.
                                    IVFPApplication instanceVFP=VFPApplicationFactory.CreateApplication(_version, null, "exe");
                                    // Set by every branch that has already reported an outcome;
                                    // while it stays false, the finally block reports Failed only
                                    // if the script set internalError.
                                    bool isCancelled = false;

                                    // Registered before any script runs so that Cancel can reach
                                    // the instance; Add throws on a repeated id, and that
                                    // exception goes to the outer catch.
                                    _instances.Add(taskId, instanceVFP);

                                    try
                                    {
                                        try
                                        {
                                            // Skips all setup if the task was cancelled or timed
                                            // out while the instance was being created.
                                            linkedCts.Token.ThrowIfCancellationRequested();

                                            // Crear la tarea de ejecución
                                            instanceVFP.DoCmd("local script");
                                            // These public variables and their initial values
                                            // (empty marker, internalError false, empty
                                            // errorMessage) have to exist before the script
                                            // starts, because the catch blocks and the finally
                                            // read them on every path.
                                            instanceVFP.DoCmd("PUBLIC context");
                                            instanceVFP.DoCmd("PUBLIC __taskResult");
                                            instanceVFP.DoCmd("public taskCancelled, internalError, errorMessage, gcTaskId");
                                            instanceVFP.SetVar("context", _context);
                                            instanceVFP.SetVar("script", script);
                                            instanceVFP.SetVar("__taskResult", "");
                                            instanceVFP.SetVar("taskCancelled", "");
                                            instanceVFP.SetVar("internalError", false);
                                            instanceVFP.SetVar("errorMessage", "");
                                            instanceVFP.SetVar("gcTaskId", taskId);

                                            // Gives the main instance a reference to this task's
                                            // instance and the task id through public variables,
                                            // which are overwritten by each task that reaches this
                                            // point, and DeclareTaskVariables reads them
                                            // immediately afterwards.
                                            _vfp.DoCmd("PUBLIC goVfpInstance");
                                            _vfp.SetVar("goVfpInstance", instanceVFP.GetInstance());
                                            _vfp.DoCmd("PUBLIC gcFoxCoreTaskId");
                                            _vfp.SetVar("gcFoxCoreTaskId", taskId);
                                            
                                            _vfp.DoCmd("_screen.foxCore.DeclareTaskVariables(gcFoxCoreTaskId, goVfpInstance)");

                                            // A second check, so a cancellation that arrived
                                            // during setup stops the task before the script runs.
                                            linkedCts.Token.ThrowIfCancellationRequested();

                                            // The script runs on another pool thread and its
                                            // return value stays inside the instance in
                                            // __taskResult, which lets this code race it against a
                                            // delay.
                                            var task = System.Threading.Tasks.Task.Run(() => instanceVFP.DoCmd("__taskResult = EXECSCRIPT(script)"));
                                            
                                            // Esperar con timeout
                                            if (await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(_timeout)) != task)
                                            {
                                                // El timeout ocurrió antes que la tarea
                                                isCancelled = true;
                                                // Writes the "timedOut" marker, sends the Esc key to
                                                // the script instance and cancels cts; Cancel acts
                                                // only because the state is still Running at this
                                                // point.
                                                Cancel(taskId, true);
                                                taskInfo.State = TaskState.TimedOut;
                                                taskInfo.Error = "La operación excedió el tiempo límite";
                                                taskInfo.EndTime = DateTime.Now;

                                                // Notificar timeout
                                                var timeoutNotification = new NotificationInfo
                                                {
                                                    TaskId = taskId,
                                                    Type = "TimedOut",
                                                    Result = "",
                                                    Message = "La operación excedió el tiempo límite"
                                                };
                                                _notificationQueue.Enqueue(timeoutNotification);
                                                await ProcessNotificationQueue();
                                            }
                                            else
                                            {
                                                // The task is already finished, so this only
                                                // rethrows an exception raised by the script call,
                                                // which the general catch below handles.
                                                await task; // Esperar a que la tarea termine
                                                
                                                // The script returned, but a cancellation arrived
                                                // while it ran; for example, CancelAfter firing with
                                                // cts untouched leaves the marker empty and cts
                                                // uncancelled, so the task is reported as TimedOut.
                                                if (linkedCts.Token.IsCancellationRequested)
                                                {
                                                    // Verificar si fue cancelada por usuario o timeout
                                                    string cancelReason = (string)instanceVFP.Eval("taskCancelled");
                                                    if (cancelReason == "timedOut" || !cts.Token.IsCancellationRequested)
                                                    {
                                                        // Cancelada por timeout
                                                        isCancelled = true;
                                                        taskInfo.State = TaskState.TimedOut;
                                                        taskInfo.Error = "La operación excedió el tiempo límite";
                                                        taskInfo.EndTime = DateTime.Now;

                                                        // Notificar timeout
                                                        var timeoutNotification = new NotificationInfo
                                                        {
                                                            TaskId = taskId,
                                                            Type = "TimedOut",
                                                            Result = "",
                                                            Message = "La operación excedió el tiempo límite"
                                                        };
                                                        _notificationQueue.Enqueue(timeoutNotification);
                                                        await ProcessNotificationQueue();
                                                        return;
                                                    }
                                                    // Cancelled by the user: reported by the catch below.
                                                    linkedCts.Token.ThrowIfCancellationRequested();
                                                }
                                                
                                                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(500));

                                                // A script that set internalError is reported as Failed by
                                                // the finally block, not as Complete.
                                                if ((bool)instanceVFP.Eval("internalError"))
                                                {
                                                    return;
                                                }
                                                
                                                // Tarea completada normalmente
                                                var result = instanceVFP.Eval("__taskResult");
                                                instanceVFP.DoCmd($"RELEASE context");

                                                taskInfo.State = TaskState.Completed;
                                                taskInfo.EndTime = DateTime.Now;

                                                var completeNotification = new NotificationInfo
                                                {
                                                    TaskId = taskId,
                                                    Type = "Complete",
                                                    Result = result,
                                                    Message = ""
                                                };
                                                // Queued and drained at once; anything still waiting
                                                // is picked up by the timer.
                                                _notificationQueue.Enqueue(completeNotification);
                                                await ProcessNotificationQueue();
                                            }
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            // Reached from the ThrowIfCancellationRequested calls
                                            // before setup, before the script and after a user
                                            // cancellation.
                                            isCancelled = true;
                                            // A "timedOut" marker decides first; otherwise the
                                            // tokens decide, so a user Cancel, which writes
                                            // "userCancelled" and cancels cts, ends as Cancelled.
                                            String error=(String)_instances[taskId].Eval("taskCancelled");

                                            if(error=="timedOut"){
                                                taskInfo.State = TaskState.TimedOut;
                                                taskInfo.Error = "La operación excedió el tiempo límite";
                                                taskInfo.EndTime = DateTime.Now;

                                                // Notificar timeout
                                                var timeoutNotification = new NotificationInfo
                                                {
                                                    TaskId = taskId,
                                                    Type = "TimedOut",
                                                    Result = "",
                                                    Message = "La operación excedió el tiempo límite"
                                                };
                                                _notificationQueue.Enqueue(timeoutNotification);
                                                await ProcessNotificationQueue();
                                            }else{
                                                // The state is chosen by comparing against this
                                                // message text, so both strings have to stay
                                                // identical.
                                                var errorMessage = linkedCts.Token.IsCancellationRequested && !cts.Token.IsCancellationRequested ? 
                                                    "La operación excedió el tiempo límite" : 
                                                    "Tarea cancelada por el usuario";
                                                    
                                                taskInfo.State = errorMessage == "La operación excedió el tiempo límite" ? 
                                                    TaskState.TimedOut : 
                                                    TaskState.Cancelled;
                                                taskInfo.Error = errorMessage;
                                                taskInfo.EndTime = DateTime.Now;

                                                if (taskInfo.State == TaskState.Cancelled)
                                                {
                                                    var cancelNotification = new NotificationInfo
                                                    {
                                                        TaskId = taskId,
                                                        Type = "Cancelled",
                                                        Result = "",
                                                        Message = "Tarea cancelada por el usuario"
                                                    };
                                                    _notificationQueue.Enqueue(cancelNotification);
                                                    await ProcessNotificationQueue();
                                                }
                                                else
                                                {
                                                    var timeoutNotification = new NotificationInfo
                                                    {
                                                        TaskId = taskId,
                                                        Type = "TimedOut",
                                                        Result = "",
                                                        Message = errorMessage
                                                    };
                                                    _notificationQueue.Enqueue(timeoutNotification);
                                                    await ProcessNotificationQueue();
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError(ex.Message);
                                            isCancelled = true;
                                            bool flagInternalError=(bool)_instances[taskId].Eval("internalError");
                                            if(flagInternalError==true){
                                                String errorMessage=(String)_instances[taskId].Eval("errorMessage");
                                                taskInfo.State = TaskState.Failed;
                                                taskInfo.Error = errorMessage;
                                                taskInfo.EndTime = DateTime.Now;

                                                var failedNotification = new NotificationInfo
                                                {
                                                    TaskId = taskId,
                                                    Type = "Failed",
                                                    Result = "",
                                                    Message = errorMessage
                                                };
                                                _notificationQueue.Enqueue(failedNotification);
                                                await ProcessNotificationQueue();
                                            }else{
                                                String cancelReason=(String)_instances[taskId].Eval("taskCancelled");
                                                if(cancelReason=="userCancelled"){
                                                    taskInfo.State = TaskState.Cancelled;
                                                    taskInfo.Error = "Tarea cancelada por el usuario";
                                                    taskInfo.EndTime = DateTime.Now;

                                                    var cancelNotification = new NotificationInfo
                                                    {
                                                        TaskId = taskId,
                                                        Type = "Cancelled",
                                                        Result = "",
                                                        Message = "Tarea cancelada por el usuario"
                                                    };
                                                    _notificationQueue.Enqueue(cancelNotification);
                                                    await ProcessNotificationQueue();
                                                }else if(cancelReason=="timedOut"){											
                                                    taskInfo.State = TaskState.TimedOut;
                                                    taskInfo.Error = "La operación excedió el tiempo límite";
                                                    taskInfo.EndTime = DateTime.Now;

                                                    var timeoutNotification = new NotificationInfo
                                                    {
                                                        TaskId = taskId,
                                                        Type = "TimedOut",
                                                        Result = "",
                                                        Message = "La operación excedió el tiempo límite"
                                                    };
                                                    _notificationQueue.Enqueue(timeoutNotification);
                                                    await ProcessNotificationQueue();
                                                
                                                }else{
                                                    // No error flag and no recognised marker: the
                                                    // exception message becomes the reported error.
                                                    taskInfo.State = TaskState.Failed;
                                                    taskInfo.Error = ex.Message;
                                                    taskInfo.EndTime = DateTime.Now;

                                                    var failedNotification = new NotificationInfo
                                                    {
                                                        TaskId = taskId,
                                                        Type = "Failed",
                                                        Result = "",
                                                        Message = ex.Message
                                                    };
                                                    _notificationQueue.Enqueue(failedNotification);
                                                    await ProcessNotificationQueue();
                                                }
                                            }

                                        }
                                    }
                                    finally
                                    {
                                        // Si no fue manejada en los catch, comprobar si hubo un error interno
                                        if (!isCancelled)
                                        {
                                            // The finally also runs after the early return for
                                            // internalError, where isCancelled is still false, so
                                            // that script-reported error is reported as Failed
                                            // here with the script's errorMessage.
                                            bool flagInternalError=(bool)_instances[taskId].Eval("internalError");
                                            if(flagInternalError){
                                                String errorMessage=(String)_instances[taskId].Eval("errorMessage");
                                                taskInfo.State = TaskState.Failed;
                                                taskInfo.Error = errorMessage;
                                                taskInfo.EndTime = DateTime.Now;

                                                var failedNotification = new NotificationInfo
                                                {
                                                    TaskId = taskId,
                                                    Type = "Failed",
                                                    Result = "",
                                                    Message = errorMessage
                                                };
                                                _notificationQueue.Enqueue(failedNotification);
                                                await ProcessNotificationQueue();										
                                            }
                                        }
                                        // The script instance is quit on every path that reaches
                                        // this finally, while its entry stays in _instances until
                                        // Cleanup.
                                        instanceVFP.Quit();                                    
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex.Message);
                                    // This path covers failures outside the inner try, including
                                    // creating the instance. When creation threw there is no entry
                                    // in _instances and no marker, so the task is reported as Failed.
                                    String cancelReason=_instances.TryGetValue(taskId, out IVFPApplication failedInstance) ? (String)failedInstance.Eval("taskCancelled") : "";
                                    if(cancelReason=="userCancelled"){
                                        taskInfo.State = TaskState.Cancelled;
                                        taskInfo.Error = "Tarea cancelada por el usuario";
                                        taskInfo.EndTime = DateTime.Now;

                                        var cancelNotification = new NotificationInfo
                                        {
                                            TaskId = taskId,
                                            Type = "Cancelled",
                                            Result = "",
                                            Message = "Tarea cancelada por el usuario"
                                        };
                                        _notificationQueue.Enqueue(cancelNotification);
                                        await ProcessNotificationQueue();
                                    }else if(cancelReason=="timedOut"){
                                        taskInfo.State = TaskState.TimedOut;
                                        taskInfo.Error = "La operación excedió el tiempo límite";
                                        taskInfo.EndTime = DateTime.Now;

                                        var timeoutNotification = new NotificationInfo
                                        {
                                            TaskId = taskId,
                                            Type = "TimedOut",
                                            Result = "",
                                            Message = "La operación excedió el tiempo límite"
                                        };
                                        _notificationQueue.Enqueue(timeoutNotification);
                                        await ProcessNotificationQueue();
                                    }else{
                                        // Any other marker, including the initial empty string, is
                                        // reported as Failed with the exception message.
                                        taskInfo.State = TaskState.Failed;
                                        taskInfo.Error = ex.Message;
                                        taskInfo.EndTime = DateTime.Now;

                                        var failedNotification = new NotificationInfo
                                        {
                                            TaskId = taskId,
                                            Type = "Failed",
                                            Result = "",
                                            Message = ex.Message
                                        };
                                        _notificationQueue.Enqueue(failedNotification);
                                        await ProcessNotificationQueue();
                                    }
                                }
                            }, linkedCts.Token);
                        }
                    }
                }
            }
            finally
            {
                // After this, GetTaskInfo returns null and Cancel returns false for the id, while
                // TaskInfo references already handed out keep the final state.
                Cleanup(taskId);
            }
        }

        // Método para reintentar notificaciones fallidas
        private async System.Threading.Tasks.Task RetryNotification(NotificationInfo notification, int maxRetries = 3)
        {
            int retryCount = 0;
            while (retryCount < maxRetries)
            {
                try
                {
                    await NotifyFoxPro(notification);
                    break;
                }
                catch
                {
                    retryCount++;
                    if (retryCount < maxRetries)
                    {
                        await System.Threading.Tasks.Task.Delay(100 * retryCount); // Espera creciente entre reintentos
                    }
                }
            }
        }

        // Método para actualizar el estado de forma thread-safe
        private void UpdateTaskState(string taskId, TaskState newState, string error = null)
        {
            // Ids that are not present are ignored; EndTime is stamped on every call, and an empty
            // error keeps the previous Error text.
            lock (_tasksLock)
            {
                if (_tasks.ContainsKey(taskId))
                {
                    var taskInfo = _tasks[taskId];
                    taskInfo.State = newState;
                    if (!string.IsNullOrEmpty(error))
                    {
                        taskInfo.Error = error;
                    }
                    taskInfo.EndTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Never throws: any failure is logged and the notification is put back in the queue for a
        /// later pass. WaitAsync sits in the outer try, so Release in the inner finally runs only
        /// after the slot was actually taken.
        /// </summary>
        private async System.Threading.Tasks.Task NotifyFoxPro(NotificationInfo notification)
        {
            try
            {
                await _notificationSemaphore.WaitAsync();
                try
                {
                    _vfp.DoCmd("public FoxCoreTaskResult");
                    _vfp.DoCmd("public FoxCoreTaskId");
                    _vfp.SetVar("FoxCoreTaskId", notification.TaskId);

                    // Every type except Complete carries its text in Message, such as the script's
                    // errorMessage for Failed, while Complete carries the script's return value in
                    // Result.
                    if (notification.Type != "Complete")
                    {
                        _vfp.SetVar("FoxCoreTaskResult", notification.Message);
                    }
                    else
                    {
                        _vfp.SetVar("FoxCoreTaskResult", notification.Result);
                    }

                    // A type that matches no case still sets the two variables but calls no host
                    // method.
                    switch (notification.Type)
                    {
                        case "Complete":
                            _vfp.DoCmd("_screen.FoxCore.SetComplete(FoxCoreTaskId, FoxCoreTaskResult)");
                            break;
                        case "Failed":
                            _vfp.DoCmd("_screen.FoxCore.SetFailed(FoxCoreTaskId, FoxCoreTaskResult)");
                            break;
                        case "TimedOut":
                            _vfp.DoCmd("_screen.FoxCore.SetTimedOut(FoxCoreTaskId, FoxCoreTaskResult)");
                            break;
                        case "Cancelled":
                            _vfp.DoCmd("_screen.FoxCore.SetCancelled(FoxCoreTaskId, FoxCoreTaskResult)");
                            break;
                        // The names are built by appending the task id, so with id "t1" the
                        // command declares taskIdt1, messaget1 and percentaget1, and progress for
                        // different tasks uses separate variables.
                        case "Progress":
                            // Creamos variables únicas para este proceso
                            var taskIdVar = "taskId" + notification.TaskId;
                            var messageVar = "message" + notification.TaskId;
                            var percentageVar = "percentage" + notification.TaskId;
                            
                            // Declaramos las variables
                            _vfp.DoCmd($"public {taskIdVar}, {messageVar}, {percentageVar}");
                            
                            // Asignamos los valores a las variables
                            _vfp.SetVar(taskIdVar, notification.TaskId);
                            _vfp.SetVar(messageVar, notification.Message);
                            _vfp.SetVar(percentageVar, notification.Result);
                            
                            // Usamos las variables en el comando
                            var command = $"_screen.FoxCore.SetProgress({taskIdVar}, {messageVar}, {percentageVar})";
                            _vfp.DoCmd(command);
                            break;
                    }
                }
                finally
                {
                    _notificationSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // Log el error pero no detener la tarea
                LogError($"Error notifying FoxPro: {ex.Message}");
                // Reencolar la notificación para reintentar después
                _notificationQueue.Enqueue(notification);
            }
        }

        private async System.Threading.Tasks.Task ProcessNotificationQueue()
        {
            // Each pass delivers only the notifications queued before it started. Items that
            // NotifyFoxPro re-queues wait for the next pass, so a host that keeps rejecting one does
            // not hold the loop forever.
            int pending = _notificationQueue.Count;
            // The count is taken once: with three items queued and one re-queued by NotifyFoxPro,
            // this pass dequeues three and the re-queued item waits for the timer's next pass.
            while (pending-- > 0 && _notificationQueue.TryDequeue(out var notification))
            {
                await NotifyFoxPro(notification);
                // Each delivered item adds 50 ms, so a pass over five items takes at least 250 ms.
                await System.Threading.Tasks.Task.Delay(50); // Pequeña pausa entre notificaciones
            }
        }

        /// <summary>
        /// Returns true only for a known id whose state is Running and which still has a token;
        /// Pending tasks and tasks that already have a final state return false. While the
        /// background work has not yet stored an outcome, calling it again returns true again.
        /// </summary>
        public bool Cancel(string taskId, bool timedOut = false)
        {
            if (!_tasks.ContainsKey(taskId))
            {
                return false;
            }

            var taskInfo = _tasks[taskId];
            if (taskInfo.State == TaskState.Running)
            {
                if (_cancellationTokens.ContainsKey(taskId))
                {
                    // timedOut selects the "timedOut" marker, which the outcome code reports as
                    // TimedOut instead of Cancelled.
                    string reason="userCancelled";
					if(timedOut==true){
						reason="timedOut";
					}
					
					// The reason marker is written into the script's instance before the token is
					// cancelled, so the catch blocks that read "taskCancelled" see "userCancelled"
					// or "timedOut" rather than the initial empty string. Before the background task
					// has registered its instance, only the token is cancelled.
					if (_instances.TryGetValue(taskId, out IVFPApplication instance))
					{
						instance.SetVar("taskCancelled", reason);
						instance.DoCmd("keyboard '{esc}'");
					}
                    // Cancelling cts also cancels linkedCts, which the
                    // ThrowIfCancellationRequested checks in Run observe.
                    _cancellationTokens[taskId].Cancel();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the live object, which keeps changing while the task runs, and null for unknown
        /// ids or ids already removed by Cleanup.
        /// </summary>
        public TaskInfo GetTaskInfo(string taskId)
        {
            if (!_tasks.ContainsKey(taskId))
            {
                return null;
            }
            return _tasks[taskId];
        }

        /// <summary>
        /// Same as Cancel with the timeout reason; the result of Cancel is discarded, so callers
        /// cannot tell whether anything was cancelled.
        /// </summary>
        public void TimedOut(string taskId)
        {
            // Llamar al método Cancel con el flag timedOut en true
            Cancel(taskId, true);
        }

        // Método para obtener el número de cores lógicos
        public int GetLogicalProcessorCount()
        {
            // Environment.ProcessorCount gives the number of logical processors visible to the
            // process.
            return Environment.ProcessorCount;
        }
        
        // Método para obtener la memoria disponible en GB
        public double GetAvailableMemory()
        {
            // Asks WMI for FreePhysicalMemory, which Win32_OperatingSystem reports in kilobytes.
            using (var searcher = new ManagementObjectSearcher("SELECT FreePhysicalmemory FROM Win32_OperatingSystem"))
            using (var collection = searcher.Get())
            using (var results = collection.GetEnumerator())
            {
                results.MoveNext();

                // Dividing by 1024 twice turns kilobytes into gigabytes: 8388608 KB gives 8.0.
                var freeMemory = results.Current["FreePhysicalMemory"];
                // La memoria viene en KB, convertimos a GB
                return Convert.ToDouble(freeMemory) / 1024 / 1024;
            }
        }

        /// <summary>
        /// Ignored until SetContext has created the main instance. For example,
        /// NotifyProgress("t1", "Loading", 42.5) queues a Progress item whose Result is 42.5, which
        /// NotifyFoxPro passes to SetProgress through percentaget1.
        /// </summary>
        public async System.Threading.Tasks.Task NotifyProgress(string taskId, string message, double percentage)
        {
            // Validar que _vfp esté inicializado
            if (_vfp == null)
            {
                return; // Ignorar si no hay referencia a VFP
            }
            
            // Crear la notificación de progreso
            var progressNotification = new NotificationInfo
            {
                TaskId = taskId,
                Type = "Progress",
                Result = percentage,
                Message = message
            };
            
            // Encolar la notificación para su procesamiento
            _notificationQueue.Enqueue(progressNotification);
            
            // Procesar la cola de notificaciones de forma asíncrona
            await ProcessNotificationQueue();
        }

        /// <summary>
        /// Each removal is guarded, so ids missing from some or all maps, such as when the
        /// background work never registered an instance, are tolerated.
        /// </summary>
        private void Cleanup(string taskId)
        {
            if (_tasks.ContainsKey(taskId))
            {
                _tasks.Remove(taskId);
            }
            
            if (_instances.ContainsKey(taskId))
            {
                _instances.Remove(taskId);
            }
            
            if (_cancellationTokens.ContainsKey(taskId))
            {
                _cancellationTokens.Remove(taskId);
            }
        }

        /// <summary>
        /// Appends one line per call to FoxCore.log in WorkingDirectory, prefixed with a yyyy-MM-dd
        /// HH:mm:ss timestamp; every exception from the write is swallowed so that logging never
        /// interrupts the caller.
        /// </summary>
        private void LogError(string error)
        {
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(WorkingDirectory, "FoxCore.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {error}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }
    }
}
