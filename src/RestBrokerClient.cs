/*
 * Connects a trading program to a signed REST API: it polls quote snapshots, submits and cancels
 * orders, polls the state and fills of each order it tracks, and reports changes through three
 * events. CreateWorkObject (crOpenConnection) must run first, because it allocates the Orders,
 * History and Instruments lists and the rate gate. crSendOrder stores the exchange's order id in
 * Order.Account and adds a copy of the order to Orders. Each later crTrade call asks the API for
 * every tracked order's state, uses HistoryUpdate to report partial fills, and removes orders once
 * they are filled, canceled or rejected. Handlers run synchronously on the calling thread, and log
 * lines are inserted at the top of History.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using FXCommonObjects;
using PennedObjects.RateLimiting;

/// <summary>
/// Implements GatewayBase explicitly, so code that holds the interface reaches the cr-prefixed
/// methods and the renamed properties only through the mapping region at the end.
/// </summary>
internal sealed class RestBrokerClient : GatewayBase
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private SessionQualifier m_Session;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string m_Id;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string m_Secret;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string m_Passphrase;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int m_MsgNo;

    /// <summary>
    /// Backs NoActions, which sets the rate gate's interval in milliseconds and is exposed as
    /// GatewayBase.UpdateStatusInterval.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int m_ActionCount;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ConnectionStatus m_Status;

    /// <summary>
    /// Read and written only through the AccountId method pair. It is separate from the per-order
    /// exchange ids kept in Order.Account.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string m_Endpoint;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ItemList m_quoteSources;

    /// <summary>
    /// Backs History. It stays null until crOpenConnection runs, so AddLog calls made before then
    /// are dropped silently.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<string> m_tickers = null;

    /// <summary>
    /// Created in crOpenConnection from NoActions and released in Dispose.
    /// </summary>
    public RateGate RequestLimiter = null;

    /// <summary>
    /// Holds the orders that crTrade polls. Each entry is a copy made in crSendOrder and is
    /// identified by the exchange id in its Account.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<Order> m_Orders = null;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool m_Active = false;

    /// <summary>
    /// The lock that RemoveOrderAt takes around removals from Orders.
    /// </summary>
    public object SyncRoot = new object();

    /// <summary>
    /// The delegate fields are invoked directly to raise events. Each raise checks for null first,
    /// because the field is null while no handler is attached.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private QuoteHandler m_QuoteEvent = null;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private OrderUpdatedHandler m_OrderEvent = null;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private StatusChangedHandler m_StatusEvent = null;

    /// <summary>
    /// The Unix epoch with an unspecified Kind; ElapsedMs subtracts it from UtcNow.
    /// </summary>
    private DateTime m_TimeBegin = new DateTime(1970, 1, 1);

    /// <summary>
    /// Overwritten by every read of ElapsedMs.
    /// </summary>
    private ulong m_TimeOffsetMilliseconds = 0;

    private int m_NoT5 = 0;


    /// <summary>
    /// Session parameters if applicable
    /// </summary>
    public SessionQualifier SessionName
    {
        get
        {
            return m_Session;
        }
        set
        {
            m_Session = value;
        }
    }

    public string BaseUrl
    {
        get
        {
            // The getter ignores any assigned value and the setter discards it, so every request
            // URL starts from the configured constant endpoint.
            return Constants.END_POINT.URL;
        }
        set
        {
        }
    }

    public string ApiKey
    {
        get
        {
            return m_Id;
        }
        set
        {
            m_Id = value;
        }
    }

    public string ApiSecret
    {
        get
        {
            return m_Secret;
        }
        set
        {
            m_Secret = value;
        }
    }

    public string Passphrase
    {
        get
        {
            return m_Passphrase;
        }
        set
        {
            m_Passphrase = value;
        }
    }


    /// <summary>
    /// Seq number  if applicable
    /// </summary>
    public int ActionCount
    {
        get
        {
            // Returns m_MsgNo, not m_ActionCount; the NoActions property is the one over
            // m_ActionCount.
            return m_MsgNo;
        }
        set
        {
            m_MsgNo = value;
        }
    }

    /// <summary>
    /// Connection(FIX/REST or etc ) required in case of session crossing
    /// is there a session active
    /// </summary>
    public bool IsActive
    {
        get
        {
            return m_Active;
        }
        set
        {
            m_Active = value;
        }
    }


    /// <summary>
    /// Read only when crOpenConnection builds the rate gate, so a change made afterwards does not
    /// affect a gate that already exists.
    /// </summary>
    public int NoActions
    {
        get
        {
            return m_ActionCount;
        }
        set
        {
            m_ActionCount = value;
        }
    }

    /// <summary>
    /// get the status of the connection
    /// </summary>
    public ConnectionStatus Status
    {
        get
        {
            return m_Status;
        }
        set
        {
            m_Status = value;
        }
    }

    public string AccountId()
    {
        return m_Endpoint;
    }
    public void AccountId(string value)
    {
        m_Endpoint = value;
    }


    /// <summary>
    /// Instruments quoted
    /// </summary>
    public ItemList Instruments
    {
        get
        {
            return m_quoteSources;
        }
        set
        {
            m_quoteSources = value;
        }
    }

    /// <summary>
    /// activity log, newest first
    /// </summary>
    public List<string> History
    {
        get
        {
            return m_tickers;
        }
        set
        {
            m_tickers = value;
        }
    }

    /// <summary>
    /// outstanding orders
    /// </summary>
    public List<Order> Orders
    {
        get
        {
            return m_Orders;
        }
        set
        {
            m_Orders = value;
        }
    }




    public event QuoteHandler QuoteFeed
    {
        add
        {
            // Lock-free add: it reads the current delegate and builds the combined one, then swaps
            // it in only if the field still holds what was read. If another thread changed the
            // field in between, CompareExchange returns that newer value and the loop retries with
            // it.
            QuoteHandler handler = m_QuoteEvent;
            QuoteHandler assumedHandler;
            do
            {
                assumedHandler = handler;
                // Combining with a null assumedHandler yields value itself, so the first
                // subscriber becomes the whole invocation list.
                QuoteHandler h = (QuoteHandler)System.Delegate.Combine(assumedHandler, value);
                // CompareExchange returns the field's previous value; it equals assumedHandler
                // exactly when the swap took effect.
                handler = System.Threading.Interlocked.CompareExchange(ref m_QuoteEvent, h, assumedHandler);
            }
            while (handler != assumedHandler);
        }
        remove
        {
            QuoteHandler handler = m_QuoteEvent;
            QuoteHandler assumedHandler;
            do
            {
                assumedHandler = handler;
                // Removing the last handler gives null, which puts the field back to the state
                // that the raise sites check for.
                QuoteHandler h = (QuoteHandler)System.Delegate.Remove(assumedHandler, value);
                handler = System.Threading.Interlocked.CompareExchange(ref m_QuoteEvent, h, assumedHandler);
            }
            while (handler != assumedHandler);
        }
    }

    public event OrderUpdatedHandler OrderUpdate
    {
        add
        {
            // Same compare-and-swap loop as QuoteFeed, applied to the order-update delegate.
            OrderUpdatedHandler handler = m_OrderEvent;
            OrderUpdatedHandler assumedHandler;
            do
            {
                assumedHandler = handler;
                OrderUpdatedHandler h = (OrderUpdatedHandler)System.Delegate.Combine(assumedHandler, value);
                handler = System.Threading.Interlocked.CompareExchange(ref m_OrderEvent, h, assumedHandler);
            }
            while (handler != assumedHandler);
        }
        remove
        {
            OrderUpdatedHandler handler = m_OrderEvent;
            OrderUpdatedHandler assumedHandler;
            do
            {
                assumedHandler = handler;
                OrderUpdatedHandler h = (OrderUpdatedHandler)System.Delegate.Remove(assumedHandler, value);
                handler = System.Threading.Interlocked.CompareExchange(ref m_OrderEvent, h, assumedHandler);
            }
            while (handler != assumedHandler);
        }
    }

    public event StatusChangedHandler ConnStatusUpdate
    {
        add
        {
            // Same compare-and-swap loop as QuoteFeed, applied to the status delegate.
            StatusChangedHandler handler = m_StatusEvent;
            StatusChangedHandler assumedHandler;
            do
            {
                assumedHandler = handler;
                StatusChangedHandler h = (StatusChangedHandler)System.Delegate.Combine(assumedHandler, value);
                handler = System.Threading.Interlocked.CompareExchange(ref m_StatusEvent, h, assumedHandler);
            }
            while (handler != assumedHandler);
        }
        remove
        {
            StatusChangedHandler handler = m_StatusEvent;
            StatusChangedHandler assumedHandler;
            do
            {
                assumedHandler = handler;
                StatusChangedHandler h = (StatusChangedHandler)System.Delegate.Remove(assumedHandler, value);
                handler = System.Threading.Interlocked.CompareExchange(ref m_StatusEvent, h, assumedHandler);
            }
            while (handler != assumedHandler);
        }
    }


    /// <summary>
    /// Add a timestamped line to the top of the activity log
    /// </summary>
    public void AddLog(string message)
    {
        // Any exception is swallowed, including the one thrown while History is still null, so a
        // logging failure never reaches the caller.
        try
        {
            string time = DateTime.Now.ToString(Constants.Format.LOG_TIME);
            // Inserting at index 0 keeps the newest line first. Each line is the local time, the
            // separator and then the message.
            History.Insert(0, string.Concat(time, Constants.Format.LOG_SEPARATOR, message));
        }
        catch (Exception) { }
    }


    /// <summary>
    /// Dispose Memory
    /// </summary>
    public void Dispose3()
    {
        // Releases the rate gate, then suppresses the finalizer because no work is left for it.
        Dispose(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the disposing path calls RateGate.Dispose. On the finalizer path the gate may already
    /// have been finalized, so the reference is just dropped.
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

    ~RestBrokerClient()
    {
        Dispose(false);
    }

    public string ElapsedMs
    {
        get
        {
            // Whole milliseconds since m_TimeBegin, with the fraction cut off by the cast. For
            // example, 2.5004 s after the epoch gives 2500.4 ms, which becomes "2500". Each read
            // also stores the value in m_TimeOffsetMilliseconds.
            m_TimeOffsetMilliseconds = (ulong)((DateTime.UtcNow - m_TimeBegin).TotalMilliseconds);
            {
                string ret = m_TimeOffsetMilliseconds.ToString();
                return ret;
            }
        }
        // The assigned value is ignored.
        set
        {
        }
    }


    /// <summary>
    /// Connection(REST or etc ) required in case of session crossing
    /// </summary>
    public void crOpenConnection()
    {
        // Resets the status to DISCONNECTED; nothing in this method sets it to any other value.
        Status = ConnectionStatus.DISCONNECTED;

        // Admits one occurrence per NoActions milliseconds, so UpdateStatusInterval must be set
        // before this call.
        RequestLimiter = new RateGate(1, TimeSpan.FromMilliseconds(NoActions));
        // Instruments and History survive a repeated call. Orders is always replaced, so any order
        // tracked before the call is no longer polled.
        if (Instruments == null)
            Instruments = new ItemList();
        if (History == null)
            History = new List<string>();

        Orders = new List<Order>();
    }

    public void RemoveOrderAt(int index)
    {
        // Callers pass Orders.IndexOf(o). If the order is already gone, that index is -1 and
        // RemoveAt throws; the catch turns this into a no-op.
        lock (SyncRoot)
        {
            try
            {
                Orders.RemoveAt(index);
            }
            catch (Exception) { }
        }
    }



    /// <summary>
    /// Fetch Quote via xmit REST to Market (blocking)
    /// </summary>
    public void RefreshPrices()
    {
        Instrument q;
        string url = String.Empty;

        // Polls each instrument in turn with a blocking, unsigned GET made through
        // Hashing.SendHttpRequest rather than SendRequest, so no key or signature headers are
        // sent.
        for (int i = 0; i < Instruments.Count; i++)
        {
            q = Instruments[i];

            // Appends the instrument name and the digit 1 to the quote path; for example, Name
            // "ABC" gives ".../ABC1.json".
            url = BaseUrl + string.Format("/media/common/Public/QuotesOnDemand/{0}{1}.json", q.Name, 1);

            string jsonSnapshot; HttpStatusCode result; string reason;
            Hashing.SendHttpRequest(url, String.Empty, null, Constants.Method.GET, Constants.ContentType.JSON, Constants.ContentType.JSON, out jsonSnapshot, out result, out reason, String.Empty);

            // A snapshot is used only when the status is OK and the body is not the REQUEST_FAIL
            // sentinel text.
            if ((result == HttpStatusCode.OK) && (jsonSnapshot != Constants.ResultType.REQUEST_FAIL))
            {
                try
                {
                    // Expects an object with Asks and Bids arrays whose first entry is itself an
                    // array that starts with the price. An empty array or any other shape throws
                    // and ends up in the catch below.
                    JsonObject obj = (JsonObject)JsonConvert.Import(jsonSnapshot);

                    JsonArray arr_ask = (JsonArray)obj["Asks"];
                    JsonArray arr_bid = (JsonArray)obj["Bids"];

                    JsonArray jask = (JsonArray)arr_ask[0];
                    JsonArray jbid = (JsonArray)arr_bid[0];

                    // The previous prices are kept so that the event fires only on a real change.
                    double old_bid = q.bidPrice;
                    double old_ask = q.askPrice;

                    q.bidPrice = double.Parse(jbid[0].ToString());
                    q.askPrice = double.Parse(jask[0].ToString());
                    q.bidTime = DateTime.Now;
                    q.askTime = DateTime.Now;

                    // Fires when either side moves by more than 1e-6. For example, a bid going
                    // from 1.10000 to 1.10001 (a difference of 1e-5) fires the event, while a move
                    // from 1.1000000 to 1.1000004 does not.
                    if ((Math.Abs(q.bidPrice - old_bid) > 0.000001 || Math.Abs(q.askPrice - old_ask) > 0.000001)
                        && m_QuoteEvent != null)
                    {
                        m_QuoteEvent(this, q);
                    }

                }
                catch (Exception e)
                {
                    AddLog(string.Format(Constants.ResultType.REQUEST_PARSING_FAILED, e.Message));
                    // Zeroing the prices makes the next good snapshot count as a change, so
                    // listeners hear about the recovery.
                    q.bidPrice = 0; q.askPrice = 0;
                }
            }
            else
            {
                // Also covers a non-OK status; the log line carries the code, an extract of the
                // body and the reason text.
                AddLog(string.Format(Constants.ResultType.QUOTE_REQUEST_FAIL, result, Hashing.ExtractSegment(jsonSnapshot), reason));
            }


        }
    }
    /// <summary>
    /// Issue REST HTTP transmit (blocking); return HTTP status result with immediate return
    /// </summary>
    /// <param name="url"></param>
    /// <param name="path"></param>
    /// <param name="body"></param>
    /// <param name="httpMethod"></param>
    /// <param name="data"></param>
    /// <param name="result"></param>
    public void SendRequest(string url, string path, string body, string httpMethod, out string data, out HttpStatusCode result)
    {
        HttpWebRequest req = null;

        try
        {
            // Builds a blocking JSON request signed with four auth headers. Failures never throw
            // out of this method; they are reported through result and data.
            req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = Constants.Application.HTTP_UA;
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.Method = httpMethod;
            // A null Proxy makes the request connect directly and skip default proxy lookup.
            req.Proxy = null;

            // Seconds since the Unix epoch written as a double, fraction included. The same string
            // is both signed and sent as a header, so the server can rebuild the exact signed
            // text.
            var timestamp = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds.ToString();
            // The secret must be Base64. Invalid text throws FormatException, which the catch
            // below turns into ExpectationFailed.
            var allkeys = Convert.FromBase64String(ApiSecret);
            // Signs only the path, not the host. For example, timestamp "100.5", method "GET" and
            // path "/orders/7" with a null body give "100.5GET/orders/7", because string
            // concatenation treats null as empty.
            var substr = timestamp + httpMethod + path + body;
            var signature = Hashing.HmacSha256Base64(substr, allkeys);

            req.Headers.Add(Constants.Auth.PAYLOAD.KEY, ApiKey);
            req.Headers.Add(Constants.Auth.PAYLOAD.SIGN, signature);
            req.Headers.Add(Constants.Auth.PAYLOAD.TIMESTAMP, timestamp);
            req.Headers.Add(Constants.Auth.PAYLOAD.PASSPHRASE, Passphrase);
        }
        catch (Exception)
        {
            // ExpectationFailed marks failures that have no server status, so callers can tell
            // them apart from statuses the server returned.
            result = HttpStatusCode.ExpectationFailed;
            data = "exception creating webrequest";
            return;
        }

        try
        {
            // Only requests with a body write a request stream; the GET and DELETE calls in this
            // class pass null.
            if (body != null)
            {
                using (var streamWriter = new StreamWriter(req.GetRequestStream()))
                {
                    streamWriter.Write(body);

                }
            }

            // GetResponse throws WebException for error statuses, so reaching the next lines means
            // the server returned a success status.
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

            Stream respstr = resp.GetResponseStream();
            StreamReader rdr = new StreamReader(respstr);
            data = rdr.ReadToEnd();

            respstr.Close();

            resp.Close();
            // Any success response is reported as OK; a 201 or a 204, for example, also reaches
            // callers as OK.
            result = HttpStatusCode.OK;
        }
        catch (WebException ex)
        {
            // An error response keeps both its body and its real status; crTrade relies on a 404
            // arriving here as NotFound.
            if (ex.Response != null)
            {
                StreamReader rdr = new StreamReader(ex.Response.GetResponseStream());
                string stmp = rdr.ReadToEnd();

                result = ((HttpWebResponse)ex.Response).StatusCode;
                rdr.Close();
                ex.Response.Close();
                data = stmp;
            }
            else
            {
                // There is no response object when the failure is in name resolution, connection
                // or timeout, so only the exception message is returned.
                result = HttpStatusCode.ExpectationFailed;
                data = ex.Message;
            }
        }
        catch (Exception e)
        {
            result = HttpStatusCode.ExpectationFailed;
            data = e.Message;
        }
    }






    /// <summary>
    /// Fetch Order executions via xmit REST to User (blocking)
    /// </summary>
    /// <param name="o"></param>
    private void HistoryUpdate(Order o)
    {
        Order o1;
        double amt;
        double price;
        int count;

        // o.Account holds the exchange order id assigned in crSendOrder, so this path lists the
        // fills for that one order.
        string path = Constants.END_POINT.PATH.USER_FILLS + o.Account;
        string json;
        HttpStatusCode result;

        string url = BaseUrl + path;

        SendRequest(url, path, null, Constants.Method.GET, out json, out result);

        if ((result == HttpStatusCode.OK) && (json != Constants.ResultType.REQUEST_FAIL))
        {
            JsonArray v = (JsonArray)JsonConvert.Import(json);

            // An empty fill list returns without resetting Attempts or Balance.
            if (v.Length == 0)
                return;

            // Attempts and Balance are rebuilt from scratch on each call. Swap is not reset,
            // because it carries the cumulative amount already reported across calls.
            amt = 0;
            o.Attempts = 0;
            o.Balance = 0;

            // Walks the fills from the last element to the first, keeping a running total of their
            // amounts in amt.
            for (count = (v.Length - 1); count >= 0; count--)
            {
                JsonObject obj = (JsonObject)v[count];

                double amount = double.Parse(obj["amount"].ToString());
                price = double.Parse(obj["price"].ToString());
                amt = amt + amount;

                o.Attempts = o.Attempts + 1;
                // Balance sums amount times price; fills of 4 at 100 and 3 at 101 give 703.
                o.Balance = o.Balance + amount * price;

                // Reports each fill that pushes the running total past Swap, except when the total
                // equals the full Quantity. For example, with Quantity 10, Swap 0 and fills of 4
                // and then 3: the first fill sets Swap to 4 and reports 4, and the second sets
                // Swap to 7 and reports 3. A repeat call reports nothing, because neither 4 nor 7
                // exceeds 7.
                if ((amt > o.Swap + 0.000001) && (Math.Abs(amt - o.Quantity) > 0.000001))
                {
                    o.Swap = amt;
                    // The copy carries this fill's quantity and price in the event, so the tracked
                    // order's Quantity is left unchanged.
                    o1 = new Order(o);

                    o1.Status = ordStatus.PARTIALY_FILLED;

                    o1.Quantity = amount;
                    o1.FillPrice = price;

                    AddLog(string.Format("Order ({1} {2}) is EXECUTED for qunatity {0} @ {3}", o1.Quantity.ToString("N2"), o.Quantity.ToString("N2"), o.Account, o1.FillPrice.ToString(Constants.Accuracy.Shares), (o.Quantity - o.Swap).ToString("N2"), json));

                    if (m_OrderEvent != null)
                    {
                        m_OrderEvent(this, o1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fetch Order Update via xmit REST to User (blocking)
    /// </summary>
    public void crTrade()
    {
        try
        {
            Order o;
            string data;
            JsonObject v;

            string body = null;

            // Returns at once when no order is being tracked.
            if (Orders.Count < 1)
                return;

            HttpStatusCode result;
            // One blocking GET per tracked order, in list order. The response decides whether the
            // order is reported filled, canceled or rejected and removed, checked for partial
            // fills, or kept for the next call.
            for (int i = 0; i < Orders.Count; i++)
            {
                o = Orders[i];

                string path = Constants.END_POINT.PATH.USER_ORDER + o.Account;
                string url = BaseUrl + path;

                SendRequest(url, path, body, Constants.Method.GET, out data, out result);

                if ((result == HttpStatusCode.OK) && (data != Constants.ResultType.REQUEST_FAIL))
                {
                    // This return ends the whole pass, not just this order, once the order has
                    // already left Orders.
                    if (Orders.IndexOf(o) < 0)
                        return;

                    v = (JsonObject)JsonConvert.Import(data);

                    // An OPEN state is examined further below, a DONE state is treated as
                    // rejected, and any other state triggers a fill check.
                    string order_state = v["state"].ToString();
                    double order_amount;

                    if (order_state == Constants.OrderState.OPEN)
                    {
                        string status = v["status"].ToString();

                        AddLog(Constants.ResultType.ORDER_OPEN + data);
                        order_amount = double.Parse(v["size"].ToString());

                        // A size that differs from the tracked Quantity sends the order to the
                        // partial-fill check.
                        if (Math.Abs(order_amount - o.Quantity) >= 0.000001)
                        {
                            HistoryUpdate(o);
                        }
                        else
                            if (Math.Abs(order_amount - o.Quantity) < 0.000001)
                            {
                                double filled_size = double.Parse(v["filled_size"].ToString());
                                // Divides the filled size by the order size; for example,
                                // filled_size 5 with size 10 gives 0.5.
                                o.FillPrice = filled_size / order_amount;
                                o.Status = ordStatus.FILLED;

                                AddLog(string.Format(Constants.ResultType.ORDER_EXECUTED, o.Account, o.FillPrice.ToString(Constants.Accuracy.Shares), data));

                                if (m_OrderEvent != null)
                                {
                                    m_OrderEvent(this, o);
                                }

                                // Removal shifts the later orders down one index, so i is reset.
                                // The loop's increment then resumes the scan at index 1.
                                RemoveOrderAt(Orders.IndexOf(o));
                                i = 0;
                                continue;
                            }

                        // Reached only when the size differed from Quantity, because the
                        // equal-size case has already continued the loop. The check therefore runs
                        // after HistoryUpdate.
                        if (status == Constants.OrderState.CANCEL)
                        {
                            if (Orders.IndexOf(o) < 0)
                                return;

                            AddLog(string.Format(Constants.ResultType.ORDER_CANCEL, o.Account, data));
                            o.Status = ordStatus.CANCELED;

                            if (m_OrderEvent != null)
                            {
                                m_OrderEvent(this, o);
                            }

                            RemoveOrderAt(Orders.IndexOf(o));
                            // The loop's increment makes the scan resume at index 1.
                            i = 0;
                        }
                    }
                    else
                    {
                        // A DONE state that is not handled as a fill above is reported as
                        // REJECTED.
                        if (order_state == Constants.OrderState.DONE)
                        {
                            if (Orders.IndexOf(o) < 0)
                                return;

                            AddLog(string.Format(Constants.ResultType.ORDER_REJECTED, o.Account, data));
                            o.Status = ordStatus.REJECTED;

                            if (m_OrderEvent != null)
                            {
                                m_OrderEvent(this, o);
                            }

                            RemoveOrderAt(Orders.IndexOf(o));
                            i = 0;
                        }
                        else
                        {
                            // Any other state only checks for new partial fills; the order stays
                            // tracked.
                            HistoryUpdate(o);
                        }
                    }
                }
                else
                {
                    // A 404 for the order id means the exchange no longer knows the order, so it
                    // is treated as canceled.
                    if (result == HttpStatusCode.NotFound)
                    {
                        if (Orders.IndexOf(o) < 0)
                            return;

                        AddLog(string.Format(Constants.ResultType.ORDER_CANCEL, o.Account, data));
                        o.Status = ordStatus.CANCELED;

                        if (m_OrderEvent != null)
                        {
                            m_OrderEvent(this, o);
                        }

                        RemoveOrderAt(Orders.IndexOf(o));
                        i = 0;
                    }
                    else
                    {

                        // Other failures only log, and the order stays tracked for the next call.
                        AddLog(string.Format(Constants.ResultType.ORDER_STATUS_FAIL, result.ToString(), o.Account, Hashing.ExtractSegment(data)));
                    }
                }
            }
        }
        catch (Exception e)
        {
            // An exception, such as a missing JSON field, aborts the rest of the pass; the
            // remaining orders wait for the next call.
            AddLog(string.Concat(Constants.ResultType.ORDER_FILLED, e.StackTrace));
        }
    }

    /// <summary>
    /// Check via xmit REST to User (blocking) whether the order is gone; if so mark it canceled
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public bool CancelOrder(Order o)
    {
        try
        {
            string json;
            HttpStatusCode result;

            string path = Constants.END_POINT.PATH.USER_ORDER + o.Account;
            string url = BaseUrl + path;

            // A status query, not a cancel request. Any non-OK result, including ExpectationFailed
            // from a network error, counts as the order being gone. The order is neither removed
            // from Orders nor announced through the event.
            SendRequest(url, path, null, Constants.Method.GET, out json, out result);

            if ((result == HttpStatusCode.OK) && (json != Constants.ResultType.REQUEST_FAIL))
            {
                return false;
            }
            else
            {
                AddLog(string.Format(Constants.ResultType.ORDER_CANCEL, o.Account, json));
                o.Status = ordStatus.CANCELED;
                return true;
            }
        }
        catch (Exception e)
        {
            AddLog(string.Concat(Constants.ResultType.CANCEL_FAILED, e.StackTrace));
        }

        return false;
    }
    /// <summary>
    /// Check Order via xmit REST to User (blocking)
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public bool CheckOrderFilled(Order o)
    {
        try
        {
            string path = Constants.END_POINT.PATH.USER_FILLS + o.Account;
            string json;
            JsonArray v;
            string url = BaseUrl + path;

            HttpStatusCode result;
            SendRequest(url, path, null, Constants.Method.GET, out json, out result);

            // A non-OK result falls through to return false without logging.
            if ((result == HttpStatusCode.OK) && (json != Constants.ResultType.REQUEST_FAIL))
            {
                v = (JsonArray)JsonConvert.Import(json);

                if (v.Length == 0)
                    return false;

                // Only the first element of the fill list is read.
                JsonObject obj = (JsonObject)v[0];

                o.FillPrice = double.Parse(obj["amount"].ToString());
                o.Status = ordStatus.FILLED;

                AddLog(string.Format(Constants.ResultType.ORDER_EXECUTED, o.Account, o.FillPrice.ToString(Constants.Accuracy.Shares), json));

                return true;
            }
        }
        catch (Exception e)
        {
            AddLog(string.Concat(Constants.ResultType.CHECK_FAILED, e.StackTrace));
        }

        return false;

    }

    /// <summary>Send order via xmit REST to User, blocking</summary>
    public bool crSendOrder(Order o)
    {
        string result;
        string body = null;

        AddLog(string.Concat(Constants.ResultType.ORDER_MSGOUT, o.ToString()));

        string path = Constants.END_POINT.PATH.USER_ORDER_SEND;
        // Maps the order side onto the API's two side strings: SELL goes to the SELL constant and
        // everything else to BUY.
        string side = (o.Side == ordSide.SELL ? Constants.Side.SELL : Constants.Side.BUY);

        // An empty Symbol is filled with the tick count. The body sends o.Venue as the symbol, not
        // o.Symbol.
        if (o.Symbol == String.Empty)
            o.Symbol = System.Environment.TickCount.ToString();

        string val;
        string type = Constants.OType.MARKET;
        string exec = Constants.ExecType.GTC;

        // A market body is built first. It remains the body for any order type other than LIMIT.
        body = string.Concat("{", string.Format("\r\n\"reduced\": false,\r\n\"side\": \"{1}\",\r\n\"size\": {0},\r\n\"type\": \"{2}\",\r\n\"symbol\": \"{3}\"\r\n",
                                                o.Quantity.ToString(Constants.Accuracy.Shares), side, type, o.Venue), "}");

        if (o.OrderType == ordType.MARKET)
            o.IsClosed = false;
        else
            if (o.OrderType == ordType.LIMIT)
            {
                type = Constants.OType.LIMIT;
                val = o.LimitPrice.ToString(Constants.Accuracy.Price);

                // FOK and IOC replace the GTC default and clear IsClosed. A GTC limit order keeps
                // the caller's IsClosed, which is sent as post_only.
                if (o.TimeInForce == ordTimeInForce.FOK)
                {
                    o.IsClosed = false;
                    exec = Constants.ExecType.FOK;
                }

                if (o.TimeInForce == ordTimeInForce.IOC)
                {
                    o.IsClosed = false;
                    exec = Constants.ExecType.IOC;
                }

                // bool.ToString gives "True" or "False", so lowering it yields the JSON literals
                // true and false.
                body = string.Concat("{", string.Format("\r\n\"price\": {4},\r\n\"reduced\": false,\r\n\"side\": \"{1}\",\r\n\"size\": {0},\r\n\"type\": \"{2}\",\r\n\"symbol\": \"{3}\",\r\n\"time_in_force\": \"{5}\",\r\n\"post_only\": {6}\r\n",
                                                        o.Quantity.ToString(Constants.Accuracy.Shares), side, type, o.Venue, val, exec, o.IsClosed.ToString().ToLower()), "}");
            }


        AddLog(string.Concat(Constants.ResultType.ORDER_SUBMIT, body));

        HttpStatusCode r;
        // The body is both sent and included in the signed text.
        SendRequest(BaseUrl + path, path, body, Constants.Method.POST, out result, out r);

        if ((r == HttpStatusCode.OK) && (result != Constants.ResultType.REQUEST_FAIL))
        {
            try
            {
                JsonObject stat = (JsonObject)JsonConvert.Import(result);
                // The exchange id goes into Account, which becomes the key in every later order
                // URL.
                o.Account = stat["id"].ToString();
                // The tracked copy is taken before Status becomes OPENED. crTrade therefore raises
                // its events with this copy, not with the caller's object.
                Orders.Add(new Order(o));
                AddLog(string.Format(Constants.ResultType.ORDER_ACCEPTED, o.Account, result));

                o.Status = ordStatus.OPENED;
                if (m_OrderEvent != null)
                {
                    m_OrderEvent(this, o);
                }

                return true;
            }
            catch (Exception e)
            {
                // A response that passed the status check but could not be parsed marks the order
                // rejected and keeps the stack trace in Note.
                o.Note = e.StackTrace;
                o.Status = ordStatus.REJECTED;

                if (m_OrderEvent != null)
                {
                    m_OrderEvent(this, o);
                }

                AddLog(string.Concat(Constants.ResultType.ORDER_PARSE_FAILED, e.StackTrace));
                return false;
            }
        }
        else
        {
            // Note gets an extract of the error body for the caller.
            o.Note = Hashing.ExtractSegment(result);
            o.Status = ordStatus.REJECTED;

            if (m_OrderEvent != null)
            {
                m_OrderEvent(this, o);
            }

            AddLog(string.Format(Constants.ResultType.ORDER_SEND_FAIL, r.ToString(), Hashing.ExtractSegment(result)));
            return false;
        }
    }

    /// <summary>Issue cancel order via xmit REST to User, blocking</summary>
    public bool crSendCxl(Order o)
    {
        string json;
        HttpStatusCode result;

        AddLog(Constants.ResultType.CANCEL_MSGOUT + o.Account);

        int i;
        // Flags every tracked copy that has the same exchange id before the request is sent; the
        // flag stays set even if the cancel fails.
        for (i = 0; i < Orders.Count; i++)
        {
            if (Orders[i].Account == o.Account)
                Orders[i].IsHedged = true;
        }

        string path = Constants.END_POINT.PATH.USER_ORDER + o.Account;
        string url = BaseUrl + path;

        // DELETE on the order's own path cancels it.
        SendRequest(url, path, null, Constants.Method.DELETE, out json, out result);

        // Success changes neither the status nor Orders; crTrade later sees the cancel status or a
        // 404 and removes the order.
        if ((result == HttpStatusCode.OK) && (json != Constants.ResultType.REQUEST_FAIL))
        {
            AddLog(string.Format(Constants.ResultType.CANCEL_ACCEPTED, o.Account, json));
            return true;
        }
        else
        {
            AddLog(string.Format(Constants.ResultType.CANCEL_REJECTED, o.Account, result.ToString(), Hashing.ExtractSegment(json)));
            // A refused cancel is reported at once through the order event as CANCEL_REJECTED.
            o.Status = ordStatus.CANCEL_REJECTED;

            if (m_OrderEvent != null)
            {
                m_OrderEvent(this, o);
            }

            return false;
        }
    }

    /// <summary>Get top of book market data via xmit REST to User </summary>
    public void crGetBestQuote(List<string> tickers, Dictionary<string, string> tob)
    {
        JsonArray v;

        // One signed GET returns the top of book for every product; the results are written into
        // the caller's tob dictionary as bid strings.
        string path = Constants.END_POINT.PATH.USER_TOB;

        string urlpath = BaseUrl + path;

        string resp; HttpStatusCode result;

        SendRequest(urlpath, path, null, Constants.Method.GET, out resp, out result);

        if ((result == HttpStatusCode.OK) && (resp != Constants.ResultType.REQUEST_FAIL))
        {
            v = (JsonArray)JsonConvert.Import(resp);

            if (v.Length == 0)
                return;

            // Matches each requested symbol, uppercased, against product_id, and stores the bid
            // under the symbol as passed. For example, "abc" matches "ABC" and is stored as "abc".
            if (tickers != null)
            {
                foreach (string symbol in tickers)
                {
                    for (int i = 0; i < v.Length; i++)
                    {
                        JsonObject item = (JsonObject)v[i];
                        if (item["product_id"].ToString() == symbol.ToUpper())
                        {
                            // Dictionary.Add throws on a key that already exists, such as a
                            // repeated ticker. Nothing in this method catches it, so the exception
                            // reaches the caller.
                            tob.Add(symbol, item["best_bid"].ToString());
                        }
                    }
                }
            }
            else
            {
                // Without a ticker list, every product with a positive bid is added under its
                // product_id. Parse errors and duplicate keys are caught and that item is skipped.
                for (int i = 0; i < v.Length; i++)
                {
                    JsonObject item = (JsonObject)v[i];
                    try
                    {
                        double val = double.Parse(item["best_bid"].ToString());

                        // A bid of "0" parses to 0 and is skipped.
                        if (val > 0)
                            tob.Add(item["product_id"].ToString(), item["best_bid"].ToString());
                    }
                    catch (Exception) { }
                }
            }
        }
    }

    public bool crGetPositions(List<Position> positions, List<string> tickers)
    {
        return false;
    }

    public string crGetWallet(string ticker)
    {
        return string.Empty;
    }

    /// <summary> Issue refund for crypto to specified dest wallet address via xmit REST to User</summary>
    public string crRefund(string ticker, double amount, string address)
    {
        // The body is JSON, as SendRequest labels it, with the currency and address escaped. The
        // same string is signed, so its exact text matters.
        string body = string.Concat("{", string.Format("\r\n\"amount\": {0},\r\n\"currency\": {1},\r\n\"address\": {2}\r\n",
                                    amount.ToString(Constants.Accuracy.Price), Newtonsoft.Json.JsonConvert.ToString(ticker), Newtonsoft.Json.JsonConvert.ToString(address)), "}");

        // A signed POST. It returns the id from the response, or an empty string when the status
        // or the sentinel check fails.
        string path = Constants.END_POINT.PATH.USER_REFUND;
        string urlpath = BaseUrl + path;

        string resp; HttpStatusCode result;
        SendRequest(urlpath, path, body, Constants.Method.POST, out resp, out result);

        if ((result == HttpStatusCode.OK) && (resp != Constants.ResultType.REQUEST_FAIL))
        {
            // Parsing is not wrapped here, so a malformed success body throws to the caller.
            JsonObject v = (JsonObject)JsonConvert.Import(resp);

            string id = v["id"].ToString();
            AddLog(Constants.ResultType.REFUND_ACCEPTED + id);
            return id;
        }
        else
        {
            AddLog(string.Concat(Constants.ResultType.REFUND_REJECTED, ticker, " : ", resp));
            return string.Empty;
        }
    }

    public bool crIsReady()
    {
        return true;
    }

    #region GatewayBase

    SessionQualifier GatewayBase.SessionQualifier { get { return SessionName; } set { SessionName = value; } }

    /// <summary>
    /// Maps to NoActions, so this value fixes the rate gate's interval once CreateWorkObject runs.
    /// </summary>
    int GatewayBase.UpdateStatusInterval { get { return NoActions; } set { NoActions = value; } }

    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }

    /// <summary>
    /// Maps to ActionCount, which stores m_MsgNo.
    /// </summary>
    int GatewayBase.WorkThreadsCount { get { return ActionCount; } set { ActionCount = value; } }

    bool GatewayBase.OpenAccessKeysForChannel { get { return IsActive; } set { IsActive = value; } }

    ConnectionStatus GatewayBase.ConnectionStatus { get { return Status; } set { Status = value; } }

    /// <summary>
    /// Exposes the newest-first activity log list, not figures parsed from the API.
    /// </summary>
    List<string> GatewayBase.AccountBalance { get { return History; } set { History = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { ConnStatusUpdate += value; } remove { ConnStatusUpdate -= value; } }

    /// <summary>
    /// Quote changes detected by RefreshPrices reach subscribers of this interface event.
    /// </summary>
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteFeed += value; } remove { QuoteFeed -= value; } }

    /// <summary>
    /// Every order status change raised in this class reaches subscribers of this interface event.
    /// </summary>
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdate += value; } remove { OrderUpdate -= value; } }

    /// <summary>
    /// Must run before the other operations, because it allocates the lists and the rate gate.
    /// </summary>
    void GatewayBase.CreateWorkObject() { crOpenConnection(); }

    void GatewayBase.RefreshQuotes() { RefreshPrices(); }

    bool GatewayBase.StartTradeConnect() { return crIsReady(); }

    /// <summary>
    /// One polling pass over the tracked orders.
    /// </summary>
    void GatewayBase.UpdateOrderStatus() { crTrade(); }

    bool GatewayBase.SendOrder(Order order) { return crSendOrder(order); }

    // The class's own CancelOrder only checks whether the order is gone; the cancel request is crSendCxl.
    bool GatewayBase.CancelOrder(Order order) { return crSendCxl(order); }

    /// <summary>
    /// The settings dictionary receives the bids, keyed by ticker or by product id.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { crGetBestQuote(symbols, settings); }

    string GatewayBase.GetBalanceInformation(string key) { return crGetWallet(key); }

    /// <summary>
    /// Posts a transfer through crRefund and returns its id, or an empty string when the request
    /// fails.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return crRefund(asset, amount, destination); }

    #endregion
}
