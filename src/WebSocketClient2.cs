/*
 * Keeps a WebSocket4Net connection to the endpoint in Note and subscribes each instrument in
 * Resources to order book updates. It turns incoming JSON, sent either as text or as
 * deflate-compressed binary frames, into quote callbacks and top-of-book values on the Instrument
 * objects. Connect builds a fresh socket and hooks the open, close, error and message handlers;
 * OnOpen resubscribes every resource, and OnClose starts a 5-second reconnect timer unless
 * Disconnect set DISCONNECTED first. Decode_Message logs typed messages, sends "report" updates to
 * quote handlers, and applies ladder updates to bidBook, raising the instrument handler when the
 * best bid or ask changes. The explicit ClientBase members map the interface onto these
 * properties, events and methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using FXCommonObjects;

using Jayrock.Json;
using Jayrock.Json.Conversion;

using WebSocket4Net;

using System.Timers;
using System.IO;
using System.IO.Compression;
using System.Globalization;

sealed class WebSocketClient2 : ClientBase
{
    public string LogPath { get; set; }

    public string User { get; set; }

    public string Password { get; set; }

    public string Email { get; set; }

    public int test_audit_counter { get; set; }

    public double _test_audit_counter { get; set; }

    public object SyncRoot = new object();

    public SessionQualifier Session;

    public ConnectionStatus ConnectionStatus
    {
        get;
        set;
    }

    /// <summary>
    /// ClientBase.Url reads and writes this property, so setting the interface Url sets the address
    /// Connect opens.
    /// </summary>
    public String Note
    {
        get;
        set;
    }

    /// <summary>
    /// Must be assigned before connecting: OnOpen, OnClose, OnError and Decode_Message enumerate it
    /// directly, and a foreach over null throws NullReferenceException; only FindInstrument
    /// swallows that case.
    /// </summary>
    public ItemList Resources
    {
        get;
        set;
    }

    /// <summary>
    /// Newest entry first, because AppendLog inserts at index 0; Configure_Logs creates the list.
    /// </summary>
    public List<String> Logs
    {
        get;
        set;
    }

    /// <summary>
    /// These fields are null while no handler is attached, so every raise site checks for null
    /// before invoking.
    /// </summary>
    protected QuoteHandler2 onQuoteReceived = null;
    protected QuoteHandler onOrderBookReceived = null;
    protected OrderUpdatedHandler onOrderUpdated = null;
    protected StatusChangedHandler onConnectionStatusUpdated = null;

    /// <summary>
    /// Fires Connect every 5 seconds while enabled; OnOpen and Disconnect turn it off, and OnClose
    /// and a failed Open turn it on.
    /// </summary>
    System.Timers.Timer reconnect_timer;

    WebSocket client;

    /// <summary>
    /// The chained parameterless constructor runs first, so Init (timer, logs, config) is done
    /// before Session, User and Password are assigned.
    /// </summary>
    public WebSocketClient2(SessionQualifier q, string u, string p)
        : this()
    {
        this.Session = q;

        this.User = u;

        this.Password = p;
    }

    public WebSocketClient2()
    {
        onQuoteReceived = null;
        onOrderBookReceived = null;
        onOrderUpdated = null;
        onConnectionStatusUpdated = null;

        reconnect_timer = null;

        Init();
    }

    /// <summary>
    /// Lock-free add: combine with the current delegate, then publish with CompareExchange only if
    /// the field is still the value just read; if another thread changed it meanwhile, retry with
    /// the newer value so no subscription is lost.
    /// </summary>
    public event QuoteHandler2 OnQuoteReceived
    {
        add
        {
            QuoteHandler2 r = this.onQuoteReceived;
            QuoteHandler2 s;
            do
            {
                s = r;
                QuoteHandler2 u = (QuoteHandler2)Delegate.Combine(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onQuoteReceived, u, s);
            } while (r != s);
        }
        // Same retry loop as add, using Delegate.Remove; removing a handler that was never added
        // leaves the list unchanged.
        remove
        {
            QuoteHandler2 r = this.onQuoteReceived;
            QuoteHandler2 s;
            do
            {
                s = r;
                QuoteHandler2 u = (QuoteHandler2)Delegate.Remove(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onQuoteReceived, u, s);
            } while (r != s);
        }
    }

    /// <summary>
    /// Uses the same CompareExchange retry pattern as OnQuoteReceived.
    /// </summary>
    public event QuoteHandler OnOrderBookReceived
    {
        add
        {
            QuoteHandler r = this.onOrderBookReceived;
            QuoteHandler s;
            do
            {
                s = r;
                QuoteHandler u = (QuoteHandler)Delegate.Combine(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onOrderBookReceived, u, s);
            } while (r != s);
        }
        remove
        {
            QuoteHandler r = this.onOrderBookReceived;
            QuoteHandler s;
            do
            {
                s = r;
                QuoteHandler u = (QuoteHandler)Delegate.Remove(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onOrderBookReceived, u, s);
            } while (r != s);
        }
    }

    public event OrderUpdatedHandler OnOrderUpdated
    {
        add
        {
            OrderUpdatedHandler r = this.onOrderUpdated;
            OrderUpdatedHandler s;
            do
            {
                s = r;
                OrderUpdatedHandler u = (OrderUpdatedHandler)Delegate.Combine(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onOrderUpdated, u, s);
            } while (r != s);
        }
        remove
        {
            OrderUpdatedHandler r = this.onOrderUpdated;
            OrderUpdatedHandler s;
            do
            {
                s = r;
                OrderUpdatedHandler u = (OrderUpdatedHandler)Delegate.Remove(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onOrderUpdated, u, s);
            } while (r != s);
        }
    }

    /// <summary>
    /// Uses the same CompareExchange retry pattern; ClientBase.AddStatusHandler subscribes through
    /// this event.
    /// </summary>
    public event StatusChangedHandler Onconnectionstatusupdated
    {
        add
        {
            StatusChangedHandler r = this.onConnectionStatusUpdated;
            StatusChangedHandler s;
            do
            {
                s = r;
                StatusChangedHandler u = (StatusChangedHandler)Delegate.Combine(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onConnectionStatusUpdated, u, s);
            } while (r != s);
        }
        remove
        {
            StatusChangedHandler r = this.onConnectionStatusUpdated;
            StatusChangedHandler s;
            do
            {
                s = r;
                StatusChangedHandler u = (StatusChangedHandler)Delegate.Remove(s, value);
                r = System.Threading.Interlocked.CompareExchange(ref this.onConnectionStatusUpdated, u, s);
            } while (r != s);
        }
    }

    public void Init()
    {
        ConnectionStatus = ConnectionStatus.DISCONNECTED;

        // AutoReset true means Connect is retried every 5000 ms until something disables the
        // timer, not just once.
        reconnect_timer = new System.Timers.Timer(5000);
        reconnect_timer.AutoReset = true;
        reconnect_timer.Elapsed += new System.Timers.ElapsedEventHandler(OnReconnectTimerElapsed);
        reconnect_timer.Enabled = false;

        // Logs must exist before anything calls AppendLog; otherwise AppendLog's catch would drop
        // those entries.
        Configure_Logs();

        Read_Config();
    }

    void Read_Config()
    {
        // The config file is looked up beside the executing assembly, not in the working
        // directory.
        String s = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\ArbitrageMonitorConfig.txt";
        if (!System.IO.File.Exists(s))
        {
            return;
        }

        String[] lines = System.IO.File.ReadAllLines(s);

        if (!lines.Any(l => l.Contains("LOG_PATH")))
        {
            return;
        }

        // Takes the first line containing LOG_PATH and the text between its first and second '=';
        // for "LOG_PATH=C:\logs" this gives "C:\logs". A matching line with no '=' makes the [1]
        // index throw, and nothing here catches it.
        string f = lines.FirstOrDefault(l => l.Contains("LOG_PATH")).Split('=')[1];

        LogPath = f;
    }

    /// <summary>
    /// Timer events run on a thread-pool thread; the Task from Connect is not awaited, so this
    /// returns once Connect returns.
    /// </summary>
    public void OnReconnectTimerElapsed(Object sender, ElapsedEventArgs e)
    {
        Connect();
    }

    /// <summary>
    /// Any exception, such as Logs being null, is swallowed, so logging never interrupts the
    /// caller.
    /// </summary>
    public void AppendLog(String s)
    {
        try
        {
            // Timestamp uses a two-digit year and four digits of fractional seconds.
            String d = DateTime.Now.ToString("yy-MM-dd HH:mm:ss.ffff");

            Logs.Insert(0, d + "  " + s);
        }
        catch (Exception)
        {
        }
    }

    void Configure_Logs()
    {
        Logs = new List<string>();

        AppendLog("Ready");

        AppendLog("Do not forget to save any open orders, positions");
    }

    /// <summary>
    /// Unknown names are ignored. The local book is emptied before asking for data so that stale
    /// levels do not mix with the new snapshot. client must already exist (Connect has run), or
    /// Send throws.
    /// </summary>
    public void Subscribe(string p)
    {
        Instrument rsource = FindInstrument(p);

        if (rsource == null)
        {
            return;
        }

        rsource.bidBook.asks.Clear();
        rsource.bidBook.bids.Clear();

        rsource.description = "UPDATE " + rsource.Name;

        // For an instrument named ABC this builds { "command": ["SEND_ORDER_BOOK_UPDATE"],
        // "parameters": ["ABC"]}; the PROMPT command below has the same shape.
        string s = "{ " + "\"command\"" + ": " + "[" + "\"SEND_ORDER_BOOK_UPDATE\"" + "]" + ", " + "\"parameters\"" + ": " + "[" + "\"" + rsource.Name + "\"" + "]" + "}";

        client.Send(s);

        s = "{ " + "\"command\"" + ": " + "[" + "\"PROMPT_ORDER_BOOK_UPDATE\"" + "]" + ", " + "\"parameters\"" + ": " + "[" + "\"" + rsource.Name + "\"" + "]" + "}";

        client.Send(s);
    }

    /// <summary>
    /// Mirrors Subscribe: clears the local book, then sends STOP_ORDER_BOOK_UPDATE followed by
    /// DELETE_SYMBOL for the same name.
    /// </summary>
    public void Unsubscribe(string p)
    {
        Instrument rsource = FindInstrument(p);

        if (rsource == null)
        {
            return;
        }

        rsource.bidBook.asks.Clear();
        rsource.bidBook.bids.Clear();

        string s = "{ " + "\"command\"" + ": " + "[" + "\"STOP_ORDER_BOOK_UPDATE\"" + "]" + ", " + "\"parameters\"" + ": " + "[" + "\"" + rsource.Name + "\"" + "]" + "}";

        client.Send(s);

        s = "{ " + "\"command\"" + ": " + "[" + "\"DELETE_SYMBOL\"" + "]" + ", " + "\"parameters\"" + ": " + "[" + "\"" + rsource.Name + "\"" + "]" + "}";

        client.Send(s);
    }

    /// <summary>
    /// Contains no await, so it runs synchronously and returns an already completed Task. Note must
    /// hold a valid URI before the call.
    /// </summary>
    public async Task Connect()
    {
        ConnectionStatus = ConnectionStatus.CONNECTING;

        // Note holds the endpoint URI. Each instance has its own socket; the previous one is
        // unhooked and closed first.
        if (client != null)
        {
            client.Opened -= OnOpen;
            client.Error -= OnError;
            client.Closed -= OnClose;
            client.MessageReceived -= OnMessageReceived;
            client.DataReceived -= OnDataReceived;
            client.Close();
        }

        client = new WebSocket4Net.WebSocket(Note, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);

        client.Opened += OnOpen;
        client.Error += OnError;
        client.Closed += OnClose;
        client.MessageReceived += OnMessageReceived;
        client.DataReceived += OnDataReceived;

        // Only exceptions Open throws directly are caught here; failures reported later arrive
        // through OnError and OnClose instead.
        try
        {
            client.Open();
        }
        catch (Exception ex)
        {
            AppendLog("OPEN ERROR :" + ex.Message);

            ConnectionStatus = ConnectionStatus.BROKEN;

            if (this.onConnectionStatusUpdated != null)
            {
                this.onConnectionStatusUpdated(this, ConnectionStatus);
            }

            // Starts the 5-second retry loop, so a failed open is retried without caller action.
            reconnect_timer.Enabled = true;
        }
    }

    /// <summary>
    /// Status is set to DISCONNECTED before Close so that OnClose recognises a deliberate close and
    /// does not restart the reconnect timer; reversing the order would cause unwanted reconnects.
    /// </summary>
    public async Task Disconnect()
    {
        ConnectionStatus = ConnectionStatus.DISCONNECTED;

        reconnect_timer.Enabled = false;

        if (client != null)
        {
            client.Close();
        }

        AppendLog("DISCONNECTED");
    }

    /// <summary>
    /// Stops retries, reports CONNECTED, then resubscribes every resource because a new socket
    /// carries no earlier subscriptions.
    /// </summary>
    private void OnOpen(object sender, EventArgs e)
    {
        AppendLog("CONNECTED");
        reconnect_timer.Enabled = false;
        ConnectionStatus = ConnectionStatus.CONNECTED;

        if (this.onConnectionStatusUpdated != null)
        {
            this.onConnectionStatusUpdated(this, ConnectionStatus);
        }

        foreach (Instrument resource in Resources)
        {
            resource.bidBook.asks.Clear();
            resource.bidBook.bids.Clear();

            Subscribe(resource.Name);
        }
    }

    private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        Decode_Message(e.Message);
    }

    /// <summary>
    /// Books are emptied so no stale prices survive the lost connection.
    /// </summary>
    private void OnClose(object sender, EventArgs e)
    {
        foreach (Instrument resource in Resources)
        {
            resource.bidBook.asks.Clear();
            resource.bidBook.bids.Clear();
        }

        AppendLog("CLOSED");
        reconnect_timer.Enabled = false;

        // For an unplanned close the status passes through BROKEN but ends as CONNECTING with the
        // timer running; handlers are told only the final value.
        if (!(ConnectionStatus == ConnectionStatus.DISCONNECTED))
        {
            ConnectionStatus = ConnectionStatus.BROKEN;
            reconnect_timer.Enabled = true;
            ConnectionStatus = ConnectionStatus.CONNECTING;
        }

        if (this.onConnectionStatusUpdated != null)
        {
            this.onConnectionStatusUpdated(this, ConnectionStatus);
        }
    }

    /// <summary>
    /// Only clears books and logs; status and reconnection are left to OnClose.
    /// </summary>
    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        foreach (Instrument resource in Resources)
        {
            resource.bidBook.asks.Clear();
            resource.bidBook.bids.Clear();
        }

        AppendLog("ERROR : " + e.Exception.Message);
    }

    /// <summary>
    /// Binary frames are treated as deflate-compressed text and decoded the same way as text
    /// frames.
    /// </summary>
    void OnDataReceived(object sender, DataReceivedEventArgs e)
    {
        string message = OnUnCompressReceived(e.Data);

        Decode_Message(message);
    }

    /// <summary>
    /// Every failure in parsing or applying the message is caught below, logged with the raw text,
    /// and not rethrown.
    /// </summary>
    void Decode_Message(String message)
    {
        try
        {
            JsonObject messageData = (JsonObject)JsonConvert.Import(message);

            // Any message with a "type" field is used only for logging and never reaches the quote
            // or book logic.
            if (messageData["type"] != null)
            {
                if (messageData["type"].ToString() == "error")
                {
                    AppendLog("MESSAGE :" + messageData["message"].ToString());

                    return;
                }

                // The check looks at the raw text, so an update containing "report" anywhere in
                // the message is not logged.
                if (messageData["type"].ToString() == "update" && !message.Contains("report"))
                {
                    JsonObject update = (JsonObject)messageData["update"];

                    AppendLog("UPDATE :" + update["msg"].ToString());
                }

                return;
            }

            if (messageData["update"] == null)
            {
                return;
            }

            JsonObject update_data = (JsonObject)messageData["update"];

            // A report sends one onQuoteReceived call per pqs entry, keyed by sequence_id; a price
            // that fails TryParse is passed as 0. Processing then continues to the message_type
            // check.
            if (update_data["msg"].ToString() == "report")
            {
                string market = update_data["sequence_id"].ToString();

                JsonArray pq = (JsonArray)messageData["pqs"];

                double _bid = 0f;
                double _offer = 0f;

                int p;

                for (p = 0; p < pq.Length; p++)
                {
                    JsonObject _pq = (JsonObject)pq[p];

                    double.TryParse(_pq["bid_price"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _bid);
                    
                    double.TryParse(_pq["offer_price"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _offer);

                    if (onQuoteReceived != null)
                    {
                        onQuoteReceived(this, market, _bid, _offer);
                    }
                }
            }

            if (messageData["message_type"] == null)
            {
                return;
            }

            Instrument rsource = Resources.FirstOrDefault(r => r.Name == update_data["symbol"].ToString());

            if (messageData["message_type"].ToString() != "SEND_ORDER_BOOK_UPDATE" && messageData["message_type"].ToString() != "UPDATE_ORDER_BOOK")
            {
                return;
            }

            JsonArray LadderDepth = (JsonArray)messageData["pqs"];

            if (LadderDepth == null)
            {
                return;
            }

            // The previous top of book is saved before each entry is applied, so only real changes
            // raise onOrderBookReceived.
            for (int j = 0; j < LadderDepth.Length; j++)
            {
                JsonObject _pq = (JsonObject)LadderDepth[j];

                double p1 = rsource.bidPrice;
                double p2 = rsource.bidSize;
                double q1 = rsource.askPrice;
                double q2 = rsource.askSize;

                JsonArray bids = _pq["BidLadder"] as JsonArray;

                JsonArray asks = _pq["OfferLadder"] as JsonArray;

                if (bids != null)
                {
                    for (int i = 0; i < bids.Length; i++)
                    {
                        JsonArray b = (JsonArray)bids[i];

                        // Each ladder level is a [price, size] pair of strings parsed with the
                        // invariant culture; its index i is the label. Side 0 is used for bids and
                        // 1 for asks, and asks are applied from the last index down.
                        Point2D l = new Point2D(double.Parse((string)b[0], CultureInfo.InvariantCulture), double.Parse((string)b[1], CultureInfo.InvariantCulture), i.ToString());

                        rsource.bidBook.Update(l, 0, rsource.tickSize);
                    }
                }

                if (asks != null)
                {
                    for (int i = asks.Length - 1; i >= 0; i--)
                    {
                        JsonArray b = (JsonArray)asks[i];

                        Point2D l = new Point2D(double.Parse((string)b[0], CultureInfo.InvariantCulture), double.Parse((string)b[1], CultureInfo.InvariantCulture), i.ToString());

                        rsource.bidBook.Update(l, 1, rsource.tickSize);
                    }
                }

                // With both sides present, index 0 of each side is taken as the best price; an
                // empty side is treated as a failed market and the socket is closed, which through
                // OnClose starts a reconnect.
                if (rsource.bidBook.asks.Count > 0 && rsource.bidBook.bids.Count > 0)
                {

                    rsource.askPrice = rsource.bidBook.asks[0].X;

                    rsource.askSize = rsource.bidBook.asks[0].Y;

                    rsource.bidPrice = rsource.bidBook.bids[0].X;

                    rsource.bidSize = rsource.bidBook.bids[0].Y;

                    rsource.bidTime = DateTime.Now;

                    rsource.askTime = DateTime.Now;
                }
                else
                {
                    AppendLog("MARKET FAIL :" + rsource.Name);

                    client.Close();
                }

                // An ask below the bid is also treated as bad data and forces a close and
                // reconnect.
                if (rsource.askPrice < rsource.bidPrice)
                {
                    AppendLog("CROSSED MARKET :" + (rsource.askPrice - rsource.bidPrice) + " on " + rsource.Name + StringTable.ye(-473074676));

                    client.Close();
                }

                // Uses a 1e-6 tolerance: a bid moving from 1.10000 to 1.10001 differs by 1e-5 and
                // raises the event, while a change of 1e-7 does not.
                if (Math.Abs(rsource.bidPrice - p1) > 0.000001 || Math.Abs(rsource.bidSize - p2) > 0.000001 || Math.Abs(rsource.askPrice - q1) > 0.000001 || Math.Abs(rsource.askSize - q2) > 0.000001)
                {
                    rsource.bidTime = DateTime.Now;
                    rsource.askTime = DateTime.Now;

                    if (this.onOrderBookReceived != null)
                    {
                        this.onOrderBookReceived(this, rsource);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppendLog("Decode msg failure :" + message);

            AppendLog(StringTable.ye(-473075629) + ex.StackTrace);
        }
    }

    /// <summary>
    /// Linear search returning the first name match; returns null when nothing matches or when
    /// Resources is null, because the exception is swallowed.
    /// </summary>
    public Instrument FindInstrument(String name)
    {
        try
        {
            foreach (Instrument resource in Resources)
            {
                if (resource.Name == name)
                {
                    return resource;
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// DeflateStream expects raw deflate data with no zlib or gzip header. Position must be reset
    /// to 0 before reading, because CopyTo leaves it at the end of the stream.
    /// </summary>
    string OnUnCompressReceived(byte[] value)
    {
        using (MemoryStream tmpStr = new MemoryStream())
        {
            using (MemoryStream ms = new MemoryStream(value))
            {
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    ds.CopyTo(tmpStr);

                    tmpStr.Position = 0;

                    using (StreamReader reader = new StreamReader(tmpStr))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads input from its current position. The deflate stream is closed before ToArray so the
    /// final compressed block is written out; MemoryStream.ToArray still works after the stream is
    /// closed.
    /// </summary>
    static byte[] CompressToStream(MemoryStream input)
    {
        using (MemoryStream cmpStream = new MemoryStream())
        {
            using (DeflateStream ds = new DeflateStream(cmpStream, CompressionMode.Compress))
            {
                input.CopyTo(ds);

                ds.Close();

                return cmpStream.ToArray();
            }
        }
    }

    public String BuildAuthToken()
    {
        // The string-table fragments, User and Password are joined in this order, hashed with
        // SignatureHelper.ComputeMd5Hex, and then wrapped with User around the hash, so the plain
        // password is not placed in the returned token.
        String data = StringTable.ye(-473081990) + User + StringTable.ye(-473063585) + Password;

        String encodedPassword = SignatureHelper.ComputeMd5Hex(data);

        String pp = StringTable.ye(-473082003) + User + StringTable.ye(-473082076) + encodedPassword + StringTable.ye(-473082093);

        return pp;
    }

    #region ClientBase

    /// <summary>
    /// Explicit ClientBase members delegate to the public members, so state is shared whichever
    /// interface a caller uses.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return this.Session; } set { this.Session = value; } }

    string ClientBase.Url { get { return this.Note; } set { this.Note = value; } }

    ConnectionStatus ClientBase.Status { get { return this.ConnectionStatus; } set { this.ConnectionStatus = value; } }

    ItemList ClientBase.Instruments { get { return this.Resources; } set { this.Resources = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.OnQuoteReceived += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.OnOrderBookReceived += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.Onconnectionstatusupdated += handler; }

    /// <summary>
    /// Both Connect and Disconnect finish synchronously, so these Tasks are already complete when
    /// returned.
    /// </summary>
    Task ClientBase.ConnectAsync() { return this.Connect(); }

    Task ClientBase.DisconnectAsync() { return this.Disconnect(); }

    #endregion
}
