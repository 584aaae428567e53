using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

/// <summary>
/// Kraken spot REST gateway. Quotes come from the public Depth call, one request per instrument;
/// orders, balances and withdrawals go through the signed /0/private/ calls.
/// </summary>
internal sealed class TradingSession : GatewayBase
{
    /// <summary>
    /// Address of the exchange, read at each request, so it can be pointed elsewhere at any time.
    /// </summary>
    public string BaseUrl = Config.Address("TradingSession.BaseUrl", "https://api.kraken.com");

    /// <summary>
    /// Number of book levels asked for on each side.
    /// </summary>
    public int BookDepth = 10;

    /// <summary>
    /// Kraken allows about one public call per second, so every call passes this gate.
    /// </summary>
    public int RequestsPerSecond = 1;

    public SessionQualifier SessionQualifier { get; set; }
    public int UpdateStatusInterval { get; set; }
    public string PublicKey { get; set; }
    public string ApiSecret { get; set; }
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
    /// Copies of the orders sent and not yet finished; Account holds Kraken's txid.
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
            AccountBalance.Insert(0, DateTime.Now.ToString("HH:mm:ss") + " Kraken: " + message);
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
    /// GET /0/public/Depth?pair=NAME&count=N for each instrument. The result object is keyed by
    /// Kraken's own pair name, which may differ from the name asked for (XBTUSD gives XXBTZUSD),
    /// so the only entry is taken when the asked name is not there.
    /// </summary>
    public void RefreshQuotes()
    {
        foreach (Instrument instrument in Instruments.ToArray())
        {
            string response, error;
            HttpStatusCode status;
            Limiter.WaitToProceed();
            Hashing.SendHttpRequest(BaseUrl, "/0/public/Depth?pair=" + Uri.EscapeDataString(instrument.Name) + "&count=" + BookDepth,
                null, "GET", string.Empty, "CryptoArbitrageMonitor", out response, out status, out error, string.Empty);
            if (status != HttpStatusCode.OK)
            {
                Log("quote request for " + instrument.Name + " failed: " + status + " " + response + " " + error);
                continue;
            }

            try
            {
                JsonObject reply = (JsonObject)JsonConvert.Import(response);
                JsonObject result = (JsonObject)reply["result"];
                if (result == null || result.Count == 0)
                {
                    Log("no book for " + instrument.Name + ": " + reply["error"]);
                    continue;
                }

                List<string> names = new List<string>();
                result.ListNames(names);
                JsonObject book = (JsonObject)(result[instrument.Name] ?? result[names[0]]);
                ApplyBook(instrument, (JsonArray)book["bids"], (JsonArray)book["asks"]);
            }
            catch (Exception ex)
            {
                Log("quote for " + instrument.Name + " not read: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Replaces the instrument's book with the levels given ([price, volume, ...] each) and raises
    /// UpdateTradesEventHandler when the best bid or ask changed.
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
            long nonce = Math.Max((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, lastNonce + 1);
            lastNonce = nonce;
            string postData = "nonce=" + nonce + parameters;
            byte[] pathBytes = Encoding.UTF8.GetBytes(path);
            byte[] digest = Hashing.Sha256Bytes(nonce + postData);
            byte[] message = new byte[pathBytes.Length + digest.Length];
            pathBytes.CopyTo(message, 0);
            digest.CopyTo(message, pathBytes.Length);
            string sign = Convert.ToBase64String(Hashing.HmacSha512Bytes(message, Convert.FromBase64String(ApiSecret)));

            Limiter.WaitToProceed();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = "POST";
            request.Proxy = null;
            request.UserAgent = "CryptoArbitrageMonitor";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers.Add("API-Key", PublicKey);
            request.Headers.Add("API-Sign", sign);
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
    /// Checks the keys with a Balance call; the trade loop runs only when this succeeds.
    /// </summary>
    public bool StartTradeConnect()
    {
        string error;
        bool ok = Private("Balance", string.Empty, out error) != null;
        if (!ok)
        {
            Log("trade connection refused: " + error);
        }

        ConnectionStatusChangeEventHandler?.Invoke(this, ok ? ConnectionStatus.CONNECTED : ConnectionStatus.DISCONNECTED);
        return ok;
    }

    /// <summary>
    /// AddOrder with pair = Venue; the client id in Symbol goes as userref when it fits an int.
    /// The txid returned becomes Account.
    /// </summary>
    public bool SendOrder(Order order)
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
        string error;
        JsonObject result = Private("AddOrder", parameters, out error);
        JsonArray txid = result == null ? null : result["txid"] as JsonArray;
        if (txid == null || txid.Length == 0)
        {
            order.Note = error;
            order.Status = ordStatus.REJECTED;
            UpdateBookEventHandler?.Invoke(this, order);
            Log("order " + order.Symbol + " rejected: " + error);
            return false;
        }

        order.Account = txid[0].ToString();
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
        if (Private("CancelOrder", "&txid=" + Uri.EscapeDataString(order.Account), out error) == null)
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            UpdateBookEventHandler?.Invoke(this, order);
            Log("cancel of " + order.Account + " rejected: " + error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// QueryOrders for all tracked txids in one call. New executed volume is reported as a
    /// PARTIALY_FILLED copy; closed orders end as FILLED, canceled or expired ones as CANCELED.
    /// </summary>
    public void UpdateOrderStatus()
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

    /// <summary>
    /// Swap holds the volume already reported. With state FILLED or CANCELED the order is also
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
    public string GetBalanceInformation(string key)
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
    public string SimpleAPISendMarketOrder(string asset, double amount, string destination)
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
