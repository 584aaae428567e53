using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Full book snapshot read by QuoteSocketClient2: pair symbol "PS", bid levels "BO" and ask levels
/// "AO", each level a PriceQuote.
/// </summary>
public class SnapshotMessage
{

   [JsonProperty("PS")]
   public string PairSymbol { get; set; }

   [JsonProperty("BO")]
   public List<PriceQuote> BidOrders { get; set; }

   [JsonProperty("AO")]
   public List<PriceQuote> AskOrders { get; set; }

}
