// Stand-in for a FoxServer backend (on Windows the interop assembly of a Visual FoxPro COM DLL,
// which cannot be built here). The request object: the RequestData JSON and the authenticated user.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FoxBackend
{
    public class FoxServerRequestClass
    {
        private JObject _data = new JObject();
        private string _userId;
        private string _userName;
        private string _userRole;

        public void SetRequestData(string json)
        {
            _data = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
        }

        public void SetAuthenticatedUser(string id, string name, string role)
        {
            _userId = id;
            _userName = name;
            _userRole = role;
        }

        public void CleanUp()
        {
            _data = new JObject();
            _userId = null;
            _userName = null;
            _userRole = null;
        }

        public string GetRouteParam(string name)
        {
            return (string)(_data["RouteParams"] as JObject)?[name];
        }

        /// <summary>
        /// The body as a JSON object: ParsedBody when the server parsed it, else Body parsed here;
        /// null when there is none or it is not a JSON object.
        /// </summary>
        public JObject GetJsonBody()
        {
            if (_data["ParsedBody"] is JObject parsed)
            {
                return parsed;
            }
            string body = (string)_data["Body"];
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }
            try
            {
                return JToken.Parse(body) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public string GetUserId()
        {
            return _userId;
        }

        public string GetUserName()
        {
            return _userName;
        }

        public string GetUserRole()
        {
            return _userRole;
        }
    }
}
