/*
 * Connects a trading application to one exchange's HTTP API through the GatewayBase interface: it
 * polls each instrument's order book, places, tracks and cancels orders, and reads one balance
 * figure. Reset must run first, because it creates the Orders list and the rate gate and fills in
 * Instruments and LogEntries when they are null. Private calls go through SendRequest, which signs
 * each one with CreateSignature and uses the millisecond count from ElapsedMs as nonce, while the
 * book poll in Update goes through Hashing.SendHttpRequest. PlaceOrder adds accepted orders to
 * Orders, and CheckOrders polls each one until it is filled or canceled and then removes it. Order
 * outcomes reach the caller through OrderUpdated and book changes through QuoteUpdated, while most
 * errors are written to LogEntries, newest first, rather than thrown.
 */
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

internal sealed class ExchangeGateway : GatewayBase
{
    /// <summary>
    /// Lock object for removals from Orders; only RemoveOrderAt takes it, so other reads and writes
    /// of Orders here run without it.
    /// </summary>
    public object SyncRoot;

    /// <summary>
    /// One-request-per-interval gate built by Reset from TransmissionSpeed; it is disposed by
    /// Dispose18 and is null after any Dispose19 call.
    /// </summary>
    public RateGate Limiter;

    private string lastResponse;

    /// <summary>
    /// Fixed instant from which ElapsedMs counts milliseconds; that count becomes the nonce in each
    /// request signature.
    /// </summary>
    private DateTime epoch;

    private ulong elapsedMs;

    public ExchangeGateway()
    {
        this.SyncRoot = new object();
        this.Enabled = false;
        // The constructor leaves Instruments, LogEntries and Orders null, so Reset or the
        // interface setters must supply them before polling or trading.
        this.epoch = new DateTime((long) 621355968000000000);
        this.elapsedMs = 0UL;
    }

    public SessionQualifier Qualifier { get; set; }

