/*
 * Connects a trading application to an exchange through HTTP REST calls: it polls top-of-book
 * quotes, places and cancels orders, tracks open orders until they end, and reads balances, a
 * named reply field and transfer results. Each signed call goes through SendRequest, which
 * prefixes the body with text formatted from a command and a millisecond nonce, signs it with
 * HMAC-SHA512 using ApiSecret, and returns the reply text and status code. Callers treat any
 * status other than OK, or the sentinel text ConnectionRefusedError, as failure. Results reach the
 * host through the QuoteUpdated and OrderUpdated events and through Log, which writes into
 * Subscriptions. Initialize must run first because it creates Orders and fills in missing lists,
 * and the GatewayBase members at the end map the host's interface onto these methods.
 */
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

internal sealed class ExchangeClient : GatewayBase
{
    /// <summary>
    /// Built by Initialize as a gate admitting one pass per RequestInterval milliseconds;
    /// ReleaseResources disposes it, while the finalizer only drops the reference.
    /// </summary>
    public RateGate Limiter;

    /// <summary>
    /// Within this class only RemoveOrderAt locks this object; it is public, so code outside the
    /// class can lock the same object.
    /// </summary>
    public object syncLock = new object();

    /// <summary>
    /// Base for Nonce, subtracted from DateTime.UtcNow.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);

    /// <summary>
    /// Overwritten on every read of Nonce with the value being returned.
    /// </summary>
    private ulong lastNonce = 0uL;

    public FXCommonObjects.SessionQualifier Qualifier { get; set; }

