/*
 * Reads organizations, all of them or one by terminal id, and gets the WebSocket address and the
 * signature needed to subscribe to a channel.
 */
using System;
using System.Collections.Generic;
using Clients.Ixtano.Models;

namespace Clients.Ixtano.Interfaces
{
    public interface IOrganizationClient
    {
        OrganizationDto GetOrganization(Guid terminalId);
        IEnumerable<OrganizationDto> GetOrganizations();
        string GetWebSocketAddress();
        string GetWebSocketAuth(string socketId, string channel);
    }
}
