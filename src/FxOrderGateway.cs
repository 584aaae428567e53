/*
 * Connects an order gateway to a REST exchange API. It polls public order books into each
 * instrument's book and raises QuoteUpdated on a top-of-book change. It sends HMAC-signed private
 * calls through SendRequest to place, cancel and poll orders, and reports each status change
 * through OrderUpdated. Initialize (reached through GatewayBase.CreateWorkObject) must run first,
 * because it creates the pending-order list and, if they are unset, the instrument and log lists
 * that the other methods read. PlaceOrder adds accepted resting orders to PendingOrders, and
 * CheckOrderStatus polls them and removes finished ones. The GatewayBase region maps the
 * interface's members onto these methods and properties.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using Jayrock.Json;
using FXCommonObjects;

/// <summary>
/// Holds credentials, the endpoint prefix and mutable per-session lists, so one instance serves one
/// account and one set of instruments.
/// </summary>
sealed class FxOrderGateway : GatewayBase
{
    /// <summary>
    /// Reference point for Nonce. It is subtracted from DateTime.UtcNow, so the nonce counts
    /// milliseconds since 1970-01-01 UTC.
    /// </summary>
    DateTime epoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Overwritten on every read of Nonce. It holds only the most recent value.
    /// </summary>
    ulong nonceMillis = 0;
    string baseUrl;
    /// <summary>
    /// Only RemovePendingAt locks on this object in this class.
    /// </summary>
    public object SyncRoot = new object();
    /// <summary>
    /// Created in Initialize with one slot per RequestIntervalMs window. It is released in Dispose
    /// and set to null afterwards.
    /// </summary>
    public RateGate Limiter;

    public FxOrderGateway()
    {
    }

    public SessionQualifier SessionQualifier { get; set; }

    /// <summary>
    /// Returns a fixed name, and assignments to it are discarded.
    /// </summary>
    public string ExchangeName
    {
        get { return "Kraken"; }
        set { }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string Passphrase { get; set; }

    /// <summary>
    /// Sets how many book levels are requested per instrument and read from each side of the reply.
    /// It is also exposed as GatewayBase.WorkThreadsCount.
    /// </summary>
    public int DepthLevels { get; set; }

    public bool SuppressHeartbeats { get; set; }

    /// <summary>
    /// Read only when Initialize builds the RateGate, so a later change does not alter an existing
    /// limiter.
    /// </summary>
    public int RequestIntervalMs { get; set; }

    public ConnectionStatus SessionStatus { get; set; }

    /// <summary>
    /// Every request URL is this prefix followed by a path that starts with "/0/", so the stored
    /// value should not end with a slash.
    /// </summary>
    public string GetBaseUrl()
    {
        return this.baseUrl;
    }

    public void SetBaseUrl(string value)
    {
        this.baseUrl = value;
    }

    public ItemList Instruments { get; set; }

    /// <summary>
    /// Newest entry first, because Log inserts at index 0. It is also exposed as
    /// GatewayBase.AccountBalance.
    /// </summary>
    public List<string> LogMessages { get; set; }

    /// <summary>
    /// Orders accepted and resting on the exchange, waiting for CheckOrderStatus to observe a final
    /// state.
    /// </summary>
    public List<Order> PendingOrders { get; set; }

    public event QuoteHandler QuoteUpdated;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Prefixes local time on a 12-hour clock with milliseconds and AM/PM. It throws if LogMessages
    /// is still null, that is, before Initialize unless the list was assigned.
    /// </summary>
    public void Log(string m)
    {
        String d = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
        this.LogMessages.Insert(0, d + " " + m);
    }

    /// <summary>
    /// Disposes the limiter and suppresses finalization, so the finalizer's Dispose(false) never
    /// runs afterwards.
    /// </summary>
    public void ShutdownGateway()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the limiter only on the explicit path (disposing true). The finalizer path just
    /// drops the reference. A second call finds Limiter null and does nothing.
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

    ~FxOrderGateway()
    {
        this.Dispose(false);
    }

    /// <summary>
    /// Current UTC time as whole milliseconds since the epoch, in decimal text. For example, 2.5
    /// seconds after the epoch gives "2500". Every read recomputes it, and the setter ignores its
    /// value.
    /// </summary>
    public String Nonce
    {
        // Time right now in ms 
        get { 
            // The ulong cast truncates the fractional milliseconds.
            nonceMillis = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
            return nonceMillis.ToString();
        }
        set { }
    }

    /// <summary>
    /// Resets the session to DISCONNECTED. It keeps any Instruments and LogMessages already
    /// assigned, but always replaces PendingOrders, so orders tracked before a repeat call are no
    /// longer polled.
    /// </summary>
    public void Initialize()
    {
        this.SessionStatus = ConnectionStatus.DISCONNECTED;
        this.Limiter = new RateGate(1, TimeSpan.FromMilliseconds(this.RequestIntervalMs));
        if (this.Instruments == null) this.Instruments = new ItemList();
        if (this.LogMessages == null) this.LogMessages = new List<string>();
        this.PendingOrders = new List<Order>();
    }

    /// <summary>
    /// Removes under SyncRoot. An out-of-range index, such as -1 from IndexOf when the order is no
    /// longer present, is swallowed and nothing is removed.
    /// </summary>
    public void RemovePendingAt(int index)
    {
        lock (this.SyncRoot)
        {
            try
            {
                this.PendingOrders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Refresh the order book of every monitored instrument.
    /// </summary>
    public void RefreshQuotes()
    {
        string r = string.Empty;
        string requestBody = string.Empty;
        string url = string.Empty;
        string reqMethod = "GET";
        // One synchronous GET per instrument, in list order. A failure on one instrument is logged
        // and the loop moves on to the next.
        for (var i = 0; i < this.Instruments.Count; i++)
        {
            // For example, a pair named "ABC" with DepthLevels 10 gives base +
            // "/0/public/Depth?pair=ABC&count=10". The name is inserted without URL encoding.
            url = this.GetBaseUrl() + "/0/public/Depth?pair=" + this.Instruments[i].Name + "&count=" + this.DepthLevels.ToString();
            Instrument j = this.Instruments[i];
            requestBody = string.Empty;
            reqMethod = "GET";
            // These ServicePointManager settings are process-wide, so they affect every later web
            // request in the application domain, not only this one.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string errorText;
            HttpStatusCode httpStatusCode;
            // The reply text, status and error text come back through out parameters. errorText is
            // not read here.
            Hashing.SendHttpRequest(url, requestBody, null, reqMethod, StringTable.ye(-473042113), string.Empty,
                out r, out httpStatusCode, out errorText, string.Empty);
            // Only status OK with a reply other than "0" is parsed. Any other result leaves the
            // instrument's book and prices untouched.
            if (httpStatusCode == HttpStatusCode.OK && r != "0")
            {
                try
                {
                    // First let's get the data...
                    JsonObject json = (JsonObject)JsonConvert.Import(r);
                    // Then extract the data packet
                    JsonObject j2 = (JsonObject)json["result"];

                    // With "as", a missing or non-array side yields null. The first index into it
                    // then throws, and the catch below logs the error.
                    JsonArray bids = j2["buy"] as JsonArray;
                    JsonArray asks = j2["sell"] as JsonArray;

                    // Both lists belong to bidBook. Bids holds bids and Asks holds asks, and both
                    // are cleared before being refilled.
                    j.bidBook.Bids.Clear();
                    j.bidBook.Asks.Clear();

                    var ord_index = 0;
                    // Exactly DepthLevels entries are read. A reply with fewer entries throws
                    // part-way through, leaving the just-cleared book partly filled and no event
                    // raised.
                    for (ord_index = 0; ord_index < this.DepthLevels; ord_index++)
                    {
                        JsonObject nj = (JsonObject)bids[ord_index];
                        // X is the price, Y is the amount and the label is the level index, so
                        // level 0 is the top of the book.
                        var qo = new Point2D(
                            double.Parse(nj["price"].ToString()),
                            double.Parse(nj["amount"].ToString()),
                            ord_index.ToString());
                        j.bidBook.Bids.Add(qo);
                    }

                    for (ord_index = 0; ord_index < this.DepthLevels; ord_index++)
                    {
                        JsonObject nj = (JsonObject)asks[ord_index];
                        var qo = new Point2D(
                            double.Parse(nj["price"].ToString()),
                            double.Parse(nj["amount"].ToString()),
                            ord_index.ToString());
                        j.bidBook.Asks.Add(qo);
                    }
                    //
                    // Extract just the top of the book.
                    //
                    double bidpxnew = j.bidBook.Bids[0].X;
                    double askpxnew = j.bidBook.Asks[0].X;
                    double bidszcrt = j.bidBook.Bids[0].Y;
                    double askszcrt = j.bidBook.Asks[0].Y;

                    // Tolerance is 1e-10. A bid moving from 100.5 to 100.50000000001 differs by
                    // 1e-11 and raises no event, while any larger change in any of the four values
                    // updates all four together.
                    if (Math.Abs(j.bidPrice - bidpxnew) > 0.0000000001 ||
                        Math.Abs(j.askPrice - askpxnew) > 0.0000000001 ||
                        Math.Abs(j.askSize - askszcrt) > 0.0000000001 ||
                        Math.Abs(j.bidSize - bidszcrt) > 0.0000000001)
                    {
                        j.bidPrice = bidpxnew;
                        j.askPrice = askpxnew;
                        j.askSize = askszcrt;
                        j.bidSize = bidszcrt;

                        // Both timestamps take local time, even when only one side changed.
                        j.bidTime = DateTime.Now;
                        j.askTime = DateTime.Now;

                        // Raised synchronously on the polling thread, so a slow handler delays the
                        // next instrument's request.
                        this.QuoteUpdated?.Invoke(this, j);
                    }
                }
                catch (Exception hs)
                {
                    // Only the exception message is logged, not the instrument name or the reply.
                    this.Log(String.Format("{0}", hs.Message));
                }
            }
        }
    }

    /// <summary>
    /// Compute the signature of a request to a private endpoint.
    /// </summary>
    /// <param name="uri">URI of request</param>
    /// <param name="data">Data to send</param>
    /// <param name="nonce">Nonce of the request</param>
    /// <returns>Base64 signature</returns>
    public string ComputeSignature(Uri uri, string data, string nonce)
    {
        string urlpath = System.Net.WebUtility.UrlEncode(uri.ToString()).ToLower();

        // Null content is treated as empty, whose base64 form is the empty string.
        data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data ?? string.Empty));

        // The method word is always the literal "POST", even when SendRequest sends a GET. The
        // parts are joined with no separators.
        string left = this.ApiKey + "POST" + urlpath + nonce + data;
        // ApiSecret must be valid base64. Otherwise Convert throws FormatException, which
        // SendRequest turns into ExpectationFailed.
        HMACSHA512 msgDigestStore = new HMACSHA512(Convert.FromBase64String(this.ApiSecret));
        try
        {
            // HMAC-SHA512 yields 64 bytes, which encode to 88 base64 characters.
            byte[] hash = msgDigestStore.ComputeHash(Encoding.UTF8.GetBytes(left));
            return Convert.ToBase64String(hash);
        }
        finally
        {
            (msgDigestStore as IDisposable).Dispose();
        }
    }

    /// <summary>
    /// Send a signed request and read the reply.
    /// </summary>
    /// <param name="reqURI"></param>
    /// <param name="reqURItoken"></param>
    /// <param name="reqContent"></param>
    /// <param name="reqMethod"></param>
    /// <param name="requestBody"></param>
    /// <param name="httpStatusCode"></param>
    public void SendRequest(string reqURI, string reqURItoken, string reqContent, string reqMethod,
        out string requestBody, out HttpStatusCode httpStatusCode)
    {
        HttpWebRequest req = null;
        Stream reqStream = null;
        HttpWebResponse resp = null;
        string nonce;
        StreamWriter reqStreamWriter;
        Uri url;
        string signature;
        string authHeader;

        // First stage: build the request and its auth header. Any failure here returns
        // ExpectationFailed with a fixed marker body, and nothing is sent.
        try
        {
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // A malformed URI throws here and takes the early-return path.
            req = (HttpWebRequest)WebRequest.Create(reqURI);

            req.UserAgent = "A client that talks FIXP";
            req.ContentType = "application/json;charset=UTF-8";
            req.Accept = "application/json;charset=UTF-8";
            req.Method = reqMethod;
            // A reply that does not come within 100 s fails the request instead of blocking.
            req.Timeout = 100000;
            // A null proxy makes the request bypass any system proxy settings.
            req.Proxy = null;

            url = new Uri(reqURI);
            // The nonce is read once, so the signature and the header carry the same value.
            nonce = this.Nonce;
            signature = this.ComputeSignature(url, reqContent, nonce);
            // The header value joins StringTable.ye pieces with the key, the signature and the
            // nonce, in that order.
            authHeader = StringTable.ye(-473069979) + this.ApiKey + StringTable.ye(-473069994) + signature
                + StringTable.ye(-473069994) + nonce;
            req.Headers.Add(StringTable.ye(-473054699), authHeader);
        }
        catch (Exception)
        {
            httpStatusCode = HttpStatusCode.ExpectationFailed;
            requestBody = "EXCEPTION_CREATING WEBREQUEST";
            return;
        }

        try
        {
            // Null content sends no body, which is how GetAccountField issues its GET. An empty
            // string still opens the request stream and writes nothing.
            if (reqContent != null)
            {
                // Disposing the writer closes the request stream, and the request stream must be
                // closed before GetResponse.
                reqStreamWriter = new StreamWriter(req.GetRequestStream());
                try
                {
                    reqStreamWriter.Write(reqContent);
                }
                finally
                {
                    (reqStreamWriter as IDisposable).Dispose();
                }
            }

            // HttpWebRequest throws WebException for non-success status codes, so reaching the
            // next lines means a success reply.
            resp = (HttpWebResponse)req.GetResponse();
            reqStream = resp.GetResponseStream();
            StreamReader reader = new StreamReader(reqStream);
            requestBody = reader.ReadToEnd();
            reqStream.Close();
            resp.Close();
            // Every success status is reported as OK, which is what all callers test for.
            httpStatusCode = HttpStatusCode.OK;
        }
        catch (WebException wex)
        {
            // A server error reply is passed through with its real status code and body, so
            // callers log the exchange's message.
            if (wex.Response != null)
            {
                // Display the status.
                var stream = new StreamReader(wex.Response.GetResponseStream());
                string body = stream.ReadToEnd();
                httpStatusCode = ((HttpWebResponse)(wex.Response)).StatusCode;
                stream.Close();
                wex.Response.Close();
                requestBody = body;
            }
            else
            {
                // No response at all, for example after a DNS failure or the 100 s timeout, is
                // reported as ExpectationFailed with the exception text.
                httpStatusCode = HttpStatusCode.ExpectationFailed;
                requestBody = wex.Message;
            }
        }
        catch (Exception exr)
        {
            httpStatusCode = HttpStatusCode.ExpectationFailed;
            requestBody = exr.Message;
        }
    }

    /// <summary>
    /// Check order status.
    /// </summary>
    public void CheckOrderStatus()
    {
        // The whole pass is one try. Any exception logs its stack trace and ends the pass, so the
        // remaining orders wait for the next call.
        try
        {
            Order thePendingOrder;
            JsonObject jObject3;
            int k;
            string out_data;
            double sz;
            double remaining_sz;
            string temp;
            JsonObject jObject2;
            object error;

            // With no pending orders, no request is made.
            if (this.PendingOrders.Count < 1)
            {
                return;
            }

            out_data = null;
            // Orders are queried one per request, in list order. A status that reaches a break
            // ends the pass, so orders after it are checked on a later call.
            for (k = 0; k < this.PendingOrders.Count; k++)
            {
                thePendingOrder = this.PendingOrders[k];
                // The order was just read from index k, so this lookup fails only if the list
                // changed since then. The pass then stops.
                if (this.PendingOrders.IndexOf(thePendingOrder) < 0)
                {
                    return;
                }
                string kk = this.GetBaseUrl() + "/0/private/QueryOrders";

                // Account holds the exchange id that PlaceOrder stored. It is sent as a form field
                // ending in "&".
                out_data = StringTable.ye(-473070007) + thePendingOrder.Account + "&";

                string theReply;
                HttpStatusCode httpStatusCode;
                this.SendRequest(kk, string.Empty, out_data, "POST", out theReply, out httpStatusCode);

                if (httpStatusCode == HttpStatusCode.OK && theReply != "0")
                {
                    jObject2 = (JsonObject)JsonConvert.Import(theReply);
                    error = jObject2["error"];
                    // An error field that serialises to "[]" means no errors. Anything else skips
                    // this order for this pass.
                    if (error != null && error.ToString() == "[]")
                    {
                        jObject3 = (JsonObject)jObject2["result"];
                        // The value is discarded, but a missing userref makes this line throw and
                        // end the pass.
                        jObject3["userref"].ToString();
                        temp = jObject3["status"].ToString();
                        // A status matching this StringTable.ye value stops the pass with the
                        // order left unchanged.
                        if (temp == StringTable.ye(-473070041))
                        {
                            break;
                        }
                        if (temp == "canceled")
                        {
                            this.Log(String.Format("Order {0} {1} has been canceled.", thePendingOrder.Account, theReply));
                            thePendingOrder.Status = ordStatus.CANCELED;
                            this.OrderUpdated?.Invoke(this, thePendingOrder);
                            //
                            // Remove from the live order list!
                            //
                            this.RemovePendingAt(this.PendingOrders.IndexOf(thePendingOrder));
                            break;
                        }
                        if (temp == StringTable.ye(-473070039))
                        {
                            // vol_exec is the volume executed so far. For example, Quantity 10,
                            // vol_exec 4 and Swap 0 give remaining 6, which exceeds 0, so a
                            // partial report with quantity 6 is raised and Swap becomes 6. A later
                            // poll reports again only if the remaining size exceeds that stored
                            // Swap.
                            sz = double.Parse((jObject3["vol_exec"].ToString()));

                            remaining_sz = thePendingOrder.Quantity - sz;

                            if (remaining_sz > thePendingOrder.Swap)
                            {
                                //
                                // There has been a fill, but meaningful size remains on our working order..
                                // 
                                Order partialexec =
                                    new Order(thePendingOrder);
                                // The report goes out on a new Order built from the pending one.
                                // The pending order stays in the list with its Quantity unchanged.
                                partialexec.Status = ordStatus.PARTIALY_FILLED;
                                partialexec.Quantity = remaining_sz - thePendingOrder.Swap;
                                partialexec.FillPrice = double.Parse(jObject3["price"].ToString());
                                // Attempts counts how many partial reports were raised for this
                                // order.
                                thePendingOrder.Attempts = thePendingOrder.Attempts + 1;
                                thePendingOrder.Swap = remaining_sz;

                                this.Log(String.Format(
                                        "An order PARTIALLY_executed for {0} qty. The reduced order is {1} {2} {3} for {4}",
                                        partialexec.Quantity.ToString(StringTable.ye(-473039827)),
                                        thePendingOrder.Quantity.ToString(StringTable.ye(-473039827)),
                                        thePendingOrder.Account,
                                        partialexec.FillPrice.ToString("0.00000000"),
                                        sz.ToString(StringTable.ye(-473039827))));

                                this.OrderUpdated?.Invoke(this, partialexec);
                            }
                        }
                        if (temp == "open")
                        {
                            thePendingOrder.FillPrice = double.Parse(jObject3["price"].ToString());
                            thePendingOrder.Status = ordStatus.FILLED;

                            this.Log(String.Format("Order {0} Executed.  Size={1} @ {2}", thePendingOrder.Account,
                                thePendingOrder.FillPrice.ToString("0.00000000"), theReply
                            ));
                            this.OrderUpdated?.Invoke(this, thePendingOrder);
                            //
                            // Remove from the live order list!
                            //
                            this.RemovePendingAt(this.PendingOrders.IndexOf(thePendingOrder));
                            break;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.Log("Error in checking order status" + ex.StackTrace);
        }

    }

    public bool ShouldSkipOrder(Order order)
    {
        return false;
    }

    public bool IsOrderEligible(Order order)
    {
        return true;
    }

    /// <summary>
    /// Place an order.
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    public bool PlaceOrder(Order order)
    {
        bool result;
        string out_data = null;

        string kk = this.GetBaseUrl() + "/0/private/AddOrder";
        string reply = String.Empty;
        String side = order.Side == ordSide.SELL ? "sell" : "buy";
        double sz = order.Quantity;
        string s_sz = sz.ToString("0.00000000");
        sz = order.RequestedPrice;
        string p_sz = sz.ToString(StringTable.ye(-473044294));
        string ordT = order.Venue;
        // Form-encoded body made from StringTable.ye parameter prefixes. For example, Quantity 1.5
        // is sent as "1.50000000", and the Venue value supplies the pair name.
        out_data = StringTable.ye(-473069862) + ordT + StringTable.ye(-473069880) + side + StringTable.ye(-473069895) + s_sz + "&";
        // A limit order switches to another path and appends LimitPrice, formatted with a
        // StringTable.ye pattern, as an extra field.
        if (order.OrderType == ordType.LIMIT)
        {
            kk = this.GetBaseUrl() + StringTable.ye(-473069929);
            sz = order.LimitPrice;
            p_sz = sz.ToString(StringTable.ye(-473044294));
            out_data = StringTable.ye(-473069862) + ordT + StringTable.ye(-473069880) + side + StringTable.ye(-473069895) + s_sz
                + StringTable.ye(-473069939) + p_sz + "&";
        }

        this.Log("Sent Kraken new single order: " + out_data);
        HttpStatusCode httpStatusCode;
        this.SendRequest(kk, side, out_data, "POST", out reply, out httpStatusCode);

        // A non-OK status or a "0" reply marks the order REJECTED, keeps the raw reply in Note,
        // raises OrderUpdated and returns false.
        if (httpStatusCode == HttpStatusCode.OK && reply != "0")
        {
            this.Log("Reply: " + reply);
            try
            {
                JsonObject jObject = (JsonObject)JsonConvert.Import(reply);
                //
                // Check for rejection reason
                //
                string error;

                // If the reply has no "error" key, the lookup throws and the empty catch lets
                // processing go on as if there were no error.
                try
                {
                    error = jObject["error"].ToString();
                    // A non-empty error array rejects the order and returns false. The order is
                    // never added to PendingOrders.
                    if (error != "[]")
                    {
                        this.Log(String.Format("Error message in reply >>>> {0} <<<<<", reply));
                        order.Note = reply;
                        order.Status = ordStatus.REJECTED;
                        this.OrderUpdated?.Invoke(this, order);
                        return false;
                    }
                }
                catch (Exception)
                {
                }

                JsonObject jj = (JsonObject)jObject["result"];
                string kr_order = String.Empty;

                if (jj["txid"] != null)
                {
                    kr_order = jj["txid"].ToString();
                }

                // A txid means the order is resting. Account is replaced by the exchange id, and a
                // new Order built from it is tracked, so CheckOrderStatus updates and events refer
                // to that object, not the caller's.
                if (kr_order != string.Empty)
                {
                    order.Account = kr_order.ToString();
                    //
                    // Order has been received at the credit market now.
                    //
                    this.Log(String.Format("Exec report receipt of accepted order {0}", order.Account));
                    order.Status = ordStatus.OPENED;
                    this.OrderUpdated?.Invoke(this, order);
                    this.PendingOrders.Add(new Order(order));
                }
                else
                {
                    // With no txid, an array is read under a StringTable.ye key. If it is empty,
                    // the method returns false without changing the status or raising an event.
                    JsonArray jArray = (JsonArray)jj[StringTable.ye(-473059186)];
                    if (jArray.Length == 0)
                    {
                        return false;
                    }
                    // No exchange id came back, so a fresh GUID becomes the order's Account.
                    order.Account = System.Guid.NewGuid().ToString();
                    this.Log(string.Format("The order has been executed immediately. Our System ID is {0}. Reply is {1}", order.Account, reply));
                    String ordInfoQuery = this.GetBaseUrl() + StringTable.ye(-473069772);
                    out_data = StringTable.ye(-473069802) + order.Venue + StringTable.ye(-473049625);
                    string reply1;
                    this.SendRequest(ordInfoQuery, string.Empty, out_data, "POST", out reply1, out httpStatusCode);
                    // If this follow-up query fails, the order keeps its status, no event is
                    // raised, and the method still returns true.
                    if (httpStatusCode == HttpStatusCode.OK && reply1 != "0")
                    {
                        jObject = (JsonObject)JsonConvert.Import(reply1);
                        string error1 = jObject["error"].ToString();
                        if (error1 != "[]")
                        {
                            this.Log("Error in Query : ");
                            return false;
                        }
                        var dta = (JsonArray)jObject["result"];
                        double aggregated_trades = 0;
                        double weighted_average_sz = 0;

                        // Volume-weighted average of the matching trades. For example, 1 @ 100 and
                        // 3 @ 104 give a total of 4 and a weighted sum of 412, so the fill price
                        // is 103. Only trades whose userref equals an id from jArray are counted.
                        for (var t = 0; t < jArray.Length; t++)
                        {
                            String idd = jArray[t].ToString();
                            for (var j = 0; j < dta.Length; j++)
                            {
                                var o = (JsonObject)dta[j];

                                //
                                // Only process relevant raw trade data.
                                //
                                if (o["userref"].ToString() == idd)
                                {
                                    var sz_qty = double.Parse(o["vol"].ToString());
                                    //
                                    // Weighted average the orders up.
                                    //
                                    var price = double.Parse(o["price"].ToString());
                                    aggregated_trades += sz_qty;
                                    weighted_average_sz += price * sz_qty;
                                }
                            }
                        }
                        // With no matching trades the total stays 0. FillPrice is then left
                        // unchanged, which also avoids dividing by zero.
                        if (aggregated_trades != 0)
                        {
                            order.FillPrice = weighted_average_sz / aggregated_trades;
                        }
                        //
                        // Update trade. set the order state.
                        //
                        order.Status = ordStatus.FILLED;

                        this.Log(String.Format("Order {0} has completed.  Qty={1}, and its total weight is {2},",
                            order.Account,
                            order.FillPrice.ToString("0.00000000"), aggregated_trades.ToString("0.00000000"), reply1
                        ));

                        this.OrderUpdated?.Invoke(this, order);
                    }
                }
                // True covers both a resting order and an immediate fill, whether or not its fill
                // query succeeded.
                result = true;
            }
            catch (Exception ex)
            {
                this.Log("Bittrex JSON send error" + ex.StackTrace);
                // Any parse or cast failure after an OK reply marks the order REJECTED. This catch
                // does not set Note, unlike the non-OK branch.
                order.Status = ordStatus.REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                result = false;
            }
        }
        else
        {
            order.Note = reply;
            order.Status = ordStatus.REJECTED;
            this.OrderUpdated?.Invoke(this, order);
            this.Log(String.Format("Reply Fail:, {0}: {1}{1}", httpStatusCode.ToString(), reply));
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Cancel an order.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public bool CancelOrder(Order o)
    {
        int j;
        string reply;

        string theout = null;

        this.Log("Cancel this order: " + o.Account);

        // Every pending order with the same Account is flagged IsHedged before the request goes
        // out. The flag stays set even if the cancel fails.
        for (j = 0; j < this.PendingOrders.Count; j++)
        {
            if (this.PendingOrders[j].Account == o.Account)
            {
                this.PendingOrders[j].IsHedged = true;
            }
        }
        //
        // Cancel order to Kraken.
        //
        String urii = this.GetBaseUrl() + "/0/private/CancelOrder";
        // The body carries the exchange id stored in Account, after a StringTable.ye prefix.
        theout = StringTable.ye(-473070475) + o.Account + "&";
        HttpStatusCode httpStatusCode;
        this.SendRequest(urii, String.Empty, theout, "POST", out reply, out httpStatusCode);
        if (httpStatusCode == HttpStatusCode.OK && reply != "0")
        {
            try
            {
                JsonObject recv = (JsonObject)JsonConvert.Import(reply);
                object error = recv["error"];
                // On a match with this StringTable.ye value, the method only logs. It sets no
                // CANCELED status and does not touch PendingOrders, since CheckOrderStatus does
                // both once a poll reports "canceled".
                if (error != null && error.ToString() == StringTable.ye(-473057753))
                {
                    this.Log(String.Format(StringTable.ye(-473047682), o.Account, reply));
                }
                else
                {
                    o.Status = ordStatus.CANCEL_REJECTED;
                    this.OrderUpdated?.Invoke(this, o);
                    this.Log(String.Format("There was a problem cancelling order {0}. Reply was {1}", o.Account, reply));
                    return false;
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            // A transport or HTTP failure marks CANCEL_REJECTED, raises OrderUpdated and returns
            // false.
            o.Status = ordStatus.CANCEL_REJECTED;
            this.OrderUpdated?.Invoke(this, o);

            this.Log(String.Format("EXCEPTION: CANCEL_REJECTED Error {0}, status: {1}. Reply was {2}", o.Account,
                    httpStatusCode.ToString(), reply));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Load the asset pairs.
    /// </summary>
    public void GetQuoteSnapshot(List<string> pairNames, System.Collections.Generic.Dictionary<string, string> costDecimals)
    {
        // Fills costDecimals from the exchange's pair list through a signed POST with an empty
        // body. A failed request adds nothing and logs nothing.
        string temp;
        var r = this.GetBaseUrl() + "/0/public/AssetPairs";
        {
            // Load the pairs
            JsonArray jI;

            HttpStatusCode httpStatusCode;
            this.SendRequest(r, String.Empty, "", "POST", out temp, out httpStatusCode);
            if (httpStatusCode == HttpStatusCode.OK && temp != "0")
            {
                var json = (JsonObject)JsonConvert.Import(temp);
                // The cast has no catch in this method, so a result that is not an array throws to
                // the caller.
                jI = (JsonArray)json["result"];
                // Keys keep the caller's spelling. For example, "abc" matches altname "ABC" and is
                // stored under "abc".
                if (pairNames != null)
                {
                    foreach (var i in pairNames)
                    {
                        // Names are matched against altname after converting to upper case. A name
                        // matched twice, or repeated in pairNames, makes Dictionary.Add throw.
                        for (var j = 0; j < jI.Length; j++)
                        {
                            var t = (JsonObject)jI[j];
                            if (t["altname"].ToString() == i.ToUpper())
                            {
                                costDecimals.Add(i, t["cost_decimals"].ToString());
                            }
                        }
                    }
                }
                else
                {
                    // Without names, every pair whose cost_decimals parses to a value above zero
                    // is added under its altname. For example, "0" is skipped and "5" is added.
                    // Parse failures and duplicate keys are swallowed one pair at a time.
                    for (var j = 0; j < jI.Length; j++)
                    {
                        var t = (JsonObject)jI[j];
                        try
                        {
                            Double o = Double.Parse(t["cost_decimals"].ToString());
                            if (o > 0.0)
                            {
                                costDecimals.Add(t["altname"].ToString(), t["cost_decimals"].ToString());
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Always returns false and leaves both lists untouched.
    /// </summary>
    public bool GetQuoteSnapshotSpecific(List<Position> theQuotes, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Sends a GET with no body to the base URL. It returns the named top-level field as text, or
    /// an empty string when the field is missing or the request fails.
    /// </summary>
    public string GetAccountField(string key)
    {
        string result;
        string reply;
        string url = this.GetBaseUrl();
        HttpStatusCode httpStatusCode;
        this.SendRequest(url, StringTable.ye(-473044825), null, "GET", out reply, out httpStatusCode);
        if (httpStatusCode == HttpStatusCode.OK && reply != "0")
        {
            // A reply that is not a JSON object makes the import or cast throw to the caller,
            // since this method has no catch.
            JsonObject json = (JsonObject)JsonConvert.Import(reply);
            if (json[key] == null)
            {
                result = string.Empty;
            }
            else
            {
                result = json[key].ToString();
            }
        }
        else
        {
            this.Log(StringTable.ye(-473044840) + key + StringTable.ye(-473044632) + reply);
            result = string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Sends currency, amount and destination as a form-encoded body. The amount is formatted with
    /// a StringTable.ye pattern.
    /// </summary>
    public string SubmitTransfer(string currency, double amount, string destination)
    {
        string reply;
        string content = null;
        string result;
        string url = this.GetBaseUrl();
        content = StringTable.ye(-473044648) + currency + StringTable.ye(-473044663) + amount.ToString(StringTable.ye(-473044680))
            + StringTable.ye(-473044703) + destination;
        HttpStatusCode httpStatusCode;
        this.SendRequest(url, StringTable.ye(-473044719), content, "POST", out reply, out httpStatusCode);
        if (httpStatusCode == HttpStatusCode.OK && reply != "0")
        {
            JsonObject json = (JsonObject)JsonConvert.Import(reply);
            // Returns one field of the reply. If that field is missing, ToString on null throws to
            // the caller.
            result = json[StringTable.ye(-473044736)].ToString();
        }
        else
        {
            this.Log(StringTable.ye(-473044493) + currency + StringTable.ye(-473044632) + reply);
            // A failed request is logged with the currency and the reply, and an empty string is
            // returned.
            result = string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Always true, so GatewayBase.StartTradeConnect opens no connection and checks nothing.
    /// </summary>
    public bool IsReady()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// The interface names differ from the members they forward to. For example,
    /// UpdateStatusInterval is RequestIntervalMs, and setting it after CreateWorkObject does not
    /// rebuild the limiter.
    /// </summary>
    int GatewayBase.UpdateStatusInterval { get { return RequestIntervalMs; } set { RequestIntervalMs = value; } }
    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
    int GatewayBase.WorkThreadsCount { get { return DepthLevels; } set { DepthLevels = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return SuppressHeartbeats; } set { SuppressHeartbeats = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return SessionStatus; } set { SessionStatus = value; } }
    /// <summary>
    /// AccountBalance exposes the log list, so readers of this property see log lines, newest
    /// first.
    /// </summary>
    List<string> GatewayBase.AccountBalance { get { return LogMessages; } set { LogMessages = value; } }

    /// <summary>
    /// These accessors forward to the class's own events, so a handler added through the interface
    /// is invoked by the same raise calls.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteUpdated += value; } remove { QuoteUpdated -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    /// <summary>
    /// CreateWorkObject is how the interface reaches Initialize, and it must run before any order,
    /// quote or log call.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    bool GatewayBase.StartTradeConnect() { return IsReady(); }
    void GatewayBase.UpdateOrderStatus() { CheckOrderStatus(); }
    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetQuoteSnapshot(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetAccountField(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return SubmitTransfer(asset, amount, destination); }

    #endregion
}
