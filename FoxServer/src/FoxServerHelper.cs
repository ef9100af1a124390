using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FoxServer
{
    /// <summary>
    /// Shared helpers for the request handlers, the middlewares and the backend objects.
    /// </summary>
    public static class FoxServerHelper
    {
        /// <summary>
        /// Builds a readable message for a COM failure of the backend and logs it.
        /// </summary>
        public static string GetComExceptionMessage(COMException comException)
        {
            // ErrorCode is a signed HRESULT, and X8 prints its two's-complement bits, so -1
            // appears as 0xFFFFFFFF rather than with a minus sign.
            string message = $"COM error 0x{comException.ErrorCode:X8}: {comException.Message}";
            Logger.LogError(message);
            return message;
        }

        /// <summary>
        /// Calls the named one-argument method on a backend object when its type has it.
        /// </summary>
        public static void InitializeBackendObject(Type type, object instance, string method, object value)
        {
            // Only public methods are found by name. A type without the method is skipped
            // silently, and one with overloads of that name makes GetMethod throw
            // AmbiguousMatchException.
            MethodInfo methodInfo = type.GetMethod(method);
            if (methodInfo != null)
            {
                methodInfo.Invoke(instance, new object[] { value });
            }
        }

        /// <summary>
        /// Invokes the endpoint's backend procedure on its controller with the backend's request
        /// and response objects; the backend then defines the response.
        /// </summary>
        public static Task<T> InvokeControllerMethod<T>(GlobalContext globalContext)
        {
            FoxWebContext foxWebContext = globalContext.FoxWebContext;
            string className = foxWebContext.RouteMatch.ControllerClassName;

            object controller = globalContext.Server.GetControllerInstance(className);
            globalContext.Server.SetControllerInstanceCorrelationId(className, foxWebContext.GetCorrelationId());

            // BackendProcedure must name a public method of the controller that takes the request
            // and the response, in that order.
            MethodInfo method = controller.GetType().GetMethod(foxWebContext.RouteMatch.Endpoint.BackendProcedure);
            object result = method.Invoke(controller, new object[] { foxWebContext.Request, foxWebContext.Response });
            foxWebContext.ResponseType = ResponseType.UserDefined;
            // This runs synchronously, so the returned task is already complete. The cast throws
            // InvalidCastException when the procedure's result is not a T.
            return Task.FromResult((T)result);
        }

        public static async Task ResponseJson(HttpListenerResponse response, string status, object data, string message)
        {
            var jsonResponse = new JsonResponse { Status = status, Data = data, Message = message };
            byte[] buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonResponse));
            response.ContentType = "application/json; charset=UTF-8";
            // The length is the UTF-8 byte count, not the character count. For example, "é" is one
            // character but two bytes.
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Compresses with gzip, else deflate, as the request's Accept-Encoding allows; otherwise
        /// the content is returned unchanged.
        /// </summary>
        public static async Task<byte[]> CompressResponse(HttpListenerContext context, byte[] content)
        {
            string acceptEncoding = (context.Request.Headers["Accept-Encoding"] ?? "").ToLower();
            // gzip wins whenever both names appear. The check is a substring match on the lowered
            // header, so quality values are not weighed.
            string encoding = acceptEncoding.Contains("gzip") ? "gzip" : acceptEncoding.Contains("deflate") ? "deflate" : null;
            if (encoding == null)
            {
                return content;
            }

            using (var output = new MemoryStream())
            {
                using (Stream compressor = encoding == "gzip"
                    ? new GZipStream(output, CompressionMode.Compress)
                    : new DeflateStream(output, CompressionMode.Compress))
                {
                    await compressor.WriteAsync(content, 0, content.Length);
                }
                // The compressor has been disposed by now, which writes its final block and
                // footer; reading the buffer inside the inner using would give a truncated stream.
                // ToArray still works after the MemoryStream is closed.
                context.Response.AddHeader("Content-Encoding", encoding);
                return output.ToArray();
            }
        }

        public static string GetContentType(string path)
        {
            // Extensions match case-insensitively, so "A.PNG" gives image/png. A path without an
            // extension falls to application/octet-stream.
            switch (Path.GetExtension(path).ToLower())
            {
                case ".html":
                case ".htm": return "text/html; charset=UTF-8";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".json": return "application/json";
                case ".xml": return "application/xml";
                case ".txt": return "text/plain; charset=UTF-8";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".ico": return "image/x-icon";
                case ".svg": return "image/svg+xml";
                case ".pdf": return "application/pdf";
                case ".woff": return "font/woff";
                case ".woff2": return "font/woff2";
                case ".ttf": return "font/ttf";
                case ".eot": return "application/vnd.ms-fontobject";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Sends a file of the public folder as it is, compressed when the client accepts it.
        /// </summary>
        public static async Task DispatchStaticFile(HttpListenerContext context, string path, string publicDir, string lang)
        {
            // Compression comes first so that ContentLength64 below is the size of the bytes
            // actually sent.
            byte[] content = await CompressResponse(context, File.ReadAllBytes(path));
            context.Response.ContentType = GetContentType(path);
            context.Response.AddHeader("Content-Language", lang);
            context.Response.ContentLength64 = content.Length;
            await context.Response.OutputStream.WriteAsync(content, 0, content.Length);
        }

        public static string GetBoundaryFromContentType(string contentType)
        {
            foreach (string part in contentType.Split(';'))
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                {
                    // Surrounding quotes are removed, so boundary="abc" yields abc. The result is
                    // null when no boundary parameter exists.
                    return trimmed.Substring("boundary=".Length).Trim('"');
                }
            }
            return null;
        }

        public static string ExtractFileName(string contentDisposition)
        {
            foreach (string part in contentDisposition.Split(';'))
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith("filename=", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the plain filename= parameter matches, not filename*=. GetFileName
                    // keeps the last path segment, so "dir/a.txt" becomes "a.txt".
                    return Path.GetFileName(trimmed.Substring("filename=".Length).Trim('"'));
                }
            }
            return null;
        }
    }
}
