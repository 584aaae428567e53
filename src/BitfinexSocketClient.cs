/*
 * Keeps one WebSocket4Net connection to Url, subscribes every entry of Instruments once it opens,
 * and turns incoming JSON messages into per-instrument order books and top-of-book quotes.
 * ConnectAsync builds the socket and wires four handlers: OnOpened sends the subscriptions, and
 * OnMessageReceived fills bidBook and copies its first levels into the instrument. Status, the
 * reconnect timer and the books are shared by these handlers. A close while Status is not
 * DISCONNECTED arms the timer, whose ticks call ConnectAsync until OnOpened stops it. Instruments
 * must be assigned before connecting, since OnOpened and OnClosed read it unchecked.
 */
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
    public void StatusNote(string value) { statusNote = value; }
    public ItemList Instruments { get; set; }
    public List<string> Log { get; set; }

    public event QuoteHandler2 QuoteChanged;
    public event QuoteHandler QuoteUpdated;
    public event OrderUpdatedHandler OrderUpdated;
    public event StatusChangedHandler StatusChanged;

    private System.Timers.Timer reconnectTimer = null;
    private WebSocket socket;

    /// <summary>
    /// Chains to the parameterless constructor so the timer and default Url exist before session,
    /// host and token are stored.
    /// </summary>
    public BitfinexSocketClient(SessionQualifier session, string host, string token)
            : this()
    {
        Session = session;
        Host = host;
        Token = token;
    }

    public BitfinexSocketClient()
    {
        Initialize();
    }

    public void Initialize()
    {
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        // With AutoReset on, the timer keeps firing every 5000 ms while enabled, so each failed
        // attempt is retried until OnOpened or DisconnectAsync turns it off.
        reconnectTimer = new System.Timers.Timer(5000);
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnReconnectTimer);
        reconnectTimer.Enabled = false;
        SetDefaultUrl();
    }

    public void OnReconnectTimer(object sender, System.Timers.ElapsedEventArgs e)
    {
        // The returned task is not awaited; ConnectAsync logs a failed Open itself and re-arms the
        // timer.
        ConnectAsync();
    }

    /// <summary>
    /// Entries are inserted at index 0, so Log reads newest first; any exception, including a null
    /// Log, is swallowed so logging never breaks a handler.
    /// </summary>
    public void WriteLog(string message)
    {
        try
        {
            string time = System.DateTime.Now.ToString(StringTable.ye(-473074164));
            Log.Insert(0, time + StringTable.ye(-473043713) + message);
        }
        catch (System.Exception)
        {
        }
    }

    private void SetDefaultUrl()
    {
        Url = StringTable.ye(-473078208);
    }

    /// <summary>
    /// Resubscribing every instrument on each open means a reconnect rebuilds all books from fresh
    /// data, because Subscribe clears each book before sending.
    /// </summary>
    private void OnOpened(object sender, System.EventArgs e)
    {
        WriteLog(StringTable.ye(-473073983));
        reconnectTimer.Enabled = false;
        Status = FXCommonObjects.ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
        for (int i = 0; i < Instruments.Count; i++)
        {
            Instrument instrument = Instruments[i];
            Subscribe(instrument.Name);
        }
    }

    /// <summary>
    /// A message carrying the first key is only logged for the two compared names. Otherwise the
    /// message needs both the type key and the market key and a known instrument, or it is dropped.
    /// Any exception logs the stack and raw text and closes the socket, which leads through
    /// OnClosed to a reconnect unless Status is DISCONNECTED.
    /// </summary>
    private void OnMessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
        try
        {
            Instrument instrument;
            JsonObject message = (JsonObject)JsonConvert.Import(e.Message);
            if (message[StringTable.ye(-473074179)] != null)
            {
                string eventName = message[StringTable.ye(-473074179)].ToString();
                if (eventName == StringTable.ye(-473042889))
                {
                    WriteLog(StringTable.ye(-473078227) + message[StringTable.ye(-473052662)].ToString());
                    return;
                }
                else if (eventName.Trim() == StringTable.ye(-473074207))
                {
                    JsonArray data = (JsonArray)message[StringTable.ye(-473078257)];
                    string text = data.ToString();
                    WriteLog(StringTable.ye(-473078019) + text);
                    return;
                }
            }
            if (message[StringTable.ye(-473078054)] == null)
            {
                return;
            }
            string type = message[StringTable.ye(-473078054)].ToString();
            if (message[StringTable.ye(-473078079)] == null)
            {
                return;
            }
            // FindInstrument compares with ==, so only instruments whose Name is stored in lower
            // case can match.
            string market = message[StringTable.ye(-473078079)].ToString().ToLower();
            {
                instrument = FindInstrument(market);
                if (instrument == null)
                {
                    return;
                }
                if (type == StringTable.ye(-473074240))
                {
                    Point2D level = new Point2D();
                    double.TryParse(message[StringTable.ye(-473043827)].ToString(), out level.X);
                    double.TryParse(message[StringTable.ye(-473045198)].ToString(), out level.Y);
                    // Y becomes size divided by price: X = 2 and Y = 10 give Y = 5. A field that
                    // fails to parse leaves 0, and a zero X makes Y infinite or NaN.
                    level.Y /= level.X;
                    // The side flag defaults to 1 and becomes 0 only when the field matches the
                    // one compared string; this flag goes to UpdateLevel along with the tick size.
                    int side = 1;
                    if (message[StringTable.ye(-473052692)].ToString() == StringTable.ye(-473043824))
                    {
                        side = 0;
                    }
                    instrument.bidBook.UpdateLevel(level, side, instrument.tickSize);
                }

                // A snapshot replaces both sides outright, keeping at most the first 1000 levels
                // of each in the order received, so index 0 is whatever the message lists first.
                if (type == StringTable.ye(-473078082))
                {
                    instrument.bidBook.Bids.Clear();
                    instrument.bidBook.Asks.Clear();
                    JsonArray bidLevels = (JsonArray)message[StringTable.ye(-473046536)];
                    JsonArray askLevels = (JsonArray)message[StringTable.ye(-473046539)];
                    for (int i = 0; i < System.Math.Min(1000, bidLevels.Count); i++)
                    {
                        Point2D bid = new Point2D();
                        JsonObject entry = (JsonObject)bidLevels[i];
                        double.TryParse(entry[StringTable.ye(-473043827)].ToString(), out bid.X);
                        double.TryParse(entry[StringTable.ye(-473045198)].ToString(), out bid.Y);
                        bid.Y /= bid.X;
                        instrument.bidBook.Bids.Add(bid);
                    }
                    for (int j = 0; j < System.Math.Min(1000, askLevels.Count); j++)
                    {
                        Point2D ask = new Point2D();
                        JsonObject entry = (JsonObject)askLevels[j];
                        double.TryParse(entry[StringTable.ye(-473043827)].ToString(), out ask.X);
                        double.TryParse(entry[StringTable.ye(-473045198)].ToString(), out ask.Y);
                        ask.Y /= ask.X;
                        instrument.bidBook.Asks.Add(ask);
                    }
                }
                // Quotes are copied only when both sides have levels; otherwise the instrument
                // keeps its previous prices and times, which are local clock times.
                if (instrument.bidBook.Asks.Count > 0 && instrument.bidBook.Bids.Count > 0)
                {
                    instrument.askPrice = instrument.bidBook.Asks[0].X;
                    instrument.askSize = instrument.bidBook.Asks[0].Y;
                    instrument.bidPrice = instrument.bidBook.Bids[0].X;
                    instrument.bidSize = instrument.bidBook.Bids[0].Y;
                    instrument.bidTime = System.DateTime.Now;
                    instrument.askTime = System.DateTime.Now;
                }
            }
        }
        catch (System.Exception ex)
        {
            WriteLog(StringTable.ye(-473073802) + ex.StackTrace);
            WriteLog(StringTable.ye(-473076631) + e.Message);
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

    /// <summary>
    /// Books are emptied so no stale levels survive the drop. Unless DisconnectAsync set
    /// DISCONNECTED, the timer is armed and listeners receive CONNECTING; the BROKEN value is
    /// overwritten before any listener sees it.
    /// </summary>
    private void OnClosed(object sender, System.EventArgs e)
    {
        foreach (Instrument j in Instruments)
        {
            j.bidBook.Bids.Clear();
            j.bidBook.Asks.Clear();
        }

        WriteLog(StringTable.ye(-473073834));
        reconnectTimer.Enabled = false;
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

    /// <summary>
    /// Only the books and the log change here; Status and the timer are left alone, so a reconnect
    /// depends on a Closed event following.
    /// </summary>
    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        foreach (Instrument j in Instruments)
        {
            j.bidBook.Bids.Clear();
            j.bidBook.Asks.Clear();
        }

        WriteLog(StringTable.ye(-473073854) + e.Exception.Message);
    }

    /// <summary>
    /// Each call builds a new socket and stores it in this instance's field,
    /// after detaching the previous one's handlers and closing it.
    /// </summary>
    public async Task ConnectAsync()
    {
        // Status becomes CONNECTING without raising StatusChanged.
        Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        if (socket != null)
        {
            // Handlers are detached before Close so the old socket's close cannot run OnClosed and
            // arm a second reconnect; removal works because a new delegate for the same method and
            // target compares equal.
            socket.Opened -= new EventHandler(OnOpened);
            socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnError);
            socket.Closed -= new EventHandler(OnClosed);
            socket.MessageReceived -= new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(OnMessageReceived);
            socket.Close();
        }
        // The socket allows TLS 1.0, 1.1 and 1.2.
        socket = new WebSocket(Url, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
        socket.Opened += new EventHandler(OnOpened);
        socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnError);
        socket.Closed += new EventHandler(OnClosed);
        socket.MessageReceived += new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(OnMessageReceived);
        try
        {
            // Only exceptions thrown synchronously by Open reach this catch; they mark the link
            // BROKEN, notify listeners and start the retry timer.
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
            reconnectTimer.Enabled = true;
        }
    }

    /// <summary>
    /// Status is set to DISCONNECTED before closing so OnClosed sees it and neither arms the timer
    /// nor reports a reconnect.
    /// </summary>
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
    /// Linear, case-sensitive search returning the first match; null means no match, or that
    /// enumeration threw, for example with Instruments unset.
    /// </summary>
    public Instrument FindInstrument(string name)
    {
        try
        {
            foreach (Instrument j in Instruments)
            {
                if (j.Name == name)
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
    /// Names not in Instruments are ignored. The book is cleared before the request so old levels
    /// cannot mix with the coming snapshot. The request is a fixed prefix, the name and a suffix,
    /// and sending requires ConnectAsync to have created the socket.
    /// </summary>
    public void Subscribe(string name)
    {
        var instrument = FindInstrument(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        {
            string request = StringTable.ye(-473078102) + instrument.Name + StringTable.ye(-473075711);
            socket.Send(request);
        }
    }

    /// <summary>
    /// Builds its request like Subscribe with a different prefix and the same suffix, also clearing
    /// the book first.
    /// </summary>
    public void Unsubscribe(string name)
    {
        var instrument = FindInstrument(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        {
            string request = StringTable.ye(-473077920) + instrument.Name + StringTable.ye(-473075711);
            socket.Send(request);
        }
    }

    #region ClientBase
    /// <summary>
    /// Explicit ClientBase members route session access and handler registration to this class's
    /// field and events.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { QuoteChanged += handler; }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { QuoteUpdated += handler; }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }
    #endregion
}
