/*
 * Implements a polling REST gateway to a broker, with the explicit GatewayBase members at the end
 * forwarding to the class's own methods. Init must run first, because it builds the HMAC-SHA256
 * instance, the RateGate, the log list and the ActiveOrders list that later calls rely on. Signed
 * calls go through SendRequest, which reports each outcome as an HttpStatusCode plus a body
 * string, with "ERR" meaning the request could not be prepared. PlaceOrder adds accepted orders to
 * ActiveOrders. RunOrderEventLoop polls those orders, turning transactions into partial or full
 * fills, and OrderCancel or a final status removes them. Callers learn about quotes and order
 * changes through the OnIncomingLOBSnapshot and OnIncomingOrder events and through LogLines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FXCommonObjects;
using Jayrock.Json;
using PennedObjects.RateLimiting;

/// <summary>
/// Connects to the broker endpoint to retrieve market data and process orders
/// </summary>
internal sealed class BitstampClient : GatewayBase
{
    #region signature properties
        /// <summary>
        /// Qualifying name for a given object instance
        /// </summary>
        public SessionQualifier QualifyingName { get; set; }
        /// <summary>
        /// The getter always returns an empty string and the setter discards its value, so every
        /// URL built as BaseUrl plus a path consists only of the appended parts.
        /// </summary>
        public string BaseUrl
        {
            get { return string.Empty; }
            set { }
        }

        /// <summary>
        /// Goes into the signed message and into every signed request body; also exposed as
        /// GatewayBase.PublicKey.
        /// </summary>
        public string ApiKey { get; set; }
        /// <summary>
        /// Secret Key or password (if applicable)
        /// </summary>
        public string ApiSecret { get; set; }
        /// <summary>
        /// Placed between the timestamp and ApiKey in the message that SendRequest signs.
        /// </summary>
        public string Passphrase { get; set; }
        /// <summary>
        /// Exposed through GatewayBase.WorkThreadsCount.
        /// </summary>
        public int numSuppressedUpdates { get; set; }
        /// <summary>
        /// Exposed through GatewayBase.OpenAccessKeysForChannel.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Wait time between request polls in milliseconds
        /// </summary>
        public int RefreshInterval { get; set; }
        /// <summary>
        /// Set to DISCONNECTED by Init.
        /// </summary>
        public ConnectionStatus ConnectionStatus { get; set; }

        public string LastError { get; set; }
        /// <summary>
        /// Walked by RefreshQuotes. Init keeps a list supplied by the caller and creates an empty
        /// one only when none is set.
        /// </summary>
        public ItemList Instruments { get; set; }
        /// <summary>
        /// Newest entry first, because AppendLog inserts at index 0. Also exposed through
        /// GatewayBase.AccountBalance.
        /// </summary>
        public List<string> LogLines { get; set; }
        /// <summary>
        /// Rate limiter Object to restrict requests on a per millisecond basis
        /// </summary>
        public RateGate RequestLimiter;
        /// <summary>
        /// Orders accepted by PlaceOrder and still being tracked. RunOrderEventLoop and OrderCancel
        /// remove entries, and Init replaces the list with an empty one.
        /// </summary>
        public List<Order> ActiveOrders { get; set; }

    #endregion


    #region API management
        /// <summary>
        /// Keyed in Init with the UTF-8 bytes of ApiSecret. If Init has not run, SendRequest fails
        /// while preparing the request and returns ExpectationFailed with "ERR".
        /// </summary>
        HMACSHA256 SecretHashInstance;
        /// <summary>
        /// In this class only RemoveOrderAt takes this lock.
        /// </summary>
        public object SyncRoot = new object();
    #endregion

    #region Event Handlers
        /// <summary>
        /// Raised by RefreshQuotes with the Instrument whose top-of-book fields were just updated.
        /// </summary>
        public event QuoteHandler OnIncomingLOBSnapshot = null;
        /// <summary>
        /// Raised on every order state change this class detects: opened, rejected, partially
        /// filled, filled, cancelled and cancel rejected.
        /// </summary>
        public event OrderUpdatedHandler OnIncomingOrder = null;
        public event StatusChangedHandler OnBrokerConnectionStatusChanged = null;
    #endregion

    #region Utility
        /// <summary>
        /// Unix epoch that the Timestamp getter measures from.
        /// </summary>
        DateTime d1970 = new DateTime(1970, 1, 1);
        /// <summary>
        /// Holds the value most recently produced by the Timestamp getter.
        /// </summary>
        ulong TimeStamp = 0;
        int ReqCount = 0;
        /// <summary>
        /// Prepends a line stamped with local time. Any exception, for example LogLines still being
        /// null before Init, is swallowed, so logging never throws to the caller.
        /// </summary>
        public void AppendLog(string logmsg)
        {
            try
            {
                // "hh" gives a 12-hour clock with no AM/PM marker, and "fffff" gives five
                // fractional-second digits.
                string timeString = DateTime.Now.ToString("dd.MM.yyyy hh:mm:ss:fffff");
                LogLines.Insert(0, timeString + "\t" + logmsg);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Dispose this instance
        /// </summary>
        public void ReleaseResources()
        {
            // Disposes the RateGate and suppresses finalization, so the destructor does not run
            // ReleaseRateLimiter a second time.
            ReleaseRateLimiter(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose Owned and Shared object instances
        /// </summary>
        /// <param name="disposing"></param>
        protected void ReleaseRateLimiter(bool disposing)
        {
            // The RateGate is disposed only on the explicit path, where disposing is true. The
            // finalizer passes false and only drops the reference, because another managed object
            // may already have been finalized at that point.
            if (disposing)
            {
                if (RequestLimiter != null)
                    RequestLimiter.Dispose();
            }
            RequestLimiter = null;
        }
        /// <summary>
        /// Object destructor
        /// </summary>
        ~BitstampClient()
        {
            // Finalizer path: clears the RateGate reference without calling Dispose on it.
            ReleaseRateLimiter(false);
        }
        /// <summary>
        /// Each read computes whole milliseconds since the Unix epoch in UTC, stores the value in
        /// TimeStamp and returns it as a decimal string. For example, 1.5 seconds after the epoch
        /// gives "1500". The cast to ulong truncates any fraction, and the setter ignores its
        /// value.
        /// </summary>
        public string Timestamp
        {
            get
            {
                TimeStamp = (ulong)(DateTime.UtcNow - d1970).TotalMilliseconds;
                return TimeStamp.ToString();
            }
            set
            {
            }
        }
        /// <summary>
        /// Must run before any request, since SendRequest needs SecretHashInstance and the order
        /// methods need ActiveOrders. A null ApiSecret makes Encoding.GetBytes throw here.
        /// </summary>
        public void Init()
        {
            ConnectionStatus = ConnectionStatus.DISCONNECTED;
            SecretHashInstance = new HMACSHA256(Encoding.UTF8.GetBytes(ApiSecret));
            // Allows one occurrence per RefreshInterval milliseconds. For example, a
            // RefreshInterval of 500 allows one occurrence every half second.
            RequestLimiter = new RateGate(1, TimeSpan.FromMilliseconds(RefreshInterval));

            if (Instruments == null)
            {
                Instruments = new ItemList();
            }

            if (LogLines == null)
            {
                LogLines = new List<string>();
            }

            // Always replaced, so calling Init again drops every tracked order.
            ActiveOrders = new List<Order>();
        }

    #endregion

        /// <summary>
        /// An out-of-range index, such as -1 from IndexOf for an order that is no longer listed,
        /// makes RemoveAt throw. The exception is swallowed, so nothing is removed and the caller
        /// is not told.
        /// </summary>
        public void RemoveOrderAt(int BrokerIndex)
        {
            lock (SyncRoot)
            {
                try
                {
                    ActiveOrders.RemoveAt(BrokerIndex);
                }
                catch (Exception)
                {
                }
            }
        }

    #region Broker Order and Quote methods
        /// <summary>
        /// For each instrument, builds a URL from its Name and sends an unsigned request through
        /// Hashing.SendHttpRequest. It then reads the first entry of two arrays in the response as
        /// the best bid and ask, and raises OnIncomingLOBSnapshot once for each instrument that
        /// parses successfully.
        /// </summary>
        public void RefreshQuotes()
    {
        Instrument instrument;
        string responseContent;
        string REST_URL = string.Empty;
        JsonObject jsonResult;
        JsonArray bid;
        JsonArray ask;
        HttpStatusCode responseCode;
        string reason;
        // Never assigned, so null is always passed to SendHttpRequest.
        string symbolName = null;
        for (var i = 0; i < Instruments.Count; i++)
        {
            instrument = Instruments[i];
            REST_URL = string.Concat(BaseUrl, StringTable.ye(-473050896), instrument.Name, StringTable.ye(-473039635));
            Hashing.SendHttpRequest(REST_URL, string.Empty, symbolName, StringTable.ye(-473043740), "application/json", string.Empty, out responseContent, out responseCode, out reason, string.Empty);

            // "ERR" is the same marker SendRequest returns when it cannot prepare a request.
            if (responseCode == HttpStatusCode.OK && responseContent != "ERR")
            {
                try
                {
                    jsonResult = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(responseContent);
                    JsonArray bids = (JsonArray) jsonResult[StringTable.ye(-473046536)];
                    JsonArray asks = (JsonArray) jsonResult[StringTable.ye(-473046539)];

                    // Index 0 is taken as the best level. An empty side throws on this indexing,
                    // and the catch below handles it.
                    bid = (JsonArray) bids[0];
                    ask = (JsonArray) asks[0];

                    // Each level is read as [price, size] and parsed with double.Parse under the
                    // current culture. For example, a bid of ["101.5","0.25"] gives bidPrice 101.5
                    // and bidSize 0.25.
                    instrument.bidPrice = double.Parse(bid[0].ToString());
                    instrument.bidSize = double.Parse(bid[1].ToString());
                    instrument.askPrice = double.Parse(ask[0].ToString());
                    instrument.askSize = double.Parse(ask[1].ToString());
                    instrument.bidTime = DateTime.Now;
                    instrument.askTime = DateTime.Now;

                    OnIncomingLOBSnapshot?.Invoke(this, instrument);
                }
                catch (Exception ex)
                {
                    AppendLog(string.Format("Exception in Contoso APIConnector::SnapLOB():{0}", ex.Message));
                    // On any parse failure the prices are set to zero and no snapshot event is
                    // raised. Sizes and times keep their previous values.
                    instrument.bidPrice = 0;
                    instrument.askPrice = 0;
                }
            }
            else
            {
                // A failed call only logs. The instrument is left unchanged and the loop moves on
                // to the next one.
                AppendLog(string.Format("Contoso APIConnector::SnapLOB() Exception in REST call{0} - {1} - {2}", responseCode, Hashing.ExtractSegment(responseContent), reason));
            }
        }
    }
    /// <summary>
    /// Sends a signed request to the broker endpoint
    /// </summary>
    /// <param name="REST_URL"></param>
    /// <param name="ValuePairs"></param>
    /// <param name="Post"></param>
    /// <param name="RequestMethod"></param>
    /// <param name="JsonData"></param>
    /// <param name="rspCode"></param>
    public void SendRequest(string REST_URL, string ValuePairs, string Post, string RequestMethod, out string JsonData, out HttpStatusCode rspCode)
    {
        // ValuePairs is not read. Post carries the caller's body fields, which are appended after
        // the authentication fields.
        string uri_params;
        string timestamp;
        HttpWebRequest request = null;
        try
        {
            // Preparation phase: any exception here, such as a malformed URL or Init not having
            // run, returns ExpectationFailed with "ERR" before any network traffic.
            request = (HttpWebRequest)WebRequest.Create(REST_URL);
            request.UserAgent = "BRKMNGRAPI";
            request.ContentType = "application/json";
            request.Method = RequestMethod;
            // A timeout of 100000 ms, which is 100 seconds.
            request.Timeout = 100000;
            request.Proxy = null;
            timestamp = Timestamp;
            // The signed message is timestamp + Passphrase + ApiKey, ASCII-encoded, hashed with
            // HMAC-SHA256 under ApiSecret and turned into uppercase hex. For example, timestamp
            // "1500", Passphrase "p" and ApiKey "k" give the message "1500pk". The same timestamp
            // string is placed in the body below, so the message and the body agree.
            uri_params = string.Concat(timestamp, Passphrase, ApiKey);
            byte[] key = Encoding.ASCII.GetBytes(uri_params);
            byte[] hashedToken = SecretHashInstance.ComputeHash(key);
            uri_params = Hashing.ToHexFormatted(hashedToken).ToUpper();

            // The format string receives ApiKey, timestamp and signature as placeholders 0, 1 and
            // 2, and the caller's fields follow. A null Post yields only the authentication
            // prefix, so Post is never null after this block and the body is always written.
            if (Post != null)
            {
                Post = string.Format(StringTable.ye(-473050897), ApiKey, timestamp, uri_params) + Post;
            }
            else
            {
                Post = string.Format(StringTable.ye(-473050897), ApiKey, timestamp, uri_params);
            }
            byte[] data = Encoding.UTF8.GetBytes(Post);

            // The length is the UTF-8 byte count. It matches what the StreamWriter below writes,
            // because StreamWriter encodes as UTF-8 without a BOM by default.
            request.ContentLength = data.Length;
            request.Proxy = null;
        }
        catch (Exception)
        {
            rspCode = HttpStatusCode.ExpectationFailed;
            JsonData = "ERR";
            return;
        }

        try
        {
            if (Post != null)
            {
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(Post);
                }
            }
            // GetResponse throws WebException for non-success statuses. Any response that returns
            // here is reported as OK, whatever its exact 2xx code.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream dataStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(dataStream);
            JsonData = reader.ReadToEnd();
            dataStream.Close();
            response.Close();

            rspCode = HttpStatusCode.OK;
        }
        catch (WebException webEx)
        {
            // When the server answered, for example with 400, its status code and error body are
            // returned. Without a response, such as on a timeout or a DNS failure,
            // ExpectationFailed and the exception message are returned. Callers treat only OK as
            // success.
            if (webEx.Response != null)
            {
                StreamReader reader = new StreamReader(webEx.Response.GetResponseStream());
                string errorResponse = reader.ReadToEnd();
                rspCode = ((HttpWebResponse)webEx.Response).StatusCode;
                reader.Close();
                webEx.Response.Close();
                JsonData = errorResponse;
            }
            else
            {
                rspCode = HttpStatusCode.ExpectationFailed;
                JsonData = webEx.Message;
            }
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is also reported as ExpectationFailed, with the exception message
            // as the body.
            rspCode = HttpStatusCode.ExpectationFailed;
            JsonData = ex.Message;
            return;
        }
    }
    /// <summary>
    /// Sums the amounts and price × amount over all transactions. For a FILLED order it sets
    /// FillPrice to the volume-weighted average. For other orders it raises a partial-fill event
    /// whenever the cumulative amount exceeds Swap, which holds the amount already reported.
    /// </summary>
    private void AddOrderTransaction(JsonArray transactionData, Order fillOrder)
    {
        double totalSize = 0;
        Order fill;
        double avgPrice = 0;
        int TransactionIndex = 0;
        while (TransactionIndex < transactionData.Length)
        {
            JsonObject transaction = (JsonObject)transactionData[TransactionIndex];
            // The amount field is keyed by the first three characters of Venue; for example,
            // "btcusd" gives "btc". A Venue shorter than three characters throws here, outside the
            // try, and the exception propagates to the caller.
            string currencySymbol = fillOrder.Venue.Substring(0, 3);
            try
            {
                // A transaction lacking the key or holding an unparseable number is skipped by the
                // empty catch. avgPrice holds the running sum of price × amount until it is
                // divided.
                double amount = double.Parse(transaction[currencySymbol].ToString());
                avgPrice += double.Parse(transaction["price"].ToString()) * amount;
                totalSize += amount;
            }
            catch (Exception)
            {
            }
            TransactionIndex++;
        }

        // RunOrderEventLoop sets FILLED before calling, so a filled order receives the overall
        // average price instead of a partial event.
        if (fillOrder.Status == ordStatus.FILLED)
        {
            fillOrder.FillPrice = avgPrice / totalSize;
        }
        else
        {
            // Example: Swap is 0.3, and transactions of 0.2 at 100 and 0.3 at 110 total 0.5 with a
            // sum of 53. The event copy gets Quantity 0.2 and FillPrice 106, and Swap becomes 0.5.
            if (totalSize > fillOrder.Swap)
            {
                double OpenQty = fillOrder.Quantity - totalSize;
                fill = new Order(fillOrder); //tell client there is a partial fill
                fill.Status = ordStatus.PARTIALY_FILLED;
                fill.Quantity = (totalSize - fillOrder.Swap); //set the qty of the partial fill
                // The price is averaged over every transaction so far, not only the newly reported
                // ones.
                fill.FillPrice = avgPrice / totalSize;
                // Attempts counts the partial-fill events emitted for this order.
                fillOrder.Attempts++;
                fillOrder.Swap = totalSize;
                AppendLog(string.Format("Partial Fill:{0}@{1}@{2} instorder {3}@{4}", fill.Quantity.ToString("0.00000000"), fillOrder.Quantity.ToString("0.00000000"), fillOrder.Account, fill.FillPrice.ToString("0.00000000"), OpenQty.ToString("0.00000000")));

                // The event carries the new copy, while the tracked order keeps its full Quantity.
                OnIncomingOrder?.Invoke(this, fill);
            }
        }
    }
    /// <summary>
    /// Requests an update on previously sent open orders for stall and disconnect detection
    /// </summary>
    public void RunOrderEventLoop()
    {
        // Sends one signed status query per tracked order. The body is a prefix plus the order's
        // Account, which holds the broker id stored by PlaceOrder.
        try
        {
            Order tmpOrder;
            int i;
            JsonObject jsonRootResult;
            string responseBody;
            string Status;
            JsonArray transactionData;
            string symbolName;
            // With no tracked orders the method returns without sending any request.
            if (ActiveOrders.Count < 1 )
            {
                return;
            }
            symbolName = null;

            for (i = 0; i < ActiveOrders.Count; i++)
            {

                tmpOrder = ActiveOrders[i];
                string REST_URL = string.Concat(BaseUrl, StringTable.ye(-473050935));
                symbolName = string.Concat(StringTable.ye(-473050974), tmpOrder.Account);

                HttpStatusCode responseCode;
                SendRequest(REST_URL, string.Empty, symbolName, StringTable.ye(-473042169), out responseBody, out responseCode);
                if (responseCode == HttpStatusCode.OK && responseBody != "ERR")
                {
                    // If another call has already removed this order, the whole pass ends and the
                    // remaining orders wait for the next call.
                    if (ActiveOrders.IndexOf(tmpOrder) < 0)
                    {
                        return; //order has alredy been removed
                    }
                    jsonRootResult = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(responseBody);
                    Status = jsonRootResult["status"].ToString();
                    // "open" only reports new partial fills. Statuses other than open, cancelled
                    // and filled are ignored.
                    if (Status == "open")
                    {
                        transactionData = (JsonArray)jsonRootResult["transactions"];
                        if (transactionData != null && transactionData.Length > 0)
                        {
                            AddOrderTransaction(transactionData, tmpOrder);
                        }
                    }
                    else if (Status == "cancelled")
                    {

                        transactionData = (JsonArray)jsonRootResult["transactions"];
                        if (transactionData != null && transactionData.Length > 0)
                        {
                            AddOrderTransaction(transactionData, tmpOrder);
                        }
                        // Any fills that came in before the cancellation are reported first, then
                        // the order is marked CANCELED, announced and removed.
                        AppendLog(string.Format("ORDER CANCELED: orderID:{0}", tmpOrder.Account, responseBody));
                        tmpOrder.Status = ordStatus.CANCELED;
                        OnIncomingOrder?.Invoke(this, tmpOrder);
                        RemoveOrderAt(ActiveOrders.IndexOf(tmpOrder));
                        // Removal shifts later entries down, so the index is reset before the
                        // for-loop increment applies.
                        i = 0;
                    }
                    else if (Status == "filled")
                    {
                        transactionData = (JsonArray)jsonRootResult["transactions"];
                        // FILLED is set before AddOrderTransaction, so that method computes the
                        // average FillPrice instead of emitting a partial fill.
                        tmpOrder.Status = ordStatus.FILLED;
                        if (transactionData != null && transactionData.Length > 0)
                        {
                            AddOrderTransaction(transactionData, tmpOrder);
                        }
                        AppendLog(string.Format("ORDER FILLED: orderID:{0}/FillPrice:{1}", tmpOrder.Account, tmpOrder.FillPrice.ToString("0.00000000"), responseBody));
                        OnIncomingOrder?.Invoke(this, tmpOrder);
                        RemoveOrderAt(ActiveOrders.IndexOf(tmpOrder));
                        i = 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a response that cannot be parsed or lacks a status, ends the
            // whole pass and logs only the stack trace.
            AppendLog("EventLoop:" + ex.StackTrace);
        }
    }
    /// <summary>
    /// Sends the same status query as RunOrderEventLoop for one order. Returns true only for
    /// "cancelled", which also marks the order CANCELED without raising an event or removing it
    /// from ActiveOrders. Open, filled and other statuses, failed requests and exceptions all
    /// return false.
    /// </summary>
    public bool IsOrderCanceled(Order messageID)
    {
        try
        {
            string responseBody;
            string symbolName = null;
            JsonObject orderStatus;
            string statusresult;
            string REST_URL = string.Concat(BaseUrl, StringTable.ye(-473050935));
            symbolName = string.Concat(StringTable.ye(-473050974), messageID.Account);

            HttpStatusCode responseCode;
            SendRequest(REST_URL, string.Empty, symbolName, StringTable.ye(-473042169), out responseBody, out responseCode);
            if (responseCode == HttpStatusCode.OK && responseBody != "ERR")
            {
                orderStatus = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(responseBody);
                statusresult = orderStatus["status"].ToString();
                if (statusresult == "open")
                {
                    return false;
                }
                if (statusresult == "cancelled")
                {
                    AppendLog(string.Format("ORDER CANCELED: orderID:{0}", messageID.Account, responseBody));
                    messageID.Status = ordStatus.CANCELED;
                    return true;
                }
            }
        }
        catch (System.Exception ex)
        {
            AppendLog("EventLoop:" + ex.StackTrace);
        }
        return false;
    }
    /// <summary>
    /// Accepts every order without checking it.
    /// </summary>
    public bool ValidateOrder(Order messageID)
    {
        return true;
    }
    /// <summary>
    ///  Places the order in the broker order queue
    /// </summary>
    /// <param name="orderID"></param>
    /// <returns></returns>
    public bool PlaceOrder(Order orderID)
    {
        JsonObject jsonRootResult;
        string responseContent;
        string jdata = null;
        // Every side other than SELL is sent as a buy.
        AppendLog(string.Concat(StringTable.ye(-473044287), orderID.ToString()));

        string verb = orderID.Side == ordSide.SELL ? "sell" : "buy";
        // The market-order URL is built from a format string with the verb and Venue. A LIMIT
        // order replaces it with a second format below.
        string baseUrl = string.Concat(BaseUrl, string.Format(StringTable.ye(-473050758), verb, orderID.Venue));

        // The quantity is written with eight decimals; for example, 0.5 becomes "0.50000000". A
        // LIMIT order adds its LimitPrice in the same format.
        jdata = string.Concat(StringTable.ye(-473044663), orderID.Quantity.ToString("0.00000000"));
        if (orderID.OrderType == ordType.LIMIT)
        {
            baseUrl = string.Concat(BaseUrl, string.Format(StringTable.ye(-473050795), verb, orderID.Venue));
            jdata = string.Concat(StringTable.ye(-473044663), orderID.Quantity.ToString("0.00000000"), StringTable.ye(-473045661), orderID.LimitPrice.ToString("0.00000000"));
        }

        AppendLog(string.Concat("PlaceOrder(): Order URL = ", jdata));
        HttpStatusCode responseCode;
        SendRequest(baseUrl, string.Empty, jdata, StringTable.ye(-473042169), out responseContent, out responseCode);

        // Any non-OK status, or the "ERR" marker, goes to the rejection branch at the end.
        if (responseCode == HttpStatusCode.OK && responseContent != "ERR")
        {
            AppendLog(string.Concat("CreateOrder() Response = ", Hashing.ExtractSegment(responseContent)));
            try
            {
                jsonRootResult = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(responseContent);

                try
                {
                    // A "status" of "error" records the reason as Note, marks the order REJECTED,
                    // announces it and returns false. Any exception inside this check is
                    // swallowed, and the code carries on to the success path.
                    object f = jsonRootResult["status"];
                    if (f != null)
                    {
                        string statusString = jsonRootResult["status"].ToString();
                        if (statusString == "error")
                        {
                            var fString = ((JsonObject)jsonRootResult["reason"]).ToString();
                            AppendLog(string.Format("PlaceOrder error: {0}", fString));
                            orderID.Note = fString;
                            orderID.Status = ordStatus.REJECTED;
                            OnIncomingOrder?.Invoke(this, orderID);
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                }
                // The broker's uuid is stored in Account. RunOrderEventLoop, IsOrderCanceled and
                // OrderCancel use it as the order id. A missing uuid throws, and the outer catch
                // rejects the order.
                orderID.Account = jsonRootResult["uuid"].ToString();
                // The price is only logged. A missing price logs as 0.
                double OrderPrice = jsonRootResult["price"] != null ? double.Parse(jsonRootResult["price"].ToString()) : 0;
                AppendLog(string.Format("Order Created[{0}]: RESPONSE = {1}", orderID.Account, OrderPrice.ToString("0.00000000")));

                orderID.Status = ordStatus.OPENED;
                OnIncomingOrder?.Invoke(this, orderID);

                // Tracking starts only after the OPENED event, with a new Order built from
                // orderID.
                ActiveOrders.Add(new Order(orderID));

                return true;
            }
            catch (Exception ex)
            {
                AppendLog("PlaceOrder() Exception:" + ex.StackTrace);
                orderID.Status = ordStatus.REJECTED;
                OnIncomingOrder?.Invoke(this, orderID);
                return false;
            }
        }
        else
        {
            // Note receives Hashing.ExtractSegment of the response body so that callers can see
            // why the order was rejected.
            orderID.Note = Hashing.ExtractSegment(responseContent);
            orderID.Status = ordStatus.REJECTED;
            OnIncomingOrder?.Invoke(this, orderID);
            AppendLog(string.Format("PlaceOrder() Code = {0} Response = {1}", responseCode.ToString(), Hashing.ExtractSegment(responseContent)));
            return false;
        }
    }
    /// <summary>
    /// Requests cancellation of the order at the broker
    /// </summary>
    /// <param name="orderIDToCancel"></param>
    /// <returns></returns>
    public bool OrderCancel(Order orderIDToCancel)
    {
        JsonObject jsonRootResult;
        string responseContent;
        string symbolName = null;
        AppendLog("CancelOrder(): CancelOrder() " + orderIDToCancel.Account);
        int i;
        // Each tracked entry with this id gets IsHedged = true before the request is sent,
        // whatever the outcome.
        for (i = 0; i < ActiveOrders.Count; i++)
        {
            if (ActiveOrders[i].Account == orderIDToCancel.Account)
            {
                ActiveOrders[i].IsHedged = true;
            }
        }

        string REST_URL = string.Concat(BaseUrl, string.Format(StringTable.ye(-473050852)));
        symbolName = string.Concat(StringTable.ye(-473050974), orderIDToCancel.Account);

        HttpStatusCode responseCode;
        SendRequest(REST_URL, string.Empty, symbolName, StringTable.ye(-473042169), out responseContent, out responseCode);

        // Only an OK response is parsed. Import sits outside the try, so a malformed body throws
        // to the caller.
        if (responseCode == HttpStatusCode.OK && responseContent != "ERR")
        {
            jsonRootResult = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(responseContent);

            try
            {
                // An "error" key means the broker refused the cancel: the order becomes
                // CANCEL_REJECTED and false is returned.
                object f = jsonRootResult["error"];
                if (f != null)
                {
                    AppendLog(string.Format("CancelOrder() Broker reports {0} {1}", orderIDToCancel.Account, f, responseContent));
                    orderIDToCancel.Status = ordStatus.CANCEL_REJECTED;
                    OnIncomingOrder?.Invoke(this, orderIDToCancel);
                    return false;
                }
                // The amount read from the response must match a tracked order's Quantity within
                // 1e-6. For example, 0.5 against 0.5000004 differs by 4e-7 and matches. On a
                // match, the tracked order's details are copied onto the caller's order, which is
                // announced as CANCELED and removed.
                double tmpamount = double.Parse(jsonRootResult[StringTable.ye(-473043599)].ToString());
                for (i = 0; i < ActiveOrders.Count; i++)
                {
                    if (ActiveOrders[i].Account == orderIDToCancel.Account && Math.Abs(tmpamount - ActiveOrders[i].Quantity) <= 1e-06)
                    {
                        orderIDToCancel.Symbol = ActiveOrders[i].Symbol;
                        orderIDToCancel.Venue = ActiveOrders[i].Venue;
                        orderIDToCancel.FillPrice = ActiveOrders[i].FillPrice;
                        orderIDToCancel.LimitPrice = ActiveOrders[i].LimitPrice;
                        orderIDToCancel.Quantity = ActiveOrders[i].Quantity;
                        orderIDToCancel.Status = ordStatus.CANCELED;
                        orderIDToCancel.OrderType = ActiveOrders[i].OrderType;
                        AppendLog(string.Format(StringTable.ye(-473050871), orderIDToCancel.Account, responseContent));
                        OnIncomingOrder?.Invoke(this, orderIDToCancel);
                        RemoveOrderAt(i);
                        return true;
                    }
                }
                // With no match the method only logs, then returns true below without raising an
                // event or removing anything.
                AppendLog(string.Format(StringTable.ye(-473047682), orderIDToCancel.Account, responseContent));
            }
            catch (Exception)
            {
            }
        }
        else
        {
            orderIDToCancel.Status = ordStatus.CANCEL_REJECTED;
            OnIncomingOrder?.Invoke(this, orderIDToCancel);
            AppendLog(string.Format("CancelOrder() Broker reports {0} {1}", orderIDToCancel.Account, responseCode.ToString(), Hashing.ExtractSegment(responseContent)));
            return false;
        }
        // Reached when no tracked order matched or when the catch swallowed an exception, and both
        // cases return true.
        return true;
    }

    #endregion

    #region Symbol&Balance management

        /// <summary>
        /// Retrieves symbol listings in string format from the broker endpoint
        /// </summary>
        /// <param name="ovrRide"></param>
        /// <param name="result"></param>
        public void GetSymbolList(List<string> ovrRide, Dictionary<string, string> result)
    {
        // Fills result with last prices taken from one signed request. Callers must supply a
        // non-null result, and existing keys in it make Add throw, which ends the fill early.
        int i;
        List<string> __exchanges;
        JsonObject decodedResonse;
        string JsonData;
        string symbolName = null;
        string RESTUrl = string.Concat(BaseUrl, StringTable.ye(-473050683));
        try
        {
            HttpStatusCode responseCode;

            SendRequest(RESTUrl, string.Empty, symbolName, StringTable.ye(-473042169), out JsonData, out responseCode);
            if (responseCode == HttpStatusCode.OK && JsonData != "ERR")
            {
                decodedResonse = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(JsonData);

                // With an override list, each symbol is looked up as its lowercase form plus
                // "_last"; for example, "BTCUSD" becomes "btcusd_last". The value is stored under
                // the caller's original string.
                if (ovrRide != null)
                {
                    foreach (string symbolSet in ovrRide)
                    {
                        if (decodedResonse[symbolSet.ToLower() + "_last"] != null)
                        {
                            result.Add(symbolSet, decodedResonse[symbolSet.ToLower() + "_last"].ToString());
                        }
                    }
                }
                else
                {
                    // Without overrides, every key is split on '_'. The uppercased first part
                    // becomes the result key when the second part is "last" and the value is
                    // positive; for example, "ethusd_last": "2000" gives ETHUSD → "2000". Every
                    // value is parsed, so a non-numeric value, or a key without '_', ends the
                    // scan. Entries already added stay in result.
                    __exchanges = new List<string>();
                    decodedResonse.ListNames(__exchanges);
                    i = 0;
                    while (i < __exchanges.Count)
                    {
                        string first = __exchanges[i].Split('_')[0].ToUpper();
                        string last = __exchanges[i].Split('_')[1];
                        double pairValue = double.Parse(decodedResonse[__exchanges[i]].ToString());
                        if (pairValue > 0 && last == "last")
                        {
                            result.Add(first, pairValue.ToString());
                        }
                        i++;
                    }
                }
            }
        }
        catch (Exception)
        {

        }
    }
   
    /// <summary>
    /// Always returns false.
    /// </summary>
    public bool SnapLOB(List<Position> BrokerSymbol, List<string> ovrRide)
    {
        return false;
    }

    /// <summary>
    /// One time retrieval of account balances from broker endpoint
    /// </summary>
    /// <returns></returns>
    public bool ReqAccountBalances()
    {
        // Returns true without sending any request. StartTradeConnect uses it.
        return true;
    }

    /// <summary>
    /// Compares the uppercased Pair with five table strings, each selecting a fixed URL that is not
    /// prefixed with BaseUrl. An unknown Pair is logged and yields an empty string. Otherwise the
    /// method returns the re-serialized response, or an empty string when the response has an
    /// "error" key or the request fails.
    /// </summary>
    public string GetSymbolsJsonEx(string Pair)
    {
        JsonObject jsonResult;
        string JsonReturn;
        string symbolName = null;
        string RESTUrl = string.Empty;
        string currency = Pair.ToUpper();
        if (currency == StringTable.ye(-473039426))
        {
            RESTUrl = StringTable.ye(-473050732);
        }
        else if (currency == StringTable.ye(-473039471))
        {
            RESTUrl = StringTable.ye(-473051544);
        }
        else if (currency == StringTable.ye(-473049387))
        {
            RESTUrl = StringTable.ye(-473051609);
        }
        else if (currency == StringTable.ye(-473049142))
        {
            RESTUrl = StringTable.ye(-473051406);
        }
        else if (currency == StringTable.ye(-473040154))
        {
            RESTUrl = StringTable.ye(-473051455);
        }
        else
        {
            AppendLog(string.Concat(StringTable.ye(-473049288), Pair));
            return string.Empty;
        }

        try
        {
            HttpStatusCode responseCode;
            SendRequest(RESTUrl, string.Empty, symbolName, StringTable.ye(-473042169), out JsonReturn, out responseCode);
            if (responseCode == HttpStatusCode.OK && JsonReturn != "ERR")
            {
                jsonResult = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(JsonReturn);

                if (jsonResult["error"] != null)
                {
                    AppendLog(string.Concat("GetSymbolsJsonEx():  GetSymbolsJsonEx Returned Null ", Pair, ", ", jsonResult["error"].ToString()));
                    return string.Empty;
                }
                return jsonResult.ToString();
            }
            AppendLog(string.Concat("GetSymbolsJsonEx():  GetSymbolsJsonEx Returned Null ", Pair, ", ", JsonReturn));
        }
        catch (Exception)
        {
        }
        return string.Empty;
    }
    /// <summary>
    /// Uses the same five-way match as GetSymbolsJsonEx but with its own URLs. Only the first match
    /// also appends extraFields. Returns the broker's uuid for the new order, or an empty string on
    /// an unknown symbol, an error or a failed request. Import sits outside any try, so a malformed
    /// OK body throws to the caller.
    /// </summary>
    public string BuySell(string symbol, double limitrate, string PostString)
    {
        JsonObject jsonResult;
        string JsonReturn;
        string jdata = null;
        string RESTUrl = string.Empty;
        string extraFields = string.Empty;
        string orderId;
        string currency = symbol.ToUpper();
        if (currency == StringTable.ye(-473039426))
        {
            RESTUrl = StringTable.ye(-473051492);
            extraFields = StringTable.ye(-473051305);
        }
        else if (currency == StringTable.ye(-473039471))
        {
            RESTUrl = StringTable.ye(-473051324);
        }
        else if (currency == StringTable.ye(-473049387))
        {
            RESTUrl = StringTable.ye(-473051362);
        }
        else if (currency == StringTable.ye(-473049142))
        {
            RESTUrl = StringTable.ye(-473051160);
        }
        else if (currency == StringTable.ye(-473040154))
        {
            RESTUrl = StringTable.ye(-473051230);
        }
        else
        {
            AppendLog(StringTable.ye(-473049288) + symbol);
            return string.Empty;
        }

        // ".########" drops trailing zeros and writes no leading zero; for example, 0.25 gives
        // ".25" and 3 gives "3". PostString follows the second field unchanged.
        jdata = StringTable.ye(-473044663) + limitrate.ToString(".########") + StringTable.ye(-473044703) + PostString + extraFields;
        HttpStatusCode responseCode;
        SendRequest(RESTUrl, string.Empty, jdata, StringTable.ye(-473042169), out JsonReturn, out responseCode);
        if (responseCode == HttpStatusCode.OK && JsonReturn != "ERR")
        {
            jsonResult = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(JsonReturn);

            if (jsonResult["error"] != null)
            {
                AppendLog(StringTable.ye(-473044493) + symbol + ", " + jsonResult["error"].ToString());
                orderId = string.Empty;
            }
            else
            {
                string uuid = jsonResult["uuid"].ToString();
                AppendLog(StringTable.ye(-473046458) + uuid);
                orderId = uuid;
            }
        }
        else
        {
            AppendLog(StringTable.ye(-473044493) + symbol + ", " + JsonReturn);
            orderId = string.Empty;
        }
        return orderId;
    }

    #endregion

    #region GatewayBase
        /// <summary>
        /// Explicit GatewayBase members forward to differently named members; for example,
        /// AccountBalance returns LogLines and WorkThreadsCount maps to numSuppressedUpdates.
        /// </summary>
        SessionQualifier GatewayBase.SessionQualifier { get { return QualifyingName; } set { QualifyingName = value; } }
        int GatewayBase.UpdateStatusInterval { get { return RefreshInterval; } set { RefreshInterval = value; } }
        string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
        int GatewayBase.WorkThreadsCount { get { return numSuppressedUpdates; } set { numSuppressedUpdates = value; } }
        bool GatewayBase.OpenAccessKeysForChannel { get { return Enabled; } set { Enabled = value; } }
        List<string> GatewayBase.AccountBalance { get { return LogLines; } set { LogLines = value; } }

        /// <summary>
        /// Handlers added through the interface attach to the class's own events, so they receive
        /// what this class raises.
        /// </summary>
        event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { OnBrokerConnectionStatusChanged += value; } remove { OnBrokerConnectionStatusChanged -= value; } }
        event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { OnIncomingLOBSnapshot += value; } remove { OnIncomingLOBSnapshot -= value; } }
        event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OnIncomingOrder += value; } remove { OnIncomingOrder -= value; } }

        /// <summary>
        /// CreateWorkObject runs Init, so it has to precede every other gateway call.
        /// </summary>
        void GatewayBase.CreateWorkObject() { Init(); }
        bool GatewayBase.StartTradeConnect() { return ReqAccountBalances(); }
        void GatewayBase.UpdateOrderStatus() { RunOrderEventLoop(); }
        bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
        bool GatewayBase.CancelOrder(Order order) { return OrderCancel(order); }
        void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetSymbolList(symbols, settings); }
        string GatewayBase.GetBalanceInformation(string key) { return GetSymbolsJsonEx(key); }
        /// <summary>
        /// amount is passed as limitrate and destination as PostString.
        /// </summary>
        string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return BuySell(asset, amount, destination); }
    #endregion
}
