/*
 * Connects a trading host to an exchange over HTTP. It polls order books for the configured
 * instruments, sends and cancels orders, follows tracked orders until they fill or cancel, and
 * reads balances. Initialize has to run first, because it creates the rate gate and the order
 * list, and creates the instrument and log lists when they are missing. Quote polling goes out
 * unsigned through Hashing.SendHttpRequest. Every other request goes through PostRequest, which
 * signs a nonce-prefixed form payload with HMAC-SHA512 of ApiSecret. Results reach the host
 * through the QuoteUpdated and OrderUpdated events and through LogLines.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using FXCommonObjects;
using PennedObjects.RateLimiting;

/// <summary>
/// Tracks accepted orders in Orders and matches them to exchange replies by Account, which
/// SendOrder sets to the client_oid returned for each order.
/// </summary>
internal sealed class TradingClient3 : GatewayBase
{
    /// <summary>
    /// A reply equal to this exact text counts as a failure even when the HTTP status is OK. Each
    /// request method compares the raw response string against it.
    /// </summary>
    private const string InvalidCredentials = "{\"error\":\"Invalid authentication credentials\"}";

    /// <summary>
    /// Zero point for nonces. ElapsedMilliseconds subtracts it from DateTime.UtcNow.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);

    /// <summary>
    /// Holds the most recent nonce produced by ElapsedMilliseconds.
    /// </summary>
    private ulong lastNonce = 0ul;

    /// <summary>
    /// Read and written only through the Note getter and setter methods below, not through a
    /// property.
    /// </summary>
    private string note;

    public SessionQualifier Session { get; set; }

    public string BaseUrl
    {
        get
        {
            return "";
        }
        set
        {
        }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string AccountId { get; set; }

    /// <summary>
    /// UpdateQuotes formats this into the quote URL. The host sees it as
    /// GatewayBase.WorkThreadsCount.
    /// </summary>
    public int MarketDepth { get; set; }

    public bool Enabled { get; set; }

    /// <summary>
    /// Sets the period of the rate gate in milliseconds, so it has to be set before Initialize
    /// runs. The host sees it as UpdateStatusInterval.
    /// </summary>
    public int RequestInterval { get; set; }

    public ConnectionStatus Status { get; set; }

    public string Note()
    {
        return this.note;
    }

    public void Note(string value)
    {
        this.note = value;
    }

    public ItemList Instruments { get; set; }

    /// <summary>
    /// Log inserts at index 0, so the newest line comes first. The host sees this list as
    /// GatewayBase.AccountBalance.
    /// </summary>
    public List<string> LogLines { get; set; }

    /// <summary>
    /// Lets one pass through per RequestInterval. Initialize creates it, and Dispose12 disposes it
    /// and sets it to null.
    /// </summary>
    public RateGate rateLimiter;

    public List<Order> Orders { get; set; }

    /// <summary>
    /// RemoveOrderAt takes this lock around removals from Orders. The other reads and writes of
    /// Orders in this class do not take it.
    /// </summary>
    public object syncRoot = new object();

    public event QuoteHandler QuoteUpdated;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Stamps the line with local time to the millisecond and puts it at the top of LogLines. Any
    /// exception is swallowed, including the one thrown when LogLines is null before Initialize, so
    /// logging does not throw into callers.
    /// </summary>
    public void Log(string message)
    {
        try
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            this.LogLines.Insert(0, timestamp + " - " + message);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Releases the rate gate through Dispose12(true), then suppresses finalization, since the
    /// finalizer would only repeat the cleanup.
    /// </summary>
    public void Dispose11()
    {
        this.Dispose12(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing true the rate gate is disposed. When called from the finalizer with false,
    /// only the reference is dropped, because other managed objects may already have been finalized
    /// by then.
    /// </summary>
    protected void Dispose12(bool disposing)
    {
        if (disposing)
        {
            if (this.rateLimiter != null)
            {
                this.rateLimiter.Dispose();
            }
        }

        this.rateLimiter = null;
    }

    /// <summary>
    /// Runs only when Dispose11 was not called.
    /// </summary>
    ~TradingClient3()
    {
        this.Dispose12(false);
    }

    /// <summary>
    /// Supplies the nonce text for signed requests. The setter ignores its value.
    /// </summary>
    public string ElapsedMilliseconds
    {
        get
        {
            // Each read rewrites lastNonce with the whole milliseconds elapsed since 1970 in UTC, so
            // a daylight-saving change does not move it back. Two reads in the same millisecond
            // give the same value, so PostRequest reads it only once per request.
            this.lastNonce = (ulong)(DateTime.UtcNow - this.epoch).TotalMilliseconds;
            string nonce = this.lastNonce.ToString();
            return nonce;
        }
        set
        {
        }
    }

    /// <summary>
    /// Resets Status to DISCONNECTED and builds the rate gate from RequestInterval. Instruments and
    /// LogLines are created only when the host has not supplied them. Orders is always replaced
    /// with a new empty list, so calling this again forgets every tracked order.
    /// </summary>
    public void Initialize()
    {
        this.Status = ConnectionStatus.DISCONNECTED;
        // One permit per interval. With RequestInterval 500, that is one permit every half second.
        this.rateLimiter = new RateGate(1, TimeSpan.FromMilliseconds(this.RequestInterval));
        bool noInstruments = this.Instruments == null;
        if (noInstruments)
        {
            this.Instruments = new ItemList();
        }

        bool noLog = this.LogLines == null;
        if (noLog)
        {
            this.LogLines = new List<string>();
        }

        this.Orders = new List<Order>();
    }

    /// <summary>
    /// Removes under syncRoot. An out-of-range index is swallowed and nothing is removed, including
    /// the -1 that IndexOf returns for an order already gone.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (this.syncRoot)
        {
            try
            {
                this.Orders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Builds one GET URL that names every instrument, each followed by a separator, and then the
    /// depth. The reply is parsed as a JSON object keyed by instrument name. For each instrument
    /// found in it, both depth lists are rebuilt and the top-of-book fields are compared. When
    /// there are no instruments, no request is made.
    /// </summary>
    public void UpdateQuotes()
    {
        string url = string.Empty;
        string parameters = string.Empty;
        string body = null;
        string method = "GET";
        if (this.Instruments.Count != 0)
        {
            // These ServicePointManager settings apply to the whole process, so they also affect
            // every other HttpWebRequest-based call. The same two lines are repeated just before
            // sending.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            url = string.Concat(this.BaseUrl, StringTable.ye(-473057134));
            for (int i = 0; i < this.Instruments.Count; i++)
            {
                url = string.Concat(url, this.Instruments[i].Name, StringTable.ye(-473039643));
            }

            url += string.Format(StringTable.ye(-473047388), this.MarketDepth);
            parameters = string.Empty;
            method = "GET";
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;//sino lo reconoces no te deja acceder a la pagina
            string response;
            HttpStatusCode status;
            string error;
            // Sent without signing and without a body. The status, response and error outputs are
            // all used below.
            Hashing.SendHttpRequest(url, parameters, body, method, string.Empty, "", out response, out status, out error, string.Empty);
            // An OK status that carries the invalid-credentials text still goes to the error log,
            // together with the status, response and error.
            bool ok = status == HttpStatusCode.OK && response != InvalidCredentials;
            if (ok)
            {
                try
                {
                    JsonObject books = (JsonObject)JsonConvert.Import(response);
                    for (int j = 0; j < this.Instruments.Count; j++)
                    {
                        Instrument instrument = this.Instruments[j];
                        // An instrument missing from the reply keeps its previous book and prices.
                        if (books[instrument.Name] != null)
                        {
                            JsonObject book = (JsonObject)books[instrument.Name];
                            JsonArray asks = (JsonArray)book[StringTable.ye(-473057142)];
                            JsonArray bids = (JsonArray)book[StringTable.ye(-473056912)];
                            // Both depth lists live on bidBook. They are cleared before refilling
                            // so that levels from the previous poll do not remain.
                            instrument.bidBook.Bids.Clear();
                            instrument.bidBook.Asks.Clear();
                            for (int k = 0; k < bids.Length; k++)
                            {
                                JsonArray level = (JsonArray)bids[k];
                                // Each level is a two-element array, and its first and second
                                // elements become the point's two coordinates.
                                Point2D point = new Point2D(double.Parse(level[0].ToString()), double.Parse(level[1].ToString()), string.Empty);
                                instrument.bidBook.Bids.Add(point);
                            }

                            for (int k = 0; k < asks.Length; k++)
                            {
                                JsonArray level = (JsonArray)asks[k];
                                Point2D point = new Point2D(double.Parse(level[0].ToString()), double.Parse(level[1].ToString()), string.Empty);
                                instrument.bidBook.Asks.Add(point);
                            }

                            double bidPrice = double.Parse(book[StringTable.ye(-473056922)].ToString());
                            double askPrice = double.Parse(book[StringTable.ye(-473056920)].ToString());
                            double bidSize = double.Parse(book[StringTable.ye(-473056934)].ToString());
                            double askSize = double.Parse(book[StringTable.ye(-473056951)].ToString());
                            // A change of 1e-6 or less counts as no change. For example, a bid
                            // that moves from 100.0 to 100.0000005 differs by 5e-7, so nothing is
                            // stored and no event fires, although the depth lists above were still
                            // replaced.
                            bool changed = Math.Abs(instrument.bidPrice - bidPrice) > 0.000001 || Math.Abs(instrument.askPrice - askPrice) > 0.000001
                                  || Math.Abs(instrument.askSize - askSize) > 0.000001 || Math.Abs(instrument.bidSize - bidSize) > 0.000001;
                            if (changed)
                            {
                                instrument.bidPrice = bidPrice;
                                instrument.askPrice = askPrice;
                                instrument.askSize = askSize;
                                instrument.bidSize = bidSize;
                                // Both timestamps use local time and are set only when a value
                                // changed.
                                instrument.bidTime = DateTime.Now;
                                instrument.askTime = DateTime.Now;
                                this.QuoteUpdated?.Invoke(this, instrument);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A parse or cast failure stops the loop at that instrument. Instruments
                    // handled before it keep their new values.
                    this.Log(string.Format("KCex - Error getting quotes: {0}", ex.Message));
                }
            }
            else
            {
                this.Log(string.Format("KCex - Error getting quotes: {0}-{1}-{2}", status, response, error));
            }
        }
    }

    /// <summary>
    /// Computes HMAC-SHA512 keyed by the UTF-8 bytes of key over the UTF-8 bytes of message, and
    /// returns it as 128 lowercase hex characters. A null key or message makes Encoding.GetBytes
    /// throw.
    /// </summary>
    public static string ComputeSignature(string key, string message)
    {
        var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(key));
        try
        {
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
            return ToHexString(hash);
        }
        finally
        {
            // Disposed in finally so that the HMAC is released even when hashing throws.
            hmac.Dispose();
        }
    }

    /// <summary>
    /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff". An empty array gives
    /// an empty string.
    /// </summary>
    public static string ToHexString(byte[] bytes)
    {
        string hex = string.Empty;
        int index = 0;
        while (index < bytes.Length)
        {
            hex += bytes[index].ToString("x2");
            index++;
        }

        var result = hex.ToLowerInvariant();
        return result;
    }

    /// <summary>
    /// Sends a signed form request. The payload is nonce=N, followed by &amp; and the caller's
    /// parameters when they are present. The signature covers that exact text, and the same text is
    /// split back into form fields, so the signed values and the sent values match. Status becomes
    /// OK only when UploadValues returns. Any exception, including the one UploadValues throws for
    /// an HTTP error status, leaves ExpectationFailed and puts the exception message in response.
    /// </summary>
    public void PostRequest(string url, string query, string parameters, string method, out string response, out HttpStatusCode status)
    {
        status = HttpStatusCode.ExpectationFailed;
        try
        {
            using (var client = new WebClient())
            {
                // ElapsedMilliseconds is read exactly once here, so the nonce that is signed and
                // the nonce that is sent are the same value.
                string payload = string.Format("nonce={0}", this.ElapsedMilliseconds);
                if (parameters != null)
                {
                    payload = payload + "&" + parameters;
                }

                // A null ApiSecret throws inside ComputeSignature, and the outer catch reports it
                // as ExpectationFailed.
                var signature = ComputeSignature(this.ApiSecret, payload);
                client.Headers.Add("KEY", this.ApiKey);
                client.Headers.Add("SIGN", signature);
                // Parameters must be key=value pairs joined by '&'. A pair without '=' throws an
                // index error, which the outer catch reports as ExpectationFailed.
                string[] pairs = payload.Split('&');
                var values = new NameValueCollection();
                foreach (string pair in pairs)
                {
                    values.Add(pair.Split('=')[0], pair.Split('=')[1]);
                }

                try
                {
                    // UploadValues form-encodes the collection and sends it with the given method.
                    // The reply bytes are decoded as UTF-8.
                    byte[] data = client.UploadValues(url, method, values);
                    response = Encoding.UTF8.GetString(data);
                    status = HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    status = HttpStatusCode.ExpectationFailed;
                    response = ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures that happen before sending, such as signing or splitting the
            // payload.
            status = HttpStatusCode.ExpectationFailed;
            response = ex.Message;
        }
    }

    /// <summary>
    /// Reconciles Orders with the exchange in two passes. First, every tracked order whose Account
    /// matches a client_oid in the first listing is reported CANCELED and removed. Next, every
    /// tracked order that is missing from the second listing is looked up in history. A false flag
    /// there cancels it, a partial total reports the fill and then the cancel, and a full total
    /// reports FILLED. Any exception ends the whole check and logs only the stack trace.
    /// </summary>
    public void CheckOrderStatus()
    {
        try
        {
            // No request is made while no orders are tracked.
            if (this.Orders.Count < 1)
            {
                return;
            }

            string parameters = null;
            string response = string.Empty;
            HttpStatusCode status = HttpStatusCode.NotFound;
            string url = string.Concat(this.BaseUrl, "/user/orders/open");
            parameters = StringTable.ye(-473056795);
            this.PostRequest(url, string.Empty, parameters, "POST", out response, out status);
            // This pass also requires a non-empty reply. The second pass does not.
            if (status == HttpStatusCode.OK && response != InvalidCredentials && response != "")
            {
                var openOrders = (JsonArray)JsonConvert.Import(response);
                for (int i = 0; i < openOrders.Length; i++)
                {
                    var entry = (JsonObject)openOrders[i];
                    for (int k = 0; k < this.Orders.Count; k++)
                    {
                        Order order = this.Orders[k];
                        bool matches = entry["client_oid"].ToString() == order.Account;
                        if (matches)
                        {
                            this.Log(string.Format("KCex - {0} pending order canceled in KCex:{1}", order.Account, response));
                            order.Status = ordStatus.CANCELED;
                            this.OrderUpdated?.Invoke(this, order);
                            // Removing at k and then breaking keeps the loop from indexing the
                            // shortened list. The next open entry searches Orders again from the
                            // start.
                            this.RemoveOrderAt(k);
                            break;
                        }
                    }
                }
            }

            response = string.Empty;
            status = HttpStatusCode.NotFound;
            url = string.Concat(this.BaseUrl, "/user/orders/mine");
            parameters = StringTable.ye(-473056795);
            this.PostRequest(url, string.Empty, parameters, "POST", out response, out status);
            if (status == HttpStatusCode.OK && response != InvalidCredentials)
            {
                // Orders found in the second listing are left alone. Only orders absent from it
                // are looked up in the trade history, whose reply goes to response, so the listing
                // is kept apart.
                string listing = response;
                for (int index = 0; index < this.Orders.Count; index++)
                {
                    Order order = this.Orders[index];
                    bool found = false;
                    // With an empty listing no order is found, so every tracked order goes to the
                    // history lookup.
                    if (listing != "")
                    {
                        // The listing is parsed again for each tracked order. It is a JSON object
                        // whose members are arrays of entries. The break leaves only the inner
                        // loop, so the remaining members are still scanned.
                        var mine = (JsonObject)JsonConvert.Import(listing);
                        var names = new List<string>();
                        mine.ListNames(names);
                        for (int n = 0; n < names.Count; n++)
                        {
                            var entries = (JsonArray)mine[names[n].ToString()];
                            for (int e = 0; e < entries.Length; e++)
                            {
                                var entry = (JsonObject)entries[e];
                                bool matches = entry["client_oid"].ToString() == order.Account;
                                if (matches)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!found)
                    {
                        response = string.Empty;
                        status = HttpStatusCode.NotFound;
                        url = string.Concat(this.BaseUrl, "/user/orders/history");
                        parameters = string.Concat(StringTable.ye(-473055816), order.Account);
                        // Sends the order's Account as the lookup key, so that only this order's
                        // history comes back.
                        this.PostRequest(url, string.Empty, parameters, "POST", out response, out status);
                        double filled = 0.0;
                        double amount = 0.0;
                        if (status == HttpStatusCode.OK && response != InvalidCredentials)
                        {
                            var history = (JsonObject)JsonConvert.Import(response);
                            // When the flag is absent the reply counts as success. When the flag
                            // is present it must parse as a boolean, or the whole check aborts.
                            bool success = history[""] != null ? bool.Parse(history[""].ToString()) : true;
                            if (!success)
                            {
                                this.Log(string.Format("KCex - {0} pending order canceled in KCex:{1}", order.Account, response));
                                order.Status = ordStatus.CANCELED;
                                this.OrderUpdated?.Invoke(this, order);
                                this.RemoveOrderAt(this.Orders.IndexOf(order));
                                index = 0;
                            }
                            else
                            {
                                var trades = (JsonArray)history[""];
                                // Each trade adds one field to filled and the product of two
                                // fields to amount, and amount divided by filled becomes
                                // FillPrice. For example, if the summed fields are 2 and 3 and the
                                // products are 20 and 60, then filled is 5, amount is 80 and
                                // FillPrice is 16. With no trades, filled stays 0, neither branch
                                // below runs, and the order stays tracked for the next check.
                                for (int t = 0; t < trades.Length; t++)
                                {
                                    filled += double.Parse(((JsonObject)trades[t])[""].ToString());
                                    amount += double.Parse(((JsonObject)trades[t])[""].ToString()) *
                                            double.Parse(((JsonObject)trades[t])[""].ToString());
                                }

                                // Swap holds the quantity already reported. With Quantity 10, Swap
                                // 4 and filled 7, the partial fill is 3 and Swap becomes 7. The
                                // rest of the order is then reported as CANCELED and removed. A
                                // total within 1e-6 of Quantity counts as complete, not partial.
                                bool partial = filled < order.Quantity - 1e-6 && filled > order.Swap;
                                if (partial)
                                {
                                    // The fill report built with new Order(order) carries only the
                                    // newly filled quantity. The tracked order keeps its full
                                    // Quantity.
                                    var fill = new Order(order);
                                    fill.Status = ordStatus.PARTIALY_FILLED;
                                    fill.Quantity = filled - order.Swap;
                                    fill.FillPrice = amount / filled;
                                    order.Swap = filled;
                                    order.FillPrice = amount / filled;
                                    // The "##" format writes a quantity of 0 as empty text and
                                    // rounds fractions, so 2.5 prints as 3.
                                    this.Log(string.Format(StringTable.ye(-473043570), new object[]
                                    {
                                        fill.Quantity.ToString("##"),
                                        order.Quantity.ToString("##"),
                                        order.Account,
                                        fill.FillPrice.ToString(StringTable.ye(-473044433)),
                                        (order.Quantity - filled).ToString("##"),
                                        response
                                    }));
                                    this.OrderUpdated?.Invoke(this, fill);
                                    this.Log(
                                        string.Format("KCex - {0} complete partialy filled now is canceled", order.Account));
                                    order.Status = ordStatus.CANCELED;
                                    this.OrderUpdated?.Invoke(this, order);
                                    this.RemoveOrderAt(this.Orders.IndexOf(order));
                                    // Leaving the loop after a removal avoids working with indexes
                                    // that the removal shifted. The remaining orders are checked
                                    // on the next call.
                                    break;
                                }

                                // A fill total that differs from Quantity only by rounding, within
                                // 1e-6, counts as complete.
                                bool complete = Math.Abs(filled - order.Quantity) <= 1e-6;
                                if (complete)
                                {
                                    order.FillPrice = amount / filled;
                                    order.Status = ordStatus.FILLED;
                                    this.Log(string.Format("KCex - {0} filled in {1:###,###,###,##0} :{2}",
                                        order.Account, order.FillPrice.ToString(StringTable.ye(-473044433)), response));
                                    this.OrderUpdated?.Invoke(this, order);
                                    this.RemoveOrderAt(this.Orders.IndexOf(order));
                                    // Same as the partial branch: stop after the removal and leave
                                    // the remaining orders for the next call.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.Log("KCex - Error checking orders status: " + ex.StackTrace);
        }
    }

    /// <summary>
    /// Modification is never offered, so a change has to be made as a cancel followed by a new
    /// order.
    /// </summary>
    public bool CanModify(Order order)
    {
        return false;
    }

    /// <summary>
    /// Cancellation is always offered. CancelOrder reports failure only when the request itself
    /// fails.
    /// </summary>
    public bool CanCancel(Order order)
    {
        return true;
    }

    /// <summary>
    /// Builds a text body from Venue, quantity, price and side, and posts it signed to /orders.
    /// When the reply flag parses true, the returned client_oid goes into Account, the order is
    /// tracked and reported OPENED. A false flag reports REJECTED with the error text as Note. A
    /// failed request puts the response in Note. A parse failure rejects without setting Note.
    /// Returns true only in the accepted case.
    /// </summary>
    public bool SendOrder(Order order)
    {
        string response;
        bool sent;
        string body = null;
        this.Log("KCex - Send order:" + order.ToString());
        string price;
        string side = order.Side == ordSide.SELL ? "sell" : "buy";
        double value;
        string url = this.BaseUrl + "/orders";
        string quantity;
        // An empty Symbol is replaced with the current tick count as text before sending.
        if (order.Symbol == string.Empty)
        {
            order.Symbol = Environment.TickCount.ToString();
        }

        value = order.RequestedPrice;
        // The price keeps up to eight decimals, and 0 is written as "0".
        price = value.ToString("0.########");
        value = order.Quantity;
        // Keeps up to three decimals, so 1.23456 becomes "1.235" and 0 becomes "0".
        quantity = value.ToString("0.###");
        if (order.OrderType == ordType.MARKET)
        {
            side = order.Side == ordSide.SELL ? "sell" : "buy";
            // For market orders the price text is replaced with a fixed fragment instead of a
            // number.
            price = "\"funds\":";
        }

        // Limit orders use LimitPrice in place of RequestedPrice. Every other type keeps the
        // RequestedPrice text, except MARKET, which was replaced above.
        if (order.OrderType == ordType.LIMIT)
        {
            value = order.LimitPrice;
            price = value.ToString("0.########");
        }

        body = StringTable.ye(-473057724) + order.Venue + StringTable.ye(-473045882) + quantity + StringTable.ye(-473045661) + price + StringTable.ye(-473045867) + side;
        this.Log("KCex - Send order params:" + body);
        HttpStatusCode status;
        this.PostRequest(url, string.Empty, body, "POST", out response, out status);
        bool ok = status == HttpStatusCode.OK && response != InvalidCredentials;
        if (ok)
        {
            this.Log("KCex - Return sending order:" + response);
            try
            {
                var result = (JsonObject)JsonConvert.Import(response);
                bool success = bool.Parse(result[""].ToString());
                if (success)
                {
                    order.Account = result["client_oid"].ToString();
                    // The tracked entry is built after Account is set, so CheckOrderStatus can
                    // match it by that id.
                    this.Orders.Add(new Order(order));
                    this.Log(string.Format("KCex - {0} order sent to KCex:{1}", order.Account, response));
                    order.Status = ordStatus.OPENED;
                    this.OrderUpdated?.Invoke(this, order);
                    sent = true;
                }
                else
                {
                    order.Note = result[".error(s)"].ToString();
                    order.Status = ordStatus.REJECTED;
                    this.OrderUpdated?.Invoke(this, order);
                    this.Log(string.Format("KCex - Order rejected {0}", order.Note));

                    sent = false;
                }
            }
            catch (Exception ex)
            {
                this.Log("KCex - Error processing server response : " + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                sent = false;
            }
        }
        else
        {
            order.Note = response;
            order.Status = ordStatus.REJECTED;
            this.OrderUpdated?.Invoke(this, order);
            this.Log(string.Format("KCex - Exception error on sending order, code:{0} {1}", status.ToString(), response));

            sent = false;
        }

        return sent;
    }

    /// <summary>
    /// Marks every tracked order with the same Account as IsHedged, then posts the cancel. The
    /// tracked order is not removed here. Returns false only when the request fails, after
    /// reporting CANCEL_REJECTED. An accepted reply, a rejection that is only logged, and an
    /// unparsable reply all return true.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        string response;
        this.Log("KCex - Cancel order request:" + order.Account);
        for (int i = 0; i < this.Orders.Count; i++)
        {
            bool matches = this.Orders[i].Account == order.Account;
            if (matches)
            {
                this.Orders[i].IsHedged = true;
            }
        }

        string url = string.Concat(this.BaseUrl, "/v1/order/cancel");
        string body = string.Concat(StringTable.ye(-473055816), order.Account);
        HttpStatusCode status;
        this.PostRequest(url, string.Empty, body, "POST", out response, out status);
        bool ok = status == HttpStatusCode.OK && response != InvalidCredentials;
        if (ok)
        {
            try
            {
                var result = (JsonObject)JsonConvert.Import(response);
                object flag = result[""];
                bool rejected = flag != null && flag.ToString() == "";
                if (rejected)
                {
                    this.Log(string.Format("KCex - {0} cancel order request rejected:{1}",
                        order.Account, response));
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            this.OrderUpdated?.Invoke(this, order);
            this.Log(string.Format("KCex - Frame error canceling {0} order:{2}", order.Account,
                status.ToString(), response));

            return false;
        }

        return true;
    }

    /// <summary>
    /// With a currency list, adds each code that appears upper-cased in the data object, keyed by
    /// the caller's spelling and holding the raw text. With null, adds every member whose value
    /// parses above zero. Entries go in through Dictionary.Add, so a key already in balances
    /// throws. In the list branch that exception reaches the caller, and in the null branch it ends
    /// the loop silently. A failed request adds nothing and logs nothing.
    /// </summary>
    public void GetBalances(List<string> currencies, Dictionary<string, string> balances)
    {
        string response;
        string url = string.Concat(this.BaseUrl, "/asset/balances?type=trading");
        HttpStatusCode status;
        // With null parameters, only the nonce is signed and sent.
        this.PostRequest(url, string.Empty, (string)null, "POST", out response, out status);
        bool ok = status == HttpStatusCode.OK && response != InvalidCredentials;
        if (ok)
        {
            var result = (JsonObject)JsonConvert.Import(response);
            JsonObject data = (JsonObject)result[""];
            if (data != null)
            {
                if (currencies != null)
                {
                    foreach (string currency in currencies)
                    {
                        bool exists = data[currency.ToUpper()] != null;
                        if (exists)
                        {
                            balances.Add(currency, data[currency.ToUpper()].ToString());
                        }
                    }
                }
                else
                {
                    try
                    {
                        var names = new List<string>();
                        data.ListNames(names);
                        for (int i = 0; i < names.Count; i++)
                        {
                            string text = data[names[i]].ToString();
                            double amount = double.Parse(text);
                            // Zero and negative amounts are left out. "0.5" is stored as 0.5
                            // formatted back to text, and "0" is skipped.
                            if (amount > 0.0)
                            {
                                balances.Add(names[i], amount.ToString());
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reports no position support. The list passed in is left untouched.
    /// </summary>
    public bool GetPositions(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Returns the raw text of the top-level member whose name equals currency exactly, with case
    /// counted. A currency that matches nothing and a parse failure both give an empty string
    /// without logging. Only a failed request is logged.
    /// </summary>
    public string GetWalletBalance(string currency)
    {
        List<string> names;
        string response;
        string url = string.Concat(this.BaseUrl, "/v1/customer/balance");
        HttpStatusCode status;
        this.PostRequest(url, string.Empty, (string)null, "POST", out response, out status);
        bool ok = status == HttpStatusCode.OK && response != InvalidCredentials;
        if (ok)
        {
            try
            {
                var result = (JsonObject)JsonConvert.Import(response);
                names = new List<string>();
                result.ListNames(names);
                for (int i = 0; i < names.Count; i++)
                {
                    if (names[i].ToString() == currency)
                    {
                        string balance = result[names[i].ToString()].ToString();
                        return balance;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            this.Log(string.Concat(new string[]
            {
                "KCex - Wallet estimation error on currenc: ", currency, ": ", response
            }));
        }

        return string.Empty;
    }

    /// <summary>
    /// Posts a text body with the symbol, the amount to three decimals and the side. Returns
    /// client_oid when the reply flag parses true, and an empty string otherwise. Unlike SendOrder,
    /// it does not add to Orders or raise OrderUpdated, and parse errors propagate to the caller.
    /// </summary>
    public string SendQuickOrder(string symbol, double amount, string side)
    {
        JsonObject result;
        string body = string.Concat(new string[]
        {
            StringTable.ye(-473052600), symbol, "\",\"amount\":", amount.ToString("0.###"), ",\"side\":\"", side
        });
        string url = this.BaseUrl + "/orders";
        string response;
        HttpStatusCode status;
        this.PostRequest(url, string.Empty, body, "POST", out response, out status);
        bool ok = status == HttpStatusCode.OK && response != InvalidCredentials;
        if (ok)
        {
            result = (JsonObject)JsonConvert.Import(response);
            bool success = bool.Parse(result[""].ToString());
            if (success)
            {
                string orderId = result["client_oid"].ToString();
                this.Log(string.Concat("KCex - Order Id: ", orderId));
                return orderId;
            }

            this.Log(string.Concat(new string[]
            {
                "KCex - Send order error ", symbol, ": ", result[".error(s)"].ToString()
            }));
        }
        else
        {
            this.Log(string.Concat(new string[]
            {
                "KCex - Send order error ", symbol, ": ", response
            }));
        }

        return string.Empty;
    }

    /// <summary>
    /// Always true. The host reaches this through StartTradeConnect.
    /// </summary>
    public bool IsReady()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Forwards each GatewayBase member to a member of this class. The pairs follow the code rather
    /// than the names: WorkThreadsCount is MarketDepth, Passphrase is AccountId,
    /// OpenAccessKeysForChannel is Enabled and AccountBalance is LogLines.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return this.Session; } set { this.Session = value; } }
    int GatewayBase.UpdateStatusInterval { get { return this.RequestInterval; } set { this.RequestInterval = value; } }
    string GatewayBase.PublicKey { get { return this.ApiKey; } set { this.ApiKey = value; } }
    string GatewayBase.Passphrase { get { return this.AccountId; } set { this.AccountId = value; } }
    int GatewayBase.WorkThreadsCount { get { return this.MarketDepth; } set { this.MarketDepth = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return this.Enabled; } set { this.Enabled = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return this.Status; } set { this.Status = value; } }
    List<string> GatewayBase.AccountBalance { get { return this.LogLines; } set { this.LogLines = value; } }

    /// <summary>
    /// A handler added through the interface is attached to the class's own event, so both routes
    /// reach the same subscribers. UpdateTradesEventHandler receives quotes, and
    /// UpdateBookEventHandler receives order updates.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { this.StatusChanged += value; } remove { this.StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { this.QuoteUpdated += value; } remove { this.QuoteUpdated -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { this.OrderUpdated += value; } remove { this.OrderUpdated -= value; } }

    /// <summary>
    /// The host has to call this first, because every other forwarded method needs the lists and
    /// the rate gate that Initialize creates.
    /// </summary>
    void GatewayBase.CreateWorkObject() { this.Initialize(); }
    void GatewayBase.RefreshQuotes() { this.UpdateQuotes(); }
    bool GatewayBase.StartTradeConnect() { return this.IsReady(); }
    void GatewayBase.UpdateOrderStatus() { this.CheckOrderStatus(); }
    /// <summary>
    /// The symbols act as the currency list, and settings is the dictionary that GetBalances fills.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { this.GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return this.GetWalletBalance(key); }
    /// <summary>
    /// The destination argument is sent as the order side.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return this.SendQuickOrder(asset, amount, destination); }

    #endregion
}
