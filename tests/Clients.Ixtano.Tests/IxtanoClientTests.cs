/*
 * Integration tests for the Ixtano clients against the in-memory stub server. xUnit makes a new
 * class instance for each test, so each test gets its own server on a free loopback port, its own
 * HttpClient and its own log sink. The HttpClient seeds the server through PUT, and the clients
 * under test then read back over REST or the WebSocket. Log messages are collected so tests can
 * wait for them or count them. Dispose stops the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Clients.Ixtano.Clients;
using Clients.Ixtano.Extensions;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching.Memory;
using RestSharp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Websocket.Client;
using Xunit;

namespace Clients.Ixtano.Tests
{
    public class IxtanoClientTests : IDisposable
    {
        private const string Token = "test-token";

        private readonly WebApplication _server;
        private readonly HttpClient _http;
        private readonly LogSink _log = new LogSink();
        private readonly ILogger _logger;
        private readonly Config _config;

        public IxtanoClientTests()
        {
            // Port 0 lets the OS choose a free port, and Urls after StartAsync gives the real one.
            // The --token value is the Bearer token the server's middleware checks.
            _server = IxtanoServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--token", Token });
            _server.StartAsync().GetAwaiter().GetResult();
            var url = _server.Urls.Single();
            _http = new HttpClient { BaseAddress = new Uri(url) };
            _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {Token}");
            _logger = new LoggerConfiguration().WriteTo.Sink(_log).CreateLogger();
            _config = new Config { MenuUrl = url, MenuToken = Token, OrganizationUrl = url, OrganizationToken = Token };
        }

        [Fact]
        public void MenuComesFromTheServiceWithTheFixedProductAndIsCachedForADay()
        {
            var rice = Guid.NewGuid();
            var soup = Guid.NewGuid();
            Put("/api/v1/products", $"[{{\"productId\":\"{rice}\",\"name\":\"Rice\",\"cookingPlaceType\":\"Kitchen\"}}," +
                                    $"{{\"productId\":\"{soup}\",\"name\":\"Soup\",\"cookingPlaceType\":\"Bar\"}}]");
            var client = new MenuItemsClient(_config, _logger, NewCache());

            // The two seeded products come first, and the client adds a third fixed item after
            // them.
            var menu = client.GetMenuItems().ToList();
            Assert.Equal(new[] { "Rice", "Soup", "Жареный рис с овощами" }, menu.Select(item => item.Name));
            Assert.Equal("Bar", client.GetProduct(soup).CookingPlaceType);
            // An id with no product is left out rather than giving a null.
            Assert.Equal(new[] { rice }, client.GetProduct(new List<Guid> { rice, Guid.NewGuid() }).Select(item => item.Id));

            // Emptying the menu on the server leaves the count at 3, because the second call is
            // served from the cache.
            Put("/api/v1/products", "[]");
            Assert.Equal(3, client.GetMenuItems().Count());
        }

        [Fact]
        public void WrongTokenGivesAnEmptyMenu()
        {
            // The server answers 401 for this token; the client is expected to return an empty
            // menu rather than throw.
            _config.MenuToken = "wrong";

            Assert.Empty(new MenuItemsClient(_config, _logger, NewCache()).GetMenuItems());
        }

        [Fact]
        public void SafeExecuteRetriesWhileNothingAnswers()
        {
            // Binding port 0 and stopping at once yields a port with nothing listening, so every
            // attempt is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            // With retryCount 2 there are three attempts in all, which is why three failure
            // messages are expected. sleepSeconds 0 keeps the test fast.
            var response = new RestClient($"http://127.0.0.1:{port}")
                .SafeExecute(new RestRequest("/api/v1/websocket"), _logger, retryCount: 2, sleepSeconds: 0);

            // A request that never reached a server has status 0.
            Assert.Equal(0, (int) response.StatusCode);
            Assert.Equal(3, _log.Messages.Count(message => message.Contains("/api/v1/websocket\" failed")));
        }

        [Fact]
        public void CachedExecuteDoesNotKeepAFailedAnswer()
        {
            var terminalId = Guid.NewGuid();
            var client = new OrganizationClient(_config, _logger, NewCache());
            // No organization is stored yet, so the stub answers 404 and the client gives null.
            Assert.Null(client.GetOrganization(terminalId));

            Put($"/api/v1/organizations/{terminalId}", $"{{\"id\":\"{terminalId}\",\"name\":\"Contoso\"}}");

            // Had the failed answer been cached, this call would still return null.
            Assert.Equal("Contoso", client.GetOrganization(terminalId).Name);
        }

        [Fact]
        public async Task OrganizationChangeComesOverTheWebSocket()
        {
            _config.TerminalId = Guid.NewGuid();
            var path = $"/api/v1/organizations/{_config.TerminalId}";
            Put(path, $"{{\"id\":\"{_config.TerminalId}\",\"name\":\"Old\"}}");
            var cache = NewCache();
            var organizationClient = new OrganizationClient(_config, _logger, cache);
            Assert.Equal("Old", organizationClient.GetOrganization(_config.TerminalId).Name);
            var webSocketClient = new WebSocketOrganizationClient(organizationClient, cache, _logger, _config);
            // Both waits are attached before Start. The first takes the first change; the second
            // skips one change and takes the next, which must come after the reconnect.
            var changed = webSocketClient.GetChangeOrganizationSetting().FirstAsync().ToTask();
            var changedAfterReconnect = webSocketClient.GetChangeOrganizationSetting().Skip(1).FirstAsync().ToTask();

            webSocketClient.Start();
            // Waits until the server has confirmed the subscription. A PUT sent earlier would find
            // no subscriber, and its update would be lost.
            Assert.True(SpinWait.SpinUntil(() => _log.Messages.Any(message => message.Contains("subscription_succeeded")),
                TimeSpan.FromSeconds(10)));
            Put(path, $"{{\"id\":\"{_config.TerminalId}\",\"name\":\"New\"}}");

            Assert.Equal("New", (await changed.WaitAsync(TimeSpan.FromSeconds(10))).Name);

            // Aborting the native socket drops the connection; the server's finally block then
            // removes that socket's subscription. The client is expected to reconnect and
            // subscribe again, which shows as a second subscription_succeeded.
            var webSocket = (WebsocketClient) typeof(WebSocketOrganizationClient)
                .GetField("_webSocket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(webSocketClient);
            webSocket.NativeClient.Abort();
            Assert.True(SpinWait.SpinUntil(() => _log.Messages.Count(message => message.Contains("subscription_succeeded")) == 2,
                TimeSpan.FromSeconds(10)));
            Put(path, $"{{\"id\":\"{_config.TerminalId}\",\"name\":\"Newer\"}}");

            Assert.Equal("Newer", (await changedAfterReconnect.WaitAsync(TimeSpan.FromSeconds(10))).Name);
        }

        public void Dispose()
        {
            _server.StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Throws on a non-success status, so a failed seed stops the test at once.
        /// </summary>
        private void Put(string path, string json)
        {
            _http.PutAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        private static IAppCache NewCache()
        {
            // Each call builds its own MemoryCache, so no two tests share cached answers.
            return new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
        }

        private class Config : IIxtanoConfig
        {
            public string MenuUrl { get; set; }
            public string MenuToken { get; set; }
            public string OrganizationUrl { get; set; }
            public string OrganizationToken { get; set; }
            public Guid TerminalId { get; set; }
        }

        /// <summary>
        /// A concurrent queue lets a test read or count messages while logging may still go on.
        /// RenderMessage fills in the property values and puts strings in quotes, hence the quote
        /// in the retry test's search.
        /// </summary>
        private class LogSink : ILogEventSink
        {
            public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

            public void Emit(LogEvent logEvent)
            {
                Messages.Enqueue(logEvent.RenderMessage());
            }
        }
    }
}
