/*
 * Talks to a licensing web API. It logs in for a bearer token, caches that token until it expires,
 * and queries a member's status by email. ValidatePatreon always calls EnsureValidToken first, so
 * the shared HttpClient already carries the Authorization header when the validate request goes
 * out. Every response comes wrapped in ApiResponse, where "ok" in Status means success. The Patron
 * payload becomes a PatreonValidationResult, with the tier name and dates parsed from strings.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CalreRen.FoxCore
{
    public class PatreonApiClient
    {
        private string _baseUrl;
        private string _token;
        /// <summary>
        /// DateTime.MinValue forces a login on first use.
        /// </summary>
        private DateTime _tokenExpiration;
        /// <summary>
        /// One client per instance; its default headers carry the token for every later request.
        /// </summary>
        private HttpClient _client;

        public PatreonApiClient(string baseUrl)
        {
            _baseUrl = baseUrl;
            _client = new HttpClient();
            _tokenExpiration = DateTime.MinValue;
        }

        private async Task EnsureValidToken()
        {
            // For example, a token with ExpiresIn 3600 received at 10:00 is reused until 11:00,
            // and the first call at or after 11:00 logs in again.
            if (string.IsNullOrEmpty(_token) || DateTime.Now >= _tokenExpiration)
            {
                var loginData = new {
                    Username = "FoxCore",
                    Password = "<PASSWORD>"
                };

                var response = await _client.PostAsync($"{_baseUrl}/auth/login",
                    new StringContent(JsonConvert.SerializeObject(loginData), Encoding.UTF8, "application/json"));

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Failed to obtain authentication token. Status: {response.StatusCode}");

                var responseContent = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<ApiResponse<ApiLogin>>(responseContent);

                if (result.Status != "ok" || result.Data == null)
                    throw new Exception(result.Message ?? "Authentication failed - null response");

                _token = result.Data.Token;
                _tokenExpiration = DateTime.Now.AddSeconds(result.Data.ExpiresIn);
                // Setting the header on DefaultRequestHeaders changes shared client state, so all
                // later requests use the new token.
                _client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            }
        }

        public async Task<PatreonValidationResult> ValidatePatreon(string email)
        {
            await EnsureValidToken();

            // Unlike the login, this request is judged only by the Status field of the response
            // body, not by the HTTP status code.
            var response = await _client.GetAsync($"{_baseUrl}/validate/{email}");
            var content = await response.Content.ReadAsStringAsync();

            var result = JsonConvert.DeserializeObject<ApiResponse<Patron>>(content);

            // On failure CurrentTier keeps its default value, Free, and LicenseService then
            // returns false.
            if (result.Status != "ok" || result.Data == null)
                return new PatreonValidationResult
                {
                    IsValid = false,
                    Message = result.Message ?? "Validation failed"
                };

            var patron = result.Data;
            return new PatreonValidationResult
            {
                IsValid = patron.IsActive,
                CurrentTier = ParseTier(patron.Tier),
                LastChargeDate = patron.LastChargeDate != null ? ParseDateTime(patron.LastChargeDate) : (DateTime?)null,
                NextChargeDate = patron.NextChargeDate != null ? ParseDateTime(patron.NextChargeDate) : (DateTime?)null,
                PledgeAmount = patron.PledgeAmount,
                PatronStatus = patron.PatronStatus
            };
        }
        /// <summary>
        /// Accepts only a 12-hour time with AM/PM in the invariant culture, so 02:30:00 PM becomes
        /// 14:30. Any other layout gives DateTime.MinValue rather than null, so the result date is
        /// then set but holds that minimum value.
        /// </summary>
        private DateTime ParseDateTime(string dateString)
        {
            if (DateTime.TryParseExact(dateString,
                "MM/dd/yy hh:mm:ss tt",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out DateTime result))
            {
                return result;
            }

            return DateTime.MinValue;
        }

        private PatreonTier ParseTier(string tierString)
        {
            if (string.IsNullOrEmpty(tierString))
            {
                return PatreonTier.Free;
            }

            // Matching ignores case because of ToLower; "free" and any unknown name fall through
            // to Free.
            switch (tierString.ToLower())
            {
                case "community": return PatreonTier.Community;
                case "professional": return PatreonTier.Professional;
                case "enterprise": return PatreonTier.Enterprise;
                case "symbolic": return PatreonTier.Symbolic;
                default: return PatreonTier.Free;
            }
        }
    }

    public class ApiResponse<T>
    {
        public string Status { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Newtonsoft.Json fills public fields as well as properties; ExpiresIn is a count of seconds,
    /// as EnsureValidToken passes it to AddSeconds.
    /// </summary>
    public class ApiLogin
    {
        public string Token;
        public int ExpiresIn;
    }

    public class Patron
    {
        public bool IsActive { get; set; }
        public string Tier { get; set; }
        /// <summary>
        /// Dates arrive as strings, and ParseDateTime converts them.
        /// </summary>
        public string LastChargeDate { get; set; }
        public string NextChargeDate { get; set; }
        public double PledgeAmount { get; set; }
        public string PatronStatus { get; set; }
    }
}
