/*
 * Payload of the connection event, holding the socket id later sent for auth.
 */
using Newtonsoft.Json;

namespace Clients.Ixtano.Models.WebSocket
{
    public class WsConnectData
    {
        [JsonProperty("socket_id")]
        public string SocketId { get; set; }
    }
}
