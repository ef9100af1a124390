// Stand-in for a FoxServer backend (on Windows the interop assembly of a Visual FoxPro COM DLL,
// which cannot be built here). Orders kept in memory, shared by every instance; a small user list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FoxBackend
{
    public class OrdersController : BackendObject
    {
        private class Order
        {
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("item")]
            public string Item { get; set; }
            [JsonProperty("qty")]
            public int Qty { get; set; }
            [JsonProperty("created")]
            public DateTime Created { get; set; }
        }

        private class User
        {
            public int Id;
            public string Name;
            public string Password;
            public string Role;
        }

        private static readonly List<Order> _orders = new List<Order>();
        private static int _lastId;

        private static readonly User[] _users =
        {
            new User { Id = 1, Name = "admin", Password = "secret", Role = "admin" },
            new User { Id = 2, Name = "clerk", Password = "orders", Role = "user" },
        };

        public bool ListOrders(object request, object response)
        {
            List<Order> orders;
            lock (_orders)
            {
                orders = _orders.ToList();
            }
            Log($"ListOrders: {orders.Count}");
            return Answer(response, 200, "ok", orders, $"{orders.Count} orders");
        }

        public bool GetOrder(object request, object response)
        {
            Order order = Find(((FoxServerRequestClass)request).GetRouteParam("id"));
            if (order == null)
            {
                return Answer(response, 404, "error", null, "Order not found");
            }
            return Answer(response, 200, "ok", order, null);
        }

        public bool CreateOrder(object request, object response)
        {
            JObject body = ((FoxServerRequestClass)request).GetJsonBody();
            JToken item = body?["item"];
            JToken qty = body?["qty"];
            if (item == null || item.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)item)
                || qty == null || qty.Type != JTokenType.Integer || !int.TryParse(qty.ToString(), out int count) || count < 1)
            {
                return Answer(response, 400, "error", null, "The body must be {\"item\": text, \"qty\": a positive whole number}");
            }

            Order order;
            lock (_orders)
            {
                order = new Order { Id = ++_lastId, Item = (string)item, Qty = count, Created = DateTime.Now };
                _orders.Add(order);
            }
            Log($"CreateOrder: {order.Id}");
            ((FoxServerResponseClass)response).SetLocation(order.Id.ToString());
            return Answer(response, 201, "ok", order, "Order created");
        }

        public bool Receipt(object request, object response)
        {
            Order order = Find(((FoxServerRequestClass)request).GetRouteParam("id"));
            if (order == null)
            {
                return Answer(response, 404, "error", null, "Order not found");
            }

            string path = Path.GetFullPath(Path.Combine(WorkingDirectory, $"receipt_{order.Id}.txt"));
            File.WriteAllText(path,
                $"Receipt for order {order.Id}{Environment.NewLine}" +
                $"Item: {order.Item}{Environment.NewLine}" +
                $"Quantity: {order.Qty}{Environment.NewLine}" +
                $"Ordered: {order.Created:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}");
            Log($"Receipt: {path}");

            var foxResponse = (FoxServerResponseClass)response;
            foxResponse.SetStatusCode(200);
            foxResponse.SetContentType("text/plain");
            foxResponse.SetFile(path);
            return true;
        }

        public bool Login(object request, object response)
        {
            JObject body = ((FoxServerRequestClass)request).GetJsonBody();
            string username = body?["username"]?.Type == JTokenType.String ? (string)body["username"] : null;
            string password = body?["password"]?.Type == JTokenType.String ? (string)body["password"] : null;
            User user = _users.FirstOrDefault(u => u.Name == username && u.Password == password);

            var foxResponse = (FoxServerResponseClass)response;
            if (user == null)
            {
                Log($"Login failed: {username}");
                foxResponse.AddHeader("X-Auth-Status", "false");
                return Answer(response, 401, "error", null, "Invalid username or password");
            }
            Log($"Login: {user.Name}");
            foxResponse.AddHeader("X-Auth-Status", "true");
            return Answer(response, 200, "ok", new { id = user.Id, name = user.Name, role = user.Role }, null);
        }

        public bool WhoAmI(object request, object response)
        {
            var foxRequest = (FoxServerRequestClass)request;
            if (string.IsNullOrEmpty(foxRequest.GetUserId()))
            {
                return Answer(response, 401, "error", null, "No authenticated user");
            }
            return Answer(response, 200, "ok", new { id = foxRequest.GetUserId(), name = foxRequest.GetUserName(), role = foxRequest.GetUserRole() }, null);
        }

        private static Order Find(string id)
        {
            if (!int.TryParse(id, out int orderId))
            {
                return null;
            }
            lock (_orders)
            {
                return _orders.FirstOrDefault(o => o.Id == orderId);
            }
        }

        private static bool Answer(object response, int statusCode, string status, object data, string message)
        {
            var foxResponse = (FoxServerResponseClass)response;
            foxResponse.SetStatusCode(statusCode);
            foxResponse.SetContentType("application/json; charset=UTF-8");
            foxResponse.SetBody(JsonConvert.SerializeObject(new { status, data, message }));
            return true;
        }
    }
}
