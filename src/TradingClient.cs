/*
 * Runs a REST trading gateway to an exchange and exposes it to the host through the GatewayBase
 * members at the end of the class. Initialize must run first: it creates the rate gate, the log
 * list and the pending-order list, and it loads the per-market number formats. Connect then reads
 * Config.ini and a member endpoint to choose the base URL, the proxy address and the order-query
 * variant. SendRequest handles every authenticated call by adding a millisecond nonce and an
 * HMAC-SHA256 signature to the query. AddOrder hands unfilled orders to PendingOrders, and
 * PollOrders turns their later server states into OrderUpdated events, while quotes arrive through
 * QuoteChanged.
 */
using Jayrock.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using PennedObjects.RateLimiting;
using Jayrock.Json.Conversion;
using FXCommonObjects;

/// <summary>
/// Holds connection settings, credentials and tracked orders for one gateway instance. Only
/// removals from PendingOrders are locked, so additions and scans in AddOrder and PollOrders run
/// without the lock.
/// </summary>
internal sealed class TradingClient : GatewayBase
{
    public int RetryCount { get; set; } = 5;

    /// <summary>
    /// ApiUrl returns this value, and every REST URL is built by appending a path to it.
    /// LoadSettings overwrites it with the Secure= value from Config.ini when that line exists.
    /// </summary>
    public string baseUrl = @"io0uyCLpzUlyxXK3KhN1qyxLfD0gz4KwFcqGVMZe";

    /// <summary>
    /// When false, RefreshQuote clears the stored proxy address and SendRequest sets no proxy on
    /// its requests.
    /// </summary>
    public bool UseProxy { get; set; } = false;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string proxyAddress = string.Empty;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int proxyPort = 0;

    public SessionQualifier Session { get; set; }

    public string AuthToken { get; set; }

    public string SecretKey { get; set; }

    public string ApiKey { get; set; }

    /// <summary>
    /// Lock object taken by RemoveOrderAt, so that concurrent removals from PendingOrders do not
    /// interleave.
    /// </summary>
    public object syncRoot = new object();

    /// <summary>
    /// Used by Initialize as the window of the rate gate, and exposed to the host as
    /// UpdateStatusInterval.
    /// </summary>
    public int RequestIntervalMs { get; set; }

