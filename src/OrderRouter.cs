using System;
using System.Collections.Generic;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;

/// <summary>
/// CEX.IO REST gateway. Pair names are BASE:QUOTE (BASE/QUOTE and BASE-QUOTE are read too) and go
/// into the URL as /BASE/QUOTE. Private calls are form POSTs signed with the user id held in
/// Passphrase.
/// </summary>
internal sealed class OrderRouter : RestGateway
{
    /// <summary>
    /// CEX.IO allows 600 requests in 10 minutes, so every call passes a gate of one a second.
    /// </summary>
    public OrderRouter()
        : base("CEX.IO", Config.Address("OrderRouter.BaseUrl", "https://cex.io"), 1)
    {
    }

    /// <summary>
    /// "BTC:USD" gives "BTC/USD".
    /// </summary>
    private static string PairPath(string name)
    {
        string[] codes = name.Split(':', '/', '-', '_');
        return codes[0].ToUpper() + "/" + codes[1].ToUpper();
    }

    /// <summary>
    /// GET /api/order_book/BASE/QUOTE/?depth=N; bids and asks are arrays of [price, amount].
    /// </summary>
    protected override string BookPath(string name)
    {
        return "/api/order_book/" + PairPath(name) + "/?depth=" + BookDepth;
    }

    protected override JsonObject ReadBook(string name, JsonObject reply)
    {
        if (reply["error"] != null)
        {
            Log("no book for " + name + ": " + reply["error"]);
            return null;
        }

        return reply;
    }

    /// <summary>
    /// Signed form POST to path. signature = upper-hex HMAC-SHA256(nonce + user id + key, secret).
    /// Returns the parsed reply (an object, or true for a cancel), or null with the reason in error.
    /// </summary>
    private object Private(string path, string parameters, out string error)
    {
        error = string.Empty;
        try
        {
            long nonce = NextNonce();
            string signature = Hashing.HmacSha256Hex(nonce + Passphrase + PublicKey, ApiSecret).ToUpperInvariant();
            string postData = "key=" + Uri.EscapeDataString(PublicKey) + "&signature=" + signature + "&nonce=" + nonce + parameters;
            string response = Send("POST", path, "application/x-www-form-urlencoded", postData);
            object json = JsonConvert.Import(response);
            JsonObject obj = json as JsonObject;
            if (obj != null && obj["error"] != null)
            {
                error = obj["error"].ToString();
                return null;
            }

            return json;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// A balance call.
    /// </summary>
    protected override bool CheckKeys(out string error)
    {
        return Private("/api/balance/", string.Empty, out error) is JsonObject;
    }

    /// <summary>
    /// place_order for the pair in Venue. A market buy is sized in the quote currency by CEX.IO,
    /// so its amount is Quantity times RequestedPrice. Returns the order id; without one the reply
    /// is the reason.
    /// </summary>
    protected override string Place(Order order, out string error)
    {
        bool buy = order.Side == ordSide.BUY;
        string parameters = "&type=" + (buy ? "buy" : "sell");
        if (order.OrderType == ordType.LIMIT)
        {
            parameters += "&amount=" + Text(order.Quantity) + "&price=" + Text(order.LimitPrice);
        }
        else
        {
            parameters += "&order_type=market&amount=" + Text(buy ? order.Quantity * order.RequestedPrice : order.Quantity);
        }

        Log("send order " + order.Venue + parameters);
        JsonObject result = Private("/api/place_order/" + PairPath(order.Venue), parameters, out error) as JsonObject;
        if (result != null && result["id"] == null)
        {
            error = result.ToString();
        }

        return result == null || result["id"] == null ? null : result["id"].ToString();
    }

    protected override bool Cancel(Order order, out string error)
    {
        return Private("/api/cancel_order/", "&id=" + Uri.EscapeDataString(order.Account), out error) != null;
    }

    /// <summary>
    /// get_order for each tracked order. Status "d" is done, "c" canceled, "cd" canceled after
    /// part execution, "a" active. The average price is the traded quote amount (ta: and tta:)
    /// over the executed amount.
    /// </summary>
    public override void UpdateOrderStatus()
    {
        Order[] orders;
        lock (SyncRoot)
        {
            orders = OpenOrders.ToArray();
        }

        foreach (Order order in orders)
        {
            string error;
            JsonObject info = Private("/api/get_order/", "&id=" + Uri.EscapeDataString(order.Account), out error) as JsonObject;
            if (info == null)
            {
                Log("status of " + order.Account + " not read: " + error);
                continue;
            }

            try
            {
                string state = info["status"].ToString();
                double executed = Num(info["amount"]) - Num(info["remains"]);
                string quote = info["symbol2"] == null ? PairPath(order.Venue).Split('/')[1] : info["symbol2"].ToString();
                double traded = (info["ta:" + quote] == null ? 0 : Num(info["ta:" + quote])) + (info["tta:" + quote] == null ? 0 : Num(info["tta:" + quote]));
                double price = executed > 0 && traded > 0 ? traded / executed : Num(info["price"]);
                if (state == "d")
                {
                    Finish(order, executed, price, ordStatus.FILLED);
                }
                else if (state == "c" || state == "cd")
                {
                    Finish(order, executed, price, ordStatus.CANCELED);
                }
                else
                {
                    Finish(order, executed, price, ordStatus.PARTIALY_FILLED);
                }
            }
            catch (Exception ex)
            {
                Log("status of " + order.Account + " not read: " + ex.Message);
            }
        }
    }

    private JsonObject Balances()
    {
        string error;
        JsonObject result = Private("/api/balance/", string.Empty, out error) as JsonObject;
        if (result == null)
        {
            Log("balance request failed: " + error);
        }

        return result;
    }

    /// <summary>
    /// Available balance of one currency; empty when unknown or when the call failed.
    /// </summary>
    public override string GetBalanceInformation(string key)
    {
        JsonObject result = Balances();
        JsonObject entry = result == null ? null : result[key.ToUpper()] as JsonObject;
        return entry == null || entry["available"] == null ? string.Empty : entry["available"].ToString();
    }

    /// <summary>
    /// Fills settings with the available balances of the currencies named in symbols, or with every
    /// positive one when symbols is null.
    /// </summary>
    public override void Subscribe(List<string> symbols, Dictionary<string, string> settings)
    {
        JsonObject result = Balances();
        if (result == null)
        {
            return;
        }

        List<string> names = new List<string>();
        result.ListNames(names);
        foreach (string name in names)
        {
            JsonObject entry = result[name] as JsonObject;
            if (entry == null || entry["available"] == null)
            {
                continue;
            }

            string amount = entry["available"].ToString();
            if (symbols == null ? Num(amount) > 0 : symbols.Contains(name))
            {
                settings[name] = amount;
            }
        }
    }

    /// <summary>
    /// The CEX.IO REST interface has no withdrawal call, so this only returns the reason.
    /// </summary>
    public override string SimpleAPISendMarketOrder(string asset, double amount, string destination)
    {
        string text = "Withdrawal is not supported by the CEX.IO REST interface";
        Log(text);
        return text;
    }
}
