/*
 * Carries a matched route's controller class, endpoint and log path; Endpoint starts non-null.
 */
namespace FoxServer
{
    public class RouteMatch
    {
        public string? ControllerClassName { get; set; }
        public Endpoint Endpoint { get; set; } = new Endpoint();
        public string? LogFilePath { get; set; }
    }
}
