/*
 * Drives a REST trading service through signed HTTP requests: it places and cancels orders, polls
 * the orders it tracks, reads balances and deposit addresses, and requests withdrawals. Initialize
 * must run first, directly or through GatewayBase.CreateWorkObject, because it creates the log
 * list, order list and rate gate the other methods use; Connect then loads per-symbol quantity
 * formats that SendOrder reads. Signed calls go through SendRequest, which appends the Nonce,
 * signs with ApiSecret and sends ApiKey in a header. Orders accepted by SendOrder are copied into
 * OpenOrders, and PollOrders queries each one, raises OrderUpdated and removes it once it reaches
 * a final state. The host reaches all of this through explicit GatewayBase members whose names
 * differ from the methods they call.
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
using FXCommonObjects;

internal sealed class TradingClient5 : GatewayBase
{
    private string lastError;

    /// <summary>
    /// Created by Initialize as a gate allowing one occurrence per RequestInterval milliseconds,
    /// and disposed and cleared by Dispose; other code reaches it through this public field.
    /// </summary>
    public PennedObjects.RateLimiting.RateGate Limiter;
    /// <summary>
    /// Lock taken by RemoveOrderAt around removals from OpenOrders; reads of the list and the Add
    /// in SendOrder run without it.
    /// </summary>
    public object SyncRoot = new Object();

    /// <summary>
    /// Start point for Nonce; its Kind is Unspecified, but DateTime subtraction ignores Kind, so
    /// UtcNow minus this gives the elapsed UTC time.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Holds the last value computed by the Nonce getter; nothing else in this class reads it.
    /// </summary>
    private UInt64 nonce = 0;

    /// <summary>
    /// Maps a symbol name from LoadSymbols to a numeric format string for quantities; SendOrder
    /// looks it up by the upper-cased order Venue and keeps a default format when the key is
    /// absent.
    /// </summary>
    private Dictionary<string, string> quantityFormats = new Dictionary<string, string>();

    public TradingClient5() { }

    public SessionQualifier Qualifier { get; set; }

    public string BaseUrl
    {
        // Fixed address from the string table; the setter discards assignments, so every request
        // path is appended to this value.
        get { return StringTable.ye(-473046488); }
        set { }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string Password { get; set; }

    public int Id { get; set; }

    /// <summary>
    /// Stored and exposed through GatewayBase.OpenAccessKeysForChannel; none of the request methods
    /// here read it.
    /// </summary>
    public bool Enabled { get; set; } = false;

    public int RequestInterval { get; set; }

    public ConnectionStatus Status { get; set; }

    /// <summary>
    /// Getter and setter pair for the last error text; nothing in this class writes it.
    /// </summary>
    public string LastError() { return lastError; }
    public void LastError(string value) { lastError = value; }

    public ItemList Items { get; set; }

    public List<string> LogEntries { get; set; }

    public List<Order> OpenOrders { get; set; }

    public event QuoteHandler QuoteReceived;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Prepends a timestamped line, so LogEntries stays newest-first; any exception, such as
    /// LogEntries still being null before Initialize, is swallowed and the line is lost.
    /// </summary>
    public void Log(string text)
    {
        try
        {
            string time = System.DateTime.Now.ToString(StringTable.ye(-473043968));
            LogEntries.Insert(0, time + StringTable.ye(-473043713) + text);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Limiter is disposed only on an explicit Dispose; from the finalizer the reference is just
    /// dropped, since another finalizable object may already have been finalized.
    /// </summary>
    protected void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (Limiter != null)
            {
                Limiter.Dispose();
            }
        }
        Limiter = null;
    }

    ~TradingClient5()
    {
        Dispose(false);
    }

    /// <summary>
    /// Each read recomputes whole milliseconds since the epoch in UTC, so reads follow the clock;
    /// two reads within the same millisecond give the same text. The setter ignores its value.
    /// </summary>
    public string Nonce
    {
        get
        {
            nonce = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
            return nonce.ToString();
        }
        set { }
    }

    /// <summary>
    /// Must run before Log, the order methods or PollOrders, since it creates the lists they use.
    /// Existing Items and LogEntries are kept, but OpenOrders is replaced, dropping any tracked
    /// orders, and a new limiter replaces the field.
    /// </summary>
    public void Initialize()
    {
        Status = ConnectionStatus.DISCONNECTED;
        Limiter = new RateGate(1, TimeSpan.FromMilliseconds(RequestInterval));
        if (Items == null)
        {
            Items = new ItemList();
        }
        if (LogEntries == null)
        {
            LogEntries = new List<string>();
        }
        OpenOrders = new List<Order>();
    }

    private void LoadSymbols()
    {
        try
        {
            string text;
            System.Net.HttpStatusCode statusCode;
            string error;
            // Unsigned request through Hashing.SendHttpRequest; the body is parsed only when the
            // status is OK and the text differs from a sentinel table string.
            Hashing.SendHttpRequest(StringTable.ye(-473044551), string.Empty, null, StringTable.ye(-473043740), string.Empty, StringTable.ye(-473042057), out text, out statusCode, out error, string.Empty);
            if (statusCode == HttpStatusCode.OK && text != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(text);
                JsonArray symbols = (JsonArray)root[StringTable.ye(-473045385)];
                for (int i = 0; i < symbols.Length; i++)
                {
                    JsonObject symbol = (JsonObject)symbols[i];
                    string name = symbol[StringTable.ye(-473045383)].ToString();
                    JsonArray filters = (JsonArray)symbol[StringTable.ye(-473045398)];
                    for (int j = 0; j < filters.Length; j++)
                    {
                        JsonObject filter = (JsonObject)filters[j];
                        // Within each symbol's filter array, only filters whose type field matches
                        // one table string are used; their step field picks the quantity format.
                        if (filter[StringTable.ye(-473045412)].ToString() != StringTable.ye(-473045427))
                        {
                            continue;
                        }
                        string step = filter[StringTable.ye(-473045444)].ToString();
                        // The position of the first '1' in the step text sets the decimal places.
                        // Example: step 0.00100000 gives position 4, so the format is the table
                        // prefix followed by three zeros. Steps such as 1.0 (position 0) or 0.5
                        // (no '1', position -1) use the fixed format.
                        int position = step.IndexOf('1');
                        string format;
                        if (position < 2)
                        {
                            format = StringTable.ye(-473045457);
                        }
                        else
                        {
                            format = StringTable.ye(-473045481) + new string('0', position - 1);
                        }
                        // Add throws on a repeated name; the outer catch then ends loading
                        // silently, keeping the entries added so far. Any parse or cast failure
                        // ends loading the same way.
                        quantityFormats.Add(name, format);
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// An out-of-range index, including -1 from IndexOf when the order is no longer tracked, throws
    /// inside the lock and is swallowed, so nothing is removed.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (SyncRoot)
        {
            try
            {
                OpenOrders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    public void Disconnect() { }

    /// <summary>
    /// Each pair is formatted with its value passed through WebUtility.UrlEncode and appended;
    /// Substring(1) drops the first character of the joined text. An empty dictionary leaves the
    /// builder empty, Substring(1) throws ArgumentOutOfRangeException, and the catch returns an
    /// empty string.
    /// </summary>
    private string BuildQuery(Dictionary<string, string> parameters)
    {
        if (parameters == null)
        {
            return string.Empty;
        }
        StringBuilder builder = new StringBuilder();
        foreach (KeyValuePair<string, string> keyValuePair in parameters)
        {
            builder.Append(string.Format(StringTable.ye(-473045476), keyValuePair.Key, System.Net.WebUtility.UrlEncode(keyValuePair.Value)));
        }
        try
        {
            return builder.ToString().Substring(1);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Results come back through text and statuscode instead of exceptions. statuscode is OK
    /// whenever GetResponse returns; an HTTP error status arrives as a WebException, whose real
    /// code and body are passed on, and failures with no response give ExpectationFailed with a
    /// message.
    /// </summary>
    public void SendRequest(string url, string param, string signparam, string signtype, out string text, out HttpStatusCode statuscode)
    {
        HttpWebRequest request = null;
        text = string.Empty;
        try
        {
            // ServicePointManager settings are process-wide, so each call also changes them for
            // every other HttpWebRequest in the process.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Each call reads Nonce once, so the signed text and the sent URL carry the same
            // value; with no caller parameters, a table prefix and the nonce alone are signed.
            if (signparam != null)
                signparam += StringTable.ye(-473045489) + Nonce;
            else signparam = StringTable.ye(-473045251) + Nonce;

            // The hash is computed over the UTF-8 signparam with the UTF-8 ApiSecret as key;
            // BitConverter.ToString renders it as upper-case hex pairs, the Replace removes one
            // table string, and ToLower gives lower-case hex.
            byte[] hash = Hashing.HmacSha256Bytes(Encoding.UTF8.GetBytes(signparam), Encoding.UTF8.GetBytes(ApiSecret));
            string signature = BitConverter.ToString(hash).Replace(StringTable.ye(-473045270), string.Empty).ToLower();
            // The signature is appended after the signed text, so the server receives exactly the
            // string that was hashed.
            string address = url + StringTable.ye(-473045294) + signparam + StringTable.ye(-473045286) + signature;
            request = (HttpWebRequest)System.Net.WebRequest.Create(address);
            request.UserAgent = StringTable.ye(-473042057);
            request.Method = signtype;
            // A null Proxy makes the request bypass the default system proxy.
            request.Proxy = null;
            request.Headers.Add(StringTable.ye(-473045304), ApiKey);
        }
        catch (Exception)
        {
            // A setup failure, such as an invalid URL or a null ApiSecret reaching
            // Encoding.GetBytes, returns ExpectationFailed with a fixed table message without
            // sending anything.
            statuscode = HttpStatusCode.ExpectationFailed;
            text = StringTable.ye(-473042166);
            return;
        }
        try
        {
            // On success the stream and response are closed here; if reading throws, the general
            // catch reports ExpectationFailed with the exception message.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            text = reader.ReadToEnd();
            stream.Close();
            response.Close();
            statuscode = HttpStatusCode.OK;
        }
        catch (WebException webex)
        {
            // An HTTP error status still carries a body; it is read so callers can log the
            // service's error text.
            if (webex.Response != null)
            {
                StreamReader reader = new StreamReader(webex.Response.GetResponseStream());
                string body = reader.ReadToEnd();
                statuscode = ((HttpWebResponse)webex.Response).StatusCode;
                reader.Close();
                webex.Response.Close();
                text = body;
            }
            else
            {
                statuscode = HttpStatusCode.ExpectationFailed;
                text = webex.Message;
            }
        }
        catch (Exception ex)
        {
            statuscode = HttpStatusCode.ExpectationFailed;
            text = ex.Message;
        }
    }

    /// <summary>
    /// Queries each tracked order by the exchange id SendOrder stored in Account and acts on the
    /// reported state. Any exception, such as a failed cast or a number that does not parse, is
    /// logged with its stack trace and ends the pass.
    /// </summary>
    public void PollOrders()
    {
        try
        {
            if (OpenOrders.Count < 1)
            {
                return;
            }
            for (int i = 0; i < OpenOrders.Count; i++)
            {
                Order order = OpenOrders[i];
                string url = BaseUrl + StringTable.ye(-473046520);
                // The query carries the order id and 59000 formatted through a table pattern, the
                // same suffix SendOrder and CancelOrder append.
                string query = StringTable.ye(-473046291) + order.Account + string.Format(StringTable.ye(-473045131), 59000);
                string text = string.Empty;
                HttpStatusCode statusCode = HttpStatusCode.NotFound;
                SendRequest(url, string.Empty, query, StringTable.ye(-473043740), out text, out statusCode);
                // A failed or sentinel response skips this order; it is queried again on the next
                // pass.
                if (statusCode != HttpStatusCode.OK || text == StringTable.ye(-473043796))
                {
                    continue;
                }
                // The order may have been removed from OpenOrders during the request, for example
                // through RemoveOrderAt, which takes SyncRoot. In that case the rest of this pass
                // is dropped, because index i may no longer point to the same order.
                if (OpenOrders.IndexOf(order) < 0)
                {
                    return;
                }
                JsonObject result = (JsonObject)JsonConvert.Import(text);
                // The status field must equal the success string; otherwise this order is left
                // unchanged.
                if (result[StringTable.ye(-473042885)].ToString() != StringTable.ye(-473046308))
                {
                    continue;
                }
                JsonObject data = (JsonObject)result[StringTable.ye(-473046322)];
                string state = data[StringTable.ye(-473042878)].ToString();
                double price = Double.Parse(data[StringTable.ye(-473046347)].ToString(), CultureInfo.InvariantCulture);
                double executed = Double.Parse(data[StringTable.ye(-473045137)].ToString(), CultureInfo.InvariantCulture);
                // Filled: the polled price becomes FillPrice, listeners receive the tracked
                // object, and it leaves OpenOrders.
                if (state == StringTable.ye(-473046367))
                {
                    order.FillPrice = price;
                    order.Status = ordStatus.FILLED;
                    Log(string.Format(StringTable.ye(-473045245), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433)), text));
                    OrderUpdated?.Invoke(this, order);
                    RemoveOrderAt(OpenOrders.IndexOf(order));
                    // RemoveOrderAt(i) shifts the later orders down by one. Setting i to -1 makes
                    // the loop's increment restart at 0, so no order is skipped. Orders before i
                    // are queried again in the same pass.
                    i = -1;
                }
                else
                {
                    if (state == StringTable.ye(-473046359))
                    {
                        // Swap holds the executed total seen at the previous poll, so the fill
                        // carries only the new part. Example: Quantity 10, Swap 0 and executed 3
                        // give a fill of 3, remaining 7 and Swap 3; a later executed of 5 gives a
                        // fill of 2 and remaining 5. If executed has not moved, the fill quantity
                        // is 0.
                        double remaining = order.Quantity - executed;
                        Order fill = new Order(order);
                        fill.Status = ordStatus.PARTIALY_FILLED;
                        fill.Quantity = executed - order.Swap;
                        // The fill carries the tracked order's stored FillPrice; the polled price
                        // is used only in the filled branch.
                        fill.FillPrice = order.FillPrice;
                        order.Attempts = order.Attempts + 1;
                        order.Swap = executed;
                        string filledText = fill.Quantity.ToString(StringTable.ye(-473039827));
                        string quantityText = order.Quantity.ToString(StringTable.ye(-473039827));
                        string priceText = fill.FillPrice.ToString(StringTable.ye(-473044433));
                        string remainingText = remaining.ToString(StringTable.ye(-473039827));
                        Log(string.Format(StringTable.ye(-473045051), filledText, quantityText, order.Account, priceText, remainingText));
                        OrderUpdated?.Invoke(this, fill);
                    }
                    // Two states count as cancelled; like the rejected state below, they raise the
                    // event with the tracked order and remove it.
                    if (state == StringTable.ye(-473046383) || state == StringTable.ye(-473046375))
                    {
                        Log(string.Format(StringTable.ye(-473043505), order.Account, text));
                        order.Status = ordStatus.CANCELED;
                        OrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(OpenOrders.IndexOf(order));
                        i = -1;
                    }
                    if (state == StringTable.ye(-473046399))
                    {
                        Log(string.Format(StringTable.ye(-473045923), order.Account, text));
                        order.Status = ordStatus.REJECTED;
                        OrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(OpenOrders.IndexOf(order));
                        i = -1;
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
    /// Reports no amend support for any order.
    /// </summary>
    public bool CanAmend(Order order)
    {
        return false;
    }

    /// <summary>
    /// Reports no cancel support for any order, although CancelOrder exists.
    /// </summary>
    public bool CanCancel(Order order)
    {
        return false;
    }

    /// <summary>
    /// Builds and signs a new-order query from order, sends it, and on success tracks a copy for
    /// PollOrders. Every outcome sets order.Status and raises OrderUpdated with the caller's
    /// object.
    /// </summary>
    public bool SendOrder(Order order)
    {
        Log(StringTable.ye(-473044287) + order.ToString());
        string path = StringTable.ye(-473046391);
        string url = BaseUrl + path;
        string side = order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473046359) : StringTable.ye(-473045457);
        // An empty Symbol is replaced by the tick count text; the query built below does not use
        // Symbol.
        if (order.Symbol == string.Empty)
        {
            order.Symbol = System.Environment.TickCount.ToString();
        }
        string quantityFormat = StringTable.ye(-473045768);
        string type = StringTable.ye(-473046367);
        string price = order.RequestedPrice.ToString(StringTable.ye(-473039827));
        try
        {
            // The upper-cased Venue is the key into the formats from LoadSymbols; the indexer
            // throws for an unknown key and the empty catch keeps the default format.
            if (quantityFormats[order.Venue.ToUpper()] != null)
            {
                quantityFormat = quantityFormats[order.Venue.ToUpper()];
            }
        }
        catch { }
        string quantity = order.Quantity.ToString(quantityFormat);
        // A market buy sends an amount in the price currency: RequestedPrice 2.5 and Quantity 4
        // give 10, formatted with the same quantity format.
        if (order.OrderType == FXCommonObjects.ordType.MARKET && order.Side == FXCommonObjects.ordSide.BUY)
        {
            quantity = (order.RequestedPrice * order.Quantity).ToString(quantityFormat);
        }
        // Limit orders switch the type and take their price from LimitPrice with a different
        // format; RequestedPrice is then not sent.
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            type = StringTable.ye(-473046359);
            price = order.LimitPrice.ToString(StringTable.ye(-473044294));
        }
        string query = StringTable.ye(-473045357) + order.Venue.ToUpper() + StringTable.ye(-473045856) + side + StringTable.ye(-473045867) + type;
        if (order.OrderType == FXCommonObjects.ordType.MARKET)
        {
            // Market orders put the quantity under one of two parameter names chosen by side; the
            // sell name is the one limit orders also use. No price is sent for market orders.
            query += order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473045882) + quantity : StringTable.ye(-473046173) + quantity;
        }
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            query += StringTable.ye(-473045661) + price + StringTable.ye(-473045882) + quantity;
        }
        query += string.Format(StringTable.ye(-473045131), 59000);
        Log(StringTable.ye(-473044099) + query);
        string text;
        System.Net.HttpStatusCode statusCode;
        SendRequest(url, path, query, StringTable.ye(-473042169), out text, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && text != StringTable.ye(-473043796))
        {
            Log(StringTable.ye(-473044134) + text);
            try
            {
                JsonObject result = (JsonObject)JsonConvert.Import(text);
                // On success the exchange id from the response data is written to Account, which
                // PollOrders and CancelOrder use to find the order.
                if (result[StringTable.ye(-473042885)].ToString() == StringTable.ye(-473046308))
                {
                    JsonObject data = (JsonObject)result[StringTable.ye(-473046322)];
                    order.Account = data[StringTable.ye(-473045706)].ToString();
                    Log(string.Format(StringTable.ye(-473044222), order.Account));
                    order.Status = ordStatus.OPENED;
                    OrderUpdated?.Invoke(this, order);
                    // The tracked entry is a new Order built after Account and Status are set, so
                    // PollOrders later updates and raises events with that object, not the
                    // caller's.
                    OpenOrders.Add(new Order(order));
                    return true;
                }
                // A rejection by the service stores its status field in Note; a parse failure
                // below rejects without a Note, and a transport or HTTP failure stores the raw
                // text.
                order.Note = result[StringTable.ye(-473042885)].ToString();
                order.Status = ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                Log(string.Format(StringTable.ye(-473044045), statusCode.ToString(), text));
                return false;
            }
            catch (Exception ex)
            {
                Log(StringTable.ye(-473043993) + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                return false;
            }
        }
        order.Note = text;
        order.Status = ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format(StringTable.ye(-473044045), statusCode.ToString(), text));
        return false;
    }

    /// <summary>
    /// Matches tracked orders by Account, copies Venue onto the caller's order and sets IsHedged on
    /// each match. Success returns true without an event and leaves the order tracked until
    /// PollOrders sees a cancelled state. JSON parse errors here are not caught and reach the
    /// caller.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        Log(StringTable.ye(-473044082) + order.Account);
        for (int i = 0; i < OpenOrders.Count; i++)
        {
            if (OpenOrders[i].Account == order.Account)
            {
                order.Venue = OpenOrders[i].Venue;
                OpenOrders[i].IsHedged = true;
            }
        }
        string path = StringTable.ye(-473046179);
        string url = BaseUrl + path;
        // The query carries the order id and 59000 through one table pattern.
        string query = string.Format(StringTable.ye(-473046210), order.Account, 59000);
        Log(StringTable.ye(-473044099) + query);
        string text;
        System.Net.HttpStatusCode statusCode;
        SendRequest(url, string.Empty, query, StringTable.ye(-473042169), out text, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && text != StringTable.ye(-473043796))
        {
            JsonObject result = (JsonObject)JsonConvert.Import(text);
            if (result[StringTable.ye(-473042885)].ToString() == StringTable.ye(-473046308))
            {
                Log(string.Format(StringTable.ye(-473046241), order.Account));
                return true;
            }
            order.Note = result[StringTable.ye(-473042885)].ToString();
            order.Status = ordStatus.CANCEL_REJECTED;
            OrderUpdated?.Invoke(this, order);
            Log(string.Format(StringTable.ye(-473046048), statusCode.ToString(), text));
            return false;
        }
        order.Status = ordStatus.CANCEL_REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format(StringTable.ye(-473044963), order.Account, statusCode.ToString(), text));
        return false;
    }

    /// <summary>
    /// Fills response from the balance list; a failed or sentinel response leaves response
    /// untouched, without logging.
    /// </summary>
    public void GetBalances(List<string> request, Dictionary<string, string> response)
    {
        string url = BaseUrl + StringTable.ye(-473046085);
        string text;
        System.Net.HttpStatusCode statusCode;
        SendRequest(url, string.Empty, null, StringTable.ye(-473043740), out text, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && text != StringTable.ye(-473043796))
        {
            JsonObject result = (JsonObject)JsonConvert.Import(text);
            JsonArray balances = (JsonArray)result[StringTable.ye(-473046113)];

            if (request != null)
            {
                // Each requested asset is matched against the balance asset field upper-cased and
                // added under the caller's spelling, so "btc" matches "BTC" and is stored as
                // "btc". A repeated asset, or a key already in response, makes Add throw out of
                // this method.
                foreach (string asset in request)
                {
                    for (int i = 0; i < balances.Length; i++)
                    {
                        JsonObject balance = (JsonObject)balances[i];
                        if (balance[StringTable.ye(-473046130)].ToString() == asset.ToUpper())
                        {
                            response.Add(asset, balance[StringTable.ye(-473046926)].ToString());
                        }
                    }
                }
            }
            else
            {
                // Without a request list, every asset whose amount parses above zero is added;
                // unparsable amounts and keys already present are skipped by the per-item catch.
                for (int i = 0; i < balances.Length; i++)
                {
                    JsonObject balance = (JsonObject)balances[i];
                    try
                    {
                        double amount = Double.Parse(balance[StringTable.ye(-473046926)].ToString(), CultureInfo.InvariantCulture);
                        if (amount > 0)
                        {
                            response.Add(balance[StringTable.ye(-473046130)].ToString(), balance[StringTable.ye(-473046926)].ToString());
                        }
                    }
                    catch (Exception) { }
                }
            }
        }
    }

    public bool GetPositions(List<Position> request, List<string> response)
    {
        return false;
    }

    /// <summary>
    /// Returns the address field when the flag read through bool.Parse is true; text other than
    /// true or false makes bool.Parse throw to the caller. A false flag returns an empty string
    /// without logging; an HTTP failure logs the asset and body.
    /// </summary>
    public string GetDepositAddress(string assetname)
    {
        string path = StringTable.ye(-473045745);
        string url = BaseUrl + path;
        string query = StringTable.ye(-473045526) + assetname + StringTable.ye(-473045537);
        string text;
        System.Net.HttpStatusCode statusCode;
        SendRequest(url, string.Empty, query, StringTable.ye(-473043740), out text, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && text != StringTable.ye(-473043796))
        {
            JsonObject result = (JsonObject)JsonConvert.Import(text);
            if (bool.Parse(result[StringTable.ye(-473045577)].ToString()))
            {
                return result[StringTable.ye(-473045575)].ToString();
            }
        }
        else
        {
            Log(StringTable.ye(-473044840) + assetname + StringTable.ye(-473044632) + text);
        }
        return string.Empty;
    }

    /// <summary>
    /// Sends the asset, target address and formatted amount as a signed request; returns and logs
    /// the id field when the flag parses true, otherwise logs the asset with the failure text and
    /// returns an empty string.
    /// </summary>
    public string Withdraw(string assetname, double amt, string targetaddress)
    {
        string path = StringTable.ye(-473045589);
        string url = BaseUrl + path;
        string query = StringTable.ye(-473045526) + assetname + StringTable.ye(-473044703) + targetaddress + StringTable.ye(-473044663) + amt.ToString(StringTable.ye(-473044680)) + StringTable.ye(-473045620);
        string text;
        System.Net.HttpStatusCode statusCode;
        SendRequest(url, string.Empty, query, StringTable.ye(-473042169), out text, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && text != StringTable.ye(-473043796))
        {
            JsonObject result = (JsonObject)JsonConvert.Import(text);
            if (bool.Parse(result[StringTable.ye(-473045577)].ToString()))
            {
                string id = result[StringTable.ye(-473046447)].ToString();
                Log(StringTable.ye(-473046458) + id);
                return id;
            }
            Log(StringTable.ye(-473044493) + assetname + StringTable.ye(-473044632) + result[StringTable.ye(-473042885)].ToString());
        }
        else
        {
            Log(StringTable.ye(-473044493) + assetname + StringTable.ye(-473044632) + text);
        }
        return string.Empty;
    }

    /// <summary>
    /// Loads the quantity formats and returns true even when loading failed, since LoadSymbols
    /// swallows its errors; Status is not changed here.
    /// </summary>
    public bool Connect()
    {
        LoadSymbols();
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Explicit GatewayBase properties forward to the public members above across differing names,
    /// for example WorkThreadsCount to Id and AccountBalance to the log list.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return Qualifier; } set { Qualifier = value; } }
    int GatewayBase.UpdateStatusInterval { get { return RequestInterval; } set { RequestInterval = value; } }
    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
    string GatewayBase.Passphrase { get { return Password; } set { Password = value; } }
    int GatewayBase.WorkThreadsCount { get { return Id; } set { Id = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return Enabled; } set { Enabled = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return Status; } set { Status = value; } }
    ItemList GatewayBase.Instruments { get { return Items; } set { Items = value; } }
    List<string> GatewayBase.AccountBalance { get { return LogEntries; } set { LogEntries = value; } }

    /// <summary>
    /// Interface events forward handlers to this class's events; UpdateBookEventHandler receives
    /// the order updates.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteReceived += value; } remove { QuoteReceived -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    /// <summary>
    /// CreateWorkObject runs Initialize, so hosts calling through GatewayBase get the lists and
    /// limiter from it; RefreshQuotes runs the empty Disconnect.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { Disconnect(); }
    bool GatewayBase.StartTradeConnect() { return Connect(); }
    void GatewayBase.UpdateOrderStatus() { PollOrders(); }
    /// <summary>
    /// Subscribe fills settings with balances, GetBalanceInformation returns a deposit address, and
    /// SimpleAPISendMarketOrder performs a withdrawal to destination rather than placing an order.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetDepositAddress(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return Withdraw(asset, amount, destination); }

    #endregion
}
