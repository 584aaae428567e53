/*
 * Implements GatewayBase by sending signed HTTP requests to a REST endpoint and keeping accepted
 * orders in memory until the server reports them filled or canceled. PlaceOrder builds a parameter
 * dictionary, signs it with Sign, sends it through SendRequest and, on success, adds a copy of the
 * order to Orders. Each PollOrders pass then queries every tracked order, reports fills and final
 * states through the orderUpdated handlers, and drops finished orders. Initialize has to run
 * before the other calls, because it creates the rate gate, the item list, the log and a fresh
 * order list. AppendLog writes newest-first into the Log list, which GatewayBase also exposes as
 * AccountBalance.
 */
using System;

internal sealed class TradingClient4 : GatewayBase
{

    /// <summary>
    /// Held only so it can be read and written through GatewayBase.SessionQualifier.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private FXCommonObjects.SessionQualifier session;

    /// <summary>
    /// Sent as the first parameter of every signed request. It is also exposed as
    /// GatewayBase.PublicKey.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string apiKey;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string signingSecret;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string passphrase;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int gatewayId;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool enabled = false;

    /// <summary>
    /// The length in milliseconds of the window in which the RateGate built by Initialize admits
    /// one occurrence. Set it before Initialize, because the gate copies the value when it is
    /// built.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int rateLimitInterval;

    /// <summary>
    /// A combined delegate chain that is null while nobody is subscribed, which is why callers
    /// invoke it with ?.Invoke. It changes only through the compare-and-swap loops in the Add and
    /// Remove methods below.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private QuoteHandler quoteReceived = null;

    /// <summary>
    /// Receives every order state change raised by PlaceOrder, CancelOrder, PollOrders and
    /// ApplyFills. GatewayBase exposes it as UpdateBookEventHandler.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private OrderUpdatedHandler orderUpdated = null;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private StatusChangedHandler statusChanged = null;

    /// <summary>
    /// Within this class the lock is taken only in RemoveOrderAt. Other reads and writes of Orders
    /// do not hold it.
    /// </summary>
    public object SyncRoot = new object();

    /// <summary>
    /// The Unix epoch. Timestamp subtracts it from the current UTC time.
    /// </summary>
    DateTime epoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Keeps the last value computed by Timestamp.
    /// </summary>
    UInt64 lastTimestamp = 0;
    /// <summary>
    /// Created by Initialize and disposed and cleared by ReleaseResources. It is null before
    /// Initialize and after Shutdown.
    /// </summary>
    public PennedObjects.RateLimiting.RateGate Limiter;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private FXCommonObjects.ConnectionStatus connectionState;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string lastResponse;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ItemList items;

    /// <summary>
    /// The newest entry sits at index 0 because AppendLog inserts at the front.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Collections.Generic.List<string> log;

    /// <summary>
    /// Holds copies of orders the server accepted. An entry stays until a poll reports it filled or
    /// canceled. Initialize replaces this list each time it runs.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Collections.Generic.List<Order> orders;

    public TradingClient4()
    {
    }

    public FXCommonObjects.SessionQualifier Session()
    {
        return session;
    }

    public void Session(FXCommonObjects.SessionQualifier value)
    {
        session = value;
    }

    public string BaseUrl()
    {
        // Returns a fixed value from StringTable. The matching setter ignores its argument, so the
        // endpoint cannot be changed at run time.
        return StringTable.ye(-473054888);
    }

    public void BaseUrl(string value)
    {
    }

    public string ClientId()
    {
        // Also a fixed StringTable value whose setter has no effect.
        return StringTable.ye(-473054915);
    }

    public void ClientId(string value)
    {
    }

    public string ApiKey()
    {
        return apiKey;
    }

    public void ApiKey(string value)
    {
        apiKey = value;
    }

    public string SigningSecret()
    {
        return signingSecret;
    }

    public void SigningSecret(string value)
    {
        signingSecret = value;
    }

    public string Passphrase()
    {
        return passphrase;
    }

    public void Passphrase(string value)
    {
        passphrase = value;
    }

    public int GatewayId()
    {
        return gatewayId;
    }

    public void GatewayId(int value)
    {
        gatewayId = value;
    }

    public bool Enabled()
    {
        return enabled;
    }

    public void Enabled(bool value)
    {
        enabled = value;
    }

