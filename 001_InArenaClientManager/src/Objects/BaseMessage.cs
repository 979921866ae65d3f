using Newtonsoft.Json;

namespace Objects.Messages
{
    /// <summary>
    /// Common part of every message exchanged between the plug-in, the in-arena server and its
    /// clients. Receivers read type first, then read the line again as the class it names. Each
    /// message class sets its own type when it is built.
    /// </summary>
    public class BaseMessage
    {
        [JsonProperty(Order = -2)]
        public DataObjects.MessageType type;
    }
}
