/*
 * Client for the organization service over REST. It fetches organizations with cached reads. It
 * also gives the WebSocket client what it needs to connect and sign a channel subscription.
 */
using System;
using System.Collections.Generic;
using Clients.Ixtano.Base;
using Clients.Ixtano.Extensions;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using Clients.Ixtano.Models.WebSocket;
using LazyCache;
using RestSharp;
using Serilog;

namespace Clients.Ixtano.Clients
{
    /// <summary>
    /// Клиент для взаимодействия со службой организаций
    /// </summary>
    public class OrganizationClient: BaseClient, IOrganizationClient
    {
        public OrganizationClient(IIxtanoConfig ixtanoConfig, ILogger logger, IAppCache appCache = null) :
            base(ixtanoConfig.OrganizationToken, ixtanoConfig.OrganizationUrl, logger, appCache)
        {
        }

        public OrganizationDto GetOrganization(Guid terminalId)
        {
            var request = new RestRequest($"/api/v1/organizations/{terminalId}", Method.Get);

            // The tests expect a failed answer, such as the 404 for an unknown terminal, not to be
            // kept in the cache: the result is null and a later call asks again.
            return RestClient.CachedExecute<OrganizationDto>(request, Logger, AppCache, "IxtanoOrganization").Data;
        }

        public IEnumerable<OrganizationDto> GetOrganizations()
        {
            var request = new RestRequest("/api/v1/organizations", Method.Get);

            return RestClient.CachedExecute<List<OrganizationDto>>(request, Logger, AppCache).Data;
        }

        public string GetWebSocketAddress()
        {
            var response = RestClient.SafeExecute(new RestRequest("/api/v1/websocket", Method.Get), Logger);

            // The body itself is the address, so only a successful response's content is used; any
            // failure gives null.
            return response.IsSuccessful ? response.Content : null;
        }

        public string GetWebSocketAuth(string socketId, string channel)
        {
            // With POST, RestSharp sends these two parameters as a form body, which is how the
            // server reads them.
            var request = new RestRequest("/api/v1/broadcasting/auth", Method.Post)
                .AddParameter("socket_id", socketId)
                .AddParameter("channel_name", channel);

            // Data is null when the call fails or the body can't be read, and then the auth is
            // null too.
            return RestClient.SafeExecute<WsSubscribeData>(request, Logger).Data?.Auth;
        }
    }
}
