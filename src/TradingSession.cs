using System;
using System.Collections.Generic;
using System.Text;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;

/// <summary>
/// Kraken spot REST gateway. Quotes come from the public Depth call, one request per instrument;
/// orders, balances and withdrawals go through the signed /0/private/ calls.
/// </summary>
internal sealed class TradingSession : RestGateway
{
    /// <summary>
    /// Kraken allows about one public call per second, so every call passes a gate of one a second.
    /// </summary>
    public TradingSession()
        : base("Kraken", Config.Address("TradingSession.BaseUrl", "https://api.kraken.com"), 1)
    {
    }

    /// <summary>
    /// GET /0/public/Depth?pair=NAME&count=N; each level is [price, volume, ...].
    /// </summary>
    protected override string BookPath(string name)
    {
        return "/0/public/Depth?pair=" + Uri.EscapeDataString(name) + "&count=" + BookDepth;
    }

    /// <summary>
    /// The result object is keyed by Kraken's own pair name, which may differ from the name asked
    /// for (XBTUSD gives XXBTZUSD), so the only entry is taken when the asked name is not there.
    /// </summary>
    protected override JsonObject ReadBook(string name, JsonObject reply)
    {
        JsonObject result = (JsonObject)reply["result"];
        if (result == null || result.Count == 0)
        {
            Log("no book for " + name + ": " + reply["error"]);
            return null;
        }

        List<string> names = new List<string>();
        result.ListNames(names);
        return (JsonObject)(result[name] ?? result[names[0]]);
    }

    /// <summary>
    /// Signed POST to /0/private/{method}. API-Sign is base64(HMAC-SHA512(path + SHA256(nonce +
    /// postdata))) keyed with the base64-decoded secret. Returns the "result" object, or null
    /// with the reason in error.
    /// </summary>
    private JsonObject Private(string method, string parameters, out string error)
    {
        error = string.Empty;
        try
        {
            string path = "/0/private/" + method;
            long nonce = NextNonce();
            string postData = "nonce=" + nonce + parameters;
            byte[] pathBytes = Encoding.UTF8.GetBytes(path);
            byte[] digest = Hashing.Sha256Bytes(nonce + postData);
            byte[] message = new byte[pathBytes.Length + digest.Length];
            pathBytes.CopyTo(message, 0);
            digest.CopyTo(message, pathBytes.Length);
            string sign = Convert.ToBase64String(Hashing.HmacSha512Bytes(message, Convert.FromBase64String(ApiSecret)));
            string response = Send("POST", path, "application/x-www-form-urlencoded", postData, "API-Key", PublicKey, "API-Sign", sign);
            JsonObject json = (JsonObject)JsonConvert.Import(response);
            JsonArray errors = json["error"] as JsonArray;
            if (errors != null && errors.Length > 0)
            {
                error = errors.ToString();
                return null;
            }

            return (JsonObject)json["result"];
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// A Balance call.
    /// </summary>
    protected override bool CheckKeys(out string error)
    {
        return Private("Balance", string.Empty, out error) != null;
    }

    /// <summary>
    /// AddOrder with pair = Venue; the client id in Symbol goes as userref when it fits an int.
    /// Returns the txid.
    /// </summary>
    protected override string Place(Order order, out string error)
    {
        string parameters = "&pair=" + Uri.EscapeDataString(order.Venue) + "&type=" + (order.Side == ordSide.SELL ? "sell" : "buy")
            + "&volume=" + Text(order.Quantity);
        if (order.OrderType == ordType.LIMIT)
        {
            parameters += "&ordertype=limit&price=" + Text(order.LimitPrice);
            // Kraken has no fill-or-kill for spot orders, so FOK is sent as IOC.
            if (order.TimeInForce == ordTimeInForce.IOC || order.TimeInForce == ordTimeInForce.FOK)
            {
                parameters += "&timeinforce=IOC";
            }
        }
        else
        {
            parameters += "&ordertype=market";
        }

        int userref;
        if (int.TryParse(order.Symbol, out userref))
        {
            parameters += "&userref=" + userref;
        }

        Log("send order " + parameters);
        JsonObject result = Private("AddOrder", parameters, out error);
        JsonArray txid = result == null ? null : result["txid"] as JsonArray;
        return txid == null || txid.Length == 0 ? null : txid[0].ToString();
    }

    protected override bool Cancel(Order order, out string error)
    {
        return Private("CancelOrder", "&txid=" + Uri.EscapeDataString(order.Account), out error) != null;
    }

    /// <summary>
    /// QueryOrders for all tracked txids in one call. New executed volume is reported as a
    /// PARTIALY_FILLED copy; closed orders end as FILLED, canceled or expired ones as CANCELED.
    /// </summary>
    public override void UpdateOrderStatus()
    {
        Order[] orders;
        lock (SyncRoot)
        {
            orders = OpenOrders.ToArray();
        }

        if (orders.Length == 0)
        {
            return;
        }

        List<string> ids = new List<string>();
        foreach (Order order in orders)
        {
            ids.Add(order.Account);
        }

        string error;
        JsonObject result = Private("QueryOrders", "&txid=" + Uri.EscapeDataString(string.Join(",", ids)), out error);
        if (result == null)
        {
            Log("order status request failed: " + error);
            return;
        }

        foreach (Order order in orders)
        {
            try
            {
                JsonObject info = result[order.Account] as JsonObject;
                if (info == null)
                {
                    continue;
                }

                string state = info["status"].ToString();
                double executed = Num(info["vol_exec"]);
                double price = Num(info["price"]);
                if (state == "closed")
                {
                    Finish(order, executed, price, ordStatus.FILLED);
                }
                else if (state == "canceled" || state == "expired")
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
        JsonObject result = Private("Balance", string.Empty, out error);
        if (result == null)
        {
            Log("balance request failed: " + error);
        }

        return result;
    }

    /// <summary>
    /// Balance of one asset by Kraken's name (XXBT, ZUSD, USDT ...); a name without the X or Z
    /// prefix is tried with it. Empty when unknown or when the call failed.
    /// </summary>
    public override string GetBalanceInformation(string key)
    {
        JsonObject result = Balances();
        if (result == null)
        {
            return string.Empty;
        }

        object value = result[key] ?? result["X" + key] ?? result["Z" + key];
        return value == null ? string.Empty : value.ToString();
    }

    /// <summary>
    /// Fills settings with the balances of the assets named in symbols, or with every positive
    /// balance when symbols is null.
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
            string amount = result[name].ToString();
            if (symbols == null ? Num(amount) > 0 : symbols.Contains(name))
            {
                settings[name] = amount;
            }
        }
    }

    /// <summary>
    /// Withdraw call: destination is the name of a withdrawal key set up in the Kraken account.
    /// Returns the reference id, or an empty string when refused.
    /// </summary>
    public override string SimpleAPISendMarketOrder(string asset, double amount, string destination)
    {
        string error;
        JsonObject result = Private("Withdraw", "&asset=" + Uri.EscapeDataString(asset) + "&key=" + Uri.EscapeDataString(destination)
            + "&amount=" + Text(amount), out error);
        if (result == null || result["refid"] == null)
        {
            Log("withdrawal of " + asset + " refused: " + error);
            return string.Empty;
        }

        Log("withdrawal of " + asset + " sent: " + result["refid"]);
        return result["refid"].ToString();
    }
}
