/*
 * Checks webhook delivery end to end. Each test starts an HttpListener receiver on a free port
 * that records each delivery's arrival time, id, timestamp, signature and body, and answers with a
 * settable status. It then starts an API server whose config subscribes that receiver to one
 * procedure. Creating an order through the API is the event that triggers delivery. The tests then
 * poll the recorded queue to check signing, retry and give-up counts, status-based retry decisions
 * and event filtering, and two tests call the queue and licence checks directly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FoxServer.Tests
{
    [Collection("FoxServer")]
    public class WebhookTests : IDisposable
    {
        private const string WebhookSecret = "whsec-test";
        private readonly int _port = TestServer.FreePort();
        private readonly int _receiverPort = TestServer.FreePort();
        private readonly HttpListener _receiver = new HttpListener();
        /// <summary>
        /// A ConcurrentQueue is used because the receiver loop enqueues on a pool thread while
        /// tests read the count.
        /// </summary>
        private readonly ConcurrentQueue<(DateTime time, string id, string timestamp, string signature, string body)> _received =
            new ConcurrentQueue<(DateTime, string, string, string, string)>();
        /// <summary>
        /// Tests set this before starting the server; the receiver answers every delivery with it.
        /// </summary>
        private int _receiverStatus = 200;
        private TestServer _server;

        public WebhookTests()
        {
            _receiver.Prefixes.Add($"http://localhost:{_receiverPort}/");
            _receiver.Start();
            // The loop ends when closing the listener makes GetContextAsync throw, which Dispose
            // triggers.
            Task.Run(async () =>
            {
                while (_receiver.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _receiver.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    // The time is taken when the request is recorded, which the retry test uses to
                    // measure the gap between attempts.
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var headers = context.Request.Headers;
                    _received.Enqueue((DateTime.Now, headers["webhook-id"], headers["webhook-timestamp"], headers["webhook-signature"], body));
                    context.Response.StatusCode = _receiverStatus;
                    context.Response.Close();
                }
            });
        }

        private JObject ConfigWithWebhooks(string eventName)
        {
            JObject config = ApiServerTests.ApiConfig(_port, TestServer.TempDir());
            // Config for one worker and one subscriber. The secret is stored encrypted in the
            // config, while the signature check below uses the plain WebhookSecret. With retries =
            // 3 the failing-receiver test expects three deliveries in all.
            config["servers"][0]["middleware"]["webhooks"] = JObject.FromObject(new
            {
                enabled = true,
                queue = new { workers = 1, path = TestServer.TempDir() },
                logger = new { enabled = true, path = TestServer.TempDir(), retentiondays = 7 },
                subscribers = new[]
                {
                    new
                    {
                        id = "orders-hook", name = "Orders", url = $"http://localhost:{_receiverPort}/hook",
                        secret = SecurityHelper.Cryptography.Encrypt(WebhookSecret), timeout = 5, retries = 3,
                        events = new[] { eventName }
                    }
                }
            });
            return config;
        }

        private async Task CreateOrder()
        {
            string url = $"http://localhost:{_port}/api";
            string token = await ApiServerTests.Login(_server.Client, url + "/auth/login");
            // The server is expected to answer 201 Created; the CreateOrder event that drives
            // delivery comes from this call.
            var request = new HttpRequestMessage(HttpMethod.Post, url + "/orders") { Content = new StringContent("{\"item\":\"ink\",\"qty\":3}") };
            request.Headers.Add("Authorization", "Bearer " + token);
            Assert.Equal(HttpStatusCode.Created, (await _server.Client.SendAsync(request)).StatusCode);
        }

        private async Task WaitFor(int count, int seconds)
        {
            // Polls every 100 ms for up to seconds times 10 rounds and returns as soon as count
            // deliveries have arrived. It does not fail on timeout; callers assert afterwards.
            for (int i = 0; i < seconds * 10 && _received.Count < count; i++)
            {
                await Task.Delay(100);
            }
        }

        [Fact]
        public async Task CreatedOrderIsDeliveredSigned()
        {
            _server = new TestServer(ConfigWithWebhooks("CreateOrder"), new TestLicense());
            await CreateOrder();
            await WaitFor(1, 10);

            // Exactly one delivery is expected for one order.
            var delivery = Assert.Single(_received);
            Assert.Equal("ink", (string)JObject.Parse(delivery.body)["data"]["item"]);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(WebhookSecret)))
            {
                // The expected signature is HMAC-SHA256 over id, timestamp and body joined by
                // dots, keyed with the plain secret, Base64-encoded and prefixed with "v1,".
                string expected = "v1," + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{delivery.id}.{delivery.timestamp}.{delivery.body}")));
                Assert.Equal(expected, delivery.signature);
            }
        }

        [Fact]
        public async Task FailingReceiverIsRetriedAfterTheDelayThenGivenUp()
        {
            _receiverStatus = 500;
            _server = new TestServer(ConfigWithWebhooks("CreateOrder"), new TestLicense());
            await CreateOrder();
            // Once three deliveries have arrived, a further 3 s wait gives any fourth attempt time
            // to appear, so the count below can show that none did.
            await WaitFor(3, 15);
            await Task.Delay(3000);

            var attempts = _received.ToArray();
            Assert.Equal(3, attempts.Length);
            // The third attempt waits the default curve's 2 seconds.
            double wait = (attempts[2].time - attempts[1].time).TotalSeconds;
            // The range of 1.5 to 5 s allows for scheduling around the expected 2 s delay.
            Assert.InRange(wait, 1.5, 5);
        }

        [Fact]
        public async Task NotFoundReceiverIsNotRetried()
        {
            // A 404 is expected to be a final failure: one delivery and no retry in the 1.5 s
            // after it.
            _receiverStatus = 404;
            _server = new TestServer(ConfigWithWebhooks("CreateOrder"), new TestLicense());
            await CreateOrder();
            await WaitFor(1, 10);
            await Task.Delay(1500);
            Assert.Single(_received);
        }

        [Fact]
        public async Task SubscriberOfAnotherProcedureGetsNothing()
        {
            // The subscriber listens only for ListOrders, so creating an order must deliver
            // nothing within 1.5 s.
            _server = new TestServer(ConfigWithWebhooks("ListOrders"), new TestLicense());
            await CreateOrder();
            await Task.Delay(1500);
            Assert.Empty(_received);
        }

        [Fact]
        public async Task DeadLettersOfOneWebhookInTheSameSecondAreAllKept()
        {
            // The queue is built directly, with no workers and its own folder, so only
            // EnqueueDeadLetter touches it.
            var queue = new WebhookQueue(new WebhookQueueConfig { Workers = 0, Path = TestServer.TempDir() }, new WebhookMetrics(),
                new WebhookLogger(new WebhookLoggerConfig()));
            var hook = new WebhookSubscriber { Id = "orders-hook", Retries = 1 };
            // Two dead letters for the same subscriber are enqueued back to back, within the same
            // second; both must be kept, without one replacing the other.
            await queue.EnqueueDeadLetter(new WebhookMessage(hook, "{\"id\":1}", null));
            await queue.EnqueueDeadLetter(new WebhookMessage(hook, "{\"id\":2}", null));
            Assert.Equal(2, queue.GetDeadLetters().Count);
        }

        [Fact]
        public void FreeTierWithWebhooksStopsTheStart()
        {
            // Without a TestLicense the server runs on the Free tier, so enabling webhooks must
            // throw a LicenseException that names the feature, the Starter tier it needs and the
            // Free tier held.
            var error = Assert.Throws<LicenseException>(() => new TestServer(ConfigWithWebhooks("CreateOrder")));
            Assert.Equal("Webhooks", error.Feature);
            Assert.Equal(PatreonTier.Starter, error.RequiredTier);
            Assert.Equal(PatreonTier.Free, error.LicenseType);
        }

        public void Dispose()
        {
            // _server is null when a test never started one, as in the dead-letter test; closing
            // the receiver ends its loop.
            _server?.Dispose();
            _receiver.Close();
        }
    }
}
