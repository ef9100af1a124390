using System;

namespace FoxCoreExample
{
    /// <summary>
    /// Plays the Visual FoxPro session that loads FoxCore: its own runtime is the host context.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var runtime = new Interop.vfp101.x64.FoxApplicationClass();
            var foxCore = new CalreRen.FoxCore.FoxCore();
            foxCore.SetWorkingDirectory(AppDomain.CurrentDomain.BaseDirectory);
            foxCore.SetContext(runtime, 5);
            foxCore.SetTimeout(10000);
            foxCore.NotifyProgress("task1", "Loading customers", 25).Wait();
            object processors = foxCore.GetLogicalProcessorCount();
            runtime.SetVar("processorCount", ref processors);
            // Without FoxCore.lic, Run shows the licence message boxes and returns.
            foxCore.Run("task1", "RETURN 'done'").Wait();
        }
    }
}
