/*
 * Implements an exchange gateway over signed REST calls, in which every authenticated request goes
 * through SendRequest and its result comes back through out parameters. Initialize must run first,
 * because it builds the rate gate, the log list and the open-order list. Connect then loads
 * per-symbol price steps, lot steps and contract values, and FormatPrice and ComputeQuantity use
 * them when PlaceOrder builds an order body. Orders that are not market orders and that the server
 * accepts are copied into OpenOrders. PollOrders later queries each of them, raises OrderUpdated
 * for new fills, cancellations and completions, and removes finished entries through RemoveOrder,
 * which locks SyncRoot. The GatewayBase region exposes the public members through explicit
 * interface members that forward to them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

/// <summary>
/// Keeps connection settings, per-symbol trading tables and locally tracked orders. Callers reach
/// it either through the GatewayBase members at the end or through the public members directly.
/// </summary>
internal sealed class RestTradingClient : GatewayBase
{
    /// <summary>
    /// Initialize creates it with one pass per RateLimitMs window, and Dispose releases it and sets
    /// the field to null.
    /// </summary>
    public RateGate Limiter;
    /// <summary>
    /// RemoveOrder takes this lock around changes to OpenOrders; it is public, so code outside the
    /// class can take the same lock.
    /// </summary>
    public object SyncRoot = new object();
    /// <summary>
    /// The Unix epoch, used by Nonce. Subtracting it from DateTime.UtcNow compares ticks only, so
    /// its Unspecified kind does not shift the result.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Holds the last value produced by Nonce and is overwritten on every read.
    /// </summary>
    private ulong nonce = 0;
    /// <summary>
    /// Price increment per symbol, filled by LoadSymbolSpecs and used by FormatPrice for rounding.
    /// </summary>
    private Dictionary<string, double> priceSteps = new Dictionary<string, double>();
    /// <summary>
    /// Quantity increment per symbol, which ComputeQuantity passes to Order.RoundToTickClamped.
    /// </summary>
    private Dictionary<string, double> lotSteps = new Dictionary<string, double>();
    /// <summary>
    /// Contract value per symbol; ComputeQuantity uses it only for symbols that match the marker it
    /// tests.
    /// </summary>
    private Dictionary<string, double> contractValues = new Dictionary<string, double>();

    public FXCommonObjects.SessionQualifier Qualifier { get; set; }

    /// <summary>
    /// A fixed root for every request URL. The setter discards assignments, so the host cannot be
    /// changed at run time.
    /// </summary>
    public string BaseUrl
    {
        get { return StringTable.ye(-473049925); }
        set { }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string AccountId { get; set; }

    public int Id { get; set; }

    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Initialize reads this once when it builds the rate gate, so a later change takes effect only
    /// after another Initialize call.
    /// </summary>
    public int RateLimitMs { get; set; }

    public FXCommonObjects.ConnectionStatus Status { get; set; }

    private string lastMessage;

    /// <summary>
    /// The getter and setter are a pair of overloads over lastMessage; no other member writes it.
    /// </summary>
    public string LastMessage()
    {
        return lastMessage;
    }

    public void LastMessage(string message)
    {
        lastMessage = message;
    }

    public ItemList Items { get; set; }

    /// <summary>
    /// Holds the newest entry first, because Log inserts at index zero. Initialize creates the list
    /// only when it is null, so a list assigned earlier is kept.
    /// </summary>
    public List<string> Logs { get; set; }

    /// <summary>
    /// Initialize replaces this list with an empty one every time it runs, which drops every
    /// tracked order.
    /// </summary>
    public List<Order> OpenOrders { get; set; }

    /// <summary>
    /// Never raised in this class; subscribers attach through GatewayBase.UpdateTradesEventHandler.
    /// </summary>
    public event QuoteHandler QuoteReceived;

    public event OrderUpdatedHandler OrderUpdated;

    /// <summary>
    /// Never raised in this class, not even when Initialize sets Status.
    /// </summary>
    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Rebuilds the three symbol tables from one GET made through Hashing.SendHttpRequest instead
    /// of SendRequest, so the signing in SendRequest does not apply. The tables are cleared first,
    /// so after a non-OK status, or a response equal to the compared constant, they stay empty, and
    /// FormatPrice and ComputeQuantity then pass values through unrounded. A symbol that appears
    /// twice makes Dictionary.Add throw, and so does a missing or non-numeric field; nothing here
    /// catches these, so the tables are left partly filled.
    /// </summary>
    public void LoadSymbolSpecs()
    {
        this.priceSteps.Clear();
        this.lotSteps.Clear();
        this.contractValues.Clear();
        JsonObject symbol;
        JsonArray symbols;
        string response;
        HttpStatusCode status;
        string headers;
        Hashing.SendHttpRequest(StringTable.ye(-473049956), string.Empty, null, StringTable.ye(-473043740), string.Empty, StringTable.ye(-473042057), out response, out status, out headers, string.Empty);
        if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            // The body must be a JSON array of objects, and any other shape makes the casts throw.
            symbols = (JsonArray)JsonConvert.Import(response);
            for (int i = 0; i < symbols.Length; i++)
            {
                symbol = (JsonObject)symbols[i];
                // All three numbers are parsed with the invariant culture, so a dot is the decimal
                // separator whatever the machine locale.
                this.priceSteps.Add(symbol[StringTable.ye(-473045383)].ToString(), double.Parse(symbol[StringTable.ye(-473046900)].ToString(), CultureInfo.InvariantCulture));
                this.lotSteps.Add(symbol[StringTable.ye(-473045383)].ToString(), double.Parse(symbol[StringTable.ye(-473049770)].ToString(), CultureInfo.InvariantCulture));
                this.contractValues.Add(symbol[StringTable.ye(-473045383)].ToString(), double.Parse(symbol[StringTable.ye(-473049768)].ToString(), CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Prefixes the message with the local time and puts it at the front of Logs. Every exception
    /// is swallowed, including the one thrown when Logs is still null before Initialize, so logging
    /// does not interrupt the caller.
    /// </summary>
    public void Log(string message)
    {
        try
        {
            string time = DateTime.Now.ToString(StringTable.ye(-473043968));
            this.Logs.Insert(0, time + StringTable.ye(-473043713) + message);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Public route to disposal: it releases the rate gate and suppresses the finalizer, which
    /// would otherwise run Dispose(false) later.
    /// </summary>
    public void Dispose9()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// When disposing is true the rate gate is disposed. Both paths clear the field, so a second
    /// call finds null and disposes nothing.
    /// </summary>
    protected void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (this.Limiter != null)
            {
                this.Limiter.Dispose();
            }
        }
        this.Limiter = null;
    }

    /// <summary>
    /// Passes false, so the rate gate, which is a managed object, is not touched from the finalizer
    /// thread.
    /// </summary>
    ~RestTradingClient()
    {
        this.Dispose(false);
    }

    /// <summary>
    /// Each read returns whole milliseconds since the Unix epoch as text, with the fraction cut
    /// off: 2500.7 ms after the epoch gives "2500". SendRequest puts this value both in a header
    /// and in the signed payload. Two reads within the same millisecond return the same text. The
    /// setter ignores assignments.
    /// </summary>
    public string Nonce
    {
        get
        {
            this.nonce = (ulong)(DateTime.UtcNow - this.epoch).TotalMilliseconds;
            return this.nonce.ToString();
        }
        set { }
    }

    /// <summary>
    /// Sets Status to DISCONNECTED, builds a fresh rate gate from the current RateLimitMs, and
    /// creates Items and Logs only when they are missing. OpenOrders is always replaced, so calling
    /// this a second time forgets every order being tracked.
    /// </summary>
    public void Initialize()
    {
        this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        this.Limiter = new RateGate(1, TimeSpan.FromMilliseconds(this.RateLimitMs));
        if (this.Items == null)
        {
            this.Items = new ItemList();
        }
        if (this.Logs == null)
        {
            this.Logs = new List<string>();
        }
        this.OpenOrders = new List<Order>();
    }

    /// <summary>
    /// An index that is out of range, including the -1 that IndexOf returns for an order no longer
    /// in the list, throws inside the lock; the exception is swallowed and the list stays
    /// unchanged.
    /// </summary>
    public void RemoveOrder(int index)
    {
        lock (this.SyncRoot)
        {
            try
            {
                this.OpenOrders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Empty body; GatewayBase.RefreshQuotes forwards here, so that call has no effect.
    /// </summary>
    public void Reset()
    {
    }

    /// <summary>
    /// Formats each pair with a fixed pattern, URL-encoding the values but not the keys, and then
    /// drops the first character of the joined text. A null dictionary gives an empty string. An
    /// empty dictionary also gives an empty string, because Substring(1) on "" throws and the catch
    /// turns that into an empty string. Pairs appear in the dictionary's enumeration order.
    /// </summary>
    private string BuildQuery(Dictionary<string, string> parameters)
    {
        StringBuilder builder;
        string query;
        if (parameters == null)
        {
            query = string.Empty;
        }
        else
        {
            builder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in parameters)
            {
                builder.Append(string.Format(StringTable.ye(-473045476), pair.Key, WebUtility.UrlEncode(pair.Value)));
            }
            try
            {
                query = builder.ToString().Substring(1);
            }
            catch (Exception)
            {
                query = string.Empty;
            }
        }
        return query;
    }

    /// <summary>
    /// Makes one signed HTTP call. The signature is HMAC-SHA256 over method + path + timestamp +
    /// body, keyed by ApiSecret. The path must therefore be exactly the text appended to BaseUrl,
    /// query string included, and a null body adds nothing to the signed text. Failures while
    /// signing, opening the request stream or reading the response are reported through status and
    /// response. ExpectationFailed marks errors that produced no HTTP answer. Any response that
    /// does not raise a WebException is reported as OK, whatever its actual code.
    /// </summary>
    public void SendRequest(string url, string path, string body, string method, out string response, out HttpStatusCode status)
    {
        HttpWebRequest request = null;
        response = string.Empty;
        status = HttpStatusCode.ExpectationFailed;
        byte[] bodyBytes;
        Stream requestStream, responseStream;
        HttpWebResponse webResponse;
        string timestamp;
        string payload;
        byte[] hash;
        string signature;
        try
        {
            request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = StringTable.ye(-473042057);
            request.Method = method;
            request.Proxy = null;
            // Nonce is read once, because the header and the signed payload must carry the same
            // timestamp.
            timestamp = this.Nonce;
            // For a GET of path "/x" at timestamp 2500 with a null body, the signed text is
            // "GET/x2500".
            payload = method + path + timestamp + body;
            hash = Hashing.HmacSha256Bytes(Encoding.UTF8.GetBytes(payload), Encoding.UTF8.GetBytes(this.ApiSecret));
            signature = Hashing.ToHexFormatted(hash);
            request.Headers.Add(StringTable.ye(-473049783), timestamp);
            request.Headers.Add(StringTable.ye(-473049799), this.ApiKey);
            request.Headers.Add(StringTable.ye(-473049813), signature);
        }
        catch (Exception)
        {
            status = HttpStatusCode.ExpectationFailed;
            response = StringTable.ye(-473042166);
            return;
        }
        // A null body sends no content type, no length and no request stream.
        if (body != null)
        {
            request.ContentType = StringTable.ye(-473042113);
            bodyBytes = Encoding.UTF8.GetBytes(body);
            // ContentLength is the UTF-8 byte count, not the character count: three ASCII
            // characters plus one two-byte character give 5 bytes for 4 characters.
            request.ContentLength = (long)bodyBytes.Length;
            try
            {
                requestStream = request.GetRequestStream();
            }
            catch (WebException webException)
            {
                status = HttpStatusCode.ExpectationFailed;
                response = webException.Message;
                return;
            }
            try
            {
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
            }
            finally
            {
                // Closing the stream before GetResponse completes the upload of the body.
                if (requestStream != null) ((IDisposable)requestStream).Dispose();
            }
        }
        try
        {
            // GetResponse throws WebException for error status codes, and the handler below deals
            // with those.
            webResponse = (HttpWebResponse)request.GetResponse();
            responseStream = webResponse.GetResponseStream();
            StreamReader reader = new StreamReader(responseStream);
            response = reader.ReadToEnd();
            responseStream.Close();
            webResponse.Close();
            status = HttpStatusCode.OK;
        }
        catch (WebException webException)
        {
            // An HTTP error answer keeps the server's real status code and body. Only failures
            // that carry no response become ExpectationFailed with the exception text.
            if (webException.Response != null)
            {
                StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream());
                string errorText = errorReader.ReadToEnd();
                status = ((HttpWebResponse)webException.Response).StatusCode;
                response = errorText;
                errorReader.Close();
                webException.Response.Close();
            }
            else
            {
                status = HttpStatusCode.ExpectationFailed;
                response = webException.Message;
            }
        }
        catch (Exception exception)
        {
            status = HttpStatusCode.ExpectationFailed;
            response = exception.Message;
        }
    }

    /// <summary>
    /// Queries the server once per tracked order, in list order, and reconciles the reply. A
    /// cumulative fill larger than order.Swap raises an event for just the new amount. The state
    /// the code treats as cancelled reports CANCELED and removes the entry. The completed state
    /// sets the fill price, reports FILLED and removes the entry. Any exception ends the whole pass
    /// with a logged stack trace, so the remaining orders wait for the next call.
    /// </summary>
    public void PollOrders()
    {
        try
        {
            Order order;
            JsonObject result;
            int index;
            Order fill;
            string response;
            JsonArray results;
            string state;
            double filled, value;
            Dictionary<string, string> query;
            string path;
            double price;
            HttpStatusCode status;
            string body;
            if (this.OpenOrders.Count < 1)
            {
                return;
            }
            // Polls are bodiless GETs, so the signed payload ends at the timestamp.
            body = null;
            for (index = 0; index < this.OpenOrders.Count; index++)
            {
                order = this.OpenOrders[index];
                query = new Dictionary<string, string>();
                // Account holds the server id that PlaceOrder stored from its reply, and two fixed
                // strings wrap it to form the single query value.
                query[StringTable.ye(-473049849)] = StringTable.ye(-473049848) + order.Account + StringTable.ye(-473049625);
                // The query string is part of the path, because SendRequest signs the path.
                path = StringTable.ye(-473049620) + this.BuildQuery(query);
                string url = this.BaseUrl + path;
                response = string.Empty;
                status = HttpStatusCode.NotFound;
                this.SendRequest(url, path, body, StringTable.ye(-473043740), out response, out status);
                if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
                {
                    // If the order is no longer in the list, the whole pass stops rather than
                    // skipping only this order.
                    if (this.OpenOrders.IndexOf(order) < 0)
                    {
                        return;
                    }
                    results = (JsonArray)JsonConvert.Import(response);
                    // An empty reply array also ends the whole pass; only the first element is
                    // read.
                    if (results == null || results.Length == 0)
                    {
                        return;
                    }
                    result = (JsonObject)results[0];
                    state = result[StringTable.ye(-473049639)].ToString();
                    // For any state other than the completed one, the cumulative filled quantity
                    // is compared with order.Swap, which this method uses to store the amount
                    // already reported.
                    if (state != StringTable.ye(-473049655))
                    {
                        double.Parse(result[StringTable.ye(-473049670)].ToString());
                        double orderQuantity = double.Parse(result[StringTable.ye(-473049683)].ToString());
                        filled = double.Parse(result[StringTable.ye(-473047315)].ToString());
                        // Worked case: with Swap at 0.3 and a reply showing 0.5 filled at price
                        // 200, the event carries (0.5 - 0.3) * 200 = 40 and Swap becomes 0.5, so
                        // the next poll reports only further growth.
                        if (filled > order.Swap)
                        {
                            price = double.Parse(result[StringTable.ye(-473049699)].ToString());
                            // The event gets a new Order built from the tracked one, so the
                            // tracked entry keeps its status. Attempts on the tracked entry counts
                            // these partial-fill events.
                            fill = new Order(order);
                            fill.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
                            fill.Quantity = (filled - order.Swap) * price;
                            fill.FillPrice = price;
                            order.Attempts = order.Attempts + 1;
                            order.Swap = filled;
                            string format = StringTable.ye(-473043570);
                            object[] args = new object[6];
                            value = fill.Quantity;
                            args[0] = value.ToString(StringTable.ye(-473039827));
                            value = order.Quantity;
                            args[1] = value.ToString(StringTable.ye(-473039827));
                            args[2] = order.Account;
                            value = fill.FillPrice;
                            args[3] = value.ToString(StringTable.ye(-473044433));
                            args[4] = orderQuantity.ToString(StringTable.ye(-473039827));
                            args[5] = response;
                            this.Log(string.Format(format, args));
                            this.OrderUpdated?.Invoke(this, fill);
                        }
                    }
                    // This check comes after the partial-fill block, so a cancelled order with new
                    // fills first reports the new quantity and then reports CANCELED.
                    if (state == StringTable.ye(-473049727))
                    {
                        this.Log(string.Format(StringTable.ye(-473043505), order.Account, response));
                        order.Status = FXCommonObjects.ordStatus.CANCELED;
                        this.OrderUpdated?.Invoke(this, order);
                        // Removal shifts later entries down by one, so index is stepped back to
                        // visit the entry that moved into this slot.
                        this.RemoveOrder(this.OpenOrders.IndexOf(order));
                        index -= 1;
                    }
                    if (state == StringTable.ye(-473049655))
                    {
                        // The price comes from one field, and a second field is used when the
                        // first is null; if both are null, FillPrice keeps its earlier value.
                        if (result[StringTable.ye(-473049699)] != null)
                        {
                            order.FillPrice = double.Parse(result[StringTable.ye(-473049699)].ToString());
                        }
                        else
                        {
                            if (result[StringTable.ye(-473043827)] != null)
                            {
                                order.FillPrice = double.Parse(result[StringTable.ye(-473043827)].ToString());
                            }
                        }
                        order.Status = FXCommonObjects.ordStatus.FILLED;
                        string filledFormat = StringTable.ye(-473048258);
                        string account = order.Account;
                        value = order.FillPrice;
                        this.Log(string.Format(filledFormat, account, value.ToString(StringTable.ye(-473044433)), response));
                        this.OrderUpdated?.Invoke(this, order);
                        this.RemoveOrder(this.OpenOrders.IndexOf(order));
                        index -= 1;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Only the stack trace is logged, without the exception message.
            this.Log(StringTable.ye(-473044228) + exception.StackTrace);
        }
    }

    /// <summary>
    /// Returns false for every order.
    /// </summary>
    public bool CanAmendOrder(Order order)
    {
        return false;
    }

    /// <summary>
    /// Returns false for every order.
    /// </summary>
    public bool CanCancelOrder(Order order)
    {
        return false;
    }

    /// <summary>
    /// Rounds half up to a multiple of step using decimal arithmetic, which avoids double
    /// remainders such as 0.3 % 0.1 coming out near 0.1. Example: 1.2347 with step 0.001 leaves a
    /// remainder of 0.0007, which is at least half the step, so the result is 1.234 + 0.001 =
    /// 1.235. For negative values the remainder is negative, so -1.2347 becomes -1.234. A zero step
    /// throws DivideByZeroException.
    /// </summary>
    private double RoundToStep(double value, double step)
    {
        decimal amount = (decimal)value;
        decimal increment = (decimal)step;
        double rounded = (double)(amount - amount % increment + ((amount % increment >= increment / 2) ? increment : 0));
        return rounded;
    }

    /// <summary>
    /// Without a known step the price is only formatted and not rounded; both paths use the same
    /// format string. Callers pass order.Venue as the key.
    /// </summary>
    private string FormatPrice(string symbol, double price)
    {
        string text = price.ToString(StringTable.ye(-473047997));
        double step;
        if (this.priceSteps.ContainsKey(symbol))
        {
            step = this.priceSteps[symbol];
            text = this.RoundToStep(price, step).ToString(StringTable.ye(-473047997));
        }
        return text;
    }

    /// <summary>
    /// Both tables must contain the symbol; otherwise the quantity passes through unchanged.
    /// Normally the size is quantity times price, so 2 at price 150 gives 300. For symbols that
    /// match the marker tested below, it is quantity * 1e6 / contract value instead, so 3 with a
    /// contract value of 1e6 gives 3. The size then goes to Order.RoundToTickClamped with the lot
    /// step as its second and third arguments and double.MaxValue as its fourth.
    /// </summary>
    private double ComputeQuantity(string symbol, double quantity, double price)
    {
        double step, amount, result;
        if (this.lotSteps.ContainsKey(symbol) && this.contractValues.ContainsKey(symbol))
        {
            step = this.lotSteps[symbol];
            double contractValue = this.contractValues[symbol];
            amount = quantity * price;
            if (symbol.Contains(StringTable.ye(-473039446)))
            {
                amount = quantity * 1e6 / contractValue;
            }
            double rounded = Order.RoundToTickClamped(amount, step, step, double.MaxValue);
            result = rounded;
        }
        else
        {
            result = quantity;
        }
        return result;
    }

    /// <summary>
    /// Builds the body, sends it and maps the reply onto the order, raising OrderUpdated on every
    /// path after the request. A market order must be filled in the reply itself: the completed
    /// state gives FILLED with a price, and any other state gives REJECTED with the server's
    /// reason. Other order types are reported OPENED and tracked for PollOrders. A non-OK status or
    /// a parse failure marks the order REJECTED and returns false.
    /// </summary>
    public bool PlaceOrder(Order order)
    {
        string body = null;
        this.Log(StringTable.ye(-473044287) + order.ToString());
        string timeInForce;
        string response;
        JsonObject json;
        bool result;
        string path = StringTable.ye(-473050512);
        string orderType;
        string price;
        string reason;
        string url = this.BaseUrl + path;
        string side = (order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473050542) : StringTable.ye(-473050516));
        double quantity;
        // An empty Symbol is set to Environment.TickCount as text; the body uses Venue, not
        // Symbol.
        if (order.Symbol == string.Empty)
        {
            order.Symbol = Environment.TickCount.ToString();
        }
        // These defaults describe a market order at RequestedPrice; the limit branch replaces the
        // type, price, quantity and time in force.
        orderType = StringTable.ye(-473050535);
        price = this.FormatPrice(order.Venue, order.RequestedPrice);
        quantity = this.ComputeQuantity(order.Venue, order.Quantity, order.RequestedPrice);
        timeInForce = StringTable.ye(-473050550);
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            orderType = StringTable.ye(-473050585);
            price = this.FormatPrice(order.Venue, order.LimitPrice);
            quantity = this.ComputeQuantity(order.Venue, order.Quantity, order.LimitPrice);
            // The default is the same string that GTC maps to, so any other time-in-force value is
            // sent as GTC.
            if (order.TimeInForce == FXCommonObjects.ordTimeInForce.FOK)
            {
                timeInForce = StringTable.ye(-473050581);
            }
            if (order.TimeInForce == FXCommonObjects.ordTimeInForce.IOC)
            {
                timeInForce = StringTable.ye(-473050600);
            }
            if (order.TimeInForce == FXCommonObjects.ordTimeInForce.GTC)
            {
                timeInForce = StringTable.ye(-473050550);
            }
            if (order.TimeInForce == FXCommonObjects.ordTimeInForce.DAY)
            {
                timeInForce = StringTable.ye(-473050384);
            }
        }
        body = string.Format(StringTable.ye(-473050394), new object[] { order.Venue, side, quantity.ToString(StringTable.ye(-473045457)), orderType });
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            // Price and time in force are appended only for limit orders; a market body carries
            // only venue, side, quantity and type.
            body = body + StringTable.ye(-473045661) + price + StringTable.ye(-473050443) + timeInForce;
        }
        this.Log(StringTable.ye(-473044099) + body);
        string state;
        HttpStatusCode status;
        this.SendRequest(url, path, body, StringTable.ye(-473042169), out response, out status);
        if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            this.Log(StringTable.ye(-473044134) + response);
            try
            {
                json = (JsonObject)JsonConvert.Import(response);
                // The server id is stored in Account, and PollOrders and CancelOrder later send it
                // back to name the order.
                order.Account = json[StringTable.ye(-473050450)].ToString();
                state = json[StringTable.ye(-473049639)].ToString();
                if (order.OrderType == FXCommonObjects.ordType.MARKET)
                {
                    if (state == StringTable.ye(-473049655))
                    {
                        order.FillPrice = double.Parse(json[StringTable.ye(-473043827)].ToString());
                        order.Status = FXCommonObjects.ordStatus.FILLED;
                        this.Log(string.Format(StringTable.ye(-473044460), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433))));
                        this.OrderUpdated?.Invoke(this, order);
                    }
                    else
                    {
                        reason = json[StringTable.ye(-473050480)].ToString();
                        order.Note = reason;
                        order.Status = FXCommonObjects.ordStatus.REJECTED;
                        this.OrderUpdated?.Invoke(this, order);
                        this.Log(string.Format(StringTable.ye(-473045704), reason));
                        result = false;
                        return result;
                    }
                }
                else
                {
                    this.Log(string.Format(StringTable.ye(-473044222), order.Account));
                    order.Status = FXCommonObjects.ordStatus.OPENED;
                    this.OrderUpdated?.Invoke(this, order);
                    // PollOrders later updates this new Order built from the caller's order and
                    // passes it to OrderUpdated, not the caller's object.
                    this.OpenOrders.Add(new Order(order));
                }
                result = true;
            }
            catch (Exception exception)
            {
                this.Log(StringTable.ye(-473043993) + exception.StackTrace);
                order.Status = FXCommonObjects.ordStatus.REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                result = false;
            }
        }
        else
        {
            order.Note = response;
            order.Status = FXCommonObjects.ordStatus.REJECTED;
            this.OrderUpdated?.Invoke(this, order);
            this.Log(string.Format(StringTable.ye(-473044045), status.ToString(), response));
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Sends a cancel for the id held in order.Account and returns true only when the first reply
    /// element is in the state PollOrders treats as cancelled. On success no event is raised and
    /// the tracked entry stays in OpenOrders until a later poll returns that state. An empty reply
    /// array or a body that is not an array throws out of this method.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        int i;
        string response;
        bool result;
        string body = null;
        this.Log(StringTable.ye(-473044082) + order.Account);
        // Every tracked entry with the same id is flagged IsHedged before the request, whatever
        // the outcome.
        for (i = 0; i < this.OpenOrders.Count; i++)
        {
            if (this.OpenOrders[i].Account == order.Account)
            {
                this.OpenOrders[i].IsHedged = true;
            }
        }
        string path = StringTable.ye(-473050512);
        string url;
        url = this.BaseUrl + path;
        body = string.Format(StringTable.ye(-473050489), order.Account);
        JsonArray results;
        JsonObject first;
        string state;
        HttpStatusCode status;
        this.SendRequest(url, path, body, StringTable.ye(-473045734), out response, out status);
        if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            results = (JsonArray)JsonConvert.Import(response);
            first = (JsonObject)results[0];
            state = first[StringTable.ye(-473049639)].ToString();
            if (state == StringTable.ye(-473049727))
            {
                this.Log(string.Format(StringTable.ye(-473044922), order.Account, response));
                result = true;
            }
            else
            {
                this.Log(string.Format(StringTable.ye(-473048916), order.Account, response));
                result = false;
            }
        }
        else
        {
            order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
            this.OrderUpdated?.Invoke(this, order);
            this.Log(string.Format(StringTable.ye(-473044963), order.Account, status.ToString(), response));
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Adds one entry per currency whose server amount divided by 1e6 is positive, so 2500000
    /// becomes 2.5. Entries go in through Dictionary.Add, so a currency already present, or
    /// repeated in the reply, throws ArgumentException. A failed call leaves the dictionary
    /// unchanged.
    /// </summary>
    public void GetBalances(List<string> symbols, Dictionary<string, string> balances)
    {
        JsonArray items;
        JsonObject item;
        string response;
        string url = this.BaseUrl + StringTable.ye(-473050251);
        double amount;
        HttpStatusCode status;
        this.SendRequest(url, StringTable.ye(-473050251), null, StringTable.ye(-473043740), out response, out status);
        if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            items = (JsonArray)JsonConvert.Import(response);
            for (int i = 0; i < items.Length; i++)
            {
                item = (JsonObject)items[i];
                amount = double.Parse(item[StringTable.ye(-473043599)].ToString()) / 1e6;
                if (amount > 0)
                {
                    balances.Add(item[StringTable.ye(-473044798)].ToString(), amount.ToString(StringTable.ye(-473050276)));
                }
            }
        }
    }

    /// <summary>
    /// Adds a Position for each item whose net position exceeds 1e-05 in absolute value. The
    /// balance field is divided by 1e8, so 150000000 becomes 1.5, which is a different scale from
    /// the 1e6 used in GetBalances. Returns true whenever the call succeeded, even if nothing was
    /// added.
    /// </summary>
    public bool GetPositions(List<Position> positions, List<string> symbols)
    {
        Position position;
        JsonObject item;
        JsonArray items;
        bool result;
        string response;
        string url = this.BaseUrl + StringTable.ye(-473050289);
        HttpStatusCode status;
        this.SendRequest(url, StringTable.ye(-473050289), null, StringTable.ye(-473043740), out response, out status);
        if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            items = (JsonArray)JsonConvert.Import(response);
            for (int i = 0; i < items.Length; i++)
            {
                item = (JsonObject)items[i];
                position = new Position();
                position.SetVenue(item[StringTable.ye(-473044798)].ToString().ToUpper());
                position.SetNetPosition(double.Parse(item[StringTable.ye(-473050330)].ToString()));
                position.SetBalance(double.Parse(item[StringTable.ye(-473050346)].ToString()) / 1e8);
                if (Math.Abs(position.GetNetPosition()) > 1e-05)
                {
                    positions.Add(position);
                }
            }
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Supports a single currency code. Input whose upper-case form contains the tested marker is
    /// first normalised to that code, and anything else is logged and gets an empty string. On
    /// success the raw response body is returned without parsing.
    /// </summary>
    public string GetDepositAddress(string currency)
    {
        string result, response, url;
        if (currency.ToUpper().Contains(StringTable.ye(-473039426)))
        {
            currency = StringTable.ye(-473050366);
        }
        if (currency != StringTable.ye(-473050366))
        {
            this.Log(StringTable.ye(-473050360) + currency);
            result = string.Empty;
        }
        else
        {
            url = this.BaseUrl + StringTable.ye(-473050132);
            HttpStatusCode status;
            this.SendRequest(url, StringTable.ye(-473050132), null, StringTable.ye(-473043740), out response, out status);
            if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
            {
                result = response;
            }
            else
            {
                this.Log(StringTable.ye(-473050177) + currency + StringTable.ye(-473044632) + response);
                result = string.Empty;
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike GetDepositAddress, the currency must equal the supported code exactly. The result is
    /// the id field of the reply, or an empty string when the status is not OK; a reply without
    /// that field throws.
    /// </summary>
    public string Withdraw(string currency, double amount, string address)
    {
        string result, response, body, withdrawalId, url;
        if (currency != StringTable.ye(-473050366))
        {
            this.Log(StringTable.ye(-473050019) + currency);
            result = string.Empty;
        }
        else
        {
            url = this.BaseUrl + StringTable.ye(-473050226);
            body = StringTable.ye(-473039643) + string.Format(StringTable.ye(-473051029), StringTable.ye(-473050366), amount.ToString(StringTable.ye(-473044680)), address);
            JsonObject json;
            HttpStatusCode status;
            this.SendRequest(url, StringTable.ye(-473050226), body, StringTable.ye(-473042169), out response, out status);
            if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
            {
                json = (JsonObject)JsonConvert.Import(response);
                withdrawalId = json[StringTable.ye(-473051079)].ToString();
                this.Log(StringTable.ye(-473046458) + withdrawalId);
                result = withdrawalId;
            }
            else
            {
                this.Log(StringTable.ye(-473044493) + currency + StringTable.ye(-473044632) + response);
                result = string.Empty;
            }
        }
        return result;
    }

    /// <summary>
    /// Only loads the symbol tables and returns true; it neither checks that they loaded nor
    /// changes Status.
    /// </summary>
    public bool Connect()
    {
        this.LoadSymbolSpecs();
        return true;
    }

    #region GatewayBase

    FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return this.Qualifier; } set { this.Qualifier = value; } }

    int GatewayBase.UpdateStatusInterval { get { return this.RateLimitMs; } set { this.RateLimitMs = value; } }

    string GatewayBase.PublicKey { get { return this.ApiKey; } set { this.ApiKey = value; } }

    string GatewayBase.Passphrase { get { return this.AccountId; } set { this.AccountId = value; } }

    int GatewayBase.WorkThreadsCount { get { return this.Id; } set { this.Id = value; } }

    bool GatewayBase.OpenAccessKeysForChannel { get { return this.Enabled; } set { this.Enabled = value; } }

    FXCommonObjects.ConnectionStatus GatewayBase.ConnectionStatus { get { return this.Status; } set { this.Status = value; } }

    ItemList GatewayBase.Instruments { get { return this.Items; } set { this.Items = value; } }

    /// <summary>
    /// Interface callers get the log list itself, newest line first.
    /// </summary>
    List<string> GatewayBase.AccountBalance { get { return this.Logs; } set { this.Logs = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { this.StatusChanged += value; } remove { this.StatusChanged -= value; } }

    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { this.QuoteReceived += value; } remove { this.QuoteReceived -= value; } }

    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { this.OrderUpdated += value; } remove { this.OrderUpdated -= value; } }

    /// <summary>
    /// Runs Initialize, including its reset of OpenOrders.
    /// </summary>
    void GatewayBase.CreateWorkObject() { this.Initialize(); }

    void GatewayBase.RefreshQuotes() { this.Reset(); }

    bool GatewayBase.StartTradeConnect() { return this.Connect(); }

    /// <summary>
    /// Each call makes one polling pass over OpenOrders.
    /// </summary>
    void GatewayBase.UpdateOrderStatus() { this.PollOrders(); }

    bool GatewayBase.SendOrder(Order order) { return this.PlaceOrder(order); }

    /// <summary>
    /// Forwards to GetBalances, so the dictionary passed here receives the positive currency
    /// balances.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { this.GetBalances(symbols, settings); }

    /// <summary>
    /// Returns the deposit address text from GetDepositAddress for the given key.
    /// </summary>
    string GatewayBase.GetBalanceInformation(string key) { return this.GetDepositAddress(key); }

    /// <summary>
    /// Calls Withdraw, which sends amount of asset to destination and returns the withdrawal id or
    /// an empty string.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return this.Withdraw(asset, amount, destination); }

    #endregion
}
