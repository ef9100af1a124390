// Stand-in for a FoxServer backend (on Windows the interop assembly of a Visual FoxPro COM DLL,
// which cannot be built here). The lifecycle class: a dated line in lifecycle.log per event.
using System;
using System.IO;

namespace FoxBackend
{
    public class AppLifecycle : BackendObject
    {
        public void OnStartup()
        {
            Append("startup");
        }

        public void OnShutdown()
        {
            Append("shutdown");
        }

        private void Append(string what)
        {
            File.AppendAllText(Path.Combine(WorkingDirectory, "lifecycle.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}{Environment.NewLine}");
            Log(what);
        }
    }
}
