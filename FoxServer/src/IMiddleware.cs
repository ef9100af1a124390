/*
 * Two async hooks get the same GlobalContext; PreProcess returns a bool.
 */
using System.Threading.Tasks;

namespace FoxServer
{
    public interface IMiddleware
    {
        Task<bool> PreProcess(GlobalContext globalContext);
        Task PostProcess(GlobalContext globalContext);
    }
}
