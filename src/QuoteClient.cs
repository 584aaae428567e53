/*
 * Keeps a live order book and top-of-book prices for each instrument in Book and reports them
 * through events. Connect opens a WebSocket whose stream path lists every instrument. OnOpened
 * then clears each instrument's pending queue and loads a REST snapshot. ProcessMessage applies
 * stream messages, queuing book updates for an instrument until its snapshot has set isDirty. When
 * the socket closes, every book is cleared and, unless Disconnect set DISCONNECTED first, a timer
 * calls Connect every ten seconds until a connection opens. Book must be assigned before Connect,
 * OnOpened or OnClosed run, since each enumerates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using SuperSocket.ClientEngine;
using WebSocket4Net;
using static Jayrock.Json.Conversion.JsonConvert;

// A snapshot query is made to load up symbol order books.
// Web Socket connection with exchange initiated. Based on supplied currency pairs.
// Incoming messages are added to the pending list for the associated symbol while the snapshot is being processed.
internal sealed class QuoteClient : ClientBase
{
    public object syncRoot;
    public FXCommonObjects.SessionQualifier Qualifier; //Whether quote or trade session. 

    /// <summary>
    /// Chains to the parameterless constructor first, so Initialize has already run, and may have
    /// loaded ServerUrl, before the session values are stored.
    /// </summary>
    public QuoteClient(FXCommonObjects.SessionQualifier qualifier, string username, string apiToken) : this()
    {
        Qualifier = qualifier; // Whether quote or trade session.
        Username = username;
        ApiToken = apiToken;
    }

    public QuoteClient()
    {
        syncRoot = new object();
        TickReceived = null;
        InstrumentUpdated = null;
        Faulted = null;
        StatusChanged = null;
        reconnectTimer = null;

        Initialize();
    }

    public string ServerUrl { get; set; }
    public string Username { get; set; }
    public string ApiToken { get; set; }
    public string Region { get; set; }
    public int Retries { get; set; }
    public double Scale { get; set; }

    public FXCommonObjects.ConnectionStatus State { get; set; }

    public string Channel { get; set; }

    public ItemList Book { get; set; }

    public List<string> LogEntries { get; set; }

    // • Trades
    public event QuoteHandler2 TickReceived;

    // • Level 1 updates
    public event QuoteHandler InstrumentUpdated;

    // • Connection faults
    public event OrderUpdatedHandler Faulted;

    // • Session Status
    public event StatusChangedHandler StatusChanged;

    // • Web Socket Client
    private WebSocket socket;
    /// <summary>
    /// Calls Connect each time it elapses. OnClosed and a failed Open enable it; OnOpened and
    /// Disconnect turn it off.
    /// </summary>
    private System.Timers.Timer reconnectTimer;

    /// <summary>
    /// Leaves the client DISCONNECTED with the timer stopped. The URL is reset before LoadSettings,
    /// so a value found in the settings file replaces it, and any URL set earlier is lost if
    /// Initialize runs again.
    /// </summary>
    public void Initialize()
    {
        // Set initial status to disconnected.
        State = FXCommonObjects.ConnectionStatus.DISCONNECTED;

        // Initialize timer.
        reconnectTimer = new System.Timers.Timer(10000);
        // AutoReset keeps it firing every 10 seconds while enabled, so a reconnect that fails is
        // simply tried again on the next tick.
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += OnTimerElapsed;
        reconnectTimer.Enabled = false;

        ResetServerUrl();

        // Load config parameters from file.
        LoadSettings();
    }

    private void LoadSettings()
    {
        // Server.json beside the assembly is read as plain text lines, not parsed as JSON. The
        // first line with the prefix supplies the text between the first and second '=', so
        // "qrly=abc=def" yields "abc". A missing file or prefix leaves ServerUrl unchanged.
        String correctedPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Server.json";
        if (File.Exists(correctedPath))
        {
            string[] settings = File.ReadAllLines(correctedPath);
            if (settings.Any(s => s.StartsWith("qrly=")))
                ServerUrl = settings.FirstOrDefault(s => s.StartsWith("qrly=")).Split('=')[1];
        }
    }

    public void OnTimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
    {
        // Connect contains no await, so it runs to completion here and its returned task is not
        // observed.
        Connect();
    }

    /// <summary>
    /// Inserts at index 0, so LogEntries holds the newest line first. Any exception, for example
    /// when LogEntries was never assigned, is swallowed and the line dropped.
    /// </summary>
    public void AppendLog(string text)
    {
        string line = DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss");

        try
        {
            LogEntries.Insert(0, line + " " + text);
        }
        catch (Exception) { }
    }

    private void ResetServerUrl()
    {
        ServerUrl = "";
    }

    /// <summary>
    /// Stops reconnect attempts and reports CONNECTED before any snapshot loads. Resetting each
    /// queue and isDirty makes stream updates for that instrument queue until its own snapshot
    /// finishes; snapshots are fetched one after another inside this handler.
    /// </summary>
    private void OnOpened(Object sender, EventArgs e)
    {
        AppendLog("Connection Open. Upold");

        // Reset timer.
        reconnectTimer.Enabled = false;

        // Update connection status.
        State = FXCommonObjects.ConnectionStatus.CONNECTED;

        if (StatusChanged != null)
            StatusChanged(this, State);

        // Load snapshot and graft live updates.
        foreach (var instrument in Book)
        {
            instrument.pendingItems.Clear();
            instrument.isDirty = false;
            instrument.timestampTicks = 0;

            LoadSnapshot(instrument.Name);
        }
    }

    /// <summary>
    /// Fetches one symbol's full book over HTTP, fills both sides, publishes top of book, then
    /// replays queued updates. An unknown symbol returns at once; a non-OK status or empty body
    /// only logs. The top-of-book reads assume both sides came back non-empty, since Asks[0] and
    /// Bids[0] throw otherwise.
    /// </summary>
    private void LoadSnapshot(string symbol)
    {
        var instrument = Book.FirstOrDefault(f => f.Name == symbol);
        if (instrument is null)
        {
            return;
        }

        // Reset order book.
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();

        // ServicePointManager settings are process-wide and apply to every later HTTP request in
        // the application.
        System.Net.ServicePointManager.Expect100Continue = false;
        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        // The base address comes from Config, falling back to the literal default.
        string url = Config.Address("QuoteClient.RestUrl", "https://api.pro.coinbase.com") + "/products/" + symbol + @"/book/?level=3";

        Hashing.SendHttpRequest(url, String.Empty, null, "GET", String.Empty, "application/json", out string response, out System.Net.HttpStatusCode statusCode, out string error, String.Empty);

        if (statusCode is System.Net.HttpStatusCode.OK && response != "")
        {
            JsonObject obj = (JsonObject)Import(response);

            // Get order book sequence.
            instrument.timestampTicks = long.Parse(obj["sequence"].ToString());

            // Loop through the ask entries.
            JsonArray ask = (JsonArray)obj["asks"];
            // Walking from the last entry and inserting at 0 leaves Asks in response order, each
            // labelled with its original index.
            for (var i = ask.Length - 1; i >= 0; i--)
            {
                JsonArray order = (JsonArray)ask[i];
                // Labels compare as strings, so at equal price index "10" sorts before "2".
                Point2D entry = new Point2D(double.Parse(order[0].ToString()), double.Parse(order[1].ToString()), i.ToString());
                // The index string passed as the third value is what the sort below uses as a
                // tie-breaker.
                instrument.bidBook.Asks.Insert(0, entry);
            }

            // Sort ask entries by price, lowest first.
            instrument.bidBook.Asks.Sort((z, x) => z.X != x.X ? z.X.CompareTo(x.X) : string.Compare(z.Label, x.Label, StringComparison.Ordinal));

            // Loop through the bid entries.
            JsonArray bid = (JsonArray)obj["bids"];
            // Bids keep response order and are not sorted here, so Bids[0] is the first bid the
            // server listed.
            for (var i = bid.Length - 1; i >= 0; i--)
            {
                JsonArray order = (JsonArray)bid[i];
                Point2D entry = new Point2D(double.Parse(order[0].ToString()), double.Parse(order[1].ToString()), i.ToString());
                instrument.bidBook.Bids.Insert(0, entry);
            }

            // After the sort, Asks[0] is the lowest ask.
            instrument.askPrice = instrument.bidBook.Asks[0].X;
            instrument.askSize = instrument.bidBook.Asks[0].Y;
            instrument.bidPrice = instrument.bidBook.Bids[0].X;
            instrument.bidSize = instrument.bidBook.Bids[0].Y;
            instrument.bidTime = System.DateTime.Now;
            instrument.askTime = System.DateTime.Now;

            InstrumentUpdated?.Invoke(this, instrument);

            // From here on, updates for this symbol are applied directly instead of queued, so
            // the queued messages below are applied as they replay.
            instrument.isDirty = true;

            // Process entries in the pending queue.
            for (var i = 0; i < instrument.pendingItems.Count; i++)
            {
                // Count is read each pass. With isDirty now set, replayed messages are applied
                // rather than queued again, and those older than the snapshot's sequence are
                // dropped.
                ProcessMessage((JsonObject)instrument.pendingItems[i]);
            }
        }
        else
        {
            AppendLog("Unable to get snapshot. " + instrument.Name);
        }
    }

    /// <summary>
    /// Picks branches by substring match on the type, so a type containing several keys runs each
    /// matching branch. Fields come from the object under the message's product_id key, and
    /// instruments match by case-insensitive name. Any exception, such as a bad cast, is logged and
    /// the rest of the message abandoned.
    /// </summary>
    private void ProcessMessage(JsonObject message)
    {
        double price = 0, size = 0;
        try
        {
            string type = message["type"].ToString();
            JsonObject data = (JsonObject)message["product_id"];

            if (type.IndexOf("ticker") >= 0)
            {
                var symbol = data["product-id"].ToString();
                foreach (var instrument in Book)
                {
                    if (instrument.Name.ToUpper() == symbol.ToUpper())
                    {
                        // Ticker values apply immediately, snapshot or not. TryParse writes 0 on
                        // failure, so a malformed value sets that price or size to zero instead of
                        // keeping the old one.
                        double.TryParse(data["bid"].ToString(), out instrument.bidPrice);
                        double.TryParse(data["ask-size"].ToString(), out instrument.askSize);
                        double.TryParse(data["ask"].ToString(), out instrument.askPrice);
                        double.TryParse(data["bid-size"].ToString(), out instrument.bidSize);
                        instrument.bidTime = System.DateTime.Now;
                        instrument.askTime = System.DateTime.Now;

                        // Send out event notification.
                        InstrumentUpdated?.Invoke(this, instrument);
                    }
                }
            }

            if (type.IndexOf("match") >= 0)
            {
                var symbol = data["product-id"].ToString();
                foreach (var instrument in Book)
                {
                    if (instrument.Name.ToUpper() == symbol.ToUpper())
                    {
                        // Trades change only the timestamps; a price or size that fails to parse
                        // is reported as 0.
                        double.TryParse(data["price"].ToString(), out price);
                        double.TryParse(data["size"].ToString(), out size);

                        instrument.bidTime = System.DateTime.Now;
                        instrument.askTime = System.DateTime.Now;

                        TickReceived?.Invoke(this, symbol, price, size);
                    }
                }
            }

            if (type.IndexOf("heartbeat") >= 0)
            {
                // Book-delta branch: levels from the ask and bid arrays go through UpdateLevel,
                // then top of book is refreshed and published if it moved.
                var symbol = data["product-id"].ToString();
                long.Parse(data["time"].ToString());
                long sequence = long.Parse(data["sequence"].ToString());

                foreach (var instrument in Book)
                {
                    if (instrument.Name.ToUpper() == symbol.ToUpper())
                    {
                        // Before the snapshot loads, the whole message is queued and the method
                        // returns without checking later Book entries; LoadSnapshot replays it.
                        if (!instrument.isDirty)
                        {
                            instrument.pendingItems.Add(message);
                            return;
                        }

                        // Older deltas are already in the snapshot: with snapshot sequence 1000,
                        // sequence 999 is dropped while 1000 and later apply.
                        if (sequence < instrument.timestampTicks)
                        {
                            return;
                        }

                        // Kept to decide below whether InstrumentUpdated should fire.
                        double oldBidPrice = instrument.bidPrice;
                        double oldAskPrice = instrument.askPrice;
                        double oldAskSize = instrument.askSize;
                        double oldBidSize = instrument.bidSize;
                        JsonArray ask = data["ask"] as JsonArray;
                        JsonArray bid = data["bid"] as JsonArray;

                        if (ask != null)
                        {
                            for (int i = 0; i < ask.Length; i++)
                            {
                                JsonArray order = (JsonArray)ask[i];
                                // Price and size must arrive as JSON strings; any other type fails
                                // the cast and the catch abandons the message.
                                Point2D entry = new Point2D(double.Parse((string)order[0]), double.Parse((string)order[1]), i.ToString());
                                instrument.bidBook.UpdateLevel(entry, 0, instrument.tickSize);
                            }
                        }

                        if (bid != null)
                        {
                            // Bid levels are applied last-to-first, asks first-to-last; the final
                            // argument to UpdateLevel selects the side (0 ask, 1 bid).
                            for (int i = bid.Length - 1; i >= 0; i--)
                            {
                                JsonArray order = (JsonArray)bid[i];
                                Point2D entry = new Point2D(double.Parse((string)order[0]), double.Parse((string)order[1]), i.ToString());
                                instrument.bidBook.UpdateLevel(entry, 1, instrument.tickSize);
                            }
                        }

                        if (instrument.bidBook.Asks.Count > 0 && instrument.bidBook.Bids.Count > 0)
                        {
                            instrument.askPrice = instrument.bidBook.Asks[0].X;
                            instrument.askSize = instrument.bidBook.Asks[0].Y;
                            instrument.bidPrice = instrument.bidBook.Bids[0].X;
                            instrument.bidSize = instrument.bidBook.Bids[0].Y;
                            instrument.bidTime = System.DateTime.Now;
                            instrument.askTime = System.DateTime.Now;
                        }
                        else
                        {
                            // Closing the socket leads to OnClosed, which clears every book and,
                            // unless disconnected, schedules a reconnect and fresh snapshots.
                            // Processing of this message continues after Close.
                            AppendLog("Bid or Ask is zero. " + instrument.Name);
                            // Break out the connection and reconnect.
                            socket.Close();
                        }

                        if (instrument.askPrice < instrument.bidPrice)
                        {
                            // A crossed book, for example bid 101 and ask 100, logs -1 and takes
                            // the same reconnect path.
                            AppendLog("Negative spread, Out of sequence. " + (instrument.askPrice - instrument.bidPrice) + ". " + instrument.Name + ".");

                            // Break out the connection and reconnect.
                            socket.Close();
                        }

                        // Send L1 data out only when the price changes (prevent multiple events fires when price is the same).
                        if (Math.Abs(instrument.bidPrice - oldBidPrice) > 0.000001 || Math.Abs(instrument.askPrice - oldAskPrice) > 0.000001 || Math.Abs(instrument.askSize - oldAskSize) > 0.000001 || Math.Abs(instrument.bidSize - oldBidSize) > 0.000001)
                        {
                            // Reached only when one of the four values moved by more than
                            // 0.000001; a bid going from 100 to 100.0000005 does not get here.
                            instrument.bidTime = System.DateTime.Now;
                            instrument.askTime = System.DateTime.Now;

                            // Send out event notification.
                            InstrumentUpdated?.Invoke(this, instrument);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the stack trace is logged, not the exception message.
            AppendLog("FDSizeFile: " + ex.StackTrace);
        }
    }

    // Web Socket Interface
    private void OnMessageReceived(Object sender, MessageReceivedEventArgs e)
    {
        // Process incoming message.
        JsonObject obj = (JsonObject)Import(e.Message);
        // Import and the cast run outside ProcessMessage's try, so a frame that is not a JSON
        // object throws from this handler instead of being logged.
        ProcessMessage(obj);
    }

    /// <summary>
    /// Clears both sides of every book on any close. Unless Disconnect set DISCONNECTED, the timer
    /// is restarted, disabling first so the 10-second interval starts afresh, and the state passes
    /// through BROKEN to CONNECTING, so StatusChanged reports CONNECTING; after Disconnect it
    /// reports DISCONNECTED.
    /// </summary>
    private void OnClosed(Object sender, EventArgs e)
    {
        foreach (var instrument in Book)
        {
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
        }

        AppendLog("Connection broken.");

        // Reset timer.
        reconnectTimer.Enabled = false;
        if (State != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            // Update connection status.
            State = FXCommonObjects.ConnectionStatus.BROKEN;

            // Start timer.
            reconnectTimer.Enabled = true;

            // Update connection status.
            State = FXCommonObjects.ConnectionStatus.CONNECTING;
        }

        if (StatusChanged != null)
            StatusChanged(this, State);
    }

    private void OnError(Object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        AppendLog("Error: " + e.Exception.Message);
    }

    /// <summary>
    /// Only QUOTE sessions open a socket; for other qualifiers the method just sets CONNECTING. It
    /// contains no await, so it runs synchronously before returning its task.
    /// </summary>
    public async Task Connect()
    {
        // Update to connecting.
        State = FXCommonObjects.ConnectionStatus.CONNECTING;

        if (Qualifier == FXCommonObjects.SessionQualifier.QUOTE)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("/stream?");
            foreach (var instrument in Book)
            {
                sb.Append(String.Format("{0}@bookTicker&", instrument.Name.ToLower()));
                sb.Append(String.Format("{0}@aggTrade&", instrument.Name.ToLower()));
            }

            // Drops the trailing '&'. For one instrument BTCUSDT the path is
            // "/stream?btcusdt@bookTicker&btcusdt@aggTrade"; with an empty Book it drops the '?'
            // instead, giving "/stream".
            sb.Length--;
            string path = sb.ToString();

            State = FXCommonObjects.ConnectionStatus.CONNECTING;
            // Each QuoteClient has its own socket; the previous one is unhooked and closed first.
            if (socket != null)
            {
                // Handlers come off before Close so the old socket's Closed event cannot reach
                // OnClosed, which would clear the books and restart the timer.
                socket.Opened -= OnOpened;
                socket.Error -= OnError;
                socket.Closed -= OnClosed;
                socket.MessageReceived -= OnMessageReceived;
                socket.Close();
            }
            // The path is appended to ServerUrl with no separator added, so ServerUrl must already
            // hold the scheme and host.
            socket = new WebSocket(ServerUrl + path, String.Empty, null, null, String.Empty, String.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);

            // Connection open Event.
            socket.Opened += OnOpened;

            socket.Error += OnError;

            // Broken Connection Event.
            socket.Closed += OnClosed;

            // When a new message is sent from the server.	
            socket.MessageReceived += OnMessageReceived;

            try
            {
                // Success is reported later through OnOpened; an exception thrown here marks the
                // session BROKEN and leaves retrying to the timer.
                socket.Open();
            }
            catch (Exception ex)
            {
                AppendLog("Error: " + ex.Message);

                // Update status to broken.
                State = FXCommonObjects.ConnectionStatus.BROKEN;

                // Notify upper layer.
                if (StatusChanged != null)
                    StatusChanged(this, State);

                // Start timer. This will trigger reconnection later on.
                reconnectTimer.Enabled = true;
            }
        }
    }

    /// <summary>
    /// DISCONNECTED is set before Close, so the OnClosed that follows clears the books without
    /// restarting the timer. Like Connect, it contains no await.
    /// </summary>
    public async Task Disconnect()
    {
        // Update connection status.
        State = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        reconnectTimer.Enabled = false;

        // Close connection.
        if (socket != null)
        {
            socket.Close();
        }

        AppendLog("Connection stopped.");
    }

    public void NotifyInfo(string text)
    {

    }

    public void NotifyWarning(string text)
    {

    }

    #region ClientBase
    /// <summary>
    /// These explicit ClientBase members forward to the public properties, events and methods, so
    /// both views share one state.
    /// </summary>
    FXCommonObjects.SessionQualifier ClientBase.Session { get { return Qualifier; } set { Qualifier = value; } }

    string ClientBase.Url { get { return ServerUrl; } set { ServerUrl = value; } }

    FXCommonObjects.ConnectionStatus ClientBase.Status { get { return State; } set { State = value; } }

    ItemList ClientBase.Instruments { get { return Book; } set { Book = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { TickReceived += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { InstrumentUpdated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }

    Task ClientBase.ConnectAsync() { return Connect(); }

    Task ClientBase.DisconnectAsync() { return Disconnect(); }
    #endregion
}
