/*
 * Example that prints the menu and then listens for organization changes over a WebSocket. It
 * takes the service URL, token and terminal id from the command line. One URL and token serve both
 * the menu and organization clients, and all three clients share one cache.
 */
using System;
using Clients.Ixtano.Clients;
using Clients.Ixtano.Interfaces;
using LazyCache;
using Plugin.Extension;
using Serilog;

namespace Example
{
    public static class Program
    {
        // dotnet run --project examples/Example -- URL TOKEN TERMINAL_ID
        public static void Main(string[] args)
        {
            // Needs three arguments. With fewer, this throws IndexOutOfRangeException, and an id
            // that isn't a GUID makes Guid.Parse throw FormatException.
            var config = new IxtanoConfig(args[0], args[1], Guid.Parse(args[2]));
            var logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();
            var cache = new CachingService();

            foreach (var product in new MenuItemsClient(config, logger, cache).GetMenuItems())
            {
                Console.WriteLine($"Menu: {product.Name} ({product.CookingPlaceType})");
            }

            var webSocketClient = new WebSocketOrganizationClient(new OrganizationClient(config, logger, cache), cache, logger, config);
            // The handler is attached before Start so it is in place once the socket begins
            // delivering changes.
            webSocketClient.GetChangeOrganizationSetting()
                .Subscribe(organization => Console.WriteLine($"Organization changed: {organization.Name}"));
            webSocketClient.Start();

            // Blocks until Enter so the process stays up while changes arrive.
            Console.ReadLine();
        }
    }

    public class IxtanoConfig : IIxtanoConfig
    {
        public IxtanoConfig(string url, string token, Guid terminalId)
        {
            MenuUrl = OrganizationUrl = url;
            MenuToken = OrganizationToken = token;
            TerminalId = terminalId;
        }

        public string MenuUrl { get; }
        public string MenuToken { get; }
        public string OrganizationUrl { get; }
        public string OrganizationToken { get; }
        public Guid TerminalId { get; }
    }
}
