/*
 * Event names carried in the "event" field. StringEnumConverter reads and writes each EnumMember
 * value, and a string not listed here makes deserialization throw.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.Ixtano.Models.WebSocket
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EventType
    {
        [EnumMember(Value = "pusher:connection_established")]
        Connection,
        [EnumMember(Value = "pusher:subscribe")]
        Subscribe,
        [EnumMember(Value = "update")]
        Update,
        [EnumMember(Value = "pusher:error")]
        Error,
        [EnumMember(Value = "pusher_internal:subscription_succeeded")]
        IsSubscribe,
    }
}
