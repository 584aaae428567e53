using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

/// <summary>
/// CEX.IO REST gateway. Pair names are BASE:QUOTE (BASE/QUOTE and BASE-QUOTE are read too) and go
/// into the URL as /BASE/QUOTE. Private calls are form POSTs signed with the user id held in
/// Passphrase.
/// </summary>
internal sealed class OrderRouter : GatewayBase
{
    /// <summary>
    /// Address of the exchange, read at each request, so it can be pointed elsewhere at any time.
    /// </summary>
    public string BaseUrl = Config.Address("OrderRouter.BaseUrl", "https://cex.io");

    /// <summary>
    /// Number of book levels asked for on each side.
    /// </summary>
    public int BookDepth = 10;

    /// <summary>
    /// CEX.IO allows 600 requests in 10 minutes, so every call passes this gate.
    /// </summary>
    public int RequestsPerSecond = 1;

    public SessionQualifier SessionQualifier { get; set; }
    public int UpdateStatusInterval { get; set; }
    public string PublicKey { get; set; }
    public string ApiSecret { get; set; }

    /// <summary>
    /// The CEX.IO user id, which is part of every signature.
    /// </summary>
    public string Passphrase { get; set; }
    public int WorkThreadsCount { get; set; }
    public bool OpenAccessKeysForChannel { get; set; }
    public ConnectionStatus ConnectionStatus { get; set; }
    public ItemList Instruments { get; set; }

    /// <summary>
    /// The gateway's log, newest entry first; ExchangeConnection writes to it too.
    /// </summary>
    public List<string> AccountBalance { get; set; }

    /// <summary>
    /// Copies of the orders sent and not yet finished; Account holds the CEX.IO order id.
    /// </summary>
    public List<Order> OpenOrders { get; set; }

    public RateGate Limiter;
    public object SyncRoot = new object();
    private long lastNonce = 0;

    public event StatusChangedHandler ConnectionStatusChangeEventHandler;
    public event QuoteHandler UpdateTradesEventHandler;
    public event OrderUpdatedHandler UpdateBookEventHandler;

    public void Log(string message)
    {
        try
        {
            AccountBalance.Insert(0, DateTime.Now.ToString("HH:mm:ss") + " CEX.IO: " + message);
        }
        catch (Exception)
        {
        }
    }

    public void CreateWorkObject()
    {
        ConnectionStatus = ConnectionStatus.DISCONNECTED;
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Limiter = new RateGate(RequestsPerSecond, TimeSpan.FromSeconds(1));
        if (Instruments == null)
        {
            Instruments = new ItemList();
        }

        if (AccountBalance == null)
        {
            AccountBalance = new List<string>();
        }

        OpenOrders = new List<Order>();
    }

