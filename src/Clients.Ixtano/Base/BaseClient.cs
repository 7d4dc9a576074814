/*
 * Base for the REST clients: one RestClient per instance sends the token as a Bearer Authorization
 * header on every request, and the logger and cache are kept for subclasses.
 */
using LazyCache;
using RestSharp;
using Serilog;

namespace Clients.Ixtano.Base
{
    public abstract class BaseClient
    {
        protected RestClient RestClient { get; }
        protected ILogger Logger { get; }
        protected IAppCache AppCache { get; }

        protected BaseClient(string token, string url, ILogger logger, IAppCache appCache)
        {
            RestClient = new RestClient(url);
            RestClient.AddDefaultHeader("Authorization", $"Bearer {token}");
            Logger = logger;
            // A null cache gets a new CachingService of this client's own.
            AppCache = appCache ?? new CachingService();
        }
    }
}
