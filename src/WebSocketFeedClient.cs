/*
 * Streams order-book data for a set of instruments over a WebSocket and keeps each instrument's
 * top-of-book prices and sizes current. Connect builds a fresh socket and wires four handlers. On
 * open, every instrument in Options is subscribed again. Incoming messages raise TradeReceived per
 * buy row and update or rebuild the instrument's bidBook, then copy the first ask and bid levels
 * into the instrument and raise InstrumentUpdated when any of them moved. A close not requested
 * through Disconnect starts a five-second timer that keeps calling Connect until OnOpened stops
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using WebSocket4Net;
using System.Timers;
using SuperSocket.ClientEngine;
using FXCommonObjects;

internal sealed class WebSocketFeedClient : ClientBase
{
    public object SyncRoot;
    public SessionQualifier Session;

    private string statusText;
    private System.Timers.Timer reconnectTimer;
    private WebSocket socket;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer, default Url and status exist
    /// before the session and credentials are stored.
    /// </summary>
    public WebSocketFeedClient(SessionQualifier session, string apiKey, string apiSecret)
        : this()
    {
        Session = session;
        ApiKey = apiKey;
        ApiSecret = apiSecret;
    }

    public WebSocketFeedClient()
    {
        SyncRoot = new object();
        TradeReceived = null;
        InstrumentUpdated = null;
        FeedError = null;
        StatusChanged = null;
        reconnectTimer = null;
        // Initialize must run here because OnClosed, Connect and Disconnect use reconnectTimer
        // without checking it for null.
        Initialize();
    }

    public string Url { get; set; }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string Token { get; set; }

    public int RetryCount { get; set; }

    public double TimeoutSeconds { get; set; }

    public ConnectionStatus Status { get; set; }

    public string StatusText
    {
        get { return statusText; }
        set { statusText = value; }
    }

    public ItemList Options { get; set; }

    /// <summary>
    /// This class never creates the list; AppendLog swallows the exception when it is null, so
    /// nothing is recorded until a caller assigns one.
    /// </summary>
    public List<string> LogEntries { get; set; }

    public event QuoteHandler2 TradeReceived;

    public event QuoteHandler InstrumentUpdated;

    public event OrderUpdatedHandler FeedError;

    public event StatusChangedHandler StatusChanged;

    public void Initialize()
    {
        Status = ConnectionStatus.DISCONNECTED;
        // With AutoReset on and a 5000 ms interval, Connect is retried every five seconds until
        // something disables the timer; Elapsed is raised on a thread-pool thread.
        reconnectTimer = new System.Timers.Timer(5000);
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += new ElapsedEventHandler(OnReconnectTimer);
        // Starts off; only an unrequested close in OnClosed or a failed Open in Connect turns it
        // on.
        reconnectTimer.Enabled = false;
        SetDefaultUrl();
    }

    public void OnReconnectTimer(object sender, ElapsedEventArgs e)
    {
        // The returned task is discarded; each call replaces the current socket.
        Connect();
    }

    public void AppendLog(string text)
    {
        try
        {
            string time = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            // Newest entries go first, at index 0.
            LogEntries.Insert(0, time + " " + text);
        }
        catch (Exception) { }
    }

    private void SetDefaultUrl()
    {
        Url = Config.Address("WebSocketFeedClient.Url", "https://stream.crypto-mt5.crypton-capital.com");
    }

    private void OnOpened(object sender, System.EventArgs e)
    {
        AppendLog("connected");
        // Stops retries once a connection is up.
        reconnectTimer.Enabled = false;
        Status = ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
        // ResubscribeInstrument clears each book before sending both subscribe requests, so books
        // are rebuilt only from messages received on this socket.
        for (int i = 0; i < Options.Count; i++)
        {
            Instrument instrument = Options[i];
            ResubscribeInstrument(instrument.Name);
        }
    }

    private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        try
        {
            // Messages without an "M" method or a "currencyPair" object are ignored; a failed cast
            // or missing field throws into the catch below, which closes the socket.
            JsonObject message = (JsonObject)JsonConvert.Import(e.Message);
            if (message["M"] == null)
            {
                return;
            }
            string method = message["M"].ToString();
            if (message["currencyPair"] == null)
            {
                return;
            }
            JsonObject pair = (JsonObject)message["currencyPair"];
            // For incremental "Orderbook" messages, TradeReceived fires once per Buy row with that
            // row's rate and quantity; a value that fails TryParse becomes 0.
            if (method == "Orderbook")
            {
                JsonArray trades = (JsonArray)pair["Buy"];
                double rate = 0;
                double quantity = 0;
                for (int i = 0; i < trades.Length; i++)
                {
                    JsonObject trade = (JsonObject)trades[i];
                    string symbol = pair["MetaData"].ToString();
                    double.TryParse(trade["Rate"].ToString(), out rate);
                    double.TryParse(trade["Quantity"].ToString(), out quantity);
                    TradeReceived?.Invoke(this, symbol, rate, quantity);
                }
            }
            // The rest of the method updates only an instrument whose Name exactly equals
            // MetaData; unknown pairs are dropped.
            string name = pair["MetaData"].ToString();
            Instrument instrument = FindInstrument(name);
            if (instrument == null)
            {
                return;
            }
            // The previous top-of-book values are kept so the change test below can compare
            // against them.
            double oldBidPrice = instrument.bidPrice;
            double oldAskPrice = instrument.askPrice;
            double oldAskSize = instrument.askSize;
            double oldBidSize = instrument.bidSize;
            if (method == "Orderbook")
            {
                JsonArray bids = (JsonArray)pair["Buy"];
                JsonArray asks = (JsonArray)pair["Sell"];
                // At most 1000 rows per side are applied. Each row becomes a Point2D with X as
                // rate and Y as quantity, passed to UpdateLevel with side flag 0 here and 1 for
                // Sell rows, along with the tick size.
                for (int i = 0; i < Math.Min(1000, bids.Count); i++)
                {
                    Point2D level = new Point2D();
                    JsonObject row = (JsonObject)bids[i];
                    double.TryParse(row["Rate"].ToString(), out level.X);
                    double.TryParse(row["Quantity"].ToString(), out level.Y);
                    instrument.bidBook.UpdateLevel(level, 0, instrument.tickSize);
                }
                for (int i = 0; i < Math.Min(1000, asks.Count); i++)
                {
                    Point2D level = new Point2D();
                    JsonObject row = (JsonObject)asks[i];
                    double.TryParse(row["Rate"].ToString(), out level.X);
                    double.TryParse(row["Quantity"].ToString(), out level.Y);
                    instrument.bidBook.UpdateLevel(level, 1, instrument.tickSize);
                }
            }
            // "OrderbookFull" replaces both sides: they are cleared and refilled in received
            // order, capped at 1000 rows, so index 0 is whichever row arrived first.
            if (method == "OrderbookFull")
            {
                instrument.bidBook.Bids.Clear();
                instrument.bidBook.Asks.Clear();
                JsonArray bids = (JsonArray)pair["Buy"];
                JsonArray asks = (JsonArray)pair["Sell"];
                for (int i = 0; i < Math.Min(1000, bids.Count); i++)
                {
                    Point2D level = new Point2D();
                    JsonObject row = (JsonObject)bids[i];
                    double.TryParse(row["Rate"].ToString(), out level.X);
                    double.TryParse(row["Quantity"].ToString(), out level.Y);
                    instrument.bidBook.Bids.Add(level);
                }
                for (int i = 0; i < Math.Min(1000, asks.Count); i++)
                {
                    Point2D level = new Point2D();
                    JsonObject row = (JsonObject)asks[i];
                    double.TryParse(row["Rate"].ToString(), out level.X);
                    double.TryParse(row["Quantity"].ToString(), out level.Y);
                    instrument.bidBook.Asks.Add(level);
                }
            }
            // Top of book is taken from index 0 of each side, and only when both sides hold at
            // least one level; otherwise the instrument keeps its previous values.
            if (instrument.bidBook.Asks.Count > 0 && instrument.bidBook.Bids.Count > 0)
            {
                instrument.askPrice = instrument.bidBook.Asks[0].X;
                instrument.askSize = instrument.bidBook.Asks[0].Y;
                instrument.bidPrice = instrument.bidBook.Bids[0].X;
                instrument.bidSize = instrument.bidBook.Bids[0].Y;
                // A move of more than 1e-10 in any of the four values counts as a change. For
                // example, a bid going from 1.2345 to 1.2346 differs by 1e-4 and raises
                // InstrumentUpdated, while an identical snapshot raises nothing. Both timestamps
                // are set even if only one side moved.
                bool changed = Math.Abs(instrument.bidPrice - oldBidPrice) > 0.0000000001 || Math.Abs(instrument.askPrice - oldAskPrice) > 0.0000000001 ||
                    Math.Abs(instrument.askSize - oldAskSize) > 0.0000000001 || Math.Abs(instrument.bidSize - oldBidSize) > 0.0000000001;
                if (changed)
                {
                    instrument.bidTime = System.DateTime.Now;
                    instrument.askTime = System.DateTime.Now;
                    InstrumentUpdated?.Invoke(this, instrument);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while handling a message logs the stack trace and the raw message, then
            // closes the socket; the resulting Closed event schedules a reconnect unless
            // Disconnect was called.
            AppendLog("error" + ex.StackTrace);
            AppendLog("message" + e.Message);
            try
            {
                if (socket != null)
                {
                    socket.Close();
                }
            }
            catch (Exception) { }
        }
    }

    private void OnClosed(object sender, System.EventArgs e)
    {
        // Books are cleared on close so stale levels are not kept while disconnected.
        foreach (Instrument instrument in Options)
        {
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
        }
        AppendLog("disconnected");
        reconnectTimer.Enabled = false;
        // Disconnect sets DISCONNECTED before closing, so this branch catches only unexpected
        // drops. BROKEN is overwritten by CONNECTING before StatusChanged fires, so listeners see
        // CONNECTING while the retry timer runs.
        if (Status != ConnectionStatus.DISCONNECTED)
        {
            Status = ConnectionStatus.BROKEN;
            reconnectTimer.Enabled = true;
            Status = ConnectionStatus.CONNECTING;
        }
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
    }

    /// <summary>
    /// Errors only clear books and log; reconnection is handled only in OnClosed.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e)
    {
        foreach (Instrument instrument in Options)
        {
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
        }
        AppendLog("error" + e.Exception.Message);
    }

    public async Task Connect()
    {
        Status = ConnectionStatus.CONNECTING;
        // Each Connect builds a new socket with fresh handlers; the previous one is unhooked and
        // closed first.
        if (socket != null)
        {
            socket.Opened -= new System.EventHandler(OnOpened);
            socket.Error -= new System.EventHandler<ErrorEventArgs>(OnError);
            socket.Closed -= new System.EventHandler(OnClosed);
            socket.MessageReceived -= new System.EventHandler<MessageReceivedEventArgs>(OnMessageReceived);
            socket.Close();
        }
        socket = new WebSocket(Url);
        socket.Opened += new System.EventHandler(OnOpened);
        socket.Error += new System.EventHandler<ErrorEventArgs>(OnError);
        socket.Closed += new System.EventHandler(OnClosed);
        socket.MessageReceived += new System.EventHandler<MessageReceivedEventArgs>(OnMessageReceived);
        try
        {
            // Success is reported later through OnOpened rather than by this call returning.
            socket.Open();
        }
        catch (Exception ex)
        {
            // If Open throws, the status becomes BROKEN and the timer retries every five seconds.
            AppendLog(StringTable.ye(-473074123) + ex.Message);
            Status = ConnectionStatus.BROKEN;
            if (StatusChanged != null)
            {
                StatusChanged(this, Status);
            }
            reconnectTimer.Enabled = true;
        }
    }

    public async Task Disconnect()
    {
        // The status is set before Close so that the OnClosed it triggers does not restart the
        // timer.
        Status = ConnectionStatus.DISCONNECTED;
        reconnectTimer.Enabled = false;
        if (socket != null)
        {
            socket.Close();
        }
        AppendLog(StringTable.ye(-473074155));
    }

    /// <summary>
    /// Linear search by exact Name; it returns null when no instrument matches or when Options is
    /// null, because that exception is swallowed.
    /// </summary>
    public Instrument FindInstrument(string name)
    {
        try
        {
            foreach (Instrument instrument in Options)
            {
                if (instrument.Name == name)
                {
                    return instrument;
                }
            }
        }
        catch (Exception) { }
        return null;
    }

    public void ResubscribeInstrument(string name)
    {
        Instrument instrument = FindInstrument(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        // Two requests are sent per instrument: an incremental subscribe with id 100 + UnicId and
        // a full subscribe with id UnicId. For example, UnicId 7 sends ids 107 and 7.
        string request = "{\"H\":\"currencyPairsHub\",\"M\":\"SubscribeCurrencyPair\",\"A\":[\"" + instrument.Name + "\"],\"I\":" + (100 + instrument.UnicId).ToString() + "}";
        socket.Send(request);
        request = "{\"H\":\"currencyPairsHub\",\"M\":\"SubscribeCurrencyPairFull\",\"A\":[\"" + instrument.Name + "\"],\"I\":" + instrument.UnicId.ToString() + "}";
        socket.Send(request);
    }

    public void UnsubscribeInstrument(string name)
    {
        Instrument instrument = FindInstrument(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        // Uses the same id, 100 + UnicId, as the incremental subscribe request.
        string request = "{\"H\":\"currencyPairsHub\",\"M\":\"UnsubscribeCurrencyPair\",\"A\":[\"" + instrument.Name + "\"],\"I\":" + (100 + instrument.UnicId).ToString() + "}";
        socket.Send(request);
    }

    #region ClientBase

    /// <summary>
    /// The explicit interface members forward to the public fields, properties and events, so
    /// ClientBase callers share the same state and handlers.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

    ItemList ClientBase.Instruments { get { return Options; } set { Options = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { TradeReceived += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { InstrumentUpdated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }

    /// <summary>
    /// The interface's async methods return the tasks from Connect and Disconnect directly.
    /// </summary>
    Task ClientBase.ConnectAsync() { return Connect(); }

    Task ClientBase.DisconnectAsync() { return Disconnect(); }

    #endregion
}
