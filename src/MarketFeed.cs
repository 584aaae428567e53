/*
 * Connects to a Socket.IO market feed, subscribes every instrument in Info to depth and trade
 * channels, and keeps each instrument's order book and top-of-book fields current. connectSocketIO
 * builds a new client and hooks five handlers. Once connected, Io_Connected marks the feed
 * CONNECTED and subscribes each instrument. Io_EventReceived routes each message by channel:
 * trades raise DepthUpdated per trade, a depth20 snapshot replaces the book, and depth_diff
 * patches it, with BookChanged reporting new top-of-book values. Disconnects and errors clear the
 * books, and an unrequested disconnect enables a timer that keeps calling connectSocketIO every
 * five seconds until a connect succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jayrock.Json;
using H.Socket.IO;
using System.Timers;
using Jayrock.Json.Conversion;
using FXCommonObjects;

/// <summary>
/// Implements ClientBase through explicit members at the end, which forward to the public fields,
/// events and connect methods.
/// </summary>
internal sealed class MarketFeed : ClientBase
{
    /// <summary>
    /// Raised once for each trade on a trades channel, with the instrument name, price and amount.
    /// </summary>
    public event QuoteHandler2 DepthUpdated;
    /// <summary>
    /// Raised with the instrument after a depth20 snapshot with both sides filled, or after a
    /// depth_diff that moves a top price or size by more than 1e-6.
    /// </summary>
    public event QuoteHandler BookChanged;
    public event OrderUpdatedHandler FaultRaised;
    /// <summary>
    /// Raised after a successful connect, after a disconnect and after a failed connect attempt.
    /// </summary>
    public event StatusChangedHandler StatusChanged;

    public SessionQualifier Session;
    public object SyncLock = new object();

    private ConnectionStatus _status;
    private string url;

    /// <summary>
    /// Repeats every 5000 ms while enabled, because AutoReset is true, and each tick starts a whole
    /// new connect; only the handlers and connect methods switch it on or off.
    /// </summary>
    private System.Timers.Timer TryReconnect;
    private SocketIoClient _socket;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer and Url already exist when the
    /// credentials are set.
    /// </summary>
    public MarketFeed(SessionQualifier session, string account, string secret) : this()
    {
        Session = session;
        Account = account;
        Secret = secret;
    }

    public MarketFeed()
    {
        DepthUpdated = null;
        BookChanged = null;
        FaultRaised = null;
        StatusChanged = null;
        TryReconnect = null;

        // Must run here, because every socket handler reads or sets TryReconnect.
        initialize();
    }

    public string Url
    {
        get { return url; }
        set { url = value; }
    }

    public string Account { get; set; }

    public string Secret { get; set; }

    public string Alias { get; set; }

    public int MaxRetries { get; set; }

    public double ReconnectDelay { get; set; }

    public ConnectionStatus Status
    {
        get { return _status; }
        set { _status = value; }
    }

    public string StatusText { get; set; }

    public ItemList Info { get; set; }

    public List<string> Symbols { get; set; }

    /// <summary>
    /// Leaves the feed DISCONNECTED with the timer created but disabled.
    /// </summary>
    public void initialize()
    {
        Status = ConnectionStatus.DISCONNECTED;

        TryReconnect = new System.Timers.Timer(5000);
        TryReconnect.AutoReset = true;
        TryReconnect.Elapsed += OnReconnectElapsed;
        TryReconnect.Enabled = false;

        loadSettings();
    }

    /// <summary>
    /// The returned Task is dropped; connectSocketIO catches its own failures and re-enables the
    /// timer itself.
    /// </summary>
    public void OnReconnectElapsed(Object source, ElapsedEventArgs e)
    {
        connectSocketIO();
    }

    private void loadSettings()
    {
        // Read once at construction; connectSocketIO reads Url on each attempt, so a later change
        // applies to the next connect.
        Url = Config.Address("MarketFeed.Url", "wss://market-feed.example/");
    }


    /// <summary>
    /// Prepends one line made of a yyyyMMdd-HH:mm:ss.fff timestamp, two spaces and the text, so
    /// Symbols holds the newest entry first; any exception from the insert is swallowed so logging
    /// cannot break a handler.
    /// </summary>
    public void Log(string quotes)
    {
        try
        {
            string sss = DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff");
            Symbols.Insert(0, sss + "  " + quotes);
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Clearing both sides of every book also makes depth_diff messages wait for a fresh depth20
    /// snapshot after the reconnect.
    /// </summary>
    private void Io_Disconnected(object sender, H.WebSockets.Args.WebSocketCloseEventArgs e)
    {
        foreach (Instrument instrument in Info)
        {
            instrument.bidBook.asks.Clear();
            instrument.bidBook.bids.Clear();
        }

        Log("SocketIO connection disconnected!");
        TryReconnect.Enabled = false;
        // A disconnect requested through disconnectSocketIO leaves Status DISCONNECTED and no
        // retry; any other moves to CONNECTING with the timer running, and only that final status
        // is reported.
        if (Status != ConnectionStatus.DISCONNECTED)
        {
            Status = ConnectionStatus.BROKEN;
            TryReconnect.Enabled = true;
            Status = ConnectionStatus.CONNECTING;
        }
        if (StatusChanged != null)
            StatusChanged.Invoke(this, Status);
    }

    /// <summary>
    /// Clears the books and logs, but leaves Status and the timer unchanged.
    /// </summary>
    private void Io_ExceptionOccurred(object sender, H.WebSockets.Utilities.DataEventArgs<Exception> e)
    {
        foreach (Instrument instrument in Info)
        {
            instrument.bidBook.asks.Clear();
            instrument.bidBook.bids.Clear();
        }
        
        Log("SocketIO Exception:\r\n" + (e.Value ?.ToString()));
    }

    private void Io_ErrorReceived(object sender, H.Socket.IO.EventsArgs.SocketIoErrorEventArgs e)
    {
        foreach (Instrument instrument in Info)
        {
            instrument.bidBook.asks.Clear();
            instrument.bidBook.bids.Clear();
        }

        Log("SocketIO Error: \r\n" + e.Value);
    }

    private void Io_EventReceived(object sender, H.Socket.IO.EventsArgs.SocketIoEventEventArgs e)
    {
        try
        {
            // The message must be a JSON array whose element 1 is an object holding channel and
            // data; any other shape throws a cast exception, which the catch below handles.
            JsonArray json = (JsonArray)JsonConvert.Import(e.Value);
            JsonObject json0 = (JsonObject)json[1];

            string channel = json0["channel"].ToString();
            // The channel is one that SubscribeSymbol asked for, "market." + instrument Name + "."
            // + kind; messages for any other channel end here.
            Instrument instrument = Info.FirstOrDefault(x => channel.StartsWith("market." + x.Name + "."));
            if (instrument == null)
            {
                return;
            }

            if (json0["data"] == null)
            {
                return;
            }

            // Each trade's price and amount are read from data.data.trades; a value that fails to
            // parse is reported as 0.
            if (channel.Contains("trades"))
            {
                JsonObject filFilJO = (JsonObject)json0["data"];
                JsonObject filfilJA = (JsonObject)filFilJO["data"];
                JsonArray trades = (JsonArray)filfilJA["trades"];

                for (int i = 0; i < trades.Count; i++)
                {
                    JsonObject t = (JsonObject)trades[i];
                    double price = 0;
                    double quantity = 0;
                    double.TryParse(t["price"].ToString(),out price);
                    double.TryParse(t["amount"].ToString(),out quantity);
                    DepthUpdated?.Invoke(this, instrument.Name, price, quantity);
                }

                
            }

            // A snapshot replaces both sides in full, keeping at most 1000 levels each; every
            // level is a [price, size] pair stored as X and Y, with 0 for an unparseable value.
            if (channel.Contains("depth20"))
            {
                JsonObject jsonSnap0 = (JsonObject)json0["data"];
                JsonObject jsonSnap = (JsonObject)jsonSnap0["data"];

                instrument.bidBook.asks.Clear();
                instrument.bidBook.bids.Clear();

                JsonArray askJA = (JsonArray)jsonSnap[OrderBookType.ASKS];
                JsonArray bidJA = (JsonArray)jsonSnap[OrderBookType.BIDS];


                for (int i = 0; i < Math.Min(1000, askJA.Count); i++)
                {
                    Point2D boook = new Point2D();
                    JsonArray myjson = (JsonArray)askJA[i];
                    double.TryParse(myjson[0].ToString(), out boook.X);
                    double.TryParse(myjson[1].ToString(), out boook.Y);
                    instrument.bidBook.asks.Add(boook);
                }

                for (int i = 0; i < Math.Min(1000, bidJA.Count); i++)
                {
                    Point2D boook = new Point2D();
                    JsonArray myjson = (JsonArray)bidJA[i];
                    double.TryParse(myjson[0].ToString(), out boook.X);
                    double.TryParse(myjson[1].ToString(), out boook.Y);
                    instrument.bidBook.bids.Add(boook);
                }

                // A snapshot with an empty side keeps its levels, but leaves the previous top
                // values and raises no event.
                if (instrument.bidBook.bids.Count > 0 && instrument.bidBook.asks.Count > 0)
                {
                    // The top of each list gives that side's price and size.
                    instrument.askPrice = instrument.bidBook.asks[0].X;
                    instrument.askSize = instrument.bidBook.asks[0].Y;
                    instrument.bidPrice = instrument.bidBook.bids[0].X;
                    instrument.bidSize = instrument.bidBook.bids[0].Y;

                    instrument.bidTime = DateTime.Now;
                    instrument.askTime = DateTime.Now;

                    BookChanged?.Invoke(this, instrument);
                }
            }


            if (channel.Contains("depth_diff"))
            {
                // Diffs are applied only onto a book that a snapshot has filled on both sides.
                if (instrument.bidBook.asks.Count == 0 || instrument.bidBook.bids.Count == 0)
                {
                    return;
                }

                JsonObject jsonSnap0 = (JsonObject)json0["data"];
                JsonObject jsonSnap = (JsonObject)jsonSnap0["data"];

                JsonArray askJA = (JsonArray)jsonSnap[OrderBookType.ASKS];
                JsonArray bidJA = (JsonArray)jsonSnap[OrderBookType.BIDS];

                // Saved so the check after the update can tell whether the top of book moved.
                double oldbid = instrument.bidPrice;
                double oldask = instrument.askPrice;
                double oldask_size = instrument.askSize;
                double oldbid_size = instrument.bidSize;

                if (askJA != null)
                {
                    // Asks are applied first to last and bids last to first, with the array index
                    // as the third Point2D argument; Double.Parse throws on a non-numeric value,
                    // which ends in the catch below.
                    for (int i = 0; i < askJA.Length; i++)
                    {
                        JsonArray myjson = (JsonArray)askJA[i];
                        Point2D newSet = new Point2D(Double.Parse((string)myjson[0]), Double.Parse((string)myjson[1]), i.ToString());
                        // The second argument is 1 for ask levels and 0 for bid levels.
                        instrument.bidBook.OrderbookUpdate(newSet, 1, instrument.tickSize);
                    }
                }

                if (bidJA != null)
                {
                    for (int i = bidJA.Length - 1; i >= 0; i--)
                    {
                        JsonArray myjson = (JsonArray)bidJA[i];
                        Point2D newSet = new Point2D(Double.Parse((string)myjson[0]), Double.Parse((string)myjson[1]), i.ToString());
                        instrument.bidBook.OrderbookUpdate(newSet, 0, instrument.tickSize);
                    }
                }

                // The top values are read again from the heads of the updated lists.
                if (instrument.bidBook.bids.Count > 0 && instrument.bidBook.asks.Count > 0)
                {
                    instrument.askPrice = instrument.bidBook.asks[0].X;
                    instrument.askSize = instrument.bidBook.asks[0].Y;
                    instrument.bidPrice = instrument.bidBook.bids[0].X;
                    instrument.bidSize = instrument.bidBook.bids[0].Y;

                    instrument.bidTime = DateTime.Now;
                    instrument.askTime = DateTime.Now;
                }
                else
                {
                    Log("No bids or asks!" + instrument.Name);
                }

                // For example, a bid moving from 100.00 to 100.01 differs by 0.01, more than 1e-6,
                // so BookChanged fires; if all four values are unchanged, no event is raised,
                // although the times were already refreshed above.
                if (Math.Abs(instrument.bidPrice - oldbid) > 1e-6 || Math.Abs(instrument.askPrice - oldask) > 1e-6 || Math.Abs(instrument.askSize - oldask_size) > 1e-6 || Math.Abs(instrument.bidSize - oldbid_size) > 1e-6)
                {
                    instrument.bidTime = DateTime.Now;
                    instrument.askTime = DateTime.Now;
                    BookChanged?.Invoke(this, instrument);
                }
            }

        }
        catch (Exception ex)
        {
            // Any parse or cast failure closes the socket while Status is still CONNECTED, so
            // Io_Disconnected schedules a reconnect that resubscribes and brings fresh snapshots.
            Log("Error:" + ex.StackTrace);
            try
            {
                if (_socket != null)
                    _socket.DisconnectAsync();
            }
            catch (Exception)
            {
            }
        }

    }

    /// <summary>
    /// The subscriptions are sent on every connect, so a reconnect resubscribes every instrument in
    /// Info.
    /// </summary>
    private void Io_Connected(object sender, H.Socket.IO.EventsArgs.SocketIoEventEventArgs e)
    {
        Log("SocketIO connected!");
        TryReconnect.Enabled = false;
        Status = ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
            StatusChanged.Invoke(this, Status);

        for (int i = 0; i < Info.Count; i++)
        {
            Instrument instrument = Info[i];
            SubscribeSymbol(instrument.Name);
        }
    }

    /// <summary>
    /// A bad Url or a failed handshake lands in the catch, which reports BROKEN and enables the
    /// timer, so attempts repeat every five seconds.
    /// </summary>
    public async Task connectSocketIO()
    {
        try
        {
            // A fresh client is created on every attempt, including each reconnect timer tick; the
            // previous one is unhooked and disconnected first.
            if (_socket != null)
            {
                _socket.Connected -= Io_Connected;
                _socket.Disconnected -= Io_Disconnected;
                _socket.EventReceived -= Io_EventReceived;
                _socket.ErrorReceived -= Io_ErrorReceived;
                _socket.ExceptionOccurred -= Io_ExceptionOccurred;
                _socket.DisconnectAsync();
            }
            _socket = new SocketIoClient();

            _socket.Connected += Io_Connected;
            _socket.Disconnected += Io_Disconnected;
            _socket.EventReceived += Io_EventReceived;
            _socket.ErrorReceived += Io_ErrorReceived;
            _socket.ExceptionOccurred += Io_ExceptionOccurred;

            // Subscribing is left to Io_Connected, which runs once the connection is up.
            await _socket.ConnectAsync(new Uri(Url));
        }
        catch (Exception e)
        {
            Log("Error:" + e.Message);
            Status = ConnectionStatus.BROKEN;

            if (StatusChanged != null)
                StatusChanged.Invoke(this, Status);

            TryReconnect.Enabled = true;
        }
    }

    public async Task disconnectSocketIO()
    {
        // Status is set before the close, so Io_Disconnected, raised while DisconnectAsync runs,
        // does not schedule a reconnect.
        Status = ConnectionStatus.DISCONNECTED;
        try
        {
            // Any exception from the close is swallowed; the timer is disabled afterwards, so no
            // pending tick reconnects.
            await _socket.DisconnectAsync();
        }
        catch
        {
        }
        TryReconnect.Enabled = false;
        Log("socket disconnected!");
    }

    /// <summary>
    /// Linear search by exact Name that returns the first match; it returns null when nothing
    /// matches or when enumerating Info throws.
    /// </summary>
    public Instrument FindSymbol(string server)
    {
        try
        {
            foreach (Instrument s in Info)
            {
                if (s.Name == server)
                    return s;
            }
        }
        catch (Exception)
        { }

        return null;
    }

    /// <summary>
    /// Names not found in Info are ignored; for an instrument named ABC, the three channels are
    /// market.ABC.depth20, market.ABC.depth_diff and market.ABC.trades.
    /// </summary>
    public void SubscribeSymbol(string server)
    {
        Instrument s = FindSymbol(server);
        if (s == null)
            return;

        // Emptying the book makes diffs wait until the new depth20 snapshot arrives.
        s.bidBook.asks.Clear();
        s.bidBook.bids.Clear();

        string channelOrderBook = "market." + s.Name + ".depth20";
        string channelOrderBookDiff = "market." + s.Name + ".depth_diff";

        _socket.Emit("subscribe", channelOrderBook, null);
        _socket.Emit("subscribe", channelOrderBookDiff, null);
        _socket.Emit("subscribe", "market." + s.Name + ".trades", null);
    }


    public void Unsubscribe(string server)
    {
    }

    #region ClientBase
    /// <summary>
    /// Instruments maps to Info, each handler is added to the matching event, and connect and
    /// disconnect forward to the Socket.IO methods.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }
    ItemList ClientBase.Instruments { get { return Info; } set { Info = value; } }
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { DepthUpdated += handler; }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { BookChanged += handler; }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }
    Task ClientBase.ConnectAsync() { return connectSocketIO(); }
    Task ClientBase.DisconnectAsync() { return disconnectSocketIO(); }
    #endregion
}