    private static double Num(object value)
    {
        return double.Parse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static string Text(double value)
    {
        return value.ToString("0.##########", CultureInfo.InvariantCulture);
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
    /// GET /api/order_book/BASE/QUOTE/?depth=N for each instrument; bids and asks are arrays of
    /// [price, amount].
    /// </summary>
    public void RefreshQuotes()
    {
        foreach (Instrument instrument in Instruments.ToArray())
        {
            string response, error;
            HttpStatusCode status;
            Limiter.WaitToProceed();
            Hashing.SendHttpRequest(BaseUrl, "/api/order_book/" + PairPath(instrument.Name) + "/?depth=" + BookDepth,
                null, "GET", string.Empty, "CryptoArbitrageMonitor", out response, out status, out error, string.Empty);
            if (status != HttpStatusCode.OK)
            {
                Log("quote request for " + instrument.Name + " failed: " + status + " " + response + " " + error);
                continue;
            }

            try
            {
                JsonObject book = (JsonObject)JsonConvert.Import(response);
                if (book["error"] != null)
                {
                    Log("no book for " + instrument.Name + ": " + book["error"]);
                    continue;
                }

                ApplyBook(instrument, (JsonArray)book["bids"], (JsonArray)book["asks"]);
            }
            catch (Exception ex)
            {
                Log("quote for " + instrument.Name + " not read: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Replaces the instrument's book with the levels given and raises UpdateTradesEventHandler
    /// when the best bid or ask changed.
    /// </summary>
    private void ApplyBook(Instrument instrument, JsonArray bids, JsonArray asks)
    {
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        foreach (JsonArray level in bids)
        {
            instrument.bidBook.Bids.Add(new Point2D(Num(level[0]), Num(level[1])));
        }

        foreach (JsonArray level in asks)
        {
            instrument.bidBook.Asks.Add(new Point2D(Num(level[0]), Num(level[1])));
        }

        if (instrument.RefreshQuote())
        {
            UpdateTradesEventHandler?.Invoke(this, instrument);
        }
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
            long nonce = Math.Max((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, lastNonce + 1);
            lastNonce = nonce;
            string signature = Hashing.HmacSha256Hex(nonce + Passphrase + PublicKey, ApiSecret).ToUpperInvariant();
            string postData = "key=" + Uri.EscapeDataString(PublicKey) + "&signature=" + signature + "&nonce=" + nonce + parameters;

            Limiter.WaitToProceed();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = "POST";
            request.Proxy = null;
            request.UserAgent = "CryptoArbitrageMonitor";
            request.ContentType = "application/x-www-form-urlencoded";
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(postData);
            }

            string response;
            try
            {
                using (WebResponse reply = request.GetResponse())
                using (StreamReader reader = new StreamReader(reply.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
            }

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
    /// Checks the keys with a balance call; the trade loop runs only when this succeeds.
    /// </summary>
    public bool StartTradeConnect()
    {
        string error;
        bool ok = Private("/api/balance/", string.Empty, out error) is JsonObject;
        if (!ok)
        {
            Log("trade connection refused: " + error);
        }

        ConnectionStatusChangeEventHandler?.Invoke(this, ok ? ConnectionStatus.CONNECTED : ConnectionStatus.DISCONNECTED);
        return ok;
    }

    /// <summary>
    /// place_order for the pair in Venue. A market buy is sized in the quote currency by CEX.IO,
    /// so its amount is Quantity times RequestedPrice. The returned id becomes Account.
    /// </summary>
    public bool SendOrder(Order order)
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
        string error;
        JsonObject result = Private("/api/place_order/" + PairPath(order.Venue), parameters, out error) as JsonObject;
        if (result == null || result["id"] == null)
        {
            order.Note = result == null ? error : result.ToString();
            order.Status = ordStatus.REJECTED;
            UpdateBookEventHandler?.Invoke(this, order);
            Log("order " + order.Symbol + " rejected: " + order.Note);
            return false;
        }

        order.Account = result["id"].ToString();
        order.Status = ordStatus.OPENED;
        lock (SyncRoot)
        {
            OpenOrders.Add(new Order(order));
        }

        Log("order " + order.Symbol + " opened as " + order.Account);
        UpdateBookEventHandler?.Invoke(this, order);
        return true;
    }

    public bool CancelOrder(Order order)
    {
        lock (SyncRoot)
        {
            foreach (Order open in OpenOrders)
            {
                if (open.Account == order.Account)
                {
                    open.IsHedged = true;
                }
            }
        }

        string error;
        if (Private("/api/cancel_order/", "&id=" + Uri.EscapeDataString(order.Account), out error) == null)
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            UpdateBookEventHandler?.Invoke(this, order);
            Log("cancel of " + order.Account + " rejected: " + error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// get_order for each tracked order. Status "d" is done, "c" canceled, "cd" canceled after
    /// part execution, "a" active. The average price is the traded quote amount (ta: and tta:)
    /// over the executed amount.
    /// </summary>
    public void UpdateOrderStatus()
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

    /// <summary>
    /// Swap holds the amount already reported. With state FILLED or CANCELED the order is also
    /// taken off the tracked list.
    /// </summary>
    private void Finish(Order order, double executed, double price, ordStatus state)
    {
        if (state == ordStatus.FILLED)
        {
            order.Swap = order.Quantity;
            order.FillPrice = price;
        }
        else if (executed - order.Swap > 1e-12)
        {
            Order fill = new Order(order);
            fill.Status = ordStatus.PARTIALY_FILLED;
            fill.Quantity = executed - order.Swap;
            fill.FillPrice = price;
            order.Swap = executed;
            order.Attempts = order.Attempts + 1;
            Log("order " + order.Account + " partly filled " + Text(fill.Quantity) + " at " + Text(price));
            UpdateBookEventHandler?.Invoke(this, fill);
        }

        if (state == ordStatus.PARTIALY_FILLED)
        {
            return;
        }

        order.Status = state;
        lock (SyncRoot)
        {
            OpenOrders.Remove(order);
        }

        Log("order " + order.Account + " " + state);
        UpdateBookEventHandler?.Invoke(this, order);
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
    public string GetBalanceInformation(string key)
    {
        JsonObject result = Balances();
        JsonObject entry = result == null ? null : result[key.ToUpper()] as JsonObject;
        return entry == null || entry["available"] == null ? string.Empty : entry["available"].ToString();
    }

    /// <summary>
    /// Fills settings with the available balances of the currencies named in symbols, or with every
    /// positive one when symbols is null.
    /// </summary>
    public void Subscribe(List<string> symbols, Dictionary<string, string> settings)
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
    public string SimpleAPISendMarketOrder(string asset, double amount, string destination)
    {
        string text = "Withdrawal is not supported by the CEX.IO REST interface";
        Log(text);
        return text;
    }
}
