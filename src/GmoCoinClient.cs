/*
 * Wraps a REST trading venue behind the GatewayBase interface. Initialize must run first: it
 * builds the rate gate, the log, the instrument list and the local order list. After that the host
 * polls quotes through OrderBook and order states through UpdateOrderBook, and it places or
 * cancels orders through SendOrder and CancelOrder. Every signed call goes through SendRequest,
 * which reports failures as a status code and text instead of throwing. Results reach the host
 * through the basketCb quote event and the ExecCb order event. localOrders is the state that
 * SendOrder, CancelOrder and UpdateOrderBook share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

/// <summary>
/// The GatewayBase members are implemented explicitly in the region at the end of the class. The
/// host therefore reaches this class under the interface names, which map onto members with
/// different names here.
/// </summary>
internal sealed class GmoCoinClient : GatewayBase
{
    public FXCommonObjects.SessionQualifier sessionQualifier { get; set; }

    /// <summary>
    /// The getter returns a fixed string and the setter discards its value. OrderBook and
    /// SendRequest both build request addresses by prefixing this text, so changing it changes
    /// every URL the class calls.
    /// </summary>
    public string name
    {
        get { return "BITFINEX"; }
        set { }
    }

    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }
    public string Passphrase { get; set; }

    /// <summary>
    /// Exposed to the host as GatewayBase.OpenAccessKeysForChannel. No method in this class reads
    /// or sets it.
    /// </summary>
    public bool isConnected { get; set; } = false;

    /// <summary>
    /// Exposed to the host as GatewayBase.WorkThreadsCount.
    /// </summary>
    public int iApiId { get; set; }
    /// <summary>
    /// The interval in milliseconds for the rate gate, exposed as GatewayBase.UpdateStatusInterval.
    /// Initialize reads it only once, so it must be set before that call, and later changes do not
    /// affect the existing gate. For example, 500 allows one pass per 500 ms.
    /// </summary>
    public int nonceUpdatePeriod { get; set; }
    public FXCommonObjects.ConnectionStatus status { get; set; }

    private string accessToken;

    public string AccessToken()
    {
        return accessToken;
    }

    public void AccessToken(string value)
    {
        accessToken = value;
    }

    public ItemList instruments
    {
        get;
        set;
    }

    public List<string> log
    {
        get;
        set;
    }

    /// <summary>
    /// Holds orders that SendOrder accepted, with Account replaced by the id the venue returned.
    /// UpdateOrderBook walks this list and removes finished orders. Only RemoveOrderAt takes
    /// SyncRoot when it changes the list.
    /// </summary>
    public List<Order> localOrders { get; set; }
    /// <summary>
    /// Created in Initialize and disposed and cleared by Dispose27.
    /// </summary>
    public RateGate Limiter;
    public object SyncRoot = new object();

    /// <summary>
    /// Raised by OrderBook for each instrument whose top-of-book changed. The host subscribes
    /// through GatewayBase.UpdateTradesEventHandler.
    /// </summary>
    public event QuoteHandler basketCb = null;

    /// <summary>
    /// Raised for every order state change: opened, rejected, partially filled, filled, canceled
    /// and cancel rejected. The host subscribes through GatewayBase.UpdateBookEventHandler.
    /// </summary>
    public event OrderUpdatedHandler ExecCb = null;

    public event StatusChangedHandler balanceUpdated = null;

    /// <summary>
    /// The Unix epoch, used by Timestamp. SendRequest builds its own epoch for the nonce.
    /// </summary>
    private DateTime _epochTime = new DateTime(1970, 1, 1);
    /// <summary>
    /// Keeps the last value that Timestamp computed.
    /// </summary>
    private ulong _currentTicks = 0;

    public GmoCoinClient()
    {
    }

    public void AppendLog(string message)
    {
        // Newest entries go to index 0, so list order is newest first. Unlike RemoveOrderAt, this
        // does not take SyncRoot.
        string time = DateTime.Now.ToString(StringTable.ye(-473043968));
        // log is null until Initialize runs or the host assigns it through
        // GatewayBase.AccountBalance, so calling this earlier throws.
        log.Insert(0, time + StringTable.ye(-473043713) + message);
    }

    /// <summary>
    /// Runs the managed cleanup and then suppresses finalization, so Dispose27(false) does not run
    /// a second time from the finalizer.
    /// </summary>
    public void Dispose26()
    {
        Dispose27(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the rate gate only on the explicit Dispose path. On the finalizer path it only
    /// drops the reference, because the gate may already have been finalized. The gate is cleared
    /// in both paths.
    /// </summary>
    protected void Dispose27(bool disposing)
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

    ~GmoCoinClient()
    {
        Dispose27(false);
    }

    /// <summary>
    /// Returns whole seconds since the Unix epoch in UTC, with the fraction truncated by the ulong
    /// cast. For example, 90.7 s after the epoch gives "90". The setter ignores any value it is
    /// given.
    /// </summary>
    public string Timestamp {
        get {
            _currentTicks = (ulong) (DateTime.UtcNow - _epochTime).TotalSeconds;
            return _currentTicks.ToString();
        }
        set {}
    }

    /// <summary>
    /// Reached through GatewayBase.CreateWorkObject. Each call builds a new rate gate and a new
    /// localOrders list, which discards any orders being tracked. It keeps instruments and log if
    /// the host already supplied them, and it resets status to DISCONNECTED.
    /// </summary>
    public void Initialize()
    {
        status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        Limiter = new RateGate(1, TimeSpan.FromMilliseconds(this.nonceUpdatePeriod));
        if (instruments == null)
        {
            instruments = new ItemList();
        }

        if (log == null)
        {
            log = new List<string>();
        }

        localOrders = new List<Order>();
    }

    /// <summary>
    /// Locks SyncRoot so removals do not overlap. The catch swallows a bad index. For example, -1
    /// from IndexOf for an order that is already gone leaves the list unchanged.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (SyncRoot)
        {
            try
            {
                localOrders.RemoveAt(index);
            }
            catch (Exception)
            { }
        }
    }

    /// <summary>
    /// Sends one public ticker request that names every instrument and then updates each instrument
    /// from the matching entry in the reply. It does nothing when the list is empty. With
    /// instruments A and B, the path ends in "A,B?limit_bids=1&amp;limit_asks=1".
    /// </summary>
    public void OrderBook()
    {
        if (instruments.Count == 0)
        {
            return;
        }

        // These ServicePointManager settings are process-wide, so they also apply to every other
        // HTTP connection in the same process.
        System.Net.ServicePointManager.Expect100Continue = false;
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
        System.Net.SecurityProtocolType.Tls11 |
        System.Net.SecurityProtocolType.Tls12;

        string request = $"{name}/v1/pubticker/{instruments[0].Name}";
        for (int i = 1; i < instruments.Count; i++)
        {
            request += $",{instruments[i].Name}";
        }

        request += string.Format("?limit_bids=1&limit_asks=1", ApiKey);
        string response = null;
        HttpStatusCode status;
        string message;
        Hashing.SendHttpRequest(request, string.Empty, response, "GET", string.Empty, "Connect", out response, out status, out message, string.Empty);

        // A body made of the literal text "null" is treated as no data and goes to the logging
        // branch.
        if (status == System.Net.HttpStatusCode.OK && response != ("null"))
        {
            try
            {
                // Expects an object keyed by instrument name. Each entry has "asks" and "bids"
                // arrays, and each level is a [price, size] pair.
                var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(response);
                for (int ki = 0; ki < instruments.Count; ki++)
                {
                    Instrument order_book = instruments[ki];

                    // An instrument that is missing from the reply keeps its previous prices and
                    // raises no event.
                    if (jsonObject[order_book.Name] != null)
                    {
                        JsonObject jobj = (JsonObject)jsonObject[order_book.Name];
                        JsonArray asks = (JsonArray)jobj["asks"];
                        JsonArray bids = (JsonArray)jobj["bids"];
                        // Only the first level of each side is read. An instrument with an empty
                        // asks or bids array is skipped, and the instruments after it still update.
                        if (asks.Length == 0 || bids.Length == 0)
                        {
                            continue;
                        }
                        JsonArray sell_top = (JsonArray)asks[0];
                        JsonArray buy_top = (JsonArray)bids[0];
                        // A parse or cast failure on any instrument jumps to the catch below. The
                        // instruments after it are not updated on this pass.
                        double bid_ = double.Parse(buy_top[0].ToString());
                        double ask_ = double.Parse(sell_top[0].ToString());
                        double bidSize_ = double.Parse(buy_top[1].ToString());
                        double askSize_ = double.Parse(sell_top[1].ToString());

                        // Values count as changed only when they move by more than 1e-6. For
                        // example, a bid of 100.0000005 against a stored 100.0 raises no event and
                        // is not stored.
                        bool updated = Math.Abs(order_book.bidPrice - bid_) > 0.000001 || Math.Abs(order_book.askPrice - ask_) > 0.000001 ||
                        Math.Abs(order_book.askSize - askSize_) > 0.000001 || Math.Abs(order_book.bidSize - bidSize_) > 0.000001;
                        if (updated)
                        {
                            order_book.bidPrice = bid_;
                            order_book.askPrice = ask_;
                            order_book.askSize = askSize_;
                            order_book.bidSize = bidSize_;
                            // Both sides get the same local time stamp, even when only one side
                            // moved.
                            order_book.bidTime = System.DateTime.Now;
                            order_book.askTime = System.DateTime.Now;
                            basketCb?.Invoke(this, order_book);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog($"[OB]{ex.Message}");
            }
        }
        else
        {
            AppendLog($"[OB] {status}| + {response} + {message}");
        }
    }

    /// <summary>
    /// Turns a hash into uppercase hex with two characters per byte. For example, {0x0A, 0xFF}
    /// gives "0AFF", and a 32-byte HMAC-SHA256 result gives 64 characters.
    /// </summary>
    private static string ByteToString(byte[] buff)
    {
        StringBuilder sbinary = new StringBuilder(buff.Length * 2); /* 2 hexascii digits for each byte */
        foreach (byte t in buff)
        {
            sbinary.Append(t.ToString("X2")); /* hexadecimal format */
        }

        return sbinary.ToString();
    }

    /// <summary>
    /// Sends one signed request to the address formed by name plus PATH. For GET, PUT_OBJECT
    /// becomes the query string. For POST, it becomes the JSON body and is also signed. The method
    /// never throws. Local failures come back as ExpectationFailed with the exception message.
    /// Server errors come back with their own status code and body.
    /// </summary>
    public void SendRequest(string PATH, string PARAM, string PUT_OBJECT, string METHOD, out string OUT_RESPONSE, out HttpStatusCode status)
    {
        HttpWebRequest webRequest = null;

        try
        {
            // Nonce is whole Unix milliseconds, so signed calls within the same second carry
            // different nonces.
            string nonce = ((long) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
            string adress = name + PATH;
            if (METHOD == "GET")
            {
                // A null PUT_OBJECT concatenates as empty, so the address then ends in a bare "?".
                adress += "?" + PUT_OBJECT;
            }

            // The signed text is nonce, then method, then path, then the body for POST. For
            // example, nonce "1000", POST, path "/x" and body "{}" give "1000POST/x{}". The server
            // has to rebuild the same string for the signature to match.
            string signatureData = $"{nonce}{METHOD}{PATH}";
            if (METHOD == "POST")
            {
                signatureData += PUT_OBJECT;
            }

            // A null ApiSecret makes GetBytes throw. The catch below reports that as
            // ExpectationFailed with a "Constructor:" message.
            HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ApiSecret));
            byte[] tempHash = hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureData));
            string signature = ByteToString(tempHash);

            webRequest = (HttpWebRequest) WebRequest.Create(adress);
            webRequest.UserAgent = "Connect";
            if (METHOD == "GET")
            {
                webRequest.ContentType = "application/x-www-form-urlencoded";
            }
            else
            {
                webRequest.ContentType = "application/json";
            }

            webRequest.Method = METHOD;
            // A reply that does not come within 100 s fails the request instead of blocking.
            webRequest.Timeout = 100000;
            // A null proxy sends the request directly and skips the default proxy settings.
            webRequest.Proxy = null;
            // The key, the nonce and the hex signature travel in headers, so the nonce must be the
            // same value that was hashed above.
            webRequest.Headers.Add("X-BFX-APIKEY", ApiKey);
            webRequest.Headers.Add("X-BFX-PAYLOAD", nonce);
            webRequest.Headers.Add("X-BFX-SIGNATURE", signature);
        }
        catch (Exception ex)
        {
            status = HttpStatusCode.ExpectationFailed;
            OUT_RESPONSE = $"Constructor:{ex.Message}";
            return;
        }

        try
        {
            // The using block closes the request stream before GetResponse. The body is written
            // only for POST with a non-null PUT_OBJECT.
            if (PUT_OBJECT != null && METHOD == "POST")
            {
                using (var writer = new StreamWriter(webRequest.GetRequestStream()))
                {
                    writer.Write(PUT_OBJECT);
                }
            }

            // GetResponse throws WebException for non-success codes, and the handler below deals
            // with those. Any response that reaches this point is reported as OK, whatever its
            // exact 2xx code.
            var request = (HttpWebResponse) webRequest.GetResponse();
            var responseStream = request.GetResponseStream();
            var sr = new StreamReader(responseStream);

            OUT_RESPONSE = sr.ReadToEnd();
            responseStream.Close();
            request.Close();
            status = HttpStatusCode.OK;
        }
        catch (WebException webEx)
        {
            // Response is null when no reply arrived, as with a timeout or a name resolution
            // failure. Only the exception message is returned in that case.
            if (webEx.Response != null)
            {
                var resp = new StreamReader(webEx.Response.GetResponseStream());
                string errRsp = resp.ReadToEnd();
                status = ((HttpWebResponse) webEx.Response).StatusCode;
                resp.Close();
                webEx.Response.Close();
                OUT_RESPONSE = errRsp;
            }
            else
            {
                status = HttpStatusCode.ExpectationFailed;
                OUT_RESPONSE = webEx.Message;
            }
        }
        catch (Exception ex)
        {
            status = HttpStatusCode.ExpectationFailed;
            OUT_RESPONSE = ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds an order's fills from its history and reports any quantity that has not been
    /// reported yet. order.Swap holds the quantity already reported, so a repeated call on
    /// unchanged history emits nothing.
    /// </summary>
    private void UpdateFills(Order order)
    {
        double cumulativeQty = 0;
        Order execReport;
        double sum = 0;
        string url = null;
        // This string is sent as the query part of the GET, not as its path.
        url = $"/orders/t{order.Account}/hist";
        string sTxtResult;
        HttpStatusCode resultCode;
        this.SendRequest(StringTable.ye(-473058157), string.Empty, url, "GET", out sTxtResult, out resultCode);

        if (resultCode == System.Net.HttpStatusCode.OK && sTxtResult != ("null"))
        {
            // A parse failure here is not caught in this method. When UpdateOrderBook is the
            // caller, its catch ends that pass.
            var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(sTxtResult);
            string msg = jsonObject["event"].ToString();
            if (msg != "error")
            {
                return;
            }

            var data = (JsonObject)jsonObject["data"];
            JsonArray trades = (JsonArray)data["history"];
            if (trades.Length == 0)
            {
                return;
            }

            sum = 0;
            cumulativeQty = 0;
            for (int i = 0; i < trades.Length; i++)
            {
                var o = (JsonObject)trades[i];
                // History entries without parsable order_qty and order_price fields are left out
                // of both totals.
                try
                {
                    var cumQty = double.Parse(o["order_qty"].ToString());
                    sum += double.Parse(o["order_price"].ToString()) * cumQty;
                    cumulativeQty += cumQty;
                }
                catch (Exception)
                {
                    continue;
                }
            }

            // The result is a volume-weighted average price. For example, entries (price 10, qty
            // 2) and (12, 1) give sum 32 and qty 3, so the price is 10.6667. If every entry is
            // skipped, the result is 0/0, which is NaN.
            order.FillPrice = sum / cumulativeQty;

            // The report covers only new quantity. For example, with Swap 1 and a cumulative total
            // of 3, the report carries 2 and Swap becomes 3.
            if (cumulativeQty > order.Swap)
            {
                double left = order.Quantity - cumulativeQty;
                execReport = new Order(order);
                execReport.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
                execReport.Quantity = cumulativeQty - order.Swap;
                execReport.FillPrice = sum / cumulativeQty;
                // Attempts counts the partial-fill reports sent for this order.
                order.Attempts = order.Attempts + 1;
                order.Swap = cumulativeQty;
                this.AppendLog($"SPECIAL {execReport.Quantity.ToString(StringTable.ye(-473039827))}|{order.Quantity.ToString(StringTable.ye(-473039827))}" +
                $"|{order.Account}|{execReport.FillPrice.ToString(StringTable.ye(-473044433))}|{left.ToString(StringTable.ye(-473039827))}");
                ExecCb?.Invoke(this, execReport);
            }
        }
    }

    /// <summary>
    /// Polls the history of each tracked order and acts on the first history entry. A cancel or
    /// fill reports the order, raises ExecCb and removes it from localOrders. A partial fill emits
    /// a report and keeps the order. One try surrounds the whole loop, so any exception ends the
    /// pass for all orders still left.
    /// </summary>
    public void UpdateOrderBook()
    {
        try
        {
            if (localOrders.Count < 1)
            {
                return;
            }

            string url = null;
            for (var i = 0; i < localOrders.Count; i++)
            {
                var order = localOrders[i];
                url = $"/orders/t{order.Account}/hist";
                string message;
                HttpStatusCode status;
                this.SendRequest(StringTable.ye(-473057933), string.Empty, url, "GET", out message, out status);

                if (status == HttpStatusCode.OK && message != "null")
                {
                    // Skips an order that was removed from the list while its request was in
                    // flight.
                    if (localOrders.IndexOf(order) < 0)
                    {
                        continue;
                    }

                    var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(message);
                    string status_ = jsonObject["event"].ToString();
                    if (status_ != "error")
                    {
                        continue;
                    }

                    var data = (JsonObject)jsonObject["data"];
                    JsonArray trades = (JsonArray)data["history"];
                    if (trades.Length == 0)
                    {
                        continue;
                    }

                    var lastTrade = trades[0] as JsonObject;
                    if (lastTrade == null)
                    {
                        continue;
                    }

                    if ((lastTrade["event"].ToString() == "CANCELED") || (lastTrade["event"].ToString() == "CANCELED from _trading_engine"))
                    {
                        // Fills are reported before the cancel so that the host sees executed
                        // quantity ahead of the CANCELED status.
                        UpdateFills(order);
                        this.AppendLog($"Local order {order.Account} has status {message}");
                        order.Status = FXCommonObjects.ordStatus.CANCELED;
                        ExecCb?.Invoke(this, order);
                        // Resetting i to 0 makes the loop continue from index 1.
                        RemoveOrderAt(localOrders.IndexOf(order));
                        i = 0;
                    }
                    else if (lastTrade["event"].ToString() == "FILLED")
                    {
                        // Setting Swap to Quantity first means UpdateFills emits a partial report
                        // only if the history total is larger than the order quantity. The full
                        // quantity arrives through the FILLED event below.
                        order.Swap = order.Quantity;
                        UpdateFills(order);
                        order.Status = FXCommonObjects.ordStatus.FILLED;
                        this.AppendLog($"DELETE LIMIT ORDER {order.Account} {order.FillPrice.ToString(StringTable.ye(-473044433))}");
                        ExecCb?.Invoke(this, order);
                        RemoveOrderAt(localOrders.IndexOf(order));
                        i = 0;
                    }
                    else if (lastTrade["event"].ToString() == "PARTIALLY FILLED")
                    {
                        // The report quantity is remaining_amount minus Swap, and Swap then takes
                        // that value. For example, Swap 0 and a value of 3 give a report of 3 and
                        // a new Swap of 3.
                        double cumSize = double.Parse(lastTrade["remaining_amount"].ToString());
                        double tradeSize = double.Parse(lastTrade["executed_amount"].ToString());
                        Order execReport = new Order(order);
                        execReport.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
                        execReport.Quantity = cumSize - order.Swap;
                        execReport.FillPrice = double.Parse(lastTrade["avg_execution_price"].ToString());
                        order.Attempts = order.Attempts + 1;
                        order.Swap = cumSize;
                        this.AppendLog($"SPECIAL {execReport.Quantity.ToString(StringTable.ye(-473039827))}|{order.Quantity.ToString(StringTable.ye(-473039827))}" +
                        $"|{order.Account}|{execReport.FillPrice.ToString(StringTable.ye(-473044433))}|{tradeSize.ToString(StringTable.ye(-473039827))}");
                        ExecCb?.Invoke(this, execReport);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Only the stack trace is logged, without the exception message.
            this.AppendLog($"[UpdateOrderBook] {e.StackTrace}");
        }
    }

    /// <summary>
    /// The venue is reported as unable to amend orders, for any order.
    /// </summary>
    public bool SupportsAmend(Order order)
    {
        return false;
    }

    /// <summary>
    /// Cancels are reported as supported for any order.
    /// </summary>
    public bool SupportsCancel(Order order)
    {
        return true;
    }

    /// <summary>
    /// Builds a JSON body from fixed fragments plus venue, side, the uppercased order type, the
    /// limit price for limit orders and the quantity, and then posts it. On acceptance the venue's
    /// id is stored in order.Account, ExecCb reports OPENED, and an order built from it is added to
    /// localOrders for polling. Every failure path reports REJECTED and returns false.
    /// </summary>
    public bool SendOrder(Order order)
    {
        string PARAM = StringTable.ye(-473048007) + string.Format(StringTable.ye(-473057965), order.Venue, order.Side.ToString(), order.OrderType.ToString().ToUpper());
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            if (order.TimeInForce == FXCommonObjects.ordTimeInForce.FOK)
            {
                // FOK limit orders get an extra flags field. Other time-in-force values add
                // nothing.
                PARAM += @",""flags"":24576";
            }

            PARAM = PARAM + StringTable.ye(-473058035) + order.LimitPrice.ToString(StringTable.ye(-473050276)) + StringTable.ye(-473051724);
        }

        PARAM = PARAM + StringTable.ye(-473057795) + order.Quantity.ToString(StringTable.ye(-473057812)) + StringTable.ye(-473049625);
        // The full body is logged before the request is sent.
        this.AppendLog($"<TRADING><BITFINEX_API>: USER AGENT = Connect; 1 {PARAM}");
        string value;
        HttpStatusCode status;
        this.SendRequest(StringTable.ye(-473055640), string.Empty, PARAM, "POST", out value, out status);
        if (status == HttpStatusCode.OK && value != ("null"))
        {
            this.AppendLog($"<TRADING><BITFINEX_API>: JSON RESPONSE = {value}");
            try
            {
                var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(value);
                if (jsonObject["event"].ToString() != "error")
                {
                    var data = jsonObject[StringTable.ye(-473057839)] as JsonArray;
                    if ((data != null) && (data.Length > 0))
                    {
                        var jsonData = data[0] as JsonObject;
                        this.AppendLog($"<TRADING><BITFINEX_API>: MESSAGE RESPONSE = {jsonData[StringTable.ye(-473057856)].ToString()}");
                        order.Note = jsonData[StringTable.ye(-473057856)].ToString();
                        order.Status = FXCommonObjects.ordStatus.REJECTED;
                        ExecCb?.Invoke(this, order);
                        return false;
                    }
                }

                // Account is overwritten with the id from data. Later lookups in UpdateOrderBook
                // and CancelOrder rely on that id.
                order.Account = jsonObject["data"].ToString();
                this.AppendLog($"<TRADING><BITFINEX_API>: MSG[type] = {order.Account}");
                order.Status = FXCommonObjects.ordStatus.OPENED;
                ExecCb?.Invoke(this, order);
                localOrders.Add(new Order(order));
                return true;
            }
            catch (Exception ex)
            {
                this.AppendLog($"[SendOrder]{ex.StackTrace}");
                order.Status = FXCommonObjects.ordStatus.REJECTED;
                ExecCb?.Invoke(this, order);
                return false;
            }
        }
        else
        {
            // Note receives the reply body or the error text that SendRequest returned.
            order.Note = value;
            order.Status = FXCommonObjects.ordStatus.REJECTED;
            ExecCb?.Invoke(this, order);
            this.AppendLog($"<TRADING><BITFINEX_API>: {status.ToString()} Error = {value}");
            return false;
        }
    }

    /// <summary>
    /// Marks the local copies of the order, posts a cancel for its id and reports the outcome. A
    /// failed request, or a reply whose event is present and is not "error", raises CANCEL_REJECTED
    /// and returns false. A reply that cannot be parsed is swallowed, and the method returns true.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        int n;
        this.AppendLog($"<TRADING><BITFINEX_API>: Entering CancelOrder for {order.Account}");
        string message = null;

        // Every local entry with the same Account is marked, and all of them stay in the list.
        for (n = 0; n < localOrders.Count; n++)
        {
            if (localOrders[n].Account == order.Account)
            {
                localOrders[n].IsHedged = true;
            }
        }

        message = StringTable.ye(-473048007) + string.Format(StringTable.ye(-473057859), order.Account) + StringTable.ye(-473047849);
        string value;
        HttpStatusCode status;
        this.SendRequest(StringTable.ye(-473057897), string.Empty, message, "POST", out value, out status);
        if (status == System.Net.HttpStatusCode.OK && value != ("null"))
        {
            try
            {
                var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(value);
                object msg = jsonObject["event"];
                if ((msg != null) && (msg.ToString() == "error"))
                {
                    this.AppendLog($"<TRADING><BITFINEX_API>: REJECTED {order.Account}. Error = {value}");
                }
                else
                {
                    order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
                    ExecCb?.Invoke(this, order);
                    this.AppendLog($"<TRADING><BITFINEX_API>: CANCEL REJECTED {order.Account}. Error = {value}");
                    return false;
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
            ExecCb?.Invoke(this, order);
            this.AppendLog($"<TRADING><BITFINEX_API>: CANCEL REQUEST FAIL {order.Account}. Error = {status.ToString()}{value}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reached through GatewayBase.Subscribe. It fills orders with symbol to remaining amount for
    /// each open order that has a positive remaining amount. A reply without an "event" field
    /// leaves the dictionary unchanged.
    /// </summary>
    public void GetActiveOrders(List<string> symbols, Dictionary<string, string> orders)
    {
        int index;
        string result;
        HttpStatusCode status;
        this.SendRequest(StringTable.ye(-473057919), string.Empty, null, "GET", out result, out status);

        if (status == System.Net.HttpStatusCode.OK && result != ("null"))
        {
            var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(result);
            if (jsonObject["event"] == null)
            {
                return;
            }

            if (jsonObject["event"].ToString() == "error")
            {
                var order = (JsonArray)jsonObject["data"];
                for (index = 0; index < order.Length; index++)
                {
                    var order_result = (JsonObject)order[index];
                    // A remaining_amount that cannot be parsed throws out of this method, because
                    // nothing here catches it.
                    double qty = double.Parse(order_result["remaining_amount"].ToString());
                    // A second open order for the same symbol is skipped, so the first entry wins.
                    if (qty > 0 && !orders.ContainsKey(order_result["symbol"].ToString()))
                    {
                        orders.Add(order_result["symbol"].ToString(), order_result["remaining_amount"].ToString());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns false without reading or changing either list.
    /// </summary>
    public bool SyncPortfolio(List<Position> assets, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Reached through GatewayBase.GetBalanceInformation. It posts a body that names the asset and
    /// returns the balance field as text. Every failure returns an empty string.
    /// </summary>
    public string GetAssetBalance(string asset)
    {
        string result, balance;
        string PATH = $"{StringTable.ye(-473047612)}{asset}";
        HttpStatusCode status;
        // PATH is passed as the body, and the signature covers nonce, method, path and that body.
        this.SendRequest(StringTable.ye(-473047628), string.Empty, PATH, "POST", out result, out status);

        if (status == HttpStatusCode.OK && result != ("null"))
        {
            var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(result);
            // A reply without a "message" field throws here, because ToString is called on null.
            string msg = jsonObject["message"].ToString();
            if (msg != "Invalid Authentication")
            {
                balance = string.Empty;
            }
            else
            {
                var data = (JsonObject)jsonObject["data"];
                // A missing balance field gives an empty string, not an exception.
                if (data[StringTable.ye(-473045575)] == null)
                {
                    balance = string.Empty;
                }
                else
                {
                    balance = data[StringTable.ye(-473045575)].ToString();
                }
            }
        }
        else
        {
            AppendLog($"asset: {asset} + {result}");
            balance = string.Empty;
        }

        return balance;
    }

    /// <summary>
    /// Reached through GatewayBase.SimpleAPISendMarketOrder. It posts the symbol, the formatted
    /// amount p and the side, and returns the reply's cost_total as text. It does not place an
    /// order. A failed request returns an empty string.
    /// </summary>
    public string GetPrice(string symbol, double p, string side)
    {
        string tmp = null;
        string result = null;
        string PATH = string.Concat(StringTable.ye(-473047663), symbol, StringTable.ye(-473044663), p.ToString(StringTable.ye(-473044680)), StringTable.ye(-473044703), side);
        HttpStatusCode status;
        this.SendRequest(StringTable.ye(-473044719), string.Empty, PATH, "POST", out tmp, out status);

        if (status == HttpStatusCode.OK && tmp != ("null"))
        {
            var jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(tmp);
            string msg = jsonObject["message"].ToString();
            if (msg != "Invalid Authentication")
            {
                result = string.Empty;
            }
            else
            {
                var data = (JsonObject)jsonObject["data"];
                // A data object without cost_total throws here.
                result = (data["cost_total"]).ToString();
            }
        }
        else
        {
            AppendLog($"<CALC>: symbol: {symbol} + {tmp}");
            result = string.Empty;
        }

        return result;
    }

    /// <summary>
    /// Returns true without opening any connection.
    /// </summary>
    public bool connect()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Each interface member forwards to a differently named member. For example, AccountBalance is
    /// the log list, WorkThreadsCount is iApiId and UpdateStatusInterval is nonceUpdatePeriod.
    /// </summary>
    FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return sessionQualifier; } set { sessionQualifier = value; } }
    int GatewayBase.UpdateStatusInterval { get { return nonceUpdatePeriod; } set { nonceUpdatePeriod = value; } }
    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
    int GatewayBase.WorkThreadsCount { get { return iApiId; } set { iApiId = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return isConnected; } set { isConnected = value; } }
    FXCommonObjects.ConnectionStatus GatewayBase.ConnectionStatus { get { return status; } set { status = value; } }
    ItemList GatewayBase.Instruments { get { return instruments; } set { instruments = value; } }
    List<string> GatewayBase.AccountBalance { get { return log; } set { log = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { balanceUpdated += value; } remove { balanceUpdated -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { basketCb += value; } remove { basketCb -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { ExecCb += value; } remove { ExecCb -= value; } }

    /// <summary>
    /// The host must call this before any other operation, because the lists and the rate gate are
    /// created only here.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { OrderBook(); }
    bool GatewayBase.StartTradeConnect() { return connect(); }
    void GatewayBase.UpdateOrderStatus() { UpdateOrderBook(); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetActiveOrders(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetAssetBalance(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return GetPrice(asset, amount, destination); }

    #endregion
}
