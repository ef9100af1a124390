/*
 * Ends the request early with a 404 error when no route matched, or when the matched endpoint has
 * no backend procedure. The error text is English when the server language is "en" and Spanish
 * otherwise. Otherwise it passes the shared GlobalContext to the next middleware and returns that
 * result, or true when nothing follows.
 */
using System.Threading.Tasks;

namespace FoxServer;

public class FoxWebContextMiddleware : MiddlewareBase
{
   public FoxWebContextMiddleware( IMiddleware pNext ) : base( pNext )
   {
   }

   public override async Task<bool> PreProcess( GlobalContext globalContext )
   {
      string url = globalContext.FoxWebContext.GetUrlPath();

      // Returning false here stops the chain, because _next is never called.
      if( globalContext.FoxWebContext.RouteMatch == null )
      {
            string msg = string.Format( "No se encontró ningún procedimiento en el backend que implemente la ruta '{0}:{1}'", globalContext.HttpContext.Request.HttpMethod, url );

            // ToLower makes the check case-insensitive, so "EN" also selects English.
            if (globalContext.Server.Lang.ToLower() == "en")
            {
                msg = string.Format("No procedure was found in the backend that implements the route '{0}:{1}'", globalContext.HttpContext.Request.HttpMethod, url);
            }

            // These values are only stored here; ResponseMiddleware writes status, message and
            // data into the body when the response type is Json.
            globalContext.FoxWebContext.StatusCode = 404;
            globalContext.FoxWebContext.Status     = "error";
            globalContext.FoxWebContext.Data       = null;
            globalContext.FoxWebContext.Message    = msg;
            globalContext.CanCheckEvents           = false; // no events should be checked
            globalContext.UpdateResponse           = false; // response already set

            return false;
      }

      // A route can match while its endpoint still lacks a procedure; that case gets a shorter 404
      // message.
      if( globalContext.FoxWebContext.RouteMatch.Endpoint.BackendProcedure == null )
      {
            string msg = globalContext.Server.Lang.ToLower() == "en" ? $"Resource not implemented: {url}" : $"Recurso no implementado: {url}";

            globalContext.FoxWebContext.StatusCode = 404;
            globalContext.FoxWebContext.Status     = "error";
            globalContext.FoxWebContext.Data       = null;
            globalContext.FoxWebContext.Message    = msg;
            globalContext.CanCheckEvents           = false; // no events should be checked for a non-implemented route
            globalContext.UpdateResponse           = false; // error response already set

            return false;
      }

      if( _next != null )
         return await _next.PreProcess( globalContext );

      return true;
   }
}
