using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using WebSocket4Net;

internal sealed class BitfinexSocketClient : ClientBase
{
    public string Url { get; set; }
    public string Host { get; set; }
    public string Token { get; set; }
    public string SessionId { get; set; }
    public int ReconnectCount { get; set; }
    public double Interval { get; set; }
    public object SyncRoot = new object();
    public SessionQualifier Session;

    public FXCommonObjects.ConnectionStatus Status { get; set; }

    private string statusNote;
    public string StatusNote() { return statusNote; }
    public void StatusNote(string a) { statusNote = a; }
    public ItemList Instruments { get; set; }
    public List<string> Log { get; set; }

    public event QuoteHandler2 QuoteChanged;
    public event QuoteHandler QuoteUpdated;
    public event OrderUpdatedHandler OrderUpdated;
    public event StatusChangedHandler StatusChanged;

    private System.Timers.Timer reconnectTimer = null;
    private WebSocket socket;

    public BitfinexSocketClient(SessionQualifier a, string r, string @as)
            : this()
    {
        Session = a;
        Host = r;
        Token = @as;
    }

    public BitfinexSocketClient()
    {
        Initialize();
    }

    public void Initialize()
    {
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        // The reconnect timer starts disabled and is turned on only after a failed open or an
        // unrequested close.
        reconnectTimer = new System.Timers.Timer(5000);
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnReconnectTimer);
        reconnectTimer.Enabled = false;
        SetDefaultUrl();
    }

    public void OnReconnectTimer(object a, System.Timers.ElapsedEventArgs r)
    {
        ConnectAsync();
    }

    public void WriteLog(string a)
    {
        try
        {
            // Newest entries go to the front of the log; any failure, including a null Log, is
            // swallowed so logging never breaks the caller.
            string @as = System.DateTime.Now.ToString(StringTable.ye(-473074164));
            Log.Insert(0, @as + StringTable.ye(-473043713) + a);
        }
        catch (System.Exception)
        {
        }
    }

    private void SetDefaultUrl()
    {
        Url = StringTable.ye(-473078208);
    }

    private void OnOpened(object a, System.EventArgs r)
    {
        WriteLog(StringTable.ye(-473073983));
        reconnectTimer.Enabled = false;
        Status = FXCommonObjects.ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
        // Every instrument is resubscribed on each open, so after a reconnect all watched markets
        // resume without caller action.
        for (int by = 0; by < Instruments.Count; by++)
        {
            Instrument @do = Instruments[by];
            Subscribe(@do.Name);
        }
    }

    private void OnMessageReceived(object a, WebSocket4Net.MessageReceivedEventArgs r)
    {
        try
        {
            Instrument @as;
            JsonObject by = (JsonObject)JsonConvert.Import(r.Message);
            if (by[StringTable.ye(-473074179)] != null)
            {
                string @add = by[StringTable.ye(-473074179)].ToString();
                if (@add == StringTable.ye(-473042889))
                {
                    WriteLog(StringTable.ye(-473078227) + by[StringTable.ye(-473052662)].ToString());
                    return;
                }
                else if (@add.Trim() == StringTable.ye(-473074207))
                {
                    JsonArray dos = (JsonArray)by[StringTable.ye(-473078257)];
                    string dot = dos.ToString();
                    WriteLog(StringTable.ye(-473078019) + dot);
                    return;
                }
            }
            if (by[StringTable.ye(-473078054)] == null)
            {
                return;
            }
            string und = by[StringTable.ye(-473078054)].ToString();
            if (by[StringTable.ye(-473078079)] == null)
            {
                return;
            }
            // The market name is lower-cased before lookup, so instrument names must be stored in
            // lower case for FindInstrument to match.
            string uns = by[StringTable.ye(-473078079)].ToString().ToLower();
            {
                @as = FindInstrument(uns);
                if (@as == null)
                {
                    return;
                }
                if (und == StringTable.ye(-473074240))
                {
                    Point2D on = new Point2D();
                    double.TryParse(((JsonObject)by)[StringTable.ye(-473043827)].ToString(), out on.X);
                    double.TryParse(((JsonObject)by)[StringTable.ye(-473045198)].ToString(), out on.Y);
                    on.Y /= on.X;
                    // The update flag defaults to 1 and becomes 0 only when the field matches the
                    // one compared string; this flag goes to UpdateLevel along with the tick size.
                    int and = 1;
                    if (((JsonObject)by)[StringTable.ye(-473052692)].ToString() == StringTable.ye(-473043824))
                    {
                        and = 0;
                    }
                    @as.bidBook.UpdateLevel(on, and, @as.tickSize);
                }

                if (und == StringTable.ye(-473078082))
                {
                    // A snapshot replaces both sides of the book entirely, so the old levels are
                    // cleared before the new ones are added.
                    @as.bidBook.Bids.Clear();
                    @as.bidBook.Asks.Clear();
                    JsonArray dok = (JsonArray)by[StringTable.ye(-473046536)];
                    JsonArray dol = (JsonArray)by[StringTable.ye(-473046539)];
                    // At most the first 1000 entries of each side are copied; the rest of the
                    // snapshot is dropped.
                    for (int @in = 0; @in < System.Math.Min(1000, ((System.Collections.CollectionBase)dok).Count); @in++)
                    {
                        Point2D @do = new Point2D();
                        JsonObject dom = (JsonObject)dok[@in];
                        double.TryParse(((JsonObject)dom)[StringTable.ye(-473043827)].ToString(), out @do.X);
                        double.TryParse(((JsonObject)dom)[StringTable.ye(-473045198)].ToString(), out @do.Y);
                        // Each level's second value is divided by its price before it is stored,
                        // so a level with 500 as its second value at price 250 keeps 2; a price of
                        // zero yields infinity or NaN rather than an exception.
                        @do.Y /= @do.X;
                        @as.bidBook.Bids.Add(@do);
                    }
                    for (int @is = 0; @is < System.Math.Min(1000, ((System.Collections.CollectionBase)dol).Count); @is++)
                    {
                        Point2D @if = new Point2D();
                        JsonObject don = (JsonObject)dol[@is];
                        double.TryParse(((JsonObject)don)[StringTable.ye(-473043827)].ToString(), out @if.X);
                        double.TryParse(((JsonObject)don)[StringTable.ye(-473045198)].ToString(), out @if.Y);
                        @if.Y /= @if.X;
                        @as.bidBook.Asks.Add(@if);
                    }
                }
                // Best prices are taken from index 0 of each side and only when both sides hold at
                // least one level, so a one-sided book leaves the previous quotes untouched.
                if (@as.bidBook.Asks.Count > 0 && @as.bidBook.Bids.Count > 0)
                {
                    @as.askPrice = @as.bidBook.Asks[0].X;
                    @as.askSize = @as.bidBook.Asks[0].Y;
                    @as.bidPrice = @as.bidBook.Bids[0].X;
                    @as.bidSize = @as.bidBook.Bids[0].Y;
                    @as.bidTime = System.DateTime.Now;
                    @as.askTime = System.DateTime.Now;
                }
            }
        }
        catch (System.Exception ex)
        {
            WriteLog(StringTable.ye(-473073802) + ex.StackTrace);
            WriteLog(StringTable.ye(-473076631) + r.Message);
            try
            {
                if (socket != null)
                {
                    socket.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnClosed(object a, System.EventArgs r)
    {
        // Books are emptied on close so stale prices are not kept; the best bid and ask fields
        // themselves are not reset here.
        foreach (Instrument j in Instruments)
        {
            j.bidBook.Bids.Clear();
            j.bidBook.Asks.Clear();
        }

        WriteLog(StringTable.ye(-473073834));
        reconnectTimer.Enabled = false;
        // Only DisconnectAsync sets DISCONNECTED before a close, so a deliberate close stays
        // closed while any other close starts the reconnect timer; the status passes through
        // BROKEN but listeners only ever see CONNECTING.
        if (Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            Status = FXCommonObjects.ConnectionStatus.BROKEN;
            reconnectTimer.Enabled = true;
            Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        }
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
    }

    private void OnError(object a, SuperSocket.ClientEngine.ErrorEventArgs r)
    {
        foreach (Instrument j in Instruments)
        {
            j.bidBook.Bids.Clear();
            j.bidBook.Asks.Clear();
        }

        WriteLog(StringTable.ye(-473073854) + r.Exception.Message);
    }

    /// <summary>
    /// Each call builds a new socket and stores it in this instance's field,
    /// after detaching the previous one's handlers and closing it.
    /// </summary>
    public async Task ConnectAsync()
    {
        Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        if (socket != null)
        {
            socket.Opened -= new EventHandler(OnOpened);
            socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnError);
            socket.Closed -= new EventHandler(OnClosed);
            socket.MessageReceived -= new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(OnMessageReceived);
            socket.Close();
        }
        socket = new WebSocket(Url, string.Empty, (List<KeyValuePair<string, string>>)null, (List<KeyValuePair<string, string>>)null, string.Empty, string.Empty, WebSocketVersion.None, (EndPoint)null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
        socket.Opened += new EventHandler(OnOpened);
        socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnError);
        socket.Closed += new EventHandler(OnClosed);
        socket.MessageReceived += new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(OnMessageReceived);
        try
        {
            socket.Open();
        }
        catch (Exception ex)
        {
            WriteLog(StringTable.ye(-473074123) + ex.Message);
            Status = FXCommonObjects.ConnectionStatus.BROKEN;
            if (StatusChanged != null)
            {
                StatusChanged(this, Status);
            }
            // The timer fires every 5 seconds with AutoReset, so ConnectAsync is retried
            // repeatedly until OnOpened or OnClosed disables it.
            reconnectTimer.Enabled = true;
        }
    }

    public async Task DisconnectAsync()
    {
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        reconnectTimer.Enabled = false;
        if (socket != null)
        {
            socket.Close();
        }
        WriteLog(StringTable.ye(-473074155));
    }

    /// <summary>
    /// Returns null on no match or on any exception during the scan, such as a null list or a
    /// change made to it during iteration.
    /// </summary>
    public Instrument FindInstrument(string a)
    {
        try
        {
            foreach (Instrument j in Instruments)
            {
                if (j.Name == a)
                {
                    return j;
                }
            }
        }
        catch (System.Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Clears the local book before sending so that only data arriving after the request fills it;
    /// sending needs an open socket from ConnectAsync.
    /// </summary>
    public void Subscribe(string a)
    {
        var by = FindInstrument(a);
        if (by == null)
        {
            return;
        }
        by.bidBook.Bids.Clear();
        by.bidBook.Asks.Clear();
        {
            string @do = StringTable.ye(-473078102) + by.Name + StringTable.ye(-473075711);
            socket.Send(@do);
        }
    }

    /// <summary>
    /// The book is cleared here as well, so no stale levels remain after the market stops updating.
    /// </summary>
    public void Unsubscribe(string a)
    {
        var by = FindInstrument(a);
        if (by == null)
        {
            return;
        }
        by.bidBook.Bids.Clear();
        by.bidBook.Asks.Clear();
        {
            string @do = StringTable.ye(-473077920) + by.Name + StringTable.ye(-473075711);
            socket.Send(@do);
        }
    }

    #region ClientBase
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { QuoteChanged += handler; }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { QuoteUpdated += handler; }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }
    #endregion
}
