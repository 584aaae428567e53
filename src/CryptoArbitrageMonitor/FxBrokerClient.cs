/*
 * Adapts an HTTP trading API to the GatewayBase interface. RefreshPrices polls a ticker endpoint
 * and writes changed prices into the monitored instruments. CreateOrder, AnnulOrder and
 * UpdateOrder sign and send order requests through SendRequest. Submitted orders are copied into
 * orderCache, and UpdateOrder polls that cache, sums fills through UpdateOrderStatus and drops
 * finished entries through RemoveOrder. Setup (reached as GatewayBase.CreateWorkObject) must run
 * first, because it creates the rate gate, status log, instrument list and order cache that the
 * other methods dereference. Results reach callers through three delegate fields: PRICE_UPDATE for
 * quotes, and ORDER_STATUS for order changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using CryptoArbitrageMonitor;
using FXCommonObjects;
using PennedObjects.RateLimiting;

namespace CryptoArbitrageMonitor
{
    static internal partial class Config
    {
        /// <summary>
        /// Base address for every request in this class; the instance property MARKETDATA_SERVER
        /// reads it, and both RefreshPrices and SendRequest put their paths after it.
        /// </summary>
        internal static string MARKETDATA_SERVER = Config.Address("Config.MARKETDATA_SERVER", "https://api.binance.com");
    }
}

/// <summary>
/// Holds credentials, polling settings, the instrument list, the order cache and the event
/// delegates. The public members are reached either directly or through the explicit GatewayBase
/// mappings at the end.
/// </summary>
internal sealed class FxBrokerClient : GatewayBase
{
    #region data

    /// <summary>
    /// Stored only for GatewayBase.SessionQualifier; no request in this class reads it.
    /// </summary>
    FXCommonObjects.SessionQualifier _sessionQualifier = null;

    public FXCommonObjects.SessionQualifier sessionQualifier
    {
        get
        {
            return this._sessionQualifier;
        }
        set
        {
            this._sessionQualifier = value;
        }
    }

    /// <summary>
    /// Always returns the shared Config value and discards assignments, so the address can change
    /// only through Config.
    /// </summary>
    public string MARKETDATA_SERVER
    {
        get { return Config.MARKETDATA_SERVER; }
        set { }
    }

    /// <summary>
    /// API key, sent as a request header by SendRequest and exposed as GatewayBase.PublicKey.
    /// </summary>
    private string __MARKETDATA_KEY;

    public string MARKETDATA_KEY
    {
        get
        {
            return this.__MARKETDATA_KEY;
        }
        set
        {
            this.__MARKETDATA_KEY = value;
        }
    }

    /// <summary>
    /// HMAC key for both hashed headers that SendRequest adds: the request hash and the hashed
    /// AccountId.
    /// </summary>
    private string __ApiSecret;

    public string ApiSecret
    {
        get
        {
            return this.__ApiSecret;
        }
        set
        {
            this.__ApiSecret = value;
        }
    }

    /// <summary>
    /// Exposed as GatewayBase.Passphrase; SendRequest hashes it with ApiSecret into the
    /// BINANCE_RECVWINDOW header.
    /// </summary>
    private string __AccountId;

    public string AccountId
    {
        get
        {
            return this.__AccountId;
        }
        set
        {
            this.__AccountId = value;
        }
    }

    /// <summary>
    /// Exposed as GatewayBase.WorkThreadsCount.
    /// </summary>
    private int __monitorOverlap;

    public int monitorOverlap
    {
        get
        {
            return this.__monitorOverlap;
        }
        set
        {
            this.__monitorOverlap = value;
        }
    }

    /// <summary>
    /// Exposed as GatewayBase.OpenAccessKeysForChannel.
    /// </summary>
    private bool __isEnabled = false;

    public bool isEnabled
    {
        get
        {
            return this.__isEnabled;
        }
        set
        {
            this.__isEnabled = value;
        }
    }

    /// <summary>
    /// Milliseconds used as the RateGate period when Setup runs, and exposed as
    /// GatewayBase.UpdateStatusInterval. A change made after Setup does not alter the limiter that
    /// already exists.
    /// </summary>
    private int __dataDelay;

    public int dataDelay
    {
        get
        {
            return this.__dataDelay;
        }
        set
        {
            this.__dataDelay = value;
        }
    }

    /// <summary>
    /// Set to DISCONNECTED by Setup and exposed as GatewayBase.ConnectionStatus.
    /// </summary>
    private FXCommonObjects.ConnectionStatus __marketConnectionStatus;

    public FXCommonObjects.ConnectionStatus marketConnectionStatus
    {
        get
        {
            return this.__marketConnectionStatus;
        }
        set
        {
            this.__marketConnectionStatus = value;
        }
    }

    private string __ResponseBody;

    public string ResponseBody
    {
        get
        {
            return this.__ResponseBody;
        }
        set
        {
            this.__ResponseBody = value;
        }
    }

    /// <summary>
    /// Instruments that RefreshPrices updates in place, matched by Name against the ticker entries.
    /// </summary>
    private ItemList __monitored_pairs;

    public ItemList monitored_pairs
    {
        get
        {
            return this.__monitored_pairs;
        }
        set
        {
            this.__monitored_pairs = value;
        }
    }

    /// <summary>
    /// Text log with the newest entry first, because Log inserts at index 0. It is exposed as
    /// GatewayBase.AccountBalance.
    /// </summary>
    private List<string> __statusLog;

    public List<string> statusLog
    {
        get
        {
            return this.__statusLog;
        }
        set
        {
            this.__statusLog = value;
        }
    }

    /// <summary>
    /// Created by Setup with one permit per dataDelay period, and released by Dispose(true).
    /// </summary>
    public PennedObjects.RateLimiting.RateGate limiter;

    /// <summary>
    /// Copies of accepted orders, looked up by their Account field, which CreateOrder fills with
    /// the server-side order id. UpdateOrder polls these entries until it removes them.
    /// </summary>
    private List<Order> __orderCache;

    public List<Order> orderCache
    {
        get
        {
            return this.__orderCache;
        }
        set
        {
            this.__orderCache = value;
        }
    }

    /// <summary>
    /// Lock object taken by RemoveOrder while it removes a cache entry.
    /// </summary>
    public object syncRoot = new object();

    #endregion

    #region delegate hooks

    /// <summary>
    /// Backing delegate for PRICE_UPDATE. RefreshPrices invokes it directly after a null check.
    /// </summary>
    private QuoteHandler _PRICE_UPDATE = null;

    /// <summary>
    /// Each accessor reads the current delegate, builds the combined or reduced list, and swaps it
    /// in with CompareExchange. If another thread replaced the field in the meantime, the returned
    /// value differs from the one assumed and the loop retries with it, so no concurrent add or
    /// remove is lost.
    /// </summary>
    public event QuoteHandler PRICE_UPDATE
    {
        add
        {
            QuoteHandler prev = this._PRICE_UPDATE;
            QuoteHandler assumed;

            do
            {
                assumed = prev;
                QuoteHandler next = (QuoteHandler)System.Delegate.Combine(assumed, value);
                prev = System.Threading.Interlocked.CompareExchange(ref this._PRICE_UPDATE, next, assumed);
            }
            while (!ReferenceEquals(prev, assumed));
        }

        remove
        {
            QuoteHandler prev = this._PRICE_UPDATE;
            QuoteHandler assumed;

            do
            {
                assumed = prev;
                QuoteHandler next = (QuoteHandler)System.Delegate.Remove(assumed, value);
                prev = System.Threading.Interlocked.CompareExchange(ref this._PRICE_UPDATE, next, assumed);
            }
            while (!ReferenceEquals(prev, assumed));
        }
    }

    /// <summary>
    /// Backing delegate for ORDER_STATUS, raised by CreateOrder, AnnulOrder, UpdateOrder and
    /// UpdateOrderStatus with the affected order or a fill copy of it.
    /// </summary>
    private OrderUpdatedHandler _ORDER_STATUS = null;

    /// <summary>
    /// Same compare-and-swap add and remove loop as PRICE_UPDATE.
    /// </summary>
    public event OrderUpdatedHandler ORDER_STATUS
    {
        add
        {
            OrderUpdatedHandler prev = this._ORDER_STATUS;
            OrderUpdatedHandler assumed;

            do
            {
                assumed = prev;
                OrderUpdatedHandler next = (OrderUpdatedHandler)System.Delegate.Combine(assumed, value);
                prev = System.Threading.Interlocked.CompareExchange(ref this._ORDER_STATUS, next, assumed);
            }
            while (!ReferenceEquals(prev, assumed));
        }

        remove
        {
            OrderUpdatedHandler prev = this._ORDER_STATUS;
            OrderUpdatedHandler assumed;

            do
            {
                assumed = prev;
                OrderUpdatedHandler next = (OrderUpdatedHandler)System.Delegate.Remove(assumed, value);
                prev = System.Threading.Interlocked.CompareExchange(ref this._ORDER_STATUS, next, assumed);
            }
            while (!ReferenceEquals(prev, assumed));
        }
    }

    private StatusChangedHandler _IINTTF_ERROR = null;

    /// <summary>
    /// Same compare-and-swap add and remove loop as PRICE_UPDATE;
    /// GatewayBase.ConnectionStatusChangeEventHandler forwards here.
    /// </summary>
    public event StatusChangedHandler IINTTF_ERROR
    {
        add
        {
            StatusChangedHandler prev = this._IINTTF_ERROR;
            StatusChangedHandler assumed;

            do
            {
                assumed = prev;
                StatusChangedHandler next = (StatusChangedHandler)System.Delegate.Combine(assumed, value);
                prev = System.Threading.Interlocked.CompareExchange(ref this._IINTTF_ERROR, next, assumed);
            }
            while (!ReferenceEquals(prev, assumed));
        }

        remove
        {
            StatusChangedHandler prev = this._IINTTF_ERROR;
            StatusChangedHandler assumed;

            do
            {
                assumed = prev;
                StatusChangedHandler next = (StatusChangedHandler)System.Delegate.Remove(assumed, value);
                prev = System.Threading.Interlocked.CompareExchange(ref this._IINTTF_ERROR, next, assumed);
            }
            while (!ReferenceEquals(prev, assumed));
        }
    }

    #endregion

    /// <summary>
    /// Unix epoch reference for Timestamp. It is subtracted from DateTime.UtcNow, so the difference
    /// counts whole elapsed milliseconds since 1970-01-01.
    /// </summary>
    private DateTime _servertimeDateTime = new DateTime(1970, 01, 01);

    /// <summary>
    /// Last value computed by the Timestamp getter.
    /// </summary>
    ulong _servertime = 0;

    public FxBrokerClient()
    {
    }

    /// <summary>
    /// Catching every exception means a call before Setup has created statusLog is silently
    /// dropped. The "hh" format is a 12-hour clock with no AM/PM marker.
    /// </summary>
    public void Log(string status)
    {
        try
        {
            string d = DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss");
            this.statusLog.Insert(0, d + "|" + status);
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Public entry to the dispose pattern: it releases the limiter and suppresses the finalizer,
    /// which would otherwise call Dispose(false).
    /// </summary>
    public void Dispose7()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the explicit path (disposing true) disposes the RateGate. The finalizer path just
    /// clears the reference, because the gate may already have been finalized.
    /// </summary>
    protected void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (limiter != null)
                limiter.Dispose();
        }

        limiter = null;
    }

    ~FxBrokerClient()
    {
        Dispose(false);
    }

    /// <summary>
    /// Milliseconds since the Unix epoch as decimal text; for example, 90 seconds past the epoch
    /// gives "90000". Each read recomputes the value and caches it in _servertime, and assignments
    /// are ignored.
    /// </summary>
    public string Timestamp
    {
        get
        {
            this._servertime = (ulong)(DateTime.UtcNow - this._servertimeDateTime).TotalMilliseconds;
            string response = this._servertime.ToString();
            return response;
        }
        set { }
    }

    #region settings
    /// <summary>
    /// Must run before any request method. Existing instruments and statusLog lists are kept, but
    /// orderCache is always replaced, so a second Setup forgets every order still being tracked.
    /// </summary>
    public void Setup()
    {
        this.__marketConnectionStatus = ConnectionStatus.DISCONNECTED;

        this.limiter = new RateGate(1, TimeSpan.FromMilliseconds(this.dataDelay));

        if (this.monitored_pairs == null)
        {
            this.monitored_pairs = new ItemList();
        }

        if (this.statusLog == null)
        {
            this.statusLog = new List<string>();
        }

        this.orderCache = new List<Order>();
    }

    /// <summary>
    /// A stale or out-of-range index raises inside the lock and is swallowed, so nothing is removed
    /// and no error reaches the caller.
    /// </summary>
    public void RemoveOrder(int index)
    {
        lock (syncRoot)
        {
            try
            {
                this.orderCache.RemoveAt(index);
            }
            catch(Exception)
            {

            }
        }
    }
    #endregion

    #region market data
    /// <summary>
    /// Fetches all tickers in one GET and scans them once per monitored pair. Prices go to the
    /// Instrument objects and raise PRICE_UPDATE only when they differ.
    /// </summary>
    public void RefreshPrices()
    {
        string request = string.Concat(this.MARKETDATA_SERVER, Config.MARKETDATA_REQUEST_ADDRESS);
        string response = null;
        HttpStatusCode statusCode;
        string errorText;
        // This path goes through Hashing.SendHttpRequest rather than SendRequest, so it carries no
        // API key or hash headers.
        Hashing.SendHttpRequest(request, string.Empty, null, "GET", string.Empty, Config.JSON_CONTENT_TYPE, out response, out statusCode, out errorText, string.Empty);

        // A 200 status is not enough: a response equal to Config.INTTF_RESPONSE_TIMEOUT is also
        // treated as a failure and logged in the else branch.
        if (statusCode == HttpStatusCode.OK && response != Config.INTTF_RESPONSE_TIMEOUT)
        {
            try
            { 
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                JsonArray result = (JsonArray)jsonObject[Config.MARKETDATA_JSON_ARRAY];

                // One exception, such as a missing field or unparsable number, ends the whole
                // scan. Pairs not yet reached keep their old prices.
                for (int i = 0; i < this.monitored_pairs.Count; i++)
                {
                    Instrument marketRecord = this.monitored_pairs[i];

                    for(int k=0;k< result.Length;k++)
                    {
                        JsonObject symbolPrice = (JsonObject)result[k];

                        if (symbolPrice[Config.MARKETDATA_JSON_INDENTIFIER].ToString() == marketRecord.Name)
                        {
                            // double.Parse here uses the current culture, so the price text must
                            // use that culture's number format.
                            double bestbid = double.Parse(symbolPrice[Config.MARKETDATA_JSON_BID_PRICE].ToString());
                            double bestask = double.Parse(symbolPrice[Config.MARKETDATA_JSON_ASK_PRICE].ToString());
                            // Sizes are fixed at 1,000,000 because only prices are read from the
                            // response. After the first update they never differ, so only price
                            // moves trigger events.
                            double bidsize = 1000000;
                            double asksize = 1000000;

                            // Tolerance 1e-10 against the stored values. For example, a stored bid
                            // of 1.2345 and an incoming 1.2345 raise nothing, while an incoming
                            // 1.2346 differs by 1e-4, so all four fields are rewritten and the
                            // event fires.
                            if (Math.Abs(marketRecord.bidPrice - bestbid) > 1e-10 || Math.Abs(marketRecord.askPrice - bestask) > 1e-10 || Math.Abs(marketRecord.askSize - asksize) > 1e-10 || Math.Abs(marketRecord.bidSize - bidsize) > 1e-10)
                            {
                                marketRecord.bidPrice = bestbid;
                                marketRecord.askPrice = bestask;
                                marketRecord.askSize = asksize;
                                marketRecord.bidSize = bidsize;
                                marketRecord.bidTime = DateTime.Now;

                                marketRecord.askTime = DateTime.Now;

                                if (this._PRICE_UPDATE != null)
                                    this._PRICE_UPDATE(this, marketRecord);
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                Log(string.Format("<ERRORINFO> request error ({0})", error.Message));
            }
        }
        else
        {
            Log(string.Format("<ERRORINFO>RequestMarket status code({0}), response({1}) ({2})", statusCode, response, errorText));
        }
    }
    #endregion

    /// <summary>
    /// Signs and sends one request and always sets both outputs. On success the result is the body
    /// and the code is OK. An error response from the server gives its real status and body. Any
    /// other failure gives ExpectationFailed and a message, or BINANCE_EXCEPTION_ERROR if building
    /// the request failed.
    /// </summary>
    public void SendRequest(string path, string parameter, string requestType, out string result, out HttpStatusCode code) {
        HttpWebRequest request = null;
        Stream stream;
        HttpWebResponse response;         
        string url;
        string ts;
        string timestamp;
        string signature;
        StreamWriter writer;
        try {
            // These ServicePointManager settings are process-wide, so they also apply to every
            // other HttpWebRequest in the program.
            ServicePointManager.Expect100Continue=false;
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls|SecurityProtocolType.Tls11|SecurityProtocolType.Tls12;              
            url = this.MARKETDATA_SERVER+path;                       
            request = (HttpWebRequest)WebRequest.Create(url);            
            request.UserAgent = Config.JSON_CONTENT_TYPE;              
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = requestType;
            // A timeout of -1 means the call waits with no time limit.
            request.Timeout = -1;
            request.Proxy = null;
            ts = this.Timestamp;
            // The hash input is the timestamp, method, path and parameter. For example, ts
            // "90000", GET and "/x" with a null parameter give "90000GET/x", because string
            // concatenation treats null as empty.
            timestamp = ts+requestType+path+parameter;
            signature = Hashing.HmacSha256Base64Text(timestamp, this.ApiSecret);
            request.Headers.Add(Config.BINANCE_API_SIGNATURE, signature);
            // The same ts string goes into the timestamp header, so the server can rebuild the
            // hashed text.
            request.Headers.Add(Config.BINANCE_TIMESTAMP, ts);      
            request.Headers.Add(Config.BINANCE_API_KEY, this.MARKETDATA_KEY);
            request.Headers.Add(Config.BINANCE_RECVWINDOW, Hashing.HmacSha256Base64Text(this.AccountId, this.ApiSecret));   
            request.Headers.Add(Config.BINANCE_SUB_ACCOUNT, "arb");
        }
        catch (Exception) {
            result = Config.BINANCE_EXCEPTION_ERROR;
            code = HttpStatusCode.ExpectationFailed;
            return;
        }
        // A body is written only for POST with a non-null parameter. GET and DELETE requests carry
        // their data in the path.
        if(parameter!=null&&requestType=="POST") {
            try {
                writer = new StreamWriter(request.GetRequestStream());
            } catch (Exception error) {
                code = HttpStatusCode.ExpectationFailed;
                result = error.Message;
                return;
            }
            try {
                writer.Write(parameter);
            }
            finally {if(writer != null)  ((IDisposable)(writer)).Dispose();}
        }
        try { 
            // GetResponse throws WebException for error statuses, so reaching the next lines means
            // success, and code is set to OK rather than copied from the response.
            response = (HttpWebResponse)request.GetResponse();
            stream = response.GetResponseStream();
            StreamReader readstream = new StreamReader(stream);
            result = readstream.ReadToEnd();
            stream.Close();
            response.Close();

            code = HttpStatusCode.OK; 
        } catch (WebException error) { 
            // An error status such as 400 still has a response, and its body is returned so
            // callers can log the server's message.
            if (error.Response != null) { 
                StreamReader readstream = new StreamReader(error.Response.GetResponseStream()); 
                string tempStr = readstream.ReadToEnd(); 
                code = ((HttpWebResponse)error.Response).StatusCode; 
                result = tempStr;
                error.Response.Close();
            } else { 
                code = HttpStatusCode.ExpectationFailed; 
                result = error.Message; 
            } 
        } catch (Exception error) { 
            code = HttpStatusCode.ExpectationFailed; 
            result = error.Message; 
        }      
    }

    /// <summary>
    /// Fetches the order-status list and sums every fill whose INTERNAL_ORDER_ID equals
    /// order.Account into a total volume and a value-weighted average price. order.Swap keeps the
    /// volume already reported, so each call reports only new progress. Parse errors are not caught
    /// here; they propagate to the caller.
    /// </summary>
    private void UpdateOrderStatus(Order order)
    {
        double tvol = 0;
        double tprice = 0;
        string response = string.Empty;
        HttpStatusCode statusCode = HttpStatusCode.NotFound;
        string request = Config.BINANCE_TAPI_PATH + Config.BINANCE_ORDER_STATUS;
        // The status code is not checked. Any body, including an error text, goes straight to the
        // JSON parser.
        this.SendRequest(request, null, "GET", out response, out statusCode);

        JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
        JsonArray fills = (JsonArray)jsonObject["result"];
        if (fills == null)
            return;

        tvol = 0;
        tprice = 0;

        for (int i = 0; i < fills.Length; ++i)
        {
            JsonObject fill = (JsonObject)fills[i];

            if (fill["INTERNAL_ORDER_ID"].ToString() != order.Account)
                continue;

            double fillQty = double.Parse(fill[Config.BINANCE_ORDER_QUANTITY].ToString());
            tvol += fillQty;
            tprice += fillQty * double.Parse(fill[Config.BINANCE_ORDER_PRICE].ToString());
        }

        if (tvol == 0)
            return;

        // Worked case: Quantity 10 and Swap 2, with fills of 3 at 100 and 2 at 110, give tvol 5
        // and tprice 520, so avgPrice is 104. Since 2 < 5 < 10, a fill copy of quantity 3 at 104
        // is raised, Swap becomes 5, and 5 is left.
        double avgPrice = tprice / tvol;
        // Volume at or below Swap reports nothing. Volume above Quantity matches neither branch
        // and is ignored.
        if (tvol > order.Swap && tvol < order.Quantity)
        {
            double newlyFilled = tvol - order.Swap;
            order.Swap = tvol;
            double leaveQty = order.Quantity - tvol;

            // The event carries a copy, so the tracked order keeps its original Quantity, and only
            // Swap advances.
            Order fill = new Order(order);
            fill.Status = ordStatus.PARTIALY_FILLED;
            fill.Quantity = newlyFilled;
            fill.FillPrice = avgPrice;
            string status = string.Format("quantity {0} / {1} has been filled for order({2}), fill price {3}, left volume {4}, ({5})",
                fill.Quantity.ToString("0.00000000"), order.Quantity.ToString("0.00000000"), order.Account,
                fill.FillPrice.ToString("0.00000000"),
                leaveQty.ToString("0.00000000"), response);
            
            Log(status);
            if (this._ORDER_STATUS != null)
                this._ORDER_STATUS(this, fill);
        }
        else if(tvol == order.Quantity)
        {
            order.FillPrice = avgPrice;
            order.Status = ordStatus.FILLED;
            string status = string.Format("full quantity has been filled for order({0}), filled price({1}), ({2})",
                order.Account, order.FillPrice.ToString("0.00000000"), response);
            
            Log(status);
            if (this._ORDER_STATUS != null)
                this._ORDER_STATUS(this, order);
        }
    }

    /// <summary>
    /// Polls each cached order by id, refreshes its fills, and removes it once it is filled, or
    /// once it is no longer cancelling while the reported origQty differs from its Quantity. Any
    /// exception ends the pass and logs only the stack trace.
    /// </summary>
    public void UpdateOrder()
    {
        try
        {
            if (this.orderCache.Count < 1)
                return;

            // Stays null, so these GET requests send no body and hash an empty parameter.
            string body = null;
            for (int i = 0; i < this.orderCache.Count; ++i)
            {
                Order pending = this.orderCache[i];

                string url = Config.BINANCE_TAPI_PATH + Config.BINANCE_ORDER + pending.Account;
                string response = string.Empty;
                HttpStatusCode statusCode = HttpStatusCode.NotFound;

                this.SendRequest(url, body, "GET", out response, out statusCode);

                if(statusCode == HttpStatusCode.OK && response != Config.INTTF_RESPONSE_TIMEOUT)
                {
                    // If the order was removed while its request was in flight, the whole pass
                    // stops, not just this entry.
                    if (this.orderCache.IndexOf(pending) < 0)
                        return;

                    JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                    JsonObject result = (JsonObject)jsonObject["result"];

                    if (result != null)
                    {
                        string marketOrdStatus = result["status"].ToString();
                        bool isCancelling = bool.Parse(result["isCancelling"].ToString());
                        // origQty is read as leavesQty and compared with the cached Quantity.
                        // Equal values with no fill keep the order tracked.
                        double leavesQty = double.Parse(result["origQty"].ToString());

                        // This may set pending.Status to FILLED, which the checks below rely on.
                        this.UpdateOrderStatus(pending);

                        // Removal needs either the FILLED status constant from the server, or the
                        // order not being in a cancelling state.
                        if ((!isCancelling) || marketOrdStatus == Config.BINANCE_ORDER_FILLED)
                        {
                            if (pending.Status != ordStatus.FILLED && leavesQty == pending.Quantity)
                                continue;

                            if (pending.Status != ordStatus.FILLED)
                            {
                                Log(string.Format("order ({0}) has been canceled ({1}).", pending.Account, response));
                                // pending is the cached copy, so the caller's own Order object
                                // does not change here. Listeners get this copy through the event.
                                pending.Status = ordStatus.CANCELED;

                                if (this._ORDER_STATUS != null)
                                    this._ORDER_STATUS(this, pending);
                            }

                            this.RemoveOrder(i);
                            // Resetting i to 0 and then the loop's ++i resumes the scan at index 1
                            // of the shortened list.
                            i = 0;

                        }
                    }
                }
            }
        }
        catch (Exception error)
        {
            Log("<ERRORINFO>update order status error" + error.StackTrace);
        }
    }

    /// <summary>
    /// Returns a constant; the order argument is not inspected.
    /// </summary>
    public bool CanCancel(Order order)
    {
        return false;
    }

    /// <summary>
    /// Returns a constant; the order argument is not inspected.
    /// </summary>
    public bool CanSubmit(Order order)
    {
        return true;
    }

    /// <summary>
    /// Builds a form-encoded POST from the order and sends it through SendRequest. On acceptance it
    /// stores the server id in order.Account, caches a copy and marks the order OPENED. A missing
    /// result, a parse error or an HTTP failure marks it REJECTED. Every outcome raises
    /// ORDER_STATUS and returns whether the order was accepted.
    /// </summary>
    public bool CreateOrder(Order order)
    {
        string req = null;
        Log("submit order:" + order.ToString());

        // The lower-cased enum name of Side is sent as the side value.
        string side = order.Side.ToString().ToLower();

        string type = Config.BINANCE_ORDER_MARKET;

        // Market orders send RequestedPrice; the limit branch below replaces it with LimitPrice.
        double price = order.RequestedPrice;
        string priceStr = price.ToString("0.00000000");

        double qty = order.Quantity;

        string timeInForce = Config.BINANCE_ORDER_FILLED;
        if (order.OrderType == ordType.LIMIT)
        {
            type = Config.BINANCE_ORDER_LIMIT;
            price = order.LimitPrice;
            priceStr = price.ToString("0.00000000");

            if (order.TimeInForce == ordTimeInForce.IOC)
            {
                // Only LIMIT orders with IOC get BINANCE_ORDER_PARTIAL. Every other order keeps
                // BINANCE_ORDER_FILLED as its time-in-force constant.
                timeInForce = Config.BINANCE_ORDER_PARTIAL;
            }
        }

        if(order.Symbol == string.Empty)
        {
            // An empty Symbol gets a generated client id made of the tick count, '_' and the hash
            // code, for example "123456_789". Because it is written back to the order, the caller
            // sees the id that was sent.
            order.Symbol = string.Concat(Environment.TickCount.ToString(), '_', order.GetHashCode());
        }

        // order.Venue fills the symbol parameter and order.Symbol the new_client_order_id.
        req = string.Concat(Config.BINANCE_SYMBOL, string.Format("symbol={0}&quantity={1}&side={2}&price={3}&type={4}&new_client_order_id={5}",
            order.Venue, qty.ToString("0.00000000"), side, priceStr, type, order.Symbol));

        if(order.OrderType == ordType.LIMIT)
        {
            // Limit orders send price twice: once in the base string and again here with
            // timeInForce.
            req += string.Format("&timeInForce={1}&price={0}", priceStr, timeInForce);
        }

        req += Config.BINANCE_NEW_ORDER_JSON;

        Log("request parameter:" + req);
        string response;
        HttpStatusCode statusCode;
        this.SendRequest(Config.BINANCE_ORDER_CREATE, req, "POST", out response, out statusCode);

        if (statusCode == HttpStatusCode.OK && response != Config.INTTF_RESPONSE_TIMEOUT)
        {
            Log("order post response: " + response);
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                JsonObject result = (JsonObject)jsonObject["result"];

                if (result != null)
                {
                    order.Account = result["INTERNAL_ORDER_ID"].ToString();
                    // The copy is taken before Status becomes OPENED, so the cached entry keeps
                    // the status the order had on submission.
                    this.orderCache.Add(new Order(order));
                    Log(string.Format("order({0}) has been submitted({1}).", order.Account, response));
                    order.Status = ordStatus.OPENED;

                    if (this._ORDER_STATUS != null)
                        this._ORDER_STATUS(this, order);

                    return true;
                }
                else
                {
                    // If the error-message field is absent, ToString on null throws, and the catch
                    // below still marks the order REJECTED.
                    order.Note = jsonObject[Config.BINANCE_ERROR_MESSAGE].ToString();

                    order.Status = ordStatus.REJECTED;

                    if (this._ORDER_STATUS != null)
                        this._ORDER_STATUS(this, order);

                    Log(string.Format("order submitted error : {0}.", order.Note));

                    return false;
                }
            }
            catch (Exception error)
            {
                Log("<ERRORINFO>" + error.StackTrace);

                order.Status = ordStatus.REJECTED;

                if (this._ORDER_STATUS != null)
                    this._ORDER_STATUS(this, order);

                return false;
            }
        }
        else
        {
            order.Note = response;
            order.Status = ordStatus.REJECTED;

            if (this._ORDER_STATUS != null)
                this._ORDER_STATUS(this, order);

            Log(string.Format("<ERRORINFO>CreateOrder session |StatusCode({0})| ({1}).", statusCode.ToString(), response));
            return false;
        }
    }

    /// <summary>
    /// Marks matching cached orders IsHedged and sends a DELETE for the order id. A successful HTTP
    /// reply returns true without changing order.Status; the actual cancellation is picked up later
    /// by UpdateOrder.
    /// </summary>
    public bool AnnulOrder(Order order)
    {
        Log("request cancel order: " + order.Account);

        for (int j = 0; j < this.orderCache.Count; j++)
        {
            // Every cached entry with this Account is flagged, since the cache can hold more than
            // one copy.
            if (this.orderCache[j].Account == order.Account)
            {
                this.orderCache[j].IsHedged = true;
            }
        }

        string url = Config.BINANCE_TAPI_PATH + Config.BINANCE_ORDER + order.Account;
        string response;
        HttpStatusCode statusCode;

        this.SendRequest(url, null, "DELETE", out response, out statusCode);

        if (statusCode == HttpStatusCode.OK && response != Config.INTTF_RESPONSE_TIMEOUT)
        {
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
                JsonObject result = (JsonObject)jsonObject["result"];

                if (result != null)
                {
                    // Only logs; a reply without the cancel id still falls through to return true.
                    if (result[Config.BINANCE_ORDER_CANCEL_ID] != null)
                    {
                        Log(string.Format("order ({0}) has cancel request sended. ({1}).", order.Account, response));
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        else
        {
            // Only a failed HTTP exchange or a timeout reply marks the order CANCEL_REJECTED and
            // returns false.
            order.Status = ordStatus.CANCEL_REJECTED;

            if (this._ORDER_STATUS != null)
                this._ORDER_STATUS(this, order);

            Log(string.Format("CancelOrder: error order{0} status code({1}),response({2}).", order.Account, statusCode.ToString(), response));
            return false;
        }

        return true;
    }

    #region market data connection
    /// <summary>
    /// Fetches aggregate price data and, when symbols is null, records the result's symbol with its
    /// bid text in settingList. A non-null symbols list returns before anything is recorded.
    /// Dictionary.Add throws if the symbol is already present, and parse errors are not caught
    /// here.
    /// </summary>
    public void Open_MarketDataConnection(List<string> list, Dictionary<string, string> settingList)
    {
        JsonObject jsonObject;
        string response = null;
        HttpStatusCode statusCode;
        this.SendRequest(Config.AGGREGATE_PRICE_DATA_URL, null, "GET", out response, out statusCode);
        
        if (statusCode == HttpStatusCode.OK && response != Config.INTTF_RESPONSE_TIMEOUT)
        {
            jsonObject = (JsonObject)JsonConvert.Import(response);

            JsonObject result = (JsonObject)jsonObject["result"];
            if (result == null)
                return;
            
            if (list != null)
                return;

            double bidSize = double.Parse(result[Config.BINANCE_ORDER_BIDS].ToString());

            // A zero or negative bid amount adds nothing.
            if (bidSize > 0)
            {
                settingList.Add(result[Config.BINANCE_SYMBOL].ToString(), result[Config.BINANCE_ORDER_BIDS].ToString());
            }
        }
    }

    #endregion

    /// <summary>
    /// Returns false without reading or filling either list.
    /// </summary>
    public bool GetPositions(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Requests the value for key and returns one field from the MARKETDATA_JSON_ARRAY object when
    /// the response's success flag parses as true. A false flag, or an HTTP failure, logs and
    /// returns an empty string. A response that cannot be parsed throws to the caller.
    /// </summary>
    public string QueryValue(string key)
    {
        string parameter = string.Concat(StringTable.Get(-473052600), key);
        string response;
        HttpStatusCode statusCode;
        this.SendRequest(StringTable.Get(-473063555) + parameter, null, "GET", out response, out statusCode);

        if (statusCode == HttpStatusCode.OK && response != Config.INTTF_RESPONSE_TIMEOUT)
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
            bool success = bool.Parse(jsonObject[StringTable.Get(-473045577)].ToString());

            if (success)
            {
                JsonObject data = (JsonObject)jsonObject[Config.MARKETDATA_JSON_ARRAY];
                return data[StringTable.Get(-473052648)].ToString();
            }

            Log(string.Concat(StringTable.Get(-473044493), key, StringTable.Get(-473044632), jsonObject[StringTable.Get(-473052662)].ToString()));
        }
        else
        {
            Log(string.Concat(StringTable.Get(-473050177), key, StringTable.Get(-473044632), response));
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns an empty string; no request is sent.
    /// </summary>
    public string Transfer(string asset, double amount, string destination)
    {
        return string.Empty;
    }

    /// <summary>
    /// Returns true without contacting the server.
    /// </summary>
    public bool Logon()
    {
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Each GatewayBase property forwards to a public member of this class, so both views share one
    /// value. For example, AccountBalance maps to statusLog, and WorkThreadsCount maps to
    /// monitorOverlap.
    /// </summary>
    FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return sessionQualifier; } set { sessionQualifier = value; } }
    int GatewayBase.UpdateStatusInterval { get { return dataDelay; } set { dataDelay = value; } }
    string GatewayBase.PublicKey { get { return MARKETDATA_KEY; } set { MARKETDATA_KEY = value; } }
    string GatewayBase.Passphrase { get { return AccountId; } set { AccountId = value; } }
    int GatewayBase.WorkThreadsCount { get { return monitorOverlap; } set { monitorOverlap = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return isEnabled; } set { isEnabled = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return marketConnectionStatus; } set { marketConnectionStatus = value; } }
    ItemList GatewayBase.Instruments { get { return monitored_pairs; } set { monitored_pairs = value; } }
    List<string> GatewayBase.AccountBalance { get { return statusLog; } set { statusLog = value; } }

    /// <summary>
    /// Forwarding through the public events keeps the compare-and-swap add and remove logic for
    /// interface subscribers.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { IINTTF_ERROR += value; } remove { IINTTF_ERROR -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { PRICE_UPDATE += value; } remove { PRICE_UPDATE -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { ORDER_STATUS += value; } remove { ORDER_STATUS -= value; } }

    /// <summary>
    /// Callers using the interface must call CreateWorkObject first, since it runs Setup.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Setup(); }
    void GatewayBase.RefreshQuotes() { RefreshPrices(); }
    bool GatewayBase.StartTradeConnect() { return Logon(); }
    void GatewayBase.UpdateOrderStatus() { UpdateOrder(); }
    bool GatewayBase.SendOrder(Order order) { return CreateOrder(order); }
    bool GatewayBase.CancelOrder(Order order) { return AnnulOrder(order); }
    /// <summary>
    /// The symbols list is passed through, and a non-null list makes Open_MarketDataConnection
    /// return before anything is recorded.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { Open_MarketDataConnection(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return QueryValue(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return Transfer(asset, amount, destination); }

    #endregion
}
