/*
 * Keeps a WebSocket connection to a market data stream, subscribes each configured instrument to
 * its book and ticker channels, and keeps every instrument's order book and best bid and ask
 * current from incoming messages. OpenWebSocket creates the socket and attaches four handlers. On
 * open, each pair is subscribed and message handling fills and updates the books. A close or a
 * failed open enables a five-second timer that reopens the socket. Book state is shared across all
 * handlers and cleared on open, close, error and subscribe. Pairs must be set before connecting,
 * because the open, close and error handlers enumerate it without a null check.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using WebSocket4Net;
using ErrorEventArgs = SuperSocket.ClientEngine.ErrorEventArgs;
using Timer = System.Timers.Timer;
using System.Security.Cryptography;
using Jayrock.Json;
using System.Threading;

/// <summary>
/// Implements ClientBase partly through explicit members at the end, so code holding the interface
/// reaches the same fields and events as the public members.
/// </summary>
sealed class MarketDataClient : ClientBase
{
    /// <summary>
    /// Chains to the parameterless constructor first, so the timer and URL exist before the session
    /// and credentials are stored.
    /// </summary>
    public MarketDataClient(FXCommonObjects.SessionQualifier SQ, string APIKEY, string APISecret) : this()
    {
        this.Session = SQ;
        this.ApiKey = APIKEY;
        this.Secret = APISecret;
    }

    /// <summary>
    /// Read only when OpenWebSocket builds a socket, so a new value, including one set through
    /// ClientBase.Url, takes effect at the next open.
    /// </summary>
    public string wss { get; set; }
    public string ApiKey { get; set; }
    public string Secret { get; set; }
    public string RestUrl { get; set; }
    public int MaximumSymbols { get; set; }
    public double orderExpireInMinutes { get; set; }
    public object syncRoot = new object();
    public FXCommonObjects.SessionQualifier Session;
    public FXCommonObjects.ConnectionStatus status { get; set; }
    public string ClientOrderIDPfx { get; set; }
    public ItemList Pairs { get; set; }
    /// <summary>
    /// Holds the newest entry first, because LogRecord inserts at index 0; while this is null, the
    /// insert throws inside LogRecord and nothing is logged.
    /// </summary>
    public List<string> Logs { get; set; }

    public event QuoteHandler2 HeartBeat;
    public event QuoteHandler NewDataAdded;
    public event OrderUpdatedHandler OrderUpdated;
    public event StatusChangedHandler OnStatusChanged;

    private Timer pingServerTimer;
    private WebSocket webSocket;

    public MarketDataClient()
    {
        HeartBeat = null;
        NewDataAdded = null;
        OrderUpdated = null;
        OnStatusChanged = null;
        pingServerTimer = null;
        // The setup is public and can run again; a second call resets status to DISCONNECTED and
        // replaces the timer with a new disabled one.
        DoNotUseThisConstructor();
    }

    public void DoNotUseThisConstructor()
    {
        status = FXCommonObjects.ConnectionStatus.DISCONNECTED;

        // Each tick calls OpenWebSocket unless a socket is still connecting. The timer stays
        // disabled until a close or a failed open enables it, and WebSocket_Opened disables it again.
        pingServerTimer = new System.Timers.Timer(5000);
        // AutoReset keeps the timer firing every five seconds until a handler disables it, so
        // reconnect attempts repeat and each one builds a new socket.
        pingServerTimer.AutoReset = true;
        pingServerTimer.Elapsed += PingServerTimer_Elapsed;
        pingServerTimer.Enabled = false;

        SetWebSocketUrl();
    }

    /// <summary>
    /// Runs on a thread-pool thread. The Connecting check keeps a second socket from being stacked
    /// on an attempt still in progress. The returned Task is not awaited, so only exceptions caught
    /// inside OpenWebSocket are handled.
    /// </summary>
    public void PingServerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (webSocket != null && webSocket.State == WebSocketState.Connecting) { return; }
        OpenWebSocket();
    }

    public void LogRecord(string dataRecord)
    {
        // Uses a 12-hour clock with milliseconds and an AM/PM marker, so entries sort by Logs
        // order rather than by text.
        string TimeNow = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
        try
        {
            { Logs.Insert(0, TimeNow + " " + dataRecord); }
        }
        catch (Exception x) { }
    }

    private void SetWebSocketUrl()
    {
        wss = Config.Address("MarketDataClient.wss", "wss://market-stream.example/ws");
    }

    private void WebSocket_Opened(object sender, EventArgs e)
    {
        LogRecord("[Websocket] - Connected :)");
        // Stops further reconnect attempts once a socket is live.
        pingServerTimer.Enabled = false;
        status = FXCommonObjects.ConnectionStatus.CONNECTED;
        OnStatusChanged?.Invoke(this, status);

        // SUBSCRIBING TO THE DIFFERENT PAIRS
        foreach (Instrument item in Pairs)
        {
            // Books are cleared per item here, and Subscribe_Book clears again by name lookup, so
            // no level from an earlier connection survives into the fresh partial.
            item.bidBook.Asks.Clear();
            item.bidBook.Bids.Clear();
            Subscribe_Book(item.Name);
        }
    }


    /// <summary>
    /// Any failure inside, such as malformed JSON, a missing key, an unparsable number or a failed
    /// cast, is caught. It is logged with the raw message text and the rest of that message is
    /// dropped, while levels already applied remain.
    /// </summary>
    void WebSocket_MessageReceived(object sender, MessageReceivedEventArgs e)
    {
        try
        {
            JsonObject jo = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(e.Message);

            if (jo["event"] == null) { return; }

            string eventType = "";
            try { eventType = jo["event"].ToString(); } catch (Exception x) { }
            // Event types are matched with Contains, so a name holding both "heartbeat" and "book"
            // would run both branches.
            if (eventType.Contains("heartbeat"))
            {
                JsonArray jal = (JsonArray)jo["data"];
                for (int x2 = 0; x2 < jal.Length; x2++)
                {
                    JsonObject job = (JsonObject)jal[x2];
                    string tmpSymbol = job["pair"].ToString();
                    double _bid = 0;
                    // TryParse leaves 0 when the field is not numeric. The event is raised for any
                    // pair name, configured or not, with the values from "price" and "qty".
                    double.TryParse(job["price"].ToString(), out _bid);

                    double _ask = 0;
                    double.TryParse(job["qty"].ToString(), out _ask);

                    HeartBeat?.Invoke(this, tmpSymbol, _bid, _ask);
                }
            }

            if (eventType.Contains("book"))
            {
                string orderType = jo["action"].ToString();
                // Fills books from scratch. BUY levels are appended to Bids and all others are
                // inserted at the front of Asks, so asks end in reverse arrival order: asks
                // arriving as 101, 102, 103 are stored as 103, 102, 101.
                if (orderType.ToString() == "partial")
                {
                    JsonArray jal = (JsonArray)jo["data"];
                    for (int x2 = 0; x2 < jal.Length; x2++)
                    {
                        JsonObject job = (JsonObject)jal[x2];
                        string tmpSymbol = job["pair"].ToString();
                        // Returns null for a pair that is not configured; its levels are skipped.
                        Instrument pa = findPair(tmpSymbol);
                        if (pa == null) { continue; }

                        Point2D tmpBookLevel = new Point2D(
                            double.Parse(job["price"].ToString()),
                            double.Parse(job["qty"].ToString()),
                            job["updateTime"].ToString());
                        if (job["side"].ToString() == "BUY")
                        {
                            pa.bidBook.Bids.Add(tmpBookLevel);
                        }
                        else
                        {
                            pa.bidBook.Asks.Insert(0, tmpBookLevel);
                        }
                    }
                    // Every configured pair, including pairs absent from this message, gets its
                    // best prices recomputed, its timestamps set to now and a NewDataAdded event.
                    foreach (Instrument pa in Pairs)
                    {
                        pa.bidBook.BestBid(out pa.bidPrice, out pa.bidSize);
                        pa.bidBook.BestAsk(out pa.askPrice, out pa.askSize);
                        pa.bidTime = DateTime.Now;
                        pa.askTime = DateTime.Now;

                        NewDataAdded?.Invoke(this, pa);
                    }
                }
                else if (orderType.ToString() == "snapshot")
                {
                    // "data" is a single object with optional bids, asks and trades arrays. Each
                    // element names its own pair, so one message can touch several pairs.
                    JsonObject job = (JsonObject)jo["data"];

                    JsonArray Bid = (JsonArray)job["bids"];
                    JsonArray Ask = (JsonArray)job["asks"];
                    JsonArray Trade = (JsonArray)job["trades"];

                    double api = 0;
                    double apq = 0;
                    int cnt = 0;

                    if (Bid != null)
                    {
                        for (int x2 = 0; x2 < Bid.Length; x2++)
                        {
                            JsonObject job1 = (JsonObject)Bid[x2];
                            string tmpSymbol = job1["pair"].ToString();
                            Instrument pa = findPair(tmpSymbol);
                            if (pa == null) { continue; }
                            // Processing stops at the first level of a pair whose book still lacks
                            // a side. Snapshot updates therefore only apply once a "partial" has
                            // filled both bids and asks. Levels of an unknown pair are skipped.
                            if (pa.bidBook.Asks.Count == 0 || pa.bidBook.Bids.Count == 0) { break; }

                            string tmpPair = job1["updateTime"].ToString();
                            // A BUY side gives 1 and any other side 0. Levels from this array are
                            // passed with zero quantity and price and last argument 2, while asks
                            // use 1 and trades use 0. Best prices are not refreshed here, only in
                            // the final pass.
                            cnt = job1["side"].ToString() == "BUY" ? 1 : 0;
                            pa.bidBook.AddBookLevel(cnt, tmpPair, 0, 0, 2, false);
                        }
                    }
                    if (Ask != null)
                    {
                        for (int x2 = 0; x2 < Ask.Length; x2++)
                        {
                            JsonObject job1 = (JsonObject)Ask[x2];
                            string tmpSymbol = job1["pair"].ToString();
                            Instrument pa = findPair(tmpSymbol);
                            if (pa == null) { continue; }
                            if (pa.bidBook.Asks.Count == 0 || pa.bidBook.Bids.Count == 0) { break; }

                            string tmpPair = job1["updateTime"].ToString();
                            api = double.Parse(job1["price"].ToString());
                            apq = double.Parse(job1["qty"].ToString());

                            // After each level is added, a BUY side refreshes the best ask and any
                            // other side refreshes the best bid.
                            if (job1["side"].ToString() == "BUY")
                            {
                                pa.bidBook.AddBookLevel(1, tmpPair, apq, api, 1, false);
                                pa.bidBook.BestAsk(out pa.askPrice, out pa.askSize);
                            }
                            else
                            {
                                pa.bidBook.AddBookLevel(0, tmpPair, apq, api, 1, false);
                                pa.bidBook.BestBid(out pa.bidPrice, out pa.bidSize);
                            }
                        }
                    }

                    if (Trade != null)
                    {
                        for (int x2 = 0; x2 < Trade.Length; x2++)
                        {
                            JsonObject job1 = (JsonObject)Trade[x2];
                            string tmpSymbol = job1["pair"].ToString();
                            Instrument pa = findPair(tmpSymbol);
                            if (pa == null) { continue; }
                            if (pa.bidBook.Asks.Count == 0 || pa.bidBook.Bids.Count == 0) { break; }

                            string tmpPair = job1["updateTime"].ToString();
                            api = double.Parse(job1["price"].ToString());
                            apq = double.Parse(job1["qty"].ToString());

                            if (job1["side"].ToString() == "BUY")
                            {
                                pa.bidBook.AddBookLevel(1, tmpPair, apq, api, 0, false);
                                pa.bidBook.BestAsk(out pa.askPrice, out pa.askSize);
                            }
                            else
                            {
                                pa.bidBook.AddBookLevel(0, tmpPair, apq, api, 0, false);
                                pa.bidBook.BestBid(out pa.bidPrice, out pa.bidSize);
                            }
                        }
                    }

                    // The crossed check compares the prices held before this pass, for example bid
                    // 100.5 and ask 100.4, which logs -0.1. Closing sends the socket through
                    // Websocket_Closed, which clears books and rearms the timer unless the status
                    // is DISCONNECTED. The pass still recomputes prices and raises NewDataAdded
                    // for every pair, crossed ones included.
                    foreach (Instrument pa in Pairs)
                    {
                        if (pa.askPrice < pa.bidPrice)
                        {
                            LogRecord("ERROR. How? Spread is this. " + (pa.askPrice - pa.bidPrice).ToString() + "       " + pa.Name + ". Going to reconnect");

                            webSocket.Close();
                        }
                        pa.bidBook.BestBid(out pa.bidPrice, out pa.bidSize);
                        pa.bidBook.BestAsk(out pa.askPrice, out pa.askSize);
                        pa.bidTime = DateTime.Now;
                        pa.askTime = DateTime.Now;

                        NewDataAdded?.Invoke(this, pa);
                    }
                }
            }

        }
        catch (Exception x)
        {
            // Logs the raw message text and the stack trace, not the exception message.
            LogRecord("[WebSocket_MessageReceived] -  Error in Data Received. " + e.Message);
            LogRecord("StackTrace: " + x.StackTrace);
        }
    }


    /// <summary>
    /// Clearing the books means snapshot updates, which need both sides present, are skipped until
    /// a new partial arrives. After a Close call the status stays DISCONNECTED and the timer stays
    /// off. Otherwise the status passes through BROKEN and ends as CONNECTING with the timer on,
    /// and listeners see only that final value.
    /// </summary>
    private void Websocket_Closed(object sender, EventArgs e)
    {
        foreach (Instrument pair in Pairs)
        {
            pair.bidBook.Asks.Clear();
            pair.bidBook.Bids.Clear();
        }

        LogRecord("[Websocket] Closed by Server :(");
        pingServerTimer.Enabled = false;

        if (status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            status = FXCommonObjects.ConnectionStatus.BROKEN;
            pingServerTimer.Enabled = true;
            status = FXCommonObjects.ConnectionStatus.CONNECTING;
        }
        if (OnStatusChanged != null)
            OnStatusChanged(this, status);
    }

    /// <summary>
    /// Clears the books and logs but leaves status and timer unchanged, so reconnection is left to
    /// the close handler and the timer.
    /// </summary>
    private void Websocket_Error(object sender, ErrorEventArgs e)
    {
        foreach (Instrument pair in Pairs)
        {
            pair.bidBook.Asks.Clear();
            pair.bidBook.Bids.Clear();
        }

        LogRecord("[Websocket] Error in Websocket :( " + e.Exception.Message);

    }


    /// <summary>
    /// Contains no await, so it runs synchronously and returns an already completed task. Status
    /// becomes CONNECTING here without raising OnStatusChanged.
    /// </summary>
    public async Task OpenWebSocket()
    {
        // Each instance has its own socket, and each open replaces it with a new one.
        status = FXCommonObjects.ConnectionStatus.CONNECTING;

        // Allows TLS 1.0, 1.1 and 1.2 for the secure connection.
        webSocket = new WebSocket(wss, "", null, null, "", "",
            WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);
        webSocket.Opened += new EventHandler(WebSocket_Opened);
        webSocket.Error += new EventHandler<ErrorEventArgs>(Websocket_Error);
        webSocket.Closed += new EventHandler(Websocket_Closed);
        webSocket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(WebSocket_MessageReceived);
        try
        {
            // Open starts connecting and success arrives later through Opened. Only exceptions
            // thrown synchronously reach the catch, which reports BROKEN and arms the timer for a
            // retry five seconds later.
            webSocket.Open();
        }
        catch (Exception x)
        {
            LogRecord("[Websocket exception] Exception Trying to Open the Websocket. " + x.Message);

            status = FXCommonObjects.ConnectionStatus.BROKEN;
            if (OnStatusChanged != null)
                OnStatusChanged(this, status);
            pingServerTimer.Enabled = true;
        }
    }

    public async Task Close()
    {
        // DISCONNECTED must be set before closing, so that Websocket_Closed sees it and does not
        // rearm the timer.
        status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        pingServerTimer.Enabled = false;
        if (webSocket != null)
            webSocket.Close();
        LogRecord("Bihtrue Websockets Connection: Connection Closed by Me.");
    }


    /// <summary>
    /// Scans linearly and returns the first pair whose name equals the symbol exactly, case
    /// included. It returns null when none matches or when the enumeration throws, for example
    /// because Pairs is null.
    /// </summary>
    public Instrument findPair(string symbol)
    {
        Instrument p1 = null;
        try
        {
            foreach (Instrument p in Pairs) if (p.Name == symbol) { p1 = p; break; }
        }
        catch (Exception x) { }

        return p1;
    }

    /// <summary>
    /// Sends nothing for an unknown pair. Otherwise it sends two subscribe requests, both with
    /// cb_id "1", with the name inserted as given: pair "BTCUSDT" yields channels "book_BTCUSDT"
    /// and "ticker_BTCUSDT".
    /// </summary>
    public void Subscribe_Book(string pairToSubscribeBook)
    {
        Instrument tmpPair = findPair(pairToSubscribeBook);
        if (tmpPair == null) { return; }

        tmpPair.bidBook.Asks.Clear();
        tmpPair.bidBook.Bids.Clear();

        string send = "{\"event\": \"sub\",\"params\": { \"cb_id\": \"1\", \"channel\": \"book_" + tmpPair.Name + "\"}}";
        webSocket.Send(send);

        send = "{\"event\": \"sub\",\"params\": { \"cb_id\": \"1\", \"channel\": \"ticker_" + tmpPair.Name + "\"}}";
        webSocket.Send(send);
    }
    public void Unsubscribe_Book(string pairToSubscribeBook)
    {
        Instrument tmpPair = findPair(pairToSubscribeBook);
        if (tmpPair == null) { return; }
        tmpPair.bidBook.Asks.Clear();
        tmpPair.bidBook.Bids.Clear();

        // Only the book channel is left, so the ticker subscription made by Subscribe_Book stays
        // active.
        string send = "{\"event\": \"unsub\",\"params\": { \"cb_id\": \"1\", \"channel\": \"book_" + tmpPair.Name + "\"}}";
        webSocket.Send(send);
    }

    #region ClientBase
    /// <summary>
    /// Each explicit member maps onto the same field or event as the public API. ConnectAsync and
    /// DisconnectAsync return tasks that are already complete.
    /// </summary>
    FXCommonObjects.SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }
    string ClientBase.Url { get { return wss; } set { wss = value; } }
    FXCommonObjects.ConnectionStatus ClientBase.Status { get { return status; } set { status = value; } }
    ItemList ClientBase.Instruments { get { return Pairs; } set { Pairs = value; } }
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { HeartBeat += handler; }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { NewDataAdded += handler; }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { OnStatusChanged += handler; }
    Task ClientBase.ConnectAsync() { return OpenWebSocket(); }
    Task ClientBase.DisconnectAsync() { return Close(); }
    #endregion
}
