// Stand-in for the Visual FoxPro automation servers (VFP 9, 10.0, 10.1, 10.2), which cannot run
// here. It runs no FoxPro: SetVar keeps values by name, Eval returns a kept value, DoCmd echoes.
using System;
using System.Collections.Generic;

namespace Interop.vfp
{
    public class FoxApplicationBase
    {
        private readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public bool Visible { get; set; }

        /// <summary>
        /// This stub only prints the command to the console, while Visual FoxPro's DoCmd runs it as
        /// a FoxPro command.
        /// </summary>
        public void DoCmd(string command)
        {
            Console.WriteLine($"VFP> {command}");
        }

        public void SetVar(string name, ref object value)
        {
            lock (_vars)
            {
                _vars[name] = value;
            }
            Console.WriteLine($"VFP> {name} = {value}");
        }

        /// <summary>
        /// This stub finds only a name stored by SetVar and gives null for anything else, while
        /// Visual FoxPro's Eval evaluates any expression.
        /// </summary>
        public object Eval(string expression)
        {
            lock (_vars)
            {
                return _vars.TryGetValue(expression, out var value) ? value : null;
            }
        }
    }

    public interface FoxApplication
    {
        bool Visible { get; set; }
        void DoCmd(string command);
        void SetVar(string name, ref object value);
        object Eval(string expression);
    }
}

namespace Interop.vfp9
{
    public interface FoxApplication : Interop.vfp.FoxApplication { }
    public class FoxApplicationClass : Interop.vfp.FoxApplicationBase, FoxApplication { }
}

namespace Interop.vfp100.x86
{
    public interface FoxApplication : Interop.vfp.FoxApplication { }
    public class FoxApplicationClass : Interop.vfp.FoxApplicationBase, FoxApplication { }
}

namespace Interop.vfp100.x64
{
    public interface FoxApplication : Interop.vfp.FoxApplication { }
    public class FoxApplicationClass : Interop.vfp.FoxApplicationBase, FoxApplication { }
}

namespace Interop.vfp101.x86
{
    public interface FoxApplication : Interop.vfp.FoxApplication { }
    public class FoxApplicationClass : Interop.vfp.FoxApplicationBase, FoxApplication { }
}

namespace Interop.vfp101.x64
{
    public interface FoxApplication : Interop.vfp.FoxApplication { }
    public class FoxApplicationClass : Interop.vfp.FoxApplicationBase, FoxApplication { }
}

namespace Interop.vfp102.x86
{
    public interface FoxApplication : Interop.vfp.FoxApplication { }
    public class FoxApplicationClass : Interop.vfp.FoxApplicationBase, FoxApplication { }
}

namespace Interop.vfp102.x64
{
    public interface FoxApplication : Interop.vfp.FoxApplication { }
    public class FoxApplicationClass : Interop.vfp.FoxApplicationBase, FoxApplication { }
}
