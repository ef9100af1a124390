/*
 * Wraps one web request for the backend. It holds the request and response objects typed as
 * object, the matched route, the server, and a string-keyed Items dictionary through which the
 * body, response body, URL path and correlation ID are written and read. GetStatusCode looks up
 * FoxServerResponseClass in the server's assembly by reflection, calls its GetStatusCode on the
 * response object, and returns -1 on any failure. Dispose calls a CleanUp method on the request
 * and response when they expose one, releases both with Marshal.FinalReleaseComObject and clears
 * the dictionary, so the context cannot be used afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;

namespace FoxServer
{


    public class FoxWebContext : IDisposable
    {
        private const string BODY_KEY = "body";
        private const string RESPONSE_BODY_KEY = "response_body";
        private const string URL_PATH = "urlPath";
        private const string CORRELATION_ID = "CorrelationId";

        // Declare as object instead of specific type to avoid type loading issues
        public object Request;
        
        // Declare as object instead of specific type to avoid type loading issues  
        public object Response;
        
        public RouteMatch RouteMatch;
        public Server Server;
        public Dictionary<string, object> Items;
        
        // Tracking disposal state
        private bool _disposed = false;
        public ResponseType ResponseType;
        public string Status;
        public object Data;
        public string Message;
        public int StatusCode;
        public string FilePath;

        public FoxWebContext(object request, object response, RouteMatch routeMatch, Server server)
        {
            Request = request;
            Response = response;
            this.RouteMatch = routeMatch;
            // The server is kept so GetStatusCode can find the response class in its assembly and
            // so errors can be logged against it.
            this.Server = server;
            // The body, URL path and response body start as empty strings, so their getters return
            // "" before any setter runs. The correlation ID gets no entry until SetCorrelationId
            // is called.
            this.Items = new Dictionary<string, object>();
            this.Items[BODY_KEY] = "";
            this.Items[URL_PATH] = "";
            this.Items[RESPONSE_BODY_KEY] = "";        
             
            this._disposed = false;
        }


        public void SetCorrelationId(string correlationId) {
            this.Items[CORRELATION_ID] = correlationId;
        }
        public string GetCorrelationId() {
            // The indexer throws KeyNotFoundException if SetCorrelationId was never called, unlike
            // the other getters, whose keys are seeded by the constructor.
            return (string)this.Items[CORRELATION_ID];
        }

        
        public void SetBody(string body) {
            this.Items[BODY_KEY] = body;
        }
        
        public string GetBody() {
            return (string)this.Items[BODY_KEY];
        }
        
        public void SetResponseBody(string responseBody) {
            this.Items[RESPONSE_BODY_KEY] = responseBody;
        }
        
        public string GetResponseBody() {
            return (string)this.Items[RESPONSE_BODY_KEY];
        }
        
        public void SetUrlPath(string urlPath) {
            this.Items[URL_PATH] = urlPath;
        }
        
        public string GetUrlPath() {
            return (string)this.Items[URL_PATH];
        }
        
        public int GetStatusCode()
        {
            // Get status code
            int nStatusCode;
            try
            {
                // The type name is built from the server's namespace, so a Namespace of "App"
                // looks up "App.FoxServerResponseClass". If no such type exists, loResponseType is
                // null, the GetMethod call throws, and the final catch returns -1.
                Type loResponseType = this.Server.Assembly.GetType($"{this.Server.Namespace}.FoxServerResponseClass");
                MethodInfo loMethod = loResponseType.GetMethod("GetStatusCode");

                if (loMethod == null)
                {
                    nStatusCode = -1;
                }
                else{
                    // Invoke returns object, so the unboxing cast succeeds only if the backend
                    // method returns an int.
                    nStatusCode = (int)loMethod.Invoke(this.Response, null);
                }
                    
            }
            catch(TargetInvocationException loTargetEx)
            {       
                // A COM error gets its formatted message printed; any other error gets both the
                // outer and inner messages. Either way the result is -1.
                if (loTargetEx.InnerException is System.Runtime.InteropServices.COMException)
                {
                    Console.WriteLine(FoxServerHelper.GetComExceptionMessage((System.Runtime.InteropServices.COMException)loTargetEx.InnerException));

                }
                else{
                    Console.WriteLine($"Error de invocación: {loTargetEx.Message}");
                    Console.WriteLine($"Error interno: {loTargetEx.InnerException.Message}");
                }
                nStatusCode = -1;   
            }
            catch (COMException loComEx)
            {
                FoxServerHelper.GetComExceptionMessage(loComEx);
                LoggingMiddleware.LogServerError(loComEx, this.Server);
                string detailedMessage = "COM error in GetStatusCode.";
                
                // GetExceptionForHR maps the COM error code to a managed exception, and that
                // exception's message is appended to the detail text.
                Exception lException = System.Runtime.InteropServices.Marshal.GetExceptionForHR(loComEx.ErrorCode);
                if (lException != null)
                {
                    detailedMessage += $"\nDetails: {lException.Message}";
                }
                nStatusCode = -1;
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogServerError(ex, this.Server);
                nStatusCode = -1;
            }

            // -1 marks every failure path, and a real HTTP status code is never negative.
            return nStatusCode;         	

        }

        // Explicit release method to release COM objects without relying on the GC
        public void Dispose()
        {
            // Dispose(true) releases the wrapped objects and clears the context's state;
            // SuppressFinalize then stops the finalizer from making a second pass.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so calling Dispose more than once does nothing after the
            // first call.
            if (_disposed)
                return;
                
            // The wrapped objects are touched only on an explicit Dispose. When the finalizer
            // calls with false, other managed objects may already be finalized, so only the flag
            // is set.
            if (disposing)
            {
                // Release Request COM object
                if (Request != null)
                {
                    try
                    {
                        
                        // Try to call CleanUp if the method exists
                        Type requestType = Request.GetType();
                        // When there is no CleanUp method the call is skipped and the release
                        // still happens. Any exception from the lookup, the call or the release is
                        // logged, and finally still clears the field.
                        MethodInfo cleanUpMethod = requestType.GetMethod("CleanUp");
                        if (cleanUpMethod != null)
                        {
                            cleanUpMethod.Invoke(Request, null);
                        }
                        
                        // Release COM object
                        Marshal.FinalReleaseComObject(Request);
                    }
                    catch (Exception ex)
                    {
                        LoggingMiddleware.LogError(ex);
                    }
                    finally
                    {
                        Request = null;
                    }
                }
                
                // Release Response COM object
                if (Response != null)
                {
                    try
                    {
                        // Try to call CleanUp if the method exists
                        Type responseType = Response.GetType();
                        MethodInfo cleanUpMethod = responseType.GetMethod("CleanUp");
                        if (cleanUpMethod != null)
                        {
                            cleanUpMethod.Invoke(Response, null);
                        }
                        
                        // Release COM object
                        Marshal.FinalReleaseComObject(Response);
                    }
                    catch (Exception ex)
                    {
                        LoggingMiddleware.LogError(ex);
                    }
                    finally
                    {
                        Response = null;
                    }
                }
                
                // Clear managed objects
                if (Items != null)
                {
                    // After this, the Get and Set accessors throw NullReferenceException, because
                    // Items is null.
                    Items.Clear();
                    Items = null;
                }

                RouteMatch = null;
            }
            
            _disposed = true;
        }
        
        /// <summary>
        /// Passes false, so the finalizer never touches Request, Response or Items.
        /// </summary>
        ~FoxWebContext()
        {
            Dispose(false);
        }
    }
}
