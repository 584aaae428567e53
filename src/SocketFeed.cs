/*
 * Streams market data for the instruments in Profile over a WebSocket and keeps each instrument's
 * order book and top-of-book fields current. Construction runs Initialize, which may read a key
 * from a file beside the assembly and builds the socket address into Log. ConnectAsync opens the
 * socket, and OnOpened then subscribes every instrument. OnDataReceived decodes each frame into
 * either an echoed reply, a subscription log line, per-item quote events or a depth update. A
 * broken close or a failing Open enables a repeating five-second timer that calls ConnectAsync
 * until a socket opens, while DisconnectAsync marks the feed DISCONNECTED first so its close does
 * not restart the timer.
 */
using Jayrock.Json.Conversion;
using System;
using WebSocket4Net;
using System.Timers;

/// <summary>
/// ClientBase and ClientDepth are implemented by the explicit members at the end, which map
/// interface properties and handler registration onto the public members below.
/// </summary>
internal sealed class SocketFeed : ClientBase, ClientDepth
{
    // Variables
    public string Log { get; set; }

    public string ServerUrl { get; set; }

    public string AccountId { get; set; }

    public string Region { get; set; }

    /// <summary>
    /// Number of depth levels kept per side of each book, set through ClientDepth.SetDepth; at its
    /// default of 0 each depth update clears the books and adds no levels.
    /// </summary>
    public int Attempts { get; set; }

    public double Delay { get; set; }

    public object SyncRoot;

    // Properties
    public FXCommonObjects.SessionQualifier Session = null;

    public FXCommonObjects.ConnectionStatus Status { get; set; }

    public string Token { get; set; }

    public ItemList Profile { get; set; }

    /// <summary>
    /// Receives the log lines from AppendLog, newest at index 0; nothing here creates the list, so
    /// the owner must assign it.
    /// </summary>
    public System.Collections.Generic.List<string> Symbols { get; set; }

    public event QuoteHandler2 Do_OnTextMessageReceived;
    public event QuoteHandler Do_OnOrderbookReceived;
    public event OrderUpdatedHandler Do_ConnectionStatusChanged;
    public event StatusChangedHandler Do_ListChanged;

    /// <summary>
    /// While enabled, this fires every 5 s because AutoReset is true. It is enabled after a broken
    /// close or a failed Open, and disabled by OnOpened or DisconnectAsync.
    /// </summary>
    private System.Timers.Timer _reconnectTimer;

    WebSocket sendWs;

    /// <summary>
    /// Key inserted into the socket address; it starts at a built-in default and may be replaced by
    /// LoadConfig.
    /// </summary>
    private string _marketKey;

    // Constructor
    public SocketFeed(FXCommonObjects.SessionQualifier sqa, string dhzUid, string dhzPwd)
        : this()
    {
        // Initialize has already run inside this(), so the address built there does not depend on
        // these values.
        Session = sqa;
        ServerUrl = dhzUid;
        AccountId = dhzPwd;
    }

    public SocketFeed()
    {
        SyncRoot = new object();
        Do_OnTextMessageReceived = null;
        Do_OnOrderbookReceived = null;
        Do_ConnectionStatusChanged = null;
        Do_ListChanged = null;
        _reconnectTimer = null;
        _marketKey = StringTable.ye(-473060655);

        // Runs last so the events and defaults above are in place before the config is read and
        // the address is built.
        Initialize();
    }

    // Public methods
    public void Initialize()
    {
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;

        _reconnectTimer = new System.Timers.Timer(5000);
        _reconnectTimer.AutoReset = true;
        _reconnectTimer.Elapsed += OnReconnectTimer;
        _reconnectTimer.Enabled = false;

        // LoadConfig must come before BuildServerUrl, which reads _marketKey.
        LoadConfig();
        BuildServerUrl();
    }

    public void OnReconnectTimer(object source, System.Timers.ElapsedEventArgs e)
    {
        // The task is not awaited; ConnectAsync contains no await, so the whole attempt runs on
        // the timer's thread-pool thread.
        ConnectAsync();
    }

    // Generate log
    public void AppendLog(string message)
    {
        // Any failure, including a null Symbols list, is caught and dropped, so logging cannot
        // throw into the socket handlers.
        try
        {
            string l = System.DateTime.Now.ToString(StringTable.ye(-473074164));
            Symbols.Insert(0, l + StringTable.ye(-473043713) + message);
        }
        catch (Exception x) { }
    }

