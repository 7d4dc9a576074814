/*
 * URLs and Bearer tokens for the menu and organization services, and the terminal id.
 */
using System;

namespace Clients.Ixtano.Interfaces
{
    public interface IIxtanoConfig
    {
        string MenuUrl { get; }
        string MenuToken { get; }
        string OrganizationUrl { get; }
        string OrganizationToken { get; }
        Guid TerminalId { get; }
    }
}
