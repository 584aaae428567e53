/*
 * Keeps a WebSocket quote-feed connection and turns its messages into order-book and price
 * updates. Init, reached through ClientBase.ConnectAsync, builds a socket for Endpoint and
 * attaches the handlers; when the socket opens, the client reports CONNECTED and re-subscribes
 * every instrument in Options. Text frames and binary frames both reach OnMessageA, which answers
 * pings, rebuilds the matching instrument's bid and ask lists and raises SymbolChanged when the
 * top of the book moves. "L2OutProportion" packets instead raise PriceUpdated. A close while
 * Status is not DISCONNECTED arms the five-second retry timer that calls Init again, and
 * InitFromWS sets DISCONNECTED first so its close does not retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.IO;

sealed class QuoteFeedClient2:ClientBase
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string endpoint;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string username;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string password;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string label;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    int retryCount;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    double latency;

    public object SyncRoot;

    public FXCommonObjects.SessionQualifier Session;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    FXCommonObjects.ConnectionStatus status;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string statusText;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    ItemList options;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    List<string> symbols;  
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    QuoteHandler2 priceUpdated;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    QuoteHandler symbolChanged;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    OrderUpdatedHandler notified;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    StatusChangedHandler statusChanged;

    System.Timers.Timer retryTimer;

    /// <summary>
    /// Each instance owns the socket most recently created by Init; Send and Close act on it.
    /// </summary>
    WebSocket4Net.WebSocket webSocket;

    DateTime epoch;

    ulong lastTimestamp;

    /// <summary>
    /// The chained this() runs first, so SyncRoot and the retry timer exist and Endpoint is cleared
    /// before the session and credentials are stored. Endpoint still has to be set before Init.
    /// </summary>
    public QuoteFeedClient2(FXCommonObjects.SessionQualifier session, string username, string password)
        :this()
    {
        Session = session;
        Username = username;
        Password = password;
    }

    public QuoteFeedClient2()
    {
        SyncRoot=new object();

        priceUpdated = null;
        symbolChanged=null;
        notified=null;
        statusChanged=null;
        retryTimer=null;            

        // Start of the Unix epoch, used by Timestamp. DateTime subtraction ignores Kind, so
        // subtracting it from UtcNow gives milliseconds since the epoch in UTC.
        epoch = new DateTime(1970, 1, 1);
        lastTimestamp = 0;
        InitializeTimer();
    }

    public string Endpoint
    {
        get { return endpoint; }
        set { endpoint = value; }
    }

    public string Username
    {
        get { return username; }
        set { username = value; }
    }

    public string Password
    {
        get { return password; }
        set { password = value; }
    }

    public string Label
    {
        get { return label; }
        set { label = value; }
    }

    public int RetryCount
    {
        get { return retryCount; }
        set { retryCount = value; }
    }

    public double Latency
    {
        get { return latency; }
        set { latency = value; }
    }

    /// <summary>
    /// Setting Status does not raise StatusChanged. Each handler that changes it invokes
    /// statusChanged itself, after the final value is set.
    /// </summary>
    public FXCommonObjects.ConnectionStatus Status
    {
        set { status = value; }
        get { return status; }
    }

    public string StatusText2()
    {
        return statusText; 
    }
    
    public void StatusText2(string value)
    {
        statusText = value; 
    }

    public ItemList Options
    {
        get { return options; }
        set { options = value; }
    }

    public List<string> Symbols
    {
        get { return symbols; }
        set { symbols = value; }
    }

    /// <summary>
    /// Each accessor adds or removes the handler with a lock-free loop. It builds a new delegate
    /// from the value it last read and installs it only if the field still holds that value. If
    /// another thread changed the field in between, CompareExchange returns the newer delegate and
    /// the loop retries from it.
    /// </summary>
    public event QuoteHandler2 PriceUpdated
    {
        add
        {
            QuoteHandler2 external = priceUpdated;
            QuoteHandler2 managed;
            do
            {
                managed = external;
                QuoteHandler2 tmp = (QuoteHandler2)Delegate.Combine(managed, value);
                // When the field still equals managed, the swap succeeds and the returned value
                // equals managed, which ends the loop. Otherwise external holds the other thread's
                // delegate for the next attempt.
                external = System.Threading.Interlocked.CompareExchange(ref priceUpdated, tmp, managed);
            } while (external != managed);
        }
        remove
        {
            QuoteHandler2 external = priceUpdated;
            QuoteHandler2 managed;
            do
            {
                managed = external;
                QuoteHandler2 tmp = (QuoteHandler2)Delegate.Remove(managed, value);
                external = System.Threading.Interlocked.CompareExchange(ref priceUpdated, tmp, managed);
            }
            while (external != managed);
        }
    }

    /// <summary>
    /// Same compare-and-swap pattern as PriceUpdated, applied to the symbolChanged field.
    /// </summary>
    public event QuoteHandler SymbolChanged
    {
        add
        {
            QuoteHandler external = symbolChanged;
            QuoteHandler managed;
            do
            {
                managed = external;
                QuoteHandler tmp = (QuoteHandler)Delegate.Combine(managed, value);
                external = System.Threading.Interlocked.CompareExchange(ref symbolChanged, tmp, managed);
            } while (external != managed);
        }
        remove
        {
            QuoteHandler external = symbolChanged;
            QuoteHandler managed;
            do
            {
                managed = external;
                QuoteHandler tmp = (QuoteHandler)Delegate.Remove(managed, value);
                external = System.Threading.Interlocked.CompareExchange(ref symbolChanged, tmp, managed);
            }
            while (external != managed);
        }
    }

    /// <summary>
    /// Same compare-and-swap pattern, applied to the notified field.
    /// </summary>
    public event OrderUpdatedHandler Notified
    {
        add
        {
            OrderUpdatedHandler external = notified;
            OrderUpdatedHandler managed;
            do
            {
                managed = external;
                OrderUpdatedHandler tmp = (OrderUpdatedHandler)Delegate.Combine(managed, value);
                external = System.Threading.Interlocked.CompareExchange(ref notified, tmp, managed);
            } while (external != managed);
        }
        remove
        {
            OrderUpdatedHandler external = notified;
            OrderUpdatedHandler managed;
            do
            {
                managed = external;
                OrderUpdatedHandler  tmp = (OrderUpdatedHandler)Delegate.Remove(managed, value);
                external = System.Threading.Interlocked.CompareExchange(ref notified, tmp, managed);
            }
            while (external != managed);
        }
    }

    /// <summary>
    /// Same compare-and-swap pattern, applied to the statusChanged field.
    /// </summary>
    public event StatusChangedHandler StatusChanged
    {
        add
        {
            StatusChangedHandler external = statusChanged;
            StatusChangedHandler managed;
            do
            {
                managed = external;
                StatusChangedHandler tmp = (StatusChangedHandler)Delegate.Combine(managed, value);
                external = System.Threading.Interlocked.CompareExchange(ref statusChanged, tmp, managed);
            } while (external != managed);
        }
        remove
        {
            StatusChangedHandler external = statusChanged;
            StatusChangedHandler managed;
            do
            {
                managed = external;
                StatusChangedHandler tmp = (StatusChangedHandler)Delegate.Remove(managed, value);
                external = System.Threading.Interlocked.CompareExchange(ref statusChanged, tmp, managed);
            }
            while (external != managed);
        }
    }

    public string Timestamp()
    {
        // The cast to ulong truncates fractional milliseconds. For example, 1.5 seconds after the
        // epoch gives 1500, which is sent as the "timestamp" of subscribe messages.
        lastTimestamp = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
        return string.Format("{0}", lastTimestamp);
    }

    public void Timestamp(string value)
    {
        //do nothing
    }

    public void InitializeTimer()
    {
        // Each call replaces retryTimer with a new disabled timer and clears Endpoint through
        // CreateSubSystemObjects, so Endpoint has to be set after construction.
        Status= FXCommonObjects.ConnectionStatus.DISCONNECTED;

        retryTimer = new System.Timers.Timer();

        // AutoReset with a 5000 ms interval fires every five seconds until something disables the
        // timer. It starts disabled, so retries begin only after a failed Open or a Closed event
        // arms it.
        retryTimer.Interval = 5000;
        retryTimer.AutoReset = true;
        retryTimer.Elapsed += OnRetryTimerElapsed;
        retryTimer.Enabled = false;

        CreateSubSystemObjects();
    }

    /// <summary>
    /// Every tick calls Init again, until the Opened handler turns the timer off.
    /// </summary>
    public void OnRetryTimerElapsed(object source, System.Timers.ElapsedEventArgs e)
    {
        Init();
    }

    public void WriteLog(string message)
    {
        try
        {
            string time = DateTime.Now.ToString("hh:mm:ss");
            StatusText2().Insert(0, time + ":" + message);
        }
        catch (System.Exception) { }
    }

    void CreateSubSystemObjects()
    {
        Endpoint = "";
    }
    
    
    /// <summary>
    /// Disabling the timer first stops later ticks from calling Init and replacing the socket that
    /// just opened. Options must be non-null, because the foreach enumerates it.
    /// </summary>
    void InitWebSocketOpened(object sender, EventArgs e)
    {
        WriteLog("OnWebSocketOpened!");
        retryTimer.Enabled = false;
        Status = FXCommonObjects.ConnectionStatus.CONNECTED;

        if (statusChanged != null)
        {
            statusChanged(this, Status);
        }

        // Each instrument's book is cleared before it is re-subscribed. This handler sleeps one
        // second per instrument, and SubscribeSymbol sleeps one more, so three instruments hold
        // this handler for about six seconds.
        foreach (Instrument b in Options)
        {
            b.bidBook.Bids.Clear();
            b.bidBook.Asks.Clear();
            System.Threading.Thread.Sleep(1000);
            SubscribeSymbol(b.Name);
        }

    }

    void InitWebSocketMsg(object sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
        // Text frames go straight to the shared message parser.
        OnMessageA(e.Message);
    }

    /// <summary>
    /// Both order-book sides of every instrument are emptied, so no stale prices remain while the
    /// client is disconnected.
    /// </summary>
    void InitWebSocketClosed(object sender, EventArgs e)
    {
        foreach (Instrument b in Options)
        {
            b.bidBook.Bids.Clear();
            b.bidBook.Asks.Clear();
        }

        WriteLog("WebSocket connection closed");
        retryTimer.Enabled = false;
        // A close that InitFromWS did not request arms the retry timer. Status passes through
        // BROKEN to CONNECTING, and listeners see only CONNECTING, because the event is raised
        // afterwards. After InitFromWS, Status is DISCONNECTED, so the timer stays off and
        // listeners receive DISCONNECTED.
        if (Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            Status = FXCommonObjects.ConnectionStatus.BROKEN;
            retryTimer.Enabled = true;
            Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        }

        if (statusChanged != null)
        {
            statusChanged(this, Status);
        }
    }

    /// <summary>
    /// Only the books are cleared here. Status and the retry timer are left to the Closed handler
    /// or to the catch in Init.
    /// </summary>
    void InitWebSocketError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        foreach (Instrument b in Options)
        {
            b.bidBook.Bids.Clear();
            b.bidBook.Asks.Clear();
        }

        WriteLog("WebSocket error! :"+e.Exception.Message);
    }


    public async Task Init()
    {
        Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        // The old socket's handlers are detached before it is closed, so its Closed event cannot
        // arm the retry timer or change Status for the new connection. Removing a freshly created
        // delegate works because delegate equality compares target and method.
        if (webSocket != null)
        {
            webSocket.Opened -= new EventHandler(InitWebSocketOpened);
            webSocket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(InitWebSocketError);
            webSocket.Closed -= new EventHandler(InitWebSocketClosed);
            webSocket.MessageReceived -= new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(InitWebSocketMsg);
            webSocket.DataReceived -= new EventHandler<WebSocket4Net.DataReceivedEventArgs>(InitWebSocketData);
            webSocket.Close();
        }
        // The socket uses the RFC 6455 handshake and TLS 1.2, and the other optional arguments are
        // left empty or null.
        webSocket = new WebSocket4Net.WebSocket(Endpoint, string.Empty, null, null, string.Empty, string.Empty,
                                  WebSocket4Net.WebSocketVersion.Rfc6455 , null, System.Security.Authentication.SslProtocols.Tls12 );


        webSocket.Opened += new EventHandler(InitWebSocketOpened);
        webSocket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(InitWebSocketError);
        webSocket.Closed += new EventHandler(InitWebSocketClosed);
        webSocket.MessageReceived += new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(InitWebSocketMsg);
        webSocket.DataReceived += new EventHandler<WebSocket4Net.DataReceivedEventArgs>(InitWebSocketData);

        // This catch handles only exceptions thrown by the Open call itself. A connection that
        // fails later is reported through the Error and Closed handlers.
        try
        {
            webSocket.Open();
        }
        catch (Exception e)
        {
            var ex = e;
            
            WriteLog("webSocket.Open() exception:" + ex.Message);


            // The failure is reported as BROKEN and the timer is armed, so OnRetryTimerElapsed
            // calls Init again after five seconds.
            Status = FXCommonObjects.ConnectionStatus.BROKEN;

            if (statusChanged != null)
            {
                statusChanged(this, Status);
            }
            retryTimer.Enabled = true;
        }
    }

    string DecompressMessage(byte[] MessageData)
    {
        // Inflates raw deflate data into memory and reads the result back as UTF-8 text.
        using (MemoryStream inputStream = new MemoryStream())
        {
            using (MemoryStream outputAllInputs = new MemoryStream(MessageData))
            {
                using (var defs = new System.IO.Compression.DeflateStream(outputAllInputs, System.IO.Compression.CompressionMode.Decompress))
                {
                    defs.CopyTo(inputStream);
                    // CopyTo leaves the stream positioned at its end. Without rewinding, ReadToEnd
                    // would return an empty string.
                    inputStream.Position = 0;

                    using (var reader = new StreamReader(inputStream, System.Text.Encoding.UTF8))
                    {
                        var fileContents = reader.ReadToEnd();
                        return fileContents;
                    }
                }
            }
        }
    }

    void InitWebSocketData(object sender, WebSocket4Net.DataReceivedEventArgs e)
    {
        // Binary frames are turned into text by GzipCodec2.DecompressToString and then parsed
        // exactly like text frames.
        string s = GzipCodec2.DecompressToString(e.Data);
        OnMessageA(s);
    }

    void OnMessageA(string message)
    {
        try
        {
            // A message that is not a JSON object fails this cast. Like every other exception in
            // this method, it is caught below and logged.
            var json = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(message);

            // The pong echoes the ping's data value as written by its ToString. For example,
            // {"name":"ping","data":123} is answered with {"name":"pong","data":123}.
            if (json["name"] != null && json["name"].ToString() == "ping")
            {
                var pong = "{\"name\":\"pong\",\"data\":"+json["data"]+"}";
                webSocket.Send(pong);
                return;
            }

            // Only the reject values "invalid" and "invalidjson" end processing here. Any other
            // reject value falls through to the data checks.
            if (json["reject"] != null)
            {
                if(json["reject"].ToString() == "invalid")
                {
                    WriteLog("invalid request:"+ json["message"]);
                    return;
                }
                
                if (json["reject"].ToString() == "invalidjson")
                {
                    WriteLog("invalidjson request:" + json["message"]);
                    return;
                }

            }

            // A message is processed further only when it has a data object with a topic and a
            // non-empty bids array. The first element of that array, prop, carries all values read
            // below.
            if (json["data"] == null)
                return;

            var response = (Jayrock.Json.JsonObject)json["data"];
            
            if (response["topic"] == null)
                return;

            var bids = (Jayrock.Json.JsonArray)response["bids"]; 
            
            if (bids==null)
                return;

            if (bids.Length == 0)
                return;

            var prop = (Jayrock.Json.JsonObject)bids[0];
            
            // A missing my_packet_type makes ToString throw, and the message ends up in the catch.
            var my_packet_type = ((Jayrock.Json.JsonObject)json["data"])["my_packet_type"].ToString();
            // For this packet type the topic is passed to PriceUpdated as the first string,
            // together with the values under keys "3" and "2" of prop. A value that fails TryParse
            // is passed as 0.0. No order book is touched.
            if (my_packet_type == "L2OutProportion")
            {
                var LiquidityProviderName = ((Jayrock.Json.JsonObject)json["data"])["topic"].ToString();

                var KeyAskBidLowHigh1 = 0.0;
                var KeyAskBidLowHigh2 = 0.0;

                double.TryParse(prop["3"].ToString(), out KeyAskBidLowHigh1);
                double.TryParse(prop["2"].ToString(), out KeyAskBidLowHigh2);

                if (priceUpdated != null)
                {
                    priceUpdated(this, LiquidityProviderName, KeyAskBidLowHigh1, KeyAskBidLowHigh2);
                }

                return;
            }

            // Only the first instrument whose Name equals the topic is updated, and the method
            // then returns. A topic that matches no instrument is ignored.
            foreach (Instrument b in this.Options)
            {
                if (b.Name == ((Jayrock.Json.JsonObject)json["data"])["topic"].ToString())
                {
                    // The previous top-of-book values are kept so that a change can be detected
                    // after the rebuild.
                    var OldAskBidLowHigh1 = b.bidPrice;
                    var OldAskBidLowHigh2 = b.askPrice;
                    var OldAskBidLowHigh3 = b.askSize;
                    var OldAskBidLowHigh4 = b.bidSize;

                    // The "as" casts give null for missing lists, which leaves that side of the
                    // book empty.
                    var bids1 = prop["bid_list"] as Jayrock.Json.JsonArray;
                    var asks1 = prop["ask_list"] as Jayrock.Json.JsonArray;

                    b.bidBook.Bids.Clear();
                    b.bidBook.Asks.Clear();

                    if (bids1 != null)
                    {
                        for (int i = 0; i < bids1.Length; i++)
                        {
                            var b1 = (Jayrock.Json.JsonArray)bids1[i];

                            // Each level is a [price, size] pair stored as X and Y, with its
                            // position as the label. Entry 0 of each list is later read as the top
                            // of the book.
                            var bid = new Point2D(double.Parse(b1[0].ToString()), double.Parse(b1[1].ToString()), i.ToString());

                            b.bidBook.Bids.Add(bid);
                        }
                    }

                    if (asks1 != null)
                    {
                        for (int i = 0; i < asks1.Length; i++)
                        {
                            var b1 = (Jayrock.Json.JsonArray)asks1[i];

                            var ask = new Point2D(double.Parse(b1[0].ToString()), double.Parse(b1[1].ToString()), i.ToString());

                            b.bidBook.Asks.Add(ask);
                        }
                    }

                    // The top of the book is taken only when both sides have levels. For example,
                    // with asks [[1.1002,5]] and bids [[1.1000,3]], askPrice is 1.1002 and
                    // bidPrice is 1.1000. If either side is empty, the old prices stay and an
                    // error is logged.
                    if (b.bidBook.Asks.Count > 0 && b.bidBook.Bids.Count > 0)
                    {
                        b.askPrice = b.bidBook.Asks[0].X;
                        b.askSize = b.bidBook.Asks[0].Y;
                        b.bidPrice = b.bidBook.Bids[0].X;
                        b.bidSize = b.bidBook.Bids[0].Y;
                         b.bidTime = DateTime.Now;
                         b.askTime = DateTime.Now;
                    }
                    else
                    {
                        WriteLog("error : null order book on receive! Board: " + b.Name);
                    }

                    // A crossed book closes the socket. For example, ask 1.0999 and bid 1.1000 log
                    // a spread of about -0.0001. The Closed handler then reconnects through the
                    // retry timer, because Status is not DISCONNECTED.
                    if (b.askPrice < b.bidPrice)
                    {
                        WriteLog("error : internal market spread:" + (b.askPrice - b.bidPrice) +"  Market:"+b.Name);
                        webSocket.Close();
                    }

                    // SymbolChanged fires when any of the four values moves by more than 1e-06. A
                    // bid going from 1.1000 to 1.1000005 raises nothing, while a move to 1.1001
                    // raises the event and refreshes both times.
                    if (Math.Abs(b.bidPrice - OldAskBidLowHigh1) > 1e-06 || Math.Abs(b.askPrice - OldAskBidLowHigh2) > 1e-06 || Math.Abs(b.askSize - OldAskBidLowHigh3) > 1e-06 || Math.Abs(b.bidSize - OldAskBidLowHigh4) > 1e-06)
                    {
                        b.bidTime = DateTime.Now;
                        b.askTime = DateTime.Now;
                        if (symbolChanged != null)
                        {
                            symbolChanged(this, b);
                        }
                    }

                    return;
                }
            }

        }
        catch (Exception e)
        {
            // Any parse, cast or lookup failure drops the message after logging it with the
            // exception's stack trace.
            WriteLog("error parse: " + message+" Exception:"+e.StackTrace);
        }

    }


    /// <summary>
    /// Setting DISCONNECTED before Close makes the Closed handler, if it runs, report DISCONNECTED
    /// without arming the timer. Disabling the timer stops any retry that is already pending.
    /// </summary>
    public async Task InitFromWS()
    {
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        retryTimer.Enabled = false;

        if( webSocket!=null)
            webSocket.Close();
        
        WriteLog("OnWebSocketOpenedEvent:");
    }


    /// <summary>
    /// A linear scan returns the first instrument whose Name matches exactly, or null. Exceptions
    /// during the scan, such as a null Options, are swallowed, and the method then returns null.
    /// </summary>
    public Instrument FindSymbol(string name)
    {
        try
        {
            foreach (Instrument b in Options)
            {
                if (b.Name == name)
                {
                    return b;
                }
            }
        }
        catch(System.Exception) { }

        return null;
    }

    /// <summary>
    /// Requires Init to have created webSocket. The instrument's book is emptied, then an
    /// "unscribe" message is sent, then after one second a "subscribe" message with the same uid
    /// and a fresh timestamp. For a numeric UnicId of 41 and Name EURUSD, the second message is
    /// {"uid":"42","name":"subscribe","topics":["EURUSD"],"timestamp":...}.
    /// </summary>
    public void SubscribeSymbol(string name)
    {
        var bm = FindSymbol(name);
        if (bm == null)
            return;

        bm.bidBook.Bids.Clear();
        bm.bidBook.Asks.Clear();
        bm.description = "subscribe for " + bm.Name + " failed. calling subscribe again.";
        string a3 = "{\"uid\":\"" + (bm.UnicId + 1) + "\",\"name\":\"unscribe\",\"topics\":[\"" + bm.Name + "\"],\"timestamp\":" + Timestamp() + "}";
        webSocket.Send(a3);
        System.Threading.Thread.Sleep(1000);
        a3 = "{\"uid\":\"" + (bm.UnicId + 1) + "\",\"name\":\"subscribe\",\"topics\":[\"" + bm.Name + "\"],\"timestamp\":" + Timestamp() + "}";
        
        webSocket.Send(a3);
        
    }

    /// <summary>
    /// Sends only the "unscribe" message that SubscribeSymbol sends first, after emptying the book.
    /// An unknown name sends nothing.
    /// </summary>
    public void UnsubscribeSymbol(string name)
    {
        var bm = FindSymbol(name);
        if (bm == null)
            return;

        bm.bidBook.Bids.Clear();
        bm.bidBook.Asks.Clear();
        string a3 = "{\"uid\":\"" + (bm.UnicId + 1) + "\",\"name\":\"unscribe\",\"topics\":[\"" + bm.Name + "\"],\"timestamp\":" + Timestamp() + "}";
        webSocket.Send(a3);
    }

    #region ClientBase
    /// <summary>
    /// These explicit ClientBase members forward to this class: Url maps to Endpoint, Instruments
    /// maps to Options, ConnectAsync calls Init, and DisconnectAsync calls InitFromWS. Handlers can
    /// only be added through this interface, not removed.
    /// </summary>
    FXCommonObjects.SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

    string ClientBase.Url { get { return Endpoint; } set { Endpoint = value; } }

    ItemList ClientBase.Instruments { get { return Options; } set { Options = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { PriceUpdated += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { SymbolChanged += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }

    Task ClientBase.ConnectAsync() { return Init(); }

    Task ClientBase.DisconnectAsync() { return InitFromWS(); }
    #endregion
}