    private void LoadConfig()
    {
        string cfgPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + StringTable.ye(-473061143);
        // When the file is absent, the default key set in the constructor stays.
        bool fileExists = System.IO.File.Exists(cfgPath);
        if (fileExists)
        {
            string[] lines = System.IO.File.ReadAllLines(cfgPath);
            bool existsSymbol = System.Linq.Enumerable.Any(lines, obj => obj.Contains(StringTable.ye(-473051660)));
            if (existsSymbol)
            {
                // Takes the first line containing the marker and keeps the text between the first
                // and second '='; for a line k=abc the key becomes abc.
                _marketKey = System.Linq.Enumerable.FirstOrDefault(lines, obj => obj.Contains(StringTable.ye(-473051660))).Split('=')[1];
            }
        }
    }

    private void BuildServerUrl()
    {
        // The address is the key wrapped between two fixed fragments; setting ClientBase.Url
        // afterwards replaces it.
        Log = StringTable.ye(-473080291) + _marketKey + StringTable.ye(-473080306);
    }

    // Internal methods

    private void OnOpened(object sender, System.EventArgs e)
    {
        AppendLog(StringTable.ye(-473073983));
        // Stops the reconnect loop now that a socket is open.
        _reconnectTimer.Enabled = false;
        Status = FXCommonObjects.ConnectionStatus.CONNECTED;

        if (Do_ListChanged != null)
        {
            Do_ListChanged(this, Status);
        }

        // Books are emptied before resubscribing, so levels from a previous connection never mix
        // with the new data; Profile must already be assigned.
        foreach (Instrument symbolInfo in Profile)
        {
            symbolInfo.bidBook.Bids.Clear();
            symbolInfo.bidBook.Asks.Clear();

            Subscribe(symbolInfo.Name);
        }
    }

    public void OnDataReceived(object o, WebSocket4Net.DataReceivedEventArgs e)
    {
        // Every frame arrives as binary and is decoded to text by GzipCodec2 before any
        // inspection.
        string message = GzipCodec2.DecompressToString(e.Data);

        // A frame containing a fixed marker is not parsed as JSON; it is sent straight back on the
        // current socket with that marker swapped for another fixed string.
        if (message.IndexOf(StringTable.ye(-473077207)) != -1)
        {
            string response = message.Replace(StringTable.ye(-473077207), StringTable.ye(-473079497));
            sendWs.Send(response);
        }
        else
        {
            Jayrock.Json.JsonObject json = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(message);
            // Frames carrying this field are subscription responses. One value logs name, status
            // and channel id, another logs only the name, and both return without touching the
            // books; any other value falls through to the channel check.
            if (json[StringTable.ye(-473042878)] != null)
            {
                string name = json[StringTable.ye(-473046447)].ToString();
                if (json[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473042889))
                {
                    string status = json[StringTable.ye(-473079494)].ToString();
                    string chanId = json[StringTable.ye(-473060741)].ToString();
                    AppendLog(StringTable.ye(-473079507) + name + StringTable.ye(-473079547) + status + StringTable.ye(-473079311) + chanId);
                    return;
                }
                else if (json[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473039225))
                {
                    AppendLog(StringTable.ye(-473079317) + name);
                    return;
                }
            }

            // 行情
            if (json[StringTable.ye(-473079375)] != null)
            {
                // The channel name decides which instrument and which kind of update the frame
                // belongs to; a frame without a data object is dropped.
                string channel = json[StringTable.ye(-473079375)].ToString();

                var data = (Jayrock.Json.JsonObject)json[StringTable.ye(-473077695)];
                if (data == null)
                {
                    return;
                }
                foreach (Instrument symbolInfo in Profile)
                {
                    // The exact pattern prefix+name+suffix is tested first, so that channel takes
                    // the per-item branch. Any other channel that merely contains prefix+name goes
                    // to the depth branch.
                    if (channel == StringTable.ye(-473079386) + symbolInfo.Name + StringTable.ye(-473079384))
                    {
                        var newData = (Jayrock.Json.JsonArray)data[StringTable.ye(-473046322)];
                        double newPrice = 0.0;
                        double newQuantity = 0.0;
                        // Each item raises the quote event separately with symbol, price and
                        // quantity; a value that fails to parse is passed as 0.0.
                        for (int i = 0; i < newData.Length; i++)
                        {
                            var summary = (Jayrock.Json.JsonObject)newData[i];
                            string symbol = symbolInfo.Name;
                            double.TryParse(summary[StringTable.ye(-473043827)].ToString(), out newPrice);
                            double.TryParse(summary[StringTable.ye(-473043599)].ToString(), out newQuantity);
                            Do_OnTextMessageReceived?.Invoke(this, symbol, newPrice, newQuantity);
                        }
                    }
                    else if (channel.Contains(StringTable.ye(-473079386) + symbolInfo.Name))
                    {
                        // Top-of-book values from before the update, compared below to decide
                        // whether to raise the depth event.
                        double uv_old = symbolInfo.bidPrice;
                        double uw_old = symbolInfo.askPrice;
                        double uy_old = symbolInfo.askSize;
                        double ux_old = symbolInfo.bidSize;

                        // A side missing from the frame is left as it was; a side that is present
                        // is rebuilt from scratch.
                        var bidsArray = data[StringTable.ye(-473046536)] as Jayrock.Json.JsonArray;
                        var asksArray = data[StringTable.ye(-473046539)] as Jayrock.Json.JsonArray;

                        if (bidsArray != null)
                        {

                            symbolInfo.bidBook.Bids.Clear();
                            // Levels are [price, quantity] arrays, and at most Attempts are kept.
                            // For example, with 20 bids and Attempts 5, entries labelled 0 to 4
                            // are added, and level 0 also becomes bidPrice and bidSize.
                            for (int i = 0; i < Math.Min(bidsArray.Length, Attempts); i++)
                            {
                                var summary = (Jayrock.Json.JsonArray)bidsArray[i];
                                Jayrock.Json.JsonNumber n;
                                n = (Jayrock.Json.JsonNumber)summary[0];
                                double price = n.ToDouble();
                                n = (Jayrock.Json.JsonNumber)summary[1];
                                double quantity = n.ToDouble();

                                var entry = new Point2D(price, quantity, i.ToString());
                                symbolInfo.bidBook.Bids.Add(entry);

                                if (i == 0)
                                {
                                    symbolInfo.bidPrice = entry.X;
                                    symbolInfo.bidSize = entry.Y;
                                }
                            }
                        }

                        if (asksArray != null)
                        {
                            symbolInfo.bidBook.Asks.Clear();
                            // Same cap and layout as the bids; level 0 sets askPrice and askSize.
                            for (int i = 0; i < Math.Min(asksArray.Length, Attempts); i++)
                            {
                                var summary = (Jayrock.Json.JsonArray)asksArray[i];
                                Jayrock.Json.JsonNumber n;
                                n = (Jayrock.Json.JsonNumber)summary[0];
                                double price = n.ToDouble();
                                n = (Jayrock.Json.JsonNumber)summary[1];
                                double quantity = n.ToDouble();

                                var entry = new Point2D(price, quantity, i.ToString());
                                symbolInfo.bidBook.Asks.Add(entry);

                                if (i == 0)
                                {
                                    symbolInfo.askPrice = entry.X;
                                    symbolInfo.askSize = entry.Y;
                                }
                            }
                        }

                        // Handle updated orderbook
                        if (Math.Abs(symbolInfo.bidPrice - uv_old) > 0.000001 ||
                            Math.Abs(symbolInfo.askPrice - uw_old) > 0.000001 ||
                            Math.Abs(symbolInfo.askSize - uy_old) > 0.000001 ||
                            Math.Abs(symbolInfo.bidSize - ux_old) > 0.000001)
                        {
                            // Reached only when one of the four top values moves by more than
                            // 1e-6, such as a bid going from 100.0 to 100.5; changes below the
                            // first level update the book without raising the event.
                            symbolInfo.bidTime = DateTime.Now;
                            symbolInfo.askTime = DateTime.Now;

                            Do_OnOrderbookReceived?.Invoke(this, symbolInfo);
                        }
                    }
                }
            }
        }
    }

