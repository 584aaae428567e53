/*
 * Keeps one exchange connection over HTTP and JSON. PollDepth reads the book for each instrument
 * in Items and raises QuoteReceived when the top of book moves. PlaceOrder and CancelOrder send
 * signed requests through SendRequest. Each accepted order is added to Orders, and PollOrders then
 * polls it until it is reported filled or cancelled through OrderUpdated and removed. Initialize
 * must run before polling or placing orders, because it creates Orders, the rate gate and, when
 * they are absent, Items and LogLines. The GatewayBase members at the end forward to the public
 * members.
 */
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using PennedObjects.RateLimiting;

internal sealed class TradeGateway : GatewayBase
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private SessionQualifier sessionType;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string keyId;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string apiKey;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string accountId;

    /// <summary>
    /// Number of book levels requested and read per side in PollDepth. GatewayBase.WorkThreadsCount
    /// reads and writes this same value.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int depth;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int rateIntervalMs;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ConnectionStatus connectionStatus;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string lastBody;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ItemList items;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<string> logLines;

    /// <summary>
    /// Initialize creates this gate with one permit per RateIntervalMs, and ReleaseResources
    /// disposes it. It is public, so callers can wait on it between requests; the methods here only
    /// create and dispose it.
    /// </summary>
    public RateGate Limiter;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<Order> orders;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool isActive = false;

    /// <summary>
    /// The lock object RemoveOrderAt takes while shrinking Orders. It is public so other code can
    /// hold the same lock while it walks or changes Orders.
    /// </summary>
    public object SyncRoot = new object();

    /// <summary>
    /// The Unix epoch. NonceTimestamp counts milliseconds from here.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);

    /// <summary>
    /// Holds the last value NonceTimestamp produced; it is rewritten on every read.
    /// </summary>
    private ulong nonce = 0UL;

    private int counter = 0;

    public SessionQualifier SessionType
    {
        get
        {
            return sessionType;
        }
        set
        {
            sessionType = value;
        }
    }

    /// <summary>
    /// The getter always returns the same StringTable entry, and the setter discards its value.
    /// Every request here is built on that one fixed base address, whatever is assigned.
    /// </summary>
    public string BaseUrl
    {
        get
        {
            return StringTable.ye(-473043932);
        }
        set
        {
        }
    }

    public string KeyId
    {
        get
        {
            return keyId;
        }
        set
        {
            keyId = value;
        }
    }

    public string ApiKey
    {
        get
        {
            return apiKey;
        }
        set
        {
            apiKey = value;
        }
    }

    public string AccountId
    {
        get
        {
            return accountId;
        }
        set
        {
            accountId = value;
        }
    }

    public int Depth
    {
        get
        {
            return depth;
        }
        set
        {
            depth = value;
        }
    }

    public bool IsActive
    {
        get
        {
            return isActive;
        }
        set
        {
            isActive = value;
        }
    }

    public int RateIntervalMs
    {
        get
        {
            return rateIntervalMs;
        }
        set
        {
            rateIntervalMs = value;
        }
    }

    public ConnectionStatus ConnectionState
    {
        get
        {
            return connectionStatus;
        }
        set
        {
            connectionStatus = value;
        }
    }

    public string LastBody
    {
        get
        {
            return lastBody;
        }
        set
        {
            lastBody = value;
        }
    }

    public ItemList Items
    {
        get
        {
            return items;
        }
        set
        {
            items = value;
        }
    }

    public List<string> LogLines
    {
        get
        {
            return logLines;
        }
        set
        {
            logLines = value;
        }
    }

    public List<Order> Orders
    {
        get
        {
            return orders;
        }
        set
        {
            orders = value;
        }
    }

    public event QuoteHandler QuoteReceived;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// The newest entry goes to index 0, so LogLines reads newest first. Each entry is a timestamp
    /// in a table-defined format, a table separator, then the message. LogLines must be non-null,
    /// which Initialize ensures when it is unset.
    /// </summary>
    public void Log(string message)
    {
        string text = DateTime.Now.ToString(StringTable.ye(-473043968));
        LogLines.Insert(0, text + StringTable.ye(-473043713) + message);
    }

    /// <summary>
    /// Disposes the rate gate now. It suppresses finalization because nothing is left for the
    /// finalizer to release.
    /// </summary>
    public void Dispose20()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing false (the finalizer path), the gate is only dropped and not disposed, since
    /// it may already have been finalized. A second call does nothing, because Limiter is null by
    /// then.
    /// </summary>
    protected void ReleaseResources(bool disposing)
    {
        if (disposing)
        {
            Limiter?.Dispose();
        }
        Limiter = null;
    }

    ~TradeGateway()
    {
        ReleaseResources(disposing: false);
    }

    /// <summary>
    /// Each read recomputes whole milliseconds since the epoch in UTC, stores them in nonce and
    /// returns them as decimal text. For example, 1.5 s after the epoch it gives "1500". Two reads
    /// within the same millisecond give the same text. The setter ignores its value.
    /// </summary>
    public string NonceTimestamp
    {
        get
        {
            nonce = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
            return nonce.ToString();
        }
        set
        {
        }
    }

    /// <summary>
    /// RateIntervalMs must already be set, because the gate is built from its current value. Items
    /// and LogLines set earlier are kept, but Orders is always replaced, so a second call forgets
    /// every tracked order.
    /// </summary>
    public void Initialize()
    {
        ConnectionState = ConnectionStatus.DISCONNECTED;
        Limiter = new RateGate(1, TimeSpan.FromMilliseconds(RateIntervalMs));
        if (Items == null)
        {
            Items = new ItemList();
        }
        if (LogLines == null)
        {
            LogLines = new List<string>();
        }
        Orders = new List<Order>();
    }

    /// <summary>
    /// Removes a tracked order by index under SyncRoot. An out-of-range index is silently
    /// ignored.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (SyncRoot)
        {
            try
            {
                Orders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// For each instrument, the book is fetched without a request body or signature. Its bids and
    /// asks are rebuilt as Point2D levels (X price, Y size, label the level index). The quote
    /// fields change and QuoteReceived fires only when the top level moves. A failed request for
    /// one instrument is logged and the loop goes on to the next.
    /// </summary>
    public void PollDepth()
    {
        string uid = string.Empty;
        string url = string.Empty;
        string method = StringTable.ye(-473043740);
        for (int i = 0; i < Items.Count; i++)
        {
            url = BaseUrl + StringTable.ye(-473043734) + Items[i].Name + StringTable.ye(-473043749) + Depth.ToString() + StringTable.ye(-473043778) + Depth.ToString();
            Instrument instrument = Items[i];
            uid = string.Empty;
            method = StringTable.ye(-473043740);
            // These ServicePointManager settings are process-wide. They are reapplied before every
            // request, so each call gets TLS 1.0 to 1.2 and no 100-continue handshake.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, uid, null, method, StringTable.ye(-473042113), string.Empty, out string result, out HttpStatusCode statusCode, out string extra, string.Empty);
            // Success needs both an OK status and a body different from a fixed table string.
            // Every request in this class applies the same two-part test.
            if (statusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
            {
                try
                {
                    JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
                    JsonArray jsonArray = jsonObject[StringTable.ye(-473043824)] as JsonArray;
                    // The second array is read with the same key PlaceOrder uses for sell orders,
                    // and its levels become Asks.
                    JsonArray jsonArray2 = jsonObject[StringTable.ye(-473043834)] as JsonArray;
                    instrument.bidBook.Bids.Clear();
                    instrument.bidBook.Asks.Clear();
                    // Exactly Depth levels are read per side. If the reply holds fewer, the index
                    // throws and the catch below logs it. Bids may then already be rebuilt while
                    // Asks is left empty or part-filled.
                    for (int j = 0; j < Depth; j++)
                    {
                        JsonObject jsonObject2 = (JsonObject)jsonArray[j];
                        Point2D value = new Point2D(double.Parse(jsonObject2[StringTable.ye(-473043827)].ToString()), double.Parse(jsonObject2[StringTable.ye(-473043599)].ToString()), j.ToString());
                        instrument.bidBook.Bids.Add(value);
                    }
                    for (int j = 0; j < Depth; j++)
                    {
                        JsonObject jsonObject3 = (JsonObject)jsonArray2[j];
                        Point2D value2 = new Point2D(double.Parse(jsonObject3[StringTable.ye(-473043827)].ToString()), double.Parse(jsonObject3[StringTable.ye(-473043599)].ToString()), j.ToString());
                        instrument.bidBook.Asks.Add(value2);
                    }
                    double d7 = instrument.bidBook.Bids[0].X;
                    double d8 = instrument.bidBook.Asks[0].X;
                    double d9 = instrument.bidBook.Bids[0].Y;
                    double d10 = instrument.bidBook.Asks[0].Y;
                    // Prices count as changed when they differ by more than one unit in the digit
                    // after the instrument's precision; NumDigits 2 gives a threshold of 0.001.
                    // Sizes count as changed beyond 1E-06. A change in any of the four updates all
                    // of them and stamps both times.
                    if (Math.Abs(instrument.bidPrice - d7) > Math.Pow(10.0, -(instrument.NumDigits + 1)) || Math.Abs(instrument.askPrice - d8) > Math.Pow(10.0, -(instrument.NumDigits + 1)) || Math.Abs(instrument.askSize - d10) > 1E-06 || Math.Abs(instrument.bidSize - d9) > 1E-06)
                    {
                        instrument.bidPrice = d7;
                        instrument.askPrice = d8;
                        instrument.askSize = d10;
                        instrument.bidSize = d9;
                        instrument.bidTime = DateTime.Now;
                        instrument.askTime = DateTime.Now;
                        QuoteReceived?.Invoke(this, instrument);
                    }
                }
                catch (Exception ex)
                {
                    Log(string.Format(StringTable.ye(-473043614), ex.Message));
                }
                continue;
            }
            // Reached only on a failed request. It logs the status, a segment
            // Hashing.ExtractSegment takes from the body, and the extra text returned with it.
            Log(string.Format(StringTable.ye(-473043644), statusCode, Hashing.ExtractSegment(result), extra));
        }
    }

    /// <summary>
    /// Returns the body as given. The signed text is KeyId followed by this value, and a null body
    /// adds nothing, since concatenating null yields the other operand.
    /// </summary>
    private string FormatBody(string body)
    {
        return body;
    }

    /// <summary>
    /// Never throws. A failure while building the request gives ExpectationFailed and a fixed table
    /// string. An HTTP error reply gives the server's status and body. Any other failure gives
    /// ExpectationFailed and the exception message. A completed response is reported as OK whatever
    /// its actual 2xx code.
    /// </summary>
    public void SendRequest(string baseUrl, string path, string body, string method, out string result, out HttpStatusCode statusCode)
    {
        HttpWebRequest httpWebRequest = null;
        string url = baseUrl + path;
        try
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.UserAgent = StringTable.ye(-473042057);
            httpWebRequest.ContentType = StringTable.ye(-473042113);
            httpWebRequest.Method = method;
            // A reply that does not come within 100 s fails the request instead of blocking.
            httpWebRequest.Timeout = 100000;
            httpWebRequest.Proxy = null;
            // The nonce is read once per request and sent as a header, but it is not part of the
            // signed text, which is KeyId plus body.
            string @string = NonceTimestamp;
            string text = KeyId + FormatBody(body);
            // The signature is what Hashing.HmacSha256Hex returns for the signed text keyed with
            // ApiKey. It goes in the second header beside KeyId and the nonce.
            string value = Hashing.HmacSha256Hex(text, ApiKey);
            if (body != null)
            {
                // ContentLength is the UTF-8 byte count, not the character count; "é" is 2 bytes.
                // The StreamWriter below also writes UTF-8 without a byte-order mark, so the
                // declared length and the bytes sent agree.
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                httpWebRequest.ContentLength = bytes.Length;
            }
            httpWebRequest.Headers.Add(StringTable.ye(-473043712), KeyId);
            httpWebRequest.Headers.Add(StringTable.ye(-473043468), value);
            httpWebRequest.Headers.Add(StringTable.ye(-473043463), @string);
        }
        catch (Exception)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            result = StringTable.ye(-473042166);
            return;
        }
        try
        {
            // GET calls pass a null body, so no request stream is opened for them.
            if (body != null)
            {
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(body);
                }
            }
            // GetResponse throws WebException for non-success statuses, so error replies reach the
            // catch below rather than this line.
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream responseStream = httpWebResponse.GetResponseStream();
            result = new StreamReader(responseStream).ReadToEnd();
            responseStream.Close();
            httpWebResponse.Close();
            statusCode = HttpStatusCode.OK;
        }
        catch (WebException ex)
        {
            // A response object here means the server answered with an error status. Its body is
            // returned as result so callers can log the exchange's own message.
            if (ex.Response != null)
            {
                string text2 = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                ex.Response.Close();
                result = text2;
            }
            else
            {
                statusCode = HttpStatusCode.ExpectationFailed;
                result = ex.Message;
            }
        }
        catch (Exception ex2)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            result = ex2.Message;
        }
    }

    /// <summary>
    /// Each tracked order is queried by the exchange identifier PlaceOrder stored in Account. Any
    /// exception, such as a missing field or bad number, logs the stack trace and ends the whole
    /// pass; the orders not yet reached are polled on the next call.
    /// </summary>
    public void PollOrders()
    {
        try
        {
            if (Orders.Count < 1)
            {
                return;
            }
            string text = null;
            for (int num = 0; num < Orders.Count; num++)
            {
                Order oi = Orders[num];
                string uid = BaseUrl;
                // The body is null, so this is sent as a GET, and the signature covers KeyId
                // alone.
                SendRequest(uid, StringTable.ye(-473043477) + oi.Account + StringTable.ye(-473039635), text, StringTable.ye(-473043740), out var result, out var statusCode);
                if (statusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
                {
                    // RemoveOrderAt takes SyncRoot, so the order may have been removed from another
                    // thread while the request was in flight. In that case the rest of this pass
                    // is abandoned and nothing is reported for a stale order.
                    if (Orders.IndexOf(oi) < 0)
                    {
                        return;
                    }
                    JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
                    // The raw text is searched for a marker first, and the error field is read
                    // only when the marker is found. A reply with both is treated as a
                    // cancellation.
                    int num2 = result.IndexOf(StringTable.ye(-473043492));
                    if (num2 >= 0)
                    {
                        object value = jsonObject[StringTable.ye(-473042889)];
                        if (value != null)
                        {
                            Log(string.Format(StringTable.ye(-473043505), oi.Account, result));
                            oi.Status = ordStatus.CANCELED;
                            OrderUpdated?.Invoke(this, oi);
                            RemoveOrderAt(Orders.IndexOf(oi));
                            num = 0;
                            continue;
                        }
                    }
                    // The status field is parsed as an integer. If the field is absent, ToString
                    // on null throws and the outer catch ends the pass. Status 1 leaves the order
                    // tracked for the next poll.
                    int num3 = int.Parse(jsonObject[StringTable.ye(-473042878)].ToString());
                    if (num3 == 1)
                    {
                        continue;
                    }
                    double num4;
                    if (num3 == 2)
                    {
                        // Status 2 sums notional and quantity over the fills array. For fills (10,
                        // 2) and (12, 1): notional 32, quantity 3, and the reported average price
                        // 32/3 ≈ 10.667.
                        double num5 = 0.0;
                        num4 = 0.0;
                        if (jsonObject[StringTable.ye(-473043555)] != null)
                        {
                            JsonArray jsonArray = (JsonArray)jsonObject[StringTable.ye(-473043555)];
                            for (int j = 0; j < jsonArray.Count; j++)
                            {
                                JsonObject jsonObject2 = (JsonObject)jsonArray[j];
                                num4 += double.Parse(jsonObject2[StringTable.ye(-473043827)].ToString()) * double.Parse(jsonObject2[StringTable.ye(-473043599)].ToString());
                                num5 += double.Parse(jsonObject2[StringTable.ye(-473043599)].ToString());
                            }
                            // The partial-fill report is a separate Order built from the tracked
                            // one. Its quantity is the filled total minus the tracked order's Swap
                            // value, and num7 is the ordered quantity left over. The tracked order
                            // itself is then reported cancelled and removed, with or without
                            // fills.
                            Order id2 = new Order(oi);
                            id2.Status = ordStatus.PARTIALY_FILLED;
                            id2.Quantity = num5 - oi.Swap;
                            id2.FillPrice = num4 / num5;
                            double num7 = oi.Quantity - id2.Quantity;
                            Log(string.Format(StringTable.ye(-473043570), id2.Quantity.ToString(StringTable.ye(-473039827)), oi.Quantity.ToString(StringTable.ye(-473039827)), oi.Account, id2.FillPrice.ToString(StringTable.ye(-473044433)), num7.ToString(StringTable.ye(-473039827)), result));
                            OrderUpdated?.Invoke(this, id2);
                        }
                        Log(string.Format(StringTable.ye(-473043505), oi.Account, result));
                        oi.Status = ordStatus.CANCELED;
                        OrderUpdated?.Invoke(this, oi);
                        RemoveOrderAt(Orders.IndexOf(oi));
                        num = 0;
                    }
                    if (num3 == 3)
                    {
                        num4 = 0.0;
                        if (jsonObject[StringTable.ye(-473043555)] != null)
                        {
                            JsonArray jsonArray = (JsonArray)jsonObject[StringTable.ye(-473043555)];
                            for (int j = 0; j < jsonArray.Count; j++)
                            {
                                JsonObject jsonObject3 = (JsonObject)jsonArray[j];
                                num4 += double.Parse(jsonObject3[StringTable.ye(-473043827)].ToString()) * double.Parse(jsonObject3[StringTable.ye(-473043599)].ToString());
                            }
                        }
                        else
                        {
                            // With no fills array, the top-level price times the ordered quantity is
                            // the notional, so the division below gives that price back.
                            num4 = double.Parse(jsonObject[StringTable.ye(-473043827)].ToString()) * oi.Quantity;
                        }
                        // The notional is divided by the ordered quantity, not by the summed fill
                        // quantities. With an order of 3 and the fills above, the price is 32/3
                        // again; fills totalling other than the ordered quantity shift this
                        // average.
                        double num8 = num4 / oi.Quantity;
                        oi.FillPrice = num8;
                        oi.Status = ordStatus.FILLED;
                        Log(string.Format(StringTable.ye(-473044460), oi.Account, oi.FillPrice.ToString(StringTable.ye(-473044433))));
                        OrderUpdated?.Invoke(this, oi);
                        RemoveOrderAt(Orders.IndexOf(oi));
                        num = 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log(StringTable.ye(-473044228) + ex.StackTrace);
        }
    }

    /// <summary>
    /// Returns false for every order without inspecting it.
    /// </summary>
    public bool IsSimulated(Order order)
    {
        return false;
    }

    /// <summary>
    /// Returns true for every order without inspecting it.
    /// </summary>
    public bool IsCancelable(Order order)
    {
        return true;
    }

    /// <summary>
    /// Builds a form body from a table template using quantity, venue, price and a side string,
    /// then sends it with the same method string CancelOrder and RequestWithdrawal use. The order
    /// passed in is updated in place and reported through OrderUpdated whatever the outcome. Only
    /// on acceptance is a new Order built from it added to Orders for PollOrders to track.
    /// </summary>
    public bool PlaceOrder(Order order)
    {
        Log(StringTable.ye(-473044287) + order.ToString());
        string uid = BaseUrl;
        // Sell orders use one side string, and every other side uses the other.
        string text = order.Side == ordSide.SELL ? StringTable.ye(-473043834) : StringTable.ye(-473043824);
        double text2 = order.Quantity;
        string value = text2.ToString(StringTable.ye(-473044433));
        text2 = order.RequestedPrice;
        string value2 = text2.ToString(StringTable.ye(-473044294));
        string value3 = order.Venue;
        // Limit orders replace RequestedPrice with LimitPrice, formatted with a different table
        // format than the one used for other order types.
        if (order.OrderType == ordType.LIMIT)
        {
            text2 = order.LimitPrice;
            value2 = text2.ToString(StringTable.ye(-473039827));
        }
        string body = string.Format(StringTable.ye(-473044312), value, value3, value2, text);
        Log(StringTable.ye(-473044099) + body);
        SendRequest(uid, StringTable.ye(-473043477), body, StringTable.ye(-473042169), out var result, out var statusCode);
        if (statusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
        {
            Log(StringTable.ye(-473044134) + result);
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
                // Failures while reading the error field are swallowed, so the reply is still read
                // as an acceptance. Only a failure reading the id field below turns it into a
                // rejection.
                try
                {
                    object value4 = jsonObject[StringTable.ye(-473042889)];
                    if (value4 != null)
                    {
                        Log(string.Format(StringTable.ye(-473044163), value4.ToString()));
                        order.Note = value4.ToString();
                        order.Status = ordStatus.REJECTED;
                        OrderUpdated?.Invoke(this, order);
                        return false;
                    }
                }
                catch (Exception)
                {
                }
                // The exchange's order identifier is kept in Account. PollOrders and CancelOrder
                // later address the order by this value.
                order.Account = jsonObject[StringTable.ye(-473044196)].ToString();
                Log(string.Format(StringTable.ye(-473044222), order.Account));
                order.Status = ordStatus.OPENED;
                OrderUpdated?.Invoke(this, order);
                // OrderUpdated has already fired before the order joins Orders. A handler that
                // looks in Orders during that event will not find it yet.
                Orders.Add(new Order(order));
                return true;
            }
            catch (Exception ex)
            {
                Log(StringTable.ye(-473043993) + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                return false;
            }
        }
        // For a failed request, the raw response text becomes the order's Note so the exchange's
        // reason travels with the rejection.
        order.Note = result;
        order.Status = ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format(StringTable.ye(-473044045), statusCode.ToString(), result));
        return false;
    }

    /// <summary>
    /// Sends a cancel addressed by Account. A successful request only logs; the cancelled status
    /// arrives later through PollOrders. A failed request reports CANCEL_REJECTED and leaves the
    /// order tracked.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        Log(StringTable.ye(-473044082) + order.Account);
        int num = 0;
        // Every tracked order with the same Account is flagged IsHedged before the request is
        // sent. The flag stays set even if the cancel then fails.
        while (num < Orders.Count)
        {
            if (Orders[num].Account == order.Account)
            {
                Orders[num].IsHedged = true;
            }
            num++;
        }
        string uid = BaseUrl;
        string body = StringTable.ye(-473044871) + order.Account;
        SendRequest(uid, StringTable.ye(-473044886), body, StringTable.ye(-473042169), out var result, out var out4);
        if (out4 == HttpStatusCode.OK && result != StringTable.ye(-473043796))
        {
            Log(string.Format(StringTable.ye(-473044922), order.Account, result));
        }
        else
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            OrderUpdated?.Invoke(this, order);
            Log(string.Format(StringTable.ye(-473044963), order.Account, out4.ToString(), result));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Expects a JSON array of balance objects. With a symbols list, each element whose asset field
    /// equals a listed symbol is added. Without a list, only entries whose amount parses above zero
    /// are added. Amounts are stored as the received text. A failed request leaves the dictionary
    /// untouched; parse errors and duplicate keys from Dictionary.Add reach the caller.
    /// </summary>
    public void GetBalances(List<string> symbols, Dictionary<string, string> balances)
    {
        string text = BaseUrl;
        SendRequest(text, StringTable.ye(-473044784), null, StringTable.ye(-473043740), out var result, out var out4);
        if (out4 == HttpStatusCode.OK && result != StringTable.ye(-473043796))
        {
            JsonArray jsonArray = (JsonArray)JsonConvert.Import(result);
            if (symbols != null)
            {
                foreach (string text2 in symbols)
                {
                    for (int i = 0; i < jsonArray.Length; i++)
                    {
                        JsonObject jsonObject = (JsonObject)jsonArray[i];
                        if (jsonObject[StringTable.ye(-473044798)].ToString() == text2)
                        {
                            balances.Add(jsonObject[StringTable.ye(-473044798)].ToString(), jsonObject[StringTable.ye(-473044811)].ToString());
                        }
                    }
                }
                return;
            }
            for (int i = 0; i < jsonArray.Length; i++)
            {
                JsonObject jsonObject2 = (JsonObject)jsonArray[i];
                double amount = double.Parse(jsonObject2[StringTable.ye(-473044811)].ToString());
                if (amount > 0.0)
                {
                    balances.Add(jsonObject2[StringTable.ye(-473044798)].ToString(), jsonObject2[StringTable.ye(-473044811)].ToString());
                }
            }
        }
    }

    /// <summary>
    /// Always returns false and leaves positions unchanged.
    /// </summary>
    public bool GetPositions(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Returns the named field of the account object as text. It returns empty both when the field
    /// is missing and when the request fails, and only the failure is logged, so callers cannot
    /// tell the two apart.
    /// </summary>
    public string GetAccountField(string key)
    {
        string uid = BaseUrl;
        SendRequest(uid, StringTable.ye(-473044825), null, StringTable.ye(-473043740), out var result, out var statusCode);
        if (statusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
            if (jsonObject[key] == null)
            {
                return string.Empty;
            }
            return jsonObject[key].ToString();
        }
        Log(StringTable.ye(-473044840) + key + StringTable.ye(-473044632) + result);
        return string.Empty;
    }

    /// <summary>
    /// Posts currency, amount (in a table format) and address, and returns one field of the reply
    /// as text. If that field is missing, ToString on null throws to the caller. A failed request
    /// is logged and returns empty.
    /// </summary>
    public string RequestWithdrawal(string currency, double amount, string address)
    {
        string result;
        string value;
        string uid = BaseUrl;
        value = StringTable.ye(-473044648) + currency + StringTable.ye(-473044663) + amount.ToString(StringTable.ye(-473044680)) + StringTable.ye(-473044703) + address;
        SendRequest(uid, StringTable.ye(-473044719), value, StringTable.ye(-473042169), out result, out var out5);
        if (out5 == HttpStatusCode.OK && result != StringTable.ye(-473043796))
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
            return jsonObject[StringTable.ye(-473044736)].ToString();
        }
        Log(StringTable.ye(-473044493) + currency + StringTable.ye(-473044632) + result);
        return string.Empty;
    }

    public bool IsAvailable()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// GatewayBase members map onto differently named ones here. UpdateStatusInterval is
    /// RateIntervalMs, Passphrase is AccountId, WorkThreadsCount is Depth, OpenAccessKeysForChannel
    /// is IsActive and AccountBalance is LogLines. Setting them through GatewayBase changes those
    /// values.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return SessionType; } set { SessionType = value; } }
    int GatewayBase.UpdateStatusInterval { get { return RateIntervalMs; } set { RateIntervalMs = value; } }
    string GatewayBase.PublicKey { get { return KeyId; } set { KeyId = value; } }
    string GatewayBase.ApiSecret { get { return ApiKey; } set { ApiKey = value; } }
    string GatewayBase.Passphrase { get { return AccountId; } set { AccountId = value; } }
    int GatewayBase.WorkThreadsCount { get { return Depth; } set { Depth = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return IsActive; } set { IsActive = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectionState; } set { ConnectionState = value; } }
    ItemList GatewayBase.Instruments { get { return Items; } set { Items = value; } }
    List<string> GatewayBase.AccountBalance { get { return LogLines; } set { LogLines = value; } }

    /// <summary>
    /// Subscribing to UpdateTradesEventHandler receives quotes, and UpdateBookEventHandler receives
    /// order updates. StatusChanged is wired here but not raised by any method in this class.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteReceived += value; } remove { QuoteReceived -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    /// <summary>
    /// CreateWorkObject must run first, as Initialize does. Subscribe fills the settings dictionary
    /// with balances, and SimpleAPISendMarketOrder performs a withdrawal request, not an order.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { PollDepth(); }
    bool GatewayBase.StartTradeConnect() { return IsAvailable(); }
    void GatewayBase.UpdateOrderStatus() { PollOrders(); }
    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetAccountField(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return RequestWithdrawal(asset, amount, destination); }

    #endregion
}
