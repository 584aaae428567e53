/*
 * Keeps a WebSocket connection to a market data server, turns the JSON order book updates it
 * receives into bid and ask state on each instrument, and tells subscribers when the top of a book
 * changes. ConnectAsync builds a new socket and wires up its events. OnOpened marks the connection
 * live and subscribes every instrument in Options again. Text frames go straight to
 * ProcessMessage, while binary frames are deflate-decompressed first. OnClosed turns on a 5-second
 * reconnect timer unless DisconnectAsync has already set the status to DISCONNECTED, and that
 * timer keeps calling ConnectAsync until OnOpened turns it off. Options must be assigned before
 * connecting, because the socket event handlers enumerate it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using FXCommonObjects;

/// <summary>
/// Implements ClientBase explicitly at the end of the class, mapping the interface members onto its
/// own fields and properties.
/// </summary>
internal sealed class MarketSocketClient : ClientBase
{
    public object SyncRoot;

    public SessionQualifier Session;

    /// <summary>
    /// Callers reach this list through ClientBase.AddQuoteHandler.
    /// </summary>
    private QuoteHandler2 closedHandler;

    /// <summary>
    /// Invoked by ProcessMessage with the instrument whose best bid or ask price or size has
    /// changed.
    /// </summary>
    private QuoteHandler subscriptionUpdatedHandler;

    private OrderUpdatedHandler messageHandler;

    /// <summary>
    /// Invoked with the new Status after the socket opens, after it closes, and after Open itself
    /// throws.
    /// </summary>
    private StatusChangedHandler statusChangedHandler;

    /// <summary>
    /// Created once in Initialize. It is turned on when the socket closes unexpectedly or Open
    /// fails, and turned off on open and on disconnect.
    /// </summary>
    private System.Timers.Timer reconnectTimer;

    /// <summary>
    /// Replaced on every ConnectAsync call, so Subscribe, Unsubscribe and the crossed-book check
    /// always act on the latest socket.
    /// </summary>
    private WebSocket4Net.WebSocket socket;

    #region Public Properties

    /// <summary>
    /// Chains to the parameterless constructor, so the timer, the DISCONNECTED status and the
    /// default ServerUrl are set before the credentials are stored.
    /// </summary>
    public MarketSocketClient(SessionQualifier session, string userId, string password)
        : this()
    {
        Session = session;
        UserId = userId;
        Password = password;
    }

    /// <summary>
    /// Initialize runs here, so every instance starts DISCONNECTED with an idle reconnect timer.
    /// </summary>
    public MarketSocketClient()
    {
        SyncRoot = new object();
        closedHandler = null;
        subscriptionUpdatedHandler = null;
        messageHandler = null;
        statusChangedHandler = null;
        reconnectTimer = null;
        Initialize();
    }

    public string ServerUrl { get; set; }

    public string UserId { get; set; }

    public string Password { get; set; }

    public string Token { get; set; }

    public int RetryCount { get; set; }

    public double TimeoutSeconds { get; set; }

    /// <summary>
    /// OnClosed reads this value to decide whether to reconnect, so code that sets it directly
    /// changes the reconnect behaviour.
    /// </summary>
    public ConnectionStatus Status { get; set; }

    public string AccessToken { get; set; }

    public ItemList Options { get; set; }

    /// <summary>
    /// Serves as the log: Log inserts each entry at index 0, so the newest entry comes first.
    /// </summary>
    public List<string> PendingRequests { get; set; }

    /// <summary>
    /// Lock-free update: the loop combines the handler with a snapshot and swaps the result in only
    /// if the field still holds that snapshot. If another thread changed the field in between,
    /// CompareExchange returns the newer value and the loop retries with it, so concurrent adds are
    /// not lost.
    /// </summary>
    public void AddClosedHandler(QuoteHandler2 handler)
    {
        QuoteHandler2 current = closedHandler;
        QuoteHandler2 previous;

        do
        {
            previous = current;
            QuoteHandler2 combined = (QuoteHandler2)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref closedHandler, combined, previous);
        }
        while ((object)current != previous);
    }

    /// <summary>
    /// Same compare-exchange loop as the add methods. Removing a handler that is not in the list
    /// leaves it unchanged, and removing the last one leaves the field null.
    /// </summary>
    public void RemoveClosedHandler(QuoteHandler2 handler)
    {
        QuoteHandler2 current = closedHandler;
        QuoteHandler2 previous;

        do
        {
            previous = current;
            QuoteHandler2 combined = (QuoteHandler2)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref closedHandler, combined, previous);
        }
        while ((object)current != previous);
    }

    /// <summary>
    /// Same retry loop as AddClosedHandler, applied to the subscription-updated list.
    /// </summary>
    public void AddSubscriptionUpdatedHandler(QuoteHandler handler)
    {
        QuoteHandler current = subscriptionUpdatedHandler;
        QuoteHandler previous;

        do
        {
            previous = current;
            QuoteHandler combined = (QuoteHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref subscriptionUpdatedHandler, combined, previous);
        }
        while ((object)current != previous);
    }

    public void RemoveSubscriptionUpdatedHandler(QuoteHandler handler)
    {
        QuoteHandler current = subscriptionUpdatedHandler;
        QuoteHandler previous;

        do
        {
            previous = current;
            QuoteHandler combined = (QuoteHandler)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref subscriptionUpdatedHandler, combined, previous);
        }
        while ((object)current != previous);
    }

    public void AddMessageHandler(OrderUpdatedHandler handler)
    {
        OrderUpdatedHandler current = messageHandler;
        OrderUpdatedHandler previous;

        do
        {
            previous = current;
            OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref messageHandler, combined, previous);
        }
        while ((object)current != previous);
    }

    public void RemoveMessageHandler(OrderUpdatedHandler handler)
    {
        OrderUpdatedHandler current = messageHandler;
        OrderUpdatedHandler previous;

        do
        {
            previous = current;
            OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref messageHandler, combined, previous);
        }
        while ((object)current != previous);
    }

    /// <summary>
    /// Same retry loop; this list is the one called on every status change.
    /// </summary>
    public void AddStatusChangedHandler(StatusChangedHandler handler)
    {
        StatusChangedHandler current = statusChangedHandler;
        StatusChangedHandler previous;

        do
        {
            previous = current;
            StatusChangedHandler combined = (StatusChangedHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref statusChangedHandler, combined, previous);
        }
        while ((object)current != previous);
    }

    public void RemoveStatusChangedHandler(StatusChangedHandler handler)
    {
        StatusChangedHandler current = statusChangedHandler;
        StatusChangedHandler previous;

        do
        {
            previous = current;
            StatusChangedHandler combined = (StatusChangedHandler)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref statusChangedHandler, combined, previous);
        }
        while ((object)current != previous);
    }
    #endregion

    /// <summary>
    /// The timer starts disabled, and AutoReset makes it fire every 5000 ms for as long as it stays
    /// enabled, not just once.
    /// </summary>
    public void Initialize()
    {
        Status = ConnectionStatus.DISCONNECTED;

        reconnectTimer = new System.Timers.Timer(5000.0); // Re-connect every 5 seconds while enabled.
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += OnReconnectTimerElapsed;
        reconnectTimer.Enabled = false;

        SetDefaultServerUrl();
    }

    /// <summary>
    /// The returned task is not awaited. Timer events run on a pool thread, so a reconnect attempt
    /// can overlap with socket events.
    /// </summary>
    public void OnReconnectTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        ConnectAsync();
    }

    /// <summary>
    /// Any exception, including one from a PendingRequests that was never assigned, is swallowed,
    /// so logging never throws to its caller.
    /// </summary>
    public void Log(string message)
    {
        try
        {
            string timestamp = DateTime.Now.ToString(StringTable.ye(-473074164));
            PendingRequests.Insert(0, timestamp + StringTable.ye(-473043713) + message);
        }
        catch (Exception)
        {
        }
    }

    private void SetDefaultServerUrl()
    {
        ServerUrl = StringTable.ye(-473082174);
    }

    /// <summary>
    /// Turns off the timer first so that no further reconnect attempts replace the socket that just
    /// opened.
    /// </summary>
    private void OnOpened(object sender, EventArgs e)
    {
        Log(StringTable.ye(-473073983));
        reconnectTimer.Enabled = false;
        Status = ConnectionStatus.CONNECTED;

        if (statusChangedHandler != null)
        {
            statusChangedHandler(this, Status);
        }

        // Clears each book before subscribing again, so levels left from an earlier connection are
        // not mixed with the new snapshot.
        foreach (Instrument o in Options)
        {
            o.bidBook.Bids.Clear();
            o.bidBook.Asks.Clear();
            SubscribeInstrument(o.Name);
        }
    }

    private void OnMessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
        ProcessMessage(e.Message);
    }

    /// <summary>
    /// Book state is cleared because it cannot be trusted once the feed stops.
    /// </summary>
    private void OnClosed(object sender, EventArgs e)
    {
        foreach (Instrument o in Options)
        {
            o.bidBook.Bids.Clear();
            o.bidBook.Asks.Clear();
        }

        Log(StringTable.ye(-473073834));
        reconnectTimer.Enabled = false;

        // DisconnectAsync sets DISCONNECTED before closing, so a deliberate close stays
        // DISCONNECTED. Any other close passes through BROKEN to CONNECTING, and the handlers
        // below only ever see CONNECTING.
        if (Status != ConnectionStatus.DISCONNECTED)
        {
            Status = ConnectionStatus.BROKEN;
            reconnectTimer.Enabled = true; // Attempt to re-connect every 5 seconds.
            Status = ConnectionStatus.CONNECTING;
        }

        if (statusChangedHandler != null)
        {
            statusChangedHandler(this, Status);
        }
    }

    /// <summary>
    /// Only clears books and logs. It changes neither Status nor the timer, so reconnecting depends
    /// on the Closed event or on the Open failure path.
    /// </summary>
    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        foreach (Instrument o in Options)
        {
            o.bidBook.Bids.Clear();
            o.bidBook.Asks.Clear();
        }

        Log(StringTable.ye(-473073854) + e.Exception.Message);
    }

    /// <summary>
    /// Contains no await, so it runs synchronously on the calling thread.
    /// </summary>
    public async Task ConnectAsync()
    {
        Status = ConnectionStatus.CONNECTING;
        // The socket field belongs to this instance and is replaced on every attempt; the previous
        // socket is detached and closed first.
        if (socket != null)
        {
            socket.Opened -= OnOpened;
            socket.Error -= OnError;
            socket.Closed -= OnClosed;
            socket.MessageReceived -= OnMessageReceived;
            socket.DataReceived -= OnDataReceived;
            socket.Close();
        }
        // Allows TLS 1.0 through 1.2 when the URL uses a secure scheme.
        socket = new WebSocket4Net.WebSocket(ServerUrl, string.Empty, null, null, string.Empty, string.Empty, WebSocket4Net.WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
        socket.Opened += OnOpened;
        socket.Error += OnError;
        socket.Closed += OnClosed;
        socket.MessageReceived += OnMessageReceived;
        socket.DataReceived += OnDataReceived;

        try
        {
            // Success is reported later through OnOpened; this catch only covers exceptions thrown
            // by Open itself.
            socket.Open();
        }
        catch (Exception ex)
        {
            Log(StringTable.ye(-473074123) + ex.Message);
            Status = ConnectionStatus.BROKEN;

            if (statusChangedHandler != null)
            {
                statusChangedHandler(this, Status);
            }

            reconnectTimer.Enabled = true; // Attempt to re-connect every 5 seconds.
        }
    }

    /// <summary>
    /// DeflateStream expects raw deflate data, so a payload with a zlib or gzip header would fail
    /// to decompress here.
    /// </summary>
    private void OnDataReceived(object sender, WebSocket4Net.DataReceivedEventArgs e)
    {
        string text = Decompress(e.Data);
        ProcessMessage(text);
    }

    /// <summary>
    /// Messages carrying either of the two recognised values in the first field are only logged.
    /// Any message without the expected value in the second field is ignored. Otherwise each entry
    /// in the array is matched to instruments by description and applied to their books. An
    /// exception anywhere, whether from parsing, a cast, a missing field or number parsing, logs
    /// the message and stack trace and drops the remaining entries, but entries already applied
    /// stay applied.
    /// </summary>
    private void ProcessMessage(string message)
    {
        try
        {
            Jayrock.Json.JsonObject jsonObject = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(message);

            if (jsonObject[StringTable.ye(-473074179)] != null)
            {
                if (jsonObject[StringTable.ye(-473074179)].ToString() == StringTable.ye(-473042889))
                {
                    Log(StringTable.ye(-473075297) + jsonObject[StringTable.ye(-473052662)].ToString());

                    return;
                }
                else if (jsonObject[StringTable.ye(-473074179)].ToString() == StringTable.ye(-473082193))
                {
                    Log(StringTable.ye(-473077391) + jsonObject[StringTable.ye(-473074210)].ToString());

                    return;
                }
            }

            if (jsonObject[StringTable.ye(-473074706)] == null)
            {
                return;
            }
            else if (jsonObject[StringTable.ye(-473074706)].ToString() != StringTable.ye(-473082209))
            {
                return;
            }

            Jayrock.Json.JsonArray jsonArray = (Jayrock.Json.JsonArray)jsonObject[StringTable.ye(-473046322)];

            if (jsonArray == null)
            {
                return;
            }

            int i = 0;

            while (i < jsonArray.Length)
            {
                Jayrock.Json.JsonObject jsonObject2 = (Jayrock.Json.JsonObject)jsonArray[i];
                // Built with the same prefix SubscribeInstrument stores in description, so only
                // instruments subscribed through it can match.
                string key = StringTable.ye(-473082228) + jsonObject2[StringTable.ye(-473068728)].ToString();

                foreach (Instrument o in Options)
                {
                    if (o.description == key)
                    {
                        // Snapshot of the previous top of book, taken for the change check further
                        // down. nAdidPrice holds askSize and nAofrPrice holds bidSize, and the
                        // comparisons pair them accordingly.
                        double nBdidPrice = o.bidPrice;
                        double nBofrPrice = o.askPrice;

                        double nAdidPrice = o.askSize;
                        double nAofrPrice = o.bidSize;

                        Jayrock.Json.JsonArray jsonArray2 = jsonObject2[StringTable.ye(-473046536)] as Jayrock.Json.JsonArray;
                        Jayrock.Json.JsonArray jsonArray3 = jsonObject2[StringTable.ye(-473046539)] as Jayrock.Json.JsonArray;

                        if (jsonArray2 != null) // Bids.
                        {
                            // Each level is a [price, size] pair of strings parsed with the
                            // invariant culture, so "1.2345" parses the same under any locale.
                            // Side 0 marks bids, and the level index is passed as a label.
                            for (int j = 0; j < jsonArray2.Length; j++)
                            {
                                Jayrock.Json.JsonArray jsonArray4 = (Jayrock.Json.JsonArray)jsonArray2[j];
                                Point2D wo2 = new Point2D(double.Parse((string)jsonArray4[0], CultureInfo.InvariantCulture), double.Parse((string)jsonArray4[1], CultureInfo.InvariantCulture), j.ToString());
                                o.bidBook.UpdateLevel(wo2, 0, o.tickSize);
                            }
                        }

                        if (jsonArray3 != null) // Offers.
                        {
                            // Offers are walked from the last level to the first and sent to the
                            // book as side 1.
                            for (int j = jsonArray3.Length - 1; j >= 0; j--)
                            {
                                Jayrock.Json.JsonArray jsonArray4 = (Jayrock.Json.JsonArray)jsonArray3[j];
                                Point2D wo3 = new Point2D(double.Parse((string)jsonArray4[0], CultureInfo.InvariantCulture), double.Parse((string)jsonArray4[1], CultureInfo.InvariantCulture), j.ToString());
                                o.bidBook.UpdateLevel(wo3, 1, o.tickSize);
                            }
                        }

                        // The top of book is refreshed only when both sides have levels. Otherwise
                        // the old values stay, and the change check below sees no difference.
                        if (o.bidBook.Asks.Count > 0 && o.bidBook.Bids.Count > 0)
                        {
                            o.askPrice = o.bidBook.Asks[0].X; // Ask
                            o.askSize = o.bidBook.Asks[0].Y; // AskSize
                            o.bidPrice = o.bidBook.Bids[0].X; // Bid
                            o.bidSize = o.bidBook.Bids[0].Y; // BidSize
                            o.bidTime = DateTime.Now;
                            o.askTime = DateTime.Now;
                        }
                        else
                        {
                            Log(StringTable.ye(-473074612) + o.Name);
                        }

                        // For a crossed book such as ask 1.0998 against bid 1.1000, it logs the
                        // negative spread and closes the socket. OnClosed then clears the books
                        // and schedules a reconnect, while the rest of this message is still
                        // processed.
                        if (o.askPrice < o.bidPrice)
                        {
                            Log(StringTable.ye(-473074631) + (o.askPrice - o.bidPrice).ToString() + StringTable.ye(-473074672) + o.Name + StringTable.ye(-473074676));
                            socket.Close();
                        }

                        // The 1e-06 tolerance ignores floating-point noise. A bid moving from
                        // 1.10000 to 1.10001 differs by 1e-05 and raises the notification, while a
                        // difference of 1e-07 does not.
                        if (Math.Abs(o.bidPrice - nBdidPrice) > 1e-06 || Math.Abs(o.askPrice - nBofrPrice) > 1e-06 || Math.Abs(o.askSize - nAdidPrice) > 1e-06 || Math.Abs(o.bidSize - nAofrPrice) > 1e-06)
                        {
                            o.bidTime = DateTime.Now;
                            o.askTime = DateTime.Now;
                            subscriptionUpdatedHandler?.Invoke(this, o);
                        }
                    }
                }

                i++;
            }
        }
        catch (Exception ex)
        {
            Log(StringTable.ye(-473075598) + message);
            Log(StringTable.ye(-473075629) + ex.StackTrace);
        }
    }

    /// <summary>
    /// Status is set before Close so that OnClosed sees DISCONNECTED and does not re-arm the timer.
    /// </summary>
    public async Task DisconnectAsync()
    {
        Status = ConnectionStatus.DISCONNECTED;
        reconnectTimer.Enabled = false;

        if (socket != null)
        {
            socket.Close();
        }

        Log(StringTable.ye(-473074155));
    }

    /// <summary>
    /// Linear search by Name that returns the first match. Any exception during enumeration yields
    /// null, the same result as no match.
    /// </summary>
    public Instrument FindSubscription(string name)
    {
        try
        {
            foreach (Instrument o in Options)
            {
                if (o.Name == name)
                {
                    return o;
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    private string Decompress(byte[] data)
    {
        using (var output = new MemoryStream())
        {
            using (var stream = new MemoryStream(data))
            using (var dstream = new DeflateStream(stream, CompressionMode.Decompress))
            {
                // The position reset is needed because CopyTo leaves the stream at its end, and
                // the reader would otherwise return an empty string.
                dstream.CopyTo(output);

                output.Position = 0;

                // StreamReader decodes as UTF-8 unless a byte order mark says otherwise.
                using (StreamReader reader = new StreamReader(output))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    /// <summary>
    /// Closing the DeflateStream writes its final block. ToArray still works afterwards even though
    /// closing it also closes the MemoryStream.
    /// </summary>
    private static byte[] Compress(MemoryStream input)
    {
        using (var output = new MemoryStream())
        {
            using (DeflateStream dstream = new DeflateStream(output, CompressionMode.Compress))
            {
                input.CopyTo(dstream);
                dstream.Close();
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// The password is sent only inside an MD5 hex digest of a prefix, UserId, a separator and the
    /// password, placed beside the plain UserId in the message template.
    /// </summary>
    public string BuildLoginPayload()
    {
        string str = StringTable.ye(-473081990) + UserId + StringTable.ye(-473063585) + Password;
        string sh1 = SignatureHelper.ComputeMd5Hex(str);

        string returnValue = StringTable.ye(-473082003) + UserId + StringTable.ye(-473082076) + sh1 + StringTable.ye(-473082093);

        return returnValue;
    }

    /// <summary>
    /// Names not present in Options send nothing. Storing description here sets the key
    /// ProcessMessage uses to route updates to this instrument.
    /// </summary>
    public void SubscribeInstrument(string name)
    {
        Instrument o = FindSubscription(name);

        if (o == null)
        {
            return;
        }

        o.bidBook.Bids.Clear();
        o.bidBook.Asks.Clear();

        o.description = StringTable.ye(-473082228) + o.Name;
        string msg = StringTable.ye(-473082105) + o.Name + StringTable.ye(-473075711);
        socket.Send(msg);
    }

    /// <summary>
    /// Builds the request from description, the key set by SubscribeInstrument, rather than from
    /// Name.
    /// </summary>
    public void UnsubscribeInstrument(string name)
    {
        Instrument o = FindSubscription(name);

        if (o == null)
        {
            return;
        }

        o.bidBook.Bids.Clear();
        o.bidBook.Asks.Clear();

        string str = StringTable.ye(-473081900) + o.description + StringTable.ye(-473081925);
        socket.Send(str);
    }

    #region ClientBase
    /// <summary>
    /// These explicit implementations are reachable only through a ClientBase reference. Url maps
    /// to ServerUrl and Instruments maps to Options.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

    string ClientBase.Url { get { return ServerUrl; } set { ServerUrl = value; } }

    ItemList ClientBase.Instruments { get { return Options; } set { Options = value; } }

    /// <summary>
    /// Quote handlers added through the interface go into the closedHandler list.
    /// </summary>
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { AddClosedHandler(handler); }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { AddSubscriptionUpdatedHandler(handler); }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { AddStatusChangedHandler(handler); }
    #endregion
}
