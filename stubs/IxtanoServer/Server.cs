// Stand-in for the Ixtano service, kept in memory: the menu and the organizations.
// Every /api/v1 call needs "Authorization: Bearer TOKEN", the token given as --token TOKEN.
using System;
using System.Collections.Concurrent;
using System.Text.Json;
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
            });

            return app;
        }
    }
}
