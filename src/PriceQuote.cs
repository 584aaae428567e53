/*
 * Maps a JSON object with keys A and P to decimal amount and price.
 */
using Newtonsoft.Json;

public class PriceQuote
{

   [JsonProperty("A")]
   public decimal Amount { get; set; }

   [JsonProperty("P")]
   public decimal Price { get; set; }

}
