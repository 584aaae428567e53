/*
 * Wraps a signed HTTP trading API behind the GatewayBase interface: it places, polls and cancels
 * orders, reads balances and positions, and fetches a deposit address or requests a withdrawal.
 * Each operation builds a parameter dictionary and hands it to SendRequest. SendRequest adds the
 * API key and a time-based nonce, sorts the parameters and signs the query text with HMAC-SHA256
 * using the secret, then sends it either in the URL or as a hand-built JSON body, depending on the
 * method string. Initialize must run first, since it creates the rate gate, the message log and
 * the order list. PlaceOrder copies accepted orders into Orders, and PollOrders later queries each
 * one, raises OrderUpdated when it is filled or canceled, and removes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using Newtonsoft;
using Newtonsoft.Json;
using PennedObjects.RateLimiting;

using System.IO;
using System.Net.Security;

internal sealed class HttpTradingClient : GatewayBase
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private FXCommonObjects.SessionQualifier qualifier;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string apiKey;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string apiSecret;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string accountName;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int requestTimeout;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int rateLimitInterval;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private FXCommonObjects.ConnectionStatus status;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string lastMessage;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ItemList items;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private System.Collections.Generic.List<string> messages;
    /// <summary>
    /// Created in Initialize with one permit per RateLimitInterval milliseconds, and disposed by
    /// Shutdown or the finalizer. It is public, so callers can reach it directly.
    /// </summary>
    public PennedObjects.RateLimiting.RateGate RateLimiter;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<Order> orders;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool enabled = false;
    /// <summary>
    /// Lock object taken only by RemoveOrderAt; the other reads and writes of Orders in this class
    /// do not take it.
    /// </summary>
    public object syncRoot = new object();
    /// <summary>
    /// DateTime subtraction ignores Kind, so UtcNow minus this unspecified-kind value gives the
    /// time since 1970 UTC.
    /// </summary>
    private System.DateTime epoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Holds the value most recently issued by Nonce and is overwritten on every read of it.
    /// </summary>
    private ulong lastNonce = 0;
    public FXCommonObjects.SessionQualifier Qualifier
    {
        get
        {
            return this.qualifier;
        }
        set
        {
            this.qualifier = value;
        }
    }
    /// <summary>
    /// The getter always returns a fixed StringTable value and the setter discards its input, so
    /// assigning BaseUrl has no effect on any request URL.
    /// </summary>
    public string BaseUrl
    {
        get
        {
            return StringTable.Get(-473052944);
        }
        set
        {
        }
    }
    public string ApiKey
    {
        get
        {
            return this.apiKey;
        }
        set
        {
            this.apiKey = value;
        }
    }
    public string ApiSecret
    {
        get
        {
            return this.apiSecret;
        }
        set
        {
            this.apiSecret = value;
        }
    }
    public string AccountName
    {
        get
        {
            return this.accountName;
        }
        set
        {
            this.accountName = value;
        }
    }
    public int RequestTimeout
    {
        get
        {
            return this.requestTimeout;
        }
        set
        {
            this.requestTimeout = value;
        }
    }
    public bool Enabled
    {
        get
        {
            return this.enabled;
        }
        set
        {
            this.enabled = value;
        }
    }
    public int RateLimitInterval
    {
        get
        {
            return this.rateLimitInterval;
        }
        set
        {
            this.rateLimitInterval = value;
        }
    }
    public FXCommonObjects.ConnectionStatus Status
    {
        get
        {
            return this.status;
        }
        set
        {
            this.status = value;
        }
    }
    public string GetLastMessage()
    {
        return this.lastMessage;
    }
    public void SetLastMessage(string message)
    {
        this.lastMessage = message;
    }
    public ItemList Items
    {
        get
        {
            return this.items;
        }
        set
        {
            this.items = value;
        }
    }
    /// <summary>
    /// Newest-first log lines written by Log; GatewayBase exposes this list as AccountBalance.
    /// </summary>
    public System.Collections.Generic.List<string> Messages
    {
        get
        {
            return this.messages;
        }
        set
        {
            this.messages = value;
        }
    }


    /// <summary>
    /// Orders accepted by PlaceOrder that still await a fill or cancel. Initialize replaces this
    /// with a new empty list every time it runs.
    /// </summary>
    public List<Order> Orders
    {
        get
        {
            return this.orders;
        }
        set
        {
            this.orders = value;
        }
    }


    public event QuoteHandler QuoteReceived;
    public event OrderUpdatedHandler OrderUpdated;
    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Prefixes a formatted local timestamp and a separator, then inserts at index 0 so the newest
    /// entry comes first. Any exception is swallowed, for example Messages being null before
    /// Initialize, so logging never throws to the caller.
    /// </summary>
    public void Log(string message)
    {
        try
        {
            string text = DateTime.Now.ToString(StringTable.Get(-473043968));
            this.Messages.Insert(0, text + StringTable.Get(-473043713) + message);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Releases the rate gate and suppresses finalization, since the finalizer would have nothing
    /// left to do.
    /// </summary>
    public void Shutdown()
    {
        this.Dispose2(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing true the rate gate is disposed. From the finalizer (false) only the reference
    /// is cleared, because another managed object may already have been finalized at that point.
    /// </summary>
    protected void Dispose2(bool disposing)
    {
        if (disposing)
        {
            if (this.RateLimiter != null)
            {
                this.RateLimiter.Dispose();
            }
        }
        this.RateLimiter = null;
    }
    ~HttpTradingClient()
    {
        this.Dispose2(false);
    }
    /// <summary>
    /// Each read returns whole milliseconds since 1970 UTC as text; 1500.7 ms after the epoch casts
    /// down to "1500". Two reads in the same millisecond return the same value, and the setter
    /// ignores its input.
    /// </summary>
    public string Nonce
    {
        get
        {
            this.lastNonce = (ulong)((DateTime.UtcNow - this.epoch).TotalMilliseconds);
            return this.lastNonce.ToString();
        }
        set
        {
        }
    }

    /// <summary>
    /// Set RateLimitInterval before calling, since the gate is built from it here. Existing Items
    /// and Messages are kept, but Orders always starts empty, so any order tracked earlier is no
    /// longer polled.
    /// </summary>
    public void Initialize()
    {
        this.Status = ConnectionStatus.DISCONNECTED;
        this.RateLimiter = new RateGate(1, TimeSpan.FromMilliseconds((double)this.RateLimitInterval));
        if (this.Items == null)
        {
            this.Items = new ItemList();
        }
        if (this.Messages == null)
        {
            this.Messages = new System.Collections.Generic.List<string>();
        }

        this.Orders = new List<Order>();
    }

    /// <summary>
    /// An out-of-range index throws ArgumentOutOfRangeException, and the catch swallows it, so
    /// nothing is removed. This includes -1 from IndexOf on an order that is already gone.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (this.syncRoot)
        {
            try
            {
                this.Orders.RemoveAt(index);
            }
            catch (Exception ex)
            {
            }
        }
    }

    public void Start()
    {
    }
    /// <summary>
    /// Returns a new dictionary, filled by adding the keys in ascending order under the default
    /// string comparer; the caller's dictionary is left unchanged. The query string and the JSON
    /// body are both built by enumerating this result, so the signed text follows that key order.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> SortParameters(System.Collections.Generic.Dictionary<string, string> parameters)
    {
        System.Collections.Generic.Dictionary<string, string> result = (from f in parameters.Keys
                                                                        orderby f
                                                                        select f).ToDictionary((string fx) => fx, (string fx) => parameters[fx]);
        return result;
    }
    /// <summary>
    /// Keys are written as they are and only values are URL-encoded. Substring(1) drops the first
    /// character of the joined text. An empty dictionary yields an empty string, where Substring(1)
    /// throws, and the catch turns that into an empty result. A null dictionary also gives an empty
    /// string.
    /// </summary>
    private string BuildQueryString(System.Collections.Generic.Dictionary<string, string> parameters)
    {
        string result;
        if (parameters == null)
        {
            result = string.Empty;
        }
        else
        {
            parameters = this.SortParameters(parameters);
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (System.Collections.Generic.KeyValuePair<string, string> current in parameters)
            {
                stringBuilder.Append(string.Format(StringTable.Get(-473045476), current.Key, WebUtility.UrlEncode(current.Value)));
            }
            try
            {
                result = stringBuilder.ToString().Substring(1);
            }
            catch (Exception ex)
            {

                result = string.Empty;
            }
        }
        return result;
    }
    /// <summary>
    /// Values are inserted verbatim, without JSON escaping, so callers wrap text values in the same
    /// StringTable delimiter on both sides and pass numbers bare. The signature is added last
    /// inside the braces, wrapped in that same delimiter. A null dictionary gives an empty body.
    /// </summary>
    private string BuildJsonBody(System.Collections.Generic.Dictionary<string, string> parameters, string signature)
    {
        string result;
        if (parameters == null)
        {
            result = string.Empty;
        }
        else
        {
            parameters = this.SortParameters(parameters);
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append('{');
            foreach (System.Collections.Generic.KeyValuePair<string, string> current in parameters)
            {
                stringBuilder.Append(string.Format(StringTable.Get(-473052972), current.Key, current.Value));
            }
            stringBuilder.Append(StringTable.Get(-473052987) + signature + StringTable.Get(-473048518));
            stringBuilder.Append('}');
            try
            {
                result = stringBuilder.ToString();
            }
            catch (Exception ex)
            {
                result = string.Empty;
            }
        }
        return result;
    }
    /// <summary>
    /// Returns its result only through the out parameters. Setup failures give ExpectationFailed
    /// with a fixed text. A transport success gives OK with the body. An HTTP error gives the
    /// server's own status and error body. The caller's dictionary is changed by the key and nonce
    /// being added to it.
    /// </summary>
    public void SendRequest(string url, string path, System.Collections.Generic.Dictionary<string, string> parameters, string method, out string response, out HttpStatusCode statusCode)
    {
        HttpWebRequest httpWebRequest = null;
        response = string.Empty;
        string value = string.Empty;
        if (parameters == null)
        {
            parameters = new System.Collections.Generic.Dictionary<string, string>();
        }
        try
        {
            // The nonce is read once, so the value that is signed is the same value that is sent.
            string value2 = this.Nonce;
            // Add throws if the dictionary already holds either key, for example when the same
            // dictionary is passed in twice. The first catch below then reports ExpectationFailed
            // and no request is sent.
            parameters.Add(StringTable.Get(-473053004), this.ApiKey);
            parameters.Add(StringTable.Get(-473053018), value2);
            value = this.BuildQueryString(parameters);
            // Every occurrence of a fixed StringTable text is removed from the query before
            // hashing, so the signature covers the text without it.
            value = value.Replace(StringTable.Get(-473053034), string.Empty);
            // The signature is an HMAC-SHA256 keyed by the UTF-8 bytes of ApiSecret over the UTF-8
            // query text, then formatted as hex. A null secret throws here and is caught by the
            // setup catch.
            byte[] bytes = Hashing.HmacSha256Bytes(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(this.ApiSecret));
            string text = Hashing.ToHexFormatted(bytes);
            value = value + StringTable.Get(-473053028) + text;
            // In the body-sending branch, the key parameter is replaced by its delimited form and
            // the body is rebuilt as JSON. The signature is still the one computed over the query
            // text, which held the undelimited key.
            if (method == StringTable.Get(-473042169))
            {
                parameters.Remove(StringTable.Get(-473053004));
                parameters.Add(StringTable.Get(-473053004), string.Concat(new string[]
                {
                    StringTable.Get(-473048518),
                    this.ApiKey,
                    StringTable.Get(-473048518)
                }));
                value = this.BuildJsonBody(parameters, text);
            }
            // In the other branch, the signed query, with the signature appended, goes after the
            // URL instead of into a body.
            if (method == StringTable.Get(-473043740))
            {
                url = url + StringTable.Get(-473045294) + value;
            }
            httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.UserAgent = StringTable.Get(-473042057);
            httpWebRequest.Method = method;
            // A null proxy sends the request directly instead of through the system proxy
            // settings.
            httpWebRequest.Proxy = null;
            if (method == StringTable.Get(-473043740))
            {
                httpWebRequest.ContentType = StringTable.Get(-473042113);
            }
            else
            {
                httpWebRequest.ContentType = StringTable.Get(-473046715);
            }
        }
        catch (Exception ex)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            response = StringTable.Get(-473042166);
            return;
        }
        try
        {
            // ContentLength has to be set before GetRequestStream. The stream is disposed in
            // finally, so it is closed even if Write fails.
            if (method == StringTable.Get(-473042169))
            {
                byte[] bytes2 = Encoding.UTF8.GetBytes(value);
                httpWebRequest.ContentLength = (long)bytes2.Length;
                Stream requestStream = httpWebRequest.GetRequestStream();
                try
                {
                    requestStream.Write(bytes2, 0, bytes2.Length);
                }
                finally
                {
                    if (requestStream != null)
                    {
                        requestStream.Dispose();
                    }
                }
            }
            // Any response that GetResponse returns without throwing is reported as OK, whatever
            // its actual 2xx code was.
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream responseStream = httpWebResponse.GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream);
            response = streamReader.ReadToEnd();
            responseStream.Close();
            httpWebResponse.Close();
            statusCode = HttpStatusCode.OK;
        }
        catch (WebException ex)
        {
            // A WebException that carries a Response is an HTTP error, so its body and real status
            // are returned. Without one, for example on a timeout or a name-resolution failure,
            // the exception message is returned with ExpectationFailed.
            if (ex.Response != null)
            {
                StreamReader streamReader2 = new StreamReader(ex.Response.GetResponseStream());
                string text2 = streamReader2.ReadToEnd();
                statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                streamReader2.Close();
                ex.Response.Close();
                response = text2;
            }
            else
            {
                statusCode = HttpStatusCode.ExpectationFailed;
                response = ex.Message;
            }
        }
        catch (Exception ex2)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            response = ex2.Message;
        }
    }
    /// <summary>
    /// Order.Account holds the identifier that PlaceOrder stored from the exchange's reply, and it
    /// is sent as the lookup key. One pass of the outer try wraps the whole loop, so any parse or
    /// cast failure ends polling for the remaining orders and logs only the stack trace.
    /// </summary>
    public void PollOrders()
    {
        try
        {
            if (this.Orders.Count >= 1)
            {
                for (int i = 0; i < this.Orders.Count; i++)
                {
                    Order order = this.Orders[i];
                    System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
                    dictionary.Add(StringTable.Get(-473047870), string.Concat(new string[]
                    {
                        StringTable.Get(-473048518),
                        order.Account,
                        StringTable.Get(-473048518)
                    }));
                    string text = StringTable.Get(-473053055);
                    string url = this.BaseUrl + text;
                    string text2 = string.Empty;
                    HttpStatusCode httpStatusCode = HttpStatusCode.NotFound;
                    this.SendRequest(url, text, dictionary, StringTable.Get(-473043740), out text2, out httpStatusCode);
                    // A reply counts only when the status is OK and the body differs from a fixed
                    // StringTable text, the same test that every other request in this class uses.
                    if (httpStatusCode == HttpStatusCode.OK && text2 != StringTable.Get(-473043796))
                    {
                        // Skips an order that has left Orders by the time its reply is handled.
                        if (this.Orders.IndexOf(order) < 0)
                        {
                            continue;
                        }
                        // A reply that is not a JSON object throws InvalidCastException here,
                        // which ends the pass through the outer catch.
                        JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(text2);
                        if (jsonObject == null)
                        {
                            continue;
                        }
                        // A missing field makes ToString throw NullReferenceException, which also
                        // ends the pass.
                        string text3 = jsonObject[StringTable.Get(-473052828)].ToString();
                        string text4 = jsonObject[StringTable.Get(-473052841)].ToString();
                        if (text3 != StringTable.Get(-473045457))
                        {
                            continue;
                        }
                        JsonObject jsonObject2 = (JsonObject)jsonObject[StringTable.Get(-473049105)];
                        JsonArray jsonArray = (JsonArray)jsonObject2[StringTable.Get(-473046322)];
                        if (jsonArray == null || jsonArray.Length == 0)
                        {
                            continue;
                        }
                        // Only the first entry of the returned array is inspected. Its state value
                        // decides the outcome: one value leaves the order tracked, one marks it
                        // CANCELED and one marks it FILLED.
                        JsonObject jsonObject3 = (JsonObject)jsonArray[0];
                        string text5 = jsonObject3[StringTable.Get(-473052839)].ToString();
                        if (text5 == StringTable.Get(-473052876))
                        {
                            continue;
                        }
                        if (text5 == StringTable.Get(-473052870))
                        {
                            this.Log(string.Format(StringTable.Get(-473043505), order.Account, text2));
                            order.Status = ordStatus.CANCELED;
                            if (this.OrderUpdated != null)
                            {
                                this.OrderUpdated(this, order);
                            }
                            // The resolved order is found again by IndexOf before removal.
                            // Resetting i makes the loop re-read Orders.Count after the list has
                            // shrunk.
                            this.RemoveOrderAt(this.Orders.IndexOf(order));
                            i = 0;
                        }
                        if (text5 == StringTable.Get(-473049655))
                        {
                            // The fill price prefers one field and falls back to the field that
                            // PlaceOrder sends the limit price under. If neither is present,
                            // FillPrice keeps its earlier value.
                            if (jsonObject3[StringTable.Get(-473052886)] != null)
                            {
                                // double.Parse uses the current culture, so the decimal separator
                                // it accepts follows the machine settings.
                                order.FillPrice = double.Parse(jsonObject3[StringTable.Get(-473052886)].ToString());
                            }
                            else
                            {
                                if (jsonObject3[StringTable.Get(-473043827)] != null)
                                {
                                    order.FillPrice = double.Parse(jsonObject3[StringTable.Get(-473043827)].ToString());
                                }
                            }
                            // The quantity is read back under the same key that PlaceOrder uses to
                            // send the amount.
                            if (jsonObject3[StringTable.Get(-473045198)] != null)
                            {
                                order.Quantity = double.Parse(jsonObject3[StringTable.Get(-473045198)].ToString());
                            }
                            order.Status = ordStatus.FILLED;
                            this.Log(string.Format(StringTable.Get(-473048258), order.Account, order.FillPrice.ToString(StringTable.Get(-473052924)), text2));
                            if (this.OrderUpdated != null)
                            {
                                this.OrderUpdated(this, order);
                            }
                            this.RemoveOrderAt(this.Orders.IndexOf(order));
                            i = 0;
                        }
                    }
                }
            }
        }
        catch (Exception ex2)
        {
            this.Log(StringTable.Get(-473044228) + ex2.StackTrace);
        }
    }
    /// <summary>
    /// Always returns false, whatever order is passed.
    /// </summary>
    public bool CanAmend(Order order)
    {
        return false;
    }
    /// <summary>
    /// Always returns false, whatever order is passed, even though CancelOrder exists.
    /// </summary>
    public bool CanCancel(Order order)
    {
        return false;
    }
    /// <summary>
    /// Sends side, venue, order type, amount and time in force, plus the price for limit orders
    /// only. Returns true only when the exchange replies with the expected result and message
    /// values. Every outcome raises OrderUpdated with the final status.
    /// </summary>
    public bool PlaceOrder(Order order)
    {
        this.Log(StringTable.Get(-473044287) + order.ToString());
        System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
        string text = StringTable.Get(-473052915);
        string url = this.BaseUrl + text;
        string value = order.Side == ordSide.SELL ? StringTable.Get(-473050542) : StringTable.Get(-473050516);
        dictionary.Add(StringTable.Get(-473052692), string.Concat(new string[]
        {
            StringTable.Get(-473048518),
            value,
            StringTable.Get(-473048518)
        }));
        dictionary.Add(StringTable.Get(-473045383), string.Concat(new string[]
        {
            StringTable.Get(-473048518),
            order.Venue,
            StringTable.Get(-473048518)
        }));
        // An empty Symbol is filled from Environment.TickCount. Symbol itself is not part of the
        // request.
        if (order.Symbol == string.Empty)
        {
            order.Symbol = Environment.TickCount.ToString();
        }
        string key = StringTable.Get(-473050535);
        string value2 = order.RequestedPrice.ToString(StringTable.Get(-473047997));
        // The amount is the notional value, rounded with banker's rounding. For example, Quantity
        // 0.5 at RequestedPrice 2001 gives 1000.5, which rounds to 1000. Simulated orders send the
        // raw Quantity instead.
        double num = Math.Round(order.Quantity * order.RequestedPrice, 0);
        bool isSimulated = order.IsSimulated;
        if (isSimulated)
        {
            num = order.Quantity;
        }
        string text2 = StringTable.Get(-473050550);
        // Limit orders recompute the amount from LimitPrice. A time in force other than the four
        // checked keeps the default, which is the same value that GTC maps to.
        if (order.OrderType == ordType.LIMIT)
        {
            key = StringTable.Get(-473050585);
            value2 = order.LimitPrice.ToString(StringTable.Get(-473047997));
            num = Math.Round(order.Quantity * order.LimitPrice, 0);
            if (order.TimeInForce == ordTimeInForce.FOK)
            {
                text2 = StringTable.Get(-473050581);
            }
            if (order.TimeInForce == ordTimeInForce.IOC)
            {
                text2 = StringTable.Get(-473050600);
            }
            if (order.TimeInForce == ordTimeInForce.GTC)
            {
                text2 = StringTable.Get(-473050550);
            }
            if (order.TimeInForce == ordTimeInForce.DAY)
            {
                text2 = StringTable.Get(-473050384);
            }
        }
        dictionary.Add(StringTable.Get(-473052717), string.Concat(new string[]
        {
            StringTable.Get(-473048518),
            key,
            StringTable.Get(-473048518)
        }));
        // The amount is formatted with a fixed format string and sent without the delimiter, so it
        // appears as a bare JSON number.
        dictionary.Add(StringTable.Get(-473045198), num.ToString(StringTable.Get(-473052736)));
        dictionary.Add(StringTable.Get(-473052727), string.Concat(new string[]
        {
            StringTable.Get(-473048518),
            text2,
            StringTable.Get(-473048518)
        }));
        if (order.OrderType == ordType.LIMIT)
        {
            dictionary.Add(StringTable.Get(-473043827), value2);
        }
        // string.Join on the key-value pairs writes each one in its "[key, value]" form, one per
        // line.
        this.Log(StringTable.Get(-473044099) + string.Join(Environment.NewLine, dictionary));
        string text3;
        HttpStatusCode httpStatusCode;
        this.SendRequest(url, text, dictionary, StringTable.Get(-473042169), out text3, out httpStatusCode);
        bool result;
        if (httpStatusCode == HttpStatusCode.OK && text3 != StringTable.Get(-473043796))
        {
            this.Log(StringTable.Get(-473044134) + text3);
            try
            {
                JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(text3);
                string text4 = jsonObject[StringTable.Get(-473052828)].ToString();
                string text5 = jsonObject[StringTable.Get(-473052841)].ToString();
                if (text4 == StringTable.Get(-473045457) && text5 == StringTable.Get(-473043886))
                {
                    JsonObject jsonObject2 = (JsonObject)jsonObject[StringTable.Get(-473049105)];
                    // The identifier returned by the exchange overwrites Account, and PollOrders
                    // and CancelOrder later use it to address the order.
                    order.Account = jsonObject2[StringTable.Get(-473047870)].ToString();
                    this.Log(string.Format(StringTable.Get(-473044222), order.Account));
                    order.Status = ordStatus.OPENED;
                    if (this.OrderUpdated != null)
                    {
                        this.OrderUpdated(this, order);
                    }
                    // A new Order built from order is tracked for polling, after order has already been
                    // marked OPENED and reported.
                    this.Orders.Add(new Order(order));
                    result = true;
                }
                else
                {
                    // On a reply that is valid but unsuccessful, the exchange's message text
                    // becomes the order's Note.
                    order.Note = text5;
                    order.Status = ordStatus.REJECTED;
                    if (this.OrderUpdated != null)
                    {
                        this.OrderUpdated(this, order);
                    }
                    this.Log(string.Format(StringTable.Get(-473045704), text5));
                    result = false;
                }
            }
            catch (Exception ex)
            {
                this.Log(StringTable.Get(-473043993) + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                if (this.OrderUpdated != null)
                {
                    this.OrderUpdated(this, order);
                }
                result = false;
            }
        }
        else
        {
            // On a transport or HTTP failure, the raw response or exception text is stored as the
            // Note.
            order.Note = text3;
            order.Status = ordStatus.REJECTED;
            if (this.OrderUpdated != null)
            {
                this.OrderUpdated(this, order);
            }
            this.Log(string.Format(StringTable.Get(-473044045), httpStatusCode.ToString(), text3));
            result = false;
        }
        return result;
    }
    /// <summary>
    /// Sends the venue and identifier. On success it only logs: status and Orders are left for
    /// PollOrders to update. An API-level refusal only logs and returns false, while an HTTP-level
    /// failure also sets CANCEL_REJECTED and raises OrderUpdated. Parse exceptions here are not
    /// caught and reach the caller.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
        this.Log(StringTable.Get(-473044082) + order.Account);
        // Every tracked order with a matching Account is flagged IsHedged before the request, so
        // the flag stays set even if the cancel fails.
        for (int i = 0; i < this.Orders.Count; i++)
        {
            if (this.Orders[i].Account == order.Account)
            {
                this.Orders[i].IsHedged = true;
            }
        }
        string text = StringTable.Get(-473052763);
        string url = this.BaseUrl + text;
        dictionary.Add(StringTable.Get(-473045383), string.Concat(new string[]
        {
            StringTable.Get(-473048518),
            order.Venue,
            StringTable.Get(-473048518)
        }));
        dictionary.Add(StringTable.Get(-473047870), string.Concat(new string[]
        {
            StringTable.Get(-473048518),
            order.Account,
            StringTable.Get(-473048518)
        }));
        string text2;
        HttpStatusCode httpStatusCode;
        this.SendRequest(url, text, dictionary, StringTable.Get(-473042169), out text2, out httpStatusCode);
        bool result;
        if (httpStatusCode == HttpStatusCode.OK && text2 != StringTable.Get(-473043796))
        {
            JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(text2);
            string text3 = jsonObject[StringTable.Get(-473052828)].ToString();
            string text4 = jsonObject[StringTable.Get(-473052841)].ToString();
            if (text3 == StringTable.Get(-473045457))
            {
                this.Log(string.Format(StringTable.Get(-473044922), order.Account, text2));
                result = true;
            }
            else
            {
                this.Log(string.Format(StringTable.Get(-473048916), order.Account, text2));
                result = false;
            }
        }
        else
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            if (this.OrderUpdated != null)
            {
                this.OrderUpdated(this, order);
            }
            this.Log(string.Format(StringTable.Get(-473044963), order.Account, httpStatusCode.ToString(), text2));
            result = false;
        }
        return result;
    }
    /// <summary>
    /// The currencies argument is not read. Each named entry under the reply's data object
    /// contributes one field, and only amounts above zero are added to balances as text, for
    /// example 0.25 gives "0.25". Add throws on a key already in balances, and the catch then
    /// silently stops, leaving balances partly filled. Failures in parsing before the try reach the
    /// caller.
    /// </summary>
    public void GetBalances(System.Collections.Generic.List<string> currencies, System.Collections.Generic.Dictionary<string, string> balances)
    {
        string text = this.BaseUrl + StringTable.Get(-473052796);
        string text2 = string.Empty;
        System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
        HttpStatusCode httpStatusCode = HttpStatusCode.NotFound;
        this.SendRequest(text, string.Empty, dictionary, StringTable.Get(-473043740), out text2, out httpStatusCode);
        if (httpStatusCode == HttpStatusCode.OK && text2 != StringTable.Get(-473043796))
        {
            JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(text2);
            JsonObject jsonObject2 = (JsonObject)jsonObject[StringTable.Get(-473049105)];
            try
            {
                System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                jsonObject2.ListNames(list);
                for (int i = 0; i < list.Count; i++)
                {
                    JsonObject jsonObject3 = (JsonObject)jsonObject2[list[i]];
                    double num = double.Parse(jsonObject3[StringTable.Get(-473053595)].ToString());
                    if (num > 0.0)
                    {
                        balances.Add(list[i], num.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
    /// <summary>
    /// Passing null lets SendRequest create the dictionary. The reply must be a top-level JSON
    /// array. Each balance is divided by 100000000, so 250000000 becomes 2.5. Positions whose
    /// absolute net value is at most 0.00001 are dropped. The symbols argument is not read, and
    /// parse exceptions reach the caller.
    /// </summary>
    public bool GetPositions(System.Collections.Generic.List<Position> positions, System.Collections.Generic.List<string> symbols)
    {
        string url = this.BaseUrl + StringTable.Get(-473050289);
        string response;
        HttpStatusCode httpStatusCode;
        this.SendRequest(url, StringTable.Get(-473050289), null, StringTable.Get(-473043740), out response, out httpStatusCode);
        bool result;
        if (httpStatusCode == HttpStatusCode.OK && response != StringTable.Get(-473043796))
        {
            JsonArray jsonArray = (JsonArray)Jayrock.Json.Conversion.JsonConvert.Import(response);
            for (int i = 0; i < jsonArray.Length; i++)
            {
                JsonObject jsonObject = (JsonObject)jsonArray[i];
                Position position = new Position();
                position.SetVenue(jsonObject[StringTable.Get(-473044798)].ToString().ToUpper());
                position.SetNetPosition(double.Parse(jsonObject[StringTable.Get(-473050330)].ToString()));
                position.SetBalance(double.Parse(jsonObject[StringTable.Get(-473050346)].ToString()) / 100000000.0);
                if (Math.Abs(position.GetNetPosition()) > 1E-05)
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
    public string GetDepositAddress(string currency)
    {
        // Any currency whose upper-case form contains a fixed marker is normalised to the single
        // supported code, and every other currency is logged and refused with an empty string. A
        // null currency throws on ToUpper.
        if (currency.ToUpper().Contains(StringTable.Get(-473039426)))
        {
            currency = StringTable.Get(-473050366);
        }
        string result;
        if (currency != StringTable.Get(-473050366))
        {
            this.Log(StringTable.Get(-473050360) + currency);
            result = string.Empty;
        }
        else
        {
            string url = this.BaseUrl + StringTable.Get(-473050132);
            string text;
            HttpStatusCode httpStatusCode;
            this.SendRequest(url, StringTable.Get(-473050132), null, StringTable.Get(-473043740), out text, out httpStatusCode);
            if (httpStatusCode == HttpStatusCode.OK && text != StringTable.Get(-473043796))
            {
                // The raw response body is returned unparsed.
                result = text;
            }
            else
            {
                this.Log(StringTable.Get(-473050177) + currency + StringTable.Get(-473044632) + text);
                result = string.Empty;
            }
        }
        return result;
    }
    /// <summary>
    /// Only an exact match with the supported code is accepted, with none of the normalisation used
    /// in GetDepositAddress. The request carries only the key, nonce and signature that SendRequest
    /// adds. The result is one field read from the reply object.
    /// </summary>
    public string Withdraw(string currency, double amount, string isBaseCurrency)
    {
        string result;
        if (currency != StringTable.Get(-473050366))
        {
            this.Log(StringTable.Get(-473050019) + currency);
            result = string.Empty;
        }
        else
        {
            string text = this.BaseUrl + StringTable.Get(-473050226);
            string text2;
            HttpStatusCode httpStatusCode;
            this.SendRequest(text, StringTable.Get(-473050226), null, StringTable.Get(-473042169), out text2, out httpStatusCode);
            if (httpStatusCode == HttpStatusCode.OK && text2 != StringTable.Get(-473043796))
            {
                JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(text2);
                string text3 = jsonObject[StringTable.Get(-473051079)].ToString();
                this.Log(StringTable.Get(-473046458) + text3);
                result = text3;
            }
            else
            {
                this.Log(StringTable.Get(-473044493) + currency + StringTable.Get(-473044632) + text2);
                result = string.Empty;
            }
        }
        return result;
    }
    /// <summary>
    /// Always reports true, without any network check.
    /// </summary>
    public bool IsAvailable()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Explicit GatewayBase members that forward to this class under different names:
    /// UpdateStatusInterval is RateLimitInterval, Passphrase is AccountName, WorkThreadsCount is
    /// RequestTimeout, OpenAccessKeysForChannel is Enabled, and AccountBalance is the Messages log.
    /// </summary>
    FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return Qualifier; } set { Qualifier = value; } }
    int GatewayBase.UpdateStatusInterval { get { return RateLimitInterval; } set { RateLimitInterval = value; } }
    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
    string GatewayBase.Passphrase { get { return AccountName; } set { AccountName = value; } }
    int GatewayBase.WorkThreadsCount { get { return RequestTimeout; } set { RequestTimeout = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return Enabled; } set { Enabled = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return Status; } set { Status = value; } }
    ItemList GatewayBase.Instruments { get { return Items; } set { Items = value; } }
    List<string> GatewayBase.AccountBalance { get { return Messages; } set { Messages = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteReceived += value; } remove { QuoteReceived -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    /// <summary>
    /// The host must call this before any order, balance or polling member, because it creates
    /// Orders, Messages and the rate gate.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { Start(); }
    bool GatewayBase.StartTradeConnect() { return IsAvailable(); }
    void GatewayBase.UpdateOrderStatus() { PollOrders(); }
    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
    /// <summary>
    /// The settings dictionary is filled as the balances output, and the symbols list is passed
    /// through unused.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetDepositAddress(key); }
    /// <summary>
    /// The interface's asset, amount and destination map onto Withdraw's currency, amount and
    /// isBaseCurrency in that order.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return Withdraw(asset, amount, destination); }

    #endregion
}
