/*
 * Maps a socket message's JSON channel, event and type fields, defaulting to empty strings and 0.
 */
using Newtonsoft;
using Newtonsoft.Json;
using FXCommonObjects;

public class SocketEnvelope
{
    [JsonProperty("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonProperty("event")]
    public string EventName { get; set; } = string.Empty;

    [JsonProperty("type")]
    public int MessageType { get; set; } = 0;
}
