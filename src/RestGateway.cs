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
/// What the REST gateways of Kraken (TradingSession), CEX.IO (OrderRouter) and OKX v5 (OkexV5Client)
/// share: the GatewayBase settings and events, the log, the rate gate, the quote loop, the sending
/// and cancelling of orders and the reports of their progress. Each gateway adds its own requests,
/// signing and parsing.
/// </summary>
internal abstract class RestGateway : GatewayBase
{
    /// <summary>
    /// Address of the exchange, read at each request, so it can be pointed elsewhere at any time.
    /// </summary>
    public string BaseUrl;

    /// <summary>
    /// Number of book levels asked for on each side.
    /// </summary>
    public int BookDepth = 10;

    /// <summary>
    /// Calls allowed a second; every call passes Limiter, which CreateWorkObject makes with it.
    /// </summary>
    public int RequestsPerSecond;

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
    /// Copies of the orders sent and not yet finished; Account holds the exchange's order id.
    /// </summary>
    public List<Order> OpenOrders { get; set; }

    public RateGate Limiter;
    public object SyncRoot = new object();
    private readonly string exchange;

    public event StatusChangedHandler ConnectionStatusChangeEventHandler;
    public event QuoteHandler UpdateTradesEventHandler;
    public event OrderUpdatedHandler UpdateBookEventHandler;

    /// <summary>
    /// exchange prefixes the log entries.
    /// </summary>
    protected RestGateway(string exchange, string baseUrl, int requestsPerSecond)
    {
        this.exchange = exchange;
        BaseUrl = baseUrl;
        RequestsPerSecond = requestsPerSecond;
    }

    public void Log(string message)
    {
        try
        {
            AccountBalance.Insert(0, DateTime.Now.ToString("HH:mm:ss") + " " + exchange + ": " + message);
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

    protected virtual double Num(object value)
    {
        return double.Parse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    protected static string Text(double value)
    {
        return value.ToString("0.##########", CultureInfo.InvariantCulture);
    }

    private long lastNonce = 0;

    /// <summary>
    /// Unix time in milliseconds, raised past the last nonce given so that it always grows.
    /// </summary>
    protected long NextNonce()
    {
        lastNonce = Math.Max((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, lastNonce + 1);
        return lastNonce;
    }

    /// <summary>
    /// Path and query of the public book request for the instrument named.
    /// </summary>
    protected abstract string BookPath(string name);

    /// <summary>
    /// The part of the book reply that holds the bids and asks, or null, with the reason logged,
    /// when there is no book in it.
    /// </summary>
    protected abstract JsonObject ReadBook(string name, JsonObject reply);

    /// <summary>
    /// GET BookPath for each instrument; the bids and asks of the book are arrays of [price, size, ...].
    /// </summary>
    public void RefreshQuotes()
    {
        foreach (Instrument instrument in Instruments.ToArray())
        {
            string response, error;
            HttpStatusCode status;
            Limiter.WaitToProceed();
            Hashing.SendHttpRequest(BaseUrl, BookPath(instrument.Name),
                null, "GET", string.Empty, "CryptoArbitrageMonitor", out response, out status, out error, string.Empty);
            if (status != HttpStatusCode.OK)
            {
                Log("quote request for " + instrument.Name + " failed: " + status + " " + response + " " + error);
                continue;
            }

            try
            {
                JsonObject book = ReadBook(instrument.Name, (JsonObject)JsonConvert.Import(response));
                if (book != null)
                {
                    ApplyBook(instrument, (JsonArray)book["bids"], (JsonArray)book["asks"]);
                }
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
    /// Passes the gate and sends a request to BaseUrl + path with the headers given as name, value
    /// pairs and the body when there is one. Returns the reply text, also that of an error status.
    /// </summary>
    protected string Send(string method, string path, string contentType, string body, params string[] headers)
    {
        Limiter.WaitToProceed();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
        request.Method = method;
        request.Proxy = null;
        request.UserAgent = "CryptoArbitrageMonitor";
        request.ContentType = contentType;
        for (int i = 0; i < headers.Length; i += 2)
        {
            request.Headers.Add(headers[i], headers[i + 1]);
        }

        if (body != null)
        {
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(body);
            }
        }

        try
        {
            using (WebResponse reply = request.GetResponse())
            using (StreamReader reader = new StreamReader(reply.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
        catch (WebException ex) when (ex.Response != null)
        {
            using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// A signed call that succeeds only with valid keys.
    /// </summary>
    protected abstract bool CheckKeys(out string error);

    /// <summary>
    /// Checks the keys with CheckKeys; the trade loop runs only when this succeeds.
    /// </summary>
    public bool StartTradeConnect()
    {
        string error;
        bool ok = CheckKeys(out error);
        if (!ok)
        {
            Log("trade connection refused: " + error);
        }

        ConnectionStatusChangeEventHandler?.Invoke(this, ok ? ConnectionStatus.CONNECTED : ConnectionStatus.DISCONNECTED);
        return ok;
    }

    /// <summary>
    /// Places the order; returns the exchange's id for it, or null with the reason in error.
    /// </summary>
    protected abstract string Place(Order order, out string error);

    /// <summary>
    /// The id Place returns becomes Account and a copy of the order is tracked; without one the
    /// order is REJECTED with the reason in Note.
    /// </summary>
    public bool SendOrder(Order order)
    {
        string error;
        string id = Place(order, out error);
        if (id == null)
        {
            order.Note = error;
            order.Status = ordStatus.REJECTED;
            UpdateBookEventHandler?.Invoke(this, order);
            Log("order " + order.Symbol + " rejected: " + error);
            return false;
        }

        order.Account = id;
        order.Status = ordStatus.OPENED;
        lock (SyncRoot)
        {
            OpenOrders.Add(new Order(order));
        }

        Log("order " + order.Symbol + " opened as " + order.Account);
        UpdateBookEventHandler?.Invoke(this, order);
        return true;
    }

    /// <summary>
    /// Asks the exchange to cancel the order; false with the reason in error when refused.
    /// </summary>
    protected abstract bool Cancel(Order order, out string error);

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
        if (!Cancel(order, out error))
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            UpdateBookEventHandler?.Invoke(this, order);
            Log("cancel of " + order.Account + " rejected: " + error);
            return false;
        }

        return true;
    }

    public abstract void UpdateOrderStatus();

    /// <summary>
    /// Swap holds the quantity already reported; new executed quantity is reported as a
    /// PARTIALY_FILLED copy. With state FILLED or CANCELED the order is also taken off the tracked
    /// list.
    /// </summary>
    protected void Finish(Order order, double executed, double price, ordStatus state)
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

    public abstract string GetBalanceInformation(string key);

    public abstract void Subscribe(List<string> symbols, Dictionary<string, string> settings);

    public abstract string SimpleAPISendMarketOrder(string asset, double amount, string destination);
}
