/*
 * Keeps one WebSocket connection to a quote feed and turns its JSON messages into price events for
 * the instruments in Account. ConnectAsync calls LocalReconnect, which builds a socket and
 * attaches the four handlers. When the socket opens, LocalOnConnect clears every book and
 * resubscribes each instrument. LocalOnNewMessage then raises QuoteUpdated for ticker entries, or
 * fills and updates the books and raises InstrumentUpdated. A close clears the books and, unless
 * Status is DISCONNECTED, enables a 5-second timer that calls LocalReconnect again.
 * DisconnectAsync sets DISCONNECTED first, so a later close does not start that timer.
 */
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using WebSocket4Net;

internal sealed class QuoteFeedClient4 : ClientBase
{
    public object SyncRoot;
    public SessionQualifier Qualifier;

    private string lastError;
    private System.Timers.Timer reconnectIfBroken;
    private WebSocket socket;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer and default endpoint exist
    /// before the qualifier and credentials are stored.
    /// </summary>
    public QuoteFeedClient4(SessionQualifier sessionId, string userName, string password) : this()
    {
        this.Qualifier = sessionId;
        this.UserName = userName;
        this.Password = password;
    }

    public QuoteFeedClient4()
    {
        this.SyncRoot = new object();

        this.QuoteUpdated = null;
        this.InstrumentUpdated = null;
        this.SessionFaulted = null;
        this.StatusChanged = null;
        // Initialize, called next, replaces this null with the reconnect timer.
        this.reconnectIfBroken = null;

        this.Initialize();
    }

    public string Endpoint { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string SessionToken { get; set; }

    public int RetryCount { get; set; }

    public double HeartbeatInterval { get; set; }

    public ConnectionStatus Status { get; set; }

    /// <summary>
    /// Getter and setter are paired methods that share the lastError field.
    /// </summary>
    public string LastError()
    {
        return this.lastError;
    }

    public void LastError(string value)
    {
        this.lastError = value;
    }

    public ItemList Account { get; set; }

    public List<string> LogEntries { get; set; }

    public event QuoteHandler2 QuoteUpdated;

    public event QuoteHandler InstrumentUpdated;

    public event OrderUpdatedHandler SessionFaulted;

    public event StatusChangedHandler StatusChanged;

    public void Initialize()
    {
        this.Status = ConnectionStatus.DISCONNECTED;

        // AutoReset makes the timer fire every 5000 ms until something disables it, so retries
        // repeat until LocalOnConnect runs.
        this.reconnectIfBroken = new System.Timers.Timer(5000.0d);
        this.reconnectIfBroken.AutoReset = true;
        this.reconnectIfBroken.Elapsed += new System.Timers.ElapsedEventHandler(this.OnReconnectTimerElapsed);
        this.reconnectIfBroken.Enabled = false;

        this.SetDefaultEndpoint();
    }

    /// <summary>
    /// System.Timers raises Elapsed on a thread-pool thread, and the Task that LocalReconnect
    /// returns is discarded here.
    /// </summary>
    public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
    {
        this.LocalReconnect();
    }

    #region LogPublishing

    public void AppendLog(string message)
    {
        // The prefix already ends in ": ", and a second ": " is added before the message.
        string timeStampString = System.DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff]: ");

        try
        {
            // Inserting at index 0 keeps the newest entry first. If LogEntries was never assigned,
            // the exception is swallowed and nothing is logged.
            this.LogEntries.Insert(0, timeStampString + ": " + message);
        }
        catch (Exception ex)
        {
        }
    }

    private void SetDefaultEndpoint()
    {
        // Url on ClientBase can overwrite this before a connection is made.
        this.Endpoint = StringTable.ye(-473074942);
    }

    #endregion LogPublishing

    #region WebSocketDelegates

    private void LocalOnConnect(object sender, EventArgs e)
    {
        this.AppendLog("Constructing WebSockets in API layer...");

        // Stops the retry timer once a connection has opened.
        this.reconnectIfBroken.Enabled = false;

        this.Status = FXCommonObjects.ConnectionStatus.CONNECTED;
        if (this.StatusChanged != null)
        {
            this.StatusChanged(this, this.Status);
        }

        //Send subscriptions
        foreach (Instrument prod in this.Account)
        {
            // Emptied books make incremental updates return early until a fresh snapshot arrives.
            prod.bidBook.Bids.Clear();
            prod.bidBook.Asks.Clear();
            this.ResubscribeInstrument(prod.Name);
        }
    }

    private const string PoloniexTickerMessage = "Ticker";
    private const string PoloniexOrderbookMessage = "Orderbook";

