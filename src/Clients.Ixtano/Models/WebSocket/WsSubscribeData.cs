/*
 * Channel and auth signature of a subscription; the broadcasting auth answer is also read into it.
 */
using Newtonsoft.Json;

namespace Clients.Ixtano.Models.WebSocket
{
    public class WsSubscribeData
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("auth")]
        public string Auth { get; set; }
    }
}
