/*
 * Keeps a websocket market-data feed for a list of instruments. Connect first fetches the
 * endpoint, token and ping settings over HTTP, then opens a socket whose open handler subscribes
 * each instrument, and each subscription loads an HTTP order-book snapshot. Messages that arrive
 * during subscription are queued, then replayed and parsed into incremental book changes or
 * last-trade tickers. QuoteUpdated fires only when the best bid/ask price or size moves. A
 * five-second timer retries Connect after a close or a failed open unless Status is DISCONNECTED,
 * which Disconnect sets before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using FXCommonObjects;
using System.Timers;

using System.Threading.Tasks;
using WebSocket4Net;
using SuperSocket.ClientEngine;
using Jayrock.Json;
using Jayrock.Json.Conversion;

internal sealed class QuoteFeed2 : ClientBase
{
    public object syncRoot;
    public SessionQualifier sessionQualifier;
    private string publicKey;
    public event QuoteHandler2 TickerReceived;
    public event QuoteHandler QuoteUpdated;
    public event OrderUpdatedHandler OrderUpdated;
    public event StatusChangedHandler StatusChanged;
    private System.Timers.Timer reconnectTimer;
    /// <summary>
    /// Each instance owns its socket, and a Connect replaces only that instance's socket.
    /// </summary>
    private WebSocket4Net.WebSocket socket;
    /// <summary>
    /// Messages received while ready is false. Connect clears the list and OnOpened replays it in
    /// arrival order.
    /// </summary>
    private List<string> pendingMessages;
    /// <summary>
    /// False while OnOpened is subscribing, so OnMessageReceived queues messages instead of
    /// applying them to books whose snapshot may not be loaded yet.
    /// </summary>
    private bool ready;
    private string token;
    /// <summary>
    /// Milliseconds between pings, compared against TotalMilliseconds in OnMessageReceived. It
    /// stays 50000 until LoadConnectionInfo replaces it with the server's value.
    /// </summary>
    private int pingInterval;
    private int pingTimeout;
    /// <summary>
    /// Holds the last value produced by GetNonce, in milliseconds since the Unix epoch.
    /// </summary>
    private UInt64 nonce;
    private DateTime epoch;
    /// <summary>
    /// Time of the last ping sent, or of the last open, whichever is later.
    /// </summary>
    private DateTime lastPing;

    /// <summary>
    /// Chains to the parameterless constructor so the timer, queue and defaults exist before the
    /// session and keys are stored.
    /// </summary>
    public QuoteFeed2(SessionQualifier session, string apiKey, string apiSecret)
        : this()
    {
        sessionQualifier = session;
        ApiKey = apiKey;
        ApiSecret = apiSecret;
    }
    public QuoteFeed2()
    {
        syncRoot = new object();
        TickerReceived = null;
        QuoteUpdated = null;
        OrderUpdated = null;
        StatusChanged = null;
        reconnectTimer = null;
        pendingMessages = (new List<string>());
        ready = false;
        token = string.Empty;
        pingInterval = 50000;
        pingTimeout = 0;
        nonce = 0;
        epoch = new DateTime(1970, 1, 1);
        lastPing = DateTime.Now;
        // Runs last so Status starts as DISCONNECTED and the reconnect timer exists before any
        // Connect or OnClosed can touch it.
        this.Initialize();
    }
    #region Properties
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }
    public string Tag { get; set; }
    public int Index { get; set; }
    public double Factor { get; set; }
    public ConnectionStatus Status { get; set; }
    public ItemList Instruments { get; set; }
    public List<string> Log { get; set; }
    #endregion
    #region private string publicKey
    public string GetPublicKey()
    {
        return publicKey;
    }
    public void SetPublicKey(string value)
    {
        publicKey = value;
    }
    #endregion

    public string GetNonce()
    {
        // The cast truncates fractional milliseconds, so 1234.9 ms becomes 1234, and two calls in
        // the same millisecond return the same string.
        nonce = (UInt64)(DateTime.UtcNow - epoch).TotalMilliseconds;
        return nonce.ToString();
    }
    public void SetNonce(string value)
    {
    }

    public void Initialize()
    {
        this.Status = ConnectionStatus.DISCONNECTED;
        // The timer has a 5000 ms interval and AutoReset, so while it is enabled it keeps calling
        // Connect every five seconds until OnOpened or Disconnect turns it off.
        this.reconnectTimer = new System.Timers.Timer(5000);
        this.reconnectTimer.AutoReset = true;
        this.reconnectTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnReconnectTimer);
        // The timer starts disabled. Only OnClosed (when not deliberately disconnected) and a
        // throwing Open enable it.
        this.reconnectTimer.Enabled = false;
    }
    public void OnReconnectTimer(object sender, ElapsedEventArgs e)
    {
        // The Task returned by Connect is discarded. Each tick starts a new attempt that replaces
        // the current socket.
        this.Connect();
    }
    public void AddLog(string message)
    {
        // Newest entries go to index 0. Log must be assigned by the owner: if it is null, Insert
        // throws and the catch drops the entry.
        try
        {
            string time = DateTime.Now.ToString(StringTable.ye(-473074164));
            this.Log.Insert(0, time + StringTable.ye(-473043713) + message);
        }
        catch (Exception)
        {
        }
    }
    private void ResetEndpoint()
    {
        this.Endpoint = StringTable.ye(-473080149);
    }

        /// <summary>
        /// Handles an opened connection: subscribes all instruments and replays queued messages.
        /// </summary>
    private void OnOpened(object sender, EventArgs e)
    {
        this.AddLog(StringTable.ye(-473073983));
        // Restarting the ping clock here makes the first ping wait a full interval after the
        // socket opens.
        this.lastPing = DateTime.Now;

        // The connection is up, so the retry timer is stopped to keep it from replacing this
        // socket.
        this.reconnectTimer.Enabled = false;

        this.Status = ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
            StatusChanged(this, this.Status);
        // Each Subscribe sends requests and makes an HTTP snapshot call. Messages received
        // meanwhile are queued rather than applied to half-loaded books.
        this.ready = false;
        for (int i = 0; i < this.Instruments.Count; i++)
        {
            Instrument instrument = this.Instruments[i];
            this.Subscribe(instrument.Name);
        }
        this.ready = true;
        // Replays messages queued during subscription. Updates older than the snapshot are then
        // dropped by the sequence check in ProcessMessage.
        for (int i = 0; i < this.pendingMessages.Count; i++)
        {
            this.ProcessMessage(this.pendingMessages[i]);
        }

    }
    private void ProcessMessage(string message)
    {
        JsonObject json = (JsonObject)JsonConvert.Import(message);
        try
        {
            // Messages whose first checked field does not equal a fixed value are ignored
            // entirely.
            string or = json[StringTable.ye(-473048767)].ToString();
            if (or != StringTable.ye(-473052662))
                return;
            string kind = json[StringTable.ye(-473080892)].ToString();
            string key = json[StringTable.ye(-473076734)].ToString();
            // Keys containing a marker string are matched against Name, and others against
            // symbolCode, which Subscribe sets for the ticker channel. An unknown key returns
            // without effect.
            Instrument instrument = key.Contains(StringTable.ye(-473080906)) ? this.Instruments.FirstOrDefault((Instrument e) => e.Name == key) : this.Instruments.FirstOrDefault((Instrument e) => e.symbolCode == key);
            if (instrument == null)
                return;
            // These are the best levels before the update. The check at the end compares against
            // them to decide whether QuoteUpdated fires.
            Double bid = instrument.bidPrice;
            Double ask = instrument.askPrice;
            Double askSize = instrument.askSize;
            Double bidSize = instrument.bidSize;
            if (kind == StringTable.ye(-473080918))
            {
                JsonObject tp = (JsonObject)json[StringTable.ye(-473046322)];
                long nonceNum = long.Parse(tp[StringTable.ye(-473080929)].ToString());
                // The update's sequence number must exceed the snapshot number stored by
                // LoadOrderBook. With a snapshot at 500, update 500 is dropped and 501 is applied.
                // The shown code does not advance count.
                if (nonceNum <= instrument.bidBook.count)
                    return;
                string data = tp[StringTable.ye(-473080946)].ToString();

                // The payload holds price, action and size separated by commas. Fewer than three
                // fields throws, and the catch logs it.
                string[] arrdata = data.Split(',');
                Double price = double.Parse(arrdata[0]);
                string action = arrdata[1];
                Double size = double.Parse(arrdata[2]);
                // For the ask side, a size below 1e-8 counts as zero: it removes an existing
                // level, and for an unknown price it returns early without any event.
                if (action == StringTable.ye(-473043834))
                {
                    Point2D askLevel = instrument.bidBook.Asks.FirstOrDefault((Point2D h) => h.X == price);
                    if (askLevel != null)
                    {
                        if (size < 1e-8)
                        {
                            instrument.bidBook.Asks.Remove(askLevel);
                        }
                        else
                        {
                            askLevel.Y = size;
                        }
                    }
                    else
                    {
                        if (size < 1e-8)
                            return;
                        askLevel = new Point2D();
                        askLevel.Y = size;
                        askLevel.X = price;
                        // Asks stay ascending. The new level goes before the first higher price:
                        // asks 1.10, 1.20 plus 1.15 gives i = 1, so the order is 1.10, 1.15, 1.20.
                        // If no price is higher, i equals Count and the level is appended.
                        int i = 0;
                        for (i = 0; i < instrument.bidBook.Asks.Count; i++)
                        {
                            if (instrument.bidBook.Asks[i].X > price)
                                break;
                        }
                        instrument.bidBook.Asks.Insert(i, askLevel);
                    }
                    // Recomputes the instrument's best ask price and size from the updated list.
                    instrument.bidBook.BestAsk(out instrument.askPrice, out instrument.askSize);
                }
                // The bid side mirrors the ask branch, with the same zero-size rule.
                if (action == StringTable.ye(-473043824))
                {
                    Point2D bidLevel = instrument.bidBook.Bids.FirstOrDefault((Point2D h) => h.X == price);
                    if (bidLevel != null)
                    {
                        if (size < 1e-8)
                        {
                            instrument.bidBook.Bids.Remove(bidLevel);
                        }
                        else
                        {
                            bidLevel.Y = size;
                        }
                    }
                    else
                    {
                        if (size < 1e-8)
                            return;
                        bidLevel = new Point2D();
                        bidLevel.Y = size;
                        bidLevel.X = price;
                        // Bids stay descending. The new level goes before the first lower price:
                        // bids 1.20, 1.10 plus 1.15 gives i = 1.
                        int i = 0;
                        for (i = 0; i < instrument.bidBook.Bids.Count; i++)
                        {
                            if (instrument.bidBook.Bids[i].X < price)
                                break;
                        }
                        instrument.bidBook.Bids.Insert(i, bidLevel);
                    }
                    instrument.bidBook.BestBid(out instrument.bidPrice, out instrument.bidSize);
                }
            }
            // Ticker messages pass the last price and size to TickerReceived under the
            // instrument's Name. They leave the book unchanged, so the check below does not fire
            // for them.
            if (kind == StringTable.ye(-473081741))
            {
                JsonObject tp = (JsonObject)json[StringTable.ye(-473046322)];
                if (tp == null)
                    return;
                Double dem_last = Double.Parse(tp[StringTable.ye(-473043827)].ToString());
                Double dem_last_size = Double.Parse(tp[StringTable.ye(-473056219)].ToString());
                if (TickerReceived != null)
                    this.TickerReceived(this, instrument.Name, dem_last, dem_last_size);
            }


            // Uses a tolerance of 1e-6 on each of the four values. A bid moving from 1.1000000 to
            // 1.1000005 fires nothing, while 1.1000020 fires.
            if (Math.Abs(instrument.bidPrice - bid) > 0.000001
                  || Math.Abs(instrument.askPrice - ask) > 0.000001
                  || Math.Abs(instrument.askSize - askSize) > 0.000001
                  || Math.Abs(instrument.bidSize - bidSize) > 0.000001)
            {
                // Both timestamps are set together even when only one side changed.
                instrument.bidTime = DateTime.Now;
                instrument.askTime = DateTime.Now;
                if (this.QuoteUpdated != null)
                    this.QuoteUpdated(this, instrument);
            }
        }
        catch (Exception e)
        {
            // Failures inside the try, such as a missing field, a wrong JSON type or an unparsable
            // number, are logged with the stack trace and the raw message. Processing continues
            // with the next message.
            AddLog(StringTable.ye(-473073802) + e.StackTrace);
            AddLog(StringTable.ye(-473076631) + message);
        }
    }
    private void SendPing()
    {
        // Builds the ping text around a fresh nonce, which also updates the nonce field.
        string ping = StringTable.ye(-473081753) + GetNonce() + StringTable.ye(-473081770);
        socket.Send(ping);
    }
    private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        // Pings are sent only from this handler, so a connection that receives nothing sends none.
        if ((DateTime.Now - lastPing).TotalMilliseconds >= pingInterval)
        {
            SendPing();
            lastPing = DateTime.Now;
        }
        if (ready)
            this.ProcessMessage(e.Message);
        else
            this.pendingMessages.Add(e.Message);

    }
    private void OnClosed(object sender, EventArgs e)
    {

        // Closing discards every book. Books are rebuilt from snapshots when OnOpened subscribes
        // again.
        foreach (Instrument instrument in this.Instruments)
        {
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
        }
        AddLog(StringTable.ye(-473073834));
        // The timer is disabled first and re-enabled only for an unplanned close. Status passes
        // through BROKEN and ends as CONNECTING, and StatusChanged reports it in both cases.
        reconnectTimer.Enabled = false;
        {
            if (this.Status != ConnectionStatus.DISCONNECTED)
            {
                this.Status = ConnectionStatus.BROKEN;
                this.reconnectTimer.Enabled = true;
                this.Status = ConnectionStatus.CONNECTING;
            }
            if (this.StatusChanged != null)
                this.StatusChanged(this, this.Status);
        }
    }
    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        // Errors clear the books and log the message but leave Status and the timer to OnClosed.
        foreach (Instrument instrument in this.Instruments)
        {
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
        }
        AddLog(StringTable.ye(-473073854) + e.Exception.Message);
    }
    /// <summary>
    /// The method contains no await, so the blocking HTTP call in LoadConnectionInfo and the socket
    /// setup all run on the caller's thread.
    /// </summary>
    public async Task Connect()
    {
        // The endpoint and token are refreshed on every attempt. If the request fails, the
        // previous Endpoint and token are reused.
        this.LoadConnectionInfo();
        this.pendingMessages.Clear();

        this.Status = ConnectionStatus.CONNECTING;
        // The old socket's handlers are detached before Close, so its Closed event cannot clear
        // books or re-enable the timer for the new socket.
        if (this.socket != null)
        {
            this.socket.Opened -= new EventHandler(this.OnOpened);
            this.socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnError);
            this.socket.Closed -= new EventHandler(this.OnClosed);
            this.socket.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(this.OnMessageReceived);
            this.socket.Close();
        }
        // The URL joins the endpoint, the token and a fresh nonce. The socket allows TLS 1.0
        // through 1.2.
        this.socket = new WebSocket(this.Endpoint + StringTable.ye(-473080833) + this.token + StringTable.ye(-473080863) + this.GetNonce() + StringTable.ye(-473080868), string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
        this.socket.Opened += new EventHandler(this.OnOpened);
        this.socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnError);
        this.socket.Closed += new EventHandler(this.OnClosed);
        this.socket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(this.OnMessageReceived);
        try
        {
            this.socket.Open();
        }
        catch (Exception e)
        {
            // An Open that throws is reported as BROKEN and hands retrying to the timer.
            AddLog(StringTable.ye(-473074123) + e.Message);
            this.Status = ConnectionStatus.BROKEN;
            if (this.StatusChanged != null)
                this.StatusChanged(this, this.Status);
            this.reconnectTimer.Enabled = true;
        }

    }
    public async Task Disconnect()
    {
        // DISCONNECTED is set before Close so OnClosed does not schedule a reconnect.
        this.Status = ConnectionStatus.DISCONNECTED;
        this.reconnectTimer.Enabled = false;
        if (this.socket != null)
            this.socket.Close();

        this.AddLog(StringTable.ye(-473074155));
    }
    public Instrument FindInstrument(string name)
    {
        try
        {
            // Returns the first instrument whose Name matches exactly. It returns null when none
            // matches or when Instruments is null, because the foreach then throws into the empty
            // catch.
            foreach (Instrument instrument in Instruments)
            {
                if (instrument.Name == name)
                    return instrument;
            }
        }
        catch (Exception)
        {

        }
        return null;
    }
    /// <summary>
    /// Requests the websocket endpoint, ping settings and connection token.
    /// </summary>
    private void LoadConnectionInfo()
    {
        AddLog(StringTable.ye(-473081778));

        string URL = StringTable.ye(-473042169);

        // These ServicePointManager settings are process-wide, so they affect every HTTP request
        // in the process.
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


        string str;
        HttpStatusCode statusCode;
        string status;
        Hashing.SendHttpRequest(StringTable.ye(-473081810), "", null, URL, "", StringTable.ye(-473042057), out str, out statusCode, out status, "");

        // A response counts as success only with status 200 and a body different from a fixed
        // value.
        if (statusCode == HttpStatusCode.OK && str != StringTable.ye(-473043796))
        {
            JsonObject r1 = (JsonObject)JsonConvert.Import(str);

            JsonObject tp = (JsonObject)r1[StringTable.ye(-473046322)];

            if (tp == null)
            {
                AddLog(StringTable.ye(-473081628));
                return;
            }
            JsonArray endpoints = (JsonArray)tp[StringTable.ye(-473081633)];

            if (endpoints == null)
            {
                AddLog(StringTable.ye(-473081655));
                return;
            }

            // Only the first endpoint is used. An empty array throws here.
            JsonObject ep = (JsonObject)endpoints[0];

            // Server values replace the defaults, and pingInterval is then used as milliseconds by
            // OnMessageReceived.
            this.pingInterval = int.Parse(ep[StringTable.ye(-473081685)].ToString());
            this.Endpoint = ep[StringTable.ye(-473081722)].ToString();
            this.pingTimeout = int.Parse(ep[StringTable.ye(-473081719)].ToString());
            this.token = tp[StringTable.ye(-473053792)].ToString();

            this.AddLog(string.Format(StringTable.ye(-473081497), this.Endpoint, pingInterval, pingTimeout, token));

        }
        else
        {
            AddLog(StringTable.ye(-473081540));
        }
    }
    /// <summary>
    /// Clears both sides first, so if the request fails the instrument keeps an empty book until
    /// the next load.
    /// </summary>
    public void LoadOrderBook(Instrument instrument)
    {
        AddLog(StringTable.ye(-473079886) + instrument.Name + StringTable.ye(-473079916));

        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();

        string URL = StringTable.ye(-473043740);

        ServicePointManager.Expect100Continue = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

        string str;
        HttpStatusCode statusCode;
        string status;
        Hashing.SendHttpRequest(StringTable.ye(-473081575) + instrument.Name, "", null, URL, "", StringTable.ye(-473042057), out str, out statusCode, out status, "");

        if (statusCode == HttpStatusCode.OK && str != StringTable.ye(-473043796))
        {
            JsonObject r1 = (JsonObject)JsonConvert.Import(str);

            JsonObject tp = (JsonObject)r1[StringTable.ye(-473046322)];


            JsonArray bid_objs = (JsonArray)tp[StringTable.ye(-473046539)];

            JsonArray ask_objs = (JsonArray)tp[StringTable.ye(-473046536)];

            // Stores the snapshot's sequence number. ProcessMessage drops any update numbered at
            // or below it.
            instrument.bidBook.count = long.Parse(tp[StringTable.ye(-473080929)].ToString());
            {
                // Each entry is a two-element array parsed as price (X) and size (Y) and appended
                // in the server's order. The sorted inserts in ProcessMessage rely on that order.
                for (int i = 0; i < ask_objs.Count; i++)
                {
                    Point2D o = new Point2D();
                    JsonArray oa = (JsonArray)ask_objs[i];
                    o.X = double.Parse(oa[0].ToString());
                    o.Y = double.Parse(oa[1].ToString());
                    instrument.bidBook.Bids.Add(o);
                }
                // Best levels are computed only after a side is fully loaded.
                instrument.bidBook.BestBid(out instrument.bidPrice, out instrument.bidSize);
            }
            {
                for (int i = 0; i < bid_objs.Count; i++)
                {
                    Point2D o = new Point2D();
                    JsonArray oa = (JsonArray)bid_objs[i];
                    o.X = double.Parse(oa[0].ToString());
                    o.Y = double.Parse(oa[1].ToString());
                    instrument.bidBook.Asks.Add(o);
                }
                instrument.bidBook.BestAsk(out instrument.askPrice, out instrument.askSize);
            }
        }
        else
        {
            AddLog(StringTable.ye(-473080580) + instrument.Name + StringTable.ye(-473080616) + str);
        }
    }


    /// <summary>
    /// Sends two channel requests: the book channel with id UnicId, then the ticker channel with id
    /// UnicId + 10000 (UnicId 7 gives 10007). The snapshot loads between them, and the socket must
    /// already exist from Connect.
    /// </summary>
    public void Subscribe(string name)
    {
        Instrument instrument = this.FindInstrument(name);
        if (instrument == null)
            return;
        instrument.changeCount = 0;
        instrument.description = StringTable.ye(-473081406) + instrument.Name;
        string request = StringTable.ye(-473077562) + instrument.UnicId.ToString() + StringTable.ye(-473081436) + instrument.description + StringTable.ye(-473081458);
        this.AddLog(StringTable.ye(-473079150) + instrument.Name + StringTable.ye(-473079916));

        this.socket.Send(request);
        this.LoadOrderBook(instrument);

        int tickerId = instrument.UnicId + 10000;

        // symbolCode is the key ProcessMessage matches for keys without the marker.
        instrument.symbolCode = StringTable.ye(-473082268) + instrument.Name;

        request = StringTable.ye(-473077562) + tickerId.ToString() + StringTable.ye(-473081436) + instrument.symbolCode + StringTable.ye(-473081458);
        this.socket.Send(request);
    }
    /// <summary>
    /// Uses the same two channel ids as Subscribe with different request fragments, clears the book
    /// and reloads the snapshot.
    /// </summary>
    public void Unsubscribe(string name)
    {
        Instrument instrument = this.FindInstrument(name);
        if (instrument == null)
            return;
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();

        string request = StringTable.ye(-473077562) + instrument.UnicId.ToString() + StringTable.ye(-473082299) + instrument.Name + StringTable.ye(-473081458);
        this.AddLog(StringTable.ye(-473079150) + instrument.Name + StringTable.ye(-473079916));

        this.socket.Send(request);
        this.LoadOrderBook(instrument);

        int tickerId = instrument.UnicId + 10000;
        request = StringTable.ye(-473077562) + tickerId.ToString() + StringTable.ye(-473082364) + instrument.Name + StringTable.ye(-473081458);
        this.socket.Send(request);
    }




    #region ClientBase
    /// <summary>
    /// The explicit ClientBase members map the interface onto this class's session field, Endpoint
    /// and events. ConnectAsync and DisconnectAsync return the Tasks of Connect and Disconnect.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return sessionQualifier; } set { sessionQualifier = value; } }

    string ClientBase.Url { get { return this.Endpoint; } set { this.Endpoint = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.TickerReceived += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.QuoteUpdated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.StatusChanged += handler; }

    Task ClientBase.ConnectAsync() { return this.Connect(); }

    Task ClientBase.DisconnectAsync() { return this.Disconnect(); }
    #endregion
}
