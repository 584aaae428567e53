/*
 * Maintains a WebSocket price feed for a list of instruments. ConnectAsync builds a fresh socket
 * and wires four handlers, and when the socket opens, each instrument's book is cleared and spread
 * and initial requests are sent for its symbol. Incoming frames either pass per-symbol ticks
 * straight to QuoteReceived, or, for initial snapshots, fill or adjust each instrument's book,
 * recompute best prices and raise SymbolChanged. An unrequested close or a failed Open enables a
 * five-second retry timer that calls ConnectAsync again. DisconnectAsync sets DISCONNECTED first,
 * so the close handler does not restart the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jayrock.Json.Conversion;
using System.Threading;
using WebSocket4Net;
using Jayrock.Json;
using SuperSocket.ClientEngine;
using System.Net.Security;
using System.Security.Authentication;
using System.IO;
using FXCommonObjects;
using PennedObjects.RateLimiting;

#region FeedClient

/// <summary>
/// ClientBase is implemented explicitly at the end, mapping its Session, Instruments and handler
/// registration onto the public fields and events declared here.
/// </summary>
internal sealed class FeedClient : ClientBase
{
    public object SyncRoot = new object();

    public SessionQualifier Session;

    public string Url { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string Token { get; set; }
    public int RetryCount { get; set; }
    public double Latency { get; set; }
    public ConnectionStatus Status { get; set; }
    public string Note { get; set; }
    public ItemList Symbols { get; set; }
    /// <summary>
    /// Must be assigned by the caller: LogMessage swallows every exception, so with a null list
    /// messages are silently dropped.
    /// </summary>
    public List<string> Log { get; set; }

    public event QuoteHandler2 QuoteReceived = null;
    public event QuoteHandler SymbolChanged = null;
    public event OrderUpdatedHandler Notified = null;
    public event StatusChangedHandler StatusChanged = null;

    //재연결을 위한 타이머
    private System.Timers.Timer m_RetryTimer = null;

    /// <summary>
    /// Each FeedClient owns its socket; ConnectAsync replaces it on each attempt.
    /// </summary>
    private WebSocket socket;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer and Url already exist before the
    /// session and credentials are stored.
    /// </summary>
    public FeedClient(SessionQualifier session, string userName, string password) : this()
    {
        Session = session;
        UserName = userName;
        Password = password;
    }

    public FeedClient()
    {
        // Only sets up state; no connection is attempted until ConnectAsync is called.
        Run();
    }

    //Start.
    public void   Run()
    {
        Status = ConnectionStatus.DISCONNECTED;

        // Fires every 5000 ms while enabled because AutoReset is true; it starts disabled and is
        // switched on only after a failed Open or an unrequested close.
        m_RetryTimer = new System.Timers.Timer(5000);
        m_RetryTimer.AutoReset = true;
        m_RetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnReconnectTimer);
        m_RetryTimer.Enabled = false;
        Init();
    }

    //zTimer.
    public void OnReconnectTimer(object sender, System.Timers.ElapsedEventArgs e)
    {
        // The returned task is discarded. The timer is not disabled here, so it keeps firing every
        // five seconds, each tick replacing the socket, until the open handler, the close handler
        // or DisconnectAsync turns it off.
        ConnectAsync();
    }

    //remote log.
    public void LogMessage(string strMsg)
    {
        // The opening bracket is literal text in the format and the closing one is appended below;
        // hh is a 12-hour clock with no AM/PM marker.
        string strDateTime = System.DateTime.Now.ToString("[yyyy_MM_dd_hh:mm:ss.fff");
        try
        {
            // Inserting at index 0 keeps the newest entry first.
            this.Log.Insert(0, strDateTime+"] " + strMsg);
        }
        catch (Exception)
        {

        }
    }

    private void Init()
    {
        Url = Config.Address("FeedClient.Url", "wss://feed.example/ws");
    }

    #region 웹소켓  이벤트처리.

    //Websocket open.
    private void OnWebSocketOpened(object sender, EventArgs e)
    {
        this.LogMessage("ws-connected");
        // A successful handshake stops further retries.
        m_RetryTimer.Enabled = false;

        // 현재의 Connection일 때
        Status = ConnectionStatus.CONNECTED;

        //Connection 상태.
        if (StatusChanged != null)
            StatusChanged(this, this.Status);

        // Every instrument's book is emptied and UnsubscribeSymbol is called, which clears isDirty
        // and sends spread and initial requests on this new socket, so each connection starts
        // again from a fresh snapshot.
        foreach (Instrument symbol in this.Symbols)
        {
            symbol.bidBook.Bid_rows.Clear();
            symbol.bidBook.Ask_rows.Clear();
            UnsubscribeSymbol(symbol.Name);
        }
    }

    //WebSocket에서 Rate(가격) 수신
    private void OnWebSocketMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        try
        {
            // A frame that is not a JSON object fails the cast and ends in the outer catch, which
            // only logs.
            JsonObject TickerMessage = (JsonObject)JsonConvert.Import(e.Message);
            string recvMsg = string.Empty;

            // Frames without a cmd member are ignored.
            if (TickerMessage["cmd"] == null)
            {
                return;
            }
            try
            {
                // If this throws, recvMsg stays empty and neither branch below matches.
                recvMsg = TickerMessage["cmd"].ToString();
            }
            catch (Exception)
            {

            }


#region Rate[일 경우]
            // Tick path: each args entry carries the symbol in aspr, the ask in v1 and the bid in
            // v5, and these go straight to QuoteReceived without touching any book. A value that
            // fails to parse arrives as 0, because TryParse sets its out argument to 0 on failure.
            if (recvMsg.Contains("notify_rate"))
            {
                JsonArray arrRate = (JsonArray)TickerMessage["args"];

                double Bid = 0, Ask = 0;
                for (int m = 0; m < arrRate.Length; m++)
                {
                    JsonObject jsObj = (JsonObject)arrRate[m];

                    string strSymbol = jsObj["aspr"].ToString();
                    double.TryParse(jsObj["v1"].ToString(), out Ask);
                    double.TryParse(jsObj["v5"].ToString(), out Bid);

                    //Event 발생 to UI
                    if (QuoteReceived != null)
                        QuoteReceived(this, strSymbol, Bid, Ask);
                }
            }
#endregion
#region 초기 SnapShot
            // 초기일 경우
            if (recvMsg.Contains("notify_initial"))
            {
                // params selects the snapshot kind: rate fills the books from scratch, spread
                // adjusts existing rows, and any other value does nothing.
                string strAorB = TickerMessage["params"].ToString();

                if (strAorB.ToString() == "rate")
                {
                    JsonObject jsObj = (JsonObject)TickerMessage["args"];
                    JsonArray arrRate = (JsonArray)jsObj["rate"];

                    for (int m = 0; m < arrRate.Length; m++)
                    {
                        JsonObject jsObj_Rate = (JsonObject)arrRate[m];

                        string strSymbol = jsObj_Rate["aspr"].ToString();

                        Instrument pair__Check = this.FindSymbol(strSymbol);
                        if (pair__Check == null) { continue; }
                        // Marks that a snapshot arrived, which enables the zero-price check
                        // further down; rows for an unknown symbol are skipped.
                        pair__Check.isDirty = true;

                        // Unlike the tick path, double.Parse is used here, so one malformed number
                        // abandons the rest of the frame into the outer catch.
                        Point2D row2 = new Point2D(double.Parse(jsObj_Rate["v1"].ToString()), double.Parse(jsObj_Rate["v5"].ToString()), jsObj_Rate["provider"].ToString());
                        // Ask rows are appended, while other rows are inserted at the front, so
                        // bid rows end up in reverse arrival order.
                        if (jsObj_Rate["type"].ToString() == "Ask")
                            pair__Check.bidBook.Ask_rows.Add(row2);
                        else
                            pair__Check.bidBook.Bid_rows.Insert(0, row2);
                    }

                    // Best prices are recomputed for every instrument, not just those named in
                    // this frame, and SymbolChanged fires for each.
                    foreach (Instrument pair__Check in this.Symbols)
                    {
                        pair__Check.bidBook.GetBestBid(out pair__Check.bidPrice, out pair__Check.bidSize);
                        pair__Check.bidBook.GetBestAsk(out pair__Check.askPrice, out pair__Check.askSize);

                        if (SymbolChanged != null)
                            SymbolChanged(this, pair__Check);
                    }
                }
                else if (strAorB.ToString() == "spread")
                {
                    JsonObject jsObj = (JsonObject)TickerMessage["args"];

                    // Each of the three lists is optional and is processed only when present, in
                    // the order ask, bid, then SpreadList; each passes a different second-to-last
                    // argument to ValueSet: 2, 1 and 0.
                    JsonArray arrSpread_Ask = (JsonArray)jsObj["SpreadAskList"];
                    JsonArray arrSpread_Bid = (JsonArray)jsObj["SpreadBidList"];
                    JsonArray arrSpread_Real = (JsonArray)jsObj["SpreadList"];

                    double Bid = 0; double Ask = 0; int Side = 0;
                    if (arrSpread_Ask != null)
                    {
                        for (int n = 0; n < arrSpread_Ask.Length; n++)
                        {
                            JsonObject Allmasg = (JsonObject)arrSpread_Ask[n];

                            string strSymbol = Allmasg["aspr"].ToString();

                            Instrument pair__Check = this.FindSymbol(strSymbol);
                            if (pair__Check == null) { continue; }
                            // This is break, not continue: the first entry whose instrument has an
                            // empty bid or ask side ends the whole list, so later entries for
                            // other instruments are skipped as well.
                            if ((pair__Check != null) && (pair__Check.bidBook.Bid_rows.Count == 0 || pair__Check.bidBook.Ask_rows.Count == 0)) { break; }

                            string strProvider = Allmasg["provider"].ToString();
                            if (Allmasg["type"].ToString() == "Ask")
                                Side = 1;
                            else
                                Side = 0;

                            // Ask entries use side 1 and all others side 0; prices are passed as 0
                            // here, and v1 and v5 are not read.
                            pair__Check.bidBook.ValueSet(Side, strProvider, 0, 0, 2, false);
                        }
                    }

                    if (arrSpread_Bid != null)
                    {
                        for (int n = 0; n < arrSpread_Bid.Length; n++)
                        {
                            JsonObject Allmasg = (JsonObject)arrSpread_Bid[n];

                            string strSymbol = Allmasg["aspr"].ToString();

                            Instrument pair__Check = this.FindSymbol(strSymbol);
                            if (pair__Check == null) { continue; }
                            // Same early stop as in the ask list: an instrument with an empty side
                            // ends this list.
                            if ((pair__Check != null) && (pair__Check.bidBook.Bid_rows.Count == 0 || pair__Check.bidBook.Ask_rows.Count == 0)) { break; }

                            string strProvider = Allmasg["provider"].ToString();
                            Ask = double.Parse(Allmasg["v1"].ToString());
                            // v1 is read as the ask and v5 as the bid, the same mapping the tick
                            // path uses.
                            Bid = double.Parse(Allmasg["v5"].ToString());

                            if (Allmasg["type"].ToString() == "Ask")
                            {
                                // Only the side that was changed has its best price recomputed
                                // immediately.
                                pair__Check.bidBook.ValueSet(1, strProvider, Bid, Ask, 1, false);
                                pair__Check.bidBook.GetBestAsk(out pair__Check.askPrice, out pair__Check.askSize);
                            }
                            else
                            {
                                pair__Check.bidBook.ValueSet(0, strProvider, Bid, Ask, 1, false);
                                pair__Check.bidBook.GetBestBid(out pair__Check.bidPrice, out pair__Check.bidSize);
                            }
                        }
                    }


                    if (arrSpread_Real != null)
                    {
                        for (int n = 0; n < arrSpread_Real.Length; n++)
                        {
                            JsonObject Allmasg = (JsonObject)arrSpread_Real[n];

                            string strSymbol = Allmasg["aspr"].ToString();

                            Instrument pair__Check = this.FindSymbol(strSymbol);
                            if (pair__Check == null) { continue; }
                            // Same early stop again, applied to SpreadList.
                            if ((pair__Check != null) && (pair__Check.bidBook.Bid_rows.Count == 0 || pair__Check.bidBook.Ask_rows.Count == 0)) { break; }

                            string strProvider = Allmasg["provider"].ToString();
                            Ask = double.Parse(Allmasg["v1"].ToString());
                            Bid = double.Parse(Allmasg["v5"].ToString());

                            if (Allmasg["type"].ToString() == "Ask")
                            {
                                pair__Check.bidBook.ValueSet(1, strProvider, Bid, Ask, 0, false);
                                pair__Check.bidBook.GetBestAsk(out pair__Check.askPrice, out pair__Check.askSize);
                            }
                            else
                            {
                                pair__Check.bidBook.ValueSet(0, strProvider, Bid, Ask, 0, false);
                                pair__Check.bidBook.GetBestBid(out pair__Check.bidPrice, out pair__Check.bidSize);
                            }
                        }
                    }


                    // This final pass checks the cached best prices from the steps above before
                    // refreshing them.
                    foreach (Instrument  pair__Check  in this.Symbols)
                    {
                        // A crossed book closes the socket: for example, ask 1.10 and bid 1.12
                        // logs a negative difference of about 0.02. Status is not DISCONNECTED, so
                        // the close handler clears the books and restarts the retry timer. The
                        // loop carries on after Close.
                        if (pair__Check.askPrice < pair__Check.bidPrice)
                        {
                            LogMessage("Bing Bid Missing:" + (pair__Check.askPrice - pair__Check.bidPrice).ToString() + ":" + pair__Check.Name + ":Reinit.");
                            socket.Close();
                        }

                        // Only instruments that received a snapshot row are checked for a zero
                        // side; instruments never seen in a rate snapshot keep zero prices without
                        // causing a close.
                        if (pair__Check.isDirty == true && (pair__Check.askPrice == 0 || pair__Check.bidPrice == 0))   {
                            LogMessage("SnapShot Value Missing:" + pair__Check.Name + ":Reinit.");
                            socket.Close();
                        }

                        pair__Check.bidBook.GetBestBid(out pair__Check.bidPrice, out pair__Check.bidSize);
                        pair__Check.bidBook.GetBestAsk(out pair__Check.askPrice, out pair__Check.askSize);
                        // Both timestamps get the local time of this refresh, even for instruments
                        // this frame did not touch.
                        pair__Check.bidTime = DateTime.Now;
                        pair__Check.askTime = DateTime.Now;

                        if (SymbolChanged != null)
                             this.SymbolChanged(this, pair__Check);
                    }
                }
            }
#endregion

        }
        catch (Exception ex)
        {
            // e here is the message event, so the raw frame text is logged first, followed by the
            // stack trace.
            LogMessage(string.Concat("OnWebSocketMessageReceived: ", e.Message));
            LogMessage(string.Concat("OnWebSocketMessageReceived: ", ex.StackTrace));
        }
    }

    //Close.
    private void OnWebSocketClosed(object sender, EventArgs e)
    {
        // Books are emptied on every close, but isDirty is left unchanged, unlike in the error
        // handler.
        foreach (Instrument pair in Symbols)
        {
            pair.bidBook.Bid_rows.Clear();
            pair.bidBook.Ask_rows.Clear();
        }

        this.LogMessage("ws-closed");
        m_RetryTimer.Enabled = false;

        // BROKEN is replaced by CONNECTING before StatusChanged fires, so listeners never see
        // BROKEN from this path.
        if (Status != ConnectionStatus.DISCONNECTED) // when eventclose()is called by system, not user.
        {
            Status = ConnectionStatus.BROKEN;
            m_RetryTimer.Enabled = true;
            Status = ConnectionStatus.CONNECTING;
        }

       //Connection 상태.
        if (StatusChanged != null)
            StatusChanged(this, this.Status);
    }

    //Error.
    private void OnWebSocketError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        foreach (Instrument pair in Symbols)
        {
            pair.bidBook.Bid_rows.Clear();
            pair.bidBook.Ask_rows.Clear();
            pair.isDirty = false;
        }

        // Status and the timer are left alone here; reconnection depends on the close handler or
        // on ConnectAsync's own failure path.
        this.LogMessage("ws-error: " + e.Exception.Message);
    }
    #endregion

    //Websocket Start.
    public async Task ConnectAsync()
    {
        // No StatusChanged is raised for this CONNECTING step.
        Status = ConnectionStatus.CONNECTING;
        // The old socket's handlers are detached before it is closed, so its Closed event cannot
        // mark this client BROKEN or restart the timer. Removing a freshly created delegate works
        // because delegate equality compares target and method.
        if (socket != null)
        {
            socket.Opened -= new EventHandler(OnWebSocketOpened);
            socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnWebSocketError);
            socket.Closed -= new EventHandler(OnWebSocketClosed);
            socket.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(OnWebSocketMessageReceived);
            socket.Close();
        }

        //Websocket.
        socket = new WebSocket(this.Url, "", null, null, "", "", WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);

        // All four handlers are attached before Open, so none of the new socket's events are
        // missed.
        socket.Opened += new EventHandler(OnWebSocketOpened);
        socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnWebSocketError);
        socket.Closed += new EventHandler(OnWebSocketClosed);
        socket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(OnWebSocketMessageReceived);

        try
        {
            // Open only starts the handshake; success is reported later through OnWebSocketOpened,
            // and only exceptions thrown right away reach this catch.
            socket.Open();
        }
        catch (Exception e)
        {
            LogMessage("startWebSocket(WS Server에 접속할 수 없습니다.):" + e.Message);
            // Unlike the close path, this path reports BROKEN to listeners.
            Status = ConnectionStatus.BROKEN;

            //Connection 상태.
            if (StatusChanged != null)
                StatusChanged(this, this.Status);

            m_RetryTimer.Enabled = true;
        }
    }

    //Websocket Close.
    public async Task DisconnectAsync()
    {
            // Set before Close so that OnWebSocketClosed sees DISCONNECTED and does not start the
            // retry timer; that handler then raises StatusChanged.
            Status = ConnectionStatus.DISCONNECTED;
            m_RetryTimer.Enabled = false;

            if (socket != null)
                socket.Close();

            LogMessage("ws-closed");
    }

    #region update / delete subscribe.

    //delete pair subscribe..
    public void UnsubscribeSymbol(string pair)
    {
        Instrument item = FindSymbol(pair);
        string result = string.Empty;

        // Unknown names return without sending anything.
        if (item == null) { return; }

        // rates_by_pair_Ask(거래소별 시세조회) 목록 초기화
        item.bidBook.Bid_rows.Clear();
        item.bidBook.Ask_rows.Clear();
        // Clearing isDirty keeps the zero-price check off until a rate snapshot row for this
        // symbol arrives again.
        item.isDirty = false;

        // Both requests go out on this instance's socket; this throws if ConnectAsync has never
        // run.
        result = "{\"cmd\":\"spread\", \"args\":\"" + item.Name + "\"}";
        socket.Send(result);

        result = "{\"cmd\":\"initial\", \"args\":\"" + item.Name + "\"}";
        socket.Send(result);
    }

    //update pair subscribe.
    public void ResetSymbol(string pair)
    {
        // Clears both sides but keeps isDirty, then sends a single reset request.
        Instrument item = FindSymbol(pair);
        string result = string.Empty;

        if (item == null) { return; }

        item.bidBook.Bid_rows.Clear();
        item.bidBook.Ask_rows.Clear();

        result = "{\"cmd\":\"reset\", \"args\":\"" + item.Name + "\"}";
        socket.Send(result);
    }
    #endregion

    //get_Pair_Check.
    public Instrument FindSymbol(string strSymbol)
    {
        try
        {
            // Linear search by exact, case-sensitive name, where the first match wins; a null
            // Symbols throws inside the try and is reported as not found.
            foreach (Instrument pair__Check in this.Symbols)
            {
                if (pair__Check.Name == strSymbol)
                    return pair__Check;
            }
        }
        catch (Exception)
        {

        }

        return null;

    }

    #region ClientBase
    /// <summary>
    /// Forwards to the public members, so handlers added through ClientBase are the same events
    /// raised above.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }
    ItemList ClientBase.Instruments { get { return Symbols; } set { Symbols = value; } }
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { QuoteReceived += handler; }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { SymbolChanged += handler; }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }
    #endregion
}
#endregion
