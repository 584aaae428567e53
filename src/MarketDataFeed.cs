/*
 * Keeps level-2 order books for a configured set of instruments up to date from a WebSocket
 * market-data feed, and tells subscribers when the top of a book changes. Connect builds a socket
 * whose open, close, error and message events drive the class. OnOpen subscribes every instrument
 * in Settings. Text frames and deflate-compressed binary frames both go through
 * UpdateOrderbookData, which answers pings, applies bid and ask levels and recomputes best prices.
 * An unrequested close or a failed connect arms a five-second timer that calls Connect until a
 * socket opens, while Disconnect sets DISCONNECTED first so its own close does not arm it.
 * Settings must be assigned before the socket opens.
 */
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

internal sealed class MarketDataFeed : ClientBase
{
    public object SyncRoot = new object();
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }
    public string Label { get; set; }
    public int ReconnectCount { get; set; }
    public double LastUpdate { get; set; }
    public SessionQualifier Session;
    public ConnectionStatus Status { get; set; }
    public string LastRawMessage { get; set; }

    public ItemList Settings { get; set; }

    public List<string> LogEntries { get; set; }

    //-- handlers
    private QuoteHandler2 _OnConnectionChanged = null;
    private QuoteHandler _OnReceiveOrderbook = null;
    private OrderUpdatedHandler _OnError = null;
    /// <summary>
    /// _OnConnected holds the status-changed handlers, not only connect events; OnOpen, OnClosed
    /// and a failed Connect all call it with the current Status.
    /// </summary>
    private StatusChangedHandler _OnConnected = null;

    private System.Timers.Timer WebSocket4NetTimer;
    private WebSocket4Net.WebSocket ws;

    //--------------------------------------------------------------------------------
    //--  construction
    //--
    public MarketDataFeed(SessionQualifier sq, string apiKey, string secret)
        : this()
    {
        // this() has already run Initialize, so the key passed here overrides any key read from
        // the file.
        Session = sq;
        this.ApiKey = apiKey;
        this.ApiSecret = secret;
    }

    //
    // default constructor
    //
    public MarketDataFeed()
    {
        Initialize();
    }

    public void AddConnectionChanged(QuoteHandler2 handler)
    {
        _OnConnectionChanged += handler;
    }

    public void RemoveConnectionChanged(QuoteHandler2 handler)
    {
        _OnConnectionChanged -= handler;
    }

    public void AddOrderBookChanged(QuoteHandler handler)
    {
        _OnReceiveOrderbook += handler;
    }

    public void RemoveOrderBookChanged(QuoteHandler handler)
    {
        _OnReceiveOrderbook -= handler;
    }

    public void AddErrorRaised(OrderUpdatedHandler handler)
    {
        _OnError += handler;
    }

    public void RemoveErrorRaised(OrderUpdatedHandler handler)
    {
        _OnError -= handler;
    }

    public void AddStatusChanged(StatusChangedHandler handler)
    {
        _OnConnected += handler;
    }

    public void RemoveStatusChanged(StatusChangedHandler handler)
    {
        _OnConnected -= handler;
    }

    public void Initialize()
    {
        // Status starts as DISCONNECTED, and OnClosed reads that value to decide not to reconnect.
        Status = ConnectionStatus.DISCONNECTED;
        // Reconnect timer: 5000 ms with AutoReset, so once enabled it calls Connect every five
        // seconds until OnOpen or Disconnect turns it off.
        WebSocket4NetTimer = new System.Timers.Timer(5000);
        WebSocket4NetTimer.AutoReset = true;
        WebSocket4NetTimer.Elapsed += OnReconnectTimer;
        WebSocket4NetTimer.Enabled = false;

        // Config.Address is given a setting name and a wss address; the Endpoint it returns is
        // what Connect opens and what ClientBase.Url exposes.
        Endpoint = Config.Address("MarketDataFeed.Endpoint", "wss://api.huobi.pro/ws");

        // The key file is looked up beside the executing assembly; if the file is missing, ApiKey
        // keeps its current value.
        string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "/APIKeys.txt";
        bool exists = File.Exists(path);
        if (exists == true)
        {
            string[] lines = File.ReadAllLines(path);

            bool exists2 = lines.Any(x => x.Contains("HUOBI_API_KEY"));
            if (exists2 == true)
            {
                // Takes the first line containing the marker and keeps the text between the first
                // and second '='; for a matching line of the form marker=abc, ApiKey becomes abc.
                // A matching line without '=' makes the index throw out of Initialize.
                string key = (lines.FirstOrDefault(x => x.Contains("HUOBI_API_KEY")).Split('='))[1];
                ApiKey = key;
            }
        }
    }

    public void OnReconnectTimer(object sender, ElapsedEventArgs e)
    {
        // The Task from Connect is not awaited; since Connect has no await, its socket replacement
        // and Open run on the timer thread.
        Connect();
    }

    public void Log(string s)
    {
        try
        {
            string dt = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
            // Inserting at index 0 keeps the newest entry first; while LogEntries is null the
            // insert throws, the catch swallows it and the entry is lost.
            LogEntries.Insert(0, dt + ": " + s);
        }
        catch (Exception)
        {
        }
    }

    private void OnOpen(object sender, EventArgs e)
    {
        Log("On Open");

        // The socket is up, so the reconnect timer stops before subscriptions are sent.
        WebSocket4NetTimer.Enabled = false;

        Status = ConnectionStatus.CONNECTED;
        if (_OnConnected != null)
            _OnConnected(this, Status);

        // Every open clears each book and resubscribes each instrument, so a reconnect restores
        // the same channels without mixing in levels from the earlier connection.
        foreach (Instrument cp in Settings)
        {
            cp.bidBook.AskOrders.Clear();
            cp.bidBook.BidOrders.Clear();
            Subscribe(cp.Name);
        }
    }

    private void Ws_MessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
        // Text frames carry plain JSON and take the same parsing path as decompressed binary
        // frames.
        UpdateOrderbookData(e.Message);
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Books are emptied on close so stale levels are not kept while disconnected.
        foreach (Instrument cp in Settings)
        {
            cp.bidBook.AskOrders.Clear();
            cp.bidBook.BidOrders.Clear();
        }

        Log("on Closed");
        WebSocket4NetTimer.Enabled = false;
        // Only an unrequested close reconnects: Disconnect sets DISCONNECTED before closing, so
        // that path leaves the timer off. Otherwise BROKEN is held only briefly and handlers are
        // told CONNECTING.
        if (Status != ConnectionStatus.DISCONNECTED)
        {
            Status = ConnectionStatus.BROKEN;
            WebSocket4NetTimer.Enabled = true;
            Status = ConnectionStatus.CONNECTING;
        }

        if (_OnConnected != null)
            _OnConnected(this, Status);
    }

    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs errorEvent)
    {
        foreach (Instrument cp in Settings)
        {
            cp.bidBook.AskOrders.Clear();
            cp.bidBook.BidOrders.Clear();
        }

        // OnError clears books and logs but changes neither Status nor the timer; reconnection is
        // left to OnClosed or to a failed Open.
        Log("" + errorEvent.Exception.Message);
    }

    public async Task Connect()
    {
        Status = ConnectionStatus.CONNECTING;
        // Handlers are detached before the old socket is closed, so its Closed event cannot reach
        // OnClosed and re-arm the timer for a socket that has already been replaced.
        if (ws != null)
        {
            ws.Opened -= OnOpen;
            ws.Error -= OnError;
            ws.Closed -= OnClosed;
            ws.MessageReceived -= Ws_MessageReceived;
            ws.DataReceived -= Ws_DataReceived;
            ws.Close();
        }

        // Each call creates a new socket and replaces this instance's one, so Send and Close
        // always act on the most recent connection.
        var websocket = new WebSocket4Net.WebSocket(Endpoint, string.Empty, null, null, string.Empty, string.Empty, WebSocket4Net.WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls |
                             System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);
        ws = websocket;
        ws.Opened += OnOpen;
        ws.Error += OnError;
        ws.Closed += OnClosed;
        ws.MessageReceived += Ws_MessageReceived;
        ws.DataReceived += Ws_DataReceived;

        try
        {
            // An exception from Open is caught below; it marks the feed BROKEN, notifies handlers
            // and arms the timer so Connect is retried in five seconds.
            ws.Open();
        }
        catch (Exception ex)
        {
            Log("No Connection " + ex.Message);

            Status = ConnectionStatus.BROKEN;
            if (_OnConnected != null)
                _OnConnected(this, Status);

            WebSocket4NetTimer.Enabled = true;
        }
    }

    private void Ws_DataReceived(object sender, WebSocket4Net.DataReceivedEventArgs e)
    {
        // Binary frames are raw deflate data (DeflateStream, no gzip header) and are inflated to
        // text before parsing.
        string json = Decompress(e.Data);
        UpdateOrderbookData(json);
    }

    private void UpdateOrderbookData(string json)
    {
        {
            try
            {
                // The cast expects each frame to be a JSON object; anything else throws and is
                // logged by the catch at the end.
                JsonObject j = (JsonObject)JsonConvert.Import(json);

                // Control messages are recognised by a key and values taken from StringTable: a
                // ping is answered by echoing its value in a pong object, and a subscription
                // acknowledgement is only logged.
                if (j[StringTable.ye(-473074179)] != null)
                {
                    if (j[StringTable.ye(-473074179)].ToString() == StringTable.ye(-473042889))
                    {
                        Log("ping received: " + j["ping"].ToString());
                        ws.Send("{\"pong\":" + j["ping"].ToString() + "}");
                        return;
                    }
                    if (j[StringTable.ye(-473074179)].ToString() == StringTable.ye(-473082193))
                    {
                        Log("Subscription confirmed: " + j["subbed"].ToString());
                        return;
                    }
                }
                // Frames whose status is missing or not "ok" are dropped without logging.
                if (j["status"] == null)
                {
                    return;
                }
                if (j["status"].ToString() != "ok")
                {
                    return;
                }

                JsonArray message = (JsonArray)j["data"];
                if (message == null)
                    return;

                for (int i = 0; i < message.Length; i++)
                {
                    JsonObject cur = (JsonObject)message[i];

                    // Each data entry is compared with every instrument's Name, so duplicate names
                    // in Settings all receive the update.
                    string Name = cur["symbol"].ToString();

                    foreach (Instrument cp in Settings)
                    {
                        if (cp.Name == Name)
                        {
                            // Top-of-book values are saved first so that only real changes raise
                            // the orderbook event; oldBTCUSD holds the ask size and oldLTCUSD the
                            // bid size.
                            double oldBid = cp.bidPrice;
                            double oldAsk = cp.askPrice;
                            double oldBTCUSD = cp.askSize;
                            double oldLTCUSD = cp.bidSize;

                            JsonArray bisd = cur["bids"] as JsonArray;
                            JsonArray asks = cur["asks"] as JsonArray;

                            if (bisd != null)
                            {
                                for (int j1 = 0; j1 < bisd.Length; j1++)
                                {
                                    JsonArray n = (JsonArray)bisd[j1];

                                    // Prices and sizes arrive as strings and are parsed with the
                                    // invariant culture; a parse failure falls into the catch below
                                    // and drops the rest of the frame.
                                    Point2D o = new Point2D(double.Parse((string)n[0], CultureInfo.InvariantCulture), double.Parse((string)n[1], CultureInfo.InvariantCulture), j1.ToString());
                                    // Bids are added as side 0 in the order received, each
                                    // labelled with its index in the array.
                                    cp.bidBook.AddOrder(o, 0, cp.tickSize);
                                }
                            }

                            if (asks != null)
                            {
                                // Asks are walked from last to first and added as side 1; the
                                // label still gives the position in the received array.
                                for (int j1 = asks.Length - 1; j1 >= 0; j1--)
                                {
                                    JsonArray n = (JsonArray)asks[j1];

                                    Point2D o = new Point2D(double.Parse((string)n[0], CultureInfo.InvariantCulture), double.Parse((string)n[1], CultureInfo.InvariantCulture), j1.ToString());
                                    cp.bidBook.AddOrder(o, 1, cp.tickSize);
                                }
                            }

                            //do this after adding orders
                            if (cp.bidBook.AskOrders.Count > 0 && cp.bidBook.BidOrders.Count > 0)
                            {
                                // Best bid and ask, with their sizes, are read from index 0 of
                                // each side after AddOrder has applied the new levels.
                                cp.bidPrice = cp.bidBook.BidOrders[0].X;
                                cp.askPrice = cp.bidBook.AskOrders[0].X;

                                cp.bidSize = cp.bidBook.BidOrders[0].Y;
                                cp.askSize = cp.bidBook.AskOrders[0].Y;

                                cp.bidTime = DateTime.Now;
                                cp.askTime = DateTime.Now;
                            }
                            else
                            {
                                // An empty side closes the socket, which goes through OnClosed and
                                // reconnects; prices keep their previous values and the checks
                                // below still run with them.
                                Log("Invalid orderbook removing socket " + cp.Name);
                                ws.Close();
                            }


                            // A crossed book, for example a bid of 101 against an ask of 100
                            // (logged as a difference of -1), also closes the socket to force a
                            // reconnect and resubscribe.
                            if (cp.bidPrice > cp.askPrice)
                            {
                                Log("Invalid orderbook difference: " + (cp.askPrice - cp.bidPrice) + "  " + cp.Name + StringTable.ye(-473074676));
                                ws.Close();
                            }


                            // Changes under 0.000001 are ignored: a bid moving from 100.0 to
                            // 100.0000005 differs by 5e-7 and raises no event, while a size change
                            // from 2 to 2.5 does.
                            if (Math.Abs(cp.bidPrice - oldBid) > 0.000001 || Math.Abs(cp.askPrice - oldAsk) > 0.000001 ||
                              Math.Abs(cp.askSize - oldBTCUSD) > 0.000001 || Math.Abs(cp.bidSize - oldLTCUSD) > 0.000001)
                            {
                                cp.bidTime = DateTime.Now;
                                cp.askTime = DateTime.Now;
                                if (_OnReceiveOrderbook != null)
                                    _OnReceiveOrderbook(this, cp);
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Any parse or cast failure logs the whole frame and the stack trace and skips the
                // rest of the frame, including instruments not yet reached.
                Log("exception parsing: " + json);

                Log("exception parsing: " + x.StackTrace);

            };

        }


    }

    public async Task Disconnect()
    {
        // Status is set before Close so that the resulting OnClosed sees DISCONNECTED and does not
        // re-arm the timer.
        Status = ConnectionStatus.DISCONNECTED;
        WebSocket4NetTimer.Enabled = false;

        if (ws != null)
            ws.Close();

        Log("Disconnect");
    }

    public Instrument FindInstrument(string symbol)
    {
        try
        {
            // Linear search returning the first instrument whose Name matches exactly; a null
            // Settings throws inside the try and yields null.
            foreach (Instrument cp in Settings)
            {
                if (cp.Name == symbol)
                    return cp;
            }
        }
        catch (Exception)
        {

        }

        return null;
    }

    private string Decompress(byte[] ms)
    {
        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (MemoryStream ps = new MemoryStream(ms))
            {
                using (DeflateStream gzip = new DeflateStream(ps, CompressionMode.Decompress, true))
                    gzip.CopyTo(memoryStream);
                // Inflated bytes are copied into memoryStream, whose position is reset so that
                // StreamReader, with its default UTF-8 decoding, reads from the start.
                memoryStream.Position = 0;
                using (StreamReader reader = new StreamReader(memoryStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    private static byte[] Compress(MemoryStream data)
    {
        using (MemoryStream compressedStream = new MemoryStream())
        {
            // Raw deflate of data from its current position; the compressor is closed before
            // ToArray so its final block is flushed into the result.
            using (DeflateStream compressor = new DeflateStream(compressedStream, CompressionMode.Compress))
            {
                data.CopyTo(compressor);
                compressor.Close();
                return compressedStream.ToArray();
            }
        }
    }

    public string BuildSignature()
    {

        // The signature input joins a StringTable prefix, ApiKey and ApiSecret in that order and
        // is passed to SignatureHelper.ComputeMd5Hex; the returned login string carries ApiKey and
        // that signature but not the secret.
        string swS = StringTable.ye(-473081990) + ApiKey + "" + ApiSecret;
        string swB64Signature = SignatureHelper.ComputeMd5Hex(swS);

        string swBeginLogin = StringTable.ye(-473082003) + ApiKey + "\", \"Signature\":\"" + swB64Signature + "\"}";

        return swBeginLogin;
    }

    /// <summary>
    /// Does nothing for an unknown market. The name used here is what RefreshInstrument later
    /// puts in the unsubscribe channel.
    /// </summary>
    public void Subscribe(string market)
    {
        Instrument cp = FindInstrument(market);
        if (cp == null)
            return;

        cp.bidBook.AskOrders.Clear();
        cp.bidBook.BidOrders.Clear();

        cp.description = "Subscription sent for " + cp.Name;

        // The channel is market.<Name>.depth.step0 with a fixed id, so every subscription shares
        // the id alert0.
        string sub = "{\"sub\":\"market." + cp.Name + ".depth.step0\",\"id\":\"alert0\"}";
        ws.Send(sub);

        return;
    }

    public void RefreshInstrument(string market)
    {
        Instrument cp = FindInstrument(market);
        if (cp == null)
            return;

        cp.bidBook.AskOrders.Clear();
        cp.bidBook.BidOrders.Clear();

        // Clears the book and sends an unsub for the same channel Subscribe used; it sends no new
        // subscription.
        string sub = "{" + "\"unsub\":\"market." + cp.Name + ".depth.step0\",\"id\":\"alert0\"" + "}";
        ws.Send(sub);

        return;
    }

    #region ClientBase
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }
    string ClientBase.Url { get { return Endpoint; } set { Endpoint = value; } }
    ItemList ClientBase.Instruments { get { return Settings; } set { Settings = value; } }
    /// <summary>
    /// AddQuoteHandler registers with _OnConnectionChanged, AddInstrumentHandler with the orderbook
    /// event and AddStatusHandler with the status-changed list.
    /// </summary>
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { AddConnectionChanged(handler); }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { AddOrderBookChanged(handler); }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { AddStatusChanged(handler); }
    /// <summary>
    /// These return the tasks of Connect and Disconnect, which complete synchronously because
    /// neither awaits anything.
    /// </summary>
    Task ClientBase.ConnectAsync() { return Connect(); }
    Task ClientBase.DisconnectAsync() { return Disconnect(); }
    #endregion
}
