/*
 * Connects a trading system to a REST exchange API by polling. It polls a ticker endpoint for
 * bid/ask quotes, places and cancels orders, polls open orders and their fills, and reads
 * balances, symbol info and quotes. Initialize (through CreateWorkObject) must run first, because
 * it creates the rate gate, the log list and the open-order list that the other methods use.
 * Private calls go through SendRequest, which adds key, timestamp, body-hash and signature
 * headers; the ticker call goes through Hashing.SendHttpRequest instead. Results reach callers
 * through the QuoteUpdated and OrderUpdated events and a newest-first log list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Jayrock.Json;

using Jayrock.Json.Conversion;

using FXCommonObjects;
using CryptoConnectors;

using PennedObjects.RateLimiting;

internal sealed class OrderGateway6 : GatewayBase
{
    /// <summary>
    /// Created in Initialize with one permit per RequestInterval milliseconds; disposed and set to
    /// null by ReleaseResources.
    /// </summary>
    public RateGate RequestGate;
    /// <summary>
    /// Lock taken by RemoveOrderAt around removal from OpenOrders.
    /// </summary>
    public object SyncRoot = new object();

    /// <summary>
    /// Unix epoch; Timestamp subtracts it from the current UTC time to count milliseconds.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Holds the value produced by the most recent read of Timestamp; each read overwrites it.
    /// </summary>
    private ulong lastTimestamp = 0ul;

    public SessionQualifier Qualifier { get; set; }

    public string BaseUrl
    {
        // Prefix of every request URL, read from the string table; the empty setter discards
        // assigned values, so the base cannot be changed from outside.
        get { return StringTable.Get(-473052036); }
        set { }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string Endpoint { get; set; }

    public int Priority { get; set; }

    public bool IsActive { get; set; }

    public int RequestInterval { get; set; }

    public ConnectionStatus Status { get; set; }

    private string lastError;

    public string LastError()
    {
        return lastError;
    }

    public void LastError(string value)
    {
        lastError = value;
    }

    /// <summary>
    /// Instruments whose quotes UpdatePrices refreshes, matched by Name against a field of each
    /// ticker entry.
    /// </summary>
    public ItemList Instruments { get; set; }

    /// <summary>
    /// Newest-first list, because AppendLog inserts at index 0; GatewayBase exposes it as
    /// AccountBalance.
    /// </summary>
    public List<string> Log { get; set; }

    /// <summary>
    /// Orders that CheckOrders polls; PlaceOrder adds one per accepted order, and CheckOrders
    /// removes an order when the exchange reports the matching state.
    /// </summary>
    public List<Order> OpenOrders { get; set; }

    public event QuoteHandler QuoteUpdated;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Prefixes the message with local time in a table format plus a table separator, then inserts
    /// it at the front. Any exception, such as Log still being null before Initialize, is
    /// swallowed, so logging never throws to the caller.
    /// </summary>
    public void AppendLog(string message)
    {
        try
        {
            string time = DateTime.Now.ToString(StringTable.Get(-473043968));
            Log.Insert(0, string.Concat(time, StringTable.Get(-473043713), message));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Disposes the rate gate and suppresses the finalizer, so cleanup is not repeated from the
    /// finalizer.
    /// </summary>
    public void Dispose25()
    {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing true the gate is disposed; from the finalizer it is only dropped, since
    /// managed objects may already be finalized. The field always ends null, so a second call skips
    /// disposal.
    /// </summary>
    protected void ReleaseResources(bool disposing)
    {
        if (disposing)
        {
            if (RequestGate != null)
                RequestGate.Dispose();
        }
        RequestGate = null;
    }

    ~OrderGateway6()
    {
        ReleaseResources(false);
    }

    /// <summary>
    /// Each read returns whole milliseconds since the Unix epoch in UTC as decimal text; for
    /// example, 1.5 s after the epoch gives "1500". Reads within the same millisecond return the
    /// same text.
    /// </summary>
    public string Timestamp
    {
        get
        {
            lastTimestamp = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
            return lastTimestamp.ToString();
        }
        set { }
    }

    /// <summary>
    /// Set RequestInterval before calling, because the rate gate is built from its current value.
    /// Instruments and Log that are already assigned are kept, but OpenOrders is always replaced
    /// with an empty list, so any tracked orders are dropped.
    /// </summary>
    public void Initialize()
    {
        Status = ConnectionStatus.DISCONNECTED;
        RequestGate = new RateGate(1, TimeSpan.FromMilliseconds(RequestInterval));
        if (Instruments == null)
            Instruments = new ItemList();
        if (Log == null)
            Log = new List<string>();
        OpenOrders = new List<Order>();
    }

    /// <summary>
    /// An out-of-range index, such as -1 from IndexOf on an order no longer in the list, is
    /// swallowed by the catch, and the call then changes nothing.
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

    /// <summary>
    /// Fetches all tickers in one request and copies bid and ask onto each matching instrument. It
    /// raises QuoteUpdated only for instruments whose values changed.
    /// </summary>
    public void UpdatePrices()
    {
        string json;
        HttpStatusCode status;
        string error;
        string url = string.Concat(BaseUrl, StringTable.Get(-473052070));
        string method = StringTable.Get(-473043740);
        // These ServicePointManager settings apply to the whole process, not just this request:
        // they turn off the 100-continue handshake and allow TLS 1.0 to 1.2.
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        Hashing.SendHttpRequest(url, string.Empty, null, method, string.Empty, StringTable.Get(-473042057), out json, out status, out error, string.Empty);
        // A non-OK status, or a body equal to the table's sentinel string, is logged with status,
        // body and error instead of being parsed.
        if (status == HttpStatusCode.OK && json != StringTable.Get(-473043796))
        {
            try
            {
                JsonObject response = (JsonObject)JsonConvert.Import(json);
                JsonArray tickers = (JsonArray)response[StringTable.Get(-473049105)];
                // Each instrument is compared with every ticker, so the work grows with
                // instruments times tickers; tickers with no matching instrument are ignored.
                for (int i = 0; i < Instruments.Count; i++)
                {
                    Instrument instrument = Instruments[i];
                    for (int j = 0; j < tickers.Length; j++)
                    {
                        JsonObject ticker = (JsonObject)tickers[j];
                        if (ticker[StringTable.Get(-473052102)].ToString() == instrument.Name)
                        {
                            double bid = double.Parse(ticker[StringTable.Get(-473052117)].ToString());
                            double ask = double.Parse(ticker[StringTable.Get(-473052143)].ToString());
                            // Sizes are fixed at 1e6 rather than read from the ticker, so once set
                            // they never count as a change.
                            double bidSize = 1e+06;
                            double askSize = 1e+06;
                            // Uses a 1e-10 tolerance instead of exact equality. Example: stored
                            // bid 100.0 and polled bid 100.0, with the ask and sizes unchanged,
                            // raises no event; a bid of 100.5 updates all six fields and raises
                            // one.
                            if (Math.Abs(instrument.bidPrice - bid) > 1e-10 || Math.Abs(instrument.askPrice - ask) > 1e-10 || Math.Abs(instrument.askSize - askSize) > 1e-10 || Math.Abs(instrument.bidSize - bidSize) > 1e-10)
                            {
                                instrument.bidPrice = bid;
                                instrument.askPrice = ask;
                                instrument.askSize = askSize;
                                instrument.bidSize = bidSize;
                                instrument.bidTime = DateTime.Now;
                                instrument.askTime = DateTime.Now;
                                QuoteUpdated?.Invoke(this, instrument);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing key or a failed cast aborts the rest of the pass; instruments already
                // updated keep their new prices.
                AppendLog(string.Format(StringTable.Get(-473043614), ex.Message));
            }
        }
        else
        {
            AppendLog(string.Format(StringTable.Get(-473043644), status, json, error));
        }
    }

    /// <summary>
    /// Never throws. Failures before a response arrives come back as ExpectationFailed with a
    /// message in json, and HTTP error responses come back with the server's own status and body.
    /// </summary>
    public void SendRequest(
      string uri,
      string queryString,
      string body,
      string method,
      out string json,
      out HttpStatusCode status)
    {
        HttpWebRequest request = null;
        try
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = StringTable.Get(-473042057);
            request.ContentType = StringTable.Get(-473046715);
            request.Method = method;
            request.Timeout = 100000;
            request.Proxy = null;
            // Timestamp is read once, so the header and the signed string carry the same value.
            string timestamp = Timestamp;
            // A null body is hashed as an empty string; the lowercase hash goes both into a header
            // and into the signed string.
            string bodyHash = Hashing.Sha512Hash(body == null ? string.Empty : body, null).ToLower();
            request.Headers.Add(StringTable.Get(-473052153), ApiKey);
            request.Headers.Add(StringTable.Get(-473052151), timestamp);
            request.Headers.Add(StringTable.Get(-473051931), bodyHash);
            // Signs timestamp, full URI, method and body hash concatenated in that order, keyed by
            // ApiSecret. Changing any of these parts or their order changes the signature.
            string signature = Hashing.HmacSha512HexWithFormat(string.Concat(timestamp, uri, method, bodyHash), ApiSecret, null).ToLower();
            request.Headers.Add(StringTable.Get(-473051940), signature);
        }
        catch (Exception)
        {
            // Setup failures, such as an invalid URI, end here with a fixed table message.
            status = HttpStatusCode.ExpectationFailed;
            json = StringTable.Get(-473042166);
            return;
        }
        // The body is written only for one table method; with any other method it is hashed and
        // signed but not sent.
        if (body != null && method == StringTable.Get(-473042169))
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }
            }
            catch (Exception ex)
            {
                status = HttpStatusCode.ExpectationFailed;
                json = ex.Message;
                return;
            }
        }
        try
        {
            // Any response that GetResponse returns without throwing is reported as OK, whatever
            // its exact success code.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            json = reader.ReadToEnd();
            stream.Close();
            response.Close();
            status = HttpStatusCode.OK;
        }
        catch (WebException ex)
        {
            // Error responses keep the server's status code and body, so callers can log what the
            // exchange said.
            if (ex.Response != null)
            {
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                string content = reader.ReadToEnd();
                status = ((HttpWebResponse)ex.Response).StatusCode;
                json = content;
                ex.Response.Close();
            }
            else
            {
                // Failures with no response, such as timeouts or DNS errors, map to
                // ExpectationFailed with the exception message.
                status = HttpStatusCode.ExpectationFailed;
                json = ex.Message;
            }
        }
        catch (Exception ex)
        {
            status = HttpStatusCode.ExpectationFailed;
            json = ex.Message;
        }
    }

    /// <summary>
    /// Sums amount and amount times price over the fills for eo.Account, giving the total filled
    /// and the average price. eo.Swap holds the quantity already reported. Example: fills of 2@100
    /// and 3@110 give filled 5, notional 530 and average 106; with Quantity 10 and Swap 2 this
    /// emits a partial fill of 3 at 106 and sets Swap to 5. A total that is not above Swap emits
    /// nothing.
    /// </summary>
    private void CheckFills(Order eo)
    {
        string json = string.Empty;
        HttpStatusCode status = HttpStatusCode.NotFound;
        string url = string.Concat(BaseUrl, StringTable.Get(-473051960), eo.Account, StringTable.Get(-473051974));
        SendRequest(url, string.Empty, null, StringTable.Get(-473043740), out json, out status);
        // The body is cast without checking the status, so an error body or a non-array throws
        // here; CheckOrders catches it.
        JsonArray fills = (JsonArray)JsonConvert.Import(json);
        if (fills == null || fills.Length == 0)
            return;

        double filled = 0d;
        double notional = 0d;
        for (int i = 0; i < fills.Length; i++)
        {
            JsonObject fill = (JsonObject)fills[i];
            double amount = double.Parse(fill[StringTable.Get(-473051992)].ToString());
            filled += amount;
            notional += amount * double.Parse(fill[StringTable.Get(-473052005)].ToString());
        }
        // A zero total has nothing to report, and returning here also avoids dividing by zero
        // below.
        if (filled == 0d)
            return;

        double averagePrice = notional / filled;
        if (filled > eo.Swap && filled < eo.Quantity)
        {
            double previousFilled = eo.Swap;
            eo.Swap = filled;
            double remaining = eo.Quantity - filled;
            // The partial-fill event carries a separate Order whose Quantity is only the newly
            // filled amount, while eo keeps its full Quantity.
            Order partial = new Order(eo);
            partial.Status = ordStatus.PARTIALY_FILLED;
            partial.Quantity = filled - previousFilled;
            partial.FillPrice = averagePrice;
            AppendLog(string.Format(StringTable.Get(-473043570),
                partial.Quantity.ToString(StringTable.Get(-473039827)),
                eo.Quantity.ToString(StringTable.Get(-473039827)),
                eo.Account,
                partial.FillPrice.ToString(StringTable.Get(-473044433)),
                remaining.ToString(StringTable.Get(-473039827)),
                json));
            OrderUpdated?.Invoke(this, partial);
        }
        else if (filled == eo.Quantity)
        {
            // Doubles are compared exactly, so a total that differs from Quantity by rounding is
            // not treated as filled.
            eo.FillPrice = averagePrice;
            eo.Status = ordStatus.FILLED;
            OrderUpdated?.Invoke(this, eo);
            AppendLog(string.Format(StringTable.Get(-473048258), eo.Account, eo.FillPrice.ToString(StringTable.Get(-473044433)), json));
        }
    }

    /// <summary>
    /// For each open order it fetches the order state and runs CheckFills. When the state equals
    /// one table value, the order is removed from OpenOrders and raises CANCELED first, unless it
    /// is already FILLED or the exchange's filled amount equals its quantity.
    /// </summary>
    public void CheckOrders()
    {
        try
        {
            // With no open orders, no request is sent.
            if (OpenOrders.Count < 1)
                return;

            string body = null;
            for (int i = 0; i < OpenOrders.Count; i++)
            {
                Order order = OpenOrders[i];
                string url = string.Concat(BaseUrl, StringTable.Get(-473051960), order.Account);
                string json = string.Empty;
                HttpStatusCode status = HttpStatusCode.NotFound;
                SendRequest(url, string.Empty, body, StringTable.Get(-473043740), out json, out status);
                if (status == HttpStatusCode.OK && json != StringTable.Get(-473043796))
                {
                    // If the order left the list during the request, this polling pass stops.
                    if (OpenOrders.IndexOf(order) < 0)
                        return;

                    JsonObject response = (JsonObject)JsonConvert.Import(json);
                    string state = response[StringTable.Get(-473042878)].ToString();
                    double.Parse(response[StringTable.Get(-473051992)].ToString());
                    double filled = double.Parse(response[StringTable.Get(-473052018)].ToString());
                    CheckFills(order);
                    if (state == StringTable.Get(-473051779))
                    {
                        // When the exchange reports the full quantity filled but the order is not
                        // yet FILLED locally, it stays tracked so a later pass can report the fill
                        // first.
                        if (order.Status != ordStatus.FILLED && filled == order.Quantity)
                            continue;

                        if (order.Status != ordStatus.FILLED)
                        {
                            AppendLog(string.Format(StringTable.Get(-473043505), order.Account, json));
                            order.Status = ordStatus.CANCELED;
                            OrderUpdated?.Invoke(this, order);
                        }
                        RemoveOrderAt(OpenOrders.IndexOf(order));
                        // Removal shifts later orders down, so the index is reset instead of
                        // continuing from i.
                        i = 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a parse failure inside CheckFills, ends the pass and logs
            // only the stack trace.
            AppendLog(string.Concat(StringTable.Get(-473044228), ex.StackTrace));
        }
    }

    /// <summary>
    /// Always false, so callers cannot amend orders through this gateway.
    /// </summary>
    public bool CanAmend(Order orderToFind)
    {
        return false;
    }

    /// <summary>
    /// Always true for any order.
    /// </summary>
    public bool CanCancel(Order oorder)
    {
        return true;
    }

    /// <summary>
    /// DAY and GTC map to the same table value; FOK and any value not listed fall through to the
    /// default.
    /// </summary>
    private string FormatTimeInForce(ordTimeInForce timeInForce)
    {
        switch (timeInForce)
        {
            case ordTimeInForce.DAY:
            case ordTimeInForce.GTC:
                return StringTable.Get(-473051794);
            case ordTimeInForce.IOC:
                return StringTable.Get(-473051833);
            case ordTimeInForce.FOK:
            default:
                return StringTable.Get(-473051843);
        }
    }

    /// <summary>
    /// Builds the request body from table fragments with the venue, the upper-cased side and type,
    /// the quantity and the time in force. A limit price is added only for LIMIT orders. On success
    /// it stores the response's id field in o.Account, tracks the order and raises OPENED;
    /// otherwise it raises REJECTED and returns false.
    /// </summary>
    public bool PlaceOrder(Order o)
    {
        string body = null;
        AppendLog(string.Concat(StringTable.Get(-473044287), o.ToString()));
        string json;
        HttpStatusCode status;
        string url = string.Concat(BaseUrl, StringTable.Get(-473051864));
        // An empty Symbol is replaced with Environment.TickCount text; a null Symbol is left
        // unchanged.
        if (o.Symbol == string.Empty)
            o.Symbol = Environment.TickCount.ToString();
        // Market orders are always forced to FOK before the body is built.
        if (o.OrderType == ordType.MARKET)
            o.TimeInForce = ordTimeInForce.FOK;

        body = string.Concat(new string[]
        {
            StringTable.Get(-473051658), o.Venue,
            StringTable.Get(-473051665), o.Side.ToString().ToUpper(),
            StringTable.Get(-473051706), o.OrderType.ToString().ToUpper(),
            StringTable.Get(-473051724)
        });
        body = string.Concat(new string[]
        {
            body,
            StringTable.Get(-473051715),
            o.Quantity.ToString(StringTable.Get(-473051875)),
            StringTable.Get(-473051735),
            FormatTimeInForce(o.TimeInForce),
            StringTable.Get(-473048518)
        });
        if (o.OrderType == ordType.LIMIT)
            body = string.Concat(body, StringTable.Get(-473051762), o.LimitPrice.ToString(StringTable.Get(-473044294)), StringTable.Get(-473048518));
        body += StringTable.Get(-473047849);
        AppendLog(string.Concat(StringTable.Get(-473044099), body));

        SendRequest(url, string.Empty, body, StringTable.Get(-473042169), out json, out status);
        if (status == HttpStatusCode.OK && json != StringTable.Get(-473043796))
        {
            AppendLog(string.Concat(StringTable.Get(-473044134), json));
            try
            {
                JsonObject response = (JsonObject)JsonConvert.Import(json);
                o.Account = response[StringTable.Get(-473046447)].ToString();
                // The tracked entry is built after o.Account is set, so CheckOrders polls using
                // the id the exchange returned.
                OpenOrders.Add(new Order(o));
                AppendLog(string.Format(StringTable.Get(-473049075), o.Account, json));
                o.Status = ordStatus.OPENED;
                OrderUpdated?.Invoke(this, o);
                return true;
            }
            catch (Exception ex)
            {
                // An OK reply that is not an object or lacks the id field still counts as a
                // rejection.
                AppendLog(string.Concat(StringTable.Get(-473043993), ex.StackTrace));
                o.Status = ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, o);
                return false;
            }
        }

        // On HTTP failure the raw response text is kept in Note for the caller.
        o.Note = json;
        o.Status = ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, o);
        AppendLog(string.Format(StringTable.Get(-473044045), status.ToString(), json));
        return false;
    }

    /// <summary>
    /// Marks every tracked order with the same Account as IsHedged, then sends the cancel request.
    /// Success returns true without changing the status, leaving CheckOrders to report the cancel
    /// later; a failure raises CANCEL_REJECTED.
    /// </summary>
    public bool CancelOrder(Order o)
    {
        string body = null;
        string json;
        HttpStatusCode status;
        AppendLog(string.Concat(StringTable.Get(-473044082), o.Account));
        for (int i = 0; i < OpenOrders.Count; i++)
        {
            if (OpenOrders[i].Account == o.Account)
                OpenOrders[i].IsHedged = true;
        }
        string url = string.Concat(BaseUrl, StringTable.Get(-473051960), o.Account);
        SendRequest(url, string.Empty, body, StringTable.Get(-473045734), out json, out status);
        if (status == HttpStatusCode.OK && json != StringTable.Get(-473043796))
        {
            try
            {
                // Parsed only to confirm the reply before logging; a parse failure skips the log
                // but still returns true.
                _ = (JsonObject)JsonConvert.Import(json);
                AppendLog(string.Format(StringTable.Get(-473047682), o.Account, json));
            }
            catch (Exception)
            {
            }
            return true;
        }

        o.Status = ordStatus.CANCEL_REJECTED;
        OrderUpdated?.Invoke(this, o);
        AppendLog(string.Format(StringTable.Get(-473044963), o.Account, status.ToString(), json));
        return false;
    }

    /// <summary>
    /// Fills s from an array of balance entries. With an instrument list, each name is upper-cased,
    /// compared with one entry field and added under the caller's spelling. Without a list, each
    /// entry whose amount parses above zero is added. Dictionary.Add throws on a duplicate key: on
    /// the list path the exception reaches the caller, and on the other path it is swallowed per
    /// entry.
    /// </summary>
    public void GetBalances(
      List<string> instruments,
      Dictionary<string, string> s)
    {
        string json;
        HttpStatusCode status;
        string url = string.Concat(BaseUrl, StringTable.Get(-473046113));
        SendRequest(url, string.Empty, null, StringTable.Get(-473043740), out json, out status);
        if (status != HttpStatusCode.OK || json == StringTable.Get(-473043796))
            return;

        JsonArray entries = (JsonArray)JsonConvert.Import(json);
        if (entries == null)
            return;

        if (instruments != null)
        {
            foreach (string instrument in instruments)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    JsonObject entry = (JsonObject)entries[i];
                    if (entry[StringTable.Get(-473052548)].ToString() == instrument.ToUpper())
                        s.Add(instrument, entry[StringTable.Get(-473052561)].ToString());
                }
            }
        }
        else
        {
            for (int i = 0; i < entries.Length; i++)
            {
                JsonObject entry = (JsonObject)entries[i];
                try
                {
                    double amount = double.Parse(entry[StringTable.Get(-473050716)].ToString());
                    if (amount > 0d)
                        s.Add(entry[StringTable.Get(-473052577)].ToString(), entry[StringTable.Get(-473050716)].ToString());
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Always returns false and leaves positions untouched.
    /// </summary>
    public bool GetPositions(
      List<Position> positions,
      List<string> instruments)
    {
        return false;
    }

    /// <summary>
    /// Checks a boolean flag in the response: when it is true, returns one field of the nested
    /// result object; otherwise logs the response's error field. Returns an empty string on
    /// failure, and parse exceptions are not caught here.
    /// </summary>
    public string GetSymbolInfo(string sym)
    {
        string json;
        HttpStatusCode status;
        string body = string.Concat(StringTable.Get(-473052600), sym);
        string url = string.Concat(BaseUrl, StringTable.Get(-473052616));
        SendRequest(url, string.Empty, body, StringTable.Get(-473043740), out json, out status);
        if (status == HttpStatusCode.OK && json != StringTable.Get(-473043796))
        {
            JsonObject response = (JsonObject)JsonConvert.Import(json);
            if (bool.Parse(response[StringTable.Get(-473045577)].ToString()))
            {
                JsonObject result = (JsonObject)response[StringTable.Get(-473049105)];
                return result[StringTable.Get(-473052648)].ToString();
            }
            AppendLog(string.Concat(StringTable.Get(-473044493), sym, StringTable.Get(-473044632), response[StringTable.Get(-473052662)].ToString()));
        }
        else
        {
            AppendLog(string.Concat(StringTable.Get(-473050177), sym, StringTable.Get(-473044632), json));
        }
        return string.Empty;
    }

    /// <summary>
    /// Follows the same flow as GetSymbolInfo, with symbol, size and side in the body and the size
    /// formatted by a table format string. The chosen result field is logged and returned, or an
    /// empty string on failure.
    /// </summary>
    public string RequestQuote(
      string symbol,
      double orderSize,
      string side)
    {
        string json;
        HttpStatusCode status;
        string body = string.Concat(new string[]
        {
            StringTable.Get(-473052600), symbol,
            StringTable.Get(-473045882), orderSize.ToString(StringTable.Get(-473044680)),
            StringTable.Get(-473044703), side
        });
        string url = string.Concat(BaseUrl, StringTable.Get(-473052420));
        SendRequest(url, string.Empty, body, StringTable.Get(-473043740), out json, out status);
        if (status == HttpStatusCode.OK && json != StringTable.Get(-473043796))
        {
            JsonObject response = (JsonObject)JsonConvert.Import(json);
            if (bool.Parse(response[StringTable.Get(-473045577)].ToString()))
            {
                JsonObject result = (JsonObject)response[StringTable.Get(-473049105)];
                string value = result[StringTable.Get(-473052457)].ToString();
                AppendLog(string.Concat(StringTable.Get(-473046458), value));
                return value;
            }
            AppendLog(string.Concat(StringTable.Get(-473044493), symbol, StringTable.Get(-473044632), response[StringTable.Get(-473052662)].ToString()));
        }
        else
        {
            AppendLog(string.Concat(StringTable.Get(-473044493), symbol, StringTable.Get(-473044632), json));
        }
        return string.Empty;
    }

    /// <summary>
    /// Always reports success without any network call.
    /// </summary>
    public bool Connect()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Maps each GatewayBase member onto a member of this class; several map to differently named
    /// ones, such as UpdateStatusInterval to RequestInterval, which Initialize uses for the rate
    /// gate.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return Qualifier; } set { Qualifier = value; } }

    int GatewayBase.UpdateStatusInterval { get { return RequestInterval; } set { RequestInterval = value; } }

    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }

    string GatewayBase.Passphrase { get { return Endpoint; } set { Endpoint = value; } }

    int GatewayBase.WorkThreadsCount { get { return Priority; } set { Priority = value; } }

    bool GatewayBase.OpenAccessKeysForChannel { get { return IsActive; } set { IsActive = value; } }

    ConnectionStatus GatewayBase.ConnectionStatus { get { return Status; } set { Status = value; } }

    /// <summary>
    /// Exposes the log list itself, so readers of AccountBalance see the entries AppendLog writes.
    /// </summary>
    List<string> GatewayBase.AccountBalance { get { return Log; } set { Log = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }

    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteUpdated += value; } remove { QuoteUpdated -= value; } }

    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    /// <summary>
    /// Call this before any other member, because it runs Initialize.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }

    void GatewayBase.RefreshQuotes() { UpdatePrices(); }

    bool GatewayBase.StartTradeConnect() { return Connect(); }

    void GatewayBase.UpdateOrderStatus() { CheckOrders(); }

    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }

    /// <summary>
    /// Fills the settings dictionary with balances through GetBalances.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBalances(symbols, settings); }

    string GatewayBase.GetBalanceInformation(string key) { return GetSymbolInfo(key); }

    /// <summary>
    /// Requests a quote through RequestQuote, passing destination as the side argument.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return RequestQuote(asset, amount, destination); }

    #endregion
}