    private void LocalOnNewMessage(object sender, MessageReceivedEventArgs e)
    {
        try
        {
            // A message that is not a JSON object fails the cast and ends up in the outer catch,
            // which logs it.
            JsonObject res = (JsonObject)JsonConvert.Import(e.Message);

            // Messages without the event-name field are ignored.
            if (res[StringTable.ye(-473074706)] == null)
            {
                return;
            }

            string eventName = string.Empty;
            try
            {
                // If ToString throws, eventName stays empty and neither branch below matches.
                eventName = res[StringTable.ye(-473074706)].ToString();
            }
            catch (Exception ex)
            {
            }

            if (eventName == PoloniexTickerMessage)
            {
                #region TickerUpdate

                JsonArray updateInfo = (JsonArray)res[StringTable.ye(-473046322)];
                string indF = res[StringTable.ye(-473074746)].ToString();

                // Ticker entries are only processed when the message type field equals this one
                // value.
                if (indF.ToString() == StringTable.ye(-473074741))
                {
                    double price = 0, size = 0;

                    for (int j = 0; j < updateInfo.Length; j++)
                    {
                        JsonObject actionInfo = (JsonObject)updateInfo[j];

                        string uProd = actionInfo[StringTable.ye(-473045383)].ToString();
                        // TryParse sets the value to 0 on failure, so a bad field gives a quote of
                        // price or size 0 rather than an exception.
                        double.TryParse(actionInfo[StringTable.ye(-473043827)].ToString(), out price);
                        double.TryParse(actionInfo[StringTable.ye(-473056219)].ToString(), out size);
                        if (this.QuoteUpdated != null)
                        {
                            this.QuoteUpdated(this, uProd, price, size);
                        }
                    }
                }
                #endregion TickerUpdate
            }

            if (eventName == PoloniexOrderbookMessage)
            {
                #region OrderbookUpdate

                JsonArray actionSeq = (JsonArray)res[StringTable.ye(-473046322)];
                string arrayInfo = res[StringTable.ye(-473074746)].ToString();
                // Snapshot branch. It appends every level to its side's list as received, then
                // recomputes the best prices for all instruments.
                if (arrayInfo.ToString() == StringTable.ye(-473074774))
                {
                    int seqNumber = 0;
                    for (seqNumber = 0; seqNumber < actionSeq.Length; seqNumber++)
                    {
                        JsonObject innerInfo = (JsonObject)actionSeq[seqNumber];

                        string bookIDProdName = innerInfo[StringTable.ye(-473045383)].ToString();
                        Instrument book = this.FindInstrument(bookIDProdName);
                        // X is the price and Y is the size, parsed with double.Parse, plus the
                        // level id.
                        Point2D level = new Point2D(double.Parse(innerInfo[StringTable.ye(-473043827)].ToString()), double.Parse(innerInfo[StringTable.ye(-473056219)].ToString()), innerInfo[StringTable.ye(-473046447)].ToString());
                        if (level.Y > 0d && level.X > 0d)
                        {
                            // Size is divided by price when both are positive. For example, price
                            // 2 and size 10 store Y = 5.
                            level.Y = level.Y / level.X;
                        }

                        // A side field equal to this value goes to Asks. Every other value goes to
                        // Bids.
                        if (innerInfo[StringTable.ye(-473052692)].ToString() == StringTable.ye(-473050542))
                        {
                            book.bidBook.Asks.Add(level);
                        }
                        else
                        {
                            book.bidBook.Bids.Add(level);
                        }
                    }

                    // Best bid and ask are recomputed, and InstrumentUpdated is raised, for every
                    // instrument in Account, including ones this snapshot did not touch.
                    foreach (Instrument bRef in this.Account)
                    {
                        bRef.bidBook.BestBid(out bRef.bidPrice, out bRef.bidSize);
                        bRef.bidBook.BestAsk(out bRef.askPrice, out bRef.askSize);
                        if (this.InstrumentUpdated != null)
                        {
                            this.InstrumentUpdated(this, bRef);
                        }
                    }
                }
                else
                {
                    // The action code stays -1 if no type value matches. Code 0 reads price and
                    // size, code 1 reads size only (price stays 0), and code 2 reads neither.
                    int action = -1;
                    if (arrayInfo.ToString() == StringTable.ye(-473074741))
                    {
                        action = 0;
                    }
                    if (arrayInfo.ToString() == StringTable.ye(-473074788))
                    {
                        action = 1;
                    }
                    if (arrayInfo.ToString() == StringTable.ye(-473074815))
                    {
                        action = 2;
                    }

                    for (int i = 0; i < actionSeq.Length; i++)
                    {
                        JsonObject levelInfo = (JsonObject)actionSeq[i];

                        string prodName = levelInfo[StringTable.ye(-473045383)].ToString();
                        Instrument book = this.FindInstrument(prodName);
                        // If a found instrument has an empty bid or ask side (no snapshot yet, or
                        // cleared by a close or error), the whole handler returns. The remaining
                        // entries in this message are dropped too.
                        if (book != null && (book.bidBook.Bids.Count == 0 || book.bidBook.Asks.Count == 0))
                        {
                            return;
                        }

                        double price = 0d;
                        double size = 0d;
                        if (action == 0)
                        {
                            price = double.Parse(levelInfo[StringTable.ye(-473043827)].ToString());
                        }
                        if (action == 0 || action == 1)
                        {
                            size = double.Parse(levelInfo[StringTable.ye(-473056219)].ToString());
                        }
                        string levelId = levelInfo[StringTable.ye(-473046447)].ToString();

                        // Earlier best values, saved so that only a real change raises an event
                        // below.
                        double oldBidPrice = book.bidPrice;
                        double oldAskPrice = book.askPrice;
                        double oldAskSize = book.askSize;
                        double oldBidSize = book.bidSize;

                        if (levelInfo[StringTable.ye(-473052692)].ToString() == StringTable.ye(-473050542))
                        {
                            // The first argument selects the side: 1 for asks, 0 for bids. Only
                            // that side's best price and size are recomputed.
                            book.bidBook.ApplyUpdate(1, levelId, size, price, action, true);
                            book.bidBook.BestAsk(out book.askPrice, out book.askSize);
                        }
                        else
                        {
                            book.bidBook.ApplyUpdate(0, levelId, size, price, action, true);
                            book.bidBook.BestBid(out book.bidPrice, out book.bidSize);
                        }

                        // An ask below the bid is logged and this client's socket is closed;
                        // LocalOnClose then clears the books and, unless the status is
                        // DISCONNECTED, starts the reconnect timer.
                        if (book.askPrice < book.bidPrice)
                        {
                            this.AppendLog(StringTable.ye(-473074631) + (book.askPrice - book.bidPrice).ToString() + StringTable.ye(-473074672) + book.Name + StringTable.ye(-473074676));
                            socket.Close();
                        }

                        // Any of the four values moving by more than 1e-06 counts as a change. A
                        // bid going from 1.0 to 1.0000005 differs by 5e-07, so no event fires.
                        if (Math.Abs(book.bidPrice - oldBidPrice) > 1e-06 || Math.Abs(book.askPrice - oldAskPrice) > 1e-06 || Math.Abs(book.askSize - oldAskSize) > 1e-06 || Math.Abs(book.bidSize - oldBidSize) > 1e-06)
                        {
                            // Both timestamps are set even when only one side changed.
                            book.bidTime = DateTime.Now;
                            book.askTime = DateTime.Now;
                            if (this.InstrumentUpdated != null)
                            {
                                this.InstrumentUpdated(this, book);
                            }
                        }
                    }
                }

                #endregion OrderbookUpdate
            }
        }
        catch (Exception ex)
        {
            // e.Message here is the raw received text, not the exception's message; the stack
            // trace follows on the next entry.
            this.AppendLog("Exception in Poloniex MessageReceived handler: " + e.Message);
            this.AppendLog("Stack Trace: " + ex.StackTrace);
        }
    }

