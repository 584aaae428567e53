/*
 * Describes a channel join or leave request and serializes it as a two-element JSON array: the
 * numeric type, then an object carrying type, channel, event and join.
 */
using Newtonsoft.Json;

public sealed class ChannelJoinMessage
{
    public ChannelJoinMessage(int messageType, string channel, string eventName, bool isJoin)
    {
        MessageType = messageType;
        Channel = channel;
        EventName = eventName;
        IsJoin = isJoin;
    }

    [JsonProperty("type")]
    public int MessageType { get; set; }

    [JsonProperty("channel")]
    public string Channel { get; set; }

    [JsonProperty("event")]
    public string EventName { get; set; }

    [JsonProperty("join")]
    public bool IsJoin { get; set; }

    /// <summary>
    /// MessageType appears twice in the output, once bare and once inside the object.
    /// </summary>
    public object[] ToPayload()
    {
        object[] message = {MessageType, this};
        return message;
    }

    public string ToJson()
    {
        var ret = JsonConvert.SerializeObject(ToPayload());
        return ret;
    }
}
