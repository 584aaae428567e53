/*
 * Talks to an exchange's REST API. It polls order books for the instruments in LogList and raises
 * NewQuote when the best bid or ask moves. It also places and cancels orders, tracks accepted
 * orders in OpenOrders until CheckOpenOrders reports them filled or canceled, reads balances and
 * sends coin withdrawals. Private calls go through SendRequest, which adds a millisecond nonce and
 * an HMAC signature and hands back the body and status code instead of throwing. Logon must run
 * before the other calls, since it creates Limiter, the lists and OpenOrders. The GatewayBase
 * interface is implemented explicitly at the end by forwarding each of its members to a member of
 * this class.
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
using FXCommonObjects;

/// <summary>
/// Order results reach callers only through OrderUpdated. Removals from OpenOrders that go through
/// RemoveOrderAt are serialized on SyncRoot.
/// </summary>
internal sealed class TradingClient2 : GatewayBase
{
    /// <summary>
    /// Logon creates this gate with one slot per QueryPeriod milliseconds. ReleaseResources
    /// disposes it and sets it to null.
    /// </summary>
    public PennedObjects.RateLimiting.RateGate Limiter;
    /// <summary>
    /// Taken only by RemoveOrderAt.
    /// </summary>
    public object SyncRoot = new Object();

    public event QuoteHandler NewQuote;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    public SessionQualifier SessionQualifier { get; set; }

    /// <summary>
    /// The address is read from configuration, with the given default, on each get. The setter
    /// stores nothing, so assigning a value does not change the base URL.
    /// </summary>
    public string ApiUrl
    {
        get
        {
            return Config.Address("TradingClient2.BaseUrl", "https://api.exchange.example");
        }
        set
        {
        }
    }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string Passphrase { get; set; }

    /// <summary>
    /// Exposed to GatewayBase as WorkThreadsCount.
    /// </summary>
    public int MaxMsgSeqNum { get; set; }

    public bool ForceResubscription { get; set; }

    /// <summary>
    /// Read by Logon as the RateGate period in milliseconds and exposed as
    /// GatewayBase.UpdateStatusInterval.
    /// </summary>
    public int QueryPeriod { get; set; }

    public ConnectionStatus Status { get; set; }

    public string LastResponse { get; set; }

    /// <summary>
    /// Holds the instruments that RequestForQuote polls, and is exposed as GatewayBase.Instruments.
    /// </summary>
    public ItemList LogList { get; set; }

    /// <summary>
    /// Log writes its lines here, and it is exposed as GatewayBase.AccountBalance.
    /// </summary>
    public List<string> AccountNames { get; set; }

    /// <summary>
    /// Holds copies of orders that NewOrder saw accepted. Account carries the server order id that
    /// CheckOpenOrders and CancelOrder match on.
    /// </summary>
    public List<Order> OpenOrders { get; set; }

    /// <summary>
    /// Entries are inserted at index 0, so the newest entry is first. Exceptions are swallowed, for
    /// example when AccountNames is still null before Logon.
    /// </summary>
    public void Log(string remarks)
    {
        try
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            this.AccountNames.Insert(0, now + " " + remarks);
        }
        catch (Exception ex)
        {
        }
    }

    #region Constructors and Destructors

    private DateTime startPoint = new DateTime(1970, 1, 1);
    private ulong epochMilliSeconds = 0;

    /// <summary>
    /// Returns the milliseconds elapsed since the Unix epoch in UTC, which SendRequest sends as
    /// X-NONCE. For example, 1.5 seconds after the epoch gives "1500". Each read also overwrites
    /// epochMilliSeconds, and the setter ignores its value.
    /// </summary>
    public string TimestampMs
    {
        get
        {
            string timestamp = string.Empty;

            epochMilliSeconds = (ulong)(DateTime.UtcNow - startPoint).TotalMilliseconds;
            timestamp = epochMilliSeconds.ToString();

            return timestamp;
        }
        set
        {
        }
    }

    #region IDispose

    /// <summary>
    /// Disposes Limiter and suppresses finalization, so the destructor does not run a second time.
    /// </summary>
    public void Dispose6()
    {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing true, as from Dispose6, Limiter is disposed. From the finalizer only the
    /// reference is cleared, because Limiter may already have been finalized.
    /// </summary>
    protected void ReleaseResources(bool disposing)
    {
        if (disposing)
        {
            Limiter?.Dispose();
        }

        Limiter = null;
    }

    ~TradingClient2()
    {
        this.ReleaseResources(false);
    }

    #endregion IDispose

    /// <summary>
    /// QueryPeriod must be set before this call. Repeated calls keep the existing LogList and
    /// AccountNames but build a new Limiter and always replace OpenOrders, so any orders tracked
    /// before are dropped.
    /// </summary>
    public void Logon()
    {
        this.Status = ConnectionStatus.DISCONNECTED;
        Limiter = new RateGate(1, TimeSpan.FromMilliseconds(this.QueryPeriod));
        if (this.LogList == null)
        {
            this.LogList = new ItemList();
        }

        if (this.AccountNames == null)
        {
            this.AccountNames = new List<string>();
        }

        this.OpenOrders = new List<Order>();
    }

    /// <summary>
    /// An out-of-range index is swallowed. One example is -1 from IndexOf when the order is already
    /// gone.
    /// </summary>
    public void RemoveOrderAt(int itemIndex)
    {
        lock (SyncRoot)
        {
            try
            {
                this.OpenOrders.RemoveAt(itemIndex);
            }
            catch (Exception ex)
            {
            }
        }
    }

    #endregion Constructors and Destructors

    #region Market data

    /// <summary>
    /// Each instrument is queried with a plain GET that carries no signature. A failed request is
    /// logged and the loop moves on to the next instrument.
    /// </summary>
    public void RequestForQuote()
    {
        Instrument query_item;
        string query_url;
        HttpStatusCode status_code;
        string MarketData;
        bool request_success;

        string public_api_URL;

        for (int i = 0; i < this.LogList.Count; i++)
        {
            query_item = this.LogList[i];
            // Depth 1 asks for the top price level only, so ask[0] and bid[0] below are the best
            // prices.
            public_api_URL = string.Concat(this.ApiUrl, string.Format("/orderbook/?currency={0}&depth={1}", query_item.Name, 1));

            // The out body is compared below with the same "EXCEPTION" literal that is passed in
            // here.
            Hashing.SendHttpRequest(public_api_URL, string.Empty, null, "GET", "application/x-www-form-urlencoded", "EXCEPTION", out MarketData, out status_code, out query_url, string.Empty);

            request_success = (status_code == HttpStatusCode.OK && MarketData != "EXCEPTION");
            if (!request_success)
            {
                Log(string.Format(@"REST API request got no response: '{0}' '{1}' '{2}'", status_code, Hashing.ExtractSegment(MarketData), query_url));
                continue;
            }

            try
            {
                JsonObject ticker_jo = JsonConvert.Import(MarketData) as JsonObject;
                JsonArray ask = ticker_jo["ask"] as JsonArray;
                JsonArray bid = ticker_jo["bid"] as JsonArray;
                JsonArray ask_data = ask[0] as JsonArray;
                JsonArray bid_data = bid[0] as JsonArray;
                // The previous prices are kept so that NewQuote fires only when a price actually
                // moved.
                double old_bid_price = query_item.bidPrice, old_ask_price = query_item.askPrice;
                query_item.bidPrice = double.Parse(bid_data[0].ToString());
                query_item.askPrice = double.Parse(ask_data[0].ToString());
                query_item.bidTime = DateTime.Now;
                query_item.askTime = DateTime.Now;

                // A move of 1e-6 or less counts as no change. For example, a bid going from 100.0
                // to 100.0000005 raises no event.
                if ((Math.Abs(query_item.bidPrice - old_bid_price) > 0.000001 || Math.Abs(query_item.askPrice - old_ask_price) > 0.000001) && this.NewQuote != null)
                {
                    this.NewQuote(this, query_item);
                }
            }
            catch (Exception ex)
            {
                Log(string.Format(@"Error '{0}'", ex.Message));
                // Zeroing the prices after a parse failure makes the next good quote count as a
                // change and raise NewQuote.
                query_item.bidPrice = 0.0;
                query_item.askPrice = 0.0;
            }
        }
    }

    /// <summary>
    /// Builds accessToken + nonce + data, takes the SHA-256 of its UTF-8 bytes, signs that hash
    /// with HMAC-SHA512 keyed by the Base64-decoded ApiSecret and returns the result as Base64.
    /// SendRequest passes (URI, nonce, payload), so the hashed string is payload + nonce + URI.
    /// </summary>
    private string getHmacSha512(string data, string nonce, string accessToken)
    {
        string rawData = accessToken + nonce + data;
        SHA256Managed sha = new SHA256Managed();
        byte[] hashed = sha.ComputeHash(Encoding.UTF8.GetBytes(rawData));
        // ApiSecret must be valid Base64. Otherwise Convert.FromBase64String throws, and
        // SendRequest reports that as a setup error.
        byte[] base64 = Convert.FromBase64String(this.ApiSecret);
        HMACSHA512 hmac = new HMACSHA512(base64);
        byte[] signed = hmac.ComputeHash(hashed);
        string result = Convert.ToBase64String(signed);

        return result;
    }

    /// <summary>
    /// Works in two phases. If building or signing the request throws, the result is
    /// ExpectationFailed with "INTERNAL_ERROR". Once the request is sent, a WebException that
    /// carries a response yields the server's status and body, and one without a response yields
    /// ExpectationFailed with its message.
    /// </summary>
    public void SendRequest(string URI, string params_str, string body, string method, out string respStr, out HttpStatusCode status_code)
    {
        HttpWebRequest myHttpWebRequest2 = null;
        Stream responseStream;

        try
        {
            // A "?" is always appended, so an empty params_str gives, for example, ApiUrl +
            // "/order/new/?". The signature covers URI only, without the "?".
            string queryUrl = this.ApiUrl + URI + "?" + params_str;
            myHttpWebRequest2 = (HttpWebRequest)WebRequest.Create(queryUrl);
            myHttpWebRequest2.UserAgent = "Mozilla/5.0";
            myHttpWebRequest2.ContentType = "application/x-www-form-urlencoded";
            myHttpWebRequest2.Method = method;
            myHttpWebRequest2.Proxy = null;

            string nonce = this.TimestampMs;
            // A null body adds nothing to the string, so GET requests sign params_str alone.
            string payload = params_str + body;
            string signature = getHmacSha512(URI, nonce, payload);
            myHttpWebRequest2.Headers.Add("X-ACCESS-TOKEN", this.ApiKey);
            myHttpWebRequest2.Headers.Add("X-NONCE", nonce);
            myHttpWebRequest2.Headers.Add("X-SIGNATURE", signature);
            // ContentLength is the UTF-8 byte count. This matches what the default StreamWriter
            // writes below, since its default is UTF-8 without a BOM.
            if (body != null)
            {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                myHttpWebRequest2.ContentLength = bodyBytes.Length;
            }
        }
        catch (Exception ex)
        {
            status_code = HttpStatusCode.ExpectationFailed;
            respStr = "INTERNAL_ERROR";
            Log(@"Request setup error: " + ex.Message);
            return;
        }

        try
        {
            if (body != null)
            {
                using (StreamWriter streamWriter = new StreamWriter(myHttpWebRequest2.GetRequestStream()))
                {
                    streamWriter.Write(body);
                }
            }

            // GetResponse throws WebException for error status codes, which sends those cases to
            // the handler below. Reaching the next lines therefore means success, and OK is
            // reported.
            HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest2.GetResponse();
            responseStream = myHttpWebResponse.GetResponseStream();
            StreamReader streamRead = new StreamReader(responseStream);

            respStr = streamRead.ReadToEnd();

            responseStream.Close();
            myHttpWebResponse.Close();

            status_code = HttpStatusCode.OK;
        }
        catch (WebException webExc)
        {
            if (webExc.Response != null)
            {
                StreamReader streamRead = new StreamReader(webExc.Response.GetResponseStream());
                string response = streamRead.ReadToEnd();

                status_code = ((HttpWebResponse)webExc.Response).StatusCode;
                respStr = response;
                streamRead.Close();
                webExc.Response.Close();
            }
            else
            {
                status_code = HttpStatusCode.ExpectationFailed;
                respStr = webExc.Message;
            }
        }
        catch (Exception ex)
        {
            status_code = HttpStatusCode.ExpectationFailed;
            respStr = ex.Message;
        }
    }

    /// <summary>
    /// Sums every fill of order in the complete-orders list into the caller's alreadyFilledQty. The
    /// caller must start that at 0 for each order. If the request fails or result is not "success",
    /// the method returns with the order and the sum unchanged.
    /// </summary>
    private void getAllOrders(Order order, ref double alreadyFilledQty)
    {
        string respStr;
        HttpStatusCode status_code;
        SendRequest("/order/complete_orders/", string.Empty, null, "GET", out respStr, out status_code);

        bool request_success = (status_code == HttpStatusCode.OK && respStr != "EXCEPTION");
        if (!request_success)
        {
            return;
        }

        JsonObject jsonItem = JsonConvert.Import(respStr) as JsonObject;
        bool JsonReadSuccess = jsonItem["result"].ToString() == "success";
        if (!JsonReadSuccess)
        {
            return;
        }

        JsonArray OpenOrdersData = jsonItem["completeOrders"] as JsonArray;

        // Attempts and Balance are rebuilt from zero on each poll, becoming the count of matching
        // fills and the sum of price * qty. CheckOpenOrders turns these into the average fill
        // price.
        order.Attempts = 0;
        order.Balance = 0;
        for (int itemIndex = OpenOrdersData.Count - 1; itemIndex >= 0; itemIndex--)
        {
            JsonObject rawOrderItem = OpenOrdersData[itemIndex] as JsonObject;
            bool symbolFound = (rawOrderItem["orderId"].ToString() == order.Account);
            if (!symbolFound)
            {
                continue;
            }

            double price = double.Parse(rawOrderItem["price"].ToString());
            double executedQty = double.Parse(rawOrderItem["qty"].ToString());
            alreadyFilledQty = alreadyFilledQty + executedQty;

            order.Attempts = order.Attempts + 1;
            order.Balance = order.Balance + price * executedQty;
            // A partial fill is reported only when the summed fill grows past the last reported
            // amount in Swap and has not reached Spread. Repeated polls of the same fills
            // therefore raise no duplicate events.
            bool LessThanTotalQty = alreadyFilledQty > (order.Swap + 0.000001) && Math.Abs(alreadyFilledQty - order.Spread) > 0.000001;
            if (LessThanTotalQty)
            {
                // Example: with Spread 200 and Swap 0, a first fill of 50 gives a sum of 50, which
                // is above 0 and not 200, so it is reported and Swap becomes 50. A later poll that
                // sees the same fill gives 50 again, which is not above 50, so nothing is raised.
                order.Swap = alreadyFilledQty;

                Order newItem = new Order(order);
                newItem.Status = ordStatus.PARTIALY_FILLED;
                // Scales the fill back into the order's own units. With Quantity 2.0, Spread 200
                // and a fill qty of 50, the event carries Quantity 0.5.
                newItem.Quantity = order.Quantity * executedQty / order.Spread;
                newItem.FillPrice = price;
                string clReqID = string.Format(@"Order has been partialy filled: {0}/{1} ClOrdID= {2} TransactTime= {3}/{4} {5}", newItem.Quantity.ToString("F8"), order.Quantity.ToString("F8"), order.Account, newItem.FillPrice.ToString("0.########"), (order.Quantity - order.Swap).ToString("F8"), respStr);
                Log(clReqID);

                this.OrderUpdated?.Invoke(this, newItem);
            }
        }
    }

    /// <summary>
    /// Matches each tracked order against the exchange's open limit orders. Orders still listed
    /// only have their partial fills reported. Orders no longer listed are closed by comparing
    /// their summed fills with Spread: less means CANCELED, and equal within 1e-6 means FILLED. A
    /// sum above Spread by more than the tolerance leaves the order in the list.
    /// </summary>
    public void CheckOpenOrders()
    {
        try
        {
            if (this.OpenOrders.Count < 1)
            {
                return;
            }

            string respStr;
            HttpStatusCode status_code;
            SendRequest("/order/limit_orders/", string.Empty, null, "GET", out respStr, out status_code);

            bool request_success = status_code == HttpStatusCode.OK && respStr != "EXCEPTION";
            if (request_success)
            {
                JsonObject jsonItem = JsonConvert.Import(respStr) as JsonObject;
                JsonArray openOrdersData = jsonItem["limitOrders"] as JsonArray;

                for (int idx = 0; idx < this.OpenOrders.Count; idx++)
                {
                    Order order = this.OpenOrders[idx];
                    bool orderFound = false;
                    // Reset for each tracked order, because getAllOrders adds to this value
                    // instead of assigning it.
                    double filledQty = 0;

                    for (int itemIndex = 0; itemIndex < openOrdersData.Count; itemIndex++)
                    {
                        JsonObject rawOrderItem = openOrdersData[itemIndex] as JsonObject;
                        if (rawOrderItem["orderId"].ToString() == order.Account)
                        {
                            orderFound = true;
                            getAllOrders(order, ref filledQty);
                        }
                    }

                    if (!orderFound)
                    {
                        getAllOrders(order, ref filledQty);
                        // Fills below Spread mean the order left the book without completing, so
                        // it is reported as canceled.
                        if (filledQty < order.Spread)
                        {
                            // The order may already have been removed through RemoveOrderAt from
                            // another caller. In that case the rest of this pass is abandoned.
                            if (this.OpenOrders.IndexOf(order) < 0)
                            {
                                return;
                            }

                            Log(string.Format(@"Order '{0}' is no longer open and was canceled", order.Account));
                            order.Status = ordStatus.CANCELED;
                            this.OrderUpdated?.Invoke(this, order);
                            RemoveOrderAt(this.OpenOrders.IndexOf(order));
                            // Removal shifts the later entries down, so the scan index is reset
                            // instead of kept.
                            idx = 0;
                        }
                        else if (Math.Abs(filledQty - order.Spread) < 0.000001)
                        {
                            // Gives the average fill price. For example, fills of 100 at 10 and
                            // 100 at 12 with Spread 200 give Balance 2200 and FillPrice 11.
                            order.FillPrice = order.Attempts > 0 ? order.Balance / order.Spread : 0.0;
                            order.Status = ordStatus.FILLED;
                            Log(string.Format(@"Order '{0}' has been filled at {1} {2}", order.Account, order.FillPrice.ToString("0.########"), respStr));
                            this.OrderUpdated?.Invoke(this, order);
                            RemoveOrderAt(this.OpenOrders.IndexOf(order));
                            idx = 0;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from JSON parsing, ends the current pass. The next call
            // starts again from the first tracked order.
            Log(@"Order status error: " + ex.StackTrace);
        }
    }

    #endregion Market data

    #region REST API communications

    public bool ReplaceOrder(Order order)
    {
        return false;
    }

    public bool AmendOrder(Order order)
    {
        return false;
    }

    /// <summary>
    /// The qty sent to the exchange is Spread, not Quantity. A zero Spread is derived from Quantity
    /// times RequestedPrice, or LimitPrice for LIMIT orders, and rounded to a whole number.
    /// Math.Round rounds halves to even by default, so Quantity 0.5 at LimitPrice 2001 gives 1000.5
    /// and then 1000.
    /// </summary>
    public bool NewOrder(Order order)
    {
        Log(@"Trying to create a new order=" + order.ToString());

        bool isMarketPrice = order.Spread == 0;
        if (isMarketPrice)
        {
            order.Spread = Math.Round(order.Quantity * order.RequestedPrice, 0);
            bool isLimitOrderType = order.OrderType == ordType.LIMIT;

            if (isLimitOrderType)
            {
                order.Spread = Math.Round(order.Quantity * order.LimitPrice, 0);
            }
        }
        else
        {
            order.Spread = Math.Round(order.Spread);
        }

        string param;
        bool IsOrderTypeLimit = order.OrderType == ordType.LIMIT;

        if (IsOrderTypeLimit)
        {
            param = string.Format("currency={0}&side={1}&qty={2}&price={3}", order.Venue, order.Side.ToString().ToLower(), order.Spread.ToString("0.######"), order.LimitPrice.ToString("0.####"));
        }
        else if (order.OrderType == ordType.STOP)
        {
            // STOP orders always recompute Spread from LimitPrice, overriding the value chosen
            // above.
            order.Spread = Math.Round(order.Quantity * order.LimitPrice, 0);
            param = string.Format("currency={0}&side={1}&qty={2}&price={3}&target_price={4}", order.Venue, order.Side.ToString().ToLower(), order.Spread.ToString("0.######"), order.LimitPrice.ToString("0.####"), order.StopPrice.ToString("0.####"));
        }
        else
        {
            param = string.Format("currency={0}&side={1}&qty={2}&price={3}", order.Venue, order.Side.ToString().ToLower(), order.Spread.ToString("0.######"), order.RequestedPrice.ToString("0.####"));
        }

        string requestUrl = "/order/new/";
        Log(@"doing Send newOrderSingle..." + param);

        string respStr;
        HttpStatusCode httpResp;
        bool sendSuccess;
        // The form string is sent as the body with empty params_str, so the signature covers the
        // body.
        SendRequest(requestUrl, string.Empty, param, "POST", out respStr, out httpResp);
        sendSuccess = httpResp == HttpStatusCode.OK && respStr != "EXCEPTION";
        if (sendSuccess)
        {
            // A "result" of "error" rejects the order. Otherwise data.message must equal "Success"
            // for the order to count as accepted.
            JsonObject message = JsonConvert.Import(respStr) as JsonObject;
            if (message["result"].ToString() == "error")
            {
                order.Note = message["error"].ToString();
                order.Status = ordStatus.REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                Log(string.Format(@"Create order ExceptionMessage: '{0}'", order.Note));

                return false;
            }
            else
            {
                try
                {
                    JsonObject json_success_order = message["data"] as JsonObject;
                    bool Message_Success = json_success_order["message"].ToString() == "Success";

                    if (Message_Success)
                    {
                        order.Account = json_success_order["orderId"].ToString();
                        // The copy is taken before Status is set to OPENED, so the tracked entry
                        // keeps the status the caller passed in. Only the copy in OpenOrders is
                        // tracked by CheckOpenOrders.
                        this.OpenOrders.Add(new Order(order));
                        Log(string.Format(@"Sent order {0} {1}", order.Account, respStr));

                        order.Status = ordStatus.OPENED;
                        this.OrderUpdated?.Invoke(this, order);

                        return true;
                    }
                    else
                    {
                        order.Note = @"Exception: " + json_success_order["message"].ToString();
                        order.Status = ordStatus.REJECTED;
                        this.OrderUpdated?.Invoke(this, order);
                        Log(@"Failed to create order: " + order.Note);

                        return false;
                    }
                }
                catch (Exception ex)
                {
                    order.Note = ex.StackTrace;
                    order.Status = ordStatus.REJECTED;
                    this.OrderUpdated?.Invoke(this, order);
                    Log(@"Failed to create order: " + ex.StackTrace);

                    return false;
                }
            }
        }
        else
        {
            // A non-OK reply rejects the order, and Note holds the segment that
            // Hashing.ExtractSegment returns from the body.
            order.Note = Hashing.ExtractSegment(respStr);
            order.Status = ordStatus.REJECTED;
            this.OrderUpdated?.Invoke(this, order);
            Log(string.Format(@"Failed to create order: error code:{0} Reject Reason: {1}", httpResp.ToString(), Hashing.ExtractSegment(respStr)));

            return false;
        }
    }

    /// <summary>
    /// Every tracked entry with the same Account is flagged with IsHedged before the request is
    /// sent. A successful cancel does not remove the order or change its status. CheckOpenOrders
    /// later finds it missing from the open list and reports CANCELED when its fills are below
    /// Spread.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        Log(@"Trying to cancel order " + order.Account);
        int idx = 0;
        while (idx < this.OpenOrders.Count)
        {
            bool cancelSuccess = this.OpenOrders[idx].Account == order.Account;
            if (cancelSuccess)
            {
                this.OpenOrders[idx].IsHedged = true;
            }

            idx++;
        }

        string respStr;
        HttpStatusCode status_code;
        string requestUrl = "/order/cancel/";
        bool new_order_success;

        string param = "order_id=" + order.Account;
        SendRequest(requestUrl, string.Empty, param, "POST", out respStr, out status_code);
        new_order_success = status_code == HttpStatusCode.OK && respStr != "EXCEPTION";

        if (new_order_success)
        {
            JsonObject message = JsonConvert.Import(respStr) as JsonObject;
            // An error result under an OK status gives CANCEL_REJECTED. The same error under a
            // non-OK status, handled below, gives REJECTED instead.
            if (message["result"].ToString() == "error")
            {
                order.Note = message["error"].ToString();
                order.Status = ordStatus.CANCEL_REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                Log(string.Format(@"Cancel order ExceptionMessage: '{0}'", order.Note));

                return false;
            }
            else
            {
                Log(string.Format(@"Cancel order '{0}' result: {1}", order.Account, respStr));

                return true;
            }
        }
        else
        {
            // A failed cancel is expected to carry a JSON error body. A body that is not JSON
            // is treated as a generic cancel rejection.
            JsonObject exception_message = null;
            try
            {
                exception_message = JsonConvert.Import(respStr) as JsonObject;
            }
            catch (Exception)
            {
            }

            // Each step is checked before use, so a non-JSON body or a missing "result" falls
            // through to the generic rejection.
            bool errorResult = exception_message != null && exception_message["result"] != null && exception_message["result"].ToString() == "error";

            if (errorResult)
            {
                order.Note = exception_message["error"].ToString();
                order.Status = ordStatus.REJECTED;
                this.OrderUpdated?.Invoke(this, order);
                Log(string.Format(@"Failed to cancel order: Reject Reason: {0}", order.Note));

                return false;
            }

            Log(string.Format(@"'{0}' ORDER_CANNEL ERROR: Http StatusCode:{1} Respond Str:{2}", order.Account, status_code.ToString(), Hashing.ExtractSegment(respStr)));
            order.Status = ordStatus.CANCEL_REJECTED;
            this.OrderUpdated?.Invoke(this, order);

            return false;
        }
    }

    /// <summary>
    /// Reads wallet.coins.available. When currencies is null, every coin with a value above 0 is
    /// added, with the parsed number as text. Otherwise each requested coin present in the wallet
    /// is added with its raw value. Dictionary.Add throws ArgumentException on a duplicate, so
    /// currencyDict must not already hold these keys.
    /// </summary>
    public void GetBalances(List<string> currencies, Dictionary<string, string> currencyDict)
    {
        bool currencies_empty;
        double valueNum;
        HttpStatusCode status_code;
        string respStr;
        string requestUrl = "/account/balance/";

        SendRequest(requestUrl, string.Empty, null, "GET", out respStr, out status_code);

        bool request_success = status_code == HttpStatusCode.OK && respStr != "EXCEPTION";
        if (request_success)
        {
            JsonObject balance_data = JsonConvert.Import(respStr) as JsonObject;
            bool balance_data_success = balance_data["result"].ToString() == "success";
            if (!balance_data_success)
            {
                return;
            }

            JsonObject wallet_data = balance_data["wallet"] as JsonObject;
            JsonObject coin_data = wallet_data["coins"] as JsonObject;
            JsonObject CoinName = coin_data["available"] as JsonObject;

            currencies_empty = currencies == null;
            if (currencies_empty)
            {
                List<string> balance_names = new List<string>();

                CoinName.ListNames(balance_names);

                int count_num;
                for (count_num = 0; count_num < balance_names.Count; count_num++)
                {
                    valueNum = double.Parse(CoinName[balance_names[count_num]].ToString());
                    bool value_true = valueNum > 0;
                    if (value_true)
                    {
                        currencyDict.Add(balance_names[count_num], valueNum.ToString());
                    }
                }
            }
            else
            {
                foreach (string curKey in currencies)
                {
                    bool curKey_true = CoinName[curKey] != null;
                    if (curKey_true)
                    {
                        currencyDict.Add(curKey, CoinName[curKey].ToString());
                    }
                }
            }
        }
    }

    public bool GetPositions(List<Position> positions, List<string> currencies)
    {
        return false;
    }

    public string MarketDataRequest(string Symbol)
    {
        return string.Empty;
    }

    /// <summary>
    /// Sends qty with at most four decimals, so 0.123456 is sent as "0.1235". Returns the server's
    /// txid, or an empty string when the request did not get an OK reply.
    /// </summary>
    public string Withdraw(string currency, double qty, string address)
    {
        string status;
        string respStr;
        HttpStatusCode http_status;

        string body = string.Concat(new string[]
        {
            "{\"qty\":\"",
            qty.ToString("0.####"),
            "\",\"currency\":\"",
            currency,
            "\",\"address\":\"",
            address,
            "\"}"
        });
        string queryUrl = "/transaction/coin/";

        SendRequest(queryUrl, string.Empty, body, "POST", out respStr, out http_status);

        bool validate_success = http_status == HttpStatusCode.OK && respStr != "EXCEPTION";
        if (!validate_success)
        {
            Log(@"Withdraw error for " + currency + @" response: " + respStr);

            return string.Empty;
        }

        JsonObject jsonItem = JsonConvert.Import(respStr) as JsonObject;
        status = jsonItem["txid"].ToString();
        Log(@"responded " + status);

        return status;
    }

    public bool Connect()
    {
        return true;
    }

    #endregion REST API communications

    #region GatewayBase

    /// <summary>
    /// Explicit interface members that map GatewayBase names onto this class's properties. For
    /// example, GatewayBase.Instruments is LogList and GatewayBase.AccountBalance is AccountNames.
    /// </summary>
    string GatewayBase.PublicKey { get { return this.ApiKey; } set { this.ApiKey = value; } }
    int GatewayBase.WorkThreadsCount { get { return this.MaxMsgSeqNum; } set { this.MaxMsgSeqNum = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return this.ForceResubscription; } set { this.ForceResubscription = value; } }
    int GatewayBase.UpdateStatusInterval { get { return this.QueryPeriod; } set { this.QueryPeriod = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return this.Status; } set { this.Status = value; } }
    ItemList GatewayBase.Instruments { get { return this.LogList; } set { this.LogList = value; } }
    List<string> GatewayBase.AccountBalance { get { return this.AccountNames; } set { this.AccountNames = value; } }

    /// <summary>
    /// Handlers added through the interface events land on StatusChanged, NewQuote and
    /// OrderUpdated.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { this.StatusChanged += value; } remove { this.StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { this.NewQuote += value; } remove { this.NewQuote -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { this.OrderUpdated += value; } remove { this.OrderUpdated -= value; } }

    /// <summary>
    /// Each interface method forwards to one method here. For example, SendOrder calls NewOrder,
    /// Subscribe calls GetBalances and SimpleAPISendMarketOrder calls Withdraw.
    /// </summary>
    void GatewayBase.CreateWorkObject() { this.Logon(); }
    void GatewayBase.RefreshQuotes() { this.RequestForQuote(); }
    bool GatewayBase.StartTradeConnect() { return this.Connect(); }
    void GatewayBase.UpdateOrderStatus() { this.CheckOpenOrders(); }
    bool GatewayBase.SendOrder(Order order) { return this.NewOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { this.GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return this.MarketDataRequest(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return this.Withdraw(asset, amount, destination); }

    #endregion
}
