/*
 * Copies what the backend response object recorded onto the outgoing response, after the request
 * is handled, when the context's UpdateResponse flag is set. The response class is found by name
 * in the server's assembly and its getters are called through reflection in a fixed order: status
 * code, every pending header, content type, then either a file path or a body. The file and body
 * results go into FoxWebContext rather than straight into the HTTP response. Reflection and
 * non-COM failures turn FoxWebContext into a 500 JSON error, and the next middleware's PostProcess
 * runs whether or not an exception occurred.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FoxServer
{
    public class UpdateResponseMiddleware : MiddlewareBase
    {
        public UpdateResponseMiddleware(IMiddleware pNext) : base(pNext)
        {
        }

        public async override Task PostProcess(GlobalContext globalContext)
        {
            try
            {
                // When UpdateResponse is false, nothing is read from the backend object and the
                // HTTP response stays as earlier stages left it; the finally block still calls the
                // next middleware.
                if (globalContext.UpdateResponse)
                {
                    // If no type by this name exists in the configured namespace, GetType returns
                    // null, the GetMethod calls below throw, and the generic catch answers 500.
                    var foxResponseType = globalContext.Server.Assembly.GetType($"{globalContext.Server.Namespace}.FoxServerResponseClass");
                    var foxServerResponse = globalContext.FoxWebContext.Response;
                    var response = globalContext.HttpContext.Response;
                    #region HTTP Status Code

                    var getStatusCodeMethod = foxResponseType.GetMethod("GetStatusCode");
                    if (getStatusCodeMethod != null)
                    {
                        // Invoke returns object, so this unboxing cast needs the getter to return
                        // an int; a null or other type throws and lands in the generic catch.
                        response.StatusCode = (int)getStatusCodeMethod.Invoke(foxServerResponse, null);
                    }

                    #endregion

                    #region Headers

                    var hasNextHeaderMethod = foxResponseType.GetMethod("HasNextHeader");
                    var getHeaderMethod = foxResponseType.GetMethod("GetHeader");

                    // HasNextHeader and GetHeader are used without a null check, so a response
                    // class lacking either one fails here, and the last catch below answers 500.
                    while ((bool)hasNextHeaderMethod.Invoke(foxServerResponse, null))
                    {
                        // The loop ends only when HasNextHeader returns false, so it relies on
                        // these calls moving past each header already read.
                        var header = (string)getHeaderMethod.Invoke(foxServerResponse, null);
                        // Split the header into a key-value pair
                        var parts = header.Split(new[] { '|' }, 2);
                        // Each header must read "name|value"; the value may hold pipes itself. Text
                        // without a pipe throws IndexOutOfRangeException.
                        response.Headers.Add(parts[0], parts[1]);
                    }

                    #endregion
                    #region Content-Type
                    var getContentMethod = foxResponseType.GetMethod("GetContentType");
                    if (getContentMethod != null)
                    {
                        // The returned string is assigned as is, with no check for null or empty.
                        response.ContentType = (string)getContentMethod.Invoke(foxServerResponse, null);
                    }
                    #endregion
                    #region Response

                    var getIsFileMethod = foxResponseType.GetMethod("GetIsFile");
                    // A missing GetIsFile method takes the body branch, the same as a false
                    // result.
                    if (getIsFileMethod != null && (bool)getIsFileMethod.Invoke(foxServerResponse, null))
                    {
                        // Handle file response instead of body
                        var getFilePathMethod = foxResponseType.GetMethod("GetFilePath");
                        // Without GetFilePath, neither a file nor a body is set.
                        if (getFilePathMethod != null)
                        {
                            var filePath = (string)getFilePathMethod.Invoke(foxServerResponse, null);
                            // For example, GetFilePath returning "" or a path with no file on disk
                            // takes the else branch and answers 404 with a JSON error.
                            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                            {
                                Logger.LogInfo($"Serving file for download: {filePath}");
                                // Only the response type and path are recorded here; nothing in
                                // this method opens or streams the file.
                                globalContext.FoxWebContext.ResponseType = ResponseType.File;
                                globalContext.FoxWebContext.FilePath = filePath;
                            }
                            else
                            {
                                Logger.LogWarning($"File not found or invalid path: {filePath}");
                                globalContext.FoxWebContext.StatusCode = 404;
                                globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                                globalContext.FoxWebContext.Data = null;
                                globalContext.FoxWebContext.Status = "error";
                                globalContext.FoxWebContext.Message = "File not found";
                            }
                        }
                    }
                    else
                    {
                        // Handle normal content response
                        var getBodyMethod = foxResponseType.GetMethod("GetBody");
                        if (getBodyMethod != null)
                        {
                            var body = (string)getBodyMethod.Invoke(foxServerResponse, null);
                            // The body goes through SetResponseBody rather than the HTTP response
                            // stream, and it is passed on even when the getter returned null.
                            globalContext.FoxWebContext.SetResponseBody(body);
                        }
                    }
                    #endregion
                }
            }
            catch (TargetInvocationException loTargetEx)
            {
                var lcMessage = "Internal error";//the default message
                // Reflection wraps whatever the invoked backend method throws, so the real cause
                // is the InnerException; only a COM error contributes its text to the client
                // message.
                if (loTargetEx.InnerException is COMException)//and is a COMException
                    lcMessage = FoxServerHelper.GetComExceptionMessage((COMException)loTargetEx.InnerException);
                else//any other exceptions
                {
                    //is just for debug in console
                    Console.WriteLine($"Error de invocación: {loTargetEx.Message}");
                    Console.WriteLine($"Error interno: {loTargetEx.InnerException.Message}");
                }
                // The 500 is set on FoxWebContext; any value already written to
                // HttpContext.Response.StatusCode above is left unchanged.
                globalContext.FoxWebContext.StatusCode = 500;
                globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                globalContext.FoxWebContext.Data = null;
                globalContext.FoxWebContext.Status = "error";
                globalContext.FoxWebContext.Message = $"Internal server error: {lcMessage}";
            }
            catch (COMException loComEx)
            {
                // A COMException thrown outside a reflected call is caught here without changing
                // the FoxWebContext fields.
                FoxServerHelper.GetComExceptionMessage(loComEx);
            }
            catch (Exception ex)//another exception
            {
                Logger.LogError($"Error: {ex.Message}");
                // A response that could not be built is a server error, not the backend's success.
                globalContext.FoxWebContext.StatusCode = 500;
                globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                globalContext.FoxWebContext.Data = null;
                globalContext.FoxWebContext.Status = "error";
                globalContext.FoxWebContext.Message = "Internal server error";
            }
            finally
            {
                // Running in finally keeps the rest of the chain's post-processing going after any
                // error above; a null _next ends the chain.
                if (_next != null)
                    await _next.PostProcess(globalContext);
            }
        }
    }
}
