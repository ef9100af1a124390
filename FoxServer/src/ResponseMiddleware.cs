using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FoxServer;

public class ResponseMiddleware : MiddlewareBase
{
   public ResponseMiddleware( IMiddleware pNext ) : base( pNext )
   {
   }

   public override async Task PostProcess( GlobalContext globalContext )
   {
      try
      {
         // SSE: the request was upgraded to a Server-Sent Events connection.
         // The stream must NOT be closed here.
         if( globalContext.IsSSEConnection )
            return;

         // Any response type not listed here writes no body, but the finally block still closes
         // the response.
         switch( globalContext.FoxWebContext.ResponseType )
         {
            case ResponseType.UserDefined:

               string body = globalContext.FoxWebContext.GetResponseBody();

               // A null or empty body skips both the length header and the write, leaving the
               // response empty.
               if( !string.IsNullOrEmpty( body ) )
               {
                  var buffer = Encoding.UTF8.GetBytes( body );
                  // Content length is the UTF-8 byte count, not the string length: "año" is 3
                  // characters but 4 bytes.
                  globalContext.HttpContext.Response.ContentLength64 = buffer.Length;

                  // HEAD requests only return the headers, not the body, so we skip writing the body if it's a HEAD request
                  if( globalContext.HttpContext.Request.HttpMethod != "HEAD" )
                  {
                     var output = globalContext.HttpContext.Response.OutputStream;

                     await output.WriteAsync( buffer, 0, buffer.Length );
                     await output.FlushAsync();
                  }
               }

               break;

            case ResponseType.File:

               string filePath = globalContext.FoxWebContext.FilePath;
               // The whole file is read into memory before writing; a missing or unreadable file
               // throws here and lands in the catch block, which answers 500.
               var    loContent = File.ReadAllBytes( filePath );

               globalContext.HttpContext.Response.ContentLength64 = loContent.Length;

               var outputStream = globalContext.HttpContext.Response.OutputStream;

               await outputStream.WriteAsync( loContent, 0, loContent.Length );
               await outputStream.FlushAsync();

               break;

            case ResponseType.Json:

               object lJsonResponse;

               // The licence decides the payload shape: white-label licences get the plain
               // response, all others the watermarked variant.
               if( globalContext.LicenseService.AllowWhiteLabel )
               {
                  lJsonResponse = new JsonResponse()
                  {
                     Status  = globalContext.FoxWebContext.Status,
                     Data    = globalContext.FoxWebContext.Data,
                     Message = globalContext.FoxWebContext.Message,
                  };
               }
               else
                  lJsonResponse = new JsonResponseWithWatermark()
                  {
                     Status  = globalContext.FoxWebContext.Status,
                     Data    = globalContext.FoxWebContext.Data,
                     Message = globalContext.FoxWebContext.Message,
                  };

               var json = JsonConvert.SerializeObject( lJsonResponse );
               var jsonBuffer = Encoding.UTF8.GetBytes( json );

               // Status code and headers must be set before the first write to the output stream,
               // because the headers are sent then.
               globalContext.HttpContext.Response.StatusCode = globalContext.FoxWebContext.StatusCode;
               globalContext.HttpContext.Response.ContentType = "application/json; charset=UTF-8";
               globalContext.HttpContext.Response.ContentLength64 = jsonBuffer.Length;

               var jsonOutput = globalContext.HttpContext.Response.OutputStream;

               await jsonOutput.WriteAsync( jsonBuffer, 0, jsonBuffer.Length );
               await jsonOutput.FlushAsync();

               break;
         }
      }
      catch( Exception loEx )
      {
         // Errors are logged, not rethrown, so a failed write still reaches the finally block
         // and closes the response. When nothing was sent yet, such as for a file that can't be
         // read, the response becomes a 500 instead of an empty success.
         LoggingMiddleware.LogCriticalError( loEx );
         try
         {
            globalContext.HttpContext.Response.StatusCode = 500;
         }
         catch( InvalidOperationException )
         {
            // The headers were already sent.
         }
      }
      finally
      {
         // Do NOT close the response for SSE connections: the stream must stay open.
         if( !globalContext.IsSSEConnection )
            globalContext.HttpContext.Response.Close();
      }
   }
}
