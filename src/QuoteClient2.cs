/*
 * Keeps a set of instruments updated from a WebSocket market-data feed and reports changes through
 * events. Connecting goes through reconnectAsync, which builds a socket. OnOpened marks the client
 * CONNECTED and subscribes every listed instrument, and OnMessageReceived turns each JSON message
 * into a quote callback or a fresh order book on the matching Instrument. When the socket closes
 * while state is not DISCONNECTED, OnClosed enables a 5-second timer whose ticks call
 * reconnectAsync until a socket opens. The symbol list must be set before the socket opens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Streams public order-book data over one WebSocket. Each instance owns its socket, and a reconnect
/// replaces only that instance's socket.
/// </summary>
internal sealed class QuoteClient2 : ClientBase
{
    private string url;
    private string host;
    private string path;
    private string apiKey;
    private int retryCount;
    private double timeoutSeconds;

    public object syncRoot;
    public FXCommonObjects.SessionQualifier session;

    /// <summary>
    /// DISCONNECTED here is the only state in which OnClosed does not schedule a reconnect;
    /// initialize and disconnectAsync set it.
    /// </summary>
    private FXCommonObjects.ConnectionStatus state;
    private string label;
    /// <summary>
    /// OnOpened, OnClosed and OnError iterate this list with no null check, so it must be set
    /// before connecting.
    /// </summary>
    private ItemList symbols;
    /// <summary>
    /// Receives the log lines written by AppendLog, newest at index 0.
    /// </summary>
    private List<string> subscriptions;

    private event QuoteHandler2 quoteUpdated;
    private event QuoteHandler symbolUpdated;
    private event OrderUpdatedHandler sessionFaulted;
    /// <summary>
    /// Raised with the current state when the socket opens, closes or fails to open.
    /// </summary>
    private event StatusChangedHandler statusChanged;

    /// <summary>
    /// for reconnection
    /// </summary>
    System.Timers.Timer reconnectTimer;

    /// <summary>
    /// Each reconnectAsync overwrites this for this instance, and Subscribe/Unsubscribe
    /// send on whatever socket this instance created last.
    /// </summary>
    private WebSocket4Net.WebSocket webSocket;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer, state and url exist before
    /// session, host and path are stored.
    /// </summary>
    public QuoteClient2(FXCommonObjects.SessionQualifier session, string host, string path) : this()
    {
        this.session = session;
        this.SetHost(host);
        this.SetPath(path);
    }

    public QuoteClient2() : base()
    {
        this.syncRoot = new object();

        this.quoteUpdated = null;
        this.symbolUpdated = null;
        this.sessionFaulted = null;
        this.statusChanged = null;
        this.reconnectTimer = null;

        // The timer starts disabled, so nothing connects until ConnectAsync or reconnectAsync is
        // called.
        this.initialize();
    }

    public string GetUrl()
    {
        return this.url;
    }

    public void SetUrl(string value)
    {
        this.url = value;
    }

    public string GetHost()
    {
        return this.host;
    }

    public void SetHost(string value)
    {
        this.host = value;
    }

    public string GetPath()
    {
        return this.path;
    }

    public void SetPath(string value)
    {
        this.path = value;
    }

    public string GetApiKey()
    {
        return this.apiKey;
    }

    public void SetApiKey(string value)
    {
        this.apiKey = value;
    }

    public int GetRetryCount()
    {
        return this.retryCount;
    }

    public void SetRetryCount(int value)
    {
        this.retryCount = value;
    }

    public double GetTimeoutSeconds()
    {
        return this.timeoutSeconds;
    }

    public void SetTimeoutSeconds(double value)
    {
        this.timeoutSeconds = value;
    }

    public FXCommonObjects.ConnectionStatus GetState()
    {
        return this.state;
    }

    public void SetState(FXCommonObjects.ConnectionStatus value)
    {
        this.state = value;
    }

    public string GetLabel()
    {
        return this.label;
    }

    public void SetLabel(string value)
    {
        this.label = value;
    }

    public ItemList GetSymbols()
    {
        return this.symbols;
    }

    public void SetSymbols(ItemList value)
    {
        this.symbols = value;
    }

    public List<string> GetSubscriptions()
    {
        return this.subscriptions;
    }

    public void SetSubscriptions(List<string> value)
    {
        this.subscriptions = value;
    }

    public void AddQuoteUpdated(QuoteHandler2 handler)
    {
        this.quoteUpdated += handler;
    }

    public void RemoveQuoteUpdated(QuoteHandler2 handler)
    {
        this.quoteUpdated -= handler;
    }

    public void AddSymbolUpdated(QuoteHandler handler)
    {
        this.symbolUpdated += handler;
    }

    public void RemoveSymbolUpdated(QuoteHandler handler)
    {
        this.symbolUpdated -= handler;
    }

    public void AddSessionFaulted(OrderUpdatedHandler handler)
    {
        this.sessionFaulted += handler;
    }

    public void RemoveSessionFaulted(OrderUpdatedHandler handler)
    {
        this.sessionFaulted -= handler;
    }

    public void AddStatusChanged(StatusChangedHandler handler)
    {
        this.statusChanged += handler;
    }

    public void RemoveStatusChanged(StatusChangedHandler handler)
    {
        this.statusChanged -= handler;
    }

    public void initialize()
    {
        this.SetState(FXCommonObjects.ConnectionStatus.DISCONNECTED);


        // for reconnection
        this.reconnectTimer = new System.Timers.Timer(5000);
        // Repeats every 5000 ms while enabled, so failed attempts are retried every 5 s until
        // OnOpened or disconnectAsync disables the timer.
        this.reconnectTimer.AutoReset = true;
        this.reconnectTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnReconnectTick);
        this.reconnectTimer.Enabled = false;

        this.initializeEndpoint();
    }


    /// <summary>
    /// on reconnect timer.
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public void OnReconnectTick(object source, System.Timers.ElapsedEventArgs e)
    {
        // Elapsed fires on a thread-pool thread, so reconnection runs off the caller's thread, and
        // the returned Task is not awaited.
        this.reconnectAsync();
    }

    /// <summary>
    /// Any failure, such as an unset list, is swallowed so that logging never breaks a socket
    /// handler.
    /// </summary>
    public void AppendLog(string message)
    {
        try
        {
            string time = DateTime.Now.ToString("");
            this.GetSubscriptions().Insert(0, string.Concat(time, "", message));
        }
        catch (Exception)
        {
        }
    }

    private void initializeEndpoint()
    {
        // Config.Address receives this class's key and a built-in default; every new socket
        // connects to the resulting URL.
        this.SetUrl(Config.Address("QuoteClient2.Url", "wss://wspap.okex.com:8443/ws/v5/public"));
    }

    private void OnOpened(object sender, EventArgs e)
    {
        this.AppendLog("");
        // Stopping the timer keeps a pending tick from replacing the socket that has just opened.
        this.reconnectTimer.Enabled = false;
        this.SetState(FXCommonObjects.ConnectionStatus.CONNECTED);

        if (this.statusChanged != null)
        {
            this.statusChanged.Invoke(this, this.GetState());
        }

        // A new socket starts with no subscriptions, so each open, reconnects included,
        // resubscribes all instruments.
        for (int i = 0; i < this.GetSymbols().Count; i++)
        {
            Instrument symbol = this.GetSymbols()[i];
            this.Subscribe(symbol.Name);
        }
    }

    private void OnMessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
        try
        {
            Jayrock.Json.JsonObject message = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(e.Message);

            // Messages lacking the expected fields are dropped silently, while parse or cast
            // failures go to the catch below.
            if (message[""] == null)
            {
                return;
            }

            string channel = message[""].ToString();

            if (channel.Contains(""))
            {
                if (message[""] == null)
                {
                    return;
                }

                Jayrock.Json.JsonObject tickerData = (Jayrock.Json.JsonObject)message[""];
                Instrument tickerSymbol = this.FindSymbol(tickerData[""].ToString());

                if (tickerSymbol == null)
                {
                    return;
                }

                // TryParse leaves 0 on failure, so an unparseable bid or ask is reported as 0.
                double bid = 0d;
                double ask = 0d;
                double.TryParse(tickerData[""].ToString(), out bid);
                double.TryParse(tickerData[""].ToString(), out ask);

                this.quoteUpdated?.Invoke(this, tickerSymbol.Name, bid, ask);
            }

            // The ticker branch does not return, so a message it handled still reaches the book
            // checks below.
            if (!channel.Contains(""))
            {
                return;
            }

            if (message[""] == null)
            {
                return;
            }

            Jayrock.Json.JsonObject bookData = (Jayrock.Json.JsonObject)message[""];
            string symbolName = bookData[""].ToString();
            Instrument symbol = this.FindSymbol(symbolName);

            if (symbol == null)
            {
                return;
            }

            // Each book message replaces the whole book rather than updating it level by level.
            symbol.bidBook.Bids.Clear();
            symbol.bidBook.Asks.Clear();

            Jayrock.Json.JsonArray bids = (Jayrock.Json.JsonArray)bookData[""];
            Jayrock.Json.JsonArray asks = (Jayrock.Json.JsonArray)bookData[""];

            // At most 1000 levels per side are kept. Element 0 of each level becomes X, the price,
            // and element 1 becomes Y, the size; unparseable values stay 0.
            for (int i = 0; i < Math.Min(1000, bids.Count); i++)
            {
                Point2D point = new Point2D();
                Jayrock.Json.JsonArray level = (Jayrock.Json.JsonArray)bids[i];
                double.TryParse(level[0].ToString(), out point.X);
                double.TryParse(level[1].ToString(), out point.Y);
                symbol.bidBook.Bids.Add(point);
            }

            for (int i = 0; i < Math.Min(1000, asks.Count); i++)
            {
                Point2D point = new Point2D();
                Jayrock.Json.JsonArray level = (Jayrock.Json.JsonArray)asks[i];
                double.TryParse(level[0].ToString(), out point.X);
                double.TryParse(level[1].ToString(), out point.Y);
                symbol.bidBook.Asks.Add(point);
            }

            // Top of book comes from index 0 of each side as received. A one-sided message, such
            // as 3 bids and no asks, updates the lists but keeps the old prices and raises no
            // event.
            if (symbol.bidBook.Asks.Count > 0 && symbol.bidBook.Bids.Count > 0)
            {
                symbol.askPrice = symbol.bidBook.Asks[0].X;
                symbol.askSize = symbol.bidBook.Asks[0].Y;
                symbol.bidPrice = symbol.bidBook.Bids[0].X;
                symbol.bidSize = symbol.bidBook.Bids[0].Y;
                symbol.bidTime = DateTime.Now;
                symbol.askTime = DateTime.Now;

                this.symbolUpdated?.Invoke(this, symbol);
            }
        }
        catch (Exception ex)
        {
            this.AppendLog("" + ex.StackTrace);
            this.AppendLog("" + e.Message);

            // Closing the socket leads to OnClosed, which schedules a reconnect unless the state
            // is DISCONNECTED, so a malformed message ends in a fresh socket about 5 s later.
            try
            {
                if (webSocket != null)
                {
                    webSocket.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Books are cleared so consumers do not read stale levels while the feed is down.
        foreach (Instrument symbol in this.GetSymbols())
        {
            symbol.bidBook.Bids.Clear();
            symbol.bidBook.Asks.Clear();
        }

        this.AppendLog("");
        this.reconnectTimer.Enabled = false;

        // The state passes through BROKEN to CONNECTING, so listeners see CONNECTING after a lost
        // connection and DISCONNECTED after disconnectAsync.
        if (this.GetState() != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            this.SetState(FXCommonObjects.ConnectionStatus.BROKEN);
            this.reconnectTimer.Enabled = true;
            this.SetState(FXCommonObjects.ConnectionStatus.CONNECTING);
        }

        if (this.statusChanged != null)
        {
            this.statusChanged.Invoke(this, this.GetState());
        }
    }

    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        // Only books and the log are touched here; state and the timer are left to OnClosed.
        foreach (Instrument symbol in this.GetSymbols())
        {
            symbol.bidBook.Bids.Clear();
            symbol.bidBook.Asks.Clear();
        }

        this.AppendLog(string.Concat("", e.Exception.Message));
    }

    /// <summary>
    /// Builds a fresh socket on every attempt. The old socket has its handlers detached and is
    /// closed first, so a late event from it does not reach this instance. The method never awaits.
    /// </summary>
    public async Task reconnectAsync()
    {
        this.SetState(FXCommonObjects.ConnectionStatus.CONNECTING);

        if (webSocket != null)
        {
            webSocket.Opened -= new EventHandler(this.OnOpened);
            webSocket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnError);
            webSocket.Closed -= new EventHandler(this.OnClosed);
            webSocket.MessageReceived -= new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(this.OnMessageReceived);
            webSocket.Close();
        }

        // Allows TLS 1.0, 1.1 and 1.2 for secure URLs.
        webSocket = new WebSocket4Net.WebSocket(
            this.GetUrl(),
            string.Empty,
            null,
            null,
            string.Empty,
            string.Empty,
            WebSocket4Net.WebSocketVersion.None,
            null,
            System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12,
            0);

        webSocket.Opened += new EventHandler(this.OnOpened);
        webSocket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnError);
        webSocket.Closed += new EventHandler(this.OnClosed);
        webSocket.MessageReceived += new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(this.OnMessageReceived);

        try
        {
            // Only an exception thrown by Open itself reaches the catch, which reports BROKEN and
            // enables the timer. Completion of the returned task does not mean the socket is open;
            // OnOpened reports that through statusChanged.
            webSocket.Open();
        }
        catch (Exception ex)
        {
            this.AppendLog(string.Concat("", ex.Message));
            this.SetState(FXCommonObjects.ConnectionStatus.BROKEN);

            if (this.statusChanged != null)
            {
                this.statusChanged.Invoke(this, this.GetState());
            }

            this.reconnectTimer.Enabled = true;
        }
    }

    public async Task disconnectAsync()
    {
        // The timer stops first so that a pending tick cannot open a new socket after the
        // disconnect.
        this.reconnectTimer.Enabled = false;

        // DISCONNECTED is set before Close, so OnClosed still clears the books and notifies
        // listeners but does not schedule a reconnect.
        this.SetState(FXCommonObjects.ConnectionStatus.DISCONNECTED);

        if (webSocket != null)
        {
            webSocket.Close();
        }

        this.AppendLog("");
    }

    /// <summary>
    /// Linear scan for the first exact Name match; an unknown name, or a failure while iterating
    /// such as an unset list, returns null.
    /// </summary>
    public Instrument FindSymbol(string symbolName)
    {
        try
        {
            foreach (Instrument symbol in this.GetSymbols())
            {
                if (symbol.Name == symbolName)
                {
                    return symbol;
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Unknown names are ignored. Otherwise the book is cleared and two requests are sent on the
    /// current socket, which must already exist from reconnectAsync.
    /// </summary>
    public void Subscribe(string symbolName)
    {
        Instrument symbol = this.FindSymbol(symbolName);

        if (symbol == null)
        {
            return;
        }

        symbol.bidBook.Bids.Clear();
        symbol.bidBook.Asks.Clear();

        string request = "" + symbol.Name + "";
        webSocket.Send(request);

        request = "" + symbol.Name + "";
        webSocket.Send(request);
    }

    /// <summary>
    /// Same preconditions as Subscribe: the name must be in the symbol list and a socket must
    /// exist.
    /// </summary>
    public void Unsubscribe(string symbolName)
    {
        Instrument symbol = this.FindSymbol(symbolName);

        if (symbol == null)
        {
            return;
        }

        symbol.bidBook.Bids.Clear();
        symbol.bidBook.Asks.Clear();

        string request = "" + symbol.Name + "";
        webSocket.Send(request);

        request = "" + symbol.Name + "";
        webSocket.Send(request);
    }

    #region ClientBase
    /// <summary>
    /// These members forward to the methods above, so both routes share the same fields and events.
    /// </summary>
    FXCommonObjects.SessionQualifier ClientBase.Session { get { return this.session; } set { this.session = value; } }

    string ClientBase.Url { get { return this.GetUrl(); } set { this.SetUrl(value); } }

    FXCommonObjects.ConnectionStatus ClientBase.Status { get { return this.GetState(); } set { this.SetState(value); } }

    ItemList ClientBase.Instruments { get { return this.GetSymbols(); } set { this.SetSymbols(value); } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.AddQuoteUpdated(handler); }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.AddSymbolUpdated(handler); }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.AddStatusChanged(handler); }

    /// <summary>
    /// Connecting and reconnecting share one path, so calling ConnectAsync on an open client
    /// replaces its socket.
    /// </summary>
    Task ClientBase.ConnectAsync() { return this.reconnectAsync(); }

    Task ClientBase.DisconnectAsync() { return this.disconnectAsync(); }
    #endregion
}
