// Stand-in for a FoxServer backend (on Windows the interop assembly of a Visual FoxPro COM DLL,
// which cannot be built here). The setters FoxServer calls on every controller and lifecycle object.
using System;
using System.IO;

namespace FoxBackend
{
    public abstract class BackendObject
    {
        private static readonly object _logLock = new object();

        protected string WorkingDirectory = Directory.GetCurrentDirectory();
        private bool _logging;
        private string _logFile;
        private string _correlationId;

        public void SetWorkingDirectory(string workingDirectory)
        {
            WorkingDirectory = workingDirectory;
        }

        public void SetLogging(bool enabled)
        {
            _logging = enabled;
        }

        public void SetLogFile(string logFile)
        {
            _logFile = logFile;
        }

        public void SetCorrelationId(string correlationId)
        {
            _correlationId = correlationId;
        }

        public void CleanUp()
        {
            Log("cleanup");
        }

        protected void Log(string message)
        {
            if (!_logging || string.IsNullOrEmpty(_logFile))
            {
                return;
            }
            lock (_logLock)
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(_logFile));
                Directory.CreateDirectory(folder);
                File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{_correlationId}] {GetType().Name}: {message}{Environment.NewLine}");
            }
        }
    }
}
