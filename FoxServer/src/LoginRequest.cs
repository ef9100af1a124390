/*
 * Holds a user name and password; without JSON attributes, property names serialize unchanged.
 */
namespace FoxServer
{
    public class LoginRequest
    {
        public string UserName { set; get; }
        public string Password { set; get; }
    }
}
