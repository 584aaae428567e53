/*
 * Connects a trading application to a REST order venue. Each request sent through SendRequest is
 * signed with HMAC-SHA256 over the timestamp, method, path and body. The class polls order books
 * for quotes, places and cancels orders, and polls open orders so it can raise fill and cancel
 * events. Initialize must run first, because it creates the rate gate, the log and order lists,
 * and reads a settings file that can override AccountNumber and BaseUrl. Orders accepted by
 * SendOrder are added to Orders, which CheckOrders walks and prunes, and subscribers learn of
 * changes through QuoteUpdated and OrderUpdated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

internal sealed partial class OrderGateway5 : GatewayBase
{
  /// <summary>
  /// Created by Initialize to let one call through per RequestInterval milliseconds, and released
  /// by Dispose.
  /// </summary>
  public RateGate RequestLimiter;
  /// <summary>
  /// Stays empty unless LoadSettings finds a matching line in the settings file.
  /// </summary>
  public string AccountNumber = string.Empty;
  /// <summary>
  /// Starts from a string table value; LoadSettings may replace it, and RestUrl reads it for every
  /// order, status and fee request.
  /// </summary>
  public string BaseUrl = StringTable.ye(-473064895);
  /// <summary>
  /// Lock taken by RemoveOrderAt around removals from Orders.
  /// </summary>
  public object syncRoot = new object();
  /// <summary>
  /// Unix epoch, the zero point for the millisecond count in Nonce.
  /// </summary>
  private DateTime epoch = new DateTime(1970, 1, 1);
  private ulong lastNonce = 0;
  private string accountId;

  public FXCommonObjects.SessionQualifier Session { get; set; }

  /// <summary>
  /// Reading returns BaseUrl. Assignments are ignored, so the URL changes only through the BaseUrl
  /// field or the settings file.
  /// </summary>
  public string RestUrl
  {
    get
    {
      return BaseUrl;
    }
    set
    {
    }
  }

  public string ApiKey { get; set; }

  public string ApiSecret { get; set; }

  public string Passphrase { get; set; }

  public int UpdateFrequency { get; set; }

  public bool Enabled { get; set; }

  public int RequestInterval { get; set; }

  public FXCommonObjects.ConnectionStatus Status { get; set; }

  public string GetAccountId()
  {
    return accountId;
  }

  public void SetAccountId(string value)
  {
    accountId = value;
  }

  public ItemList Instruments { get; set; }

  public List<string> Messages { get; set; }

  public List<Order> Orders { get; set; }

  public event QuoteHandler QuoteUpdated;

  public event OrderUpdatedHandler OrderUpdated;

  public event StatusChangedHandler StatusChanged;

  /// <summary>
  /// Prefixes the message with the local time in a string table format plus a separator. It inserts
  /// at index 0, so Messages reads newest first. Messages must be non-null, which Initialize
  /// ensures, and it is locked on itself, so readers should lock the same list.
  /// </summary>
  public void AddLog(string message)
  {
    string time = DateTime.Now.ToString(StringTable.ye(-473043968));
    lock (Messages)
      Messages.Insert(0, string.Concat(time, StringTable.ye(-473043713), message));
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Only the Dispose() path releases the RateGate. The finalizer path just drops the reference,
  /// because other managed objects may already be finalized by then.
  /// </summary>
  protected void Dispose(bool disposing)
  {
    if (disposing)
    {
      if (RequestLimiter != null)
        RequestLimiter.Dispose();
    }
    RequestLimiter = null;
  }

  ~OrderGateway5()
  {
    Dispose(false);
  }

  /// <summary>
  /// Milliseconds since the Unix epoch in UTC. For example, a clock 1.5 seconds past the epoch
  /// yields "1500". Each read also stores the value in lastNonce, and the setter ignores its value.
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

  /// <summary>
  /// RequestInterval must be set before this call, because the rate gate is built from it.
  /// Instruments and Messages are kept if a caller already supplied them, while Orders is replaced
  /// with an empty list on every call.
  /// </summary>
  public void Initialize()
  {
    Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
    RequestLimiter = new RateGate(1, TimeSpan.FromMilliseconds((double)RequestInterval));
    if (Instruments == null)
      Instruments = new ItemList();
    if (Messages == null)
      Messages = new List<string>();
    Orders = new List<Order>();
    LoadSettings();
  }

  /// <summary>
  /// Reads a file that sits next to the executing assembly; a missing file leaves the defaults.
  /// Split('=')[1] keeps only the text between the first and second '=', so "BaseUrl=a=b" gives
  /// "a". A key with no '=' after it makes the index throw.
  /// </summary>
  private void LoadSettings()
  {
    string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.ye(-473064920);
    if (!File.Exists(path))
      return;
    string[] lines = File.ReadAllLines(path);
    // The predicate delegates are created on first use and cached in static fields, so later calls
    // reuse them.
    if (lines.Any(Predicates.HasAccountNumberPredicate ?? (Predicates.HasAccountNumberPredicate = Predicates.Instance.HasAccountNumber)))
      AccountNumber = lines.FirstOrDefault(Predicates.IsAccountNumberPredicate ?? (Predicates.IsAccountNumberPredicate = Predicates.Instance.IsAccountNumberLine)).Split('=')[1];
    if (lines.Any(Predicates.HasBaseUrlPredicate ?? (Predicates.HasBaseUrlPredicate = Predicates.Instance.HasBaseUrl)))
      BaseUrl = lines.FirstOrDefault(Predicates.IsBaseUrlPredicate ?? (Predicates.IsBaseUrlPredicate = Predicates.Instance.IsBaseUrlLine)).Split('=')[1];
  }

  /// <summary>
  /// Runs under syncRoot. An out-of-range index, such as the -1 that IndexOf returns for an order
  /// no longer in the list, throws inside the try and is swallowed, so the call does nothing.
  /// </summary>
  public void RemoveOrderAt(int index)
  {
    lock (syncRoot)
    {
      try
      {
        Orders.RemoveAt(index);
      }
      catch (Exception)
      {
      }
    }
  }

  /// <summary>
  /// Appends the instrument name and a depth of 5 to RestUrl and fetches the book through
  /// Hashing.SendHttpRequest. It then takes the first ask and first bid levels, each an array of
  /// price then size.
  /// </summary>
  public void RefreshQuote(Instrument instrument)
  {
    string url = string.Concat(RestUrl, string.Format(StringTable.ye(-473064936), instrument.Name, 5));
    string response;
    HttpStatusCode status;
    string statusText;
    Hashing.SendHttpRequest(url, string.Empty, null, StringTable.ye(-473043740), StringTable.ye(-473046715), StringTable.ye(-473046724), out response, out status, out statusText, string.Empty);
    // A response equal to the fixed string table value is treated like a failed request and only
    // logged.
    if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
    {
      try
      {
        JsonObject book = (JsonObject)JsonConvert.Import(response);
        JsonArray asks = (JsonArray)book[StringTable.ye(-473046539)];
        JsonArray bids = (JsonArray)book[StringTable.ye(-473046536)];
        JsonArray bestAsk = (JsonArray)asks[0];
        JsonArray bestBid = (JsonArray)bids[0];
        // The old prices are kept so a change can be detected after the new values are written.
        double previousBid = instrument.bidPrice;
        double previousAsk = instrument.askPrice;
        instrument.bidPrice = double.Parse(bestBid[0].ToString());
        instrument.askPrice = double.Parse(bestAsk[0].ToString());
        instrument.bidSize = double.Parse(bestBid[1].ToString());
        instrument.askSize = double.Parse(bestAsk[1].ToString());
        instrument.bidTime = DateTime.Now;
        instrument.askTime = DateTime.Now;
        // Only a price move larger than 1E-06 raises QuoteUpdated; a change in size alone does
        // not. For example, a bid going from 100.0 to 100.0000005 raises no event.
        if ((Math.Abs(instrument.bidPrice - previousBid) > 1E-06 || Math.Abs(instrument.askPrice - previousAsk) > 1E-06) && QuoteUpdated != null)
          QuoteUpdated(this, instrument);
      }
      catch (Exception ex)
      {
        // Any parse or cast failure, such as an empty asks array, logs the message and zeroes both
        // prices. The next good refresh therefore compares against zero.
        AddLog(string.Format(StringTable.ye(-473043614), ex.Message));
        instrument.bidPrice = 0.0;
        instrument.askPrice = 0.0;
      }
    }
    else
    {
      AddLog(string.Format(StringTable.ye(-473043644), status, Hashing.ExtractSegment(response), statusText));
    }
  }

  /// <summary>
  /// With one instrument, the refresh runs on the calling thread. With more, each instrument gets
  /// its own new thread and the method returns without waiting, so quotes and QuoteUpdated events
  /// arrive concurrently from those threads.
  /// </summary>
  public void RefreshQuotes()
  {
    if (Instruments.Count == 1)
    {
      RefreshQuote(Instruments[0]);
    }
    else
    {
      for (int index = 0; index < Instruments.Count; index++)
      {
        PriceRefreshWorker worker = new PriceRefreshWorker();
        worker.Owner = this;
        worker.Instrument = Instruments[index];
        Thread thread = new Thread(new ThreadStart(worker.Run));
        thread.Start();
      }
    }
  }

  /// <summary>
  /// Builds, signs, sends and reads one request. On success, httpStatus is OK and response holds
  /// the body. On an HTTP error, the server's status and error body are returned. Any other failure
  /// gives ExpectationFailed with an exception message or a fixed text.
  /// </summary>
  public void SendRequest(
    string url,
    string urlParameters,
    string body,
    string requestMethod,
    out string response,
    out HttpStatusCode httpStatus)
  {
    HttpWebRequest httpWebRequest = null;
    try
    {
      // These ServicePointManager settings are process-wide and affect every later request made
      // through it, not just this one.
      ServicePointManager.Expect100Continue = false;
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Concat(url, urlParameters));
      httpWebRequest.UserAgent = StringTable.ye(-473042057);
      httpWebRequest.ContentType = StringTable.ye(-473046715);
      httpWebRequest.Accept = StringTable.ye(-473046715);
      httpWebRequest.Method = requestMethod;
      httpWebRequest.Proxy = null;
      DateTime now = DateTime.Now;
      // The local time is converted to UTC and formatted once. The same string is both signed and
      // sent as a header, so the two always match.
      string timestamp = TimeZoneInfo.ConvertTimeToUtc(now).ToString(StringTable.ye(-473063659));
      // PathAndQuery includes any query text that came in through urlParameters. The signed string
      // is timestamp, then method, then this path, then the body when there is one.
      string pathAndQuery = httpWebRequest.RequestUri.PathAndQuery;
      string signature = string.Empty;
      byte[] key = Encoding.UTF8.GetBytes(ApiSecret);
      // An empty body, as CancelOrder passes, counts as non-null. It signs the same text as no
      // body but still opens and writes the request stream below.
      if (body != null)
        signature = Hashing.HmacSha256Base64(string.Concat(timestamp, requestMethod, pathAndQuery, body), key);
      else
        signature = Hashing.HmacSha256Base64(string.Concat(timestamp, requestMethod, pathAndQuery), key);
      // Four headers carry the key, signature, timestamp and passphrase; their names come from the
      // string table.
      httpWebRequest.Headers.Add(StringTable.ye(-473063436), ApiKey);
      httpWebRequest.Headers.Add(StringTable.ye(-473063456), signature);
      httpWebRequest.Headers.Add(StringTable.ye(-473063459), timestamp);
      httpWebRequest.Headers.Add(StringTable.ye(-473063501), Passphrase);
    }
    catch (Exception)
    {
      // Setup failures end up here, for example a null ApiSecret throwing inside GetBytes. No
      // request is sent.
      httpStatus = HttpStatusCode.ExpectationFailed;
      response = StringTable.ye(-473042166);
      return;
    }
    try
    {
      if (body != null)
      {
        using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
          streamWriter.Write(body);
      }
      // HttpWebRequest throws WebException for non-success statuses, so reaching the next lines
      // means success, and any 2xx is reported as OK.
      HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
      Stream responseStream = webResponse.GetResponseStream();
      StreamReader reader = new StreamReader(responseStream);
      response = reader.ReadToEnd();
      responseStream.Close();
      webResponse.Close();
      httpStatus = HttpStatusCode.OK;
    }
    catch (WebException ex)
    {
      // With a server response, the error body and real status code are passed back so callers can
      // log them.
      if (ex.Response != null)
      {
        string end = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
        httpStatus = ((HttpWebResponse)ex.Response).StatusCode;
        response = end;
        ex.Response.Close();
      }
      else
      {
        httpStatus = HttpStatusCode.ExpectationFailed;
        response = ex.Message;
      }
    }
    catch (Exception ex)
    {
      httpStatus = HttpStatusCode.ExpectationFailed;
      response = ex.Message;
    }
  }

  /// <summary>
  /// For each tracked order, this asks the venue for the order's status by venue and account id.
  /// Unreachable or empty replies are skipped. Three states are ignored, and the remaining ones
  /// drive fill, cancel and partial-fill events. Any exception logs its stack trace and ends the
  /// pass.
  /// </summary>
  public void CheckOrders()
  {
    try
    {
      if (Orders.Count < 1)
        return;
      for (int index = 0; index < Orders.Count; index++)
      {
        Order order = Orders[index];
        string url = string.Concat(new string[] { RestUrl, StringTable.ye(-473058602), order.Venue, StringTable.ye(-473039635), order.Account });
        string body;
        HttpStatusCode statusCode;
        SendRequest(url, string.Empty, null, StringTable.ye(-473043740), out body, out statusCode);
        if (statusCode != HttpStatusCode.OK || body == StringTable.ye(-473043796))
          continue;
        // An order removed by another thread while its request was in flight ends this pass.
        if (Orders.IndexOf(order) < 0)
          return;
        JsonObject jsonObject = (JsonObject)JsonConvert.Import(body);
        string state = jsonObject[StringTable.ye(-473056470)].ToString();
        if (state == StringTable.ye(-473045457) || state == StringTable.ye(-473046383) || state == StringTable.ye(-473054302))
          continue;
        // The parsed value is discarded, but a missing or non-numeric field still throws and ends
        // the pass through the outer catch.
        double.Parse(jsonObject[StringTable.ye(-473056219)].ToString());
        double filled = double.Parse(jsonObject[StringTable.ye(-473064734)].ToString());
        // The price comes from one field directly, or else from another divided by the filled
        // quantity. For example, 250 divided by 2.5 filled gives 100.
        double price = 0.0;
        if (jsonObject[StringTable.ye(-473064360)] != null)
          price = double.Parse(jsonObject[StringTable.ye(-473064360)].ToString());
        else if (jsonObject[StringTable.ye(-473064749)] != null)
          price = double.Parse(jsonObject[StringTable.ye(-473064749)].ToString()) / filled;
        // Fully filled: the tracked order is reported as FILLED and removed. Removal shifts the
        // later orders down, so the loop counter is reset.
        if (state == StringTable.ye(-473046367))
        {
          order.FillPrice = price;
          order.Status = FXCommonObjects.ordStatus.FILLED;
          AddLog(string.Format(StringTable.ye(-473048258), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433)), body));
          OrderUpdated?.Invoke(this, order);
          RemoveOrderAt(Orders.IndexOf(order));
          index = 0;
        }
        else if (state == StringTable.ye(-473064754))
        {
          // Swap holds the quantity already reported as filled. The new fill is the difference;
          // for example, Swap 1 and filled 3 report a fill of 2, and Swap becomes 3.
          if (order.Swap < filled)
          {
            Order fill = new Order(order);
            fill.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
            fill.Quantity = filled - order.Swap;
            fill.FillPrice = price;
            order.Swap = filled;
            AddLog(string.Format(StringTable.ye(-473043570), fill.Quantity.ToString(StringTable.ye(-473039827)), order.Quantity.ToString(StringTable.ye(-473039827)), order.Account, fill.FillPrice.ToString(StringTable.ye(-473044433)), (order.Quantity - order.Swap).ToString(StringTable.ye(-473039827)), body));
            OrderUpdated?.Invoke(this, fill);
          }
          AddLog(string.Format(StringTable.ye(-473043505), order.Account, body));
          // After any last partial fill is reported, the order is reported as CANCELED and removed
          // from tracking.
          order.Status = FXCommonObjects.ordStatus.CANCELED;
          OrderUpdated?.Invoke(this, order);
          RemoveOrderAt(Orders.IndexOf(order));
          index = 0;
        }
        else if (state == StringTable.ye(-473046359) && filled > order.Swap)
        {
          Order fill = new Order(order);
          fill.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
          fill.Quantity = filled - order.Swap;
          fill.FillPrice = price;
          order.Swap = filled;
          AddLog(string.Format(StringTable.ye(-473043570), fill.Quantity.ToString(StringTable.ye(-473039827)), order.Quantity.ToString(StringTable.ye(-473039827)), order.Account, fill.FillPrice.ToString(StringTable.ye(-473044433)), (order.Quantity - order.Swap).ToString(StringTable.ye(-473039827)), body));
          OrderUpdated?.Invoke(this, fill);
        }
      }
    }
    catch (Exception ex)
    {
      AddLog(StringTable.ye(-473044228) + ex.StackTrace);
    }
  }

  /// <summary>
  /// Always returns false; no request is made.
  /// </summary>
  public bool ModifyOrder(Order ordInfoRemote)
  {
    return false;
  }

  public bool ReplaceOrder(Order ordInfoRemote)
  {
    return false;
  }

  /// <summary>
  /// Builds a JSON body by string concatenation and posts it signed. On acceptance, it records the
  /// returned id in Account, starts tracking a new Order built from the request and reports OPENED.
  /// Every other outcome reports REJECTED and returns false.
  /// </summary>
  public bool SendOrder(Order ordInfoRemote)
  {
    string body = string.Empty;
    AddLog(StringTable.ye(-473044287) + ordInfoRemote.ToString());
    // IsSimulated selects a second pair of side values in place of the usual buy and sell values.
    string side = ordInfoRemote.Side == FXCommonObjects.ordSide.BUY ? StringTable.ye(-473046359) : StringTable.ye(-473046367);
    if (ordInfoRemote.IsSimulated)
      side = ordInfoRemote.Side == FXCommonObjects.ordSide.BUY ? StringTable.ye(-473054302) : StringTable.ye(-473046383);
    string url = string.Concat(RestUrl, StringTable.ye(-473064777));
    // An empty Symbol is filled with the current tick count before the order is built.
    if (ordInfoRemote.Symbol == string.Empty)
      ordInfoRemote.Symbol = Environment.TickCount.ToString();
    string price = ordInfoRemote.RequestedPrice.ToString(StringTable.ye(-473039827));
    string quantity = ordInfoRemote.Quantity.ToString(StringTable.ye(-473044294));
    // The default type value is overridden for MARKET orders. A LIMIT order takes its price from
    // LimitPrice, and FOK or IOC time in force swaps in other type values.
    string orderType = StringTable.ye(-473045457);
    if (ordInfoRemote.OrderType == FXCommonObjects.ordType.MARKET)
      orderType = StringTable.ye(-473054302);
    if (ordInfoRemote.OrderType == FXCommonObjects.ordType.LIMIT)
    {
      price = ordInfoRemote.LimitPrice.ToString(StringTable.ye(-473044294));
      if (ordInfoRemote.TimeInForce == FXCommonObjects.ordTimeInForce.FOK)
        orderType = StringTable.ye(-473046367);
      if (ordInfoRemote.TimeInForce == FXCommonObjects.ordTimeInForce.IOC)
        orderType = StringTable.ye(-473046383);
    }
    // Values are inserted as plain text without escaping, so a Venue containing a quote would
    // break the JSON.
    body = string.Concat(new string[] { StringTable.ye(-473064776), quantity, StringTable.ye(-473054114), side, StringTable.ye(-473064792), ordInfoRemote.Venue, StringTable.ye(-473064818), orderType, StringTable.ye(-473048518) });
    // Only non-market orders carry a price field.
    if (ordInfoRemote.OrderType != FXCommonObjects.ordType.MARKET)
      body = string.Concat(body, StringTable.ye(-473059889), price, StringTable.ye(-473048518));
    body += StringTable.ye(-473047849);
    AddLog(StringTable.ye(-473044099) + body);
    string response;
    HttpStatusCode statusCode;
    SendRequest(url, string.Empty, body, StringTable.ye(-473042169), out response, out statusCode);
    if (statusCode == HttpStatusCode.OK && response != StringTable.ye(-473043796))
    {
      AddLog(StringTable.ye(-473044134) + response);
      try
      {
        JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
        // A missing flag counts as not accepted. The rejection path then reads the message field,
        // and if that is also missing, ToString throws and the catch rejects the order.
        bool accepted = jsonObject[StringTable.ye(-473049105)] != null ? bool.Parse(jsonObject[StringTable.ye(-473049105)].ToString()) : false;
        if (accepted)
        {
          ordInfoRemote.Account = jsonObject[StringTable.ye(-473047870)].ToString();
          Orders.Add(new Order(ordInfoRemote));
          AddLog(string.Format(StringTable.ye(-473049075), ordInfoRemote.Account, response));
          ordInfoRemote.Status = FXCommonObjects.ordStatus.OPENED;
          OrderUpdated?.Invoke(this, ordInfoRemote);
          return true;
        }
        ordInfoRemote.Note = string.Concat(StringTable.ye(-473064253), jsonObject[StringTable.ye(-473064258)].ToString());
        ordInfoRemote.Status = FXCommonObjects.ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, ordInfoRemote);
        AddLog(string.Format(StringTable.ye(-473044163), ordInfoRemote.Note));
        return false;
      }
      catch (Exception ex)
      {
        AddLog(StringTable.ye(-473043993) + ex.StackTrace);
        ordInfoRemote.Status = FXCommonObjects.ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, ordInfoRemote);
        return false;
      }
    }
    else
    {
      ordInfoRemote.Note = response;
      ordInfoRemote.Status = FXCommonObjects.ordStatus.REJECTED;
      OrderUpdated?.Invoke(this, ordInfoRemote);
      AddLog(string.Format(StringTable.ye(-473044045), statusCode.ToString(), response));
      return false;
    }
  }

  /// <summary>
  /// Marks every tracked order with the same Account as IsHedged, then posts an empty signed body
  /// to the cancel URL. Any OK reply returns true, whatever its result field holds; only a failed
  /// request reports CANCEL_REJECTED.
  /// </summary>
  public bool CancelOrder(Order ordInfoRemote)
  {
    AddLog(StringTable.ye(-473044082) + ordInfoRemote.Account);
    for (int index = 0; index < Orders.Count; index++)
    {
      if (Orders[index].Account == ordInfoRemote.Account)
        Orders[index].IsHedged = true;
    }
    string url = string.Concat(new string[] { RestUrl, StringTable.ye(-473050852), ordInfoRemote.Venue, StringTable.ye(-473039635), ordInfoRemote.Account });
    string body = string.Empty;
    AddLog(StringTable.ye(-473055656) + body);
    string response;
    HttpStatusCode statusCode;
    SendRequest(url, string.Empty, body, StringTable.ye(-473042169), out response, out statusCode);
    if (statusCode == HttpStatusCode.OK && response != StringTable.ye(-473043796))
    {
      try
      {
        JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
        object result = jsonObject[StringTable.ye(-473049105)];
        if (result != null && result.ToString() == StringTable.ye(-473057753))
          AddLog(string.Format(StringTable.ye(-473047682), ordInfoRemote.Account, response));
      }
      catch (Exception)
      {
      }
    }
    else
    {
      ordInfoRemote.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
      OrderUpdated?.Invoke(this, ordInfoRemote);
      AddLog(string.Format(StringTable.ye(-473044963), ordInfoRemote.Account, statusCode.ToString(), response));
      return false;
    }
    return true;
  }

  /// <summary>
  /// With a filter, names match without regard to case, and each match is keyed by its name plus a
  /// suffix. Without a filter, every entry whose numeric field is above zero is added.
  /// Dictionary.Add throws on a repeated key, such as a filter listing one name twice, and nothing
  /// here catches it.
  /// </summary>
  public void GetFeeRates(List<string> instrumentFilterList, Dictionary<string, string> outFeeRateList)
  {
    string url = string.Concat(RestUrl, StringTable.ye(-473058404));
    string body;
    HttpStatusCode statusCode;
    SendRequest(url, StringTable.ye(-473064583), null, StringTable.ye(-473043740), out body, out statusCode);
    if (statusCode != HttpStatusCode.OK || body == StringTable.ye(-473043796))
      return;
    JsonObject jsonObject = (JsonObject)JsonConvert.Import(body);
    JsonArray jsonArray = (JsonArray)jsonObject[StringTable.ye(-473064611)];
    if (jsonArray == null)
      return;
    if (instrumentFilterList != null)
    {
      foreach (string instrumentFilter in instrumentFilterList)
      {
        for (int index = 0; index < jsonArray.Length; index++)
        {
          JsonObject entry = (JsonObject)jsonArray[index];
          if (entry[StringTable.ye(-473044798)].ToString().ToLower() == instrumentFilter.ToLower())
            outFeeRateList.Add(string.Concat(entry[StringTable.ye(-473044798)].ToString(), StringTable.ye(-473064067)), entry[StringTable.ye(-473050716)].ToString());
        }
      }
    }
    else
    {
      for (int index = 0; index < jsonArray.Length; index++)
      {
        JsonObject entry = (JsonObject)jsonArray[index];
        if (double.Parse(entry[StringTable.ye(-473064640)].ToString()) > 0.0)
          outFeeRateList.Add(entry[StringTable.ye(-473044798)].ToString(), entry[StringTable.ye(-473064640)].ToString());
      }
    }
  }

  public bool GetPositions(List<Position> positions, List<string> instrumentList)
  {
    return false;
  }

  /// <summary>
  /// The URL starts from a string table value rather than RestUrl. The result is a field of the
  /// first element, or empty when the array is empty or the request fails.
  /// </summary>
  public string GetDepositAddress(string ccy)
  {
    string url = string.Concat(StringTable.ye(-473064155), ccy);
    string body;
    HttpStatusCode statusCode;
    SendRequest(url, string.Empty, null, StringTable.ye(-473043740), out body, out statusCode);
    if (statusCode != HttpStatusCode.OK || body == StringTable.ye(-473043796))
    {
      AddLog(string.Concat(StringTable.ye(-473044840), ccy, StringTable.ye(-473044632), body));
      return string.Empty;
    }
    JsonArray jsonArray = (JsonArray)JsonConvert.Import(body);
    return jsonArray.Count == 0 ? string.Empty : ((JsonObject)jsonArray[0])[StringTable.ye(-473045575)].ToString();
  }

  /// <summary>
  /// Sends a signed GET to a fixed string table URL. It returns the id from the reply only when the
  /// result field matches a string table value; otherwise it returns empty.
  /// </summary>
  public string Withdraw(string instrument, double quantity, string address)
  {
    string body;
    HttpStatusCode statusCode;
    SendRequest(StringTable.ye(-473064058), string.Empty, null, StringTable.ye(-473043740), out body, out statusCode);
    if (statusCode == HttpStatusCode.OK && body != StringTable.ye(-473043796))
    {
      JsonObject jsonObject = (JsonObject)JsonConvert.Import(body);
      if (jsonObject[StringTable.ye(-473049105)].ToString() != StringTable.ye(-473052274))
        return string.Empty;
      string withdrawalId = jsonObject[StringTable.ye(-473064877)].ToString();
      AddLog(StringTable.ye(-473046458) + withdrawalId);
      return withdrawalId;
    }
    AddLog(StringTable.ye(-473044493) + instrument + StringTable.ye(-473044632) + body);
    return string.Empty;
  }

  /// <summary>
  /// Always reports available; StartTradeConnect returns this.
  /// </summary>
  public bool IsAvailable()
  {
    return true;
  }

  [Serializable]
  private sealed partial class Predicates
  {
    /// <summary>
    /// Delegate caches that LoadSettings fills on first use and reuses afterwards.
    /// </summary>
    public static Func<string, bool> HasAccountNumberPredicate;
    public static Func<string, bool> IsAccountNumberPredicate;
    public static Func<string, bool> HasBaseUrlPredicate;
    public static Func<string, bool> IsBaseUrlPredicate;
    public static readonly Predicates Instance = new Predicates();

    // The setting names are not known; each setting is looked up by the name of the member it sets.
    public bool HasAccountNumber(string line)
    {
      return line.StartsWith("AccountNumber=");
    }

    public bool IsAccountNumberLine(string line)
    {
      return line.StartsWith("AccountNumber=");
    }

    public bool HasBaseUrl(string line)
    {
      return line.StartsWith("BaseUrl=");
    }

    public bool IsBaseUrlLine(string line)
    {
      return line.StartsWith("BaseUrl=");
    }
  }

  private sealed partial class PriceRefreshWorker
  {
    /// <summary>
    /// Carries one instrument and its gateway into a new thread, since ThreadStart passes no
    /// arguments.
    /// </summary>
    public Instrument Instrument;
    public OrderGateway5 Owner;

    public void Run()
    {
      Owner.RefreshQuote(Instrument);
    }
  }

  #region GatewayBase

  /// <summary>
  /// Explicit implementations are reachable only through a GatewayBase reference. Each one forwards
  /// to a member of this class.
  /// </summary>
  FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return Session; } set { Session = value; } }

  int GatewayBase.UpdateStatusInterval { get { return RequestInterval; } set { RequestInterval = value; } }

  string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }

  int GatewayBase.WorkThreadsCount { get { return UpdateFrequency; } set { UpdateFrequency = value; } }

  bool GatewayBase.OpenAccessKeysForChannel { get { return Enabled; } set { Enabled = value; } }

  FXCommonObjects.ConnectionStatus GatewayBase.ConnectionStatus { get { return Status; } set { Status = value; } }

  /// <summary>
  /// Exposes the log list held in Messages, so callers see the same newest-first list that AddLog
  /// writes to.
  /// </summary>
  List<string> GatewayBase.AccountBalance { get { return Messages; } set { Messages = value; } }

  event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }

  event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteUpdated += value; } remove { QuoteUpdated -= value; } }

  event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

  /// <summary>
  /// The interface calls map in turn to Initialize, IsAvailable, CheckOrders, GetFeeRates,
  /// GetDepositAddress and Withdraw, with arguments passed through unchanged.
  /// </summary>
  void GatewayBase.CreateWorkObject() { Initialize(); }

  bool GatewayBase.StartTradeConnect() { return IsAvailable(); }

  void GatewayBase.UpdateOrderStatus() { CheckOrders(); }

  void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetFeeRates(symbols, settings); }

  string GatewayBase.GetBalanceInformation(string key) { return GetDepositAddress(key); }

  string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return Withdraw(asset, amount, destination); }

  #endregion
}
