/*
 * Starts a WebSocket connection and exposes a subject that yields organization changes.
 */
using System.Reactive.Subjects;
using Clients.Ixtano.Models;

namespace Clients.Ixtano.Interfaces
{
    public interface IWebSocketClient
    {
        void Start();
        ISubject<OrganizationDto> GetChangeOrganizationSetting();
    }
}