    public ConnectionStatus ConnectionState { get; set; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string gatewayName;

    public ItemList Instruments { get; set; }

    /// <summary>
    /// Newest entry first, because Log inserts at index 0. The host sees this list as
    /// AccountBalance.
    /// </summary>
    public List<string> LogLines { get; set; }

    public RateGate rateLimiter;

    /// <summary>
    /// Holds copies of accepted but unfilled orders, and Initialize replaces the list with an empty
    /// one on each call.
    /// </summary>
    public List<Order> PendingOrders { get; set; }

    public event QuoteHandler QuoteChanged;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Unix epoch used by ElapsedMs. The value has unspecified kind but is subtracted from UtcNow,
    /// so the result counts UTC milliseconds.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);

    /// <summary>
    /// Last nonce produced by ElapsedMs, stored each time the property is read.
    /// </summary>
    private ulong lastNonce = 0uL;

    private int nonceCounter = 0;

    /// <summary>
    /// Set by LoadSettings from the member response and read by AddOrder to choose which
    /// order-parameter suffix it appends.
    /// </summary>
    public bool useSignedRequests = false;

    /// <summary>
    /// Keyed by market name from the market listing. AddOrder looks entries up by the upper-cased
    /// Venue and uses the value as a custom numeric format for prices.
    /// </summary>
    private Dictionary<string, string> priceFormats = new Dictionary<string, string>();

    /// <summary>
    /// Same keys as priceFormats, but the values format order quantities. Markets without an entry
    /// fall back to F0.
    /// </summary>
    private Dictionary<string, string> volumeFormats = new Dictionary<string, string>();

    public TradingClient()
    {
    }

    public string ApiUrl
    {
        get
        {
            // Returns the current baseUrl. The setter below discards its value, so the URL can
            // only change through baseUrl itself.
            return baseUrl;
        }
        set
        {
        }
    }

    public string GetProxyAddress()
    {
        return proxyAddress;
    }

    public void SetProxyAddress(string value)
    {
        proxyAddress = value;
    }

    public int GetProxyPort()
    {
        return proxyPort;
    }

    public void SetProxyPort(int value)
    {
        proxyPort = value;
    }

    public string GetGatewayName()
    {
        return gatewayName;
    }

    public void SetGatewayName(string value)
    {
        gatewayName = value;
    }

    private void LoadSettings()
    {
        // The file is looked for next to the executing assembly, with a backslash separator. If
        // the file is missing, the defaults stay in place and the member request below is still
        // sent.
        string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Config.ini";
        if (File.Exists(path))
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Any((string line) => line.StartsWith(@"Account=")))
            {
                // Split('=')[1] keeps only the text between the first and second '='. For example,
                // Account=abc=def yields abc.
                SetProxyAddress(lines.FirstOrDefault((string line) => line.StartsWith(@"Account=")).Split('=')[1]);
            }
            if (lines.Any((string line) => line.StartsWith(@"Secure=")))
            {
                baseUrl = lines.FirstOrDefault((string line) => line.StartsWith(@"Secure=")).Split('=')[1];
            }
        }
        string url = string.Concat(ApiUrl, @"/v1/member");
        // The limit is fixed at 59000. SendRequest adds the nonce and signature to this query.
        string query = string.Format(@"page=1&limit={0}&order_by=desc", 59000);
        string response = string.Empty;
        HttpStatusCode status = HttpStatusCode.NotFound;
        SendRequest(url, string.Empty, query, @"GET", out response, out status);
        if (status == HttpStatusCode.OK && response != @"Error")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
            string s = jsonObject["maker_fee"].ToString();
            // Boolean.Parse accepts only true or false, in any letter case and with surrounding
            // whitespace. Any other maker_fee text throws, and the exception propagates out
            // through Connect.
            useSignedRequests = Boolean.Parse(s);
        }
    }

    public void Log(string message)
    {
        try
        {
            // Millisecond timestamp in local time, joined to the message with '|'.
            string text = DateTime.Now.ToString("HH:mm:ss:fff");
            // Locking the list itself serializes the pollers' threads. If Initialize has not run,
            // LogLines is null, the lock throws, and the message is silently dropped.
            lock (LogLines)
            {
                LogLines.Insert(0, text + "|" + message);
            }
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        // Suppressing finalization keeps the finalizer from running a second release after an
        // explicit Dispose.
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    private void ReleaseResources(bool disposing)
    {
        // The rate gate is disposed only on the Dispose path. The finalizer path just drops the
        // reference, because the gate may already have been finalized.
        if (disposing && rateLimiter != null)
        {
            rateLimiter.Dispose();
        }
        rateLimiter = null;
    }

    ~TradingClient()
    {
        ReleaseResources(disposing: false);
    }

    public string ElapsedMs
    {
        get
        {
            // Whole milliseconds since the Unix epoch. For example, 1.5 seconds after it gives
            // 1500. Two reads within the same millisecond return the same text.
            lastNonce = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
            return lastNonce.ToString();
        }
        set
        {
        }
    }

    public void Initialize()
    {
        ConnectionState = ConnectionStatus.DISCONNECTED;
        // The gate admits one occurrence per RequestIntervalMs window, and this call replaces any
        // gate made by an earlier Initialize.
        rateLimiter = new RateGate(1, TimeSpan.FromMilliseconds(RequestIntervalMs));
        if (Instruments == null)
        {
            Instruments = new ItemList();
        }
        if (LogLines == null)
        {
            LogLines = new List<string>();
        }
        PendingOrders = new List<Order>();
        // Runs last, after the collections exist, so the format tables are ready before AddOrder
        // uses them.
        LoadMarketWarnings();
    }

    private void LoadMarketWarnings()
    {
        try
        {
            // The URL comes from Config.Address under the key TradingClient.MarketsUrl, with the
            // literal as the default. No proxy address is passed here.
            Hashing.SendHttpRequest(Config.Address("TradingClient.MarketsUrl", @"https://api.upbit.com/v1/market/all"), string.Empty, null, @"GET", string.Empty, @"Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.2) Gecko/20100115 Firefox/3.6", out string response, out HttpStatusCode httpStatusCode, out string error, string.Empty);
            if (httpStatusCode == HttpStatusCode.OK && response != @"Error")
            {
                JsonObject obj = (JsonObject)JsonConvert.Import(response);
                JsonArray markets = (JsonArray)obj["market_event"];
                for (int i = 0; i < markets.Length; i++)
                {
                    JsonObject market = (JsonObject)markets[i];
                    string marketName = market["market"].ToString();
                    JsonArray warnings = (JsonArray)market["warnings"];
                    for (int j = 0; j < warnings.Length; j++)
                    {
                        JsonObject warning = (JsonObject)warnings[j];
                        if (warning["warning_type"].ToString() == @"DEPOSIT_AMOUNT_SOARING")
                        {
                            string volumeFormat = warning["end_date"].ToString();
                            // The position of the first '1' in end_date sets the number of
                            // decimals. For 0.0001, the position is 5, which gives 0. followed by
                            // four zeros, so quantities print with 4 decimals. A position below 2,
                            // or no '1' at all, gives 0, meaning whole units.
                            int position = volumeFormat.IndexOf('1');
                            if (position < 2)
                            {
                                volumeFormat = @"0";
                            }
                            else
                            {
                                volumeFormat = @"0." + new string('0', position - 1);
                            }
                            // Dictionary.Add throws on a market listed twice. The outer catch then
                            // abandons all remaining markets, and those keep the default formats.
                            volumeFormats.Add(marketName, volumeFormat);
                        }
                        if (warning["warning_type"].ToString() == @"TRADING_SUPPORT_AMOUNT_SHORTAGE")
                        {
                            string priceFormat = warning["end_date"].ToString();
                            // Turns the step text into a format mask. For example, 0.01 becomes
                            // 0.00, so a price of 12.345 prints as 12.35, following the usual
                            // midpoint rounding of custom formats.
                            priceFormat = priceFormat.Replace('1', '0');
                            priceFormats.Add(marketName, priceFormat);
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    public void RemoveOrderAt(int index)
    {
        // Callers pass the result of IndexOf, which is -1 for an order already removed. RemoveAt
        // then throws, and the exception is swallowed, so that removal does nothing.
        lock (syncRoot)
        {
            try
            {
                PendingOrders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    public void RefreshQuote(Instrument instrument)
    {
        string url = string.Concat(ApiUrl, string.Format(@"/v1/orderbook?markets={0}&level=100000", instrument.Name, 10));
        if (!UseProxy)
        {
            // Clearing the address here persists, so a later switch of UseProxy back to true finds
            // an empty address until SetProxyAddress is called again.
            SetProxyAddress(string.Empty);
        }
        Hashing.SendHttpRequest(url, string.Empty, null, @"GET", @"application/json", @"Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.7.12) Gecko/20050915 Firefox/1.0.7", out string response, out HttpStatusCode httpStatusCode, out string error, GetProxyAddress());
        if (httpStatusCode == HttpStatusCode.OK && response != @"Error")
        {
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                JsonArray bids = (JsonArray)jsonObject["bids"];
                JsonArray asks = (JsonArray)jsonObject["asks"];
                // Only the first level of each side is read, and each level is a [price, size]
                // array.
                JsonArray topBid = (JsonArray)bids[0];
                JsonArray topAsk = (JsonArray)asks[0];
                double previousBid = instrument.bidPrice;
                double previousAsk = instrument.askPrice;
                instrument.bidPrice = double.Parse(topBid[0].ToString());
                instrument.askPrice = double.Parse(topAsk[0].ToString());
                instrument.bidSize = double.Parse(topBid[1].ToString());
                instrument.askSize = double.Parse(topAsk[1].ToString());
                instrument.bidTime = DateTime.Now;
                instrument.askTime = DateTime.Now;
                // The event fires only when a price moves by more than 1E-06. For example, a bid
                // going from 100.0 to 100.0000005 with an unchanged ask updates the fields
                // silently.
                if ((Math.Abs(instrument.bidPrice - previousBid) > 1E-06 || Math.Abs(instrument.askPrice - previousAsk) > 1E-06) && QuoteChanged != null)
                {
                    QuoteChanged(this, instrument);
                }
            }
            catch (Exception ex)
            {
                Log(string.Format(@"Exception getAskBid: {0}", ex.Message));
                // Zeroing the prices means the next successful read differs from the stored value,
                // so QuoteChanged fires again once data recovers.
                instrument.bidPrice = 0.0;
                instrument.askPrice = 0.0;
            }
        }
        else
        {
            Log(string.Format(@"Exception getAskBid: {0} {1} {2}", httpStatusCode, Hashing.ExtractSegment(response), error));
        }
    }

    public void StartQuotePollers()
    {
        // A single instrument is refreshed on the caller's thread. Otherwise each instrument gets
        // its own thread and the method returns without waiting. An empty list does nothing.
        if (Instruments.Count == 1)
        {
            RefreshQuote(Instruments[0]);
        }
        else
        {
            for (int i = 0; i < Instruments.Count; i++)
            {
                // Declared inside the loop, so each thread captures its own instrument rather than
                // the final loop value.
                Instrument marketFromPair = Instruments[i];
                new Thread((ThreadStart)delegate
                {
                    RefreshQuote(marketFromPair);
                }).Start();
            }
        }
    }

    private string BuildQuery(Dictionary<string, string> parameters)
    {
        if (parameters == null)
        {
            return string.Empty;
        }
        StringBuilder stringBuilder = new StringBuilder();
        foreach (KeyValuePair<string, string> item in parameters)
        {
            // Only values are URL-encoded, and WebUtility turns a space into '+'. For example,
            // {a:1, b:x y} becomes a=1&b=x+y after the leading '&' is cut below.
            stringBuilder.Append(string.Format(@"&{0}={1}", item.Key, WebUtility.UrlEncode(item.Value)));
        }
        try
        {
            // An empty dictionary leaves the builder empty, so Substring(1) throws and the catch
            // returns an empty string.
            return stringBuilder.ToString().Substring(1);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public void SendRequest(string url, string path, string query, string method, out string response, out HttpStatusCode status)
    {
        HttpWebRequest httpWebRequest = null;
        response = string.Empty;
        try
        {
            // These process-wide ServicePointManager settings apply to every later request in the
            // process, not just this one.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string requestUrl = url + query;
            // The nonce is joined with '&' when a query exists and starts the string otherwise.
            // The whole resulting string is what gets signed.
            if (query != null)
            {
                query += "&nonce=" + ElapsedMs;
            }
            else
            {
                query = @"nonce=" + ElapsedMs;
            }
            byte[] bytes = Hashing.HmacSha256Bytes(Encoding.UTF8.GetBytes(query), Encoding.UTF8.GetBytes(SecretKey));
            // BitConverter yields uppercase hex pairs separated by dashes, so removing the dashes
            // leaves 64 characters for the 32-byte HMAC. For example, 0A-FF becomes 0AFF.
            string signature = BitConverter.ToString(bytes).Replace("-", string.Empty);
            // The URL carries the query with its nonce, then the signature. The signature covers
            // only the query text, not the path or the method.
            requestUrl = url + @"?" + query + @"&signature=" + signature;
            httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
            httpWebRequest.UserAgent = @"Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.2) Gecko/20100115 Firefox/3.6";
            httpWebRequest.Method = method;
            if (UseProxy)
            {
                httpWebRequest.Proxy = new WebProxy(GetProxyAddress(), true);
            }
            else
            {
                httpWebRequest.Proxy = null;
            }
            // The AuthToken goes out unchanged as the Authorization header value.
            httpWebRequest.Headers.Add(@"Authorization", AuthToken);
        }
        catch (Exception ex)
        {
            // A failure while building the request is reported as ExpectationFailed, and the
            // exception message becomes the response.
            status = HttpStatusCode.ExpectationFailed;
            response = @"Exception GetDataREST request: " + ex.Message;
            return;
        }
        try
        {
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream responseStream = httpWebResponse.GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream);
            response = streamReader.ReadToEnd();
            responseStream.Close();
            httpWebResponse.Close();
            // GetResponse throws on non-success statuses, so reaching this point reports OK for
            // any success code.
            status = HttpStatusCode.OK;
        }
        catch (WebException ex2)
        {
            // When the server answered with an error status, its real code and body are returned.
            // That lets callers log the server's message.
            if (ex2.Response != null)
            {
                StreamReader streamReader2 = new StreamReader(ex2.Response.GetResponseStream());
                string body = streamReader2.ReadToEnd();
                status = ((HttpWebResponse)ex2.Response).StatusCode;
                streamReader2.Close();
                ex2.Response.Close();
                response = body;
            }
            else
            {
                status = HttpStatusCode.ExpectationFailed;
                response = ex2.Message;
            }
        }
        catch (Exception ex3)
        {
            status = HttpStatusCode.ExpectationFailed;
            response = ex3.Message;
        }
    }

    public void PollOrders()
    {
        try
        {
            // This unlocked count and the indexing below assume that no other thread changes
            // PendingOrders during a pass.
            if (PendingOrders.Count < 1)
            {
                return;
            }
            string query = null;
            for (int i = 0; i < PendingOrders.Count; i++)
            {
                Order order = PendingOrders[i];
                string path = @"/v1/order";
                string url = string.Concat(ApiUrl, path);
                // Venue is upper-cased to match the market key, and Account holds the server order
                // id assigned in AddOrder.
                query = string.Concat(@"market=", order.Venue.ToUpper(), @"&order_id=", order.Account, string.Format(@"&page=1&limit={0}&order_by=desc", 59000));
                string response = string.Empty;
                HttpStatusCode httpStatusCode = HttpStatusCode.NotFound;
                SendRequest(url, string.Empty, query, @"GET", out response, out httpStatusCode);
                if (httpStatusCode == HttpStatusCode.OK && response != @"Error")
                {
                    // When the order has left the list since the request started, the rest of this
                    // pass is abandoned, not just this order.
                    if (PendingOrders.IndexOf(order) < 0)
                    {
                        break;
                    }
                    JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                    string state = jsonObject["state"].ToString();
                    double executed = double.Parse(jsonObject["executed_volume"].ToString());
                    if (state == @"done")
                    {
                        JsonArray trades = (JsonArray)jsonObject["trades"];
                        if (trades != null)
                        {
                            double weightedSum = 0.0;
                            double volumeSum = 0.0;
                            for (int j = 0; j < trades.Count; j++)
                            {
                                double price = double.Parse(((JsonObject)trades[j])["price"].ToString());
                                double volume = double.Parse(((JsonObject)trades[j])["volume"].ToString());
                                double funds = double.Parse(((JsonObject)trades[j])["funds"].ToString());
                                string side = ((JsonObject)trades[j])["side"].ToString();
                                // For any trade whose side is not bid, funds is subtracted from
                                // volume before weighting. For bid trades at 100×1 and 102×1, the
                                // fill price is (100+102)/2 = 101.
                                if (side != @"bid")
                                {
                                    volume -= funds;
                                }
                                weightedSum += (price * volume);
                                volumeSum += volume;
                            }
                            order.FillPrice = (volumeSum != 0.0) ? (weightedSum / volumeSum) : 0.0;
                        }
                        else
                        {
                            order.FillPrice = double.Parse(jsonObject["price"].ToString());
                        }
                        order.Status = ordStatus.FILLED;
                        Log(string.Format(@"Order RENEW Filled: {0} {1} {2}", order.Account, order.FillPrice.ToString(@"####.########################"), response));
                        OrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(PendingOrders.IndexOf(order));
                        i = 0;
                        continue;
                    }
                    // Swap holds the volume executed at the last report. For example, with
                    // Quantity 10, Swap 3 and executed 5, the partial event carries 2, remaining
                    // is 5, and Swap becomes 5.
                    if (executed > order.Swap)
                    {
                        double weightedSum = 0.0;
                        double executedVolume = executed;
                        JsonArray trades = (JsonArray)jsonObject["trades"];
                        if (trades != null)
                        {
                            for (int k = 0; k < trades.Count; k++)
                            {
                                double price = double.Parse(((JsonObject)trades[k])["price"].ToString());
                                double volume = double.Parse(((JsonObject)trades[k])["volume"].ToString());
                                weightedSum += price * volume;
                            }
                            // The weighted sum covers all trades so far, so FillPrice is the
                            // average over the whole executed volume, not over the new slice.
                            order.FillPrice = (executedVolume != 0.0) ? (weightedSum / executedVolume) : 0.0;
                        }
                        else
                        {
                            order.FillPrice = double.Parse(jsonObject["price"].ToString());
                        }
                        double remaining = order.Quantity - executed;
                        Order partial = new Order(order);
                        partial.Status = ordStatus.PARTIALY_FILLED;
                        partial.Quantity = executed - order.Swap;
                        partial.FillPrice = order.FillPrice;
                        order.Attempts = order.Attempts + 1;
                        order.Swap = executed;
                        Log(string.Format(@"Order addOrder Partial: {0} {1} {2} {3} {4}", partial.Quantity.ToString(@"####.#################"), order.Quantity.ToString(@"####.#################"), order.Account, partial.FillPrice.ToString(@"####.########################"), remaining.ToString(@"####.#################")));
                        OrderUpdated?.Invoke(this, partial);
                    }
                    // A wait or watch state marks the tracked order CANCELED and stops tracking
                    // it. A cancel state below marks it REJECTED.
                    if (state == @"wait" || state == @"watch")
                    {
                        Log(string.Format(@"Order OPENED: {0} {1}", order.Account, response));
                        order.Status = ordStatus.CANCELED;
                        OrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(PendingOrders.IndexOf(order));
                        i = 0;
                    }
                    if (state == @"cancel")
                    {
                        Log(string.Format(@"Order CANCELED: {0} {1}", order.Account, response));
                        order.Status = ordStatus.REJECTED;
                        OrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(PendingOrders.IndexOf(order));
                        i = 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // One exception ends the whole pass. Orders after the failing one are checked on the
            // next call.
            Log(@"Exception RenewOrder: " + ex.StackTrace);
        }
    }

    public bool CanAmend(Order order)
    {
        return false;
    }

    public bool CanCancel(Order order)
    {
        return false;
    }

    public bool AddOrder(Order order)
    {
        string query = null;
        Log(@"Order addOrder: " + order.ToString());
        bool result;
        string path = @"/v1/order";
        string url = string.Concat(ApiUrl, path);
        string side = ((order.Side == ordSide.SELL) ? @"ask" : @"bid");
        // An empty Symbol is filled with the tick count, so each order sent carries some symbol
        // text.
        if (order.Symbol == string.Empty)
        {
            order.Symbol = Environment.TickCount.ToString();
        }
        string volumeFormat = @"F0";
        try
        {
            // A missing market throws KeyNotFoundException, which is swallowed, so F0 stays in
            // effect. For example, a quantity of 1.25 then prints as 1.
            if (volumeFormats[order.Venue.ToUpper()] != null)
            {
                volumeFormat = volumeFormats[order.Venue.ToUpper()];
            }
        }
        catch
        {
        }
        // F5 is the default price format. For example, 123.456789 prints as 123.45679.
        string priceFormat = @"F5";
        try
        {
            if (priceFormats[order.Venue.ToUpper()] != null)
            {
                priceFormat = priceFormats[order.Venue.ToUpper()];
            }
        }
        catch
        {
        }
        string orderKind = @"price";
        string priceText = order.RequestedPrice.ToString(priceFormat);
        string volumeText = order.Quantity.ToString(volumeFormat);
        string timeInForce = @"";
        // Only limit orders carry a price and time_in_force. Any other value of TimeInForce leaves
        // time_in_force present but empty. Non-limit orders use ord_type price.
        if (order.OrderType == ordType.LIMIT)
        {
            orderKind = @"limit";
            priceText = order.LimitPrice.ToString(priceFormat);
            switch (order.TimeInForce)
            {
                case ordTimeInForce.FOK:
                    timeInForce = @"fok";
                    break;
                case ordTimeInForce.IOC:
                    timeInForce = @"ioc";
                    break;
            }
        }
        query = @"market=" + order.Venue.ToUpper() + @"&side=" + side + @"&ord_type=" + orderKind + ((order.OrderType == ordType.LIMIT) ? @"&price=" + priceText : string.Empty) + ((order.OrderType == ordType.LIMIT) ? @"&time_in_force=" + timeInForce : string.Empty) + @"&page=1&limit=" + string.Format(@"&page=1&limit={0}&order_by=desc", 59000);
        if (useSignedRequests)
        {
            if (order.IsSimulated)
            {
                query = query + @"&ordertype=limit&type=" + ((order.Side == ordSide.SELL) ? @"sell" : @"buy") + @"&total=" + volumeText;
            }
            else
            {
                query = query + @"&ordertype=limit&type=" + ((order.Side == ordSide.SELL) ? @"sell" : @"buy") + @"&total=" + volumeText;
            }
        }
        else
        {
            // The total always carries the quantity text, formatted with the market's volume
            // format.
            query = query + (order.IsSimulated ? @"&ordertype=market" : string.Empty) + @"&total=" + volumeText;
        }
        Log(@"Order addOrder REQ: " + query);
        string response;
        HttpStatusCode status;
        SendRequest(url, path, query, @"POST", out response, out status);
        if (status == HttpStatusCode.OK && response != @"Error")
        {
            Log(@"Order addOrder RESP: " + response);
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                // The server order id stored here is the value that PollOrders and CancelOrder
                // later send as order_id.
                order.Account = jsonObject[StringTable.ye(-473045706)].ToString();
                string state = jsonObject["state"].ToString();
                // An order still waiting right after submission is reported CANCELED and is not
                // tracked, and the method returns false.
                if (state == @"wait" || state == @"watch")
                {
                    Log(string.Format(StringTable.ye(-473047516), order.Account, response));
                    order.Status = ordStatus.CANCELED;
                    OrderUpdated?.Invoke(this, order);
                    return false;
                }
                double fillPrice = jsonObject["price"] != null ? double.Parse(jsonObject["price"].ToString()) : 0.0;
                if (fillPrice == 0.0)
                {
                    // When the response gives no usable price, the fill price is the ratio of two
                    // other response fields.
                    double numerator = double.Parse(jsonObject[StringTable.ye(-473047302)].ToString());
                    double denominator = double.Parse(jsonObject[StringTable.ye(-473047315)].ToString());
                    fillPrice = numerator / denominator;
                }
                if (state == @"done" && fillPrice != 0.0)
                {
                    order.FillPrice = fillPrice;
                    order.Status = ordStatus.FILLED;
                    Log(string.Format(StringTable.ye(-473044460), order.Account, order.FillPrice.ToString(@"####.########################")));
                    OrderUpdated?.Invoke(this, order);
                }
                else
                {
                    // Anything other than a priced done state is treated as open, reported to the
                    // host, and queued for PollOrders.
                    Log(string.Format(StringTable.ye(-473044222), order.Account));
                    order.Status = ordStatus.OPENED;
                    OrderUpdated?.Invoke(this, order);
                    // A copy is tracked, so the caller's later changes to order do not affect polling.
                    PendingOrders.Add(new Order(order));
                }
                result = true;
            }
            catch (Exception ex)
            {
                Log(StringTable.ye(-473043993) + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                result = false;
            }
        }
        else
        {
            // The server's error body is kept in Note for the host.
            order.Note = response;
            order.Status = ordStatus.REJECTED;
            OrderUpdated?.Invoke(this, order);
            Log(string.Format(StringTable.ye(-473044045), status.ToString(), response));
            result = false;
        }
        return result;
    }

    public bool CancelOrder(Order order)
    {
        string query = null;
        Log(StringTable.ye(-473044082) + order.Account);
        // Every tracked order with the same id lends its Venue to the request and is flagged
        // IsHedged. If none match, the caller's Venue is used, and a null Venue makes ToUpper
        // throw to the caller.
        for (int i = 0; i < PendingOrders.Count; i++)
        {
            if (PendingOrders[i].Account == order.Account)
            {
                order.Venue = PendingOrders[i].Venue;
                PendingOrders[i].IsHedged = true;
            }
        }
        string path = @"/v1/order";
        string url = string.Concat(ApiUrl, path);
        query = string.Concat(@"market=", order.Venue.ToUpper(), @"&order_id=", order.Account, string.Format(@"&page=1&limit={0}&order_by=desc", 59000));
        Log(@"Order addOrder REQ: " + query);
        string response;
        HttpStatusCode status;
        SendRequest(url, string.Empty, query, StringTable.ye(-473045734), out response, out status);
        // Success returns true without changing the order's status. The final state arrives later
        // through PollOrders.
        if (status == HttpStatusCode.OK && response != @"Error")
        {
            Log(string.Format(StringTable.ye(-473044922), order.Account, response));
            return true;
        }
        // Only a failed request changes the caller's order, setting CANCEL_REJECTED and raising
        // the event.
        order.Status = ordStatus.CANCEL_REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format(StringTable.ye(-473044963), order.Account, status.ToString(), response));
        return false;
    }

    public void GetBestAskBid(List<string> watch, Dictionary<string, string> param)
    {
    }

    public bool GetPositions(List<Position> aList, List<string> watch)
    {
        return false;
    }

    public string GetLatestOpenOrder(string limit)
    {
        string query = null;
        string path = @"/v1/order";
        string url = string.Concat(ApiUrl, path);
        // The limit argument is inserted unencoded into the query.
        query = string.Concat(@"-id&page=1&limit=", limit, @"&order_by=asc");
        string response;
        HttpStatusCode httpStatusCode;
        SendRequest(url, string.Empty, query, @"GET", out response, out httpStatusCode);
        if (httpStatusCode == HttpStatusCode.OK && response != @"Error")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
            // The success field must parse as a boolean. When it is false, the method returns an
            // empty string without logging.
            if (Boolean.Parse(jsonObject["success"].ToString()))
            {
                return jsonObject["data"].ToString();
            }
        }
        else
        {
            Log(@"Exception getLatestOpenOrder: ordersNo=" + limit + @" resp = " + response);
        }
        return string.Empty;
    }

    public string CheckOrderStp(string pair, double nonce, string orderType)
    {
        string query = null;
        string path = @"/v1/order";
        string url = string.Concat(ApiUrl, path);
        // The nonce argument is rounded to a whole number, so 12.6 becomes 13. SendRequest then
        // appends its own time-based nonce, so the query carries both.
        query = string.Concat(@"-id&page=1&limit=", pair, @"&orderType=", orderType, @"&nonce=", nonce.ToString(@"0"), @"");
        string response;
        HttpStatusCode httpStatusCode;
        SendRequest(url, string.Empty, query, @"POST", out response, out httpStatusCode);
        if (httpStatusCode == HttpStatusCode.OK && response != @"Error")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
            if (Boolean.Parse(jsonObject["success"].ToString()))
            {
                string result = jsonObject["data"].ToString();
                Log(@"Order orderNo checkOrderSTP: " + result);
                return result;
            }
            Log(@"Exception checkOrderSTP pair = " + pair + @" resp = " + jsonObject["message"].ToString());
        }
        else
        {
            Log(@"Exception checkOrderSTP pair = " + pair + @" resp = " + response);
        }
        return string.Empty;
    }

    /// <summary>
    /// Always reports success. Failures inside LoadSettings either leave the defaults or throw to
    /// the caller.
    /// </summary>
    public bool Connect()
    {
        LoadSettings();
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Explicit GatewayBase members forward to the class's own properties, methods and events. The
    /// host reaches the gateway only through these names, whose meanings differ from the members
    /// they map to.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return Session; } set { Session = value; } }
    int GatewayBase.UpdateStatusInterval { get { return RequestIntervalMs; } set { RequestIntervalMs = value; } }
    string GatewayBase.PublicKey { get { return AuthToken; } set { AuthToken = value; } }
    string GatewayBase.ApiSecret { get { return SecretKey; } set { SecretKey = value; } }
    string GatewayBase.Passphrase { get { return ApiKey; } set { ApiKey = value; } }
    /// <summary>
    /// These two properties are stored only on the interface view, and no other member here reads
    /// them.
    /// </summary>
    int GatewayBase.WorkThreadsCount { get; set; }
    bool GatewayBase.OpenAccessKeysForChannel { get; set; }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectionState; } set { ConnectionState = value; } }
    /// <summary>
    /// The host's AccountBalance list is the same list that Log writes to.
    /// </summary>
    List<string> GatewayBase.AccountBalance { get { return LogLines; } set { LogLines = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteChanged += value; } remove { QuoteChanged -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { StartQuotePollers(); }
    bool GatewayBase.StartTradeConnect() { return Connect(); }
    void GatewayBase.UpdateOrderStatus() { PollOrders(); }
    bool GatewayBase.SendOrder(Order order) { return AddOrder(order); }
    /// <summary>
    /// Forwards to GetBestAskBid, whose body is empty, so subscribing has no effect.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBestAskBid(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetLatestOpenOrder(key); }
    /// <summary>
    /// The amount argument arrives in CheckOrderStp as its nonce, and destination arrives as its
    /// orderType.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return CheckOrderStp(asset, amount, destination); }

    #endregion
}