    public string BaseUrl
    {
        get {
            return StringTable.Get(-473056557);
        }

        set {
        }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string Passphrase { get; set; }

    public int TransmissionSpeed { get; set; }

    public bool Enabled { get; set; }

    public int GatewayId { get; set; }

    public ConnectionStatus Status { get; set; }

    public string LastResponse()
    {
        return this.lastResponse;
    }

    public void LastResponse(string value)
    {
        this.lastResponse = value;
    }

    public ItemList Instruments { get; set; }

    public List<string> LogEntries { get; set; }

    public List<Order> Orders { get; set; }

    public event QuoteHandler QuoteUpdated;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Prepends a timestamped line, so LogEntries[0] is always the newest entry; any exception,
    /// such as LogEntries still being null before Reset, is swallowed, so logging can never break
    /// the calling operation.
    /// </summary>
    public void Log(string message) {
        try {
            string time = DateTime.Now.ToString(StringTable.Get(-473043968));
            this.LogEntries.Insert(0, $"{time}{StringTable.Get(-473043713)}{message}");
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Public disposal entry: releases the rate gate, then suppresses the finalizer because nothing
    /// is left for it to do.
    /// </summary>
    public void Dispose18() {
        this.Dispose19(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only an explicit dispose (disposing true) calls Limiter.Dispose; the finalizer path just
    /// drops the reference without touching the other managed object.
    /// </summary>
    protected void Dispose19(bool disposing) {
        if (disposing) {
            if (this.Limiter != null) {
                this.Limiter.Dispose();
            }
        }
        this.Limiter = null;
    }

    ~ExchangeGateway() {
        this.Dispose19(false);
    }

    /// <summary>
    /// Milliseconds elapsed since the epoch field, as a decimal string, recomputed on every read;
    /// two reads within the same millisecond return the same text.
    /// </summary>
    public string ElapsedMs
    {
        get {
            TimeSpan elapsed = DateTime.UtcNow - this.epoch;
            this.elapsedMs = (ulong) elapsed.TotalMilliseconds;
            return this.elapsedMs.ToString();
        }

        set {
        }
    }

    /// <summary>
    /// Prepares the gateway for use: status goes to DISCONNECTED, a new rate gate admits one call
    /// per TransmissionSpeed milliseconds, and Instruments and LogEntries are created only when
    /// missing, so existing instruments and log lines survive.
    /// </summary>
    public void Reset() {
        this.Status = ConnectionStatus.DISCONNECTED;
        this.Limiter = new RateGate(1, TimeSpan.FromMilliseconds(this.TransmissionSpeed));
        if (this.Instruments == null) {
            this.Instruments = new ItemList();
        }
        if (this.LogEntries == null) {
            this.LogEntries = new List<string>();
        }
        // Orders is always replaced, so any orders tracked before a Reset are no longer polled by
        // CheckOrders.
        this.Orders = new List<Order>();
    }

    /// <summary>
    /// Removes under SyncRoot and ignores failures; an index of -1 from IndexOf on an order already
    /// gone throws inside and is silently ignored.
    /// </summary>
    public void RemoveOrderAt(int index) {
        lock (this.SyncRoot) {
            try {
                this.Orders.RemoveAt(index);
            } catch (Exception) {
            }
        }
    }

    /// <summary>
    /// Builds the value sent in the signature header: a format string combines nonce, ApiKey,
    /// ApiSecret and path, the query is appended after a separator when present, the result is
    /// hashed with SHA-256 over its UTF-8 bytes and Base64-encoded, and the header value is ApiKey,
    /// nonce and that hash joined by one separator.
    /// </summary>
    private string CreateSignature(string nonce, string path, string query)
    {
        string signature = string.Empty;
        string payload = string.Format(StringTable.Get(-473056587), nonce, this.ApiKey, this.ApiSecret, path);
        // An empty query adds nothing, so the signed text for a GET with no parameters is just the
        // formatted key, secret, nonce and path.
        if (query != string.Empty) {
            payload = $"{payload}{StringTable.Get(-473054974)}{query}";
        }
        using (SHA256 hash = SHA256.Create()) {
            Encoding utf8 = Encoding.UTF8;
            byte[] hashBytes = hash.ComputeHash(utf8.GetBytes(payload));
            payload = Convert.ToBase64String(hashBytes);
        }
        // The secret itself never appears in the header; only its hash together with the other
        // fields does.
        signature = this.ApiKey + StringTable.Get(-473056633) + nonce + StringTable.Get(-473056633) + payload;
        return signature;
    }

    /// <summary>
    /// Polls every instrument's book in turn; for each, a non-OK or sentinel reply is logged, a
    /// reply whose success flag is false or that lacks a data object is skipped, and any parse
    /// error is logged without stopping the loop.
    /// </summary>
    public void Update()
    {
        Instrument instrument;
        JsonObject data;
        Point2D level;
        string response;
        string url = string.Empty;
        JsonObject json;
        JsonArray bids;
        JsonArray asks;
        HttpStatusCode statusCode;
        for (int i = 0; i < this.Instruments.Count; i++) {
            instrument = this.Instruments[i];
            url = this.BaseUrl + StringTable.Get(-473056625) + instrument.Name;
            Hashing.SendHttpRequest(url, string.Empty, null, StringTable.Get(-473043740), string.Empty, StringTable.Get(-473042057),
             out response, out statusCode, out string error, string.Empty);
            // Only a 200 status whose body differs from a fixed sentinel text is parsed;
            // everything else falls through to the log line at the end of the loop.
            if (statusCode == HttpStatusCode.OK && response != StringTable.Get(-473043796)) {
                try {
                    json = (JsonObject) JsonConvert.Import(response);
                    if (!bool.Parse(json[StringTable.Get(-473045577)].ToString())) {
                        continue;
                    }
                    data = json[StringTable.Get(-473049105)] as JsonObject;
                    if (data == null) {
                        continue;
                    }
                    // Top-of-book values from the previous poll, kept to decide afterwards whether
                    // listeners must be told.
                    double oldBid = instrument.bidPrice;
                    double oldAsk = instrument.askPrice;
                    double oldAskSize = instrument.askSize;
                    double oldBidSize = instrument.bidSize;
                    bids = data[StringTable.Get(-473046536)] as JsonArray;
                    asks = data[StringTable.Get(-473046539)] as JsonArray;
                    // Both sides of the stored book are cleared before refilling, so the
                    // instrument holds exactly the levels of this reply; a missing bids or asks
                    // array throws here and is logged by the catch below.
                    instrument.bidBook.Bids.Clear();
                    instrument.bidBook.Asks.Clear();
                    for (int j = 0; j < bids.Length; j++) {
                        JsonObject entry = (JsonObject) bids[j];
                        double price = ((JsonNumber) entry[StringTable.Get(-473043827)]).ToDouble();
                        level = new Point2D(price, ((JsonNumber) entry[StringTable.Get(-473051992)]).ToDouble(), j.ToString());
                        instrument.bidBook.Bids.Add(level);
                        // The first entry of each array sets the instrument's best price and size;
                        // an empty array leaves the old best values in place while its book side
                        // stays empty.
                        if (j == 0) {
                            instrument.bidPrice = level.X;
                            instrument.bidSize = level.Y;
                        }
                    }
                    for (int j = 0; j < asks.Length; j++) {
                        JsonObject entry = (JsonObject) asks[j];
                        double price = ((JsonNumber) entry[StringTable.Get(-473043827)]).ToDouble();
                        level = new Point2D(price, ((JsonNumber) entry[StringTable.Get(-473051992)]).ToDouble(), j.ToString());
                        instrument.bidBook.Asks.Add(level);
                        if (j == 0) {
                            instrument.askPrice = level.X;
                            instrument.askSize = level.Y;
                        }
                    }
                    // Any change larger than 1e-06 in best bid, best ask or either size stamps
                    // both times and raises QuoteUpdated; for example a bid moving from 1.2345 to
                    // 1.23450005 differs by 5e-08 and raises nothing.
                    if (Math.Abs(instrument.bidPrice - oldBid) > 1e-06 || Math.Abs(instrument.askPrice - oldAsk) > 1e-06 ||
                        Math.Abs(instrument.askSize - oldAskSize) > 1e-06 || Math.Abs(instrument.bidSize - oldBidSize) > 1e-06) {
                        instrument.bidTime = DateTime.Now;
                        instrument.askTime = DateTime.Now;
                        this.QuoteUpdated?.Invoke(this, instrument);
                    }
                } catch (Exception e) {
                    this.Log(string.Format(StringTable.Get(-473043614), e.Message));
                }
                continue;
            }
            this.Log(string.Format(StringTable.Get(-473043644), statusCode, response, error));
        }
    }

    /// <summary>
    /// Sends one signed private request and always returns through the out values: a body and 200
    /// on success, the server's error body and status on an HTTP error, or the message with
    /// ExpectationFailed when setup or the connection fails.
    /// </summary>
    public void SendRequest(string url, string path, string query, string body, string method, out string response, out HttpStatusCode statusCode)
    {
        HttpWebRequest request = null;
        Stream responseStream;
        HttpWebResponse webResponse;
        StreamWriter writer;
        string signature;
        try {
            // These are process-wide settings on ServicePointManager, so they also affect every
            // other HttpWebRequest in the application.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
             SecurityProtocolType.Tls12;
            // ElapsedMs is read once here, and that value becomes the nonce inside the signature.
            signature = this.CreateSignature(this.ElapsedMs, path, query);
            // A non-empty query replaces the body, so the parameters signed in the header are also
            // the text written to the request stream.
            if (query != string.Empty) {
                body = query;
            }
            request = (HttpWebRequest) WebRequest.Create(url);
            request.UserAgent = StringTable.Get(-473042057);
            request.ContentType = StringTable.Get(-473042113);
            request.Method = method;
            // A reply that does not come within 100 s fails the request instead of blocking.
            request.Timeout = 100000;
            request.Proxy = null;
            request.Headers.Add(StringTable.Get(-473056431), signature);
        } catch (Exception e) {
            response = StringTable.Get(-473047192) + e.Message;
            statusCode = HttpStatusCode.ExpectationFailed;
            return;
        }
        try {
            // The body is written only when it is non-null and the method matches one fixed method
            // name; for other methods the query travels only in the URL.
            if (body != null && method == StringTable.Get(-473042169)) {
                writer = new StreamWriter(request.GetRequestStream());
                try {
                    writer.Write(body);
                } finally {
                    writer.Dispose();
                }
            }
            // GetResponse throws WebException for error statuses, so reaching the next lines means
            // a successful reply, which is reported as 200 whatever the exact success code was.
            webResponse = (HttpWebResponse) request.GetResponse();
            responseStream = webResponse.GetResponseStream();
            StreamReader reader = new StreamReader(responseStream);
            response = reader.ReadToEnd();
            responseStream.Close();
            webResponse.Close();
            statusCode = HttpStatusCode.OK;
        } catch (WebException ex) {
            // A WebException with a response carries the server's own status and body, which are
            // passed back so callers can log them; without a response, such as on timeout or DNS
            // failure, only the message is returned.
            if (ex.Response != null) {
                StreamReader errorReader = new StreamReader(ex.Response.GetResponseStream());
                string errorText = errorReader.ReadToEnd();
                statusCode = ((HttpWebResponse) ex.Response).StatusCode;
                errorReader.Close();
                ex.Response.Close();
                response = errorText;
            } else {
                statusCode = HttpStatusCode.ExpectationFailed;
                response = ex.Message;
            }
        } catch (Exception ex2) {
            statusCode = HttpStatusCode.ExpectationFailed;
            response = ex2.Message;
        }
    }

    /// <summary>
    /// Polls the exchange for each tracked order, keyed by the exchange id stored in order.Account,
    /// and turns the reply into fill, partial-fill or cancel events; any exception ends the whole
    /// pass and logs the stack trace.
    /// </summary>
    public void CheckOrders()
    {
        Order order;
        string response;
        int i;
        JsonObject json;
        JsonObject data;
        double filled;
        double avgPrice;
        double size;
        Order partial;
        string path;
        string query;
        string status;
        HttpStatusCode statusCode;
        try {
            if (this.Orders.Count < 1) {
                return;
            }
            for (i = 0; i < this.Orders.Count; i++) {
                order = this.Orders[i];
                path = StringTable.Get(-473056435);
                query = StringTable.Get(-473046291) + order.Account;
                string url = this.BaseUrl + path + StringTable.Get(-473045294) + query;
                response = string.Empty;
                statusCode = HttpStatusCode.NotFound;
                // A non-OK status or the sentinel body skips just this order; it is polled again
                // on the next pass.
                this.SendRequest(url, path, query, null, StringTable.Get(-473043740), out response, out statusCode);
                if (statusCode != HttpStatusCode.OK || response == StringTable.Get(-473043796)) {
                    continue;
                }
                // If another caller removed this order while the request was in flight, the rest
                // of the pass is abandoned.
                if (this.Orders.IndexOf(order) < 0) {
                    return;
                }
                json = (JsonObject) JsonConvert.Import(response);
                if (!bool.Parse(json[StringTable.Get(-473045577)].ToString())) {
                    continue;
                }
                data = (JsonObject) json[StringTable.Get(-473049105)];
                status = data[StringTable.Get(-473056470)].ToString();
                avgPrice = double.Parse(data[StringTable.Get(-473046617)].ToString());
                size = double.Parse(data[StringTable.Get(-473051992)].ToString());
                filled = double.Parse(data[StringTable.Get(-473056482)].ToString());
                // Order.Swap holds the quantity already reported as filled, so each event reports
                // only the new part; remaining is what the exchange still shows open, for example
                // size 10 and filled 4 give 6.
                double remaining = size - filled;
                // A status other than the open one with nothing remaining counts as a full fill at
                // the average price: the order is reported FILLED and removed from tracking.
                if (status != StringTable.Get(-473056501) && remaining == 0.0) {
                    order.FillPrice = avgPrice;
                    order.Status = ordStatus.FILLED;
                    this.Log(string.Format(StringTable.Get(-473048258), order.Account,
                     order.FillPrice.ToString(StringTable.Get(-473044433)), response));
                    this.OrderUpdated?.Invoke(this, order);
                    this.RemoveOrderAt(this.Orders.IndexOf(order));
                    // Removal shifts later entries down; the counter is reset, so after the loop's
                    // increment the scan continues at index 1 of the shortened list.
                    i = 0;
                } else if (status == StringTable.Get(-473056258)) {
                    // Example: Swap 2 and filled 5 report a partial of 3 before the cancel; Swap 5
                    // and filled 5 report only the cancel.
                    if (filled > order.Swap) {
                        partial = new Order(order);
                        partial.Status = ordStatus.PARTIALY_FILLED;
                        partial.Quantity = filled - order.Swap;
                        partial.FillPrice = avgPrice;
                        this.Log(string.Format(StringTable.Get(-473043570),
                         partial.Quantity.ToString(StringTable.Get(-473039827)),
                         order.Quantity.ToString(StringTable.Get(-473039827)),
                         order.Account,
                         partial.FillPrice.ToString(StringTable.Get(-473044433)),
                         remaining.ToString(StringTable.Get(-473039827)),
                         response));
                        this.OrderUpdated?.Invoke(this, partial);
                    }
                    this.Log(string.Format(StringTable.Get(-473043505), order.Account, response));
                    order.Status = ordStatus.CANCELED;
                    this.OrderUpdated?.Invoke(this, order);
                    this.RemoveOrderAt(this.Orders.IndexOf(order));
                    i = 0;
                } else if (status == StringTable.Get(-473056501) && filled > order.Swap) {
                    partial = new Order(order);
                    partial.Status = ordStatus.PARTIALY_FILLED;
                    partial.Quantity = filled - order.Swap;
                    partial.FillPrice = avgPrice;
                    order.Attempts = order.Attempts + 1;
                    order.Swap = filled;
                    this.Log(string.Format(StringTable.Get(-473043570),
                     partial.Quantity.ToString(StringTable.Get(-473039827)),
                     order.Quantity.ToString(StringTable.Get(-473039827)),
                     order.Account,
                     partial.FillPrice.ToString(StringTable.Get(-473044433)),
                     remaining.ToString(StringTable.Get(-473039827)),
                     response));
                    this.OrderUpdated?.Invoke(this, partial);
                }
            }
        } catch (Exception e) {
            // Only the stack trace is logged, after the fixed prefix, so the exception message
            // itself does not appear in the log.
            this.Log(StringTable.Get(-473044228) + e.StackTrace);
        }
    }

    public bool IsAmendAllowed(Order order)
    {
        return false;
    }

    public bool IsCancelAllowed(Order order)
    {
        return true;
    }

    /// <summary>
    /// Builds the order query, sends it, and always reports the outcome through OrderUpdated:
    /// OPENED with tracking on success, or REJECTED with a Note on an exchange refusal, a parse
    /// error or a failed request.
    /// </summary>
    public bool PlaceOrder(Order order)
    {
        this.Log(StringTable.Get(-473044287) + order.ToString());
        // The endpoint path depends only on side: SELL uses one path and every other side the
        // other.
        string path = order.Side == ordSide.SELL ? StringTable.Get(-473056316) : StringTable.Get(-473056274);
        // An empty Symbol is filled with the current tick count text before it goes into the
        // query.
        if (order.Symbol == string.Empty) {
            order.Symbol = Environment.TickCount.ToString();
        }
        // The amount sent is a rounded tenth: with Spread 0, Quantity 2 and RequestedPrice 150 it
        // is round(300 / 10) = 30; a given Spread of 45 gives round(4.5) = 4 because Math.Round
        // rounds halves to even; the result is also written back to order.Spread.
        if (order.Spread == 0.0) {
            order.Spread = Math.Round(order.Quantity * order.RequestedPrice / 10.0, 0);
        } else {
            order.Spread = Math.Round(order.Spread / 10.0, 0);
        }
        string amount = order.Spread.ToString(StringTable.Get(-473045457));
        string query = string.Empty;
        // Only MARKET and LIMIT build a query; any other type sends an empty query to the chosen
        // path.
        if (order.OrderType == ordType.MARKET) {
            query = StringTable.Get(-473056325) + order.Venue + StringTable.Get(-473056343) + order.Symbol + StringTable.Get(-473045882) + amount
            + StringTable.Get(-473045867) + order.OrderType.ToString().ToLower();
        }
        if (order.OrderType == ordType.LIMIT) {
            string timeInForce = StringTable.Get(-473056357);
            string price = order.LimitPrice.ToString(StringTable.Get(-473044294));
            // Time in force starts at a default value and is replaced only for FOK or IOC.
            if (order.TimeInForce == ordTimeInForce.FOK) {
                timeInForce = StringTable.Get(-473057168);
            }
            if (order.TimeInForce == ordTimeInForce.IOC) {
                timeInForce = StringTable.Get(-473057169);
            }
            query = StringTable.Get(-473056325) + order.Venue + StringTable.Get(-473056343) + order.Symbol + StringTable.Get(-473057211) +
             order.IsClosed.ToString().ToLower() + StringTable.Get(-473045661) + price + StringTable.Get(-473045882) + amount + StringTable.Get(-473057229)
             + timeInForce + StringTable.Get(-473045867) + order.OrderType.ToString().ToLower();
        }
        string url = this.BaseUrl + path + StringTable.Get(-473045294) + query;
        this.Log(StringTable.Get(-473044099) + query);
        HttpStatusCode statusCode;
        this.SendRequest(url, path, query, null, StringTable.Get(-473042169), out string response, out statusCode);
        // Unlike Update, this branch treats a false success flag as a rejection and takes the
        // reason from a top-level field.
        if (statusCode == HttpStatusCode.OK && response != StringTable.Get(-473043796)) {
            this.Log(StringTable.Get(-473044134) + response);
            try {
                JsonObject json = (JsonObject) JsonConvert.Import(response);
                bool success = bool.Parse(json[StringTable.Get(-473045577)].ToString());
                JsonObject data = (JsonObject) json[StringTable.Get(-473049105)];
                if (success) {
                    // The exchange's order id is stored in order.Account, which CheckOrders and
                    // CancelOrder later put into their queries.
                    JsonObject orderData = (JsonObject) data[StringTable.Get(-473057235)];
                    order.Account = orderData[StringTable.Get(-473045706)].ToString();
                    // The order is tracked before OPENED is raised, so a CheckOrders pass can
                    // already see it when listeners react.
                    this.Orders.Add(new Order(order));
                    this.Log(string.Format(StringTable.Get(-473049075), order.Account, response));
                    order.Status = ordStatus.OPENED;
                    this.OrderUpdated?.Invoke(this, order);
                    return true;
                }
                order.Note = json[StringTable.Get(-473052662)].ToString();
                order.Status = ordStatus.REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                this.Log(string.Format(StringTable.Get(-473044163), order.Note));
                return false;
            } catch (Exception e) {
                this.Log(StringTable.Get(-473043993) + e.StackTrace);
                order.Status = ordStatus.REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                return false;
            }
        }
        // A non-OK status or the sentinel reply stores the raw response as the rejection note.
        order.Note = response;
        order.Status = ordStatus.REJECTED;
        this.OrderUpdated?.Invoke(this, order);
        this.Log(string.Format(StringTable.Get(-473044045), statusCode.ToString(), response));
        return false;
    }

    /// <summary>
    /// Asks the exchange to cancel by the order id in Account; any 200 reply returns true without
    /// changing the order, because the status change and removal come later from CheckOrders, while
    /// a failed request marks the order CANCEL_REJECTED.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        this.Log(StringTable.Get(-473044082) + order.Account);
        string path = StringTable.Get(-473057263);
        string query = StringTable.Get(-473046291) + order.Account;
        string url = this.BaseUrl + path + StringTable.Get(-473045294) + query;
        string response = string.Empty;
        HttpStatusCode statusCode = HttpStatusCode.NotFound;
        this.SendRequest(url, path, query, null, StringTable.Get(-473042169), out response, out statusCode);
        if (statusCode == HttpStatusCode.OK && response != StringTable.Get(-473043796)) {
            try {
                JsonObject json = (JsonObject) JsonConvert.Import(response);
                // Parse errors and other content are ignored; this block only adds a log line when
                // the returned status is the canceled one.
                if (bool.Parse(json[StringTable.Get(-473045577)].ToString())) {
                    JsonObject orderData = (JsonObject) json[StringTable.Get(-473057235)];
                    string status = orderData[StringTable.Get(-473056470)].ToString();
                    if (status == StringTable.Get(-473056258)) {
                        this.Log(string.Format(StringTable.Get(-473047682), order.Account, response));
                    }
                }
            }
            catch (Exception) {}
            return true;
        } else {
            order.Status = ordStatus.CANCEL_REJECTED;
            this.OrderUpdated?.Invoke(this, order);
            this.Log(string.Format(StringTable.Get(-473044963), order.Account, statusCode.ToString(), response));
            return false;
        }
    }

    /// <summary>
    /// Reads one account value and adds it to balances under one fixed key; currencies is not
    /// consulted, and a second call with the same dictionary throws from Dictionary.Add, which,
    /// like a JSON parse error, is not caught here.
    /// </summary>
    public void GetBalances(List<string> currencies, Dictionary<string, string> balances)
    {
        string path = StringTable.Get(-473057038);
        string url = this.BaseUrl + path;
        this.SendRequest(url, path, string.Empty, null, StringTable.Get(-473043740), out string response,
         out HttpStatusCode statusCode);
        if (statusCode == HttpStatusCode.OK && response != StringTable.Get(-473043796)) {
            JsonObject json = (JsonObject) JsonConvert.Import(response);
            JsonObject data = json[StringTable.Get(-473049105)] as JsonObject;
            if (data != null) {
                balances.Add(StringTable.Get(-473039426), data[StringTable.Get(-473057068)].ToString());
            }
        }
    }

    /// <summary>
    /// Positions, deposit addresses and withdrawals are not offered: these return false or an empty
    /// string without calling the exchange.
    /// </summary>
    public bool GetPositions(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    public string GetDepositAddress(string currency)
    {
        return string.Empty;
    }

    public string Withdraw(string currency, double amount, string address)
    {
        return string.Empty;
    }

    public bool CanTrade()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Explicit GatewayBase members forward one-to-one to the public members above, so callers
    /// through the interface see the same state; for example UpdateStatusInterval is
    /// TransmissionSpeed and AccountBalance is the LogEntries list.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return this.Qualifier; } set { this.Qualifier = value; } }
    int GatewayBase.UpdateStatusInterval { get { return this.TransmissionSpeed; } set { this.TransmissionSpeed = value; } }
    string GatewayBase.PublicKey { get { return this.ApiKey; } set { this.ApiKey = value; } }
    int GatewayBase.WorkThreadsCount { get { return this.GatewayId; } set { this.GatewayId = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return this.Enabled; } set { this.Enabled = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return this.Status; } set { this.Status = value; } }
    List<string> GatewayBase.AccountBalance { get { return this.LogEntries; } set { this.LogEntries = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { this.StatusChanged += value; } remove { this.StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { this.QuoteUpdated += value; } remove { this.QuoteUpdated -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { this.OrderUpdated += value; } remove { this.OrderUpdated -= value; } }

    /// <summary>
    /// CreateWorkObject is Reset, so a caller using only the interface must invoke it before
    /// RefreshQuotes, UpdateOrderStatus or SendOrder.
    /// </summary>
    void GatewayBase.CreateWorkObject() { this.Reset(); }
    void GatewayBase.RefreshQuotes() { this.Update(); }
    bool GatewayBase.StartTradeConnect() { return this.CanTrade(); }
    void GatewayBase.UpdateOrderStatus() { this.CheckOrders(); }
    bool GatewayBase.SendOrder(Order order) { return this.PlaceOrder(order); }
    /// <summary>
    /// Subscribe passes its settings dictionary to GetBalances, which adds the balance entry to it.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { this.GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return this.GetDepositAddress(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return this.Withdraw(asset, amount, destination); }

    #endregion
}
