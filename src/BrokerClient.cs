/*
 * Connects a trading gateway to a REST exchange API, exposing itself only through the GatewayBase
 * interface members at the end, which forward to getter/setter pairs and worker methods.
 * Initialize must run first, since it creates the tracked-order list and, unless they were set
 * before, the instrument and log lists that the other methods dereference. GetBbo polls one public
 * ticker request for all instruments and raises a quote event when prices move. PlaceOrder,
 * CancelOrder and ConfirmOrders go through SendRequest, which signs each call with an HMAC of the
 * time nonce. PlaceOrder adds accepted orders to the shared tracked list, and ConfirmOrders polls
 * that list, raising status events and dropping orders that reach a final state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

internal sealed class BrokerClient : GatewayBase
{
    private SessionQualifier _session;
    private string _apiKey;
    private string _apiSecret;
    private string _userId;
    /// <summary>
    /// Appended to the ticker URL through a format string in GetBbo; the interface exposes it as
    /// WorkThreadsCount.
    /// </summary>
    private int _exchFeeRatePos;
    /// <summary>
    /// Interval in milliseconds for the RateGate built in Initialize, exposed as
    /// UpdateStatusInterval; change it before Initialize for it to take effect.
    /// </summary>
    private int _rate;
    private ConnectionStatus _connectionStatus;
    /// <summary>
    /// Only stored and returned; nothing in this class reads it.
    /// </summary>
    private string _msgToSuppress;
    private ItemList _instruments;
    /// <summary>
    /// Newest entry first, because Log inserts at index 0; the interface exposes this list as
    /// AccountBalance.
    /// </summary>
    private List<string> _logEntries;
    /// <summary>
    /// Built in Initialize with one permit per GetRate() milliseconds, disposed and cleared by
    /// Close.
    /// </summary>
    public RateGate limiter;
    /// <summary>
    /// Orders accepted by PlaceOrder that ConfirmOrders still polls; an order leaves it once
    /// reported cancelled, closed, done or filled.
    /// </summary>
    private List<Order> _exchOrds;
    private bool _isOrdersConfirmed = false;
    /// <summary>
    /// Only RemoveOrderAt takes this lock in this class; additions and iteration over the tracked
    /// list run without it.
    /// </summary>
    public object syncRoot = new object();
    /// <summary>
    /// Unix epoch used by GetNonce; subtraction compares raw ticks, so the unspecified Kind still
    /// yields UTC seconds against DateTime.UtcNow.
    /// </summary>
    private DateTime _newEpoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Holds whole seconds, not DateTime ticks, despite the name; overwritten by each GetNonce
    /// call.
    /// </summary>
    private ulong _currentTicks = 0ul;
    /// <summary>
    /// Sent as the User-Agent header on every signed and public request; it stays empty because
    /// nothing here assigns it.
    /// </summary>
    private string UserAgent = string.Empty;

    public SessionQualifier GetSessionQualifier()
    {
        return _session;
    }

    public void SetSessionQualifier(SessionQualifier value)
    {
        _session = value;
    }

    public string GetBaseUrl()
    {
        // The host comes only from configuration, with a built-in default when the key is absent,
        // because SetBaseUrl discards its argument.
        return Config.Address("BrokerClient.Host", "https://fx-api.gateio.ws");
    }

    public void SetBaseUrl(string value)
    {
    }

    public string GetApiKey()
    {
        return _apiKey;
    }

    public void SetApiKey(string value)
    {
        _apiKey = value;
    }

    public string GetApiSecret()
    {
        return _apiSecret;
    }

    public void SetApiSecret(string value)
    {
        _apiSecret = value;
    }

    public string GetUserId()
    {
        return _userId;
    }

    public void SetUserId(string value)
    {
        _userId = value;
    }

    public int GetExchangeFeeRatePos()
    {
        return _exchFeeRatePos;
    }

    public void SetExchangeFeeRatePos(int value)
    {
        _exchFeeRatePos = value;
    }

    public bool IsOrdersConfirmed()
    {
        return _isOrdersConfirmed;
    }

    public void SetOrdersConfirmed(bool value)
    {
        _isOrdersConfirmed = value;
    }

    public int GetRate()
    {
        return _rate;
    }

    public void SetRate(int value)
    {
        _rate = value;
    }

    public ConnectionStatus GetConnectionStatus()
    {
        return _connectionStatus;
    }

    public void SetConnectionStatus(ConnectionStatus value)
    {
        _connectionStatus = value;
    }

    public string GetSuppressCxlRejectResponseOption()
    {
        return _msgToSuppress;
    }

    public void SetSuppressCxlRejectResponseOption(string value)
    {
        _msgToSuppress = value;
    }

    public ItemList GetInstrumentList()
    {
        return _instruments;
    }

    public void SetInstrumentList(ItemList value)
    {
        _instruments = value;
    }

    public List<string> GetLogEntriesList()
    {
        return _logEntries;
    }

    public void SetLogEntriesList(List<string> value)
    {
        _logEntries = value;
    }

    public List<Order> GetPlacedOrdersList()
    {
        return _exchOrds;
    }

    public void SetPlacedOrdersList(List<Order> value)
    {
        _exchOrds = value;
    }

    public event QuoteHandler MyConnectAndGetPricingCalled;

    public event OrderUpdatedHandler MyConfirmOrderStatusCalled;

    public event StatusChangedHandler MyConfirmOrderResponseCalled;

    /// <summary>
    /// Timestamps use local time in day.month format; throws if the log list is null, so it cannot
    /// be used before Initialize or SetLogEntriesList.
    /// </summary>
    public void Log(string logMessage)
    {
        string text = DateTime.Now.ToString("dd.MM HH:mm:ss.ffff");
        GetLogEntriesList().Insert(0, text + " - " + logMessage);
    }

    public void Close()
    {
        // Disposes the limiter and suppresses the finalizer; after this, limiter is null until
        // Initialize runs again.
        Dispose4(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// When called from the finalizer (disposing false), the limiter is only dereferenced, not
    /// disposed, since it may already have been finalized itself.
    /// </summary>
    protected void Dispose4(bool disposing)
    {
        if (disposing && limiter != null)
        {
            limiter.Dispose();
        }
        limiter = null;
    }

    ~BrokerClient()
    {
        Dispose4(disposing: false);
    }

    public string GetNonce()
    {
        // Whole seconds since 1970, truncated: 90.7 s past the epoch gives "90". Two calls within
        // the same second return the same nonce.
        _currentTicks = (ulong)(DateTime.UtcNow - _newEpoch).TotalSeconds;
        return _currentTicks.ToString();
    }

    public void SetNonce(string value)
    {
    }

    public void Initialize()
    {
        // Status is forced back to DISCONNECTED on every call, and a new RateGate replaces the old
        // reference without disposing it first.
        SetConnectionStatus(ConnectionStatus.DISCONNECTED);
        limiter = new RateGate(1, TimeSpan.FromMilliseconds(GetRate()));
        // Existing instrument and log lists survive a repeated Initialize, but the placed-order
        // list is always replaced, so orders tracked before it are no longer polled.
        if (GetInstrumentList() == null)
        {
            SetInstrumentList(new ItemList());
        }
        if (GetLogEntriesList() == null)
        {
            SetLogEntriesList(new List<string>());
        }
        SetPlacedOrdersList(new List<Order>());
    }

    public void RemoveOrderAt(int i)
    {
        // Callers pass the result of IndexOf, which is -1 once an order is gone; the resulting
        // ArgumentOutOfRangeException is swallowed so a missing order is a no-op.
        lock (syncRoot)
        {
            try
            {
                GetPlacedOrdersList().RemoveAt(i);
            }
            catch (Exception)
            {
            }
        }
    }

    public void GetBbo()
    {
        // With no instruments there is nothing to request, and the URL below needs at least the
        // first name.
        if (GetInstrumentList().Count == 0)
        {
            return;
        }
        // These ServicePointManager settings are process-wide and apply to every HttpWebRequest
        // made afterwards, including those from SendRequest.
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        // All pairs share one request: names "A" and "B" give "/api2/1/ticker/A_B" before the
        // formatted suffix is appended.
        string text = GetBaseUrl() + "/api2/1/ticker/" + GetInstrumentList()[0].Name;
        for (int i = 1; i < GetInstrumentList().Count; i++)
        {
            text = text + "_" + GetInstrumentList()[i].Name;
        }
        text += string.Format(StringTable.ye(-473047388), GetExchangeFeeRatePos());
        // Unsigned call through Hashing rather than SendRequest, so no key, timestamp or signature
        // headers are sent.
        Hashing.SendHttpRequest(text, string.Empty, null, "GET", string.Empty, UserAgent, out string result, out HttpStatusCode status, out string text2, string.Empty);
        if (status != HttpStatusCode.OK || result == "error")
        {
            Log($"Error while willing to Get BBO; HTTP Status : {status}, Message : {result}, Headers : {text2}");
            return;
        }
        try
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
            for (int j = 0; j < GetInstrumentList().Count; j++)
            {
                Instrument item = GetInstrumentList()[j];
                // Instruments missing from the response keep their previous quotes and raise no
                // event.
                if (!(jsonObject[item.Name] != null))
                {
                    continue;
                }
                JsonObject jsonObject2 = (JsonObject)jsonObject[item.Name];
                JsonArray jsonArray = (JsonArray)jsonObject2["bids"];
                JsonArray jsonArray2 = (JsonArray)jsonObject2["asks"];
                // Index 0 is the top level of each side, read as [price, size]; an empty bids or
                // asks array throws, and the catch then skips every remaining instrument.
                JsonArray jsonArray3 = (JsonArray)jsonArray[0];
                JsonArray jsonArray4 = (JsonArray)jsonArray2[0];
                double num = double.Parse(jsonArray3[0].ToString());
                double num2 = double.Parse(jsonArray4[0].ToString());
                double num3 = double.Parse(jsonArray3[1].ToString());
                double num4 = double.Parse(jsonArray4[1].ToString());
                // Any of the four values moving more than 1e-6 counts as a change: a bid going
                // from 1.2345 to 1.2346 differs by 1e-4, so all four fields are replaced and one
                // event fires.
                if (Math.Abs(item.bidPrice - num) > 1E-06 || Math.Abs(item.askPrice - num2) > 1E-06 || Math.Abs(item.askSize - num4) > 1E-06 || Math.Abs(item.bidSize - num3) > 1E-06)
                {
                    item.bidPrice = num;
                    item.askPrice = num2;
                    item.askSize = num4;
                    item.bidSize = num3;
                    // Both times are stamped even when only one side changed.
                    item.bidTime = DateTime.Now;
                    item.askTime = DateTime.Now;
                    MyConnectAndGetPricingCalled?.Invoke(this, item);
                }
            }
        }
        catch (Exception ex)
        {
            Log($"Error while willing to Get BBO; {ex.Message}");
        }
    }

    public void SendRequest(string uri, string baseUrl, string query, string method, out string resultBack, out HttpStatusCode status)
    {
        HttpWebRequest httpWebRequest = null;
        string text = null;
        try
        {
            // The same nonce goes into the signed string and the Timestamp header, so the server
            // can rebuild the signature.
            string nonce = GetNonce();
            string requestUri = GetBaseUrl() + uri;
            text = uri;
            // The signed text depends on the method: for GET with nonce "100", uri "/x" and query
            // "a=1" it is "100/x?a=1"; for POST with a query it is nonce plus body; otherwise just
            // the uri.
            if (method == "GET")
            {
                text = nonce + uri;
                if (query != null)
                {
                    text = text + "?" + query;
                }
                // A null query still appends "?", because concatenating null yields an empty
                // string.
                requestUri = requestUri + "?" + query;
            }
            if (method == "POST" && query != null)
            {
                text = nonce + query;
            }
            // Hex HMAC-SHA256 of the text above keyed with the API secret, sent in the SIGN
            // header.
            string text3 = Hashing.HmacSha256Hex(text, GetApiSecret());
            httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            httpWebRequest.UserAgent = UserAgent;
            if (method == "GET")
            {
                httpWebRequest.ContentType = "application/json";
            }
            else
            {
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            }
            httpWebRequest.Method = method;
            // A reply that does not come within 100 s fails the request instead of blocking.
            httpWebRequest.Timeout = 100000;
            // A null proxy bypasses any system proxy configuration for this request.
            httpWebRequest.Proxy = null;
            httpWebRequest.Headers.Add("KEY", GetApiKey());
            httpWebRequest.Headers.Add("Timestamp", nonce);
            httpWebRequest.Headers.Add("SIGN", text3);
        }
        catch (Exception ex)
        {
            // ExpectationFailed (417) marks a local failure here, not a status returned by the
            // server.
            status = HttpStatusCode.ExpectationFailed;
            resultBack = "Error preparing html request message - " + ex.Message;
            return;
        }
        // Opening and writing the body happen outside any try, so exceptions from them reach the
        // caller instead of becoming a status.
        if (query != null && method == "POST")
        {
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(query);
            }
        }
        try
        {
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream responseStream = httpWebResponse.GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream);
            resultBack = streamReader.ReadToEnd();
            responseStream.Close();
            httpWebResponse.Close();
            // GetResponse throws WebException for error statuses, so reaching this line means
            // success and OK is reported regardless of the exact 2xx code.
            status = HttpStatusCode.OK;
        }
        catch (WebException ex2)
        {
            // Server error replies keep their real status and body, which callers test against OK.
            if (ex2.Response != null)
            {
                StreamReader streamReader2 = new StreamReader(ex2.Response.GetResponseStream());
                string text4 = streamReader2.ReadToEnd();
                status = ((HttpWebResponse)ex2.Response).StatusCode;
                resultBack = text4;
            }
            else
            {
                // No response at all, such as a timeout or name resolution failure, also maps to
                // 417 with the exception text.
                status = HttpStatusCode.ExpectationFailed;
                resultBack = ex2.Message;
            }
        }
        catch (Exception ex3)
        {
            status = HttpStatusCode.ExpectationFailed;
            resultBack = ex3.Message;
        }
    }

    public void ConfirmOrders()
    {
        try
        {
            if (GetPlacedOrdersList().Count < 1)
            {
                return;
            }
            string result = null;
            for (int i = 0; i < GetPlacedOrdersList().Count; i++)
            {
                Order exchOrder = GetPlacedOrdersList()[i];
                // Account holds the exchange order number that PlaceOrder stored, and Venue the
                // pair; the JSON ends up in the signed GET query string.
                result = $"{{\"currency_pair\":\"{exchOrder.Venue}\",\"order_id\":\"{exchOrder.Account}\"}}";
                SendRequest("/api2/1/private/getOrder", string.Empty, result, "GET", out string resultBack, out HttpStatusCode status);
                if (status != HttpStatusCode.OK || resultBack == "error")
                {
                    continue;
                }
                // Skips an order that has left the list while its request was pending, so it is
                // not reported twice.
                if (GetPlacedOrdersList().IndexOf(exchOrder) < 0)
                {
                    continue;
                }
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(resultBack);
                // A missing result field throws here; the outer catch then ends the whole pass, so
                // later orders wait until the next call.
                string resultFlag = jsonObject["result"].ToString();
                if (resultFlag != "true")
                {
                    continue;
                }
                JsonObject jsonObject2 = (JsonObject)jsonObject["order"];
                if (jsonObject2 == null)
                {
                    continue;
                }
                // Cancelled orders are reported as CANCELED and stop being tracked.
                if (jsonObject2["status"].ToString() == "cancelled")
                {
                    exchOrder.Status = ordStatus.CANCELED;
                    MyConfirmOrderStatusCalled?.Invoke(this, exchOrder);
                    RemoveOrderAt(GetPlacedOrdersList().IndexOf(exchOrder));
                    // Removal shifts later entries down by one; after continue, i becomes 1, so
                    // the scan resumes on the shortened list.
                    i = 0;
                    continue;
                }
                // Closed and done are reported exactly like cancellations, with the raw response
                // logged.
                if (jsonObject2["status"].ToString() == "closed" || jsonObject2["status"].ToString() == "done")
                {
                    Log($"Order {exchOrder.Account} was manually cancelled; {resultBack}");
                    exchOrder.Status = ordStatus.CANCELED;
                    MyConfirmOrderStatusCalled?.Invoke(this, exchOrder);
                    RemoveOrderAt(GetPlacedOrdersList().IndexOf(exchOrder));
                    i = 0;
                    continue;
                }
                if (jsonObject2["status"].ToString() == "filled")
                {
                    // avgPrice becomes the fill price of the tracked order reported in the event
                    // before it is removed.
                    exchOrder.FillPrice = double.Parse(jsonObject2["avgPrice"].ToString());
                    exchOrder.Status = ordStatus.FILLED;
                    Log($"Order {exchOrder.Account} was FILLED at Executed Price of {exchOrder.FillPrice.ToString("0.#####")}");
                    MyConfirmOrderStatusCalled?.Invoke(this, exchOrder);
                    RemoveOrderAt(GetPlacedOrdersList().IndexOf(exchOrder));
                    i = 0;
                    continue;
                }
                if (jsonObject2["status"].ToString() == "open")
                {
                    // Swap carries the cumulative filled quantity seen on the previous poll, so
                    // the event reports only the new amount: Swap 0 and filledQty 3 report 3, then
                    // filledQty 5 reports 2.
                    double num = double.Parse(jsonObject2["filledQty"].ToString());
                    double num2 = double.Parse(jsonObject2["remainingQty"].ToString());
                    // A separate Order carries the partial fill, so the tracked order keeps its
                    // own status and requested Quantity.
                    Order exchOrder2 = new Order(exchOrder);
                    exchOrder2.Status = ordStatus.PARTIALY_FILLED;
                    exchOrder2.Quantity = num - exchOrder.Swap;
                    exchOrder2.FillPrice = double.Parse(jsonObject2["avgPrice"].ToString());
                    // Counts open-status polls; an unchanged filledQty still raises an event, with
                    // quantity 0.
                    exchOrder.Attempts = exchOrder.Attempts + 1;
                    exchOrder.Swap = num;
                    Log(string.Format("PARTIAL FILL - Exec. leaves qty (ExchOrder) is {0}, row is {1}, symbol {2}, last price {3} and remaining qty {4}", exchOrder2.Quantity.ToString("0.#####"), exchOrder.Quantity.ToString("0.#####"), exchOrder.Account, exchOrder2.FillPrice.ToString("0.#####"), num2.ToString("0.#####")));
                    MyConfirmOrderStatusCalled?.Invoke(this, exchOrder2);
                }
            }
        }
        catch (Exception ex)
        {
            Log("Error Confirming Order Status - " + ex.StackTrace);
        }
    }

    public bool CanCancel(Order exchOrder)
    {
        // Returns false for every order.
        return false;
    }

    public bool CanSubmit(Order exchOrder)
    {
        return true;
    }

    public bool PlaceOrder(Order order)
    {
        string text3 = null;
        // Non-limit orders send RequestedPrice with type "Limit"; only LIMIT orders send
        // LimitPrice with lowercase "limit".
        string arg3 = "Limit";
        string arg = order.Side == ordSide.SELL ? "Sell" : "Buy";
        double price = order.RequestedPrice;
        string arg2 = price.ToString("0.#####");
        if (order.OrderType == ordType.LIMIT)
        {
            arg = ((order.Side == ordSide.SELL) ? "Sell" : "Buy");
            price = order.LimitPrice;
            arg2 = price.ToString("0.#####");
            arg3 = "limit";
        }
        // Amount and price are rounded to at most five decimals: 0.1234567 becomes "0.12346".
        text3 = "{" + string.Format("\"currency_pair\":\"{0}\",\"amount\":\"{1}\",\"price\":\"{2}\",\"type\":\"{3}\",\"orderType\":\"{4}\"", order.Venue, order.Quantity.ToString("0.#####"), arg2, arg, arg3) + "}";
        Log("Order is " + text3);
        SendRequest("/api2/1/private/getOrder", string.Empty, text3, "POST", out string resultBack, out HttpStatusCode status);
        if (status == HttpStatusCode.OK && resultBack != "error")
        {
            Log("Placed Order Response - " + resultBack);
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(resultBack);
                string resultFlag = jsonObject["result"].ToString();
                if (resultFlag != "true")
                {
                    // A rejection without an order object falls through; the null cast below then
                    // throws, and the catch marks the order REJECTED.
                    if (jsonObject["order"] is JsonObject jsonObject2)
                    {
                        Log($"Message NOT OK - Reason is {jsonObject2["message"].ToString()}");
                        order.Note = jsonObject2["message"].ToString();
                        order.Status = ordStatus.REJECTED;
                        MyConfirmOrderStatusCalled?.Invoke(this, order);
                        return false;
                    }
                }
                JsonObject jsonObject3 = (JsonObject)jsonObject["order"];
                // The exchange order number is stored in Account, which ConfirmOrders and
                // CancelOrder later use as the order id.
                order.Account = jsonObject3["orderNumber"].ToString();
                Log($"Order with clOrdID {order.Account} was OPENED");
                order.Status = ordStatus.OPENED;
                MyConfirmOrderStatusCalled?.Invoke(this, order);
                // The tracked entry is new Order(order), not the caller's instance, and is added
                // without taking syncRoot.
                GetPlacedOrdersList().Add(new Order(order));
                return true;
            }
            catch (Exception ex)
            {
                Log("Error Placing Order - " + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                MyConfirmOrderStatusCalled?.Invoke(this, order);
                return false;
            }
        }
        // The raw response or error text becomes the order note so the event handler can show why
        // it failed.
        order.Note = resultBack;
        order.Status = ordStatus.REJECTED;
        MyConfirmOrderStatusCalled?.Invoke(this, order);
        Log($"Order NOT OK - HTTP Status is {status.ToString()}, message is {resultBack}");
        return false;
    }

    public bool CancelOrder(Order order)
    {
        Log("Cancel Order with CL Order ID " + order.Account);
        for (int i = 0; i < GetPlacedOrdersList().Count; i++)
        {
            // Every tracked order with this Account is flagged before the request is sent,
            // whatever the outcome.
            if (GetPlacedOrdersList()[i].Account == order.Account)
            {
                GetPlacedOrdersList()[i].IsHedged = true;
            }
        }
        // Format index 1 (Account) is written first and unquoted; index 0 (Venue) is quoted.
        string body = "{" + string.Format("\"orderNumber\":{1},\"currencyPair\":\"{0}\"", order.Venue, order.Account) + "}";
        SendRequest("/api2/1/private/cancelOrder", string.Empty, body, "POST", out string resultBack, out HttpStatusCode status);
        if (status == HttpStatusCode.OK && resultBack != "error")
        {
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(resultBack);
                object obj = jsonObject["result"];
                if (obj != null && obj.ToString() == "true")
                {
                    // Success only logs; the order stays tracked and its status is unchanged,
                    // leaving ConfirmOrders to report the cancellation later.
                    Log($"Cancel Order with clOrdID {order.Account} Succeeded - {resultBack}");
                }
                else
                {
                    order.Status = ordStatus.CANCEL_REJECTED;
                    MyConfirmOrderStatusCalled?.Invoke(this, order);
                    Log($"Cancel Order with clOrdID {order.Account} Failed - " + resultBack);
                    return false;
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            MyConfirmOrderStatusCalled?.Invoke(this, order);
            Log($"Cancel Order with clOrdID {order.Account} Failed - HTTP Status is {status.ToString()}, message is " + resultBack);
            return false;
        }
        return true;
    }

    public void PrintTxnSummary(List<string> supportedCurrencies, Dictionary<string, string> currBalances)
    {
        // The balance list is read from the response's order.records array; entries in
        // supportedCurrencies play no part.
        SendRequest("/api2/1/private/balances", string.Empty, null, "GET", out string resultBack, out HttpStatusCode status);
        if (status != HttpStatusCode.OK || resultBack == "error")
        {
            return;
        }
        JsonObject jsonObject = (JsonObject)JsonConvert.Import(resultBack);
        // Parsing sits outside any try, so malformed JSON or a missing order object throws to the
        // caller.
        if (jsonObject["result"] == null || jsonObject["result"].ToString() != "true")
        {
            return;
        }
        JsonObject jsonObject2 = (JsonObject)jsonObject["order"];
        JsonArray jsonArray = (JsonArray)jsonObject2["records"];
        if (jsonArray == null)
        {
            return;
        }
        for (int i = 0; i < jsonArray.Length; i++)
        {
            JsonObject jsonObject3 = (JsonObject)jsonArray[i];
            // Only positive balances are copied: "0" is skipped, "12.5" is added as the string
            // "12.5" under its symbol.
            if (double.Parse(jsonObject3["available"].ToString()) > 0.0)
            {
                // Dictionary.Add throws on a duplicate key, so a symbol already in currBalances or
                // repeated in records aborts the loop with an exception.
                currBalances.Add(jsonObject3["symbol"].ToString(), jsonObject3["available"].ToString());
            }
        }
    }

    public bool IsQstsOrder(List<Position> sortedList, List<string> human)
    {
        return false;
    }

    public string GetId(string clId)
    {
        // Returns an empty string for an HTTP failure or a false result; a missing matchResults
        // object or unparsable JSON throws instead.
        string text;
        string text2 = "/api2/1/private/getOrder";
        string text3 = "{\"currency_pair\":\"" + clId + "\"}";
        SendRequest(text2, string.Empty, text3, "POST", out string resultBack, out HttpStatusCode status);
        if (status == HttpStatusCode.OK && resultBack != "error")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(resultBack);
            string resultFlag = jsonObject["result"].ToString();
            if (resultFlag != "true")
            {
                text = string.Empty;
            }
            else
            {
                JsonObject jsonObject2 = (JsonObject)jsonObject["matchResults"];
                if (jsonObject2["id"] == null)
                {
                    text = string.Empty;
                }
                else
                {
                    text = jsonObject2["id"].ToString();
                }
            }
        }
        else
        {
            Log("Error while willing to Get ID " + clId + "; Message : " + resultBack);
            text = string.Empty;
        }
        return text;
    }

    public string PostSignatureToEncrypt(string postMessage, double d, string symbol)
    {
        string resultText;
        string uri = GetBaseUrl();
        // Arguments go into fields that do not match their names: postMessage fills timestamp, d
        // fills currencyPair and symbol fills number.
        string text = "{\"timestamp\":\"" + postMessage + "\",\"currencyPair\":\"" + d.ToString("0.#####") + "\",\"tradeType\":\"0\",\"orderType\":\"2\",\"price\":\"skip\",\"number\":\"" + symbol + "\"}";
        SendRequest("/api2/1/private/triggerOrderList/newOrder", uri, text, "POST", out string resultBack, out HttpStatusCode status);
        if (status == HttpStatusCode.OK && resultBack != "error")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(resultBack);
            string resultFlag = jsonObject["result"].ToString();
            if (resultFlag != "true")
            {
                resultText = string.Empty;
            }
            else
            {
                JsonObject jsonObject2 = (JsonObject)jsonObject["matchResults"];
                // Unlike GetId, a missing id is not checked here and throws.
                resultText = jsonObject2["id"].ToString();
            }
        }
        else
        {
            Log("Error while willing to Post Signature " + postMessage + "; Message : " + resultBack);
            resultText = string.Empty;
        }
        return resultText;
    }

    public bool CheckConnection()
    {
        // Returns true without contacting the server and leaves the connection status untouched.
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Explicit implementations, reachable only through a GatewayBase reference; several names do
    /// not match their backing data, for example WorkThreadsCount is the ticker format argument and
    /// AccountBalance is the log list.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return GetSessionQualifier(); } set { SetSessionQualifier(value); } }
    int GatewayBase.UpdateStatusInterval { get { return GetRate(); } set { SetRate(value); } }
    string GatewayBase.PublicKey { get { return GetApiKey(); } set { SetApiKey(value); } }
    string GatewayBase.ApiSecret { get { return GetApiSecret(); } set { SetApiSecret(value); } }
    string GatewayBase.Passphrase { get { return GetUserId(); } set { SetUserId(value); } }
    int GatewayBase.WorkThreadsCount { get { return GetExchangeFeeRatePos(); } set { SetExchangeFeeRatePos(value); } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return IsOrdersConfirmed(); } set { SetOrdersConfirmed(value); } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return GetConnectionStatus(); } set { SetConnectionStatus(value); } }
    ItemList GatewayBase.Instruments { get { return GetInstrumentList(); } set { SetInstrumentList(value); } }
    List<string> GatewayBase.AccountBalance { get { return GetLogEntriesList(); } set { SetLogEntriesList(value); } }

    /// <summary>
    /// This class never raises MyConfirmOrderResponseCalled; quote updates come from GetBbo, and
    /// order updates from PlaceOrder, CancelOrder and ConfirmOrders.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { MyConfirmOrderResponseCalled += value; } remove { MyConfirmOrderResponseCalled -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { MyConnectAndGetPricingCalled += value; } remove { MyConnectAndGetPricingCalled -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { MyConfirmOrderStatusCalled += value; } remove { MyConfirmOrderStatusCalled -= value; } }

    /// <summary>
    /// Callers must use this before the other members, since it creates the lists and the limiter.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { GetBbo(); }
    bool GatewayBase.StartTradeConnect() { return CheckConnection(); }
    void GatewayBase.UpdateOrderStatus() { ConfirmOrders(); }
    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
    /// <summary>
    /// Fills the settings dictionary with positive balances rather than subscribing to anything.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { PrintTxnSummary(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetId(key); }
    /// <summary>
    /// Passes asset, amount and destination positionally, so they reach the request as timestamp,
    /// currencyPair and number.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return PostSignatureToEncrypt(asset, amount, destination); }

    #endregion
}
