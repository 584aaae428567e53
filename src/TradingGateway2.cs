using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// Gateway to the exchange's REST interface. InitializeValues must run before any other call,
/// because it creates the rate gate, the log list and the open order list that the other methods
/// use.
/// </summary>
internal sealed class TradingGateway2 : GatewayBase
{
    // Fields
    public RateGate RequestGate;

    public object SyncRoot = new object();

    /// <summary>
    /// Unix epoch, the base for the millisecond nonce.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);

    private ulong lastNonce = 0L;

    private Dictionary<string, string> feeFormats = new Dictionary<string, string>();

    // Properties
    public SessionQualifier SessionQualifier { get; set; }

    public string SessionName
    {
        get
        {
            return "Crypto";
        }

        set
        {
        }
    }

    public string APIKey { get; set; }

    public string SecretKey { get; set; }

    public string KrakenPrivateKey { get; set; }

    public int LogLevel { get; set; }

    public bool TestMode { get; set; }

    public int RateLimit { get; set; }

    public ConnectionStatus ConnectionStatus { get; set; }

    public string StatusText { get; set; }

    public ItemList LogTrace { get; set; }

    public List<string> DisabledPairs { get; set; }

    public List<Order> OpenOrders { get; set; }

    /// <summary>
    /// Each read gives the milliseconds since 1970 in UTC, for example 1.7e12 for a date in 2023.
    /// Two reads within the same millisecond give the same value, so nonces rise but are not always
    /// distinct.
    /// </summary>
    public string Nonce
    {
        get
        {
            lastNonce = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
            return lastNonce.ToString();
        }

        set
        {
        }
    }

    // Events
    public event QuoteHandler OnQuoteReceived;

    public event OrderUpdatedHandler OnOrderUpdated;

    public event StatusChangedHandler OnStatusChanged;

    // Methods
    public void AddLogEntry(string message)
    {
        // The newest entry goes first. Errors are swallowed, for example when DisabledPairs is still
        // null because InitializeValues has not run, so logging never breaks a trading call.
        try
        {
            string str = DateTime.Now.ToString("dd/MMM/yyyy hh:mm:ss");
            this.DisabledPairs.Insert(0, str + " : " + message);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The rate gate is disposed only on the explicit path. From the finalizer it may already be
    /// finalized, so there the reference is just dropped.
    /// </summary>
    protected void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (RequestGate != null)
            {
                RequestGate.Dispose();
            }
        }
        RequestGate = null;
    }

    ~TradingGateway2()
    {
        Dispose(false);
    }

    /// <summary>
    /// Resets the status and creates a gate that lets one request through per RateLimit
    /// milliseconds. A RateLimit of 0 lets requests through without spacing. Existing log and
    /// disabled pair lists are kept, but open orders are always cleared.
    /// </summary>
    public void InitializeValues()
    {
        ConnectionStatus = ConnectionStatus.DISCONNECTED;
        RequestGate = new RateGate(1, TimeSpan.FromMilliseconds((double)RateLimit));
        if (LogTrace == null)
        {
            LogTrace = new ItemList();
        }
        if (DisabledPairs == null)
        {
            DisabledPairs = new List<string>();
        }
        OpenOrders = new List<Order>();
    }

