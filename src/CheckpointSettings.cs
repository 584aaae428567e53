/*
 * Adds a checkpoint number, serialized under JSON key "CP", to a price quote.
 */
using Newtonsoft.Json;

public sealed class CheckpointSettings : PriceQuote
{
    [JsonProperty("CP")]
    public int Checkpoint { get; set; }
}
