/*
 * Adds an X-Powered-By header after processing unless the license service allows white labelling,
 * then hands control to the next middleware's PostProcess.
 */
using System.Threading.Tasks;

namespace FoxServer
{
    public class WhiteLabelMiddleware : MiddlewareBase
    {
        public WhiteLabelMiddleware(IMiddleware pNext) : base(pNext)
        {
        }

        public async override Task PostProcess(GlobalContext globalContext)
        {
            if (!globalContext.LicenseService.AllowWhiteLabel)
                globalContext.HttpContext.Response.Headers.Add("X-Powered-By", "Foxserver/2.0");

            if (_next != null)
                await _next.PostProcess(globalContext);
        }
    }
}
