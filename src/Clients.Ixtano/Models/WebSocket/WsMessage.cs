/*
 * One WebSocket message: the event name and its data. Data is left as object because it can be a
 * JSON string or an object.
 */
using Newtonsoft.Json;

namespace Clients.Ixtano.Models.WebSocket
{
    public class WsMessage
    {
        [JsonProperty("event")]
        public EventType Event { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }
    }
}