    public string BaseUrl
    {
        get
        {
            // QUOTE sessions get the first base address and every other qualifier gets the second;
            // the setter ignores its value.
            return (Qualifier == FXCommonObjects.SessionQualifier.QUOTE) ? StringTable.ye(-473065086) : StringTable.ye(-473065888);
        }
        set
        {
        }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string ApiPassphrase { get; set; }

    public int AccountId { get; set; }

    public bool IsEnabled { get; set; }

    /// <summary>
    /// Milliseconds; Initialize reads it once to size the gate's window, so changing it afterwards
    /// does not reach Limiter.
    /// </summary>
    public int RequestInterval { get; set; }

    public FXCommonObjects.ConnectionStatus ConnectionState { get; set; }

    public string ExchangeName { get; set; }

    /// <summary>
    /// Instruments polled by RequestTicker; each entry's Name is looked up as a key of the ticker
    /// reply.
    /// </summary>
    public ItemList LogItems { get; set; }

    /// <summary>
    /// Receives Log output and is exposed to the host as GatewayBase.AccountBalance.
    /// </summary>
    public List<string> Subscriptions { get; set; }

    /// <summary>
    /// Orders still awaiting a final state: the order methods add to it, and RequestOrderStatus and
    /// CancelOrder remove from it.
    /// </summary>
    public List<Order> Orders { get; set; }

    public event QuoteHandler QuoteUpdated;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Entries are inserted at index 0, so Subscriptions always lists the newest message first.
    /// Initialize must have run beforehand, or Subscriptions may still be null.
    /// </summary>
    public void Log(string message)
    {
        string stamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff");
        // The stamp and the message are joined with a fixed text between them.
        Subscriptions.Insert(0, string.Concat(stamp, StringTable.ye(-473043713), message));
    }

    public void ReleaseResources()
    {
        // Passing true lets DisposeCore dispose the gate; suppressing finalization then keeps the
        // finalizer from running DisposeCore a second time.
        DisposeCore(true);
        GC.SuppressFinalize(this);
    }

    protected void DisposeCore(bool disposing)
    {
        if (disposing)
        {
            // The gate is disposed only on explicit release; from the finalizer, only the field is
            // cleared.
            Limiter?.Dispose();
        }
        Limiter = null;
    }

    ~ExchangeClient()
    {
        DisposeCore(false);
    }

    public string Nonce
    {
        get
        {
            // Whole milliseconds elapsed since the epoch field, truncated toward zero by the cast
            // to ulong.
            lastNonce = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
            string result = lastNonce.ToString();
            return result;
        }
        set
        {
        }
    }

    public void Initialize()
    {
        ConnectionState = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        // RequestInterval must already be set here, because the gate keeps the window it is given
        // at this point.
        Limiter = new RateGate(1, TimeSpan.FromMilliseconds(RequestInterval));
        // LogItems and Subscriptions keep any list the host assigned, but Orders is always
        // replaced, so calling Initialize again drops every tracked order.
        if (LogItems == null)
        {
            LogItems = new ItemList();
        }
        if (Subscriptions == null)
        {
            Subscriptions = new List<string>();
        }
        Orders = new List<Order>();
    }

    public void RemoveOrderAt(int index)
    {
        lock (syncLock)
        {
            try
            {
                // An out-of-range index throws and is swallowed, leaving Orders unchanged; for
                // example, -1 from IndexOf on an order that is no longer listed.
                Orders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    public void RequestTicker()
    {
        string url = string.Empty;
        url = string.Concat(BaseUrl, StringTable.ye(-473065910));
        // These settings are process-wide: disabling Expect: 100-continue sends the body without
        // waiting for an interim reply, and the mask enables TLS 1.0 to 1.2 for later connections.
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        string response;
        HttpStatusCode statusCode;
        string error;
        // Sent with method GET through Hashing.SendHttpRequest, with no API key or signature added
        // by this class.
        Hashing.SendHttpRequest(url, string.Empty, null, "GET", string.Empty, "MonitorClient", out response, out statusCode, out error, string.Empty);
        if (statusCode == HttpStatusCode.OK && response != "ConnectionRefusedError")
        {
            try
            {
                // The reply is read as an object keyed by instrument name; each value holds arrays
                // a and b, whose levels are arrays of price then quantity, and only level 0 of
                // each side is used.
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                for (int i = 0; i < LogItems.Count; i++)
                {
                    Instrument item = LogItems[i];
                    // Instruments absent from the reply are skipped, as are those with an empty
                    // ask or bid side.
                    if (jsonObject[item.Name] == null)
                    {
                        continue;
                    }
                    JsonObject book = (JsonObject)jsonObject[item.Name];
                    JsonArray asks = (JsonArray)book["a"];
                    JsonArray bids = (JsonArray)book["b"];
                    if (asks.Length == 0 || bids.Length == 0)
                    {
                        continue;
                    }
                    JsonArray bestAsk = (JsonArray)asks[0];
                    JsonArray bestBid = (JsonArray)bids[0];
                    // The reply's numbers are read with a dot as the decimal separator, whatever the
                    // current culture.
                    double bid = double.Parse(bestBid[0].ToString(), CultureInfo.InvariantCulture);
                    double ask = double.Parse(bestAsk[0].ToString(), CultureInfo.InvariantCulture);
                    double bidQty = double.Parse(bestBid[1].ToString(), CultureInfo.InvariantCulture);
                    double askQty = double.Parse(bestAsk[1].ToString(), CultureInfo.InvariantCulture);
                    // Prices count as changed when they move by more than 10^-(NumDigits+1). With
                    // NumDigits 2 that is 0.001, so 100.000 to 100.002 counts and 100.000 to
                    // 100.0005 does not. Sizes use a fixed 1e-6. Only on a change are the values
                    // stored, both times stamped and QuoteUpdated raised.
                    if (Math.Abs(item.bidPrice - bid) > Math.Pow(10.0, -(item.NumDigits + 1)) || Math.Abs(item.askPrice - ask) > Math.Pow(10.0, -(item.NumDigits + 1)) || Math.Abs(item.askSize - askQty) > 1E-06 || Math.Abs(item.bidSize - bidQty) > 1E-06)
                    {
                        item.bidPrice = bid;
                        item.askPrice = ask;
                        item.askSize = askQty;
                        item.bidSize = bidQty;
                        item.bidTime = DateTime.Now;
                        item.askTime = DateTime.Now;
                        QuoteUpdated?.Invoke(this, item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Because the try surrounds the whole loop, one malformed entry ends the pass for
                // every instrument after it.
                Log(string.Format("Kraken::RequestTicker(): Exception {0}", ex.Message));
            }
        }
        else
        {
            Log(string.Format("Kraken::RequestTicker(): HTTP response {0}, result {1}, error {2}", statusCode, response, error));
        }
    }

    /// <summary>
    /// Builds, signs and sends one request without throwing. A failure while building returns
    /// ExpectationFailed with the sentinel text. An HTTP error reply returns the server's own
    /// status and body. Any other failure returns ExpectationFailed with the exception message.
    /// </summary>
    public void SendRequest(string url, string command, string body, string method, out string response, out HttpStatusCode statusCode)
    {
        HttpWebRequest httpWebRequest = null;
        try
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.UserAgent = "MonitorClient";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Method = method;
            httpWebRequest.Timeout = 100000;
            httpWebRequest.Proxy = null;
            // Read once, so the same nonce appears in the body that is signed and in the body that
            // is sent.
            string nonce = Nonce;
            if (body != null)
            {
                // The text formatted from command and nonce comes first and the caller's
                // parameters follow; a null body sends that text alone.
                body = string.Format(StringTable.ye(-473065982), command, nonce) + body;
            }
            else
            {
                body = string.Format(StringTable.ye(-473065982), command, nonce);
            }
            // ContentLength is the UTF-8 byte count, and the StreamWriter below also writes UTF-8
            // by default, so the two agree for non-ASCII text.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            httpWebRequest.ContentLength = bytes.Length;
            // The signature covers this exact body string, so the body must not change between
            // here and the write below.
            string value = Hashing.HmacSha512Hex(body, ApiSecret);
            httpWebRequest.Headers.Add("API-Key", ApiKey);
            httpWebRequest.Headers.Add("API-Sign", value);
        }
        catch (Exception)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            response = "ConnectionRefusedError";
            return;
        }
        try
        {
            if (body != null)
            {
                // Disposing the writer closes the request stream, which must happen before
                // GetResponse.
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(body);
                }
            }
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (Stream stream = httpWebResponse.GetResponseStream())
                {
                    string result = new StreamReader(stream).ReadToEnd();
                    stream.Close();
                    httpWebResponse.Close();
                    response = result;
                    statusCode = HttpStatusCode.OK;
                }
            }
        }
        catch (WebException ex)
        {
            // Error statuses such as 400 or 401 land here; their body and code are handed back so
            // callers can log them.
            if (ex.Response != null)
            {
                using (StreamReader streamReader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    string result2 = streamReader.ReadToEnd();
                    statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    response = result2;
                }
                return;
            }
            // No response at all, such as a timeout after the 100000 ms set above or a failed name
            // lookup.
            statusCode = HttpStatusCode.ExpectationFailed;
            response = ex.Message;
        }
        catch (Exception ex2)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            response = ex2.Message;
        }
    }

    /// <summary>
    /// For each tracked order, a first request keyed by order.Venue returns a list. If any entry's
    /// field matches order.Account, the same field PlaceOrder stores there, the order is still open
    /// and is skipped. Otherwise a second request keyed by order.Account decides the outcome: a
    /// reply carrying errorMessage marks the order CANCELED, and a fill list marks it FILLED. In
    /// both cases OrderUpdated is raised and the order is removed. Any exception ends the pass and
    /// logs its stack trace.
    /// </summary>
    public void RequestOrderStatus()
    {
        try
        {
            // With nothing tracked, no request is made.
            if (Orders.Count < 1)
            {
                return;
            }
            string body = null;
            for (int i = 0; i < Orders.Count; i++)
            {
                Order order = Orders[i];
                string url = BaseUrl;
                body = StringTable.ye(-473065754) + order.Venue;
                string text;
                HttpStatusCode statusCode;
                SendRequest(url, StringTable.ye(-473065773), body, "POST", out text, out statusCode);
                bool found = false;
                if (statusCode == HttpStatusCode.OK && text != "ConnectionRefusedError")
                {
                    JsonArray jsonArray = (JsonArray)JsonConvert.Import(text);
                    for (int j = 0; j < jsonArray.Count; j++)
                    {
                        JsonObject jsonObject = (JsonObject)jsonArray[j];
                        if (jsonObject[StringTable.ye(-473065782)].ToString() == order.Account)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                if (found)
                {
                    continue;
                }
                body = StringTable.ye(-473065800) + order.Account;
                SendRequest(url, StringTable.ye(-473065836), body, "POST", out text, out statusCode);
                if (statusCode == HttpStatusCode.OK && text != "ConnectionRefusedError")
                {
                    // The order may have been removed meanwhile, for example by CancelOrder; in
                    // that case the whole pass stops.
                    if (!Orders.Contains(order))
                    {
                        return;
                    }
                    // The text search guards the parse, because a fill reply is a JSON array and
                    // casting it to JsonObject would throw.
                    if (text.IndexOf("errorMessage") >= 0)
                    {
                        JsonObject jsonObject2 = (JsonObject)JsonConvert.Import(text);
                        if (jsonObject2["errorMessage"] != null)
                        {
                            Log(string.Format("Kraken::RequestOrderStatus(): Order <{0}> got response message {1}", order.Account, text));
                            order.Status = FXCommonObjects.ordStatus.CANCELED;
                            OrderUpdated?.Invoke(this, order);
                            RemoveOrderAt(Orders.IndexOf(order));
                            i = 0;
                            continue;
                        }
                    }
                    JsonArray fills = (JsonArray)JsonConvert.Import(text);
                    // An empty fill list ends the whole pass, leaving this order and any later
                    // ones for the next call.
                    if (fills.Count == 0)
                    {
                        return;
                    }
                    double num = 0.0;
                    for (int j = 0; j < fills.Count; j++)
                    {
                        JsonObject jsonObject3 = (JsonObject)fills[j];
                        // Price times size is summed over the fills and divided by Quantity. For
                        // example, fills of 0.4 at 100 and 0.6 at 110 give 40 + 66 = 106, so with
                        // Quantity 1 the FillPrice is 106.
                        num += double.Parse(jsonObject3["price"].ToString(), CultureInfo.InvariantCulture) * double.Parse(jsonObject3["size"].ToString(), CultureInfo.InvariantCulture);
                    }
                    order.FillPrice = num / order.Quantity;
                    order.Status = FXCommonObjects.ordStatus.FILLED;
                    Log(string.Format(StringTable.ye(-473044460), order.Account, order.FillPrice.ToString("F7")));
                    OrderUpdated?.Invoke(this, order);
                    RemoveOrderAt(Orders.IndexOf(order));
                    i = 0;
                }
            }
        }
        catch (Exception ex)
        {
            Log("Kraken::RequestOrderStatus():" + ex.StackTrace);
        }
    }

    /// <summary>
    /// Amending is reported as unsupported and cancelling as supported, whatever the order.
    /// </summary>
    public bool SupportsAmend(Order order)
    {
        return false;
    }

    public bool SupportsCancel(Order order)
    {
        return true;
    }

    /// <summary>
    /// Rank picks the request format: 0 uses PlaceOrder and any other value uses
    /// PlaceOrderWithFills.
    /// </summary>
    public bool SendOrder(Order order)
    {
        Log("Kraken::SendOrder:" + order.ToString());
        if (order.Rank == 0)
        {
            return PlaceOrder(order);
        }
        return PlaceOrderWithFills(order);
    }

    private bool PlaceOrder(Order order)
    {
        string text;
        bool result;
        string body = null;
        string url = BaseUrl;
        // The side text is passed to SendRequest as its command, not as a body field.
        string side = order.Side == FXCommonObjects.ordSide.SELL ? "sell" : "buy";
        double num = order.Quantity;
        // Volume gets seven decimals and price gets one, so 0.5 becomes 0.5000000 and 123.46
        // becomes 123.5.
        string volume = num.ToString("F7");
        num = order.RequestedPrice;
        string price = num.ToString("F1");
        string venue = order.Venue;
        string timeInForce = string.Empty;
        string postOnly = string.Empty;
        // Limit orders replace the price with LimitPrice and may add time-in-force and post-only
        // fragments; other types send RequestedPrice with neither.
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            side = ((order.Side != FXCommonObjects.ordSide.SELL) ? "buy" : "sell");
            num = order.LimitPrice;
            price = num.ToString("F1");
            if (order.TimeInForce == FXCommonObjects.ordTimeInForce.FOK)
            {
                timeInForce = "&timeInForce=FOK";
            }
            if (order.TimeInForce == FXCommonObjects.ordTimeInForce.IOC)
            {
                timeInForce = "&timeInForce=IOC";
            }
            // IsClosed is what turns on post_only.
            if (order.IsClosed)
            {
                postOnly = "&post_only=true";
            }
        }
        // Formatted from venue, price, volume and the two optional fragments, which stay empty
        // unless set above.
        body = string.Format(StringTable.ye(-473065651), venue, price, volume, timeInForce, postOnly);
        Log("Kraken::SendOrder:" + body);
        HttpStatusCode statusCode;
        SendRequest(url, side, body, "POST", out text, out statusCode);
        if (statusCode == HttpStatusCode.OK && text != "ConnectionRefusedError")
        {
            Log("Kraken::SendOrder(): " + text);
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(text);
                // A failed errorMessage lookup is swallowed so the id lookup below still runs.
                try
                {
                    object reason = jsonObject["errorMessage"];
                    if (reason != null)
                    {
                        Log(string.Format("Kraken::SendOrder(): Exception {0}", reason.ToString()));
                        order.Note = reason.ToString();
                        order.Status = FXCommonObjects.ordStatus.REJECTED;
                        OrderUpdated?.Invoke(this, order);
                        return false;
                    }
                }
                catch (Exception)
                {
                }
                // The reply's id is stored in Account, and RequestOrderStatus and CancelOrder
                // match orders on it later.
                order.Account = jsonObject[StringTable.ye(-473065782)].ToString();
                Log(string.Format("Kraken::SendOrder(): Created order <{0}>", order.Account));
                order.Status = FXCommonObjects.ordStatus.OPENED;
                OrderUpdated?.Invoke(this, order);
                // Orders receives a new Order built from this one, not the caller's instance.
                Orders.Add(new Order(order));
                result = true;
            }
            catch (Exception ex)
            {
                Log("Kraken::SendOrder():" + ex.StackTrace);
                order.Status = FXCommonObjects.ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                result = false;
            }
            return result;
        }
        // Reached on a non-OK status or the sentinel text: the reply becomes the note and REJECTED
        // is raised.
        order.Note = text;
        order.Status = FXCommonObjects.ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format("Kraken::SendOrder(): ERROR !!!: HTTP Status: {0}, Response: {1}", statusCode.ToString(), text));
        return false;
    }

    /// <summary>
    /// Follows the same flow as PlaceOrder, but with a capitalized side, no time-in-force or
    /// post-only fields and a fixed body format. A market order answered with fills is finished at
    /// once.
    /// </summary>
    private bool PlaceOrderWithFills(Order order)
    {
        string text;
        bool result;
        string body = null;
        string url = BaseUrl;
        string side = order.Side == FXCommonObjects.ordSide.SELL ? "Sell" : "Buy";
        double num = order.Quantity;
        string volume = num.ToString("F7");
        num = order.RequestedPrice;
        string price = num.ToString("F1");
        string venue = order.Venue;
        // Limit orders send LimitPrice; market orders and every other type send RequestedPrice.
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            side = ((order.Side != FXCommonObjects.ordSide.SELL) ? "Buy" : "Sell");
            num = order.LimitPrice;
            price = num.ToString("F1");
        }
        if (order.OrderType == FXCommonObjects.ordType.MARKET)
        {
            side = ((order.Side != FXCommonObjects.ordSide.SELL) ? "Buy" : "Sell");
            num = order.RequestedPrice;
            price = num.ToString("F1");
        }
        body = string.Format("pair={0}&price={1}&volume={2}", venue, price, volume);
        Log("Kraken::SendOrder:" + body);
        HttpStatusCode statusCode;
        SendRequest(url, side, body, "POST", out text, out statusCode);
        if (statusCode == HttpStatusCode.OK && text != "ConnectionRefusedError")
        {
            Log("Kraken::SendOrder(): " + text);
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(text);
                try
                {
                    object reason = jsonObject["errorMessage"];
                    if (reason != null)
                    {
                        Log(string.Format("Kraken::SendOrder(): Exception {0}", reason.ToString()));
                        order.Note = reason.ToString();
                        order.Status = FXCommonObjects.ordStatus.REJECTED;
                        OrderUpdated?.Invoke(this, order);
                        return false;
                    }
                }
                catch (Exception)
                {
                }
                order.Account = jsonObject[StringTable.ye(-473065782)].ToString();
                if (order.OrderType == FXCommonObjects.ordType.MARKET)
                {
                    // Only the first fill's price is used, and the order becomes FILLED without
                    // being added to Orders, so it is never polled.
                    JsonArray jsonArray = (JsonArray)jsonObject["fills"];
                    if (jsonArray != null && jsonArray.Count > 0)
                    {
                        JsonObject jsonObject2 = (JsonObject)jsonArray[0];
                        order.FillPrice = double.Parse(jsonObject2["price"].ToString(), CultureInfo.InvariantCulture);
                        order.Status = FXCommonObjects.ordStatus.FILLED;
                        Log(string.Format(StringTable.ye(-473044460), order.Account, order.FillPrice.ToString("F7")));
                        OrderUpdated?.Invoke(this, order);
                    }
                    else
                    {
                        Log(string.Format("Kraken::SendOrder(): Created order <{0}>", order.Account));
                        order.Status = FXCommonObjects.ordStatus.OPENED;
                        OrderUpdated?.Invoke(this, order);
                        // Here the caller's own instance is tracked, unlike in PlaceOrder.
                        Orders.Add(order);
                    }
                }
                else
                {
                    Log(string.Format("Kraken::SendOrder(): Created order <{0}>", order.Account));
                    order.Status = FXCommonObjects.ordStatus.OPENED;
                    OrderUpdated?.Invoke(this, order);
                    Orders.Add(order);
                }
                result = true;
            }
            catch (Exception ex)
            {
                Log("Kraken::SendOrder():" + ex.StackTrace);
                order.Status = FXCommonObjects.ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                result = false;
            }
            return result;
        }
        order.Note = text;
        order.Status = FXCommonObjects.ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format("Kraken::SendOrder(): ERROR !!!: HTTP Status: {0}, Response: {1}", statusCode.ToString(), text));
        return false;
    }

    /// <summary>
    /// Returns false only when the status is not OK or the reply is the sentinel text, after
    /// raising CANCEL_REJECTED; every other path returns true, including replies it cannot parse or
    /// match.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        Log("Kraken::CancelOrder(): " + order.Account);
        // Every tracked order sharing the id is flagged IsHedged before the request is sent, and
        // the flag stays set whatever the outcome.
        for (int i = 0; i < Orders.Count; i++)
        {
            if (Orders[i].Account == order.Account)
            {
                Orders[i].IsHedged = true;
            }
        }
        // Here the path is appended to BaseUrl, and the command passed to SendRequest is empty.
        string url = BaseUrl + "private/CancelOrder";
        string body = StringTable.ye(-473065800) + order.Account;
        string response;
        HttpStatusCode statusCode;
        SendRequest(url, string.Empty, body, "POST", out response, out statusCode);
        if (statusCode == HttpStatusCode.OK && response != "ConnectionRefusedError")
        {
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                object error = jsonObject["error"];
                // Success means an error field whose text is [], an empty JSON array.
                if (error != null && error.ToString() == "[]")
                {
                    double size = double.Parse(jsonObject["size"].ToString(), CultureInfo.InvariantCulture);
                    for (int index = 0; index < Orders.Count; index++)
                    {
                        // A tracked order matches on both id and quantity, with the reply's size
                        // within 1e-6 of Quantity; its fields are then copied onto the caller's
                        // order before CANCELED is raised.
                        if (!(Orders[index].Account == order.Account) || !(Math.Abs(size - Orders[index].Quantity) <= 1E-06))
                        {
                            continue;
                        }
                        order.Symbol = Orders[index].Symbol;
                        order.Venue = Orders[index].Venue;
                        order.FillPrice = Orders[index].FillPrice;
                        order.LimitPrice = Orders[index].LimitPrice;
                        order.Quantity = Orders[index].Quantity;
                        order.Status = FXCommonObjects.ordStatus.CANCELED;
                        order.OrderType = Orders[index].OrderType;
                        Log(string.Format("Kraken::CancelOrder(): Sucessfully cancelled order <{0}>, response {1}", order.Account, response));
                        OrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(index);
                        return true;
                    }
                    // When no tracked order matched, the failure is only logged and the method
                    // still returns true.
                    Log(string.Format("Kraken::CancelOrder(): Cannot sucessfully cancel order <{0}>, response {1}", order.Account, response));
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
            OrderUpdated?.Invoke(this, order);
            Log(string.Format("Kraken::CancelOrder(): Cannot sucessfully cancel order <{0}>, HTTP Status: {1}, response {2}", order.Account, statusCode.ToString(), response));
            return false;
        }
        return true;
    }

    /// <summary>
    /// With an asset list, each asset named in the reply is copied as its raw text. Without one,
    /// every entry whose numeric value is above zero is copied. result.Add throws on a key that
    /// result already holds, and nothing here catches it. A failed request leaves result unchanged.
    /// </summary>
    public void GetBalances(List<string> assets, Dictionary<string, string> result)
    {
        string url = BaseUrl;
        string response;
        HttpStatusCode statusCode;
        SendRequest(url, StringTable.ye(-473065580), null, "POST", out response, out statusCode);
        if (statusCode == HttpStatusCode.OK && response != "ConnectionRefusedError")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
            List<string> list = new List<string>();
            jsonObject.ListNames(list);
            if (assets != null)
            {
                foreach (string item in assets)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].ToString() == item)
                        {
                            string value = jsonObject[list[i]].ToString();
                            result.Add(item, value);
                        }
                    }
                }
                return;
            }
            for (int j = 0; j < list.Count; j++)
            {
                double num = double.Parse(jsonObject[list[j]].ToString(), CultureInfo.InvariantCulture);
                if (num > 0.0)
                {
                    result.Add(list[j], jsonObject[list[j]].ToString());
                }
            }
        }
    }

    /// <summary>
    /// Always reports false and leaves positions untouched.
    /// </summary>
    public bool GetPositions(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Returns the text of the reply field named key, or an empty string when that field is absent
    /// or the request fails; only a failed request is logged.
    /// </summary>
    public string GetServerTime(string key)
    {
        string url = BaseUrl;
        string text;
        HttpStatusCode statusCode;
        SendRequest(url, StringTable.ye(-473044825), null, "GET", out text, out statusCode);
        if (statusCode == HttpStatusCode.OK && text != "ConnectionRefusedError")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(text);
            if (jsonObject[key] != null)
            {
                return jsonObject[key].ToString();
            }
            return string.Empty;
        }
        Log(string.Concat(StringTable.ye(-473044840), key, StringTable.ye(-473044632), text));
        return string.Empty;
    }

    public string RequestTransfer(string asset, double amount, string target)
    {
        string response;
        string result;
        string url = BaseUrl;
        // The body joins asset, amount and target between fixed texts, and amount is formatted
        // with a format string passed to ToString.
        string body = string.Concat(StringTable.ye(-473044648), asset, StringTable.ye(-473044663), amount.ToString(StringTable.ye(-473044680)), StringTable.ye(-473044703), target);
        HttpStatusCode statusCode;
        SendRequest(url, StringTable.ye(-473044719), body, "POST", out response, out statusCode);
        // On success the text of one reply field is returned; on failure the reply is logged and
        // an empty string is returned.
        if (statusCode == HttpStatusCode.OK && response != "ConnectionRefusedError")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
            result = jsonObject[StringTable.ye(-473044736)].ToString();
        }
        else
        {
            Log(string.Concat(StringTable.ye(-473044493), asset, StringTable.ye(-473044632), response));
            result = string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Always reports available without making a request.
    /// </summary>
    public bool IsAvailable()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Each explicit GatewayBase member forwards to a public member of this class, and the pairing
    /// follows the code rather than the names: for example, WorkThreadsCount reads and writes
    /// AccountId, and AccountBalance is the Subscriptions log list.
    /// </summary>
    FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return Qualifier; } set { Qualifier = value; } }
    int GatewayBase.UpdateStatusInterval { get { return RequestInterval; } set { RequestInterval = value; } }
    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
    string GatewayBase.Passphrase { get { return ApiPassphrase; } set { ApiPassphrase = value; } }
    int GatewayBase.WorkThreadsCount { get { return AccountId; } set { AccountId = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return IsEnabled; } set { IsEnabled = value; } }
    FXCommonObjects.ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectionState; } set { ConnectionState = value; } }
    ItemList GatewayBase.Instruments { get { return LogItems; } set { LogItems = value; } }
    List<string> GatewayBase.AccountBalance { get { return Subscriptions; } set { Subscriptions = value; } }

    /// <summary>
    /// Adding a handler to an interface event adds it to the class event it forwards to, so
    /// UpdateTradesEventHandler receives QuoteUpdated and UpdateBookEventHandler receives
    /// OrderUpdated.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteUpdated += value; } remove { QuoteUpdated -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    /// <summary>
    /// CreateWorkObject runs Initialize, so the host has to call it before any polling or order
    /// call.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { RequestTicker(); }
    bool GatewayBase.StartTradeConnect() { return IsAvailable(); }
    void GatewayBase.UpdateOrderStatus() { RequestOrderStatus(); }
    /// <summary>
    /// Subscribe fills settings with balances from GetBalances, GetBalanceInformation returns a
    /// reply field through GetServerTime, and SimpleAPISendMarketOrder returns RequestTransfer's
    /// result text.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetServerTime(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return RequestTransfer(asset, amount, destination); }

    #endregion
}
