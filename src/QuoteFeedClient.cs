/*
 * Maintains one WebSocket connection to a quote service and turns its JSON messages into price
 * updates on the Instrument objects in Feed. Connect builds a symbol query from Feed, replaces any
 * previous socket and opens it, and the socket's handlers then report status and quotes through
 * the StatusChanged and QuoteUpdated events. A ten-second auto-repeating timer calls Connect again
 * after an unrequested close or a failed Open, and is switched off once a connection opens or
 * Disconnect is called. Status is the shared flag that tells the close handler whether the close
 * was requested. The ClientBase members at the end forward to these same fields, events and
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using WebSocket4Net;

/// <summary>
/// WebSocket quote feed client
/// </summary>
internal sealed class QuoteFeedClient : ClientBase
{
    private string __Label;
    private string __Url;
    private string __UserName;
    private string __Token;
    private int __Retries;
    private double __Interval;
    public object SyncRoot;
    /// <summary>
    /// Only the QUOTE qualifier makes Connect build and open a socket.
    /// </summary>
    public global::FXCommonObjects.SessionQualifier Qualifier;
    private global::FXCommonObjects.ConnectionStatus __Status;
    private string __Description;
    /// <summary>
    /// Instruments matched against incoming messages by name; each one is updated in place and then
    /// passed to QuoteUpdated.
    /// </summary>
    private ItemList __Feed;
    /// <summary>
    /// Log writes here, newest entry first.
    /// </summary>
    private List<string> __Symbols;
    public event QuoteHandler2 Connecting;
    public event QuoteHandler QuoteUpdated;
    public event OrderUpdatedHandler Failed;
    public event StatusChangedHandler StatusChanged;
    /// <summary>
    /// Created once in Initialize; enabling it starts the reconnect cycle and disabling it stops
    /// that cycle.
    /// </summary>
    System.Timers.Timer __TimerReconnect;
    /// <summary>
    /// Replaced on every Connect, so handlers on an older socket are removed before a new one is
    /// created.
    /// </summary>
    private global::WebSocket4Net.WebSocket WebSocketClient;

    public QuoteFeedClient(global::FXCommonObjects.SessionQualifier qualifier, string userName, string token) : this()
    {
        this.Qualifier = qualifier;
        this.UserName = userName;
        this.Token = token;
    }

    /// <summary>
    /// Both constructors end in Initialize, so the timer exists and Status is DISCONNECTED before
    /// any property is set by the caller.
    /// </summary>
    public QuoteFeedClient()
    {
        this.SyncRoot = new object();
        this.Connecting = null;
        this.QuoteUpdated = null;
        this.Failed = null;
        this.StatusChanged = null;
        this.__TimerReconnect = null;
        this.Initialize();
    }

    public string Url
    {
        get
        {
            return this.__Url;
        }
        set
        {
            this.__Url = value;
        }
    }

    public string UserName
    {
        get
        {
            return this.__UserName;
        }
        set
        {
            this.__UserName = value;
        }
    }

    public string Token
    {
        get
        {
            return this.__Token;
        }
        set
        {
            this.__Token = value;
        }
    }

    public string Label
    {
        get
        {
            return this.__Label;
        }
        set
        {
            this.__Label = value;
        }
    }

    public int Retries
    {
        get
        {
            return this.__Retries;
        }
        set
        {
            this.__Retries = value;
        }
    }

    public double Interval
    {
        get
        {
            return this.__Interval;
        }
        set
        {
            this.__Interval = value;
        }
    }

    public global::FXCommonObjects.ConnectionStatus Status
    {
        get
        {
            return this.__Status;
        }
        set
        {
            this.__Status = value;
        }
    }

    /// <summary>
    /// Getter and setter for the description are written as a pair of overloaded methods rather
    /// than a property.
    /// </summary>
    public string Description2()
    {
        return this.__Description;
    }

    public void Description2(string description)
    {
        this.__Description = description;
    }

    public ItemList Feed
    {
        get
        {
            return this.__Feed;
        }
        set
        {
            this.__Feed = value;
        }
    }

    public List<string> Symbols
    {
        get
        {
            return this.__Symbols;
        }
        set
        {
            this.__Symbols = value;
        }
    }

    public void Initialize()
    {
        this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        // 10000 ms between reconnect attempts; AutoReset keeps retrying every ten seconds until
        // Opened or Disconnect turns the timer off.
        this.__TimerReconnect = new System.Timers.Timer(10000.0);
        this.__TimerReconnect.AutoReset = true;
        this.__TimerReconnect.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimerElapsed);
        this.__TimerReconnect.Enabled = false;
        this.SetDefaultUrl();
    }

    /// <summary>
    /// Runs on a thread-pool thread; the Task from Connect is not awaited, so an exception it
    /// throws is not seen here.
    /// </summary>
    public void OnTimerElapsed(object source, System.Timers.ElapsedEventArgs e)
    {
        this.Connect();
    }

    /// <summary>
    /// Timestamps to the millisecond, e.g. "14:05:09:042: Connection Close". If Symbols is null or
    /// the insert fails, the exception is caught and the entry is dropped.
    /// </summary>
    public void Log(string text)
    {
        string time = System.DateTime.Now.ToString("HH:mm:ss:fff");
        try
        {
            this.Symbols.Insert(0, time + ": " + text);
        }
        catch (System.Exception ex) { }
    }

    private void SetDefaultUrl()
    {
        // Reads the address from configuration under this key, with the given literal used when no
        // value is configured; Connect appends the symbol query to it.
        this.Url = Config.Address("QuoteFeedClient.Url", "https://rates.example/api/");
    }

    private void WebSocketClient_Opened(object obj, System.EventArgs e)
    {
        this.Log("Connection API Open");
        // Stops further reconnect attempts once a socket has actually opened.
        this.__TimerReconnect.Enabled = false;
        this.Status = FXCommonObjects.ConnectionStatus.CONNECTED;
        if (this.StatusChanged != null)
        {
            this.StatusChanged(this, this.Status);
        }
    }

    private void WebSocketClient_MessageReceived(object sender, global::WebSocket4Net.MessageReceivedEventArgs e)
    {
        try
        {
            // The message must be a JSON object with a "Type" string and a "data" object; anything
            // else throws and ends up in the catch below.
            Jayrock.Json.JsonObject obj1 = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(e.Message);
            string type = obj1["Type"].ToString();
            Jayrock.Json.JsonObject obj2 = (Jayrock.Json.JsonObject)obj1["data"];
            // Substring tests on Type, so a message whose Type contains both words goes through
            // both branches.
            if (type.IndexOf("depth") >= 0)
            {

                string strPair = obj2["pair"].ToString();
                foreach (Instrument c in this.Feed)
                {
                    // Case-insensitive exact match on the full name, e.g. pair "eur_usd" matches
                    // Name "EUR_USD".
                    if (c.Name.ToUpper() == strPair.ToUpper())
                    {
                        // Keys map to fields as rate to askPrice, price to askSize, volume to
                        // bidPrice and cost to bidSize; a value that fails TryParse sets that
                        // field to 0.
                        Double.TryParse(obj2["rate"].ToString(), out c.askPrice);
                        Double.TryParse(obj2["price"].ToString(), out c.askSize);
                        Double.TryParse(obj2["volume"].ToString(), out c.bidPrice);
                        Double.TryParse(obj2["cost"].ToString(), out c.bidSize);
                        c.bidTime = System.DateTime.Now;
                        c.askTime = System.DateTime.Now;
                        this.QuoteUpdated?.Invoke(this, c);
                    }
                }
            }
            if (type.IndexOf("orderBook") >= 0)
            {
                foreach (Instrument c in this.Feed)
                {
                    // Matches when Type contains the name with underscores removed and
                    // lower-cased, e.g. "EUR_USD" needs "eurusd" somewhere in Type.
                    if (type.IndexOf(c.Name.Replace("_", "").ToLower().ToLower()) >= 0)
                    {
                        Jayrock.Json.JsonArray askData = obj2["asks"] as Jayrock.Json.JsonArray;
                        Jayrock.Json.JsonArray bidData = obj2["bids"] as Jayrock.Json.JsonArray;
                        // Both sides are rebuilt from scratch on each order-book message: asks go
                        // into alIndications, bids into alIndications2 of bidBook.
                        c.bidBook.alIndications.Clear();
                        c.bidBook.alIndications2.Clear();
                        for (int i = 0; i < askData.Length; i++)
                        {
                            Jayrock.Json.JsonArray Rentry = (Jayrock.Json.JsonArray)askData[i];
                            // Each entry is an array of two strings, price then size; Point2D gets
                            // X = price, Y = size and the index as its label. A non-string or
                            // unparsable value throws, which abandons the rest of this message.
                            Point2D NewAsk = new Point2D(Double.Parse((string)Rentry[0]), Double.Parse((string)Rentry[1]), i.ToString());
                            c.bidBook.alIndications.Add(NewAsk);
                            // The first entry in each array becomes the top of book copied into
                            // askPrice/askSize or bidPrice/bidSize.
                            if (i == 0)
                            {
                                c.askPrice = NewAsk.X;
                                c.askSize = NewAsk.Y;
                            }
                        }
                        for (int i = 0; i < bidData.Length; i++)
                        {
                            Jayrock.Json.JsonArray Rentry = (Jayrock.Json.JsonArray)bidData[i];
                            Point2D NewAsk = new Point2D(Double.Parse((string)Rentry[0]), Double.Parse((string)Rentry[1]), i.ToString());
                            c.bidBook.alIndications2.Add(NewAsk);
                            if (i == 0)
                            {
                                c.bidPrice = NewAsk.X;
                                c.bidSize = NewAsk.Y;
                            }
                        }
                        c.bidTime = System.DateTime.Now;
                        c.askTime = System.DateTime.Now;
                        this.QuoteUpdated?.Invoke(this, c);
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any failure in parsing is only logged, with the stack trace, and the message is
            // otherwise ignored.
            this.Log("  >>>> EXCEPTION ERROR " + ex.StackTrace);
        }
    }

    private void WebSocketClient_Closed(object obj, System.EventArgs e)
    {
        // Books are cleared so stale depth is not shown while disconnected.
        foreach (Instrument c in this.Feed)
        {
            c.bidBook.alIndications.Clear();
            c.bidBook.alIndications2.Clear();
        }
        this.Log("Connection Close");
        this.__TimerReconnect.Enabled = false;
        // if not deliberately disconnected, try to reconnect
        if (this.Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            // BROKEN is immediately replaced by CONNECTING, so listeners only see CONNECTING for
            // an unrequested close.
            this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
            this.__TimerReconnect.Enabled = true;
            this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        }
        // Raised on every close, including the one requested by Disconnect, in which case it
        // reports DISCONNECTED.
        if (this.StatusChanged != null)
        {
            this.StatusChanged(this, this.Status);
        }
    }

    private void WebSocketClient_Error(object obj, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        // Errors are only logged; reconnection depends on the Closed handler or the catch in
        // Connect.
        this.Log("  >>>> ERROR><><> = " + e.Exception.Message);
    }

    public async System.Threading.Tasks.Task Connect()
    {
        this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        // For any other qualifier Status is left at CONNECTING and no socket is opened.
        if (this.Qualifier == FXCommonObjects.SessionQualifier.QUOTE)
        {
            StringBuilder streams = new StringBuilder();
            streams.Append("?symbols=");
            foreach (Instrument c in this.Feed)
            {
                // Feed names are sent without underscores in lower case, e.g. EUR_USD and GBP_JPY
                // give "?symbols=eurusd,gbpjpy,".
                streams.Append(c.Name.Replace("_", "").ToLower() + ",");
            }
            // Drops the trailing comma from the last symbol.
            streams.Length--;
            string query = streams.ToString();
            this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
            // Each instance has its own socket. Each Connect replaces it; the previous socket is
            // unhooked and closed first.
            if (this.WebSocketClient != null)
            {
                // Handlers are removed before Close so the old socket's Closed event cannot start
                // the reconnect timer or change Status for the new one.
                this.WebSocketClient.Opened -= new System.EventHandler(this.WebSocketClient_Opened);
                this.WebSocketClient.Error -= new System.EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.WebSocketClient_Error);
                this.WebSocketClient.Closed -= new System.EventHandler(this.WebSocketClient_Closed);
                this.WebSocketClient.MessageReceived -= new System.EventHandler<global::WebSocket4Net.MessageReceivedEventArgs>(this.WebSocketClient_MessageReceived);
                this.WebSocketClient.Close();
            }
            // Allows TLS 1.0, 1.1 and 1.2 for the secure connection; the URL is the configured
            // address plus the symbol query.
            this.WebSocketClient = new global::WebSocket4Net.WebSocket(this.Url + query, "", null, null, "", "", WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);
            this.WebSocketClient.Opened += new System.EventHandler(this.WebSocketClient_Opened);
            this.WebSocketClient.Error += new System.EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.WebSocketClient_Error);
            this.WebSocketClient.Closed += new System.EventHandler(this.WebSocketClient_Closed);
            this.WebSocketClient.MessageReceived += new System.EventHandler<global::WebSocket4Net.MessageReceivedEventArgs>(this.WebSocketClient_MessageReceived);
            try
            {
                // Only an exception thrown by Open itself is handled here; later outcomes arrive
                // through the Opened, Error and Closed handlers.
                this.WebSocketClient.Open();
            }
            catch (System.Exception ex)
            {
                this.Log("Connection error: " + ex.Message);
                this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
                if (this.StatusChanged != null)
                {
                    this.StatusChanged(this, this.Status);
                }
                // Retries in ten seconds through OnTimerElapsed.
                this.__TimerReconnect.Enabled = true;
            }
        }
    }

    public async System.Threading.Tasks.Task Disconnect()
    {
        // Set before Close so the Closed handler sees DISCONNECTED and does not restart the
        // reconnect timer.
        this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        this.__TimerReconnect.Enabled = false;
        if (this.WebSocketClient != null)
        {
            this.WebSocketClient.Close();
        }
        this.Log("Connection closed");
    }

    public void OnSent(string message)
    {
    }

    public void OnReceived(string message)
    {
    }

    #region ClientBase
    /// <summary>
    /// ClientBase members map directly onto the class's own fields, events and methods, so callers
    /// using the interface share the same state.
    /// </summary>
    global::FXCommonObjects.SessionQualifier ClientBase.Session { get { return this.Qualifier; } set { this.Qualifier = value; } }

    ItemList ClientBase.Instruments { get { return this.Feed; } set { this.Feed = value; } }

    /// <summary>
    /// Handlers added here are attached to the Connecting event.
    /// </summary>
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.Connecting += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.QuoteUpdated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.StatusChanged += handler; }

    System.Threading.Tasks.Task ClientBase.ConnectAsync() { return this.Connect(); }

    System.Threading.Tasks.Task ClientBase.DisconnectAsync() { return this.Disconnect(); }
    #endregion
}
