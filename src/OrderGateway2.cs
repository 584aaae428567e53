/*
 * Connects to an exchange's REST API to place, poll and cancel orders, read balances and
 * positions, fetch a deposit address and request withdrawals. Every HTTP call goes through
 * SendRequest, which adds a sessionToken and a millisecond nonce, signs the sorted parameters and
 * sends them either as a GET query string or as a hand-built JSON POST body. SendOrder fills
 * activeOrders, and UpdateOrder polls and removes entries from it, taking syncLock only for
 * removals. userAccountConfigurations doubles as the log. connect must run first because it
 * creates activeOrders and the rate gate; the GatewayBase members at the end route the shared
 * gateway interface to these methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

internal sealed class OrderGateway2 : GatewayBase
{
//Members
public SessionQualifier SessionQualifier { get; set; }
/// <summary>
/// The setter ignores its value, so the host always comes from Config.Address, with the literal URL
/// as its second argument.
/// </summary>
public string Host { get { return Config.Address("OrderGateway2.Host", "https://api.exchange.example"); } set { } }
public string ApiKey { get; set; }
public string SecretKey { get; set; }
public string Passphrase { get; set; }
public int ReceiveWindow { get; set; }
/// <summary>
/// Exposed through GatewayBase.OpenAccessKeysForChannel.
/// </summary>
public bool TimeSynced { get; set; } = false;
/// <summary>
/// Exposed as GatewayBase.UpdateStatusInterval and used by connect as the rate gate's interval, so
/// it must be set before connect runs.
/// </summary>
public int OrderTimeoutMS { get; set; }
public ConnectionStatus ConnectStatus { get; set; }
string lastMessage;
/// <summary>
/// Exposed as GatewayBase.Instruments; connect creates an empty list only when none was assigned.
/// </summary>
public ItemList systemConfiguration { get; set; }
/// <summary>
/// Log writes to this list with the newest line first; it is exposed as GatewayBase.AccountBalance.
/// </summary>
public List<string> userAccountConfigurations { get; set; }
/// <summary>
/// Created in connect to allow one occurrence per OrderTimeoutMS; ReleaseResources disposes it.
/// </summary>
public RateGate Limiter;
/// <summary>
/// connect replaces this with a new list, so calling connect again forgets every tracked order.
/// </summary>
public List<Order> activeOrders { get; set; }
public object syncLock = new object();
// Public delegate events
public event QuoteHandler apiMessage = null;
public event OrderUpdatedHandler orderStatusUpdate = null;
public event StatusChangedHandler statusChanged = null;

/// <summary>
/// The Unix epoch; TimestampMs measures from it.
/// </summary>
DateTime dt = new DateTime(1970, 1, 1);
/// <summary>
/// Holds the last millisecond timestamp produced by TimestampMs.
/// </summary>
ulong latency=0;

public string LastMessage()
{
    return lastMessage;
}

public void LastMessage(string value)
{
    lastMessage = value;
}

/// <summary>
/// Prefixes each message with local time to the millisecond and inserts it at index 0. Any
/// exception, such as a null list before connect, is swallowed.
/// </summary>
public void Log(string msg)
    {
        try
        {
            string strDateLine = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // This insert is not taken under syncLock, unlike RemoveOrderAt.
            userAccountConfigurations.Insert(0, strDateLine + ": " + msg);
        }
        catch (Exception e)
        {
            // DO NOTHING
        }
    }

/// <summary>
/// Disposes the rate gate and stops the finalizer from running again for this instance.
/// </summary>
public void Dispose5()
{
    ReleaseResources(true);
    GC.SuppressFinalize(this);
}

/// <summary>
/// When disposing is false (finalizer path), the Limiter is only dropped, not disposed, since it
/// may already have been finalized.
/// </summary>
protected void ReleaseResources(bool disposing)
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

~OrderGateway2()
{
    ReleaseResources(false);
}

/// <summary>
/// Returns the whole milliseconds elapsed since the Unix epoch in UTC, as a decimal string, and
/// stores the number in latency. For example, 1.5 seconds after the epoch yields "1500". The setter
/// discards its value.
/// </summary>
public string TimestampMs
{
    get
    {
        DateTime dt1 = DateTime.UtcNow;
        TimeSpan ts = dt1 - dt;
        latency = (ulong)ts.TotalMilliseconds;
        return latency.ToString();
    }
    set { }
}

//Mandatory Methods for all APIs
public void connect()
{
// Only resets the status field; no network call is made here and statusChanged is not raised.
ConnectStatus = ConnectionStatus.DISCONNECTED;

// One permit per OrderTimeoutMS; a value of 0 here gives a zero-length interval.
Limiter = new RateGate(1, TimeSpan.FromMilliseconds(OrderTimeoutMS));

if (systemConfiguration == null)
{
systemConfiguration = new ItemList();
}
if (userAccountConfigurations == null)
{
userAccountConfigurations = new List<string>();
}

// Always a fresh list, even when one already exists.
activeOrders = new List<Order>();
}

/// <summary>
/// The only activeOrders mutation taken under syncLock. An out-of-range index, including -1 from a
/// failed IndexOf, is swallowed.
/// </summary>
public void RemoveOrderAt(int index)
{
lock (syncLock)
{
        try
        {
            activeOrders.RemoveAt(index);
        }
        catch (Exception e)
        {
        }
    }
}

public void ResetState()
{
}

/// <summary>
/// Orders entries by key and rebuilds a dictionary. Callers then rely on enumerating that
/// dictionary to get the keys in sorted order for both the signature and the POST body.
/// </summary>
private Dictionary<String, String> SortParameters(Dictionary<String, String> dic)
{
    // -- Sort the queryString dict using the key
    Dictionary<String, String> sortedParameters = dic
        .OrderBy(s => s.Key)
        .ToDictionary(d => d.Key, d => d.Value);

    return sortedParameters;
}

/// <summary>
/// Builds "key=value" pairs joined by '&amp;' in key order, URL-encoding only the values. For
/// example, {nonce=123, sessionToken=abc} gives "nonce=123&amp;sessionToken=abc". A null
/// dictionary, or any exception, yields an empty string.
/// </summary>
private String CreateQueryString(Dictionary<String, String> dic)
{
    try
    {
        if (dic == null) { return string.Empty; }
        // -- Sort the queryString dict using the key
        dic = SortParameters(dic);

        // -- compile a new queryString in the correct order
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<String, String> pair in dic)
        {
        sb.Append(String.Format("&{0}={1}", pair.Key, System.Net.WebUtility.UrlEncode(pair.Value)));
        }
        // -- cut off the leading '&' as we don't need it
        try
        {
            // Drops the leading '&'; on an empty dictionary the Substring call throws and the
            // inner catch returns an empty string.
            return sb.ToString().Substring(1);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
    catch (Exception ex)
    {
        return string.Empty;
    }
}

/// <summary>
/// Builds a flat JSON object from the sorted parameters and appends a final "data" key holding
/// queryString. In SendRequest that argument is the signature, so for example {"nonce" :
/// 123,"sessionToken" : "abc","data" : "&lt;signature&gt;"} is produced.
/// </summary>
private String CreatePostaString(Dictionary<String, String> dic, string queryString)
    {
        try
        {
            if (dic == null) { return string.Empty; }
            // -- Sort the queryString dict using the key
            dic = SortParameters(dic);
            // -- compile a new queryString in the correct order
            StringBuilder sb = new StringBuilder();
            // Keys are written inside quotes and values verbatim, so values that must be JSON
            // strings carry their own quotes from the callers, and a value containing a quote or
            // backslash produces invalid JSON.
            sb.Append('{');
            foreach (KeyValuePair<String, String> pair in dic)
            {
                sb.Append(String.Format(@"""{0}"" : {1},", pair.Key, pair.Value));
            }
            // queryString is wrapped in quotes here, unlike the other values; the trailing comma
            // from the loop is why "data" must come last.
            sb.Append(@"""data"" : """ + queryString + @"""");
            sb.Append('}');
            try
            {
                return sb.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        catch (Exception ex)
        {
            return string.Empty;
        }
    }

/// <summary>
/// Mutates the caller's parameters dictionary by adding sessionToken and nonce. If either key is
/// already present, Add throws and the method reports ExpectationFailed with "Unable to connect".
/// On return, httpStatusCode is OK for any successful response, the server's own code for an HTTP
/// error response, or ExpectationFailed for local and network failures. message holds the body or
/// the exception text.
/// </summary>
public void SendRequest(string url, string query, Dictionary<string, string> parameters, string method, out string message, out HttpStatusCode httpStatusCode)
{
    HttpWebRequest httpWebRequest = null;
    message = string.Empty;
    string data = string.Empty;
    try
    {
        // The nonce is read once so that the signed value and the sent value are the same.
        string timestamp = TimestampMs;
        if (parameters == null)
        {
            parameters = new Dictionary<string, string>();
        }
        parameters.Add("sessionToken", ApiKey);
        parameters.Add("nonce", timestamp);

        data = CreateQueryString(parameters);
        // The signature covers the encoded query with every '&' removed. For example,
        // "nonce=123&sessionToken=abc" is signed as "nonce=123sessionToken=abc". Quoted POST
        // values are therefore signed in encoded form, with each quote becoming %22.
        string signedData = data.Replace("&",string.Empty);
        
        // The argument order passes the UTF-8 signed data first and the UTF-8 SecretKey second.
        byte[] signatureBytes = Hashing.HmacSha256Bytes(Encoding.UTF8.GetBytes(signedData), Encoding.UTF8.GetBytes(SecretKey));
        string signature = Hashing.ToHexFormatted(signatureBytes);
        // For GET, the signature travels as a trailing query parameter. For POST, this string is
        // replaced below, and the signature moves into the JSON "data" field.
        data = data + "&signature=" + signature;
        if (method == "POST")
        { 
            // change sessionToken for POST
            parameters.Remove("sessionToken");
            // On POST the token is re-added with literal quotes, because CreatePostaString writes
            // values verbatim. The signature was already computed over the
            // unquoted value.
            parameters.Add("sessionToken", "\"" + ApiKey + "\"");

            data = CreatePostaString(parameters, signature);
        }
        if (method == "GET")
            {
                // For GET, the query carries sessionToken, nonce, the caller's parameters and the
                // signature.
                url = url + "?" + data;
            }

        // Start Connection
        httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
        httpWebRequest.UserAgent = "CrBot";
        httpWebRequest.Method = method;
        // A null proxy sends the request directly, bypassing any system proxy setting.
        httpWebRequest.Proxy = null;
        if (method=="GET")
        {
            httpWebRequest.ContentType = "application/x-www-form-urlencoded"; 
        }
        else
            httpWebRequest.ContentType = "application/json; charset=utf-8";
    }
    catch (Exception ex)
    {
        // Handle error                
        httpStatusCode = HttpStatusCode.ExpectationFailed;
        // Any failure while building or signing the request, or while creating the request object,
        // ends here before any network I/O.
        message = "Unable to connect";
        return;
    }

    // POST
    if (method == "POST")
    {
        // write the form values into the request message
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        // ContentLength must be set before GetRequestStream is opened.
        httpWebRequest.ContentLength = bytes.Length;
        try
        {
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }
        }
        catch (Exception ex)
        {
            httpStatusCode = HttpStatusCode.ExpectationFailed;
            message = ex.Message;
            return;
        }
    }

    // Get Response
    try
    {
        // GetResponse throws WebException for HTTP error statuses, which the handler below turns
        // into the server's status code and body.
        HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
        Stream responseStream = httpResponse.GetResponseStream();

        StreamReader streamreader = new StreamReader(responseStream);
        message = streamreader.ReadToEnd();

        // clear up and exit
        responseStream.Close();
        httpResponse.Close();
        // Reports OK regardless of which success code the server actually returned.
        httpStatusCode = HttpStatusCode.OK;
    }
    catch (WebException ex)
    {
        // An error response still carries a body, which is returned so callers can log or show the
        // server's reason.
        if (ex.Response != null)
        {
            using (ex.Response)
            using (var responseStream = new StreamReader(ex.Response.GetResponseStream()))
            {
                var responseString = responseStream.ReadToEnd();
                httpStatusCode = ((HttpWebResponse)ex.Response).StatusCode;
                message = responseString;
            }
        }
        else
        {
            // No response at all, for example a DNS or timeout failure, is reported as
            // ExpectationFailed with the exception text.
            httpStatusCode = HttpStatusCode.ExpectationFailed;
            message = ex.Message;
        }
    }
    catch (Exception ex)
    {
        httpStatusCode = HttpStatusCode.ExpectationFailed;
        message = ex.Message;
    }
}

/// <summary>
/// Polls each tracked order's status and acts on the first entry of data.tradingOrders. PENDING is
/// left in place. CANCELLED and TRADE EXECUTED set the status, raise orderStatusUpdate and remove
/// the order. The whole loop shares one try, so a missing JSON field throws a
/// NullReferenceException that ends the pass for all remaining orders and logs the stack trace.
/// </summary>
public void UpdateOrder()
{
    try
    {
        // Update Order
        if (activeOrders.Count < 1) { return; }      // no active
        for (int j = 0; j < activeOrders.Count; j++)
        {
            Order l = activeOrders[j];
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // Venue and Account are sent quoted, so on this GET their quotes are URL-encoded into
            // the query.
            parameters.Add("orderId", "\"" + l.Venue + "\"");
            parameters.Add("clientOrderId", "\"" + l.Account + "\"");

            string queryParameter = "/api/v1/orders/status";

            string url = Host + queryParameter;
            string message = string.Empty;
            HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.NotFound;
            SendRequest(url, queryParameter, parameters, "GET", out message, out httpStatusCode);
            // The literal body "no such order." is treated like a failure even with an OK status.
            if (httpStatusCode == HttpStatusCode.OK && message != "no such order.")
            {
                // Skips the order if it left the list while the request was in flight.
                if (activeOrders.IndexOf(l) < 0)
                {
                    continue;
                }
                // check for response
                JsonObject msgJson = (JsonObject)JsonConvert.Import(message);
                if (msgJson == null)
                {
                    continue;
                }
                // check response valid
                string sessionTokenReply = msgJson["sessionToken"].ToString();
                string nonceReply = msgJson["nonce"].ToString();
                // Replies whose sessionToken differs from the expected fixed string are ignored
                // for this pass.
                if (sessionTokenReply != "YOUR_SESSION_TOKEN")
                {
                    continue;
                }
                JsonObject data = (JsonObject)msgJson["data"];
                JsonArray JSON = (JsonArray)data["tradingOrders"];
                if (JSON == null || JSON.Length == 0)
                {
                    continue;
                }

                JsonObject jo = (JsonObject)JSON[0];
                string status = jo["orderStatus"].ToString();
                if (status == "PENDING")
                {                 
                    continue;
                }
                if (status=="CANCELLED")
                {
                    Log(string.Format("Order {0} has been cancelled: Status: '{1}' ", l.Account, message));
                    l.Status = ordStatus.CANCELED;
                    orderStatusUpdate?.Invoke(this, l);
                    RemoveOrderAt(activeOrders.IndexOf(l));
                    // The loop's increment follows this reset, so the scan resumes at index 1 of
                    // the now shorter list.
                    j = 0;
                }
                if (status == "TRADE EXECUTED")
                {
                    // The fill price falls back from fill_price to price. If neither is present,
                    // the previous FillPrice is kept.
                    if(jo["fill_price"]!=null)
                    {
                        l.FillPrice = double.Parse(jo["fill_price"].ToString());
                    }
                    else if(jo["price"] != null)
                    {
                        l.FillPrice = double.Parse(jo["price"].ToString());
                    }
                    if (jo["cashOrderQuantity"] != null)
                    {
                        // The order's Quantity is overwritten with cashOrderQuantity whenever the
                        // reply includes it.
                        l.Quantity = double.Parse(jo["cashOrderQuantity"].ToString());
                    }
                    l.Status = ordStatus.FILLED;
                    Log(string.Format("Order {0} filled at price: {1} with Status: {2}", l.Account, l.FillPrice.ToString("F12"), message));
                    orderStatusUpdate?.Invoke(this, l);
                    RemoveOrderAt(activeOrders.IndexOf(l));
                    j = 0;
                }
            } // end of IF status 200
        }
    }
    catch (Exception ex)
    {
        Log("OnUpdateOrder AsyncCallBack Error: " + ex.StackTrace);
    }
}

/// <summary>
/// This gateway reports no order as cancellable.
/// </summary>
public bool IsOrderCancellable(Order l)
{
    return false;
}

/// <summary>
/// This gateway reports no order as amendable.
/// </summary>
public bool IsOrderAmendable(Order l)
{
    return false;
}

// ORDER
public bool SendOrder(Order l)
{
// Places an order by POST and reports the outcome through orderStatusUpdate. It returns true only
// when both the reply's sessionToken and nonce equal the expected fixed strings.
Log("Sending Order: " + l.ToString());
Dictionary<string, string> parameters = new Dictionary<string, string>();
string queryParameter = "/api/v1/orders/place";
string url = Host + queryParameter;

// Any side other than SELL is sent as buy code "1".
string side = l.Side == ordSide.SELL ? "3" : "1";
parameters.Add("side", "\"" + side + "\"");  // note the quotes as it is a string
parameters.Add("orderId", "\"" + l.Venue + "\"");
// An empty Symbol is replaced by the current tick count as a local id; the symbol itself is not
// among the sent parameters.
if (l.Symbol == string.Empty) { 
    l.Symbol = System.Environment.TickCount.ToString(); 
}     // auto assign an id

// Market orders always go out as FOK and without a price field.
string orderType = "MARKET";
double price = l.RequestedPrice;
string priceS = price.ToString("F12");
double quantity = l.Quantity;
// Time-in-force mapping for limit orders: FOK and GTC give "FOK", IOC gives "IMMEDIATE_OR_CANCEL",
// DAY gives "FILL_OR_KILL", and any other value stays "FOK".
string OrdTimeInForce = "FOK";
if (l.OrderType == ordType.LIMIT)
{
        orderType = "LIMIT";
        price = l.LimitPrice;
        priceS = price.ToString("F12", CultureInfo.InvariantCulture);
        if (l.TimeInForce == ordTimeInForce.FOK)
        {
            OrdTimeInForce = "FOK";
        }
        if (l.TimeInForce == ordTimeInForce.IOC)
        {
            OrdTimeInForce = "IMMEDIATE_OR_CANCEL";
        }
        if (l.TimeInForce == ordTimeInForce.GTC)
        {
            OrdTimeInForce = "FOK";
        }
        if (l.TimeInForce == ordTimeInForce.DAY)
        {
            OrdTimeInForce = "FILL_OR_KILL";
        }
}
            
            parameters.Add("orderType", "\"" + orderType + "\"");
    // The quantity is sent with 12 decimals, in the invariant culture's format, and without inner
    // quotes, so it becomes a bare JSON value.
    parameters.Add("cashOrderQuantity", quantity.ToString("F12", CultureInfo.InvariantCulture));
parameters.Add("timeInForce", "\"" + OrdTimeInForce + "\"");
parameters.Add("inputClientAccountId", "\"YOUR_ACCOUNT_ID\"");
parameters.Add("inputOrg", "\"YOUR_ACCOUNT_ID\"");
            if (l.OrderType == ordType.LIMIT)
            {
                // The limit price is unquoted, so it becomes a JSON number with 12 decimals, for
                // example 1.5 becomes 1.500000000000.
                parameters.Add(@"price", priceS);
            }
            // Each entry prints as "[key, value]" on its own line.
            Log(" REST API placeOrder: " + string.Join(Environment.NewLine, parameters));

            string message = string.Empty;
            HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.NotFound;
            SendRequest(url, queryParameter, parameters, "POST", out message, out httpStatusCode);

            if (httpStatusCode == HttpStatusCode.OK && message != "no such order.")
            {
                Log("REST API Return Msg: " + message);

                try
                {
                    JsonObject msgJson = (JsonObject)JsonConvert.Import(message);
                    string sessionTokenReply = msgJson["sessionToken"].ToString();     
                    string nonceReply = msgJson["nonce"].ToString();     
                    
                    // Both the token and the nonce must match; a mismatched nonce is treated as a
                    // rejection reason and stored in Note.
                    if (sessionTokenReply == "YOUR_SESSION_TOKEN" && nonceReply == "EXPECTED_NONCE")
                    {
                        JsonObject data = (JsonObject)msgJson["data"];
                        // The exchange's clientOrderId is stored in Account; UpdateOrder and
                        // CancelOrder later send it back as clientOrderId.
                        l.Account = data["clientOrderId"].ToString();
                        Log(string.Format("Order placed on REST. Id {0} ", l.Account));
                        l.Status = ordStatus.OPENED;
                        orderStatusUpdate?.Invoke(this, l);

                        // A new Order built from l is tracked rather than l itself, and Account
                        // must already be set for later status polls.
                        activeOrders.Add(new Order(l));  // track active order                            
                        return true;
                    }
                    else
                    {
                        l.Note = nonceReply;
                        l.Status = ordStatus.REJECTED;
                        orderStatusUpdate?.Invoke(this, l);
                        Log(string.Format("Order Rejected: Reason: {0}", nonceReply));
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    // Parse failures or missing fields in an OK reply mark the order REJECTED.
                    Log(" REST API Error: " + ex.StackTrace);
                    l.Status = ordStatus.REJECTED;
                    orderStatusUpdate?.Invoke(this, l);
                    return false;
                }
            }
            else
            {
                l.Note = message;
                l.Status = ordStatus.REJECTED;
                orderStatusUpdate?.Invoke(this, l);
                Log(string.Format("REST API MESSAGE: {0} response MESSAGE: {1}", httpStatusCode.ToString(), message));
                return false;
            }
            }

            /// <summary>
            /// Marks every tracked order with the same Account as IsHedged before sending the
            /// cancel. On success it only logs and returns true; the order stays in activeOrders
            /// until UpdateOrder sees CANCELLED. Exceptions from parsing the reply are not caught
            /// here.
            /// </summary>
            public bool CancelOrder(Order l)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                Log("Cancel Order: " + l.Account);
                for (int i = 0; i < activeOrders.Count; i++)
                {
                    if (activeOrders[i].Account == l.Account)
                    {
                        activeOrders[i].IsHedged = true;
                    }
                }

                string queryParameter = "/api/v1/orders/cancel";
                string url = Host + queryParameter;
                parameters.Add("orderId", "\"" + l.Venue + "\"");       // the number we get back
                parameters.Add("clientOrderId", "\"" + l.Account + "\"");       // the number we get back

                string message = string.Empty;
                HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.NotFound;
                SendRequest(url, queryParameter, parameters, "POST", out message, out httpStatusCode);

                if (httpStatusCode == HttpStatusCode.OK && message != "no such order.")
                {
                    JsonObject msgJson = (JsonObject)JsonConvert.Import(message);
                    string sessionTokenReply = msgJson["sessionToken"].ToString();
                    string nonceReply = msgJson["nonce"].ToString();
                    if (sessionTokenReply == "YOUR_SESSION_TOKEN")
                    {
                        Log(string.Format("Order {0} Cancelled with details: {1} ", l.Account, message));
                        return true;
                    }
                    else
                    {
                        Log(string.Format("Order {0} killed Not Hit: details: {1} ", l.Account, message));
                        return false;
                    }
                }
                else
                {
                    // Only a transport or HTTP failure sets CANCEL_REJECTED; a token mismatch on
                    // an OK reply just returns false.
                    l.Status = ordStatus.CANCEL_REJECTED;
                    orderStatusUpdate?.Invoke(this, l);
                    Log(String.Format("Cancel of order {0} failed. REST API MESSAGE: {1} response MESSAGE: {2}", l.Account, httpStatusCode.ToString(), message));
                    return false; // Received end
                }
            }

            /// <summary>
            /// Adds to q each entry of the reply's data object whose numeric balance is positive,
            /// keyed by the entry's name. A duplicate key in q throws inside the try and silently
            /// stops the remaining entries.
            /// </summary>
            public void BalanceCheck(List<string> assets, Dictionary<string, string> q)
            {
                // request all balances of assets
                string url = Host + "/0/private/BalanceEx";
                string queryParameter = string.Empty;
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                string message = string.Empty;
                HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.NotFound;
                SendRequest(url, queryParameter, parameters, "GET", out message, out httpStatusCode);

                if (httpStatusCode == HttpStatusCode.OK && message != "no such order.")
                {
                    JsonObject balance = (JsonObject)JsonConvert.Import(message);
                    JsonObject asset = (JsonObject)balance["data"];

                    try
                    {
                        // get a list of accounts
                        List<string> myAssets = new List<String>();
                        // ListNames fills myAssets with the property names of the data object.
                        asset.ListNames((IList)myAssets);

                        for (int i = 0; i < myAssets.Count; i++)
                        {
                            JsonObject asst = (JsonObject)asset[myAssets[i]];               // Account Name
                            Double d = Double.Parse(asst["balance"].ToString());             // balance
                            if (d > 0)
                            {
                                // The balance is stored using the current culture's number format.
                                q.Add(myAssets[i], d.ToString());                // asset, balance
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
            }

            /// <summary>
            /// Expects a top-level JSON array. Each entry becomes a Position with the currency
            /// uppercased, net position taken as given and balance scaled from 1e8 units, so an
            /// amount of 150000000 becomes 1.5. Only positions with an absolute net position above
            /// 1e-5 are added. It returns true on any OK reply, even when nothing was added.
            /// </summary>
            public bool BalancePositionCheck(List<Position> p, List<string> assets)
            {
                string queryParameter = "/api/v1/positions";
                string url = Host + queryParameter;
                string message = string.Empty;
                HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.NotFound;
                SendRequest(url, queryParameter, null, "GET", out message, out httpStatusCode);

                if (httpStatusCode == HttpStatusCode.OK && message != "no such order.")
                {
                    JsonArray positions = (JsonArray)JsonConvert.Import(message);
                    for (int i = 0; i < positions.Length; i++)
                    {
                        JsonObject jo = (JsonObject)positions[i];
                        Position bPosition = new Position();
                        bPosition.SetVenue(jo["currency"].ToString().ToUpper());
                        bPosition.SetNetPosition(double.Parse(jo["position"].ToString()));
                        bPosition.SetBalance(double.Parse(jo["amount"].ToString()) / 1e8);
                        if (Math.Abs(bPosition.GetNetPosition()) > 1e-5)
                        {
                            p.Add(bPosition);
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public string GetDepositAddress(string asset)
            {
                // Any asset name containing the alias marker, in any case, is normalized to the
                // single supported asset. Every other name must match exactly, including case.
                if (asset.ToUpper().Contains("ASSET_ALIAS"))
                {
                    asset = "ASSET";
                }
                if (asset != "ASSET")
                {
                    Log("Unsupported asset for deposit address: " + asset);
                    return string.Empty;
                }

                string queryParameter = "/api/v1/deposit/address";
                string url = Host + queryParameter;
                string message = string.Empty;
                HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.NotFound;
                SendRequest(url, queryParameter, null, "GET", out message, out httpStatusCode);

                if (httpStatusCode == HttpStatusCode.OK && message != "no such order.")
                {
                    // The raw response body is returned without parsing.
                    return message;
                }
                else
                {
                    Log("Deposit address request failed for " + asset + " response: " + message);
                    return string.Empty;
                }
            }

            /// <summary>
            /// Accepts only the exact supported asset name, with no alias normalization as in
            /// GetDepositAddress. It returns the reply's withdrawalId, or an empty string on
            /// failure.
            /// </summary>
            public string RequestWithdrawal(string asset, double amount, string address)
            {
                if (asset != "ASSET")
                {
                    Log("Unsupported asset for withdrawal: " + asset);
                    return string.Empty;
                }

                string queryParameter = "/api/v1/withdraw";
                string url = Host + queryParameter;
                string message = string.Empty;
                HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.NotFound;
                // The amount goes out in the exchange's 1e8 units, as balances come back, and the
                // address in quotes, because CreatePostaString writes values verbatim.
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // For example, an amount of 0.5 is sent as 50000000; F0 rounds any fraction below
                // one unit.
                parameters.Add("amount", (amount * 1e8).ToString("F0", CultureInfo.InvariantCulture));
                parameters.Add("address", "\"" + address + "\"");
                SendRequest(url, queryParameter, parameters, "POST", out message, out httpStatusCode);

                if (httpStatusCode == HttpStatusCode.OK && message != "no such order.")
                {
                    JsonObject msgJson = (JsonObject)JsonConvert.Import(message);
                    string withdrawalId = msgJson["withdrawalId"].ToString();
                    Log("Withdrawal requested. Id " + withdrawalId);
                    return withdrawalId;
                }
                else
                {
                    Log("Withdrawal request failed for " + asset + " response: " + message);
                    return string.Empty;
                }
            }

            public bool CheckPriceStream()
            {
                // Always reports the price stream as available without checking anything.
                return true;
            }

#region GatewayBase

/// <summary>
/// Each interface property here reads and writes one of this class's own fields:
/// UpdateStatusInterval is OrderTimeoutMS, PublicKey is ApiKey, ApiSecret is SecretKey and
/// WorkThreadsCount is ReceiveWindow.
/// </summary>
int GatewayBase.UpdateStatusInterval { get { return OrderTimeoutMS; } set { OrderTimeoutMS = value; } }
string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
string GatewayBase.ApiSecret { get { return SecretKey; } set { SecretKey = value; } }
int GatewayBase.WorkThreadsCount { get { return ReceiveWindow; } set { ReceiveWindow = value; } }
bool GatewayBase.OpenAccessKeysForChannel { get { return TimeSynced; } set { TimeSynced = value; } }
ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectStatus; } set { ConnectStatus = value; } }
/// <summary>
/// Instruments and AccountBalance share storage with systemConfiguration and the log list, so
/// assigning them replaces what connect would otherwise create.
/// </summary>
ItemList GatewayBase.Instruments { get { return systemConfiguration; } set { systemConfiguration = value; } }
List<string> GatewayBase.AccountBalance { get { return userAccountConfigurations; } set { userAccountConfigurations = value; } }

event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { statusChanged += value; } remove { statusChanged -= value; } }
event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { apiMessage += value; } remove { apiMessage -= value; } }
/// <summary>
/// Order status changes from SendOrder, UpdateOrder and CancelOrder reach subscribers of
/// UpdateBookEventHandler.
/// </summary>
event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { orderStatusUpdate += value; } remove { orderStatusUpdate -= value; } }

/// <summary>
/// Calling CreateWorkObject runs connect, which must happen before order or status calls because it
/// creates activeOrders.
/// </summary>
void GatewayBase.CreateWorkObject() { connect(); }
void GatewayBase.RefreshQuotes() { ResetState(); }
bool GatewayBase.StartTradeConnect() { return CheckPriceStream(); }
void GatewayBase.UpdateOrderStatus() { UpdateOrder(); }
/// <summary>
/// Subscribe runs a balance request and fills settings with the positive balances; the symbols list
/// is passed through as the assets argument.
/// </summary>
void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { BalanceCheck(symbols, settings); }
string GatewayBase.GetBalanceInformation(string key) { return GetDepositAddress(key); }
/// <summary>
/// SimpleAPISendMarketOrder requests a withdrawal of amount to destination rather than placing an
/// order.
/// </summary>
string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return RequestWithdrawal(asset, amount, destination); }

#endregion
}