    private void OnClosed(object sender, System.EventArgs e)
    {
        // Books are emptied because their levels no longer reflect a live feed.
        foreach (Instrument symbolInfo in Profile)
        {
            symbolInfo.bidBook.Bids.Clear();
            symbolInfo.bidBook.Asks.Clear();
        }
        AppendLog(StringTable.ye(-473073834));

        _reconnectTimer.Enabled = false;

        // Any status other than DISCONNECTED means the close did not come through DisconnectAsync,
        // so the timer restarts. BROKEN is overwritten at once, and listeners see CONNECTING.
        if (Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            Status = FXCommonObjects.ConnectionStatus.BROKEN;
            _reconnectTimer.Enabled = true;
            Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        }

        // Listeners get the final status: CONNECTING after an unexpected close, DISCONNECTED after
        // DisconnectAsync.
        if (Do_ListChanged != null)
        {
            Do_ListChanged(this, Status);
        }
    }

    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        // Clears the books and logs the exception text but leaves Status and the timer unchanged;
        // in this class only OnClosed and a failing Open enable the timer.
        foreach (Instrument symbolInfo in Profile)
        {
            symbolInfo.bidBook.Bids.Clear();
            symbolInfo.bidBook.Asks.Clear();
        }

        AppendLog(StringTable.ye(-473073854) + e.Exception.Message);
    }

    public async System.Threading.Tasks.Task ConnectAsync()
    {
        // Status changes here without notifying listeners; they learn the outcome from OnOpened,
        // OnClosed or the catch below.
        Status = FXCommonObjects.ConnectionStatus.CONNECTING;

        // Each attempt builds a new socket and rebinds the handlers; the previous socket is
        // unhooked and closed first. Sends from Subscribe and the ping reply go to this socket.
        if (sendWs != null)
        {
            sendWs.Opened -= OnOpened;
            sendWs.Error -= OnError;
            sendWs.Closed -= OnClosed;
            sendWs.DataReceived -= OnDataReceived;
            sendWs.Close();
        }
        // A fresh socket to the address in Log that allows TLS 1.0 to 1.2; the handlers are
        // attached before Open so they are in place for its first events.
        sendWs = new WebSocket4Net.WebSocket(Log, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);
        sendWs.Opened += OnOpened;
        sendWs.Error += OnError;
        sendWs.Closed += OnClosed;
        sendWs.DataReceived += OnDataReceived;
        try
        {
            // Only exceptions thrown by Open itself reach the catch, which logs, marks the feed
            // BROKEN, notifies listeners and starts the 5 s retry timer.
            sendWs.Open();
        }
        catch (System.Exception message)
        {
            AppendLog(StringTable.ye(-473074123) + message.Message);
            Status = FXCommonObjects.ConnectionStatus.BROKEN;
            if (Do_ListChanged != null)
            {
                Do_ListChanged(this, Status);
            }

            _reconnectTimer.Enabled = true; // 5秒后重连
        }
    }

    public async System.Threading.Tasks.Task DisconnectAsync()
    {
        // DISCONNECTED is set before Close so the resulting OnClosed sees it and does not restart
        // the timer.
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        _reconnectTimer.Enabled = false;

        if (sendWs != null)
        {
            sendWs.Close();
        }
        AppendLog(StringTable.ye(-473074155));
    }

    // Returns a SymbolInfo object matching the SymbolName
    public Instrument FindSeries(string dhh)
    {
        try
        {
            // A linear scan returns the first instrument whose name matches exactly; a null
            // Profile is caught and yields null, the same as a missing name.
            foreach (Instrument symbolInfo in Profile)
            {
                if (symbolInfo.Name == dhh)
                {
                    return symbolInfo;
                }
            }
        }
        catch (Exception x) { }
        return null;
    }

    /// <summary>
    /// 订阅注册
    /// </summary>
    /// <param name="symbol">订阅行</param>
    public void Subscribe(string symbol)
    {
        // Symbols not found in Profile are ignored.
        Instrument symbolInfo = FindSeries(symbol);
        if (symbolInfo == null)
        {
            return;
        }
        symbolInfo.bidBook.Bids.Clear();
        symbolInfo.bidBook.Asks.Clear();
        // The channel id is a prefix plus the name, stored in description so Unsubscribe can send
        // the same id later.
        string chanId = StringTable.ye(-473079420) + symbolInfo.Name;
        symbolInfo.description = chanId;
        string req2 = StringTable.ye(-473080208) + symbolInfo.Name + StringTable.ye(-473080214) + chanId + StringTable.ye(-473049625);
        // The two requests differ only in the fixed fragment after the name; both go to the
        // current socket, so ConnectAsync must have created one.
        sendWs.Send(req2);
        req2 = StringTable.ye(-473080208) + symbolInfo.Name + StringTable.ye(-473080255) + chanId + StringTable.ye(-473049625);
        sendWs.Send(req2);
    }

    /// <summary>
    /// 退定支行
    /// </summary>
    /// <param name="symbol"></param>
    public void Unsubscribe(string symbol)
    {
        Instrument symbolInfo = FindSeries(symbol);
        if (symbolInfo == null)
        {
            return;
        }
        symbolInfo.bidBook.Bids.Clear();
        symbolInfo.bidBook.Asks.Clear();
        // Reuses the id saved by Subscribe; the two requests mirror the subscribe pair with a
        // different leading fragment.
        string req2 = StringTable.ye(-473080283) + symbolInfo.Name + StringTable.ye(-473080214) + symbolInfo.description + StringTable.ye(-473049625);
        sendWs.Send(req2);
        req2 = StringTable.ye(-473080283) + symbolInfo.Name + StringTable.ye(-473080255) + symbolInfo.description + StringTable.ye(-473049625);
        sendWs.Send(req2);
    }

    #region ClientBase

    FXCommonObjects.SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

    /// <summary>
    /// Url is stored in Log, so setting it replaces the address built from the key, and the next
    /// ConnectAsync uses it.
    /// </summary>
    string ClientBase.Url { get { return Log; } set { Log = value; } }

    ItemList ClientBase.Instruments { get { return Profile; } set { Profile = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { Do_OnTextMessageReceived += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { Do_OnOrderbookReceived += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { Do_ListChanged += handler; }

    /// <summary>
    /// Only levels is kept; it becomes the per-side depth cap that OnDataReceived reads.
    /// </summary>
    void ClientDepth.SetDepth(int levels, double threshold) { Attempts = levels; }

    #endregion
}
