/*
 * Runs an API request by invoking the routed controller method through FoxServerHelper and turns
 * any exception into a JSON error response. Exceptions are checked from most specific to least. A
 * TargetInvocationException that wraps a COM error is answered with that error's formatted
 * message. A bare COMException is answered with its own message. Anything else is logged as a
 * server error and answered with a fixed text.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using System.Reflection;
using Newtonsoft.Json;

namespace FoxServer
{
    /// <summary>
    /// Handles API requests by routing them to the appropriate VFP backend services
    /// </summary>
    public class ApiRequestHandler
    {
        static readonly HttpClient _httpClient = new HttpClient();
        private ILicenseService _licenseService;

        public ApiRequestHandler(ILicenseService licenseService)
        {
			this._licenseService = licenseService;		
		}

        public async Task HandleRequest(GlobalContext globalContext)
        {
            try
            {		
				// Exceptions raised inside a reflection call arrive wrapped in
				// TargetInvocationException, which is why that catch comes first.
				await FoxServerHelper.InvokeControllerMethod<bool>(globalContext);
            }
            catch (TargetInvocationException loTargetEx)
            {       
                string cMsg = "Internal error";
                if (loTargetEx.InnerException is System.Runtime.InteropServices.COMException)
                {
                    cMsg = FoxServerHelper.GetComExceptionMessage((System.Runtime.InteropServices.COMException)loTargetEx.InnerException);  
                }
                else{
                    // Failures that are not COM errors are only printed to the console; the client
                    // still gets the generic "Internal error" text.
                    Console.WriteLine($"Error de invocación: {loTargetEx.Message}");
                    Console.WriteLine($"Error interno: {loTargetEx.InnerException.Message}");
                }
                // The status is set before ResponseJson writes the body, because an HttpListener
                // response cannot change its status once output has started.
                globalContext.HttpContext.Response.StatusCode = 500;
                await FoxServerHelper.ResponseJson(globalContext.HttpContext.Response, "error", null, $"Internal server error: {cMsg}");
            }
            catch (System.Runtime.InteropServices.COMException loComEx)
            {
                var message = FoxServerHelper.GetComExceptionMessage(loComEx);
                
                await FoxServerHelper.ResponseJson(globalContext.HttpContext.Response, "error", null, $"Internal server error: {loComEx.Message}");
            }
            catch (Exception ex)
            {
                // The response carries a fixed message and no exception text; the details go only
                // to the server's error log.
                LoggingMiddleware.LogServerError(ex, globalContext.Server);
                globalContext.HttpContext.Response.StatusCode = 500;
                await FoxServerHelper.ResponseJson(globalContext.HttpContext.Response, "error", null, "Error processing API request");
            }
        }
    }
}