    /// <summary>
    /// Builds a quantity format string per currency from its trade fee. Any failure, including a
    /// malformed reply, is swallowed and leaves whatever entries were already loaded.
    /// </summary>
    private void GetFees()
    {
        try
        {
            string responseXml;
            HttpStatusCode statuscode;
            string statusResponse;
            Hashing.SendHttpRequest(StringTable.Get(-473044551), string.Empty, null, "POST", string.Empty, "TradeClient", out responseXml, out statuscode, out statusResponse, string.Empty);
            if (statuscode == HttpStatusCode.OK && responseXml != "error")
            {
                JsonObject jsonObject3 = (JsonObject)JsonConvert.Import(responseXml);
                JsonArray jsonArray = (JsonArray)jsonObject3["data"];
                for (int num2 = 0; num2 < jsonArray.Length; num2++)
                {
                    JsonObject jsonObject = (JsonObject)jsonArray[num2];
                    string text2 = jsonObject["currency"].ToString();
                    JsonArray jsonArray2 = (JsonArray)jsonObject["markets"];
                    for (int num = 0; num < jsonArray2.Length; num++)
                    {
                        JsonObject jsonObject2 = (JsonObject)jsonArray2[num];
                        if (jsonObject2["type"].ToString() != "Trade")
                        {
                            continue;
                        }
                        // The format's decimals are taken from where the first '1' sits in the fee
                        // text. For "0.001" the index is 4, which gives "0.000", three decimals.
                        // If there is no '1', or it is at index 0 or 1, the result is "0", whole
                        // units only.
                        string text = jsonObject2["trade_fee"].ToString();
                        int num3 = text.IndexOf('1');
                        if (num3 < 2)
                        {
                            text = "0";
                        }
                        else
                        {
                            text = "0." + new string('0', num3 - 1);
                        }
                        // Add throws on a repeated currency. The catch then ends loading, so later
                        // currencies get no entry.
                        feeFormats.Add(text2, text);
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

    public void Logon()
    {
    }

    /// <summary>
    /// The query is signed with HMAC-SHA256 using the secret key. The bytes become uppercase hex
    /// with the dashes removed and are sent as the signature parameter. The API key goes in a
    /// header.
    /// </summary>
    public void SendRequest(string baseUrl, string requestContent, string path, string method, out string response, out HttpStatusCode statuscode)
    {
        HttpWebRequest httpWebRequest = null;
        response = string.Empty;
        try
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string url = baseUrl + path;
            // A fresh nonce is always appended to the signed text, even when the path already has
            // one. A null path signs only the nonce.
            if (path != null)
            {
                path += "&nonce=" + Nonce;
            }
            else
            {
                path = "nonce=" + Nonce;
            }
            byte[] bytes = Hashing.HmacSha256Bytes(Encoding.UTF8.GetBytes(path), Encoding.UTF8.GetBytes(SecretKey));
            string text = BitConverter.ToString(bytes).Replace("-", string.Empty);
            // The final address is baseUrl plus the signed query. url from the line above is
            // replaced here.
            url = baseUrl + "?" + path + "&signature=" + text;
            httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.UserAgent = "TradeClient";
            httpWebRequest.Method = method;
            httpWebRequest.Proxy = null;
            httpWebRequest.Headers.Add("X-BFX-APIKEY", APIKey);
        }
        catch (Exception)
        {
            statuscode = HttpStatusCode.ExpectationFailed;
            response = "Couldn't create web request.";
        }
        // If building the request failed, httpWebRequest is null. The call below then throws and
        // is caught by the general handler, which sets ExpectationFailed and the exception
        // message.
        try
        {
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream responseStream = httpWebResponse.GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream);
            response = streamReader.ReadToEnd();
            responseStream.Close();
            httpWebResponse.Close();
            statuscode = HttpStatusCode.OK;
        }
        catch (WebException ex)
        {
            // On HTTP errors the server's body and real status code are returned, so callers can
            // log the exchange's own message.
            if (ex.Response != null)
            {
                StreamReader streamReader2 = new StreamReader(ex.Response.GetResponseStream());
                string text2 = streamReader2.ReadToEnd();
                streamReader2.Close();
                ex.Response.Close();
                statuscode = ((HttpWebResponse)ex.Response).StatusCode;
                response = text2;
            }
            else
            {
                statuscode = HttpStatusCode.ExpectationFailed;
                response = ex.Message;
            }
        }
        catch (Exception ex2)
        {
            statuscode = HttpStatusCode.ExpectationFailed;
            response = ex2.Message;
        }
    }

    /// <summary>
    /// Polls every open order and sorts the reply into filled, partially filled, cancelled or
    /// rejected. Orders with a failed query are skipped until the next poll.
    /// </summary>
    public void OrdersRefresh()
    {
        try
        {
            if (OpenOrders.Count < 1)
            {
                return;
            }
            string path = null;
            for (int num = 0; num < OpenOrders.Count; num++)
            {
                Order order = OpenOrders[num];
                string text = "orders";
                string url = SessionName + text;
                path = "symbol=" + order.Venue.ToUpper() + "&order_id=" + order.Account + string.Format("&nonce={0}", 59000);
                string text2 = string.Empty;
                HttpStatusCode statuscode = HttpStatusCode.NotFound;
                SendRequest(url, string.Empty, path, "POST", out text2, out statuscode);
                if (!(statuscode == HttpStatusCode.OK && text2 != "error"))
                {
                    continue;
                }
                // Stops the whole pass if the order was removed elsewhere while the request was in
                // flight.
                if (OpenOrders.IndexOf(order) < 0)
                {
                    return;
                }
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(text2);
                string text3 = jsonObject["is_live"].ToString();
                double num2 = double.Parse(jsonObject["executed_amount"].ToString());
                // An is_live value of "false" means the order is done. Any other value goes to the
                // partial, cancel and reject checks.
                if (text3 == "false")
                {
                    // The fill price is the volume-weighted average of the trades. For 1 at 100
                    // and 3 at 104 it is (100 + 312) / 4 = 103. Zero total volume gives 0.
                    JsonArray jsonArray = (JsonArray)jsonObject["trades"];
                    if (jsonArray != null)
                    {
                        double num3 = 0.0;
                        double num4 = 0.0;
                        for (int num5 = 0; num5 < jsonArray.Count; num5++)
                        {
                            double num6 = double.Parse(((JsonObject)jsonArray[num5])["price"].ToString());
                            double num7 = double.Parse(((JsonObject)jsonArray[num5])["amount"].ToString());
                            double num8 = double.Parse(((JsonObject)jsonArray[num5])["fee_amount"].ToString());
                            string priceCurrency = ((JsonObject)jsonArray[num5])["fee_currency"].ToString();
                            // When the fee is charged in another currency than the one returned
                            // here, the fee is taken off the traded amount before averaging.
                            if (priceCurrency != StringTable.Get(-473039426))
                            {
                                num7 -= num8;
                            }
                            num3 += num6 * num7;
                            num4 += num7;
                        }
                        order.FillPrice = ((num4 != 0.0) ? (num3 / num4) : 0.0);
                    }
                    else
                    {
                        order.FillPrice = double.Parse(jsonObject["price"].ToString());
                    }

                    order.Status = ordStatus.FILLED;
                    AddLogEntry(string.Format("Order {0} has been successfully filled with size: {1} -> {2}", order.Account, order.FillPrice.ToString("0.00000000"), text2));
                    OnOrderUpdated?.Invoke(this, order);
                    RemoveOrderAt(OpenOrders.IndexOf(order));
                    num = 0;
                }
                else
                {
                    // Swap holds the executed amount already reported. Only growth beyond it
                    // raises a partial fill event, for the difference. With 0.5 executed and Swap
                    // at 0.2, the child order carries 0.3, and Swap becomes 0.5.
                    if (num2 > order.Swap)
                    {
                        double num9 = 0.0;
                        double num10 = num2;
                        JsonArray jsonArray2 = (JsonArray)jsonObject["trades"];
                        if (jsonArray2 != null)
                        {
                            for (int num11 = 0; num11 < jsonArray2.Count; num11++)
                            {
                                double num12 = double.Parse(((JsonObject)jsonArray2[num11])["price"].ToString());
                                double num13 = double.Parse(((JsonObject)jsonArray2[num11])["amount"].ToString());
                                num9 += num12 * num13;
                            }
                            // Here the sum of price times amount is divided by executed_amount and
                            // not by the sum of trade amounts.
                            order.FillPrice = ((num10 != 0.0) ? (num9 / num10) : 0.0);
                        }
                        else
                        {
                            order.FillPrice = double.Parse(jsonObject["price"].ToString());
                        }
                        double qEntMinusSentQty = order.Quantity - num2;
                        // A copy is reported, so the tracked order keeps its full quantity and its
                        // own status.
                        Order order2 = new Order(order);
                        order2.Status = ordStatus.PARTIALY_FILLED;
                        order2.Quantity = num2 - order.Swap;
                        order2.FillPrice = order.FillPrice;
                        order.Attempts = order.Attempts + 1;
                        order.Swap = num2;
                        AddLogEntry(string.Format("Order {0} has been partialy filled with new size : Remains {1} filled from {2} ReceivedQty {3} Remains qty {4}", new object[]
                        {
                            order2.Quantity.ToString("0.00000000"),
                            order.Quantity.ToString("0.00000000"),
                            order.Account,
                            order2.FillPrice.ToString("0.00000000"),
                            qEntMinusSentQty.ToString("0.00000000")
                        }));
                        OnOrderUpdated?.Invoke(this, order2);
                    }
                    if (text3 == "null" || text3 == "null!")
                    {
                        AddLogEntry(string.Format("Order {0} has been sucessfully canceled : {1}", order.Account, text2));
                        order.Status = ordStatus.CANCELED;
                        OnOrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(OpenOrders.IndexOf(order));
                        num = 0;
                    }
                    if (text3 == "always")
                    {
                        AddLogEntry(string.Format("Order {0} has been rejected on cancel : {1}", order.Account, text2));
                        order.Status = ordStatus.REJECTED;
                        OnOrderUpdated?.Invoke(this, order);
                        RemoveOrderAt(OpenOrders.IndexOf(order));
                        num = 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AddLogEntry("Error in order refresh : " + ex.StackTrace);
        }
    }

    public bool CanAmendOrder(Order order)
    {
        return false;
    }

    public bool CanCancelOrder(Order order)
    {
        return false;
    }

    /// <summary>
    /// Sends a market or limit order. An order that fills at once is reported FILLED. One with no
    /// trades is reported OPENED, and a copy is kept in OpenOrders for polling.
    /// </summary>
    public bool SendNewOrder(Order order)
    {
        bool result;
        AddLogEntry("Received Market Order " + order.ToString());
        string text = "orders";
        // A nonzero Rank sends the order to the multi-order endpoint.
        if (order.Rank != 0)
        {
            text = "multi-order";
        }
        string url = SessionName + text;
        string str = (order.Side == ordSide.SELL) ? "sell" : "buy";
        if (order.Symbol == string.Empty)
        {
            // An empty symbol gets the tick count so the order still has an identifier.
            order.Symbol = Environment.TickCount.ToString();
        }
        string text2 = StringTable.Get(-473045768);
        string str2 = "market";
        double orderPrice = order.RequestedPrice;
        string text4 = orderPrice.ToString("0.00000000");
        string str3 = "false";
        // A venue with no loaded fee format throws KeyNotFoundException here. The catch keeps the
        // default format.
        try
        {
            if (this.feeFormats[order.Venue.ToUpper()] != null)
            {
                text2 = this.feeFormats[order.Venue.ToUpper()];
            }
        }
        catch
        {
        }
        double orderQuantity = order.Quantity;
        // The quantity is rounded to the venue's fee-based precision. With "0.000", 1.23456
        // becomes "1.235".
        string text3 = orderQuantity.ToString(text2);
        if (order.OrderType == ordType.LIMIT)
        {
            str2 = "limit";
            orderPrice = order.LimitPrice;
            // Limit prices keep up to eight decimals, and trailing zeros are dropped.
            text4 = orderPrice.ToString("0.########");
            // Only FOK sets is_postonly to true. IOC and all other values send false.
            if (order.TimeInForce == ordTimeInForce.FOK)
            {
                str3 = "true";
            }
            if (order.TimeInForce == ordTimeInForce.IOC)
            {
                str3 = "false";
            }
        }
        string path = string.Concat(new string[]
        {
            "symbol=",
            order.Venue.ToUpper(),
            "&side=",
            str,
            "&type=",
            str2,
            "&amount=",
            text3,
            order.OrderType == ordType.LIMIT ? ("&is_postonly=" + str3) : string.Empty,
            order.OrderType == ordType.LIMIT ? ("&price=" + text4) : string.Empty,
            StringTable.Get(-473045675),
            string.Format("&nonce={0}", 59000)
        });
        AddLogEntry("Content to be sent for market order : " + path);
        string responseXml;
        HttpStatusCode statuscode;
        SendRequest(url, text, path, "GET", out responseXml, out statuscode);
        if (statuscode == HttpStatusCode.OK && responseXml != "error")
        {
            AddLogEntry("Response to market order : " + responseXml);
            try
            {
                JsonObject jsonObject = (JsonObject)JsonConvert.Import(responseXml);
                order.Account = jsonObject["order_id"].ToString();
                string left = jsonObject["is_live"].ToString();
                JsonArray jsonArray = (JsonArray)jsonObject["trades"];
                if (jsonArray != null && jsonArray.Count > 0)
                {
                    // Trades together with a live order are treated as a rejection, not as a
                    // partial fill.
                    if (left == "false")
                    {
                        double num2 = 0.0;
                        double num3 = 0.0;
                        for (int num = 0; num < jsonArray.Count; num++)
                        {
                            double num4 = double.Parse(((JsonObject)jsonArray[num])["price"].ToString());
                            double num5 = double.Parse(((JsonObject)jsonArray[num])["amount"].ToString());
                            num2 += num4 * num5;
                            num3 += num5;
                        }
                        order.FillPrice = ((num3 != 0.0) ? (num2 / num3) : 0.0);
                        order.Status = ordStatus.FILLED;
                        AddLogEntry(string.Format("Order {0} has been successfully filled with size: {1}", order.Account, order.FillPrice.ToString("0.00000000")));
                        OnOrderUpdated?.Invoke(this, order);
                    }
                    else
                    {
                        order.Status = ordStatus.REJECTED;
                        OnOrderUpdated?.Invoke(this, order);
                        AddLogEntry(string.Format("Market Order {0} has has been rejected : ", string.Empty));
                        return false;
                    }
                }
                else
                {
                    AddLogEntry(string.Format("Order {0} has been successfuly opened", order.Account));
                    order.Status = ordStatus.OPENED;
                    OnOrderUpdated?.Invoke(this, order);
                    // A copy is stored, so later changes the caller makes to its own order do not
                    // affect polling.
                    OpenOrders.Add(new Order(order));
                }
                result = true;
            }
            catch (Exception ex)
            {
                AddLogEntry("Error : " + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                OnOrderUpdated?.Invoke(this, order);
                result = false;
            }
        }
        else
        {
            order.Note = responseXml;
            order.Status = ordStatus.REJECTED;
            OnOrderUpdated?.Invoke(this, order);
            AddLogEntry(string.Format("Error while sending order, {0} -> {1}", statuscode.ToString(), responseXml));
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Looks up the venue from the tracked order and marks it IsHedged. A success here leaves the
    /// status unchanged, and the cancel is reported later when OrdersRefresh sees it. If no tracked
    /// order matches, the caller's Venue is used as it is.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        string text = null;
        AddLogEntry("Received Cancel Order " + order.Account);
        for (int num = 0; num < OpenOrders.Count; num++)
        {
            if (OpenOrders[num].Account == order.Account)
            {
                order.Venue = OpenOrders[num].Venue;
                OpenOrders[num].IsHedged = true;
            }
        }
        string url = "orders";
        string requestContent = SessionName + url;
        text = "symbol=" + order.Venue.ToUpper() + "&order_id=" + order.Account + string.Format("&nonce={0}", 59000);
        AddLogEntry("Content to be sent for market order : " + text);
        string text2;
        HttpStatusCode statuscode;
        SendRequest(requestContent, string.Empty, text, "POST", out text2, out statuscode);
        bool result;
        if (statuscode == HttpStatusCode.OK && text2 != "error")
        {
            AddLogEntry(string.Format("Order {0} canceled  : {1}", order.Account, text2));
            result = true;
        }
        else
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            OnOrderUpdated?.Invoke(this, order);
            AddLogEntry(string.Format("Error while canceling order {0}->  {1} -> {2}", order.Account, statuscode.ToString(), text2));
            result = false;
        }
        return result;
    }

    public void OnOrdersHeartbeating(List<string> symbols, Dictionary<string, string> values)
    {
    }

    public bool OnMassOrder(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Returns the deposit address when the reply's success flag is true, otherwise an empty
    /// string. A parse failure throws to the caller.
    /// </summary>
    public string GetSymbolTransfer(string symbol)
    {
        string responseXml = null;
        string url = "account_fees";
        string requestContent = SessionName + url;
        string path = "symbol=" + symbol + "&nonce=" + 59000;
        HttpStatusCode statuscode;
        SendRequest(requestContent, string.Empty, path, "POST", out responseXml, out statuscode);
        if (statuscode == HttpStatusCode.OK && responseXml != "error")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(responseXml);
            if (bool.Parse(jsonObject["success"].ToString()))
            {
                return jsonObject["address"].ToString();
            }
        }
        else
        {
            AddLogEntry("Error on deposit address query for " + symbol + ". " + responseXml);
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns the identifier field from a successful withdrawal reply, or an empty string. The
    /// failure reason is logged together with the symbol.
    /// </summary>
    public string RequestFundingAddress(string symbol, double amount, string address)
    {
        string response;
        string text = StringTable.Get(-473045589);
        string url = SessionName + text;
        string path = string.Concat(new string[]
        {
            "symbol=",
            symbol,
            StringTable.Get(-473044703),
            address,
            StringTable.Get(-473044663),
            amount.ToString(StringTable.Get(-473044680)),
            StringTable.Get(-473045620)
        });
        HttpStatusCode statuscode;
        SendRequest(url, string.Empty, path, "GET", out response, out statuscode);
        if (statuscode == HttpStatusCode.OK && response != "error")
        {
            JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
            if (bool.Parse(jsonObject["success"].ToString()))
            {
                string result = jsonObject[StringTable.Get(-473046447)].ToString();
                AddLogEntry(StringTable.Get(-473046458) + result);
                return result;
            }
            AddLogEntry(StringTable.Get(-473044493) + symbol + ". " + jsonObject[StringTable.Get(-473042885)].ToString());
        }
        else
        {
            AddLogEntry(StringTable.Get(-473044493) + symbol + ". " + response);
        }
        return string.Empty;
    }

    /// <summary>
    /// Loads fee precisions, then always reports success, even if fee loading failed.
    /// </summary>
    public bool Connect()
    {
        GetFees();
        return true;
    }

    #region GatewayBase

    int GatewayBase.UpdateStatusInterval { get { return RateLimit; } set { RateLimit = value; } }
    string GatewayBase.PublicKey { get { return APIKey; } set { APIKey = value; } }
    string GatewayBase.ApiSecret { get { return SecretKey; } set { SecretKey = value; } }
    string GatewayBase.Passphrase { get { return KrakenPrivateKey; } set { KrakenPrivateKey = value; } }
    int GatewayBase.WorkThreadsCount { get { return LogLevel; } set { LogLevel = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return TestMode; } set { TestMode = value; } }
    ItemList GatewayBase.Instruments { get { return LogTrace; } set { LogTrace = value; } }
    List<string> GatewayBase.AccountBalance { get { return DisabledPairs; } set { DisabledPairs = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { OnStatusChanged += value; } remove { OnStatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { OnQuoteReceived += value; } remove { OnQuoteReceived -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OnOrderUpdated += value; } remove { OnOrderUpdated -= value; } }

    void GatewayBase.CreateWorkObject() { InitializeValues(); }
    void GatewayBase.RefreshQuotes() { Logon(); }
    bool GatewayBase.StartTradeConnect() { return Connect(); }
    void GatewayBase.UpdateOrderStatus() { OrdersRefresh(); }
    bool GatewayBase.SendOrder(Order order) { return SendNewOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { OnOrdersHeartbeating(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetSymbolTransfer(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return RequestFundingAddress(asset, amount, destination); }

    #endregion
}
