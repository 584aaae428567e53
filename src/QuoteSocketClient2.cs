/*
 * Keeps order books for a list of instruments in step with a depth feed over one websocket.
 * Connect builds a fresh socket and wires four handlers. On open, every instrument in Items is
 * subscribed. Depth frames then fill or adjust each instrument's bidBook and best bid/ask, and
 * ItemUpdated fires when the top of book moves. A close not requested through Disconnect enables a
 * timer that calls Connect every five seconds until an open stops it. Items must be assigned
 * before Connect, since the open, close and error handlers walk it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using FXCommonObjects;
using Jayrock.Json;
using WebSocket4Net;

/// <summary>
/// Streams depth snapshots and updates for each instrument in Items over one websocket and fills
/// bidBook plus the best bid/ask fields. Reconnect is driven by reconnectTimer.
/// </summary>
internal sealed class QuoteSocketClient2 : ClientBase
{
    public object SyncRoot = new object();
    public SessionQualifier Session;
    private System.Timers.Timer reconnectTimer;
    /// <summary>
    /// The socket belongs to this instance; a Connect on this client replaces the socket it
    /// closes and sends on.
    /// </summary>
    private WebSocket _ws;

    public string Url { get; set; }
    public string Symbol1 { get; set; }
    public string Symbol2 { get; set; }
    public string ExchangeName { get; set; }
    public int Depth { get; set; }
    public double MakerFee { get; set; }
    public ConnectionStatus Connected { get; set; }
    public string Currency { get; set; }
    public ItemList Items { get; set; }
    public List<string> Messages { get; set; }

    public event QuoteHandler2 StateChanged;
    public event QuoteHandler ItemUpdated;
    public event OrderUpdatedHandler ErrorRaised;
    public event StatusChangedHandler StatusChanged;

    public QuoteSocketClient2(SessionQualifier sq, string bs, string cur)
        : this()
    {
        Session = sq;
        Symbol1 = bs;
        Symbol2 = cur;
    }

    public QuoteSocketClient2()
    {
        StateChanged = null;
        ItemUpdated = null;
        ErrorRaised = null;
        StatusChanged = null;
        reconnectTimer = null;
        Initialize();
    }

    public void Initialize()
    {
        Connected = ConnectionStatus.DISCONNECTED;
        // With AutoReset set, Connect repeats every 5000 ms while the timer is enabled. It starts
        // disabled; only ia_Closed and a throwing Open turn it on.
        reconnectTimer = new System.Timers.Timer(5000);
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += OnReconnectTimer;
        reconnectTimer.Enabled = false;
        SetDefaultUrl();
    }

    public void OnReconnectTimer(object o, ElapsedEventArgs ea)
    {
        // Without a SynchronizingObject, Elapsed is raised on a thread-pool thread, and the task
        // Connect returns is discarded here.
        Connect();
    }

    /// <summary>
    /// デバッグ用にメッセージ欄にログを書く。
    /// </summary>
    public void AppendLog(string msg)
    {
        try
        {
            string s = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
            // Newest entries go first. Any exception, including one from Messages being null, is
            // swallowed, so logging cannot interrupt a socket handler.
            Messages.Insert(0, s + " : " + msg);
        }
        catch (Exception)
        {
        }
    }

    private void SetDefaultUrl()
    {
        Url = StringTable.Get(-473075824);
    }

    private void ia_Opened(object sender, EventArgs e)
    {
        AppendLog("Connection Open");
        // The retry loop stops before subscribing. SubscribeItem empties each instrument's books
        // before its request goes out.
        reconnectTimer.Enabled = false;
        Connected = ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
        {
            StatusChanged(this, Connected);
        }

        for (int i = 0; i < Items.Count; i++)
        {
            Instrument item = Items[i];
            SubscribeItem(item.Name);
        }
    }

    private int ConvertState(int i)
    {
        // Maps the feed's checkpoint code to the action code Aggregate takes: 0 becomes 1, 1
        // becomes 0, 3 becomes 2, and every other value becomes 0.
        switch (i)
        {
            case 0:
                return 1;
            case 1:
                return 0;
            case 3:
                return 2;
            default:
                return 0;
        }
    }

    private void ia_MessageReceived(object sender, MessageReceivedEventArgs e)
    {
        try
        {
            // Each frame is a JSON array: element 0 names the type and element 1 holds the
            // payload, which is turned back into text and parsed again by Newtonsoft into a typed
            // object.
            JsonArray jo = (JsonArray)Jayrock.Json.Conversion.JsonConvert.Import(e.Message);
            string type = jo[0].ToString();
            if (type != "depth" && type != "depth_update")
            {
                AppendLog(e.Message);
                return;
            }
            if (type == "depth")
            {
                // A snapshot appends to the current lists without clearing them. Only
                // SubscribeItem, ia_Closed and ia_Errored empty them. At most 100 levels per side
                // are copied, price into X and amount into Y.
                SnapshotMessage snapshot = Newtonsoft.Json.JsonConvert.DeserializeObject<SnapshotMessage>(jo[1].ToString());
                Instrument ts = FindItem(snapshot.PairSymbol);
                if (ts == null)
                {
                    return;
                }
                for (int i = 0; i < Math.Min(100, snapshot.BidOrders.Count); i++)
                {
                    Point2D p = new Point2D();
                    PriceQuote q = snapshot.BidOrders[i];
                    p.Y = (double)q.Amount;
                    p.X = (double)q.Price;
                    ts.bidBook.bids.Add(p);
                }
                for (int i = 0; i < Math.Min(100, snapshot.AskOrders.Count); i++)
                {
                    Point2D p = new Point2D();
                    PriceQuote q = snapshot.AskOrders[i];
                    p.Y = (double)q.Amount;
                    p.X = (double)q.Price;
                    ts.bidBook.asks.Add(p);
                }
                // Element 0 of each list is taken as best, so the snapshot's ordering decides the
                // top of book. An empty side makes this index throw, which lands in the catch
                // below and closes the socket.
                ts.askPrice = ts.bidBook.asks[0].X;
                ts.askSize = ts.bidBook.asks[0].Y;
                ts.bidPrice = ts.bidBook.bids[0].X;
                ts.bidSize = ts.bidBook.bids[0].Y;
                ts.bidTime = DateTime.Now;
                ts.askTime = DateTime.Now;
                ItemUpdated?.Invoke(this, ts);
                return;
            }
            if (type == "depth_update")
            {
                // Each level goes through Aggregate, with side 0 for bids and 1 for asks. The best
                // level is re-read only for a side that had entries.
                DepthSnapshot update = Newtonsoft.Json.JsonConvert.DeserializeObject<DepthSnapshot>(jo[1].ToString());
                Instrument ts = FindItem(update.PairSymbol);
                if (ts == null)
                {
                    return;
                }
                // The previous top of book is kept so the event below fires only on a move larger
                // than 1e-6.
                double oldBid = ts.bidPrice;
                double oldAsk = ts.askPrice;
                double oldAskSize = ts.askSize;
                double oldBidSize = ts.bidSize;
                if (update.BidOrders.Count > 0)
                {
                    for (int i = 0; i < update.BidOrders.Count; i++)
                    {
                        CheckpointSettings order = update.BidOrders[i];
                        ts.bidBook.Aggregate(0, string.Empty, (double)order.Amount, (double)order.Price, ConvertState(order.Checkpoint), false);
                    }
                    ts.bidBook.GetBestBid(out ts.bidPrice, out ts.bidSize);
                }
                if (update.AskOrders.Count > 0)
                {
                    for (int i = 0; i < update.AskOrders.Count; i++)
                    {
                        CheckpointSettings order = update.AskOrders[i];
                        ts.bidBook.Aggregate(1, string.Empty, (double)order.Amount, (double)order.Price, ConvertState(order.Checkpoint), false);
                    }
                    ts.bidBook.GetBestAsk(out ts.askPrice, out ts.askSize);
                }
                if (ts.askPrice < ts.bidPrice)
                {
                    // A crossed book is logged with its negative spread and the socket closed; a
                    // Closed event that follows goes through ia_Closed. This message is still
                    // processed to the end.
                    AppendLog(StringTable.Get(-473074631) + (ts.askPrice - ts.bidPrice).ToString() + " ON " + ts.Name + "\r\n");
                    _ws.Close();
                }
                // A bid size moving from 5 to 5.0000005 changes by 5e-7, so no event is raised.
                bool changed = Math.Abs(ts.bidPrice - oldBid) > 1e-06 || Math.Abs(ts.askPrice - oldAsk) > 1e-06
                    || Math.Abs(ts.askSize - oldAskSize) > 1e-06 || Math.Abs(ts.bidSize - oldBidSize) > 1e-06;
                if (changed)
                {
                    ts.bidTime = DateTime.Now;
                    ts.askTime = DateTime.Now;
                    ItemUpdated?.Invoke(this, ts);
                }
                return;
            }
        }
        catch (Exception ex)
        {
            // A parse or book failure logs the stack trace and raw frame, then closes the socket
            // so the close path rebuilds books and subscriptions. A failing close is ignored.
            AppendLog("error in processDepth : " + ex.StackTrace);
            AppendLog("more details : " + e.Message);
            try
            {
                if (_ws != null)
                {
                    _ws.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void ia_Closed(object sender, EventArgs e)
    {
        foreach (Instrument ts in Items)
        {
            // All books are emptied so the next open and resubscribe start them from empty lists.
            ts.bidBook.bids.Clear();
            ts.bidBook.asks.Clear();
        }
        AppendLog("Connection Closed");
        reconnectTimer.Enabled = false;
        // Disconnect sets DISCONNECTED before closing, so a requested close stays down. Any other
        // close passes through BROKEN to CONNECTING and re-enables the timer, and listeners see
        // only the final value.
        if (Connected != ConnectionStatus.DISCONNECTED)
        {
            Connected = ConnectionStatus.BROKEN;
            reconnectTimer.Enabled = true;
            Connected = ConnectionStatus.CONNECTING;
        }
        if (StatusChanged != null)
        {
            StatusChanged(this, Connected);
        }
    }

    private void ia_Errored(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        // Books are cleared and the error logged, but status and timer are left alone; in this
        // class, a retry starts only when a Closed event follows.
        foreach (Instrument ts in Items)
        {
            ts.bidBook.bids.Clear();
            ts.bidBook.asks.Clear();
        }
        AppendLog("Connection errored : " + e.Exception.Message);
    }

    public async Task Connect()
    {
        Connected = ConnectionStatus.CONNECTING;
        if (_ws != null)
        {
            // The old handlers are detached before the old socket closes, so its Closed event
            // cannot reach ia_Closed and start another retry cycle against the new socket.
            _ws.Opened -= new EventHandler(ia_Opened);
            _ws.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(ia_Errored);
            _ws.Closed -= new EventHandler(ia_Closed);
            _ws.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(ia_MessageReceived);
            _ws.Close();
        }
        // TLS 1.0, 1.1 and 1.2 are allowed for the connection.
        _ws = new WebSocket(Url, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null
            , System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12
            , 0);
        _ws.Opened += new EventHandler(ia_Opened);
        _ws.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(ia_Errored);
        _ws.Closed += new EventHandler(ia_Closed);
        _ws.MessageReceived += new EventHandler<MessageReceivedEventArgs>(ia_MessageReceived);
        try
        {
            // WebSocket4Net reports the outcome through the Opened, Error and Closed events. This
            // catch handles only an immediate throw, marking the connection BROKEN and letting the
            // timer retry. The method contains no await, so its task completes synchronously.
            _ws.Open();
        }
        catch (Exception e)
        {
            AppendLog("failed to connect to exchange server : " + e.Message);

            Connected = ConnectionStatus.BROKEN;
            if (StatusChanged != null)
            {
                StatusChanged(this, Connected);
            }
            reconnectTimer.Enabled = true;
        }
    }

    public async Task Disconnect()
    {
        // The status must be set before Close so ia_Closed treats the close as requested.
        // StatusChanged is raised there when the close arrives, and not at all if no socket
        // exists.
        Connected = ConnectionStatus.DISCONNECTED;
        reconnectTimer.Enabled = false;
        if (_ws != null)
        {
            _ws.Close();
        }
        AppendLog("Force Closed");
    }

    public Instrument FindItem(string name)
    {
        try
        {
            // This is a linear search on exact Name, returning the first match. A null Items
            // throws inside the try and yields null.
            foreach (Instrument ts in Items)
            {
                if (ts.Name == name)
                {
                    return ts;
                }
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    public void SubscribeItem(string sy1)
    {
        Instrument ts = FindItem(sy1);
        if (ts == null)
        {
            return;
        }
        // Unknown names are ignored. The books are emptied before the request so the answering
        // snapshot fills clean lists. This needs a socket from Connect, and it differs from
        // UnsubscribeItem only in the last constructor argument.
        ts.bidBook.bids.Clear();
        ts.bidBook.asks.Clear();
        ChannelJoinMessage msg = new ChannelJoinMessage(151, StringTable.Get(-473076660), sy1, true);
        string s = msg.ToJson();
        _ws.Send(s);
    }

    public void UnsubscribeItem(string sy1)
    {
        Instrument ts = FindItem(sy1);
        if (ts == null)
        {
            return;
        }
        // Leaving a channel also empties that instrument's books.
        ts.bidBook.bids.Clear();
        ts.bidBook.asks.Clear();
        ChannelJoinMessage msg = new ChannelJoinMessage(151, StringTable.Get(-473076660), sy1, false);
        string s = msg.ToJson();
        _ws.Send(s);
    }

    #region ClientBase

    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

    /// <summary>
    /// Status reads and writes Connected, so setting it to DISCONNECTED through the interface also
    /// keeps ia_Closed from re-enabling the timer.
    /// </summary>
    ConnectionStatus ClientBase.Status { get { return Connected; } set { Connected = value; } }

    ItemList ClientBase.Instruments { get { return Items; } set { Items = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { StateChanged += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { ItemUpdated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }

    /// <summary>
    /// Both tasks are already complete when returned, since Connect and Disconnect run without
    /// awaiting.
    /// </summary>
    Task ClientBase.ConnectAsync() { return Connect(); }

    Task ClientBase.DisconnectAsync() { return Disconnect(); }

    #endregion
}
