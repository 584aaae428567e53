/*
 * Wraps a web trading service behind the GatewayBase interface. API_AccInfo posts the user name
 * and password to obtain a session token. SendRequest adds that token as a header to every later
 * order, cancel, balance, price and quote call, and reports each outcome as a status code plus
 * body instead of throwing. Accepted orders are kept in PendingOrders, and CheckOrdersForExecution
 * polls them, raises OrderUpdated and removes finished ones. StartMonitorConnectionStatus must run
 * first, since it creates the lists that AppendLog and the order methods use; GetSession comes
 * next to fill the token.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net;
using PennedObjects.RateLimiting;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using FXCommonObjects;

/// <summary>
/// Implements GatewayBase explicitly at the bottom, so callers that hold the interface reach these
/// methods only under the mapped names.
/// </summary>
internal sealed class OrderSession : GatewayBase
{

 #region Member Variables
 // -----------------------------------------------------------------
 private FXCommonObjects.SessionQualifier m_sessionQualifier;
 /// <summary>
 /// Sent URL-encoded in the login body; reached through GatewayBase.PublicKey as well.
 /// </summary>
 private string m_sUserName;
 /// <summary>
 /// Sent URL-encoded beside the user name at login; reached through GatewayBase.ApiSecret as well.
 /// </summary>
 private string m_sPassword;
 private string m_sAccessToken;
 private int m_nConnectionTimeout;
 /// <summary>
 /// Milliseconds between permits of the RateGate built in StartMonitorConnectionStatus, so it must
 /// be set before that call.
 /// </summary>
 private int m_nRequestInterval;
 //-------------------------------------------------------
 private ConnectionStatus m_currentStatus;
 private string m_sLabel;
 private ItemList m_items;
 /// <summary>
 /// Log lines, newest first; null until StartMonitorConnectionStatus runs, and AppendLog needs it
 /// non-null.
 /// </summary>
 private List<string> m_messages;
 // Time Gate
 // -----------------------------------------------------------------
 public RateGate Limiter;
 /// <summary>
 /// Orders accepted by SubmitOrder or SendOrder that are waiting to be polled;
 /// CheckOrdersForExecution removes an entry once it is judged filled or canceled.
 /// </summary>
 private List<Order> m_pendingOrders;
 private bool m_bMonitorConnectionStatusActive = false;
 /// <summary>
 /// Taken by RemoveOrderAt; public, so outside code can lock on the same object.
 /// </summary>
 public object syncRoot = new object();
 //-------------------------------------------------
 private QuoteHandler m_quoteReceived = null;
 /// <summary>
 /// Each raise uses ?.Invoke, so a null delegate just means nobody is listening.
 /// </summary>
 private OrderUpdatedHandler m_orderUpdated = null;
 private StatusChangedHandler m_statusChanged = null;
 // Flow Control
 //
 private System.DateTime dtChkPoint = new DateTime(1970, 1, 1);
 /// <summary>
 /// Holds the last value that ElapsedSeconds computed, as a side effect of reading that property.
 /// </summary>
 private ulong lNonceSpan = 0;
 //
 private int nNonceErrorCount = 0;
 /// <summary>
 /// Empty until GetSession succeeds; SendOrder also refreshes it after a 401 reply, and SendRequest
 /// appends it to an auth header.
 /// </summary>
 private string m_sSessionToken = String.Empty;
 /// <summary>
 /// Starts at MinValue, so the first CheckOrdersForExecution sees more than 25 minutes idle and
 /// sends a balance request instead of polling.
 /// </summary>
 private DateTime m_dtLastQuery = DateTime.MinValue;
 #endregion

 #region Constructor

 // OrderSession()

 // -----------------------------------------------------------------

 public OrderSession()

 {

 }

 #endregion

 #region PROPERTIES

 public FXCommonObjects.SessionQualifier SessionQualifier
 {
     get { return m_sessionQualifier; }
     set { m_sessionQualifier = value; }
 }

 /// <summary>
 /// The getter returns one fixed string-table value and the setter discards what it is given, so
 /// the base address cannot be changed from outside.
 /// </summary>
 public string ApiUrl
 {
     get { return StringTable.ye(-473054073); }
     set { }
 }

 public string UserName
 {
     get { return m_sUserName; }
     set { m_sUserName = value; }
 }

 public string Password
 {
     get { return m_sPassword; }
     set { m_sPassword = value; }
 }

 public string AccessToken
 {
     get { return m_sAccessToken; }
     set { m_sAccessToken = value; }
 }

 public int ConnectionTimeout
 {
     get { return m_nConnectionTimeout; }
     set { m_nConnectionTimeout = value; }
 }

 public bool MonitorConnectionStatusActive
 {
     get { return m_bMonitorConnectionStatusActive; }
     set { m_bMonitorConnectionStatusActive = value; }
 }

 public int RequestInterval
 {
     get { return m_nRequestInterval; }
     set { m_nRequestInterval = value; }
 }

 public ConnectionStatus CurrentStatus
 {
     get { return m_currentStatus; }
     set { m_currentStatus = value; }
 }

 public string GetLabel()
 {
     return m_sLabel;
 }

 public void SetLabel(string a_sLabel)
 {
     m_sLabel = a_sLabel;
 }

 public ItemList Items
 {
     get { return m_items; }
     set { m_items = value; }
 }

 public List<string> Messages
 {
     get { return m_messages; }
     set { m_messages = value; }
 }

 public List<Order> PendingOrders
 {
     get { return m_pendingOrders; }
     set { m_pendingOrders = value; }
 }

 public event QuoteHandler QuoteReceived
 {
     add { m_quoteReceived += value; }
     remove { m_quoteReceived -= value; }
 }

 public event OrderUpdatedHandler OrderUpdated
 {
     add { m_orderUpdated += value; }
     remove { m_orderUpdated -= value; }
 }

 public event StatusChangedHandler StatusChanged
 {
     add { m_statusChanged += value; }
     remove { m_statusChanged -= value; }
 }

 // Seconds since 1970-01-01 (UTC)
 // -----------------------------------------------------------------

 public string ElapsedSeconds
 {
     get
     {
         System.DateTime dtNow = System.DateTime.UtcNow;
         // The cast truncates toward zero, so 90.7 seconds since the checkpoint gives "90".
         // Reading the property also overwrites lNonceSpan.
         lNonceSpan = (ulong)(dtNow - dtChkPoint).TotalSeconds;
         return lNonceSpan.ToString();
     }
     set { }
 }


 #endregion

 public void AppendLog(string a_sMessage)
 {
     // Uses local time with a string-table format; the separator and message are added after it.
     string sTime = System.DateTime.Now.ToString(StringTable.ye(-473043968));
     // Inserting at index 0 keeps the list newest-first for anyone reading Messages.
     Messages.Insert(0, sTime + StringTable.ye(-473043713) + a_sMessage);
 }

 #region Destructor

 // -----------------------------------------------------------------

 public void Dispose10()

 {

  // Disposes the limiter before SuppressFinalize, so the finalizer will not later run
  // ReleaseResources a second time.
  ReleaseResources(true);

  GC.SuppressFinalize(this);

 }

 // ReleaseResources(bool a_bDisposing)

 // -----------------------------------------------------------------

 protected void ReleaseResources(bool a_bDisposing)

 {

  // Only an explicit dispose calls RateGate.Dispose; the finalizer path just drops the reference,
  // because that object may already have been finalized.
  if (a_bDisposing)

  {

   if (Limiter != null) Limiter.Dispose();

  }

  // Cleared on both paths, so a repeated call finds null and skips Dispose.
  Limiter = null;

 }
 // -----------------------------------------------------------------

 ~OrderSession()

 {

  // Runs only if Dispose10 was never called.
  ReleaseResources(false);

 }

 #endregion

 #region Public Methods

 public void StartMonitorConnectionStatus()
 {
  // Every start reports DISCONNECTED until something else sets the status.
  CurrentStatus = FXCommonObjects.ConnectionStatus.DISCONNECTED;

  // One permit per RequestInterval milliseconds; any earlier limiter is replaced without being
  // disposed here.
  Limiter = new RateGate(1, TimeSpan.FromMilliseconds(RequestInterval));

  if (Items == null) Items = new ItemList();

  if (Messages == null) Messages = new List<string>();

  // Items and Messages survive a restart, but pending orders are always discarded.
  PendingOrders = new List<Order>();
 }

 /// <summary>
 /// CheckOrdersForExecution passes IndexOf results here, so -1 (order already gone) throws inside
 /// and is silently ignored.
 /// </summary>
 public void RemoveOrderAt(int index)
 {
     lock (syncRoot)
     {
         try
         {
             PendingOrders.RemoveAt(index);
         }
         catch (Exception)
         {

         }
     }
 }

 /// <summary>
 /// Logs in and returns the token field of the JSON reply. It returns an empty string on any setup,
 /// transport, HTTP or parse failure, and each failure is logged.
 /// </summary>
 private string API_AccInfo()
 {
     HttpWebRequest myHttpWebRequest;
     string Response;
     string sRequestData;
     string sUrl = StringTable.ye(-473053849);
     myHttpWebRequest = null;
     sRequestData = null;
     try
     {
  // Url-encoding stops a credential containing & or = from splitting the form; for example, a&b
  // becomes a%26b.
  sRequestData = StringTable.ye(-473053885) + WebUtility.UrlEncode(UserName) + StringTable.ye(-473053900) + WebUtility.UrlEncode(Password) + StringTable.ye(-473053915);
  // The body is sent with the headers instead of waiting for a 100 Continue reply.
  System.Net.ServicePointManager.Expect100Continue = false;
  // These settings are process-wide and apply to every HttpWebRequest made afterwards.
  System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                    System.Net.SecurityProtocolType.Tls11 |
                                                    System.Net.SecurityProtocolType.Tls12;

  // Preparation
  myHttpWebRequest = (HttpWebRequest)WebRequest.Create(sUrl);
  myHttpWebRequest.UserAgent = "Mozilla / 4.0(compatible; MSIE 6.0; Windows NT 5.1)";
  myHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
  myHttpWebRequest.Method = StringTable.ye(-473042169);
  // A reply that does not come within 100 s fails the request instead of blocking.
  myHttpWebRequest.Timeout = 100000;
  // A null proxy skips system proxy detection and connects directly.
  myHttpWebRequest.Proxy = null;
  myHttpWebRequest.Headers.Add(StringTable.ye(-473053706), String.Empty);
  myHttpWebRequest.Headers.Add(StringTable.ye(-473053702), StringTable.ye(-473053720));
 }
 catch (Exception x)
 {
  AppendLog(StringTable.ye(-473053731) + x.Message);
  return string.Empty;
 }

 try
 {
 if (sRequestData != null)
 {
     // Writing the body opens the connection; an exception here is caught below like one from
     // the response.
     using (StreamWriter streamWriter = new StreamWriter(myHttpWebRequest.GetRequestStream()))
  {
                 streamWriter.Write(sRequestData);
             }
 }

  // Get the Data

  HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();

        Stream responseStream = myHttpWebResponse.GetResponseStream();

        StreamReader responseReader = new StreamReader(responseStream);

        Response = responseReader.ReadToEnd();

        responseStream.Close();

        myHttpWebResponse.Close();


  // If the reply is not a JSON object, the cast throws and the general catch logs it.
  JsonObject result = (JsonObject)JsonConvert.Import(Response);

  // A reply without the token field falls through to the empty return, which counts as a failed
  // login.
  if (result[StringTable.ye(-473053792)] != null)
  {
   return result[StringTable.ye(-473053792)].ToString();
  }
 }
 catch (WebException x)
 {
  // A response attached to the exception means the server answered with an error status, so its
  // body is logged.
  if (x.Response != null)
  {
   StreamReader reader = new StreamReader(x.Response.GetResponseStream());
   string str = reader.ReadToEnd();
   HttpStatusCode statusCode = ((HttpWebResponse)x.Response).StatusCode;
   Response = str;
   AppendLog(StringTable.ye(-473053804) + Response);
   x.Response.Close();
  }
  else
  {
   // No response object means the failure happened before any reply, such as a timeout or a DNS
   // failure.
   Response = x.Message;
   AppendLog(StringTable.ye(-473054597) + Response);
  }
 }
 catch (Exception x)
 {
  Response = x.Message;

  AppendLog(StringTable.ye(-473054642) + Response);
 }

 return string.Empty;
}

public void MakePositionsRequest()
 {
 }

 /// <summary>
 /// The single HTTP helper for the session. It reports every outcome through retCode and
 /// sResponseData instead of throwing. ExpectationFailed marks a local failure with no server
 /// status; for example, a timeout gives ExpectationFailed plus the exception text, while a 404
 /// gives NotFound plus the server's error body.
 /// </summary>
 public void SendRequest(String sUrl, string sResource, string data, string sMethod, out string sResponseData, out HttpStatusCode retCode)
 {
     HttpWebRequest myHttpWebRequest = null;
     string sRequestData = null;
     try
     {
         // With null data no body is written, which is how the status, cancel and balance calls
         // are sent.
         if (data != null)
         {
             sRequestData = data;
         }

         System.Net.ServicePointManager.Expect100Continue = false;
   System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                     System.Net.SecurityProtocolType.Tls11 |
                                                     System.Net.SecurityProtocolType.Tls12;

   // Preparation
   myHttpWebRequest = (HttpWebRequest)WebRequest.Create(sUrl);
         myHttpWebRequest.UserAgent = "Mozilla / 4.0(compatible; MSIE 6.0; Windows NT 5.1)";
         myHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
         myHttpWebRequest.Method = sMethod;
         myHttpWebRequest.Timeout = 100000;
         myHttpWebRequest.Proxy = null;
         // Before GetSession succeeds the token is empty, so only the string-table prefix is sent.
         myHttpWebRequest.Headers.Add(StringTable.ye(-473054699), StringTable.ye(-473054719) + m_sSessionToken);
     }
     catch (Exception)
     {
         retCode = HttpStatusCode.ExpectationFailed;
         // Setup failure returns a fixed string-table text as the response.
         sResponseData = StringTable.ye(-473042166);
         return;
     }

     if (sRequestData != null)
     {
         try
         {
         using (StreamWriter streamWriter = new StreamWriter(myHttpWebRequest.GetRequestStream()))
      {
          streamWriter.Write(sRequestData);
      }
         }
         catch (Exception x)
         {
             retCode = HttpStatusCode.ExpectationFailed;
             sResponseData = x.Message;
             return;
         }
     }
     try
     {
         // Stamped before waiting, so even a failed attempt resets the 25-minute idle check.
         m_dtLastQuery = System.DateTime.Now;

         // Get the Data

         HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();

         Stream responseStream = myHttpWebResponse.GetResponseStream();

         StreamReader responseReader = new StreamReader(responseStream);

         sResponseData = responseReader.ReadToEnd();

         responseStream.Close();

         myHttpWebResponse.Close();

         // GetResponse throws WebException for error statuses, so any reply that reaches here, 201
         // included, is reported as OK.
         retCode = HttpStatusCode.OK;
     }
     catch (WebException webEx)
     {
         if (webEx.Response != null)
         {
             StreamReader reader = new StreamReader(webEx.Response.GetResponseStream());
             string errResponse = reader.ReadToEnd();
             HttpStatusCode errStatusCode = ((HttpWebResponse)webEx.Response).StatusCode;
             // The server's real status, for example Unauthorized, is passed on; SendOrder acts on
             // that value.
             retCode = errStatusCode;
             sResponseData = errResponse;
             reader.Close();
             webEx.Response.Close();
         }
         else
         {
             retCode = HttpStatusCode.ExpectationFailed;
             sResponseData = webEx.Message;
         }
     }
     catch (Exception x)
     {
         retCode = HttpStatusCode.ExpectationFailed;
         sResponseData = x.Message;
     }
 }

 #endregion

 /// <summary>
 /// Computes the volume-weighted fill price over all executions. For example, 2 at 100 and 1 at 103
 /// give 303 / 3 = 101. order.Swap holds the quantity already reported, so a partial-fill event
 /// carries only the new increment.
 /// </summary>
 private void CheckEvent(JsonArray executions, Order order)
 {
  double dTotal = 0;
  double dCumQty = 0,
          dQty,
          dOldCumQtyBuy = 0,
          dOldCumQtySel = 0;
  string bs;

  // An empty list returns before FillPrice is touched.
  if (executions.Length == 0) return;

  for (int j = 0; j < executions.Length; j++)
  {
   JsonObject jsonrow = (JsonObject)executions[j];

   try
   {
    dQty = double.Parse(jsonrow[StringTable.ye(-473045198)].ToString());

    // If the price fails to parse, the exception comes before dCumQty is increased, so the row
    // adds nothing.
    dTotal += double.Parse(jsonrow[StringTable.ye(-473043827)].ToString()) * dQty;

    dCumQty += dQty;

    bs = jsonrow[StringTable.ye(-473052692)].ToString();
    if (bs == StringTable.ye(-473043834))
    {
     dOldCumQtyBuy += dCumQty;
    }
    else
    {
     dOldCumQtySel += dCumQty;
    }
   }
   catch (Exception)
   {
   }
  } // for

  // If no row parses, dCumQty stays 0 and the double division gives NaN.
  order.FillPrice = dTotal / dCumQty;
  // Reports only when quantity grew since the last report and the order is not fully done; a
  // complete fill is left to the caller.
  if (dCumQty > order.Swap && dCumQty != order.Quantity)
  {
   double dRemaining = order.Quantity - dCumQty;

   Order status = new Order(order);

   status.Status = ordStatus.PARTIALY_FILLED;

   // With Quantity 10, Swap 2 and 5 now filled, this event carries 3, Swap becomes 5, and 5
   // remain.
   status.Quantity = dCumQty - order.Swap;

   status.FillPrice = dTotal / dCumQty;

   order.Attempts = order.Attempts + 1;

   order.Swap = dCumQty;

   AppendLog(String.Format(StringTable.ye(-473045051),
       status.Quantity.ToString(StringTable.ye(-473039827)),
       order.Quantity.ToString(StringTable.ye(-473039827)),
       order.Account,
       status.FillPrice.ToString(StringTable.ye(-473044433)),
       dRemaining.ToString(StringTable.ye(-473039827))));

   m_orderUpdated?.Invoke(this, status);
  }
 }

 /// <summary>
 /// Polls each pending order by its server id, then decides between still pending, filled and
 /// canceled. It raises OrderUpdated and removes each finished order. Any exception is logged and
 /// ends the pass.
 /// </summary>
 public void CheckOrdersForExecution()
 {
  try
  {
   if ((System.DateTime.Now - m_dtLastQuery).TotalMinutes > 25)
   {
    // With null arguments the balance call only sends its request, which also refreshes
    // m_dtLastQuery; this pass then polls nothing.
    GetAccountBalances(null, null);
    AppendLog(StringTable.ye(-473054477));
    return;
   }

   if (PendingOrders.Count < 1) return;

   string sResult = string.Empty;

   string sSide = null;

   HttpStatusCode retCode;

   for (int I = 0; I < PendingOrders.Count; I++)
   {
    Order order = PendingOrders[I];

    string Url = ApiUrl + StringTable.ye(-473054505) + order.Account;

    // sSide is null, so the status request carries no body.
    SendRequest(Url, string.Empty, sSide, StringTable.ye(-473043740), out sResult, out retCode);

    // A reply equal to a fixed string-table value is treated like a failure, and the order stays
    // pending.
    if (retCode == HttpStatusCode.OK && sResult != StringTable.ye(-473043796))
    {
     // Skips an order that left the list while its request was in flight.
     if (PendingOrders.IndexOf(order) < 0) continue;

     JsonObject orderInformation = (JsonObject)JsonConvert.Import(sResult);

     JsonArray executions = (JsonArray)orderInformation[StringTable.ye(-473045170)];

     // Without this field the order counts as still working: partial fills are reported, and the
     // order stays pending.
     if (orderInformation[StringTable.ye(-473054538)] == null)
     {
      CheckEvent(executions, order);
      continue;
     }

     double nFillPositions = (orderInformation[StringTable.ye(-473054557)] != null) ? double.Parse(orderInformation[StringTable.ye(-473054557)].ToString()) : 0;

     double nRemPositions = (orderInformation[StringTable.ye(-473054573)] != null) ? double.Parse(orderInformation[StringTable.ye(-473054573)].ToString()) : 0;

     double nCumQty = double.Parse(orderInformation[StringTable.ye(-473054592)].ToString());

     double nLeavesQty = double.Parse(orderInformation[StringTable.ye(-473054352)].ToString());

     // Filled when a nonzero filled count equals the cumulative quantity, or a nonzero remaining
     // count equals the leaves quantity; for example, a filled count of 5 with a cumulative
     // quantity of 5.
     if ((nFillPositions != 0 && nCumQty == nFillPositions) || (nRemPositions != 0 && nLeavesQty == nRemPositions))
     {
      order.Status = ordStatus.FILLED;
      // Runs after the status is set to FILLED, so FillPrice is computed before the event fires.
      CheckEvent(executions, order);
      AppendLog(string.Format(StringTable.ye(-473044460), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433))));
      m_orderUpdated?.Invoke(this, order);
      RemoveOrderAt(PendingOrders.IndexOf(order));
      // Removal shifts the indices; after I = 0 the loop's increment continues from index 1.
      I = 0;
     }
     else
     {
      // Any other reply that has the field counts as canceled, and the raw response is logged.
      AppendLog(string.Format(StringTable.ye(-473043505), order.Account, sResult));
      order.Status = ordStatus.CANCELED;
      m_orderUpdated?.Invoke(this, order);
      RemoveOrderAt(PendingOrders.IndexOf(order));
      I = 0;
     }
    }
   }
  }
  catch (Exception x)
  {
   AppendLog(StringTable.ye(-473044228) + x.StackTrace);
  }
 }

 /// <summary>
 /// Always false, so callers should not attempt amendments through this session.
 /// </summary>
 public bool CanAmend(Order order)
 {
  return false;
 }

 public bool CanCancel(Order order)
 {
  return true;
 }


 /// <summary>
 /// Used for simulated orders. A BUY sets the body and a SELL appends to it; a null body plus a
 /// string is just that string, and any other side sends no body. A success marks the order FILLED
 /// at once and queues it for polling.
 /// </summary>
 public bool SubmitOrder(Order order)
 {
  string post_a = null,
                      sResult;

  if (order.Side == ordSide.BUY)
  {
   post_a = string.Format(StringTable.ye(-473054366), order.Quantity);
  }
  if (order.Side == ordSide.SELL)
  {
   post_a += string.Format(StringTable.ye(-473054370), order.Quantity);
  }

  AppendLog(StringTable.ye(-473054389) + post_a);

  string Url = ApiUrl + StringTable.ye(-473054424) + order.Account;

  SendRequest(Url, string.Empty, post_a, StringTable.ye(-473054454), out sResult, out HttpStatusCode retcode); // Send the Request

  if (retcode == HttpStatusCode.OK && sResult != StringTable.ye(-473043796))
  {
   // Nothing here catches a parse failure, so a malformed success reply throws to the caller.
   JsonObject result = (JsonObject)JsonConvert.Import(sResult);
   order.Account = result[StringTable.ye(-473050450)].ToString();
   AppendLog(string.Format(StringTable.ye(-473054224), order.Account));
   order.Status = ordStatus.FILLED;
   m_orderUpdated?.Invoke(this, order);
   PendingOrders.Add(new Order(order));

   return true;
  }

  // The server's reply is kept on the order so callers can see why it was rejected.
  order.Note = sResult;
  order.Status = ordStatus.REJECTED;
  m_orderUpdated?.Invoke(this, order);
  AppendLog(string.Format(StringTable.ye(-473054249), retcode.ToString(), sResult));
  return false;
 }


 /// <summary>
 /// Live orders build a form body from type, currencies, amount, total, time in force and an
 /// optional flag. A rejection, or an OK reply that cannot be parsed, marks the order REJECTED and
 /// returns false.
 /// </summary>
 public bool SendOrder(Order order)
 {
  string Url, sResult;
  bool bResult;

  if (order.IsSimulated)
  {
   bResult = SubmitOrder(order);
  }
  else
  {
   string post_a = null;

   string ordtype = StringTable.ye(-473047970);
   if (order.OrderType == ordType.LIMIT)
   {
    ordtype = StringTable.ye(-473048011);
   }

   // The last three characters are the quote currency; for example, ETHBTC splits into ETH and
   // BTC. A venue shorter than three characters makes Substring throw.
   String symbol = order.Venue.Substring(0, order.Venue.Length - 3),
                   sCcy = order.Venue.Substring(order.Venue.Length - 3, 3);
   // Limit orders are priced at LimitPrice, and all other types at RequestedPrice.
   double dPrice = order.OrderType == ordType.LIMIT ? order.LimitPrice : order.RequestedPrice;
   string sBase = symbol,
           sQuote = sCcy;

   string sAmount = order.Quantity.ToString(StringTable.ye(-473044433));
   // For the default type the total is left empty and only the amount is sent.
   string sTotal = ordtype != StringTable.ye(-473047970) ?
                           (order.Quantity * dPrice).ToString(StringTable.ye(-473044433)) : string.Empty;

   // A sell swaps the currency pair and moves quantity into the total. For example, a limit sell
   // of 2 at 0.05 sends total 2 and amount 0.1, while a market sell sends no amount.
   if (order.Side == ordSide.SELL)
   {
    sBase = sCcy;
    sQuote = symbol;
    sTotal = order.Quantity.ToString(StringTable.ye(-473044433));
    sAmount = ordtype != StringTable.ye(-473047970) ?
                           (order.Quantity * dPrice).ToString(StringTable.ye(-473044433)) : string.Empty;
   }

   // Starts at the same value as FOK, so a time in force that is not listed keeps it.
   string tif = StringTable.ye(-473054302);
   switch (order.TimeInForce)
   {
    case ordTimeInForce.GTC:
    tif = StringTable.ye(-473046359);
    break;
    case ordTimeInForce.IOC:
    tif = StringTable.ye(-473046367);
    break;
    case ordTimeInForce.GTD:
    tif = StringTable.ye(-473046383);
    break;
    case ordTimeInForce.FOK:
    tif = StringTable.ye(-473054302);
    break;
   }
   // Market orders always send that value, whatever TimeInForce says.
   if (order.OrderType == ordType.MARKET) tif = StringTable.ye(-473054302);

   post_a = string.Format(StringTable.ye(-473054294), ordtype, sBase, sQuote);
   // Empty pieces are left out of the body rather than sent blank.
   if (sAmount != string.Empty)
   {
    post_a = post_a + StringTable.ye(-473055135) + sAmount;
   }
   if (sTotal != string.Empty)
   {
    post_a = post_a + StringTable.ye(-473055137) + sTotal;
   }
   post_a = post_a + StringTable.ye(-473045641) + tif;
   if (order.Rank > 0)
   {
    post_a += StringTable.ye(-473055158);
   }

   AppendLog(StringTable.ye(-473044099) + post_a);

   Url = ApiUrl + StringTable.ye(-473055175);

   SendRequest(Url, string.Empty, post_a, StringTable.ye(-473042169), out sResult, out HttpStatusCode retcode);

   if (retcode == HttpStatusCode.OK && sResult != StringTable.ye(-473043796))
   {
    AppendLog(StringTable.ye(-473044134) + sResult);
    try
    {
     JsonObject result = (JsonObject)JsonConvert.Import(sResult);

     // The id from the reply replaces order.Account, and polling and cancelling use that id
     // afterwards.
     order.Account = result[StringTable.ye(-473050450)].ToString();
     AppendLog(string.Format(StringTable.ye(-473044222), order.Account));

     order.Status = ordStatus.OPENED;
     m_orderUpdated?.Invoke(this, order);
     PendingOrders.Add(new Order(order));
     bResult = true;
    }
    catch (Exception x)
    {
     AppendLog(StringTable.ye(-473043993) + x.StackTrace);
     order.Status = ordStatus.REJECTED;
     m_orderUpdated?.Invoke(this, order);
     bResult = false;
    }
   }
   else
   {
    order.Note = sResult;
    order.Status = ordStatus.REJECTED;
    m_orderUpdated?.Invoke(this, order);
    AppendLog(String.Format(StringTable.ye(-473044045), retcode.ToString(), sResult));
    // A 401 fetches a new token for later calls; this order is still rejected and is not resent.
    if (retcode == HttpStatusCode.Unauthorized)
    {
     m_sSessionToken = API_AccInfo();
    }
    bResult = false;
   }

  }
  return bResult;
 }


 /// <summary>
 /// Marks every pending entry with this server id as hedged before sending, whatever the result. On
 /// success the order stays in PendingOrders, and only CheckOrdersForExecution removes it later.
 /// </summary>
 public bool CancelOrder(Order order)
 {
     string Results, sSide = null;
     AppendLog(StringTable.ye(-473044082) + order.Account);
     int I;
     for (I = 0; I < PendingOrders.Count; I++)
     {
         if (PendingOrders[I].Account == order.Account)
         {
             PendingOrders[I].IsHedged = true;
         }
     }

  HttpStatusCode retcode;
  string Url = ApiUrl + StringTable.ye(-473055205) + order.Account;
     // Sent with no body, using the same method string as SubmitOrder.
     SendRequest(Url, string.Empty, sSide, StringTable.ye(-473054454), out Results, out retcode);

  if (retcode == HttpStatusCode.OK && Results != StringTable.ye(-473043796))
  {
   try
   {
    AppendLog(string.Format(StringTable.ye(-473047682), order.Account, Results));
   }
   catch (Exception) { }
  }
  else
  {
   // Only a failed request raises an event; a successful cancel just logs and returns true.
   order.Status = ordStatus.CANCEL_REJECTED;
   m_orderUpdated?.Invoke(this, order);
   AppendLog(String.Format(StringTable.ye(-473044963), order.Account, retcode.ToString(), Results));
   return false;
  }
   return true;
 }


 /// <summary>
 /// Reads a JSON object whose property names are keys and whose values are amounts, and copies the
 /// positive ones into Balances. For example, a key with 1.5 is added and a key with 0 is skipped.
 /// Add throws if Balances already holds that key.
 /// </summary>
 public void GetAccountBalances(List<string> CcyEnabled, Dictionary<string, string> Balances)
 {
  string sResData;
  string Url = ApiUrl + StringTable.ye(-473054982);

  HttpStatusCode retCode;
  SendRequest(Url, string.Empty, null, StringTable.ye(-473043740), out sResData, out retCode);

  if (retCode == HttpStatusCode.OK && sResData != StringTable.ye(-473043796))
  {
   // Two null arguments make this a plain request with no parsing.
   if (CcyEnabled == null && Balances == null) return;

   JsonObject jsonResponse = (JsonObject)JsonConvert.Import(sResData);

   String ccyType;
   double amountCash;

   JsonObject jsonData = (JsonObject)jsonResponse[StringTable.ye(-473055020)];
   if (jsonData == null) return;

   List<string> accNames = new List<string>();
   jsonData.ListNames(accNames);

   for (int j = 0; j < accNames.Count; j++)
   {
    ccyType = jsonData[accNames[j]].ToString();

    amountCash = double.Parse(ccyType);

    if (amountCash > 0)
    {
     Balances.Add(accNames[j], amountCash.ToString());
    }
   }
  }
 }


 /// <summary>
 /// Always false.
 /// </summary>
 public bool GetMarketPrice(List<Position> bookItems, List<string> CcyPairs)
 {
     return false;
 }

 /// <summary>
 /// Posts the pair to ApiUrl. It returns a nested price field only when the reply's status field
 /// equals the expected string-table value, and returns empty otherwise; transport failures are
 /// logged first.
 /// </summary>
 public string GetMarketPriceBittrex(string ccyPair)
 {

  HttpStatusCode retCode;
  string sResData;
  string sData = StringTable.ye(-473047612) + ccyPair;
  string Url = ApiUrl;
  SendRequest(Url, StringTable.ye(-473047628), sData, StringTable.ye(-473042169), out sResData, out retCode);

     if (retCode == HttpStatusCode.OK && sResData != StringTable.ye(-473043796))
     {
         JsonObject jsonBody = (JsonObject)JsonConvert.Import(sResData);
         string responseResult = jsonBody[StringTable.ye(-473045577)].ToString();
         if (responseResult != StringTable.ye(-473046359))
         {
             return string.Empty;
         }
         JsonObject items = (JsonObject)jsonBody[StringTable.ye(-473047636)];
         // A missing price field returns empty instead of throwing.
         if (items[StringTable.ye(-473045575)] == null)
         {
             return string.Empty;
         }
         return items[StringTable.ye(-473045575)].ToString();
     }
     else
     {
         AppendLog(StringTable.ye(-473044840) + ccyPair + StringTable.ye(-473044632) + sResData);
         return String.Empty;
     }
 }

 /// <summary>
 /// Posts symbol, amount and option and returns one field of the nested result. There is no try
 /// here, so JSON errors reach the caller.
 /// </summary>
 public string GetQuote(string a_sSymbol, double a_dAmount, string a_sOption)
 {
  HttpStatusCode retCode;
  string sResData;
  string sData = null;
  string Url = ApiUrl;
  // The amount is formatted with a string-table format before it joins the body.
  sData = StringTable.ye(-473047663) + a_sSymbol + StringTable.ye(-473044663) + a_dAmount.ToString(StringTable.ye(-473044680)) + StringTable.ye(-473044703) + a_sOption;
  SendRequest(Url, StringTable.ye(-473044719), sData, StringTable.ye(-473042169), out sResData, out retCode);

     if (retCode == HttpStatusCode.OK && sResData != StringTable.ye(-473043796))
     {
         JsonObject jsonBody = (JsonObject)JsonConvert.Import(sResData);
         string responseResult = jsonBody[StringTable.ye(-473045577)].ToString();
         if (responseResult != StringTable.ye(-473046359))
         {
             return string.Empty;
         }
         JsonObject items = (JsonObject)jsonBody[StringTable.ye(-473047636)];
         return items[StringTable.ye(-473047666)].ToString();
     }
     else
     {
         AppendLog(StringTable.ye(-473044493) + a_sSymbol + StringTable.ye(-473044632) + sResData);
         return String.Empty;
     }
 }

 public bool GetSession()
 {
     // Logs the same message whatever the result; success is judged only by whether the token is
     // non-empty.
     m_sSessionToken = API_AccInfo();
     AppendLog(StringTable.ye(-473055016));
     return m_sSessionToken != string.Empty;
 }

 #region GatewayBase

 /// <summary>
 /// The interface members below map onto this class's own members under different names. For
 /// example, WorkThreadsCount reads ConnectionTimeout and AccountBalance returns the log list.
 /// </summary>
 int GatewayBase.UpdateStatusInterval { get { return RequestInterval; } set { RequestInterval = value; } }

 string GatewayBase.PublicKey { get { return UserName; } set { UserName = value; } }

 string GatewayBase.ApiSecret { get { return Password; } set { Password = value; } }

 string GatewayBase.Passphrase { get { return AccessToken; } set { AccessToken = value; } }

 int GatewayBase.WorkThreadsCount { get { return ConnectionTimeout; } set { ConnectionTimeout = value; } }

 bool GatewayBase.OpenAccessKeysForChannel { get { return MonitorConnectionStatusActive; } set { MonitorConnectionStatusActive = value; } }

 ConnectionStatus GatewayBase.ConnectionStatus { get { return CurrentStatus; } set { CurrentStatus = value; } }

 ItemList GatewayBase.Instruments { get { return Items; } set { Items = value; } }

 List<string> GatewayBase.AccountBalance { get { return Messages; } set { Messages = value; } }

 event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }

 event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteReceived += value; } remove { QuoteReceived -= value; } }

 event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

 /// <summary>
 /// Must come before the others, because it creates the lists they depend on.
 /// </summary>
 void GatewayBase.CreateWorkObject() { StartMonitorConnectionStatus(); }

 void GatewayBase.RefreshQuotes() { MakePositionsRequest(); }

 /// <summary>
 /// Succeeds only when a non-empty token was returned.
 /// </summary>
 bool GatewayBase.StartTradeConnect() { return GetSession(); }

 void GatewayBase.UpdateOrderStatus() { CheckOrdersForExecution(); }

 /// <summary>
 /// The settings dictionary becomes the target for positive balances.
 /// </summary>
 void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetAccountBalances(symbols, settings); }

 string GatewayBase.GetBalanceInformation(string key) { return GetMarketPriceBittrex(key); }

 string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return GetQuote(asset, amount, destination); }

 #endregion

}
