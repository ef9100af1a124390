using System.Reflection;
using System.Threading.Tasks;

namespace FoxServer
{
    public class AddLocationMiddleware : MiddlewareBase
    {
        public AddLocationMiddleware(IMiddleware pNext) : base(pNext)
        {
        }

        public async override Task PostProcess(GlobalContext globalContext)
        {
            // Location is only built for 201 Created replies, which depends on the status code
            // copied earlier in the chain.
            if (globalContext.HttpContext.Response.StatusCode == 201)
            {
                // Obtenemos el método GetLocation del objeto de respuesta de FoxPro
                var foxResponseType = globalContext.Server.Assembly.GetType($"{globalContext.Server.Namespace}.FoxServerResponseClass");
                var getLocationMethod = foxResponseType.GetMethod("GetLocation");
                if (getLocationMethod != null)
                {
                    // Obtener la ubicación directamente del método
                    var location = (string)getLocationMethod.Invoke(globalContext.FoxWebContext.Response, null);

                    // Construir la URL completa
                    string baseUrl = "";
                    // The request path is joined to the base, so location is taken as relative to
                    // the requested resource.
                    string resourcePath = globalContext.FoxWebContext.GetUrlPath().TrimStart('/');

                    // Determinar la parte base de la URL según la configuración del servidor
                    if (!string.IsNullOrEmpty(globalContext.Server.Prefix))
                    {
                        // Si Prefix tiene un valor como "api/" o "api/empresa/", quitarlo de Url
                        baseUrl = globalContext.Server.Url.Replace(globalContext.Server.Prefix, "").Trim('/') + "/";
                    }
                    else
                    {
                        baseUrl = globalContext.Server.Url.TrimEnd('/') + "/";
                    }

                    // Combinar: baseUrl (http://localhost:8080/) + resourcePath (contratos)
                    // Resultando en URL completa: http://localhost:8080/contratos
                    string fullUrl = baseUrl + resourcePath;

                    // Si la URL no termina con '/', añadir uno antes de la ubicación
                    if (!fullUrl.EndsWith("/"))
                    {
                        fullUrl += "/";
                    }

                    // Añadir la ubicación final
                    fullUrl += location.TrimStart('/');

                    // Establecer el encabezado Location
                    globalContext.HttpContext.Response.Headers["Location"] = fullUrl;
                    Logger.LogInfo($"Location header set to: {fullUrl}");
                }
            }
            if (_next != null)
                await _next.PostProcess(globalContext);
        }
    }
}