    public int RateLimitInterval()
    {
        return rateLimitInterval;
    }

    public void RateLimitInterval(int value)
    {
        rateLimitInterval = value;
    }

    public FXCommonObjects.ConnectionStatus ConnectionState()
    {
        return connectionState;
    }

    public void ConnectionState(FXCommonObjects.ConnectionStatus value)
    {
        connectionState = value;
    }

    public string LastResponse()
    {
        return lastResponse;
    }

    public void LastResponse(string value)
    {
        lastResponse = value;
    }

    public ItemList Items()
    {
        return items;
    }

    public void Items(ItemList value)
    {
        items = value;
    }

    public System.Collections.Generic.List<string> Log()
    {
        return log;
    }

    public void Log(System.Collections.Generic.List<string> value)
    {
        log = value;
    }

    public System.Collections.Generic.List<Order> Orders()
    {
        return orders;
    }

    public void Orders(System.Collections.Generic.List<Order> value)
    {
        orders = value;
    }

    public void AddQuoteHandler(QuoteHandler handler)
    {
        // Lock-free subscribe: takes a snapshot of the chain, builds the combined chain, and
        // publishes it only if the field still holds the snapshot. If another thread changed the
        // field in between, CompareExchange returns the newer chain and the loop retries with it,
        // so no concurrent subscription is lost. Combine with a null snapshot yields just the new
        // handler.
        QuoteHandler current = quoteReceived;
        QuoteHandler previous;
        do
        {
            previous = current;
            QuoteHandler combined = (QuoteHandler)Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange<QuoteHandler>(ref quoteReceived, combined, previous);

        } while ((object)current != (object)previous);

    }

    public void RemoveQuoteHandler(QuoteHandler handler)
    {
        // Same retry loop as AddQuoteHandler. Delegate.Remove returns null when the last handler
        // goes. Removing a handler that was never added leaves the chain unchanged, so the
        // exchange succeeds on the first pass.
        QuoteHandler current = quoteReceived;
        QuoteHandler previous;
        do
        {
            previous = current;
            QuoteHandler remaining = (QuoteHandler)Delegate.Remove(previous, handler);
            current = System.Threading.Interlocked.CompareExchange<QuoteHandler>(ref quoteReceived, remaining, previous);

        } while ((object)current != (object)previous);
    }

    public void AddOrderUpdatedHandler(OrderUpdatedHandler handler)
    {
        // Same compare-and-swap pattern, applied to the order update chain.
        OrderUpdatedHandler current = orderUpdated;
        OrderUpdatedHandler previous;
        do
        {
            previous = current;
            OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange<OrderUpdatedHandler>(ref orderUpdated, combined, previous);

        } while ((object)current != (object)previous);

    }

    public void RemoveOrderUpdatedHandler(OrderUpdatedHandler handler)
    {
        OrderUpdatedHandler current = orderUpdated;
        OrderUpdatedHandler previous;
        do
        {
            previous = current;
            OrderUpdatedHandler remaining = (OrderUpdatedHandler)Delegate.Remove(previous, handler);
            current = System.Threading.Interlocked.CompareExchange<OrderUpdatedHandler>(ref orderUpdated, remaining, previous);

        } while ((object)current != (object)previous);
    }

    public void AddStatusChangedHandler(StatusChangedHandler handler)
    {
        // Same compare-and-swap pattern, applied to the connection status chain.
        StatusChangedHandler current = statusChanged;
        StatusChangedHandler previous;
        do
        {
            previous = current;
            StatusChangedHandler combined = (StatusChangedHandler)Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange<StatusChangedHandler>(ref statusChanged, combined, previous);

        } while ((object)current != (object)previous);
    }

    public void RemoveStatusChangedHandler(StatusChangedHandler handler)
    {
        StatusChangedHandler current = statusChanged;
        StatusChangedHandler previous;
        do
        {
            previous = current;
            StatusChangedHandler remaining = (StatusChangedHandler)Delegate.Remove(previous, handler);
            current = System.Threading.Interlocked.CompareExchange<StatusChangedHandler>(ref statusChanged, remaining, previous);

        } while ((object)current != (object)previous);
    }

