/*
 * Runs a signed HTTP order gateway behind the GatewayBase interface. Initialize must run first: it
 * builds the HMAC key from ApiSecret, the rate gate and the order and log lists. ExecuteOrder
 * submits an order and tracks a new Order built from it in _Orders. CheckOpenOrder then polls each
 * tracked order's status, raising OnOrderStatusArrive for partial fills, fills and cancels and
 * removing finished orders. Every call goes through SendRequest, which signs the request with
 * CreateHash and reports failures through a status code and a text payload instead of throwing.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

internal sealed class OrderGateway4 : GatewayBase
{
    /// <summary> API authentication timestamp with milliseconds. </summary>
    private UInt64 timestamp;

    /// <summary>
    /// Unix epoch reference; subtracting it from DateTime.UtcNow gives milliseconds since the epoch
    /// for nonces.
    /// </summary>
    private DateTime start = new DateTime(1970, 01, 01);

    /// <summary> Hmac encoder for API communication </summary>
    private HMACSHA256 hmac;

    public SessionQualifier SessionQualifier { get; set; }

    /// <summary>
    /// The base address always comes from the string table; the setter discards assigned values.
    /// </summary>
    public string _Uri
    {
        get { return StringTable.ye(-473057581); }
        set { }
    }

    public string _Identity { get; set; }

    public string ApiSecret { get; set; }

    public string AccountId { get; set; }

    public int _Interval { get; set; }

    public bool _RegistrationFinished { get; set; } = false;

    public int _RateLimit { get; set; }

    public ConnectionStatus _ConnectionStatus { get; set; }

    public string Token { get; set; }

    public ItemList _ConnectionStatusMessages { get; set; }

    public List<string> Pairs { get; set; }

    /// <summary>
    /// Built in Initialize from _RateLimit; disposed and cleared by Dispose22.
    /// </summary>
    public RateGate RateLimiter;

    public List<Order> _Orders { get; set; }

    /// <summary>
    /// Lock object for RemoveOrderAt; the other members read and write _Orders without taking it.
    /// </summary>
    public object SyncRoot = new object();

    public event QuoteHandler OnRateDataArrived;

    public event OrderUpdatedHandler OnOrderStatusArrive;

    public event StatusChangedHandler OnStateDataArrived;

    public OrderGateway4()
    {
    }

    /// <summary>
    /// Log entries go to the front of Pairs, so index 0 is always the newest line; Pairs is also
    /// exposed as GatewayBase.AccountBalance.
    /// </summary>
    public void AppendLog(string message)
    {
        try
        {
            string timeNow = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss.fff");
            // Any failure, such as Pairs still being null before Initialize, is swallowed so
            // logging never breaks the caller.
            Pairs.Insert(0, timeNow + ": " + message);
        }
        catch (Exception)
        {

        }
    }


    /// <summary>
    /// Public dispose entry: releases the rate gate, then suppresses the finalizer because cleanup
    /// is already done.
    /// </summary>
    public void Dispose21()
    {
        Dispose22(true);
        // Suppress finalization.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposing flag is true only from Dispose21; the finalizer passes false, so the rate
    /// gate, a managed object, is disposed only on the explicit path, while the field is cleared in
    /// both cases.
    /// </summary>
    protected void Dispose22(Boolean disposing)
    {
        if (disposing)
        {
            if (RateLimiter != null)
            {
                RateLimiter.Dispose();
            }
        }

        RateLimiter = null;
    }

    ~OrderGateway4()
    {
        Dispose22(false);
    }

    public string Nonce
    {
        get
        {
            // Each read refreshes the shared timestamp field as a side effect, so reading Nonce
            // between signing and sending would change the nonce header sent.
            timestamp = (UInt64)(DateTime.UtcNow - start).TotalMilliseconds;

            return timestamp.ToString();
        }
        set
        {
        }
    }

    /// <summary>
    /// Must be called before any request: it sets the HMAC key, the rate gate period and the order
    /// list. Existing status and log lists are kept, but _Orders is always replaced, so calling it
    /// again drops all tracked orders.
    /// </summary>
    public void Initialize()
    {
        _ConnectionStatus = ConnectionStatus.DISCONNECTED;
        // One permitted occurrence per _RateLimit-millisecond period, so UpdateStatusInterval must
        // be set before CreateWorkObject runs.
        RateLimiter = new RateGate(1, TimeSpan.FromMilliseconds(_RateLimit));
        if (_ConnectionStatusMessages == null)
        {
            _ConnectionStatusMessages = new ItemList();
        }

        if (Pairs == null)
        {
            Pairs = new List<string>();
        }

        _Orders = new List<Order>();

        // Encoding.UTF8.GetBytes throws ArgumentNullException if ApiSecret is null, so the secret
        // must be assigned first.
        hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ApiSecret));
    }

    public void Update() {

    }

    /// <summary>
    /// An out-of-range index, including -1 from an IndexOf miss, throws inside the lock and is
    /// swallowed, so the call then does nothing.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (SyncRoot)
        {
            try
            {
                _Orders.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Returns a lowercase hex HMAC-SHA256 of the signing string and, as a side effect, sets
    /// timestamp to the nonce that was signed.
    /// </summary>
    private string CreateHash(string method, string request, string postContent)
    {            
        timestamp = GetNOnce();

        // A null postContent is formatted as empty, so bodiless requests sign only the prefix,
        // nonce, uppercased method and path.
        string signature = string.Format("/api/v2/auth/{0}{1}{2}{3}", timestamp, method.ToString().ToUpper(), request, postContent);

        byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(signature));
        // BitConverter gives dash-separated uppercase pairs such as "AB-01"; removing the dashes
        // and lowercasing gives "ab01". The 32-byte digest becomes 64 hex characters.
        string hashString = BitConverter.ToString(hash).Replace("-", string.Empty);

        string ret = hashString.ToLower();

        return ret;
    }
    private UInt64 GetNOnce()
    {
        TimeSpan timeSpan = DateTime.UtcNow - start;
        UInt64 epoch_time = (UInt64)timeSpan.TotalMilliseconds;
        return epoch_time;
    }

    /// <summary>
    /// Never throws. Failures while building the request yield ExpectationFailed with payload "-1";
    /// HTTP errors that carry a response yield that status and body; other failures yield
    /// ExpectationFailed and the exception message. Callers test both OK and "-1".
    /// </summary>
    public void SendRequest(string request, string payload, string method, out string outPayload, out System.Net.HttpStatusCode httpStatus)
    {
        HttpWebRequest http_request = null;
        outPayload = string.Empty;

        try
        {
            // Turn off Expected100Continue for POST requests
            ServicePointManager.Expect100Continue = false;
            // Expect100Continue and SecurityProtocol are process-wide ServicePointManager
            // settings, so they affect every other web request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            http_request = (HttpWebRequest)WebRequest.Create(_Uri + request);
            //add the standard headers
            http_request.UserAgent = @"Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322)";
            http_request.ContentType = "application/json";
            http_request.Accept = "application/json";                
            http_request.Method = method;
            http_request.Proxy = null;

            // Signing must come before the nonce header is added, because CreateHash is what sets
            // timestamp.
            string check = CreateHash(method, request, payload);
            //add the signature to the header
            http_request.Headers.Add("bfx-apikey", _Identity);
            http_request.Headers.Add("bfx-signature", check);
            http_request.Headers.Add("bfx-nonce", timestamp.ToString());
        }
        catch (Exception)
        {
            httpStatus = System.Net.HttpStatusCode.ExpectationFailed;
            outPayload = @"-1";
            return;
        }

        try
        {
            // A null payload writes no body; the signature then covers an empty body as well.
            if (payload != null)
            {
                using (var swr = new StreamWriter(http_request.GetRequestStream()))
                {
                    swr.Write(payload);
                }
            }

            // Only a successful GetResponse reaches this point; any non-success HTTP status lands
            // in the WebException handler below.
            HttpWebResponse http_response = (HttpWebResponse)http_request.GetResponse();
            Stream response_stream = http_response.GetResponseStream();

            StreamReader reader = new StreamReader(response_stream);
            outPayload = reader.ReadToEnd();
            response_stream.Close();
            http_response.Close();
            httpStatus = System.Net.HttpStatusCode.OK;
        }
        catch (WebException e)
        {
            // Protocol errors carry a response, so the server's status and error text are passed
            // back to the caller instead of the exception message.
            if (e.Response != null)
            {
                StreamReader reader = new StreamReader(e.Response.GetResponseStream());
                string textResponse = reader.ReadToEnd();
                httpStatus = ((HttpWebResponse)e.Response).StatusCode;
                outPayload = textResponse;
                e.Response.Close();
            }
            else
            {
                // No response, for example a DNS or connection failure, so ExpectationFailed is
                // reported with the exception message.
                httpStatus = System.Net.HttpStatusCode.ExpectationFailed;
                outPayload = e.Message;
            }
        }
        catch (Exception e)
        {
            httpStatus = System.Net.HttpStatusCode.ExpectationFailed;
            outPayload = e.Message;
        }
    }

    /// <summary>
    /// Polls every tracked order in turn. Any exception, such as a parse failure or a missing JSON
    /// field, ends the whole pass and is only logged.
    /// </summary>
    public void CheckOpenOrder()
    {
        try
        {
            if (_Orders.Count < 1)
            {
                return;
            }

            string payload = null;
            
            int i = 0;
            // Count is re-read on every iteration because finished orders are removed while the
            // loop runs.
            while ((i < _Orders.Count))
            {

                Order order = _Orders[i];

                // The order's Account field holds the order id stored by ExecuteOrder.
                string uri = "/v1/order/status?order_id=" + _Orders[i].Account;                    

                string outPayload = string.Empty;

                HttpStatusCode httpStatus = HttpStatusCode.NotFound;
                SendRequest(uri, payload, WebRequestMethods.Http.Post, out outPayload, out httpStatus);

                if (httpStatus == System.Net.HttpStatusCode.OK && outPayload != @"-1")
                {
                    // If the order has left _Orders during the request, the whole pass ends rather
                    // than moving on to the next index.
                    if (_Orders.IndexOf(order) < 0)
                    {
                        return;
                    }

                    JsonObject j = (JsonObject)JsonConvert.Import(outPayload);
                    string success = (j["success"]).ToString();

                    // The success text is compared against a string-table value; for any other
                    // value the order is left unchanged.
                    if (success == StringTable.ye(-473052274))
                    {
                        JsonObject resp = (JsonObject)j["response"];

                        double respQuan = double.Parse(resp["original_quantity"].ToString());
                        string respStatus = resp["order_status"].ToString();

                        // Swap holds the quantity already reported. Example: Quantity 10, Swap 2,
                        // response 5 gives a report of 3 (5 − 2), logs 5 (10 − 5) as the remainder
                        // and moves Swap to 5. A response equal to Swap or to Quantity raises no
                        // partial report.
                        if (respQuan > order.Swap && respQuan < order.Quantity)
                        {
                            double filled = order.Quantity - respQuan;
                            // The partial report is a separate Order, so listeners get the
                            // increment while the tracked order keeps its full Quantity.
                            Order fillReport = new Order(order);
                            fillReport.Status = ordStatus.PARTIALY_FILLED;
                            fillReport.Quantity = respQuan - order.Swap;
                            fillReport.FillPrice = order.FillPrice;
                            int x = order.Attempts;
                            order.Attempts = (++x);
                            order.Swap = respQuan;
                            AppendLog(String.Format("   BITFINEX PARTIAL FILL at {0}/{1} {2} filled {3} - unfilled {4} ", fillReport.Quantity.ToString(StringTable.ye(-473039827)), order.Quantity.ToString(StringTable.ye(-473039827)), order.Account, fillReport.FillPrice.ToString(StringTable.ye(-473044433)), filled.ToString(StringTable.ye(-473039827))));
                            OnOrderStatusArrive?.Invoke(this, fillReport);

                        }
                        if (respStatus == "EXECUTED")
                        {
                            // Only an exact match with the full Quantity counts as a fill; any
                            // other executed quantity is reported as CANCELED.
                            if (respQuan == order.Quantity)
                            {
                                order.FillPrice = Double.Parse(resp["avg_execution_price"].ToString());
                                order.Status = ordStatus.FILLED;
                                AppendLog(String.Format(StringTable.ye(-473045245), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433)), outPayload));
                                OnOrderStatusArrive?.Invoke(this, order);
                                RemoveOrderAt(_Orders.IndexOf(order));
                                // Reset after a removal; with the increment at the loop's end, the
                                // scan goes on from index 1 of the shortened list.
                                i = 0;
                            }
                            else
                            {
                                AppendLog(String.Format(StringTable.ye(-473057461), order.Account, outPayload));
                                order.Status = ordStatus.CANCELED;
                                OnOrderStatusArrive?.Invoke(this, order);
                                RemoveOrderAt(_Orders.IndexOf(order));
                                i = 0;
                            }
                        }
                    }
                }

                i++;
            }
        }
        catch (Exception e)
        {
            AppendLog("Bitfinex CheckOpenOrder" + e.StackTrace);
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

    /// <summary>
    /// Sends a new order and returns true only when the response parses and its success field
    /// matches the string-table value. The caller's order gets OPENED or REJECTED and is reported
    /// through OnOrderStatusArrive in each case.
    /// </summary>
    public bool ExecuteOrder(Order order)
    {
        string httpResponse;
        string payload = null;
        AppendLog($"Bitfinex ExecuteOrder: {order.ToString()}");

        string uri = @"/v2/auth/order/submit";
        string side = order.Side.ToString().ToLower();
        // An empty Symbol is replaced with the current tick count as text.
        if (order.Symbol == string.Empty)
        {
            order.Symbol = Environment.TickCount.ToString();
        }

        string orderType = order.OrderType.ToString().ToLower();
        // The rate defaults to a string-table value and is replaced by the formatted LimitPrice
        // only for LIMIT orders; IOC is likewise taken into account only for LIMIT orders.
        string rate = StringTable.ye(-473057284);
        double value = order.Quantity;
        string amount = value.ToString(StringTable.ye(-473044294));
        bool immediateOrCancel = false;
        if (order.OrderType == ordType.LIMIT)
        {
            value = order.LimitPrice;
            rate = value.ToString(StringTable.ye(-473044294));
            if (order.TimeInForce == ordTimeInForce.IOC)
            {
                immediateOrCancel = true;
            }
        }

        // The JSON body is built by concatenation; the flag is lowercased, so it is written as
        // true or false.
        payload = StringTable.ye(-473057309) + order.Venue
                + StringTable.ye(-473057327) + side
                + StringTable.ye(-473057329) + rate
                + StringTable.ye(-473057347) + orderType
                + StringTable.ye(-473057366) + amount
                + StringTable.ye(-473057383) + immediateOrCancel.ToString().ToLower()
                + StringTable.ye(-473058208);

        AppendLog("Request: " + payload);

        HttpStatusCode httpStatus;

        SendRequest(uri, payload, WebRequestMethods.Http.Post, out httpResponse, out httpStatus);
        if (httpStatus == HttpStatusCode.OK && httpResponse != @"-1")
        {
            AppendLog("Response: " + httpResponse);

            try
            {
                JsonObject resp = (JsonObject)JsonConvert.Import(httpResponse);
                string success = resp["success"].ToString();

                if (success == StringTable.ye(-473052274))
                {
                    JsonObject result = (JsonObject)resp["response"];
                    // The returned order id is stored in Account, which CheckOpenOrder and
                    // DeleteOrder later use to address the order.
                    order.Account = result["order_id"].ToString();
                    AppendLog(String.Format("SEND FIX ORDER SINGLE REPORT (OrderId: {0})", order.Account));
                    order.Status = ordStatus.OPENED;
                    OnOrderStatusArrive?.Invoke(this, order);
                    // Tracking a new Order built from the caller's order separates the polled
                    // entry from the object that was passed in.
                    _Orders.Add(new Order(order));
                }
                else
                {
                    // Thrown so the catch below handles an unsuccessful response the same way as a
                    // parse failure.
                    throw new Exception(@"Order rejected due to mistyped or canceled.");
                }

                return true;
            }
            catch (Exception e)
            {
                AppendLog("Order Rejected with: " + e.StackTrace);
                order.Status = ordStatus.REJECTED;
                OnOrderStatusArrive?.Invoke(this, order);

                return false;
            }
        }
        else
        {
            // The raw error payload is kept in Note so the caller can see why the order was
            // rejected.
            order.Note = httpResponse;
            order.Status = ordStatus.REJECTED;
            OnOrderStatusArrive?.Invoke(this, order);
            AppendLog(String.Format(StringTable.ye(-473044045), httpStatus.ToString(), httpResponse));

            return false;
        }
    }

    /// <summary>
    /// Returns false only when the request itself fails. A response whose success field does not
    /// match raises CANCEL_REJECTED but still returns true.
    /// </summary>
    public bool DeleteOrder(Order order)
    {
        string payload = null;
        AppendLog("Bitfinex DeleteOrder: " + order.Account);
        int i = 0;
        // Every tracked entry with the same Account is flagged IsHedged, and the caller's order
        // takes Venue from the last such entry.
        while (i < _Orders.Count)
        {
            if (_Orders[i].Account == order.Account)
            {
                order.Venue = _Orders[i].Venue;
                _Orders[i].IsHedged = true;
            }
            i++;
        }
        string uri = "/v1/order/status?order_id=" + order.Account;
        AppendLog("Request: " + payload);

        string outPayload;
        HttpStatusCode httpStatus;
        SendRequest(uri, payload, WebRequestMethods.Http.Post, out outPayload, out httpStatus);

        if (httpStatus == System.Net.HttpStatusCode.OK && outPayload != @"-1")
        {
            JsonObject j = (JsonObject)JsonConvert.Import(outPayload);
            string success = (j["success"]).ToString();

            if (success == StringTable.ye(-473052274))
            {
                AppendLog(String.Format("CANCELED (OrderId: {0})", order.Account, outPayload));
                return true;
            }

            order.Status = ordStatus.CANCEL_REJECTED;
            OnOrderStatusArrive?.Invoke(this, order);
            AppendLog(String.Format(StringTable.ye(-473044963), order.Account, httpStatus.ToString(), outPayload));
        }
        else
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            OnOrderStatusArrive?.Invoke(this, order);
            AppendLog(String.Format(StringTable.ye(-473044963), order.Account, httpStatus.ToString(), outPayload));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fills symbolsLastPrice with mid prices from a single ticker request. When symbols is given,
    /// only those symbols are looked up; otherwise every entry with a positive mid is added. An
    /// empty symbols list adds nothing.
    /// </summary>
    public void FetchSymbolsLastPrice(List<string> symbols, Dictionary<string, string> symbolsLastPrice)
    {
        JsonArray symbolsResult = null;

        string ret;

        HttpStatusCode httpStatus;


        SendRequest(StringTable.ye(-473058258), null, WebRequestMethods.Http.Post, out ret, out httpStatus);

        if (httpStatus == System.Net.HttpStatusCode.OK && ret != @"-1")
        {
            JsonObject jsonResult = (JsonObject)JsonConvert.Import(ret);
            symbolsResult = (JsonArray)jsonResult["response"];

            if (symbols != null)
            {
                foreach (string item in symbols)
                {
                    int j = 0;
                    while (j < symbolsResult.Length)
                    {
                        JsonObject aski = (JsonObject)symbolsResult[j];

                        // Matching is against the uppercased symbol, but the original spelling is
                        // the key. Example: "btcusd" matches pair "BTCUSD" and is stored as
                        // "btcusd".
                        if ((aski["pair"].ToString()) == item.ToUpper())
                        {
                            // Dictionary.Add throws on a duplicate key, and nothing in this branch
                            // catches it.
                            symbolsLastPrice.Add(item, aski["mid"].ToString());
                        }
                        j++;
                    }
                }
            }
            else
            {
                int j = 0;
                while (j < symbolsResult.Length)
                {
                    JsonObject aski = (JsonObject)symbolsResult[j];
                    try
                    {
                        // A mid that does not parse, and a duplicate key, are each skipped per
                        // entry by the catch, so one bad row does not stop the loop.
                        double point = (double.Parse(aski["mid"].ToString()));
                        if (point > 0)
                        {
                            symbolsLastPrice.Add(aski[StringTable.ye(-473055519)].ToString(), aski["mid"].ToString());
                        }
                    }
                    catch (Exception)
                    {

                    }
                    j++;
                }
            }
        }
    }

    public bool UpdatePositions(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Returns a response field when success parses as true, and an empty string otherwise.
    /// bool.Parse throws on any text other than true or false, and that exception is not caught
    /// here.
    /// </summary>
    public string PostDealingRequest(string symbol)
    {
        string outPayload;
        string payload = null;
        string uri = StringTable.ye(-473045745);
        payload = StringTable.ye(-473045526) + symbol + StringTable.ye(-473045537);

        HttpStatusCode httpStatus;
        SendRequest(uri, payload, WebRequestMethods.Http.Post, out outPayload, out httpStatus);

        if (httpStatus == HttpStatusCode.OK && outPayload != @"-1")
        {
            JsonObject j = (JsonObject)JsonConvert.Import(outPayload);
            bool success = bool.Parse(j["success"].ToString());
            if (success)
            {
                return j[StringTable.ye(-473045575)].ToString();
            }
        }
        else
        {
            AppendLog(StringTable.ye(-473044840) + symbol + StringTable.ye(-473044632) + outPayload);
        }

        return string.Empty;
    }

    /// <summary>
    /// Sends a market-style request and returns the new order id, or an empty string after logging
    /// the error text or the failed payload.
    /// </summary>
    public string PostDealingRequest(string symbol, double amount, string side)
    {
        string outPayload;
        string payload = null;
        string uri = StringTable.ye(-473045589);
        payload = StringTable.ye(-473045526) + symbol
                + StringTable.ye(-473044703) + side
                + StringTable.ye(-473044663) + amount.ToString(StringTable.ye(-473044680))
                + StringTable.ye(-473045620);

        HttpStatusCode httpStatus;
        SendRequest(uri, payload, WebRequestMethods.Http.Post, out outPayload, out httpStatus);

        if (httpStatus == HttpStatusCode.OK && outPayload != @"-1")
        {
            JsonObject j = (JsonObject)JsonConvert.Import(outPayload);
            bool success = bool.Parse(j["success"].ToString());
            if (success)
            {
                string orderId = j["order_id"].ToString();
                AppendLog(StringTable.ye(-473046458) + orderId);
                return orderId;
            }

            AppendLog(StringTable.ye(-473044493) + symbol + StringTable.ye(-473044632) + j[StringTable.ye(-473042885)].ToString());
        }
        else
        {
            AppendLog(StringTable.ye(-473044493) + symbol + StringTable.ye(-473044632) + outPayload);
        }

        return string.Empty;
    }

    public bool _CheckHttpClientStatus()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Explicit GatewayBase members map one-to-one onto this class's own properties, events and
    /// methods; the interface names do not describe what the mapped members do.
    /// </summary>
    int GatewayBase.UpdateStatusInterval { get { return _RateLimit; } set { _RateLimit = value; } }
    string GatewayBase.PublicKey { get { return _Identity; } set { _Identity = value; } }
    string GatewayBase.Passphrase { get { return AccountId; } set { AccountId = value; } }
    int GatewayBase.WorkThreadsCount { get { return _Interval; } set { _Interval = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return _RegistrationFinished; } set { _RegistrationFinished = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return _ConnectionStatus; } set { _ConnectionStatus = value; } }
    ItemList GatewayBase.Instruments { get { return _ConnectionStatusMessages; } set { _ConnectionStatusMessages = value; } }
    List<string> GatewayBase.AccountBalance { get { return Pairs; } set { Pairs = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { OnStateDataArrived += value; } remove { OnStateDataArrived -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { OnRateDataArrived += value; } remove { OnRateDataArrived -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OnOrderStatusArrive += value; } remove { OnOrderStatusArrive -= value; } }

    /// <summary>
    /// Callers using the interface must invoke CreateWorkObject before any other call, since it
    /// runs Initialize.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { Update(); }
    bool GatewayBase.StartTradeConnect() { return _CheckHttpClientStatus(); }
    void GatewayBase.UpdateOrderStatus() { CheckOpenOrder(); }
    bool GatewayBase.SendOrder(Order order) { return ExecuteOrder(order); }
    bool GatewayBase.CancelOrder(Order order) { return DeleteOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { FetchSymbolsLastPrice(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return PostDealingRequest(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return PostDealingRequest(asset, amount, destination); }

    #endregion
}
