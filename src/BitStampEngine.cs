/*
 * Streams order-book snapshots from a WebSocket feed into the Instrument objects of an ItemList
 * and raises quote, status and error callbacks. Connect builds a fresh socket client and wires its
 * events. When the socket opens, the engine marks itself connected and subscribes every pair from
 * a background thread. Each data message then replaces that pair's bid and ask lists and updates
 * its top-of-book fields. A five-second auto-reset timer drives reconnection, and the shared
 * Status value decides whether a close counts as intentional or should trigger a retry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using SuperSocket.ClientEngine;
using WebSocket4Net;
using FXCommonObjects;

/// <summary>
/// Implements ClientBase explicitly at the end, mapping its members onto the public properties and
/// handler lists here. Pairs must be set before Connect, because socket_Closed and socket_OnError
/// enumerate it directly; a null LogLines only makes Log drop its messages.
/// </summary>
internal sealed class BitStampEngine : ClientBase
{
    /// <summary>
    /// Fields marked this way are hidden from debugger variable windows, which keeps values such as
    /// the key and secret out of view while stepping.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string m_URL;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string m_Key;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string m_Secret;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string m_UserID;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int m_Nonce;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private double m_Balance;
    /// <summary>
    /// Nothing in this class takes this lock, so any locking around the engine is up to callers.
    /// </summary>
    public object SyncRoot = new object();
    public SessionQualifier Qualifier;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ConnectionStatus m_Status;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string m_ConfigFile;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ItemList m_Pairs;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private List<string> m_LogLines;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private QuoteHandler2 m_ErrorHandler;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private QuoteHandler m_QuoteHandler;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private OrderUpdatedHandler m_ClosedHandler;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private StatusChangedHandler m_StatusHandler;
    /// <summary>
    /// Reconnect timer with a 5000 ms interval and AutoReset, so while enabled it calls Connect
    /// every five seconds until Socket_Initialise or Disconnect turns it off.
    /// </summary>
    private System.Timers.Timer m_KillerTimer;
    /// <summary>
    /// Null until the first Connect and replaced on every later call; SubscribePair and
    /// UnsubscribePair send through it, so Connect must have run first.
    /// </summary>
    private WebSocket4Net.WebSocket m_WsClient;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer, disconnected status and URL are
    /// in place before the session qualifier and credentials are stored.
    /// </summary>
    public BitStampEngine(SessionQualifier qualifier, string APIKey, string APISecret)
        : this()
    {
        Qualifier = qualifier;
        Key = APIKey;
        Secret = APISecret;
    }
    /// <summary>
    /// Starts with all four handler lists empty; InitializeComponent then creates the timer and
    /// reads the URL.
    /// </summary>
    public BitStampEngine()
    {
        m_ErrorHandler = null;
        m_QuoteHandler = null;
        m_ClosedHandler = null;
        m_StatusHandler = null;
        m_KillerTimer = null;
        InitializeComponent();
    }
    public string URL
    {
        get { return m_URL; }
        set { m_URL = value; }
    }
    public string Key
    {
        get { return m_Key; }
        set { m_Key = value; }
    }
    public string Secret
    {
        get { return m_Secret; }
        set { m_Secret = value; }
    }
    public string UserID
    {
        get { return m_UserID; }
        set { m_UserID = value; }
    }
    public int Nonce
    {
        get { return m_Nonce; }
        set { m_Nonce = value; }
    }
    public double Balance
    {
        get { return m_Balance; }
        set { m_Balance = value; }
    }
    public ConnectionStatus Status
    {
        get { return m_Status; }
        set { m_Status = value; }
    }

    /// <summary>
    /// The two EngineID overloads form a getter and setter pair over m_ConfigFile.
    /// </summary>
    public string EngineID() { return m_ConfigFile; }
    public void EngineID(string configFile) { m_ConfigFile = configFile; }

    public ItemList Pairs
    {
        get { return m_Pairs; }
        set { m_Pairs = value; }
    }

    public List<string> LogLines
    {
        get { return m_LogLines; }
        set { m_LogLines = value; }
    }

    /// <summary>
    /// Lock-free add: combines the new delegate into a snapshot of the list and publishes it with
    /// CompareExchange, retrying whenever another thread changed the field in between, so
    /// concurrent adds or removes are not lost. The other Add and Remove methods follow the same
    /// loop.
    /// </summary>
    public void AddErrorHandler(QuoteHandler2 value)
    {
        QuoteHandler2 errorHandler = m_ErrorHandler;
        QuoteHandler2 errorHandler2;
        do
        {
            errorHandler2 = errorHandler;
            QuoteHandler2 value2 = (QuoteHandler2)Delegate.Combine(errorHandler2, value);
            errorHandler = System.Threading.Interlocked.CompareExchange(ref m_ErrorHandler, value2, errorHandler2);
        }
        while ((object)errorHandler != errorHandler2);
    }

    /// <summary>
    /// Same loop with Delegate.Remove; removing a delegate that is not in the list leaves it
    /// unchanged, and removing the last one sets the field to null, which the ?.Invoke calls
    /// tolerate.
    /// </summary>
    public void RemoveErrorHandler(QuoteHandler2 value)
    {
        QuoteHandler2 errorHandler = m_ErrorHandler;
        QuoteHandler2 errorHandler2;
        do
        {
            errorHandler2 = errorHandler;
            QuoteHandler2 value2 = (QuoteHandler2)Delegate.Remove(errorHandler2, value);
            errorHandler = System.Threading.Interlocked.CompareExchange(ref m_ErrorHandler, value2, errorHandler2);
        }
        while ((object)errorHandler != errorHandler2);
    }

    /// <summary>
    /// Quote handlers receive the engine and the Instrument whose top of book just changed, called
    /// from Socket_MessageReceived.
    /// </summary>
    public void AddQuoteHandler(QuoteHandler value)
    {
        QuoteHandler quoteHandler = m_QuoteHandler;
        QuoteHandler quoteHandler2;
        do
        {
            quoteHandler2 = quoteHandler;
            QuoteHandler value2 = (QuoteHandler)Delegate.Combine(quoteHandler2, value);
            quoteHandler = System.Threading.Interlocked.CompareExchange(ref m_QuoteHandler, value2, quoteHandler2);
        }
        while ((object)quoteHandler != quoteHandler2);
    }

    public void RemoveQuoteHandler(QuoteHandler value)
    {
        QuoteHandler quoteHandler = m_QuoteHandler;
        QuoteHandler quoteHandler2;
        do
        {
            quoteHandler2 = quoteHandler;
            QuoteHandler value2 = (QuoteHandler)Delegate.Remove(quoteHandler2, value);
            quoteHandler = System.Threading.Interlocked.CompareExchange(ref m_QuoteHandler, value2, quoteHandler2);
        }
        while ((object)quoteHandler != quoteHandler2);
    }

    public void AddClosedHandler(OrderUpdatedHandler value)
    {
        OrderUpdatedHandler closedHandler = m_ClosedHandler;
        OrderUpdatedHandler closedHandler2;
        do
        {
            closedHandler2 = closedHandler;
            OrderUpdatedHandler value2 = (OrderUpdatedHandler)Delegate.Combine(closedHandler2, value);
            closedHandler = System.Threading.Interlocked.CompareExchange(ref m_ClosedHandler, value2, closedHandler2);
        }
        while ((object)closedHandler != closedHandler2);
    }

    public void RemoveClosedHandler(OrderUpdatedHandler value)
    {
        OrderUpdatedHandler closedHandler = m_ClosedHandler;
        OrderUpdatedHandler closedHandler2;
        do
        {
            closedHandler2 = closedHandler;
            OrderUpdatedHandler value2 = (OrderUpdatedHandler)Delegate.Remove(closedHandler2, value);
            closedHandler = System.Threading.Interlocked.CompareExchange(ref m_ClosedHandler, value2, closedHandler2);
        }
        while ((object)closedHandler != closedHandler2);
    }

    /// <summary>
    /// Status handlers are invoked explicitly after status changes in socket_Closed, Connect's
    /// failure path and Socket_Initialise; assigning Status alone notifies no one.
    /// </summary>
    public void AddStatusHandler(StatusChangedHandler value)
    {
        StatusChangedHandler statusHandler = m_StatusHandler;
        StatusChangedHandler statusHandler2;
        do
        {
            statusHandler2 = statusHandler;
            StatusChangedHandler value2 = (StatusChangedHandler)Delegate.Combine(statusHandler2, value);
            statusHandler = System.Threading.Interlocked.CompareExchange(ref m_StatusHandler, value2, statusHandler2);
        }
        while ((object)statusHandler != statusHandler2);
    }

    public void RemoveStatusHandler(StatusChangedHandler value)
    {
        StatusChangedHandler statusHandler = m_StatusHandler;
        StatusChangedHandler statusHandler2;
        do
        {
            statusHandler2 = statusHandler;
            StatusChangedHandler value2 = (StatusChangedHandler)Delegate.Remove(statusHandler2, value);
            statusHandler = System.Threading.Interlocked.CompareExchange(ref m_StatusHandler, value2, statusHandler2);
        }
        while ((object)statusHandler != statusHandler2);
    }

    /// <summary>
    /// The timer starts disabled; only a failed open or a close while not DISCONNECTED turns it on.
    /// </summary>
    public void InitializeComponent()
    {
        Status = ConnectionStatus.DISCONNECTED;
        m_KillerTimer = new System.Timers.Timer(5000.0);
        m_KillerTimer.AutoReset = true;
        m_KillerTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnReconnectTimerElapsed);
        m_KillerTimer.Enabled = false;
        CheckCommandLineForAPIKey();
    }

    /// <summary>
    /// Runs on each timer tick and discards Connect's task; because Connect detaches and closes the
    /// previous client first, repeated ticks replace the client rather than pile up live ones.
    /// </summary>
    public void OnReconnectTimerElapsed(object _sender, System.Timers.ElapsedEventArgs _e)
    {
        Connect();
    }

    /// <summary>
    /// Prepends a line stamped with the "u" pattern, so LogLines reads newest first; any exception,
    /// including a null LogLines, is swallowed so logging never throws into the socket callbacks.
    /// </summary>
    public void Log(string message)
    {
        try
        {
            string n = DateTime.Now.ToString("u");
            LogLines.Insert(0, $"{n} - {message}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sets the socket address from Config.Address under the key "BitStampEngine.URL", passing a
    /// default address as the second argument.
    /// </summary>
    private void CheckCommandLineForAPIKey()
    {
        URL = Config.Address("BitStampEngine.URL", "wss://ws.example");
    }

    #region Event Handlers
    /// <summary>
    /// Handles one text frame and drops anything that is not a data event for a known channel.
    /// Otherwise it rebuilds that pair's whole book from the message, treating each message as a
    /// full snapshot rather than a diff.
    /// </summary>
    void Socket_MessageReceived(System.Object sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
        try
        {
            JsonObject jsonResponse;
            jsonResponse = (JsonObject)JsonConvert.Import(e.Message);
            // A message carrying a "code" field is logged and dropped before its event is read.
            if (jsonResponse["code"] != null)
            {
                Log("BITSTAMP_ENGINE::Socket_MessageReceived: " + jsonResponse["code"].ToString());
                return;
            }
            string @event = jsonResponse["event"].ToString();
            if (@event == "bts:subscription_succeeded")
            {
                return;
            }
            if (@event != "data")
            {
                return;
            }
            // The channel is matched against Instrument.Name, so pair names must equal the channel
            // strings; SubscribePair sends the name as the channel for the same reason.
            string channel = jsonResponse["channel"].ToString();
            int i, x;

            Instrument p = FindPair(channel);
            if (p == null) return;

            // Both sides are cleared before refilling, so levels never accumulate across messages.
            p.bidBook.m_LevelTwoBids.Clear();
            p.bidBook.m_LevelTwoAsks.Clear();

            JsonArray JAlevelTwoBids = (JsonArray)jsonResponse["bids"];
            JsonArray JAlevelTwoAsks = (JsonArray)jsonResponse["asks"];
            for (i = 0; i < JAlevelTwoBids.Count; i++)
            {
                Point2D levelTwo = new Point2D();
                JsonObject JOlevelTwoBids = (JsonObject)JAlevelTwoBids[i];
                // Each level becomes a Point2D with X as price and Y as amount, parsed with the
                // invariant culture; a value that fails to parse stays 0. Example: {"price":
                // "101.25", "amount": "0.5"} gives X = 101.25 and Y = 0.5.
                double.TryParse(JOlevelTwoBids["price"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out levelTwo.X);
                double.TryParse(JOlevelTwoBids["amount"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out levelTwo.Y);
                p.bidBook.m_LevelTwoBids.Add(levelTwo);
            }
            for (x = 0; x < JAlevelTwoAsks.Count; x++)
            {
                Point2D levelTwo2 = new Point2D();
                JsonObject JOlevelTwoAsks = (JsonObject)JAlevelTwoAsks[x];
                double.TryParse(JOlevelTwoAsks["price"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out levelTwo2.X);
                double.TryParse(JOlevelTwoAsks["amount"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out levelTwo2.Y);
                p.bidBook.m_LevelTwoAsks.Add(levelTwo2);
            }
            // Top of book is the first entry of each array as received. The quote handler fires
            // only when both sides have a level, so a one-sided book updates the lists but not the
            // prices, times or listeners.
            if (p.bidBook.m_LevelTwoAsks.Count > 0 && p.bidBook.m_LevelTwoBids.Count > 0)
            {
                p.askPrice = p.bidBook.m_LevelTwoAsks[0].X;
                p.askSize = p.bidBook.m_LevelTwoAsks[0].Y;
                p.bidPrice = p.bidBook.m_LevelTwoBids[0].X;
                p.bidSize = p.bidBook.m_LevelTwoBids[0].Y;
                p.bidTime = DateTime.Now;
                p.askTime = DateTime.Now;
                m_QuoteHandler?.Invoke(this, p);
            }
        }
        catch (Exception ex)
        {
            // Any failure logs the stack trace and the raw message, then closes the socket so the
            // Closed handler can take over.
            Log("BITSTAMP_ENGINE::Socket_MessageReceived: " + ex.StackTrace);
            Log("BITSTAMP_ENGINE::Socket_MessageReceived: " + e.Message);
            // Errors from Close are ignored so this handler never throws back into the socket
            // library.
            try
            {
                if (m_WsClient != null)
                {
                    m_WsClient.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Empties every book so stale prices are not kept, then uses Status to judge the close.
    /// DISCONNECTED, set by Disconnect, stays as it is; any other value passes through BROKEN and
    /// ends as CONNECTING with the timer on. Listeners see only the final value, so a dropped link
    /// is reported as CONNECTING.
    /// </summary>
    void socket_Closed(object _sender, EventArgs e)
    {
        foreach (Instrument m_Pair in m_Pairs)
        {
            m_Pair.bidBook.m_LevelTwoBids.Clear();
            m_Pair.bidBook.m_LevelTwoAsks.Clear();
        }
        Log("BITSTAMP_ENGINE::socket_Closed");
        // The timer goes off first so that after an intentional close it stays off.
        m_KillerTimer.Enabled = false;
        if (Status != ConnectionStatus.DISCONNECTED)
        {
            Status = ConnectionStatus.BROKEN;
            m_KillerTimer.Enabled = true;
            Status = ConnectionStatus.CONNECTING;
        }
        m_StatusHandler?.Invoke(this, Status);
    }

    /// <summary>
    /// Only clears books and logs; status and timer are untouched, so recovery depends on a
    /// following Closed event or an explicit Connect.
    /// </summary>
    private void socket_OnError(object _sender, ErrorEventArgs e)
    {
        foreach (Instrument m_Pair in m_Pairs)
        {
            m_Pair.bidBook.m_LevelTwoBids.Clear();
            m_Pair.bidBook.m_LevelTwoAsks.Clear();
        }
        Log("BITSTAMP_ENGINE::socket_OnError: " + e.Exception.Message);
    }
    #endregion

    #region Websocket connections
    /// <summary>
    /// Sets CONNECTING without notifying listeners; the status handler fires later from
    /// Socket_Initialise on success, or from the catch below when Open throws. There is no await,
    /// so the body runs synchronously.
    /// </summary>
    public async System.Threading.Tasks.Task Connect()
    {
        Status = ConnectionStatus.CONNECTING;
        // Handlers are detached from the old client before closing it, so its Closed event cannot
        // reach socket_Closed and start a second reconnect cycle.
        if (m_WsClient != null)
        {
            m_WsClient.Opened -= new EventHandler(Socket_Initialise);
            m_WsClient.Error -= new EventHandler<ErrorEventArgs>(socket_OnError);
            m_WsClient.Closed -= new EventHandler(socket_Closed);
            m_WsClient.MessageReceived -= new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(Socket_MessageReceived);
            m_WsClient.Close();
        }
        // Each call builds a new client and replaces the field. It is the instance that the
        // senders and the close call in the message handler act on.
        m_WsClient = new WebSocket4Net.WebSocket(URL, string.Empty, null, null, string.Empty, string.Empty, WebSocket4Net.WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);
        m_WsClient.Opened += new EventHandler(Socket_Initialise);
        m_WsClient.Error += new EventHandler<ErrorEventArgs>(socket_OnError);
        m_WsClient.Closed += new EventHandler(socket_Closed);
        m_WsClient.MessageReceived += new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(Socket_MessageReceived);

        try
        {
            // Success is reported through the Opened event, which leads to Socket_Initialise,
            // rather than here.
            m_WsClient.Open();
        }
        catch (Exception ex)
        {
            Log("BITSTAMP_ENGINE::Connect - unable to open connection:" + ex.Message);
            Status = ConnectionStatus.BROKEN;
            m_StatusHandler?.Invoke(this, Status);

            // Leaving the timer on makes the next tick call Connect again, so retries repeat every
            // five seconds until one opens.
            m_KillerTimer.Enabled = true;
            return;
        }
    }

    /// <summary>
    /// Status and timer are set before Close, so the Closed event that follows is read as
    /// intentional and schedules no reconnect.
    /// </summary>
    public async System.Threading.Tasks.Task Disconnect()
    {
        Status = ConnectionStatus.DISCONNECTED;
        m_KillerTimer.Enabled = false;
        if (m_WsClient != null)
        {
            m_WsClient.Close();
        }
        Log("BITSTAMP_ENGINE::Disconnect");
    }

    /// <summary>
    /// Linear, case-sensitive search returning the first match. It returns null when nothing
    /// matches or when enumeration throws, for example with Pairs unset.
    /// </summary>
    public Instrument FindPair(string PairNameToFind)
    {
        try
        {
            foreach (Instrument pair in m_Pairs)
            {
                if (pair.Name == PairNameToFind)
                {
                    return pair;
                }
            }
        }
        catch (System.Exception) { }

        return null;
    }

    /// <summary>
    /// Unknown names are ignored. Otherwise it clears the pair's book and sends a subscribe request
    /// that uses pair.Name as the channel.
    /// </summary>
    public void SubscribePair(string ChannelNameToSubscribe)
    {
        Instrument pair = FindPair(ChannelNameToSubscribe);
        if (pair == null)
        {
            return;
        }
        pair.bidBook.m_LevelTwoBids.Clear();
        pair.bidBook.m_LevelTwoAsks.Clear();
        string text = string.Empty;
        text = @"{""event"": ""bts:subscribe"", ""data"": {""channel"": """ + pair.Name + @"""}}";
        m_WsClient.Send(text);
    }

    /// <summary>
    /// Mirrors SubscribePair with an unsubscribe event and clears the book so no stale levels
    /// remain after the feed stops.
    /// </summary>
    public void UnsubscribePair(string ChannelNameToUnsubscribe)
    {
        Instrument pair = FindPair(ChannelNameToUnsubscribe);
        if (pair == null)
        {
            return;
        }
        pair.bidBook.m_LevelTwoBids.Clear();
        pair.bidBook.m_LevelTwoAsks.Clear();
        string text = string.Empty;
        text = @"{""event"": ""bts:unsubscribe"", ""data"": {""channel"": """ + pair.Name + @"""}}";
        m_WsClient.Send(text);
    }

    /// <summary>
    /// Sends one subscribe per pair with an 1100 ms pause after each, so 10 pairs take about 11
    /// seconds. Count is re-read on every pass.
    /// </summary>
    void SubscribeAllPairs()
    {
        int i = 0;
        while (i < m_Pairs.Count)
        {
            Instrument pair = m_Pairs[i];
            Log("BITSTAMP_ENGINE::SubscribeAllPairs: " + pair.Name + " already subscribed?");
            SubscribePair(pair.Name);
            System.Threading.Thread.Sleep(1100);
            i++;
        }
    }
    #endregion

    /// <summary>
    /// Runs when the socket opens: stops the retry timer, reports CONNECTED, then subscribes on a
    /// separate thread so the pauses do not block this callback. Because subscriptions are resent
    /// on every open, a reconnect restores the feed without any caller action.
    /// </summary>
    void Socket_Initialise(object _source, EventArgs _e)
    {
        Log("BITSTAMP_ENGINE::Socket_Initialise");

        m_KillerTimer.Enabled = false;
        Status = ConnectionStatus.CONNECTED;
        m_StatusHandler?.Invoke(this, Status);

        Thread thrStart = new Thread(SubscribeAllPairs);
        thrStart.Start();
    }

    #region ClientBase
    SessionQualifier ClientBase.Session { get { return Qualifier; } set { Qualifier = value; } }
    string ClientBase.Url { get { return URL; } set { URL = value; } }
    ItemList ClientBase.Instruments { get { return Pairs; } set { Pairs = value; } }
    /// <summary>
    /// The interface's AddQuoteHandler registers into the QuoteHandler2 error list, while
    /// AddInstrumentHandler registers into the per-instrument quote list.
    /// </summary>
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { AddErrorHandler(handler); }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { AddQuoteHandler(handler); }
    System.Threading.Tasks.Task ClientBase.ConnectAsync() { return Connect(); }
    System.Threading.Tasks.Task ClientBase.DisconnectAsync() { return Disconnect(); }
    #endregion
}