    public void AppendLog(string message)
    {

        // Stamps the entry with local time in a format taken from StringTable.
        string time = System.DateTime.Now.ToString(StringTable.ye(-473043968));

        // Log is null until Initialize or the Log setter provides a list, so calling this earlier
        // throws NullReferenceException.
        Log().Insert(0, time + StringTable.ye(-473043713) + message);

    }

    public void Shutdown()
    {
        // After disposing the limiter, suppressing finalization keeps the finalizer from running
        // ReleaseResources a second time.
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    protected void ReleaseResources(bool disposing)
    {
        // The finalizer passes false, so Limiter is not disposed on that path. Only the reference
        // is dropped.
        if (disposing)
        {
            if (Limiter != null)
            {
                Limiter.Dispose();
            }

        }

        Limiter = null;
    }

    ~TradingClient4()
    {
        // Runs only if Shutdown was never called.
        ReleaseResources(false);
    }

    public string Timestamp()
    {

        // The cast drops the fractional milliseconds. For example, 1234.9 ms since the epoch
        // yields "1234".
        lastTimestamp = (UInt64)(DateTime.UtcNow - epoch).TotalMilliseconds;

        return lastTimestamp.ToString();


    }

    /// <summary>
    /// Ignores its argument. The value always comes from the clock.
    /// </summary>
    public void Timestamp(string value)
    {
    }

    public void Initialize()
    {
        // The gate reads RateLimitInterval at this point. Items and Log keep any lists already
        // assigned, but Orders is always replaced, which discards any tracked orders.
        ConnectionState(FXCommonObjects.ConnectionStatus.DISCONNECTED);
        Limiter = new PennedObjects.RateLimiting.RateGate(1, TimeSpan.FromMilliseconds(RateLimitInterval()));
        if (Items() == null)
        {
            Items(new ItemList());
        }

        if (Log() == null)
        {
            Log(new System.Collections.Generic.List<string>());
        }

        Orders(new System.Collections.Generic.List<Order>());
    }

    public void RemoveOrderAt(int index)
    {
        lock (SyncRoot)
        {
            // IndexOf returns -1 for an order no longer in the list. RemoveAt then throws
            // ArgumentOutOfRangeException, which is swallowed here, so removing a missing order
            // does nothing.
            try
            {
                Orders().RemoveAt(index);
            }
            catch (System.Exception)
            {
            }
        }
    }

    public void Reset()
    {
    }

    static System.Collections.Generic.Dictionary<string, string> CreateParameters()
    {
        // Order matters for callers. Both Sign and the query string in SendRequest join entries in
        // the dictionary's enumeration order, and every caller adds the signature entry last.
        System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
        return parameters;
    }

    static string UnixMilliseconds()
    {
        System.DateTime now = DateTime.UtcNow;
        System.TimeSpan elapsed = now.Subtract(new DateTime(1970, 1, 1));
        // Floors the elapsed milliseconds before formatting. For example, 1234.56 ms becomes
        // "1234", so the text has no fractional part.
        double milliseconds = System.Math.Floor(elapsed.TotalSeconds * 1000);
        string text = milliseconds.ToString();
        return text;
    }

    string Sign(System.Collections.Generic.Dictionary<string, string> parameters)
    {
        // Concatenates each key and value with no separators, in enumeration order, then appends
        // SigningSecret. For example, entries a=1 and b=2 with secret s give "a1b2s". The
        // signature entry is added after this call, so it is not part of its own payload.
        string payload = string.Join("", System.Linq.Enumerable.Select<System.Collections.Generic.KeyValuePair<string, string>, string>(parameters, (X) => X.Key + X.Value)) + SigningSecret();
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(payload);
        byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(bytes);
        // Formats each hash byte as two lowercase hex digits, giving 64 characters for the 32-byte
        // SHA-256 digest.
        string signature = string.Concat(System.Array.ConvertAll<byte, string>(hash, X => X.ToString("x2")));
        return signature;
    }

    public void SendRequest(string method, string path, System.Collections.Generic.Dictionary<string, string> parameters, out string response, out System.Net.HttpStatusCode statusCode)
    {
        System.Net.HttpWebRequest request;
        string url = BaseUrl() + path;
        // This assignment sets the protocol for the whole process, not just this request, and it
        // happens on every call.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        request = null;
        string query;
        byte[] body;
        System.IO.Stream requestStream, responseStream;

        System.Net.HttpWebResponse webResponse;

        if (parameters != null && parameters.Count > 0)
        {
            // Each pair is written as key=value and pairs are joined with a StringTable separator.
            // Keys and values are inserted as given.
            query = string.Join(StringTable.ye(-473054974), System.Linq.Enumerable.Select<System.Collections.Generic.KeyValuePair<string, string>, string>(parameters, (X) => X.Key + "=" + X.Value));
            // When the method matches this StringTable value, the query goes in the request body
            // as ASCII. Any other method appends it to the URL instead.
            if (method == StringTable.ye(-473042169))
            {
                request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = method;
                body = System.Text.Encoding.ASCII.GetBytes(query);
                request.ContentType = StringTable.ye(-473042113);
                request.ContentLength = body.Length;
                try
                {
                    // If the request stream cannot be opened, the method returns at once with
                    // ExpectationFailed and the exception message, and no response is read.
                    requestStream = request.GetRequestStream();
                }
                catch (System.Net.WebException webException)
                {
                    statusCode = System.Net.HttpStatusCode.ExpectationFailed;
                    response = webException.Message;
                    return;
                }
                try
                {
                    // The finally disposes the stream even if Write throws. An exception from
                    // Write is not caught in this method and reaches the caller.
                    requestStream.Write(body, 0, body.Length);
                }
                finally
                {
                    if (requestStream != null)
                    {
                        ((System.IDisposable)requestStream).Dispose();
                    }
                }
            }
            else
            {
                url = url + StringTable.ye(-473045294) + query;
                request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = method;
            }

        }
        else
        {
            request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Method = method;
        }


        try
        {
            // HttpWebRequest throws WebException for error status codes, so reaching the next
            // lines means a success status. It is reported as OK whatever the exact 2xx code.
            webResponse = (System.Net.HttpWebResponse)request.GetResponse();
            responseStream = webResponse.GetResponseStream();
            System.IO.StreamReader reader = new System.IO.StreamReader(responseStream);
            response = reader.ReadToEnd();
            responseStream.Close();
            webResponse.Close();
            statusCode = System.Net.HttpStatusCode.OK;
        }

        catch (System.Net.WebException webException)
        {

            // For a protocol error the server's body and real status code are returned. Callers
            // treat anything other than OK as failure.
            if (webException.Response != null)
            {
                System.IO.StreamReader errorReader = new System.IO.StreamReader(webException.Response.GetResponseStream());
                string errorText = errorReader.ReadToEnd();
                statusCode = ((System.Net.HttpWebResponse)webException.Response).StatusCode;
                response = errorText;
                errorReader.Close();
                webException.Response.Close();
            }
            else
            {
                // No response at all, for example a name lookup failure or timeout.
                // ExpectationFailed marks this locally, and the response carries the exception
                // message.
                statusCode = System.Net.HttpStatusCode.ExpectationFailed;
                response = webException.Message;
            }

        }

        catch (System.Exception exception)
        {

            // Any other exception gets the same ExpectationFailed marker, so callers see a non-OK
            // status and never an exception from this stage.
            statusCode = System.Net.HttpStatusCode.ExpectationFailed;
            response = exception.Message;
        }


    }

    void ApplyFills(Order order, Jayrock.Json.JsonArray fills)
    {
        // A missing fills array leaves the order untouched.
        if (fills == null)
        {
            return;
        }

        // Attempts (the fill count) and Balance (the sum of price times amount) are rebuilt from
        // zero on each call. Polling the same fills again therefore does not add them twice.
        double filled = 0d;
        order.Attempts = 0;
        order.Balance = 0d;
        // Walks the array from its last element to its first. filled is the running total in that
        // order.
        for (int i = fills.Length - 1; i >= 0; i--)
        {
            Jayrock.Json.JsonObject fill = (Jayrock.Json.JsonObject)fills[i];
            double price = double.Parse(fill[StringTable.ye(-473043827)].ToString());
            double amount = double.Parse(fill[StringTable.ye(-473054746)].ToString());
            filled += amount;
            order.Attempts = order.Attempts + 1;
            order.Balance = order.Balance + price * amount;
            // Swap holds the cumulative quantity already reported, so an update fires only when
            // the running total passes it by more than 1e-6 and is not the full Quantity. For
            // example, with Quantity 10 and fills of 3 then 4, it reports 3 and then 4 and sets
            // Swap to 7. Repeating the same fills reports nothing. A total of 10 is left to the
            // filled state in PollOrders.
            if (filled > order.Swap + 0.000001 && System.Math.Abs(filled - order.Quantity) > 0.000001)
            {
                order.Swap = filled;
                // A separate Order built from order, carrying only this single fill's amount and
                // price.
                Order partial = new Order(order);
                partial.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
                partial.Quantity = amount;
                partial.FillPrice = price;
                string format = StringTable.ye(-473045051);
                object[] arguments = new object[5];
                arguments[0] = partial.Quantity.ToString(StringTable.ye(-473039827));
                arguments[1] = order.Quantity.ToString(StringTable.ye(-473039827));
                arguments[2] = order.Account;
                arguments[3] = partial.FillPrice.ToString(StringTable.ye(-473044433));
                // The last log argument is the quantity still open after this fill, Quantity minus
                // Swap.
                arguments[4] = (order.Quantity - order.Swap).ToString(StringTable.ye(-473039827));
                AppendLog(string.Format(format, arguments));
                orderUpdated?.Invoke(this, partial);
            }

        }
    }

    public void PollOrders()
    {
        try
        {
            // Nothing to poll when no orders are tracked.
            if (Orders().Count < 1)
            {
                return;
            }

            // Count is read on every iteration because removals inside the loop shrink the list.
            for (int index = 0; index < Orders().Count; index++)
            {
                Order order = Orders()[index];
                System.Collections.Generic.Dictionary<string, string> parameters = CreateParameters();
                // Every poll sends the API key, the order's Account, its Venue and a timestamp,
                // followed by a signature over those four.
                parameters.Add(StringTable.ye(-473053004), ApiKey());
                parameters.Add(StringTable.ye(-473047870), order.Account);
                parameters.Add(StringTable.ye(-473045383), order.Venue);
                parameters.Add(StringTable.ye(-473054741), UnixMilliseconds());
                parameters.Add(StringTable.ye(-473054754), Sign(parameters));
                string response;

                System.Net.HttpStatusCode statusCode;
                SendRequest(StringTable.ye(-473042169), StringTable.ye(-473054779), parameters, out response, out statusCode);
                // A failed request, or a response equal to this StringTable value, skips the order
                // until the next pass.
                if (statusCode == System.Net.HttpStatusCode.OK && response != StringTable.ye(-473043796))
                {
                    // If the order left Orders while the request was in flight, the whole pass
                    // ends, not just this order.
                    if (Orders().IndexOf(order) < 0)
                    {
                        return;
                    }

                    Jayrock.Json.JsonObject result = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(response);
                    // A missing or non-numeric code field throws, and the catch below ends the
                    // pass.
                    int code = int.Parse(result[StringTable.ye(-473047841)].ToString());
                    if (code == 0)
                    {
                        Jayrock.Json.JsonObject data = (Jayrock.Json.JsonObject)result[StringTable.ye(-473046322)];
                        Jayrock.Json.JsonObject details = (Jayrock.Json.JsonObject)data[StringTable.ye(-473054799)];
                        int state = int.Parse(details[StringTable.ye(-473042878)].ToString());
                        Jayrock.Json.JsonArray fills = (Jayrock.Json.JsonArray)details[StringTable.ye(-473054802)];
                        // Only states 2, 3 and 4 are acted on. Any other state leaves the order as
                        // it is.
                        if (state == 2)
                        {
                            // The overall fill price comes from the order details, not from the
                            // individual fills.
                            double fillPrice = double.Parse(details[StringTable.ye(-473054817)].ToString());
                            order.FillPrice = fillPrice;
                            order.Status = FXCommonObjects.ordStatus.FILLED;
                            AppendLog(string.Format(StringTable.ye(-473048258), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433)), response));
                            orderUpdated?.Invoke(this, order);
                            // RemoveOrderAt removes from Orders, not from Log. Index is set to 0
                            // and the loop's increment then resumes at 1. The entry that slides
                            // into slot 0 is therefore not polled again in this pass.
                            RemoveOrderAt(Orders().IndexOf(order));
                            index = 0;
                        }

                        if (state == 3)
                        {
                            // Reports only the new partial fills, and the order stays tracked.
                            ApplyFills(order, fills);
                        }

                        if (state == 4)
                        {
                            // Partial fills are reported before the cancel notice, so subscribers
                            // see them first.
                            ApplyFills(order, fills);
                            AppendLog(string.Format(StringTable.ye(-473043505), order.Account, response));
                            order.Status = FXCommonObjects.ordStatus.CANCELED;
                            orderUpdated?.Invoke(this, order);
                            RemoveOrderAt(Orders().IndexOf(order));
                            index = 0;
                        }

                    }

                }
            }
        }

