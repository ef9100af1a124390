using System.Net;

namespace FoxServer;

/// <summary>
/// Per-request state shared by every middleware in the pipeline; the flags below let an earlier
/// stage steer what later stages do.
/// </summary>
public class GlobalContext
{
   public FoxWebContext      FoxWebContext;
   public ILicenseService    LicenseService;
   public HttpListenerContext HttpContext;
   public Server              Server;
   public bool                CanCheckEvents;
   public bool                UpdateResponse;

   /// <summary>
   /// Indicates that this request has been upgraded to a Server-Sent Events
   /// connection.  When true, ResponseMiddleware must NOT call
   /// HttpContext.Response.Close() — the stream must stay open.
   /// </summary>
   public bool IsSSEConnection;
}
