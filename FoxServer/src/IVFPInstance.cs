/*
 * Contract for an instance that runs commands, sets variables, evaluates expressions, reports
 * health and environment, and quits.
 */
namespace FoxServer
{
    public interface IVFPInstance
    {
        void DoCmd(string command);
        void SetVar(string name, object value);
        object Eval(string expression);
        void Quit();
        bool IsHealthy();
        string GetEnvironment();
        void AppendEnvLine(string environment);
        void SetVisible(bool visible);
    }
}
