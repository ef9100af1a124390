/*
 * Base for a singly linked middleware chain. Each instance holds the next link, and the default
 * PreProcess and PostProcess just forward to it; PreProcess returns true at the end of the chain
 * so that processing continues.
 */
using System.Threading.Tasks;

namespace FoxServer
{
    public abstract class MiddlewareBase: IMiddleware
    {
        protected IMiddleware _next;

        public MiddlewareBase(IMiddleware pNext)
        {
            _next = pNext;
        }

        public virtual async Task<bool> PreProcess(GlobalContext globalContext)
        {
            if (_next != null)
            {
                 return await _next.PreProcess(globalContext);
            }
            return true;
        }

        public virtual async Task PostProcess(GlobalContext globalContext)
        {
			
			if (_next != null)
            {
                await _next.PostProcess(globalContext);
            }
          
           	await Task.CompletedTask;
        }
    }
}
