// Stand-in for the Ixtano service, kept in memory: the menu, the organizations, and a Pusher-style WebSocket
// that sends "update" to the sockets subscribed to an organization's channel when that organization is PUT.
// Every /api/v1 call needs "Authorization: Bearer TOKEN", the token given as --token TOKEN.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IxtanoServer
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var token = app.Configuration["token"];
            var products = JsonDocument.Parse("[]").RootElement;
            var organizations = new ConcurrentDictionary<Guid, JsonElement>();
            var subscriptions = new ConcurrentDictionary<(WebSocket Socket, string Channel), bool>();
            const string key = "ixtano";
            // The secret is new on each run, unlike a Pusher app secret, which is fixed, so a
            // signature from one run fails on the next.
            var secret = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString());

            string Sign(string socketId, string channel)
            {
                var hash = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{socketId}:{channel}"));
                return $"{key}:{Convert.ToHexString(hash).ToLowerInvariant()}";
            }

            void Send(WebSocket socket, object message)
            {
                lock (socket)
                {
                    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true,
                        CancellationToken.None).GetAwaiter().GetResult();
                }
            }

            app.UseWebSockets();

            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/api/v1") &&
                    context.Request.Headers.Authorization != $"Bearer {token}")
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                await next();
            });

            app.MapPut("/api/v1/products", (JsonElement menu) => { products = menu; });
            app.MapGet("/api/v1/products", () => new { success = true, products });
            app.MapGet("/api/v1/organizations", () => organizations.Values);
            app.MapGet("/api/v1/organizations/{terminalId}", (Guid terminalId) =>
                organizations.TryGetValue(terminalId, out var organization) ? Results.Ok(organization) : Results.NotFound());
            app.MapPut("/api/v1/organizations/{terminalId}", (Guid terminalId, JsonElement organization) =>
            {
                organizations[terminalId] = organization;
                var channel = $"private-organization-fiscal-{terminalId}";
                foreach (var subscription in subscriptions.Keys.Where(item => item.Channel == channel))
                {
                    Send(subscription.Socket, new { @event = "update", channel, data = organization.GetRawText() });
                }
            });

            app.MapGet("/api/v1/websocket", (HttpRequest request) => $"ws://{request.Host}/app/{key}");
            app.MapPost("/api/v1/broadcasting/auth", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return new { auth = Sign(form["socket_id"], form["channel_name"]) };
            });

            app.Map($"/app/{key}", async (HttpContext context) =>
            {
                var socket = await context.WebSockets.AcceptWebSocketAsync();
                var socketId = $"{Random.Shared.Next()}.{Random.Shared.Next()}";
                Send(socket, new
                {
                    @event = "pusher:connection_established",
                    data = JsonSerializer.Serialize(new { socket_id = socketId })
                });

                var buffer = new byte[4096];
                try
                {
                    while (true)
                    {
                        var result = await socket.ReceiveAsync(buffer, app.Lifetime.ApplicationStopping);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }

                        var message = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
                        // Only pusher:subscribe is acted on. A Pusher server also answers
                        // pusher:ping with pusher:pong and handles pusher:unsubscribe, while here
                        // a socket stays subscribed until it closes.
                        if (message.GetProperty("event").GetString() != "pusher:subscribe")
                        {
                            continue;
                        }

                        var channel = message.GetProperty("data").GetProperty("channel").GetString();
                        if (message.GetProperty("data").GetProperty("auth").GetString() != Sign(socketId, channel))
                        {
                            Send(socket, new { @event = "pusher:error", data = new { code = 4009, message = "Invalid signature" } });
                            continue;
                        }

                        subscriptions[(socket, channel)] = true;
                        Send(socket, new { @event = "pusher_internal:subscription_succeeded", channel, data = "{}" });
                    }
                }
                finally
                {
                    foreach (var subscription in subscriptions.Keys.Where(item => item.Socket == socket))
                    {
                        subscriptions.TryRemove(subscription, out _);
                    }
                }
            });

            return app;
        }
    }
}