        catch (System.Exception exception)
        {
            // Any exception ends the pass, and only the stack trace is logged. Orders after the
            // failing one wait for the next call.
            AppendLog(StringTable.ye(-473044228) + exception.StackTrace);
        }

    }

    public bool CanCancel(Order order)
    {
        // Returns false for every order.
        return false;
    }

    public bool CanModify(Order order)
    {
        return false;
    }

    public bool PlaceOrder(Order order)
    {
        // Logs the incoming order before any parameters are built.
        AppendLog(StringTable.ye(-473044287) + order.ToString());
        System.Collections.Generic.Dictionary<string, string> parameters = CreateParameters();
        parameters.Add(StringTable.ye(-473053004), ApiKey());
        string response;
        Jayrock.Json.JsonObject result;
        bool placed;
        string amount;

        double value = order.RequestedPrice;
        // The price defaults to RequestedPrice and the amount to Quantity, each with its own
        // format from StringTable.
        string price = value.ToString(StringTable.ye(-473039827));
        value = order.Quantity;
        amount = value.ToString(StringTable.ye(-473044294));
        string side, type;
        // Limit orders send LimitPrice instead, using the amount's format.
        if (order.OrderType == FXCommonObjects.ordType.LIMIT)
        {
            value = order.LimitPrice;
            price = value.ToString(StringTable.ye(-473044294));
        }

        parameters.Add(StringTable.ye(-473043827), price);
        // SELL maps to one side string, and every other side maps to the other.
        side = order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473045771) : StringTable.ye(-473046001);
        // MARKET maps to one type string, and every other order type maps to the second.
        type = order.OrderType == FXCommonObjects.ordType.MARKET ? StringTable.ye(-473046367) : StringTable.ye(-473046359);
        // For a non-zero Quantity on any side other than SELL, the amount sent is Quantity times
        // RequestedPrice. For example, 2 at 100 sends 200. Sells send Quantity. A zero Quantity
        // keeps the formatted quantity.
        if (!(order.Quantity == 0))
        {
            string size;
            if (order.Side != FXCommonObjects.ordSide.SELL)
            {
                value = order.Quantity * order.RequestedPrice;
                size = value.ToString(StringTable.ye(-473050276));
            }
            else
            {
                size = amount;
            }

            amount = size;
        }

        parameters.Add(StringTable.ye(-473052692), side);
        parameters.Add(StringTable.ye(-473045383), order.Venue);
        parameters.Add(StringTable.ye(-473054741), UnixMilliseconds());
        parameters.Add(StringTable.ye(-473048767), type);
        parameters.Add(StringTable.ye(-473054746), amount);
        // The signature covers the entries in the order added above, which starts with the API key
        // and then the price.
        parameters.Add(StringTable.ye(-473054754), Sign(parameters));
        AppendLog(StringTable.ye(-473054833) + parameters.ToString());

        System.Net.HttpStatusCode statusCode;
        SendRequest(StringTable.ye(-473042169), StringTable.ye(-473055640), parameters, out response, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            AppendLog(StringTable.ye(-473044134) + response);
            try
            {
                result = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(response);
                // A response without a code field is treated as code 0, that is, as success.
                int code = result[StringTable.ye(-473047841)] != null ? int.Parse(result[StringTable.ye(-473047841)].ToString()) : 0;
                if (code == 0)
                {
                    Jayrock.Json.JsonObject data = (Jayrock.Json.JsonObject)result[StringTable.ye(-473046322)];
                    // The server's order identifier is written into Account before the copy is
                    // made. PollOrders and CancelOrder rely on that copy to address the order.
                    order.Account = data[StringTable.ye(-473047870)].ToString();
                    // The copy is taken before Status becomes OPENED, so the tracked copy keeps
                    // whatever status the order had on entry.
                    Orders().Add(new Order(order));
                    AppendLog(string.Format(StringTable.ye(-473049075), order.Account, response));
                    order.Status = FXCommonObjects.ordStatus.OPENED;
                    orderUpdated?.Invoke(this, order);
                    return true;
                }

                // A non-zero code rejects the order with the message field as its Note. If that
                // field is missing, the resulting exception leads to the same rejection in the
                // catch.
                order.Note = result[StringTable.ye(-473042885)].ToString();
                order.Status = FXCommonObjects.ordStatus.REJECTED;
                orderUpdated?.Invoke(this, order);
                AppendLog(string.Format(StringTable.ye(-473044163), order.Note));
                placed = false;
            }

            catch (System.Exception exception)
            {
                // A parse failure or a missing field also rejects the order.
                AppendLog(StringTable.ye(-473043993) + exception.StackTrace);
                order.Status = FXCommonObjects.ordStatus.REJECTED;
                orderUpdated?.Invoke(this, order);
                placed = false;
            }

        }
        else
        {
            // For transport or HTTP failures the raw response, or exception message, becomes the
            // Note.
            order.Note = response;
            order.Status = FXCommonObjects.ordStatus.REJECTED;
            orderUpdated?.Invoke(this, order);
            AppendLog(string.Format(StringTable.ye(-473044045), statusCode.ToString(), response));
            placed = false;
        }

        return placed;
    }

    public bool CancelOrder(Order order)
    {
        AppendLog(StringTable.ye(-473044082) + order.Account);

        // Every tracked order with the same Account is flagged IsHedged before the request is
        // sent, whatever the outcome.
        for (int i = 0; i < Orders().Count; i++)
        {
            if (Orders()[i].Account == order.Account)
            {
                Orders()[i].IsHedged = true;
            }
        }

        System.Collections.Generic.Dictionary<string, string> parameters = CreateParameters();
        parameters.Add(StringTable.ye(-473053004), ApiKey());
        parameters.Add(StringTable.ye(-473047870), order.Account);
        parameters.Add(StringTable.ye(-473045383), order.Venue);
        parameters.Add(StringTable.ye(-473054741), UnixMilliseconds());
        parameters.Add(StringTable.ye(-473054754), Sign(parameters));
        AppendLog(StringTable.ye(-473055656) + parameters.ToString());
        string response;
        Jayrock.Json.JsonObject result;

        System.Net.HttpStatusCode statusCode;
        // The tracked order is not removed here. PollOrders removes it once the server reports
        // state 4.
        SendRequest(StringTable.ye(-473042169), StringTable.ye(-473055706), parameters, out response, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            try
            {
                result = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(response);
                int code = result[StringTable.ye(-473047841)] != null ? int.Parse(result[StringTable.ye(-473047841)].ToString()) : 0;
                // Returns true for any OK response, even when code is non-zero or parsing fails.
                // Only a non-OK status returns false, with CANCEL_REJECTED.
                if (code == 0)
                {
                    AppendLog(string.Format(StringTable.ye(-473047682), order.Account, response));
                }

            }

            catch (System.Exception)
            {

            }

        }
        else
        {
            order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
            orderUpdated?.Invoke(this, order);
            AppendLog(string.Format(StringTable.ye(-473044963), order.Account, statusCode.ToString(), response));
            return false;
        }

        return true;
    }

    public void GetBalances(System.Collections.Generic.List<string> currencies, System.Collections.Generic.Dictionary<string, string> balances)
    {
        System.Collections.Generic.Dictionary<string, string> parameters = CreateParameters();
        parameters.Add(StringTable.ye(-473053004), ApiKey());
        parameters.Add(StringTable.ye(-473054741), UnixMilliseconds());
        parameters.Add(StringTable.ye(-473054754), Sign(parameters));
        string response;

        System.Net.HttpStatusCode statusCode;
        // Signed with only the API key and the timestamp.
        SendRequest(StringTable.ye(-473042169), StringTable.ye(-473055714), parameters, out response, out statusCode);
        if (statusCode == System.Net.HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            Jayrock.Json.JsonObject result = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(response);
            // A null at any level of the response returns with balances left unchanged.
            if (result == null)
            {
                return;
            }

            Jayrock.Json.JsonObject data = (Jayrock.Json.JsonObject)result[StringTable.ye(-473046322)];
            if (data == null)
            {
                return;
            }

            Jayrock.Json.JsonArray entries = (Jayrock.Json.JsonArray)data[StringTable.ye(-473055732)];
            if (entries == null)
            {
                return;
            }

            // A non-null currency list limits balances to the listed currencies. A null list fills
            // balances with every currency.
            for (int i = 0; i < entries.Length; i++)
            {
                Jayrock.Json.JsonObject entry = (Jayrock.Json.JsonObject)entries[i];
                // Entries whose parsed value is zero or negative are skipped.
                double available = double.Parse(entry[StringTable.ye(-473055492)].ToString());
                if (available > 0 && (currencies == null || currencies.Contains(entry[StringTable.ye(-473055519)].ToString())))
                {
                    // Dictionary.Add throws ArgumentException when the currency is already a key,
                    // for example when the caller passes a filled dictionary. That exception is
                    // not caught here.
                    balances.Add(entry[StringTable.ye(-473055519)].ToString(), available.ToString());
                }

            }

        }
    }

    public bool GetPositions(System.Collections.Generic.List<Position> positions, System.Collections.Generic.List<string> symbols)
    {
        // Returns false and leaves positions unchanged.
        return false;
    }

    public string GetSymbolInfo(string symbol)
    {
        return string.Empty;
    }

    /// <summary>
    /// Returns an empty string without sending any request.
    /// </summary>
    public string RequestTransfer(string currency, double amount, string destination)
    {
        return string.Empty;
    }

    public bool IsAvailable()
    {
        // Reports availability without contacting the server.
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// Maps GatewayBase properties onto the accessor pairs above. Several names differ:
    /// UpdateStatusInterval is RateLimitInterval, WorkThreadsCount is GatewayId,
    /// OpenAccessKeysForChannel is Enabled, and AccountBalance is the Log list.
    /// </summary>
    FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return Session(); } set { Session(value); } }
    int GatewayBase.UpdateStatusInterval { get { return RateLimitInterval(); } set { RateLimitInterval(value); } }
    string GatewayBase.PublicKey { get { return ApiKey(); } set { ApiKey(value); } }
    string GatewayBase.ApiSecret { get { return SigningSecret(); } set { SigningSecret(value); } }
    string GatewayBase.Passphrase { get { return Passphrase(); } set { Passphrase(value); } }
    int GatewayBase.WorkThreadsCount { get { return GatewayId(); } set { GatewayId(value); } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return Enabled(); } set { Enabled(value); } }
    FXCommonObjects.ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectionState(); } set { ConnectionState(value); } }
    ItemList GatewayBase.Instruments { get { return Items(); } set { Items(value); } }
    System.Collections.Generic.List<string> GatewayBase.AccountBalance { get { return Log(); } set { Log(value); } }

    /// <summary>
    /// Each GatewayBase event routes through the lock-free add and remove loops.
    /// UpdateTradesEventHandler feeds the quote chain, and UpdateBookEventHandler feeds the order
    /// update chain.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { AddStatusChangedHandler(value); } remove { RemoveStatusChangedHandler(value); } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { AddQuoteHandler(value); } remove { RemoveQuoteHandler(value); } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { AddOrderUpdatedHandler(value); } remove { RemoveOrderUpdatedHandler(value); } }

    /// <summary>
    /// CreateWorkObject must be called first, because it runs Initialize.
    /// </summary>
    void GatewayBase.CreateWorkObject() { Initialize(); }
    void GatewayBase.RefreshQuotes() { Reset(); }
    bool GatewayBase.StartTradeConnect() { return IsAvailable(); }
    /// <summary>
    /// Each UpdateOrderStatus call runs one polling pass over Orders.
    /// </summary>
    void GatewayBase.UpdateOrderStatus() { PollOrders(); }
    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
    /// <summary>
    /// Subscribe passes symbols as the currency filter and settings as the dictionary that
    /// GetBalances fills.
    /// </summary>
    void GatewayBase.Subscribe(System.Collections.Generic.List<string> symbols, System.Collections.Generic.Dictionary<string, string> settings) { GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetSymbolInfo(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return RequestTransfer(asset, amount, destination); }

    #endregion

}