    private void LocalOnClose(object sender, EventArgs e)
    {
        // Clearing on close makes later incremental updates wait for a new snapshot, through the
        // empty-book check.
        foreach (Instrument prod in this.Account)
        {
            prod.bidBook.Bids.Clear();
            prod.bidBook.Asks.Clear();
        }

        this.AppendLog("Closed!");
        this.reconnectIfBroken.Enabled = false;
        if (this.Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            // Status passes through BROKEN to CONNECTING before StatusChanged is raised, so
            // listeners see only CONNECTING, or DISCONNECTED after LocalKillAll.
            this.Status = ConnectionStatus.BROKEN;
            this.reconnectIfBroken.Enabled = true;
            this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        }
        if (this.StatusChanged != null)
        {
            this.StatusChanged(this, this.Status);
        }
    }

    private void LocalOnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        // Clears the books but changes neither Status nor the timer. Reconnecting is left to the
        // Closed handler.
        foreach (Instrument prod in this.Account)
        {
            prod.bidBook.Bids.Clear();
            prod.bidBook.Asks.Clear();
        }

        this.AppendLog("Error! " + e.Exception.Message);
    }

    #endregion WebSocketDelegates

    /// <summary>
    /// No await is used, so this runs synchronously. Each call creates a new socket for this
    /// instance; the previous socket's handlers are detached and it is closed first.
    /// </summary>
    public async Task LocalReconnect()
    {
        // Set without raising StatusChanged.
        this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;

        if (this.socket != null)
        {
            // Handlers are detached before Close so that closing the old socket does not run
            // LocalOnClose and re-enable the timer.
            this.socket.Opened -= new EventHandler(this.LocalOnConnect);
            this.socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.LocalOnError);
            this.socket.Closed -= new EventHandler(this.LocalOnClose);
            this.socket.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(this.LocalOnNewMessage);
            try
            {
                this.socket.Close();
            }
            catch (Exception ex)
            {
            }
        }

        // Allows TLS 1.0, 1.1 and 1.2 for the connection.
        this.socket = new WebSocket(this.Endpoint, "", null, null, "", "", WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);
        this.socket.Opened += new EventHandler(this.LocalOnConnect);
        this.socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.LocalOnError);
        this.socket.Closed += new EventHandler(this.LocalOnClose);
        this.socket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(this.LocalOnNewMessage);

        try
        {
            // A successful open is reported later through the Opened event, which runs
            // LocalOnConnect.
            this.socket.Open();
        }
        catch (Exception poooops)
        {
            this.AppendLog("Poloniex init connection error: " + poooops.Message);
            this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
            if (this.StatusChanged != null)
            {
                this.StatusChanged(this, this.Status);
            }
            // A failed open starts the 5-second retry timer, which calls LocalReconnect again.
            this.reconnectIfBroken.Enabled = true;
        }
    }

    public async Task LocalKillAll()
    {
        // DISCONNECTED is set before Close so that LocalOnClose leaves the timer off and reports
        // DISCONNECTED.
        this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        this.reconnectIfBroken.Enabled = false;

        if (this.socket != null)
        {
            this.socket.Close();
        }
        this.AppendLog("Killed all without fanfare.");
    }

    /// <summary>
    /// Linear search by exact name that returns the first match. It returns null when none matches,
    /// or when enumerating Account throws, for example if Account is null.
    /// </summary>
    public Instrument FindInstrument(string name)
    {
        try
        {
            //Regular pairs
            foreach (Instrument sym in this.Account)
            {
                if (sym.Name == name)
                {
                    return sym;
                }
            }
        }
        catch (Exception ex)
        {
        }
        return null;
    }

    public void ResubscribeInstrument(string prodRef)
    {
        Instrument refBook = this.FindInstrument(prodRef);

        if (refBook == null)
        {
            return;
        }

        refBook.bidBook.Bids.Clear();
        refBook.bidBook.Asks.Clear();

        // Sends on this client's socket, so this must run only after LocalReconnect has created and
        // opened it.
        string subscribe = StringTable.ye(-473075664) + refBook.Name + "\"}";
        socket.Send(subscribe);
        // A second message, built from another prefix and the same name, is sent on the same
        // socket.
        subscribe = StringTable.ye(-473075465) + refBook.Name + "\"}";
        socket.Send(subscribe);
    }

    public void SubscribeInstrument(string prodRef)
    {
        Instrument refBook = this.FindInstrument(prodRef);

        if (refBook == null)
        {
            return;
        }

        refBook.bidBook.Bids.Clear();
        refBook.bidBook.Asks.Clear();

        string subscribe = string.Empty;
        // Sends a single subscribe command with the instrument name as the channel.
        // ResubscribeInstrument instead sends two messages.
        subscribe = "{\"command\":\"subscribe\",\"channel\":\"" + refBook.Name + "\"}";
        socket.Send(subscribe);
    }

    #region ClientBase

    /// <summary>
    /// Explicit ClientBase members map the interface onto this class's fields, properties and
    /// events. They are reachable only through a ClientBase reference.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return this.Qualifier; } set { this.Qualifier = value; } }

    string ClientBase.Url { get { return this.Endpoint; } set { this.Endpoint = value; } }

    ItemList ClientBase.Instruments { get { return this.Account; } set { this.Account = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.QuoteUpdated += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.InstrumentUpdated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.StatusChanged += handler; }

    /// <summary>
    /// Connecting and disconnecting go through LocalReconnect and LocalKillAll, whose Tasks
    /// complete before they return.
    /// </summary>
    Task ClientBase.ConnectAsync() { return this.LocalReconnect(); }

    Task ClientBase.DisconnectAsync() { return this.LocalKillAll(); }

    #endregion
}
