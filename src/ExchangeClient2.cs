/*
 * Sends orders to an exchange's REST interface and keeps their state current. SendRequest signs
 * each call: it merges auth fields with the request parameters, sorts them, hashes them with
 * HMAC-SHA256 under ApiSecret and appends the result as the "sign" parameter. startConnection
 * fills dicOrderLevel, which sendOrder and getOpenOrderList use to pick an endpoint per market.
 * sendOrder adds each accepted order to orderList; getOpenOrderList polls those orders, reports
 * fills and cancels through newPartialFillEvent, and drops finished ones. Hosts call in through
 * the explicit GatewayBase members at the end, and CreateWorkObject must run first because it
 * creates orderList and the log queue.
 */
using System;
using System.Collections.Generic;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using System.Reflection;
using FXCommonObjects;
using PennedObjects.RateLimiting;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Web;

internal sealed class ExchangeClient2 : GatewayBase
{
    /// <summary>
    /// ReadIniFunc can replace apiHost with a value from the settings file, and SendRequest puts
    /// apiHost into the signed text. endpoint is the base of every signed request URL.
    /// </summary>
    private string apiHost = "YOUR_API_HOST", endpoint = Config.Address("ExchangeClient2.endpoint", "https://api.hotbit.io");
    // Session Qualifier
    public SessionQualifier SessionQualifier { get; set; }
    /// <summary>
    /// The setter discards its value, so only Config or ReadIniFunc can change the base URL.
    /// </summary>
    public string BaseUrl { get { return endpoint; } set { } }
    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }
    public string AccountId { get; set; }
    public int HeartBeatInterval { get; set; }
    public bool SSLEnable { get; set; } = false;
    public int SocketUseSSL { get; set; }
    public ConnectionStatus LogonStatus { get; set; }
    public string ListenKey { get; set; }
    // Log file queue
    public readonly object syncLock = new object();
    /// <summary>
    /// Hosts reach statusEventLog as GatewayBase.Instruments and statusEventQueue as
    /// GatewayBase.AccountBalance.
    /// </summary>
    public ItemList statusEventLog { get; set; }
    public List<string> statusEventQueue { get; set; }
    /// <summary>
    /// ExchangeAdapter creates it and Close disposes it.
    /// </summary>
    public RateGate RateLimiter;
    /// <summary>
    /// Holds the orders that sendOrder accepted, keyed in practice by Account, which holds the
    /// exchange's order id. getOpenOrderList removes an order once it is filled or cancelled.
    /// </summary>
    public List<Order> orderList { get; set; }
    public event QuoteHandler newQuoteEvent = null;
    public event OrderUpdatedHandler newPartialFillEvent = null;
    public event StatusChangedHandler orderStatusEvent = null;
    /// <summary>
    /// Unix epoch, the reference point for Nonce.
    /// </summary>
    DateTime dtRef = new DateTime(1970, 1, 1);
    ulong epochMs = 0;
    /// <summary>
    /// Maps market name to an order level string, filled by startConnection. A market whose value
    /// is "Level 3" gets a different path in sendOrder and getOpenOrderList.
    /// </summary>
    private Dictionary<string, string> dicOrderLevel = new Dictionary<string, string>();
    int fnInit = 0;

    /// <summary>
    /// Runs at the start of startConnection so that BaseUrl reflects the settings file before any
    /// request is made.
    /// </summary>
    private void ReadIniFunc()
    {
        endpoint = Config.Address("ExchangeClient2.endpoint", "https://api.hotbit.io");
        // Override the default string or int variables
        string strPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ExchangeSetting.ini";
        if (File.Exists(strPath))
        {
            var varLines = File.ReadAllLines(strPath);
            if (varLines.Any(x => x.StartsWith("SenderCompID=")))
            {
                apiHost = varLines.FirstOrDefault(x => x.StartsWith("SenderCompID=")).Split('=')[1];
                endpoint = "https://" + apiHost;
            }
        }
    }

    /// <summary>
    /// Times are local. Each entry is inserted at index 0, so statusEventQueue reads newest first.
    /// It throws if statusEventQueue is null, which is its state until ExchangeAdapter has run or a
    /// host has assigned it.
    /// </summary>
    public void WriteLog(string statusEvent)
    {
        string strEventTime = DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff");
        statusEventQueue.Insert(0, strEventTime + " - " + statusEvent);
    }

    /// <summary>
    /// Disposes the rate gate now and suppresses the finalizer, which would otherwise call
    /// Dispose(false) later.
    /// </summary>
    public void Close()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the disposing path calls RateLimiter.Dispose. The finalizer path just drops the
    /// reference, because another finalizable object must not be touched during finalization.
    /// </summary>
    protected void Dispose(bool disposing)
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
    ~ExchangeClient2()
    {
        Dispose(false);
    }

    /// <summary>
    /// Recomputed on every read as whole milliseconds since the Unix epoch in UTC, and cached in
    /// epochMs; for example, 1.5 s after the epoch gives "1500". The setter ignores its value.
    /// </summary>
    public string Nonce { get { 
            epochMs = (ulong)(DateTime.UtcNow - dtRef).TotalMilliseconds;
            return epochMs.ToString(); 
        } 
        set { } }

    /// <summary>
    /// Reached via GatewayBase.CreateWorkObject. The log containers are created only if a host has
    /// not already assigned them, but orderList is replaced on every call, which forgets any orders
    /// tracked before.
    /// </summary>
    public void ExchangeAdapter()
    {
        LogonStatus = ConnectionStatus.DISCONNECTED;
        // The gate allows one call per period, and the period is the numeric value of
        // ConnectionStatus.DISCONNECTED taken as milliseconds.
        RateLimiter = new RateGate(1, TimeSpan.FromMilliseconds((double)LogonStatus));

        if (statusEventLog == null)
        {
            statusEventLog = new ItemList();
        }
        if (statusEventQueue == null)
        {
            statusEventQueue = new List<string>();
        }
        orderList = new List<Order>();
    }

    /// <summary>
    /// Exceptions are swallowed, so an index of -1 from IndexOf on an order no longer in the list,
    /// or any out-of-range index, leaves the list unchanged without an error.
    /// </summary>
    public void RemoveOrderAt(int nIndex)
    {
        lock (syncLock)
        {
            try
            {
                orderList.RemoveAt(nIndex);
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Intentionally empty; GatewayBase.RefreshQuotes lands here.
    /// </summary>
    public void Reset()
    {
    }

    /// <summary>
    /// Builds the auth part of the query from ApiKey, the fixed value 2 and the current UTC time,
    /// using format strings from StringTable. The time changes on every call, so every signature
    /// differs.
    /// </summary>
    private string getTimestamp()
    {
        string strQuery = string.Format(StringTable.ye(-473059502), ApiKey, StringTable.ye(-473059577), 2,
            DateTime.UtcNow.ToString(StringTable.ye(-473059340)));

        return strQuery;
    }

    /// <summary>
    /// Puts the query into canonical form: it splits on '&amp;', then on '=' taking the first part
    /// as key and the last as value, and URL-encodes each value. The SortedDictionary then emits
    /// the pairs in key order, so "b=2&amp;a=x/y" becomes "a=x%2Fy&amp;b=2". A repeated key makes
    /// Add throw, and SendRequest turns that into "Connection failed".
    /// </summary>
    private string TimestampParametersSort(string parameters)
    {
        StringBuilder query = new StringBuilder();
        SortedDictionary<string, string> dict;
        string[] para = parameters.Split('&');
        dict = new SortedDictionary<string, string>();
        foreach (string p in para)
        {
            string[] str = p.Split('=');
            dict.Add(str.First(), UrlEncodeUpper(str.Last()));
        }

        foreach (KeyValuePair<string, string> d in dict)
            query.Append(d.Key).Append('=').Append(d.Value).Append('&');
        string strQuery = query.ToString().TrimEnd('&');

        return strQuery;
    }

    /// <summary>
    /// Encodes one character at a time. Where HttpUtility yields a %XX sequence, its hex is
    /// upper-cased ('/' gives "%2F"). Where the encoding is a single character, the original
    /// character is kept, so a space passes through as a space rather than '+'.
    /// </summary>
    public string UrlEncodeUpper(string s)
    {
        StringBuilder encoded = new StringBuilder();
        foreach (char symbol in s)
        {
            if (HttpUtility.UrlEncode(symbol.ToString(), Encoding.UTF8).Length > 1)
            {
                encoded.Append(HttpUtility.UrlEncode(symbol.ToString(), Encoding.UTF8).ToUpper());
            }
            else
            {
                encoded.Append(symbol);
            }
        }

        return encoded.ToString();
    }

    /// <summary>
    /// Returns the HMAC-SHA256 of the UTF-8 text, keyed by the UTF-8 bytes of key, as Base64. A
    /// null key throws from Encoding.GetBytes.
    /// </summary>
    private static string BytesToString(string text, string key)
    {
        using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
        {
            byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(text));

            return Convert.ToBase64String(hashBytes);
        }
    }

    /// <summary>
    /// The text to sign is the upper-cased method, the second and third arguments, and then the
    /// parameters, with a newline after each of the first three. SendRequest passes apiHost as the
    /// second argument and the request path as the third.
    /// </summary>
    private string SignQuery(string httpOper, string pathUrl, string body, string parameters)
    {
        string sign = string.Empty;

        StringBuilder queryBulder = new StringBuilder();
        queryBulder.Append(httpOper.ToString().ToUpper()).Append('\n')
            .Append(pathUrl).Append('\n')
            .Append(body).Append('\n');

        List<string> sArray = new List<string>();
        string[] split = parameters.Split('&');
        sArray = new List<string>();
        foreach (string i in split)
        {
            sArray.Add(i);
        }

        // Re-sorts whole "key=value" strings with string.CompareTo, a culture-aware comparison.
        // The result can differ from the key order TimestampParametersSort produced, and the
        // server must rebuild the same order for the signature to match.
        sArray.Sort((a, b) => a.CompareTo(b));
        foreach (string i in sArray)
        {
            queryBulder.Append(i).Append('&');
        }

        sign = queryBulder.ToString().TrimEnd('&');
        sign = BytesToString(sign, ApiSecret);

        // Base64 output can contain '+', '/' and '=', which would break a query string. Here they
        // become %2B, %2F and %3D.
        string strUrlEncode = UrlEncodeUpper(sign);

        return strUrlEncode;
    }
    
    /// <summary>
    /// Result conventions: OK with the body on success; the server's own status and body on an HTTP
    /// error; ExpectationFailed with a message when there is no response or setup fails. The url
    /// argument is not read; the address is BaseUrl plus pathUrl.
    /// </summary>
    public void SendRequest(string url, string pathUrl, string body, string httpOper, out string receivedata, out HttpStatusCode HttpStatus)
    {
        HttpWebRequest req = null;
        string strQueryString;
        try
        {
            // These ServicePointManager settings are process-wide and apply to every later
            // HttpWebRequest in the application, not just this one.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // For GET, the body parameters join the signed query string. For POST, only the auth
            // fields are signed, and the body is sent separately in the request stream.
            strQueryString = TimestampParametersSort(getTimestamp() + (httpOper == "GET" ? body : string.Empty));
            string signature = this.SignQuery(httpOper, apiHost, pathUrl, strQueryString);
            // The signature is appended after sorting and signing, so it is not part of its own
            // signed text.
            strQueryString = strQueryString + "&sign=" + signature;
            string baseUrl = BaseUrl + pathUrl + "?" + strQueryString;

            req = (HttpWebRequest)WebRequest.Create(baseUrl);

            req.UserAgent = "Example Trading Client";
            if (httpOper == "GET")
            {
                req.ContentType = "application/x-www-form-urlencoded";
            }
            else
            {
                req.ContentType = "application/json; charset=UTF-8";
            }

            req.Method = httpOper;
            // A reply that does not come within 100 s fails the request instead of blocking.
            req.Timeout = 100000;
            // A null proxy makes the request bypass the system default proxy.
            req.Proxy = null;

        }
        catch (Exception)
        {
            HttpStatus = HttpStatusCode.ExpectationFailed;
            receivedata = "Connection failed";
            return;
        }



        try
        {
            // The request stream must be written before GetResponse. An empty POST body skips it,
            // so queryOrderLevelByMarket sends no content.
            if (httpOper == "POST" && body != string.Empty)
            {
                using (StreamWriter writer = new StreamWriter(req.GetRequestStream()))
                {
                    writer.Write(body);
                }
            }

            // GetResponse throws WebException for non-success statuses, so reaching the next lines
            // means HttpStatus can be reported as OK.
            HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            Stream resStream = res.GetResponseStream();
            StreamReader resReader = new StreamReader(resStream);

            receivedata = resReader.ReadToEnd();

            resStream.Close();
            res.Close();

            HttpStatus = HttpStatusCode.OK;
        }
        catch (WebException wex)
        {
            // A server error reply still carries a body, which is returned so callers can log the
            // exchange's message.
            if (wex.Response != null)
            {
                StreamReader resReader = new StreamReader(wex.Response.GetResponseStream());
                string responseData = resReader.ReadToEnd();
                HttpStatus = ((HttpWebResponse)wex.Response).StatusCode;
                receivedata = responseData;
                resReader.Close();
                wex.Response.Close();
            }
            else
            {
                HttpStatus = HttpStatusCode.ExpectationFailed;
                receivedata = wex.Message;
            }
        }
        catch (Exception ex)
        {
            HttpStatus = HttpStatusCode.ExpectationFailed;
            receivedata = ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds an order's fill picture from its deal list. Attempts becomes the number of deals
    /// and Balance the sum of price times amount. Swap holds the cumulative quantity already
    /// reported.
    /// </summary>
    private void getOpenOrderListInteral(Order pOrder)
    {
        JsonObject orderQ, order;
        Order newUpdateOrder;
        double tmpfillQty;
        string sResult = string.Empty;
        int i;
        double MakePrice, MakeAmount;
        string path = StringTable.ye(-473060334) + pOrder.Account + StringTable.ye(-473060342);
        sResult = string.Empty;
        HttpStatusCode HttpStatus = System.Net.HttpStatusCode.NotFound;
        SendRequest(string.Empty, path, string.Empty, "GET", out sResult, out HttpStatus);

        // "[]" is treated as a reply with no content.
        if (HttpStatus == System.Net.HttpStatusCode.OK && sResult != "[]")
        {
            orderQ = (JsonObject)JsonConvert.Import(sResult);
            string erc = orderQ["error"].ToString();
            if (erc == "null")
            {
                JsonArray deals = (JsonArray)orderQ["data"];
                tmpfillQty = 0; pOrder.Attempts = 0; pOrder.Balance = 0d;
                for (i = 0; i < deals.Length; i++)
                {
                    order = (JsonObject)deals[i];

                    MakePrice = order["deal_price"] == null ? 0 : double.Parse(order["deal_price"].ToString());
                    MakeAmount = order["deal_amount"] == null ? 0 : double.Parse(order["deal_amount"].ToString());
                    double MakeMoney = order["deal_money"] == null ? 0 : double.Parse(order["deal_money"].ToString());

                    // A deal without a usable price gets money divided by amount; for example,
                    // money 50 over amount 2 gives 25.
                    if (MakePrice < 0.00000001 && MakeAmount > 0)
                        MakePrice = MakeMoney / MakeAmount;

                    tmpfillQty += MakeAmount;
                    pOrder.Attempts = pOrder.Attempts + 1;

                    pOrder.Balance = pOrder.Balance + MakePrice * MakeAmount;

                    // Reports only when the running total passes what was last reported and is
                    // still short of the full quantity. With Quantity 10, Swap 3 and deals of 2
                    // then 3, the total 2 is skipped and the total 5 sets Swap to 5 and reports
                    // that deal's 3.
                    if (pOrder.Status != ordStatus.FILLED && tmpfillQty > pOrder.Swap && Math.Abs(tmpfillQty - pOrder.Quantity) > 0.000001)
                    {
                        pOrder.Swap = tmpfillQty;
                        newUpdateOrder = new Order(pOrder);
                        newUpdateOrder.Status = ordStatus.PARTIALY_FILLED;
                        newUpdateOrder.Quantity = MakeAmount;
                        newUpdateOrder.FillPrice = MakePrice;

                        WriteLog(string.Format("Partial order ( ID : {0}, Qty : {1}, CumQty : {2}, LastPx : {3}, LeavesQty : {4} ) detail : {5} ) ",
                                                           newUpdateOrder.Quantity.ToString(StringTable.ye(-473039827)),
                                                           pOrder.Quantity.ToString(StringTable.ye(-473039827)),
                                                           pOrder.Account,
                                                           newUpdateOrder.FillPrice.ToString("HH:mm:ss.fff"),
                                                           (pOrder.Quantity - pOrder.Swap).ToString(StringTable.ye(-473039827)),
                                                            sResult
                                                           )
                                            );

                        newPartialFillEvent?.Invoke(this, newUpdateOrder);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reached via GatewayBase.UpdateOrderStatus. For each tracked order it POSTs a status query
    /// and acts on status codes 4 to 7. Any exception ends the whole pass and is only logged.
    /// </summary>
    public void getOpenOrderList()
    {
        Order order;
        string sResult = string.Empty;


        try
        {

            if (orderList.Count < 1)
            {
                return;
            }

            for (int i = 0; i < orderList.Count; i++)
            {
                order = orderList[i];

                string path = "/api/v1/order_status";
                if (dicOrderLevel.ContainsKey(order.Venue))
                {
                    string strOrderLevel = dicOrderLevel[order.Venue];
                    if (strOrderLevel == "Level 3")
                    {
                        path = StringTable.ye(-473061223);
                    }
                }
                // Account holds the exchange order id that sendOrder stored from the reply.
                string body = "?market=" + order.Venue + "&order_id=" + order.Account + StringTable.ye(-473049625);

                sResult = string.Empty;

                HttpStatusCode HttpStatus = System.Net.HttpStatusCode.NotFound;

                SendRequest(string.Empty, path, body, "POST", out sResult, out HttpStatus);
                if (HttpStatus == System.Net.HttpStatusCode.OK && sResult != "[]")
                {
                    // If the order has left orderList by the time the reply arrives, the rest of
                    // the pass is abandoned.
                    if (this.orderList.IndexOf(order) < 0)
                    {
                        return;
                    }

                    JsonObject jsonObjectResult = (JsonObject)JsonConvert.Import(sResult);

                    string erc = jsonObjectResult["error"].ToString();
                    if (erc == "null")
                    {
                        JsonArray deals = (JsonArray)jsonObjectResult["data"];

                        JsonObject info = (JsonObject)deals[0];
                        // The status code comes from the "error" field of the first data entry,
                        // not from the top-level error.
                        int tmpmakeStatus = int.Parse(info["error"].ToString());

                        string statusString = "None ";

                        if (tmpmakeStatus == 4) statusString = "Not Deal ";
                        if (tmpmakeStatus == 5) statusString = "Be Partially Deal ";
                        if (tmpmakeStatus == 6) statusString = "Completely Deal ";
                        if (tmpmakeStatus == 7) statusString = "Cancel ";


                        // Codes outside 4 to 7 leave the order untouched until the next poll.
                        if (statusString.Contains("None "))
                        {
                            continue;
                        }

                        double MakePrice = 0;
                        if (info["price"] != null)
                        {
                            MakePrice = double.Parse(info["price"].ToString());
                        }


                        // Fully filled: Swap is set to the whole quantity and the order itself is
                        // published, not a copy, before it is removed from tracking.
                        if (tmpmakeStatus == 6)
                        {
                            order.Swap = order.Quantity;
                            order.Status = ordStatus.FILLED;
                            order.FillPrice = MakePrice;

                            WriteLog(string.Format("Open order detail for all filled; interval : {0} ", new object[]
                                     {
                                 order.Account,
                                 order.FillPrice.ToString("HH:mm:ss.fff"),
                                 sResult
                                     }));

                            newPartialFillEvent?.Invoke(this, order);

                            RemoveOrderAt(this.orderList.IndexOf(order));

                            // Removal shifts later entries down by one, and the counter is reset
                            // before the loop's increment.
                            i = 0;
                        }
                        else if (tmpmakeStatus == 7)
                        {
                            // Before marking a cancel, any quantity filled since the last report
                            // goes out as a partial fill. With Quantity 10, Swap 4 and
                            // dealStockAmount 7, LastQty is 3, Swap becomes 7 and 3 remains.
                            double tmpfillQty = info["dealStockAmount"] == null ? 0 : double.Parse(info["dealStockAmount"].ToString());

                            if ((order.Status != ordStatus.FILLED && tmpfillQty > order.Swap && Math.Abs(tmpfillQty - order.Quantity) > 0.000001))
                            {
                                double LastQty = tmpfillQty - order.Swap;
                                order.Swap = tmpfillQty;
                                order.FillPrice = MakePrice;

                                Order LastOrder = new Order(order);
                                LastOrder.Status = ordStatus.PARTIALY_FILLED;
                                LastOrder.Quantity = LastQty;
                                LastOrder.FillPrice = MakePrice;

                                WriteLog(string.Format("Partial order ( ID : {0}, Qty : {1}, CumQty : {2}, LastPx : {3}, LeavesQty : {4} ) detail : {5} ) ",
                                                                   LastOrder.Quantity.ToString(StringTable.ye(-473039827)),
                                                                   order.Quantity.ToString(StringTable.ye(-473039827)),
                                                                   order.Account,
                                                                   LastOrder.FillPrice.ToString("HH:mm:ss.fff"),
                                                                   (order.Quantity - order.Swap).ToString(StringTable.ye(-473039827)),
                                                                   sResult
                                                                   )
                                );


                                newPartialFillEvent?.Invoke(this, LastOrder);
                            }

                            WriteLog(string.Format("Order :[ ID {0} ] cancel detail : {1}; ", order.Account, sResult));

                            // The cancel reaches subscribers as the tracked order with CANCELED,
                            // after which it is no longer polled.
                            order.Status = ordStatus.CANCELED;

                            newPartialFillEvent?.Invoke(this, order);

                            RemoveOrderAt(this.orderList.IndexOf(order));

                            i = 0;
                        }

                        else if (tmpmakeStatus == 4 || tmpmakeStatus == 5)
                        {
                            double tmpfillQty = double.Parse(info["dealStockAmount"].ToString());

                            if (order.Status != ordStatus.FILLED && tmpfillQty > order.Swap && Math.Abs(tmpfillQty - order.Quantity) > 0.000001)
                            {
                                double LastQty = tmpfillQty - order.Swap;
                                order.Swap = tmpfillQty;

                                Order LastOrder = new Order(order);

                                LastOrder.Status = ordStatus.PARTIALY_FILLED;
                                LastOrder.Quantity = LastQty;
                                LastOrder.FillPrice = MakePrice;

                                WriteLog(string.Format("Partial order ( ID : {0}, Qty : {1}, CumQty : {2}, LastPx : {3}, LeavesQty : {4} ) detail : {5} ) ",
                                                                   LastOrder.Quantity.ToString(StringTable.ye(-473039827)),
                                                                   order.Quantity.ToString(StringTable.ye(-473039827)),
                                                                   order.Account,
                                                                   LastOrder.FillPrice.ToString("HH:mm:ss.fff"),
                                                                   (order.Quantity - order.Swap).ToString(StringTable.ye(-473039827)),
                                                                    sResult
                                                                   )
                                );

                                newPartialFillEvent?.Invoke(this, LastOrder);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("getOrderList error " + ex.Message + "; Content-- " + sResult);
        }
    }

    /// <summary>
    /// Fixed answers: cancellation is reported as unavailable and submission as always allowed,
    /// whatever the order.
    /// </summary>
    public bool CanCancel(Order order)
    {
        return false;
    }

    public bool CanSubmit(Order order)
    {
        return true;
    }

    /// <summary>
    /// Reached via GatewayBase.SendOrder. On acceptance the exchange id goes into order.Account and
    /// a new Order built from it joins orderList. Every outcome is also published on
    /// newPartialFillEvent with OPENED or REJECTED.
    /// </summary>
    public bool sendOrder(Order order)
    {
        WriteLog("sendOrder "+ order.ToString());
        string path = "/api/v1/order_put_limit";
        if (dicOrderLevel.ContainsKey(order.Venue))
        {
            string strOrderLevel = dicOrderLevel[order.Venue];
            if (strOrderLevel == "Level 3")
            {
                path = "/api/v3/order";
            }
        }

        // An empty Symbol is filled with the current tick count as text, so it is no longer empty.
        if(order.Symbol == string.Empty)
        {
            order.Symbol = Environment.TickCount.ToString();
        }
        // A price below 0.00000001, zero included, is replaced with 1 before formatting.
        if (order.RequestedPrice < 0.00000001)
        {
            order.RequestedPrice = 1;

        }
        // Up to eight decimals without trailing zeros, so 1.5 becomes "1.5". Prices always carry
        // eight decimals, so 0.1 becomes "0.10000000".
        string strQty = order.Quantity.ToString("0.########");
        string side = order.Side == ordSide.SELL ? "sell" : "buy";
        string bTimeInForce = "GTC";
        // Two time-in-force values are sent. bTimeInForce is IOC only for simulated orders.
        // timeInForce follows the order's own setting only for LIMIT orders; every other type
        // sends GTC.
        if (order.IsSimulated)
        {
            bTimeInForce = "IOC";
        }

        string strPx = order.RequestedPrice.ToString("0.00000000");
        string body;
        if(order.OrderType == ordType.LIMIT)
        {
            strPx = order.LimitPrice.ToString("0.00000000");
        }
        // Rank is sent as source_id so the exchange's reply can be matched to the caller's order.
        string strOrderID = order.Rank.ToString();
        string timeInForce = "GTC";
        if (order.OrderType == ordType.LIMIT)
        {
            if (order.TimeInForce != ordTimeInForce.FOK && order.TimeInForce != ordTimeInForce.IOC)
            {
                timeInForce = "GTC";
            }
            if (order.TimeInForce == ordTimeInForce.FOK)
            {
                timeInForce = "FOK";
            }
            if (order.TimeInForce == ordTimeInForce.IOC)
            {
                timeInForce = "IOC";
            }
        }
        body = "?market=" + order.Venue + "&price=" + strPx + "&amount=" + strQty + 
             "&side=" + side + StringTable.ye(-473060435) + bTimeInForce +
             "&source_id=" + strOrderID + "&time_in_force=" + timeInForce + StringTable.ye(-473049625);


        WriteLog("Send order : " + body);

        string sResult = string.Empty;
        HttpStatusCode HttpStatus;
        SendRequest(string.Empty, path, body, "POST", out sResult, out HttpStatus);

        if (HttpStatus == System.Net.HttpStatusCode.OK && sResult != "[]")
        {
            WriteLog("sendOrder OK :" + sResult);
            try
            {
                JsonObject jsonObjectResult = (JsonObject)JsonConvert.Import(sResult);
                // Get Error code
                string erc = jsonObjectResult["error"].ToString();
                // This specific error code, or any other non-null code, rejects the order.
                if (erc == StringTable.ye(-473042889) || erc != "null")
                {
                    order.Note = jsonObjectResult[StringTable.ye(-473061292)].ToString();
                    order.Status = ordStatus.REJECTED;
                    newPartialFillEvent?.Invoke(this, order);

                    WriteLog(string.Format("Error (send order )  : {0} ", order.Note));

                    return false;
                }
                if (erc == "null")
                {
                    JsonObject data = (JsonObject)jsonObjectResult["data"];
                    // From here on Account holds the exchange id, which getOpenOrderList and
                    // cancelOrder send back as order_id.
                    order.Account = data["id"].ToString();
                    orderList.Add(new Order(order));

                    WriteLog(string.Format("send order {0} receive response {1}; ", order.Account, sResult));
                    order.Status = ordStatus.OPENED;
                    newPartialFillEvent?.Invoke(this, order);
                    return true;
                }
            }
            catch (Exception ex)
            {
                order.Note = ex.Message;
                WriteLog("Exception (send order ) : " + ex.StackTrace);
                order.Status = ordStatus.REJECTED;
                newPartialFillEvent?.Invoke(this, order);

                return false;
            }
        }
        else // Socket connect error
        {
            // On transport or HTTP failure the raw response text becomes the rejection note.
            order.Note = sResult;
            order.Status = ordStatus.REJECTED;
            newPartialFillEvent?.Invoke(this, order);

            WriteLog(string.Format("Error (send order - {0}) : {1}", HttpStatus.ToString(), sResult));

            return false;
        }

        return true;
    }

    /// <summary>
    /// Reached via GatewayBase.CancelOrder. Success is only logged; the CANCELED state arrives
    /// later when getOpenOrderList sees status 7. A reply that fails to parse is ignored and still
    /// returns true.
    /// </summary>
    public bool cancelOrder(Order order)
    {
        WriteLog("cancel order id : " + order.Account);
        // Every tracked entry with the same exchange id is flagged before the request is sent, so
        // the flag stays set even if the cancel fails.
        for(int i = 0; i < orderList.Count; i++)
        {
            if(orderList[i].Account == order.Account)
            {
                orderList[i].IsHedged = true;
            }
        }

        string path = "/api/v1/order_cancel";
        string body = "?market=" + order.Venue + "&order_id=" + order.Account + StringTable.ye(-473049625);
        string sResult = string.Empty;
        HttpStatusCode HttpStatus;
        SendRequest(string.Empty, path, body, "POST", out sResult, out HttpStatus);

        if (HttpStatus == System.Net.HttpStatusCode.OK && sResult != "[]")
        {
            try
            {
                JsonObject jsonObjectResult = (JsonObject)JsonConvert.Import(sResult);

                string erc = jsonObjectResult["error"].ToString();
                if (erc == "null")
                {
                    WriteLog(string.Format("Cancel order by id {0} success {1} ", order.Account, sResult));
                }
                else
                {
                    order.Status = ordStatus.CANCEL_REJECTED;
                    newPartialFillEvent?.Invoke(this, order);

                    WriteLog(string.Format("Cancel order by id {0} fail {1} ", order.Account, sResult));

                    return false;
                }
            }
            catch (Exception)
            {
            }
        }
        else // socket error
        {
            order.Status = ordStatus.CANCEL_REJECTED;
            newPartialFillEvent?.Invoke(this, order);

            WriteLog(string.Format("Cancel order by id {0} fail HttpStatusCode ({1}) : {2} ", order.Account, HttpStatus.ToString(), sResult));

            return false;
        }
        return true;
    }

    /// <summary>
    /// Reached via GatewayBase.Subscribe. It fills the caller's dictionary with market name to
    /// minimum amount, taking only entries whose stockMin is above zero.
    /// </summary>
    public void queryOrderLevelByMarket(List<string> symbol, Dictionary<string, string> _allSymbol_Instrument)
    {
        int i;
        JsonArray deals;
        JsonObject info;
        string sResult = string.Empty;
        string path = "/api/v1/order_depth_config";
        string body = string.Empty;

        HttpStatusCode HttpStatus = System.Net.HttpStatusCode.NotFound;
        SendRequest(string.Empty, path, body, "POST", out sResult, out HttpStatus);

        bool bResult = (HttpStatus == System.Net.HttpStatusCode.OK && sResult != "[]");
        if (bResult)
        {
            JsonObject jsonObjectResult = (JsonObject)JsonConvert.Import(sResult);

            //Get Error code
            string erc = jsonObjectResult["error"].ToString();
            if (erc != "null")
            {
                return;
            }
            deals = (JsonArray)jsonObjectResult["data"];

            if (deals == null)
            {
                return;
            }

            // When a symbol list is passed, nothing is filled; only a null list leads to the loop.
            if (symbol != null)
            {
                return;
            }

            for (i = 0; i < deals.Length; i++)
            {
                info = (JsonObject)deals[i];
                // A bad number, a missing field or a market already in the dictionary skips that
                // entry only.
                try
                {
                    double MakeStockMin = double.Parse(info["stockMin"].ToString());

                    if (MakeStockMin > 0)
                    {
                        _allSymbol_Instrument.Add(info["marketName"].ToString(), info["stockMin"].ToString());
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Fixed result: false, and the positions list is left as passed.
    /// </summary>
    public bool getPositionList(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Reached via GatewayBase.GetBalanceInformation. It returns one field of the reply's data
    /// object, or an empty string after logging a failure. bool.Parse throws if the success field
    /// is not "True" or "False", and that exception reaches the caller.
    /// </summary>
    public string getDepositAddress(string asset)
    {
        string sResult;
        string body = StringTable.ye(-473052600) + asset;
        string url = BaseUrl + StringTable.ye(-473052616);
        HttpStatusCode HttpStatus;
        SendRequest(url, StringTable.ye(-473052616), body, "GET", out sResult, out HttpStatus);

        if (HttpStatus == System.Net.HttpStatusCode.OK && sResult != "[]")
        {
            JsonObject jsonObjectResult = (JsonObject)JsonConvert.Import(sResult);
            bool bSuccess = bool.Parse(jsonObjectResult[StringTable.ye(-473045577)].ToString());
            if (bSuccess)
            {
                JsonObject data = (JsonObject)jsonObjectResult[StringTable.ye(-473049105)];
                return data[StringTable.ye(-473052648)].ToString();
            }
            WriteLog(StringTable.ye(-473044493) + asset + StringTable.ye(-473044632) + jsonObjectResult[StringTable.ye(-473052662)].ToString());
        }
        else
        {
            WriteLog(StringTable.ye(-473050177) + asset + StringTable.ye(-473044632) + sResult);
        }
        return string.Empty;
    }

    /// <summary>
    /// Reached via GatewayBase.SimpleAPISendMarketOrder. Asset, amount and address travel as GET
    /// parameters and are therefore inside the signed query. It returns the withdrawal id, or an
    /// empty string after logging.
    /// </summary>
    public string requestWithdrawal(string asset, double amount, string address)
    {
        string sResult;
        string body = StringTable.ye(-473052600) + asset + StringTable.ye(-473045882) + amount.ToString(StringTable.ye(-473044680)) + StringTable.ye(-473044703) + address;
        string url = BaseUrl + StringTable.ye(-473052420);
        HttpStatusCode HttpStatus;
        SendRequest(url, StringTable.ye(-473052420), body, "GET", out sResult, out HttpStatus);

        if (HttpStatus == System.Net.HttpStatusCode.OK && sResult != "[]")
        {
            JsonObject jsonObjectResult = (JsonObject)JsonConvert.Import(sResult);
            bool bSuccess = bool.Parse(jsonObjectResult[StringTable.ye(-473045577)].ToString());
            if (bSuccess)
            {
                JsonObject data = (JsonObject)jsonObjectResult[StringTable.ye(-473049105)];
                string withdrawalId = data[StringTable.ye(-473052457)].ToString();
                WriteLog(StringTable.ye(-473046458) + withdrawalId);
                return withdrawalId;
            }
            WriteLog(StringTable.ye(-473044493) + asset + StringTable.ye(-473044632) + jsonObjectResult[StringTable.ye(-473052662)].ToString());
        }
        else
        {
            WriteLog(StringTable.ye(-473044493) + asset + StringTable.ye(-473044632) + sResult);
        }
        return string.Empty;
    }

    /// <summary>
    /// Reached via GatewayBase.StartTradeConnect. The market list comes through
    /// Hashing.SendHttpRequest without signing. It returns false only for an OK reply with an error
    /// or no data; transport failures are logged and still return true.
    /// </summary>
    public bool startConnection()
    {
        ReadIniFunc();
        string strResult;
        string strReason;
        string path = string.Empty;
        path = BaseUrl + "/v1/asset/query?";

        HttpStatusCode StatusCode;

        Hashing.SendHttpRequest(path, string.Empty, null, "GET", string.Empty, "Example Trading Client", out strResult, out StatusCode, out strReason, string.Empty);

        if (StatusCode == System.Net.HttpStatusCode.OK && strResult != "[]")
        {
            try
            {
                JsonObject jsonObject_Result = (JsonObject)JsonConvert.Import(strResult);

                string erc = jsonObject_Result["error"].ToString();
                if (erc != "null")
                {
                    return false;
                }
                JsonArray markets = (JsonArray)jsonObject_Result["data"];
                if (markets == null)
                {
                    return false;
                }
                // dicOrderLevel is never cleared, so on a repeated call Add throws at the first
                // known market name. The catch logs it, and entries from the earlier call remain.
                for (int i = 0; i < markets.Length; i++)
                {
                    JsonObject market = (JsonObject)markets[i];
                    dicOrderLevel.Add(market["marketName"].ToString(), market[StringTable.ye(-473061860)].ToString());
                }
            }
            catch (Exception ex)
            {
                WriteLog(string.Format(StringTable.ye(-473043614), ex.Message));
            }
        }
        else
        {
            WriteLog(string.Format(StringTable.ye(-473043644), StatusCode, strResult, strReason));
        }

        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Each property forwards to a field whose name differs: UpdateStatusInterval to SocketUseSSL,
    /// PublicKey to ApiKey, Passphrase to AccountId, WorkThreadsCount to HeartBeatInterval,
    /// OpenAccessKeysForChannel to SSLEnable.
    /// </summary>
    int GatewayBase.UpdateStatusInterval { get { return SocketUseSSL; } set { SocketUseSSL = value; } }
    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
    string GatewayBase.Passphrase { get { return AccountId; } set { AccountId = value; } }
    int GatewayBase.WorkThreadsCount { get { return HeartBeatInterval; } set { HeartBeatInterval = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return SSLEnable; } set { SSLEnable = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return LogonStatus; } set { LogonStatus = value; } }
    ItemList GatewayBase.Instruments { get { return statusEventLog; } set { statusEventLog = value; } }
    /// <summary>
    /// Hosts read the newest-first log lines through AccountBalance.
    /// </summary>
    List<string> GatewayBase.AccountBalance { get { return statusEventQueue; } set { statusEventQueue = value; } }

    /// <summary>
    /// Handlers on UpdateBookEventHandler get every order update raised here, including fills,
    /// cancels and rejections. Handlers on ConnectionStatusChangeEventHandler are stored in
    /// orderStatusEvent.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { orderStatusEvent += value; } remove { orderStatusEvent -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { newQuoteEvent += value; } remove { newQuoteEvent -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { newPartialFillEvent += value; } remove { newPartialFillEvent -= value; } }

    /// <summary>
    /// Call order for hosts: CreateWorkObject, then StartTradeConnect, then Subscribe and order
    /// calls. UpdateOrderStatus is the poll that advances tracked orders.
    /// </summary>
    void GatewayBase.CreateWorkObject() { ExchangeAdapter(); }
    void GatewayBase.RefreshQuotes() { Reset(); }
    bool GatewayBase.StartTradeConnect() { return startConnection(); }
    void GatewayBase.UpdateOrderStatus() { getOpenOrderList(); }
    bool GatewayBase.SendOrder(Order order) { return sendOrder(order); }
    bool GatewayBase.CancelOrder(Order order) { return cancelOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { queryOrderLevelByMarket(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return getDepositAddress(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return requestWithdrawal(asset, amount, destination); }

    #endregion
}
