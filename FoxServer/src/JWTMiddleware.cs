/*
 * Guards non-public endpoints with HS256 JSON Web Tokens and issues such tokens after the backend
 * answers a login request. On the way in, PreProcess reads a Bearer token and checks its signature
 * and expiry with ValidateToken. It then reads the sub, name and role claims and hands them to the
 * backend request object before passing control on; each failure sets a 401 and does not call the
 * next middleware. On the way out, PostProcess acts only on the login endpoint: it checks the
 * backend's X-Auth-Status header and JSON body, then replaces the body with a token from
 * GenerateToken. Both directions share the secret key and lifetime set at construction.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Reflection;


namespace FoxServer
{
    public class JWTMiddleware : MiddlewareBase
    {
        /// <summary>
        /// Used as UTF-8 bytes for the HMAC in both GenerateToken and ValidateToken, so changing it
        /// makes every previously issued token fail validation.
        /// </summary>
        private string _secretKey;
        /// <summary>
        /// Lifetime of new tokens in seconds, added to the current UTC time for exp and also
        /// returned to the client as expiresin.
        /// </summary>
        private int _tokenExpirationSeconds;

        public JWTMiddleware(IMiddleware pNext, string secretKey, int tokenExpirationSeconds) : base(pNext)
        {
            this._secretKey = secretKey;
            this._tokenExpirationSeconds = tokenExpirationSeconds;
        }

        public override async Task<bool> PreProcess(GlobalContext globalContext)
        {
            try
            {
                // With no FoxWebContext the expression yields null and the default true, so such a
                // request is treated as public and goes straight on.
                bool isPublic = globalContext.FoxWebContext?.RouteMatch.Endpoint.IsPublic ?? true;
                
                if (!isPublic)
                {
                    string? token = GetTokenFromRequest(globalContext.HttpContext.Request);

                    if (string.IsNullOrEmpty(token))
                    {
                        globalContext.FoxWebContext!.StatusCode = 401;
                        globalContext.FoxWebContext!.ResponseType = ResponseType.Json;
                        globalContext.FoxWebContext.Data = null;
                        globalContext.FoxWebContext!.Status = "error";
                        globalContext.FoxWebContext!.Message = "No token provided";

                        // Both flags are cleared and the next middleware is not called, so the
                        // chain stops here with this 401.
                        globalContext.CanCheckEvents = false;
                        globalContext.UpdateResponse = false;

                        return false;
                    }

                    // A token that is malformed, wrongly signed or expired fails here the same
                    // way, with no detail about which check failed.
                    if (!ValidateToken(token))
                    {

                        globalContext.FoxWebContext!.StatusCode = 401;
                        globalContext.FoxWebContext!.ResponseType = ResponseType.Json;
                        globalContext.FoxWebContext.Data = null;
                        globalContext.FoxWebContext!.Status = "error";
                        globalContext.FoxWebContext!.Message = "Invalid token";

                        globalContext.CanCheckEvents = false;
                        globalContext.UpdateResponse = false;

                        return false;
                    }

                    // The payload is decoded again for each claim. Values come back as JSON-typed
                    // objects, such as strings or numbers, or as null when the claim is absent.
                    object? userId = GetClaim(token, "sub");
                    object? userName = GetClaim(token, "name");
                    object? userRole = GetClaim(token, "role");

                    object[] authenticatedUserParams = [userId, userName, userRole];
                    // The request class is looked up by name in the backend assembly; if it is
                    // absent, the exception goes to the catch below, which answers 401 with its
                    // message. A missing SetAuthenticatedUser is skipped without error, and the
                    // claims are then not passed on.
                    Type foxRequestType = globalContext.Server.Assembly.GetType($"{globalContext.Server.Namespace}.FoxServerRequestClass");

                    if (foxRequestType == null)
                    {
                        throw new Exception($"{globalContext.Server.Namespace}.FoxServerRequestClass is null");
                    }


                    MethodInfo? setAuthenticatedUserMethod = foxRequestType.GetMethod("SetAuthenticatedUser");
                    if (setAuthenticatedUserMethod != null)
                    {
                        // The three claims are passed positionally in the order sub, name, role.
                        setAuthenticatedUserMethod.Invoke(globalContext.FoxWebContext.Request, authenticatedUserParams);
                    }
                }

                if (_next != null)
                {
                    return await _next.PreProcess(globalContext);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Unlike the two checks above, this path sets the 401 but leaves CanCheckEvents
                // and UpdateResponse unchanged.
                Logger.LogError($"Error in JWT middleware: {ex.Message}");

                globalContext.FoxWebContext!.StatusCode = 401;
                globalContext.FoxWebContext!.ResponseType = ResponseType.Json;
                globalContext.FoxWebContext.Data = null;
                globalContext.FoxWebContext!.Status = "error";
                globalContext.FoxWebContext!.Message = $"Error while validating token: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Runs for every response but acts only when the backend wrote its own body (UserDefined)
        /// for the login endpoint. Exceptions are only logged, and the next middleware's
        /// PostProcess still runs from the finally block.
        /// </summary>
        public override async Task PostProcess(GlobalContext globalContext)
        {
            try
            {
                if (globalContext.FoxWebContext!.ResponseType == ResponseType.UserDefined)
                {
                    string localPath = globalContext.HttpContext.Request.Url!.LocalPath.ToLower();
                    // The configured endpoint is joined to the server prefix, so prefix "api" and
                    // "/login" give "/api/login"; without a prefix, "login" becomes "/login". The
                    // request path is lowercased but the endpoint is not, so only a lowercase
                    // endpoint can match.
                    string loginEndpoint = globalContext.Server.Middleware.Auth.LoginEndpoint;

                    if (!string.IsNullOrEmpty(globalContext.Server.Prefix))
                    {
                        loginEndpoint = $"/{globalContext.Server.Prefix}/{loginEndpoint.TrimStart('/')}" ;
                    }
                    else
                    {
                        if (!loginEndpoint.StartsWith("/")) loginEndpoint = "/" + loginEndpoint.TrimStart('/');
                    }

                    if (localPath == loginEndpoint)
                    {
                        string msg = "";
                        string responseBody = globalContext.FoxWebContext!.GetResponseBody();

                        // se procesa solo si no hay previamente un error generado por el middleware
                        if (string.IsNullOrEmpty(responseBody))
                        {
                            msg = "No se ha proporcionado ninguna información en el cuerpo de la respuesta.";
                            if (globalContext.Server.Lang.ToLower() == "en") msg = "No information has been provided in the response body.";

                            // Every malformed login answer from the backend gets a 406. The
                            // message is in English only when the server language is "en", and in
                            // Spanish otherwise.
                            globalContext.FoxWebContext!.StatusCode = 406;
                            globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                            globalContext.FoxWebContext.Data = null;
                            globalContext.FoxWebContext!.Status = "error";
                            globalContext.FoxWebContext!.Message = msg;
                            globalContext.CanCheckEvents = false;

                            return;
                        }
                        
                        // se obtiene la cabecera de respuesta en el que el backend indica si la autenticación fué correcta o no
                        string? authHeader = globalContext.HttpContext.Response.Headers["X-Auth-Status"];
                        if (string.IsNullOrEmpty(authHeader))
                        {
                            msg = "No se ha proporcionado la cabecera de respuesta 'X-Auth-Status' con el resultado de la autenticación.";
                            if (globalContext.Server.Lang.ToLower() == "en") msg = "The 'X-Auth-Status' response header was not provided with the authentication result.";

                            globalContext.FoxWebContext!.StatusCode = 406;
                            globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                            globalContext.FoxWebContext.Data = null;
                            globalContext.FoxWebContext!.Status = "error";
                            globalContext.FoxWebContext!.Message = msg;
                            globalContext.CanCheckEvents = false;

                            return;
                        }

                        // The value must be exactly "true" or "false", compared case-sensitively,
                        // so "True" is rejected with a 406.
                        if (authHeader != "false" && authHeader != "true")
                        {
                            msg = "La cabecera de respuesta 'X-Auth-Status' solo permite las cadenas [true] o [false].";
                            if (globalContext.Server.Lang.ToLower() == "en") msg = "The 'X-Auth-Status' response header only allows the strings [true] or [false].";

                            globalContext.FoxWebContext!.StatusCode = 406;
                            globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                            globalContext.FoxWebContext.Data = null;
                            globalContext.FoxWebContext!.Status = "error";
                            globalContext.FoxWebContext!.Message = msg;
                            globalContext.CanCheckEvents = false;

                            return;
                        }

                        // se procesa solo si la autenticación fué correcta
                        if (globalContext.HttpContext.Response.Headers["X-Auth-Status"] == "false")
                        {
                            // A failed login keeps the backend's own body as the response; only
                            // event checking is turned off.
                            globalContext.CanCheckEvents = false;
                            return;
                        }

                        // El cuerpo de la respuesta debe ser un json y contener un atributo data que contenga un json
                        JsonResponse? jsonResponse = JsonConvert.DeserializeObject<JsonResponse>(responseBody);
                        // An empty body, or a "data" that is missing, an array or a scalar, gives
                        // null and the 406 below.
                        Newtonsoft.Json.Linq.JObject? jsonBody = jsonResponse?.Data as Newtonsoft.Json.Linq.JObject;

                        if (jsonBody == null)
                        {
                            msg = "El backend no ha proporcionado un objeto json en el atributo data.";
                            if (globalContext.Server.Lang.ToLower() == "en") msg = "The backend has not provided a json object in the data attribute.";

                            globalContext.FoxWebContext!.StatusCode = 406;
                            globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                            globalContext.FoxWebContext.Data = null;
                            globalContext.FoxWebContext!.Status = "error";
                            globalContext.FoxWebContext!.Message = msg;
                            globalContext.CanCheckEvents = false;

                            return;
                        }

                        // All three keys must exist; a key whose value is null or empty passes
                        // this check but then skips token generation below.
                        if (!jsonBody.ContainsKey("id") || !jsonBody.ContainsKey("name") || !jsonBody.ContainsKey("role"))
                        {
                            msg = "El json de respuesta debe tener los siguiente atributos obligatorios: id, name, role.";
                            if (globalContext.Server.Lang.ToLower() == "en") msg = "The response json must have the following mandatory attributes: id, name, role.";

                            globalContext.FoxWebContext!.StatusCode = 406;
                            globalContext.FoxWebContext.ResponseType = ResponseType.Json;
                            globalContext.FoxWebContext.Data = null;
                            globalContext.FoxWebContext!.Status = "error";
                            globalContext.FoxWebContext!.Message = msg;
                            globalContext.CanCheckEvents = false;

                            return;
                        }

                        // ToString on a JSON string gives its text without quotes, a number such
                        // as 42 gives "42", and an object or array gives its JSON text.
                        string userId = jsonBody["id"]!.ToString();
                        string userName = jsonBody["name"]!.ToString();
                        string userRole = jsonBody["role"]!.ToString();

                        // If any value is empty, no token is issued and the backend's body is left
                        // as it is.
                        if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(userRole))
                        {
                            // se genera el token jwt
                            string? token = GenerateToken(userId, userName, userRole);

                            // se genera el json de respuesta
                            LoginResponse loginResponse = new LoginResponse
                            {
                                Token = token,
                                ExpiresIn = _tokenExpirationSeconds
                            };

                            // The backend's body is replaced by a new JsonResponse whose data is
                            // the LoginResponse, serialized with the keys token and expiresin.
                            JsonResponse sendResponse = new JsonResponse { Status = "ok", Data = loginResponse, Message = "token generated successfully" };

                            string jsonStrResponse = JsonConvert.SerializeObject(sendResponse);
                            globalContext.FoxWebContext.SetResponseBody(jsonStrResponse);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in AuthenticationMiddleware PostProcess: {ex.Message}");
            }
            finally
            {
                if (_next != null)
                {
                    await _next.PostProcess(globalContext);
                }
            }
        }



        /// <summary>
        /// Only the exact, case-sensitive "Bearer " prefix with one space is accepted. Substring(7)
        /// drops those seven characters, so "Bearer abc" gives "abc", while a bare "Bearer " gives
        /// an empty string that PreProcess treats as no token.
        /// </summary>
        private string? GetTokenFromRequest(HttpListenerRequest request)
        {
            string? authHeader = request.Headers["Authorization"];
            
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer "))
            {
                return null;
            }
            
            return authHeader.Substring(7);
        }




        /// <summary>
        /// Builds header.payload.signature with each part Base64url-encoded: "=" padding is
        /// trimmed, "+" becomes "-" and "/" becomes "_". The signature is HMAC-SHA256 over the two
        /// encoded parts joined by a dot, keyed with the UTF-8 secret. Any error is rethrown as a
        /// plain Exception that carries only the original message.
        /// </summary>
        public string GenerateToken(string userId, string userName, string role)
        {
            try
            {
                var header = new Dictionary<string, string>
                {
                    {"alg", "HS256"},
                    {"typ", "JWT"}
                };

                string headerJson = JsonConvert.SerializeObject(header);
                var headerBytes = Encoding.UTF8.GetBytes(headerJson);
                string encodedHeader = Convert.ToBase64String(headerBytes)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');

                // Crear payload
                var payload = new Dictionary<string, object>
                {
                    {"sub", userId},
                    {"name", userName},
                    {"role", role},
                    {"exp", DateTime.UtcNow.AddSeconds(_tokenExpirationSeconds).Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds}
                };

                // exp is seconds since the Unix epoch as a double that may have a fraction; with a
                // lifetime of 3600 it is now plus one hour. ValidateToken converts it back to a
                // whole number.
                string payloadJson = JsonConvert.SerializeObject(payload);
                var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
                string encodedPayload = Convert.ToBase64String(payloadBytes)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');

                // Crear firma
                string unsignedToken = $"{encodedHeader}.{encodedPayload}";
                var secretBytes = Encoding.UTF8.GetBytes(_secretKey);

                using (var hmac = new HMACSHA256(secretBytes))
                {
                    var signatureBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(unsignedToken));
                    string encodedSignature = Convert.ToBase64String(signatureBytes)
                        .TrimEnd('=')
                        .Replace('+', '-')
                        .Replace('/', '_');

                    // Token completo
                    return $"{encodedHeader}.{encodedPayload}.{encodedSignature}";
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating token: " + ex.Message);
            }
        }




        /// <summary>
        /// Checks only the three-part structure, the signature and the expiry. It returns false
        /// instead of throwing on any problem, such as bad Base64 or a payload that is not a JSON
        /// object.
        /// </summary>
        private bool ValidateToken(string token)
        {
            try
            {
                var parts = token.Split('.');
                if (parts.Length != 3)
                {
                    return false;
                }

                string headerBase64 = parts[0];
                string payloadBase64 = parts[1];
                string signature = parts[2];

                // Decodificar payload para verificar exp
                string paddedPayload = payloadBase64.PadRight(payloadBase64.Length + (4 - payloadBase64.Length % 4) % 4, '=')
                    .Replace('-', '+')
                    .Replace('_', '/');

                // The padding restores a length divisible by four: a 10-character part gets (4 -
                // 10 % 4) % 4 = 2 "=" signs, while an 8-character part gets (4 - 0) % 4 = 0.
                byte[] payloadBytes = Convert.FromBase64String(paddedPayload);
                string payloadJson = Encoding.UTF8.GetString(payloadBytes);

                // Verificar firma
                byte[] secretBytes = Encoding.UTF8.GetBytes(_secretKey);
                // The signature is recomputed over the header and payload exactly as received, so
                // any change to either text fails the string comparison, even one that decodes to
                // the same JSON.
                string unsignedToken = $"{headerBase64}.{payloadBase64}";
                byte[] unsignedTokenBytes = Encoding.UTF8.GetBytes(unsignedToken);

                using (var hmac = new HMACSHA256(secretBytes))
                {
                    byte[] signatureBytes = hmac.ComputeHash(unsignedTokenBytes);
                    string expectedSignature = Convert.ToBase64String(signatureBytes)
                        .TrimEnd('=')
                        .Replace('+', '-')
                        .Replace('/', '_');

                    if (expectedSignature == signature)
                    {
                        // Verificar expiración
                        var payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                        // A token without exp never expires here. Expiry is compared in whole
                        // seconds, and since only now > exp fails, a token is still accepted in
                        // its exact expiry second.
                        if (payload.ContainsKey("exp"))
                        {
                            long exp = Convert.ToInt64(payload["exp"]);
                            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            if (now > exp)
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }



        /// <summary>
        /// Decodes the payload without checking the signature; PreProcess calls it only after
        /// ValidateToken has passed. Malformed input gives null rather than an exception.
        /// </summary>
        public Dictionary<string, object>? GetTokenClaims(string token)
        {
            try
            {
                var parts = token.Split('.');
                if (parts.Length != 3)
                {
                    return null;
                }

                string payloadBase64 = parts[1];
                string paddedPayload = payloadBase64.PadRight(payloadBase64.Length + (4 - payloadBase64.Length % 4) % 4, '=')
                    .Replace('-', '+')
                    .Replace('_', '/');

                byte[] payloadBytes = Convert.FromBase64String(paddedPayload);
                string payloadJson = Encoding.UTF8.GetString(payloadBytes);

                return JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null both for a missing claim and for a token that cannot be decoded; each call
        /// decodes the token again.
        /// </summary>
        public object? GetClaim(string token, string claimName)
        {
            var claims = GetTokenClaims(token);
            return claims != null && claims.ContainsKey(claimName) ? claims[claimName] : null;
        }
    }
}
