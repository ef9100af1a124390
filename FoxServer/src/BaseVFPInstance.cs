using System;
using FoxServer;

namespace FoxServer
{
    /// <summary>
    /// Serialises every call into one engine behind a per-instance lock, so a single instance never
    /// runs two commands at once.
    /// </summary>
    public abstract class BaseVFPInstance<T> : IVFPInstance, IDisposable where T : class, IVFPInstance
    {
        protected T _instance;
        protected abstract T CreateInstance();


        private readonly object _instanceLock = new object();

        public BaseVFPInstance()
        {
            // A virtual call made from the base constructor, so CreateInstance must not depend on
            // fields of the derived class.
            _instance = CreateInstance();
        }

        public void DoCmd(string command)
        {
            lock (_instanceLock)
            {
                _instance.DoCmd(command);
            }
        }

        public void SetVar(string name, object value)
        {
            lock (_instanceLock)
            {
                _instance.SetVar(name, value);
            }
        }

        public object Eval(string expression)
        {
            lock (_instanceLock)
            {
                return _instance.Eval(expression);
            }
        }

        public void Quit()
        {
            lock (_instanceLock)
            {
                if (_instance != null)
                {
                    _instance.Quit();
                    // Nulling the adapter makes a second Quit or Dispose a no-op.
                    _instance = default(T);
                }
            }
        }

        /// <summary>
        /// Fails on a missing adapter or when a trivial evaluation takes more than 5 seconds.
        /// </summary>
        public bool IsHealthy()
        {
            Logger.LogInfo("Ejecutando IsHealthy de BaseVFPInstance");
            try
            {
                if (_instance == null) return false;

                // Run on another task so a hung engine cannot block this check past the timeout.
                // The task takes the lock itself, so the evaluation never runs beside another call.
                var checkTask = System.Threading.Tasks.Task.Run(() =>
                {
                    lock (_instanceLock)
                    {
                        return _instance.Eval("1+1");
                    }
                });
                var completed = checkTask.Wait(TimeSpan.FromSeconds(5));

                // On a timeout the task keeps running and keeps the lock, so the next caller
                // waits behind the hung call.
                if (!completed)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HEALTH-CHECK] Instance health check failed: {ex.Message}");
                return false;
            }
        }

        public void Dispose()
        {
            lock (_instanceLock)
            {
                // Quit takes the same lock again; this works because Monitor locks are re-entrant
                // on the same thread.
                this.Quit();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// These three calls throw NullReferenceException once Quit has run.
        /// </summary>
        public string GetEnvironment()
        {
            lock (_instanceLock)
            {
                return this._instance.GetEnvironment();
            }
        }

        public void AppendEnvLine(string environment)
        {
            lock (_instanceLock)
            {
                this._instance.AppendEnvLine(environment);
            }
        }

        public void SetVisible(bool visible)
        {
            lock (_instanceLock)
            {
                this._instance.SetVisible(visible);
            }
        }
    }
}
