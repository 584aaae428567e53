/*
 * Keeps a live order book for each subscribed instrument over a WebSocket price stream. Connect
 * opens the socket, and the Opened callback subscribes each instrument and loads a REST snapshot
 * into its book. Messages that arrive while isLive is false go to buffer and are replayed once all
 * snapshots are loaded. OnPriceIncomingMessage applies book and trade updates, raises onPrice for
 * trades and onInstrumentCreated when the top of book moves, and closes the socket if the book
 * crosses. Closed and failed opens re-enable a 5-second timer that calls Connect again, until
 * Disconnect sets DISCONNECTED.
 */
using Jayrock.Json;
using Jayrock.Json.Conversion;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using WebSocket4Net;

internal sealed class QuoteStreamClient : ClientBase
{
    public string webSocketURL { get; set; }
    public string priceStreamAddress { get; set; }
    public string streamApiKey { get; set; }
    public string apiKey { get; set; }
    public int heartBeat { get; set; }
    public double priceLife { get; set; }
    /// <summary>
    /// Assigned once in the parameterless constructor.
    /// </summary>
    public object SyncRoot;
    public FXCommonObjects.SessionQualifier Session;
    public FXCommonObjects.ConnectionStatus connectionStatus { get; set; }
    public string userId { get; set; }
    public ItemList instrumentsToSubscribe { get; set; }
    public List<string> logMessages { get; set; }

    public event QuoteHandler2 onPrice;
    public event QuoteHandler onInstrumentCreated;
    public event OrderUpdatedHandler onOrderUpdated;
    public event StatusChangedHandler onConnectionStatusChanged;

    /// <summary>
    /// Created in Initialize; enabled after a failed open or an unplanned close, and disabled by
    /// the Opened callback, by the Closed callback before it decides, and by Disconnect.
    /// </summary>
    System.Timers.Timer reconnectionTimer;
    WebSocket4Net.WebSocket webSocket;
    /// <summary>
    /// priceMessages holds every raw message and snapshot since the last Connect and is written out
    /// by Disconnect; buffer holds only messages received while isLive was false.
    /// </summary>
    List<string> priceMessages, buffer;
    /// <summary>
    /// False while subscriptions and snapshots are in progress, so incoming updates are queued
    /// rather than applied to a book that is not yet loaded.
    /// </summary>
    bool isLive;

    /// <summary>
    /// Chains to the parameterless constructor first, so the lists, timer and default URL exist
    /// before the session and stream settings are set.
    /// </summary>
    public QuoteStreamClient(FXCommonObjects.SessionQualifier inQualifier, string inPriceStreamAddress, string inStreamApiKey)
        : this()
    {
        Session = inQualifier;
        priceStreamAddress = inPriceStreamAddress;
        streamApiKey = inStreamApiKey;
    }

    public QuoteStreamClient()
    {
        SyncRoot = new object();

        onPrice = null;
        onInstrumentCreated = null;
        onOrderUpdated = null;
        onConnectionStatusChanged = null;

        reconnectionTimer = null;
        priceMessages = new List<string>();
        buffer = new List<string>();

        isLive = false;

        // Runs last, after the lists exist, so the timer and default URL are set up on a fully
        // built object.
        Initialize();
    }

    public void Initialize()
    {
        connectionStatus = FXCommonObjects.ConnectionStatus.DISCONNECTED;

        // AutoReset makes the timer fire every 5000 ms and call Connect each time, until
        // openClientCallback or Disconnect disables it.
        reconnectionTimer = new System.Timers.Timer(5000)
        {
            AutoReset = true
        };

        reconnectionTimer.Elapsed += OnReconnectTimerElapsed;
        reconnectionTimer.Enabled = false;

        SetDefaultWebSocketUrl();
    }

    public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs inTimer)
    {
        Connect();
    }

    public void Log(string inText)
    {
        // Entries are inserted at index 0, so the list runs newest first; if logMessages is null
        // or formatting throws, the message is dropped silently.
        try
        {
            string timeStamp = DateTime.Now.ToString(StringTable.Get(-473074164));
            logMessages.Insert(0, timeStamp + StringTable.Get(-473043713) + inText);
        }
        catch (Exception)
        {
        } // Ignore all exceptions.
    }

    private void SetDefaultWebSocketUrl()
    {
        webSocketURL = StringTable.Get(-473080149);
    }

    private void openClientCallback(object inSender, EventArgs inE)
    {
        Log(StringTable.Get(-473073983));
        reconnectionTimer.Enabled = false;
        connectionStatus = FXCommonObjects.ConnectionStatus.CONNECTED;

        StatusChangedHandler statusHandler;
        if ((statusHandler = onConnectionStatusChanged) != null)
        {
            statusHandler(this, connectionStatus);
        }

        // Subscribing and loading snapshots happens with isLive false, so updates that arrive
        // meanwhile are added to buffer instead of being applied.
        isLive = false;
        for (int index = 0; index < instrumentsToSubscribe.Count; index++)
        {
            Instrument instrument = instrumentsToSubscribe[index];
            RefreshPair(instrument.Name);
        }

        // Set before the replay, so messages arriving during the replay are applied directly and
        // not appended to the buffer being read.
        isLive = true;

        for (int index = 0; index < buffer.Count; index++)
        {
            OnPriceIncomingMessage(buffer[index]);
        }
    }

    /// <summary>
    /// Applies one stream message to the matching instrument's book. Parsing happens before the
    /// try, so a JSON parse failure is not caught here and reaches messageClientCallback; failures
    /// after that are logged with the stack trace and the raw message.
    /// </summary>
    private void OnPriceIncomingMessage(string inMessage)
    {
        JsonObject message = (JsonObject)JsonConvert.Import(inMessage);

        try
        {
            string type = message[StringTable.Get(-473079939)].ToString();

            // Responses to subscribe requests carry no data.
            if (type == StringTable.Get(-473079967) || type == StringTable.Get(-473079971))
            {
                return;
            }
            string topic = message[StringTable.Get(-473079987)].ToString();

            Instrument instrument;

            // The topic is matched against instrument names either as it stands or with a fixed
            // prefix added; messages for instruments not in instrumentsToSubscribe are ignored.
            if (topic.Contains(StringTable.Get(-473076056)))
            {
                instrument = instrumentsToSubscribe.FirstOrDefault(item => item.Name == topic);
            }
            else
            {
                instrument = instrumentsToSubscribe.FirstOrDefault(item => item.Name == StringTable.Get(-473079879) + topic);
            }

            if (instrument == null)
            {
                return;
            }

            // Store old values to test change in book later.
            double bidPrice = instrument.bidPrice;
            double askPrice = instrument.askPrice;
            double askSize = instrument.askSize;
            double bidSize = instrument.bidSize;

            JsonObject book = (JsonObject)message[StringTable.Get(-473080001)];

            if (topic.Contains(StringTable.Get(-473076056)))
            {
                // The message type maps to action 0, 1 or 2, and -1 if none match. Action 0 reads
                // price and quantity, action 1 reads quantity only, and action 2 reads neither.
                int action = -1;
                if (type.ToString() == StringTable.Get(-473080030)) { action = 0; }
                if (type.ToString() == StringTable.Get(-473080043)) { action = 1; }
                if (type.ToString() == StringTable.Get(-473080064)) { action = 2; }

                double price = 0, quantity = 0;
                if (action == 0)
                {
                    price = double.Parse(book[StringTable.Get(-473079812)].ToString());
                }

                if (action == 0 || action == 1)
                {
                    quantity = double.Parse(book[StringTable.Get(-473041846)].ToString());
                }

                // A zero quantity turns any action into 2. For example, an action-1 message with
                // quantity 0, or an unmatched type (action -1, quantity still 0), is passed on as
                // action 2.
                if (quantity == 0)
                {
                    action = 2;
                }

                string orderId = book[StringTable.Get(-473062167)].ToString();

                // The side field selects side 1 or side 0 for bookChange, and the matching
                // top-of-book price and size are then reread into the instrument.
                if (book[StringTable.Get(-473079840)].ToString() == StringTable.Get(-473062338))
                {
                    instrument.bidBook.bookChange(1, orderId, quantity, price, action, false);
                    instrument.bidBook.getTopAsk(out instrument.askPrice, out instrument.askSize);
                }
                else
                {
                    if (book[StringTable.Get(-473079840)].ToString() == StringTable.Get(-473062321))
                    {
                        instrument.bidBook.bookChange(0, orderId, quantity, price, action, false);
                        instrument.bidBook.getTopBid(out instrument.bidPrice, out instrument.bidSize);
                    }
                }
            }

            // A trade names a bid order and an ask order. Each level found has the traded quantity
            // subtracted in place and is removed with action 2 once it reaches zero or below. For
            // example, a level of 5 hit by a trade of 3 keeps 2; a trade of 6 leaves -1 and
            // removes it.
            if (topic.Contains(StringTable.Get(-473074249)))
            {
                string bidOrderId = book[StringTable.Get(-473079856)].ToString();
                string askOrderId = book[StringTable.Get(-473079870)].ToString();

                Point2D bidLevel = instrument.bidBook.findLevel(bidOrderId, 0);
                Point2D askLevel = instrument.bidBook.findLevel(askOrderId, 1);

                double tradePrice = double.Parse(book[StringTable.Get(-473079812)].ToString());
                double tradeQuantity = double.Parse(book[StringTable.Get(-473041846)].ToString());

                if (bidLevel != null)
                {
                    bidLevel.Y -= tradeQuantity;
                    if (bidLevel.Y <= 0)
                    {
                        instrument.bidBook.bookChange(0, bidOrderId, tradeQuantity, tradePrice, 2, false);
                    }
                }

                if (askLevel != null)
                {
                    askLevel.Y -= tradeQuantity;
                    if (askLevel.Y <= 0)
                    {
                        instrument.bidBook.bookChange(1, askOrderId, tradeQuantity, tradePrice, 2, false);
                    }
                }

                // onPrice fires for every trade message on a known instrument, whether or not
                // either order was found in the book.
                QuoteHandler2 priceHandler;
                if ((priceHandler = onPrice) != null)
                {
                    priceHandler(this, instrument.Name, tradePrice, tradeQuantity);
                }
            }

            // A crossed book (ask below bid) is logged with the negative spread, and the socket is
            // closed; closeClientCallback then schedules a reconnect, which reloads the snapshots.
            if (instrument.askPrice < instrument.bidPrice)
            {
                Log(StringTable.Get(-473074631) + (instrument.askPrice - instrument.bidPrice).ToString() + StringTable.Get(-473074672) + instrument.Name + StringTable.Get(-473074676));

                webSocket.Close();
            }

            // Compares against the values saved before the update, with a tolerance of 0.000001 on
            // each of the four fields; only a real change stamps both times and raises
            // onInstrumentCreated.
            if (Math.Abs(instrument.bidPrice - bidPrice) > 0.000001 ||
                Math.Abs(instrument.askPrice - askPrice) > 0.000001 ||
                Math.Abs(instrument.askSize - askSize) > 0.000001 ||
                Math.Abs(instrument.bidSize - bidSize) > 0.000001)
            {
                instrument.bidTime = System.DateTime.Now;
                instrument.askTime = System.DateTime.Now;

                QuoteHandler quoteHandler;
                if ((quoteHandler = onInstrumentCreated) != null)
                {
                    quoteHandler(this, instrument);
                }
            }
        }
        catch (Exception ex)
        {
            Log(StringTable.Get(-473073802) + ex.StackTrace);
            Log(StringTable.Get(-473076631) + inMessage);
        }
    }

    private void messageClientCallback(object inSender, WebSocket4Net.MessageReceivedEventArgs inE)
    {
        // Every message is recorded for the Disconnect dump, whether it is applied now or queued.
        priceMessages.Add(inE.Message);

        if (isLive)
        {
            OnPriceIncomingMessage(inE.Message);
        }
        else
        {
            buffer.Add(inE.Message);
        }
    }

    /// <summary>
    /// Clears all books, since they are stale once the stream stops. A close that was not started
    /// by Disconnect sets BROKEN and then CONNECTING before handlers run, so handlers only see
    /// CONNECTING and the timer retries.
    /// </summary>
    private void closeClientCallback(object inSender, EventArgs inE)
    {
        foreach (Instrument instrument in instrumentsToSubscribe)
        {
            instrument.bidBook.ListeningLevelsA.Clear();
            instrument.bidBook.ListeningLevelsB.Clear();
        }

        Log(StringTable.Get(-473073834));
        reconnectionTimer.Enabled = false;
        if (connectionStatus != FXCommonObjects.ConnectionStatus.DISCONNECTED)
        {
            connectionStatus = FXCommonObjects.ConnectionStatus.BROKEN;
            reconnectionTimer.Enabled = true;
            connectionStatus = FXCommonObjects.ConnectionStatus.CONNECTING;
        }

        StatusChangedHandler statusHandler;
        if ((statusHandler = onConnectionStatusChanged) != null)
        {
            statusHandler(this, connectionStatus);
        }
    }

    /// <summary>
    /// Clears the books and logs the error, but does not change status or start the timer;
    /// reconnection relies on the Closed callback or on a failed Open.
    /// </summary>
    private void aggregateErrorCallback(object inSender, SuperSocket.ClientEngine.ErrorEventArgs inE)
    {
        foreach (Instrument instrument in instrumentsToSubscribe)
        {
            instrument.bidBook.ListeningLevelsA.Clear();
            instrument.bidBook.ListeningLevelsB.Clear();
        }

        Log(StringTable.Get(-473073854) + inE.Exception.Message);
    }

    /// <summary>
    /// Contains no await, so it finishes its work before returning a completed task.
    /// </summary>
    public async Task Connect()
    {
        priceMessages.Clear();
        buffer.Clear();

        connectionStatus = FXCommonObjects.ConnectionStatus.CONNECTING;

        // Detaching the handlers before closing the old socket keeps its Closed event from running
        // closeClientCallback and starting the timer against the new connection.
        if (webSocket != null)
        {
            webSocket.Opened -= openClientCallback;
            webSocket.Error -= aggregateErrorCallback;
            webSocket.Closed -= closeClientCallback;
            webSocket.MessageReceived -= messageClientCallback;
            webSocket.Close();
        }

        // Allows TLS 1.0, 1.1 and 1.2 for the secure socket.
        webSocket = new WebSocket4Net.WebSocket(webSocketURL, string.Empty, null, null, string.Empty, string.Empty,
            WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);

        webSocket.Opened += openClientCallback;
        webSocket.Error += aggregateErrorCallback;
        webSocket.Closed += closeClientCallback;
        webSocket.MessageReceived += messageClientCallback;

        try
        {
            webSocket.Open();
        }
        catch (Exception ex)
        {
            Log(StringTable.Get(-473074123) + ex.Message);
            connectionStatus = FXCommonObjects.ConnectionStatus.BROKEN;

            StatusChangedHandler statusHandler;
            if ((statusHandler = onConnectionStatusChanged) != null)
            {
                statusHandler(this, connectionStatus);
            }

            reconnectionTimer.Enabled = true;
        }
    }

    public async Task Disconnect()
    {
        // DISCONNECTED is set before Close so that closeClientCallback sees it and does not
        // re-enable the timer.
        connectionStatus = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        reconnectionTimer.Enabled = false;

        if (webSocket != null)
        {
            webSocket.Close();
        }

        Log(StringTable.Get(-473074155));
        // Writes every raw message and snapshot collected since the last Connect, overwriting the
        // target file.
        File.WriteAllLines(StringTable.Get(-473080132), priceMessages.ToArray());
    }

    /// <summary>
    /// Linear search returning the first instrument whose name matches exactly; returns null when
    /// nothing matches or when enumeration throws.
    /// </summary>
    public Instrument FindPair(string inName)
    {
        try
        {
            foreach (Instrument instrument in instrumentsToSubscribe)
            {
                if (instrument.Name == inName)
                {
                    return instrument;
                }
            }
        }
        catch (Exception)
        {
        } // Ignore exceptions, return null.

        return null;
    }

    /// <summary>
    /// Replaces the instrument's book with a REST snapshot. Bids go to ListeningLevelsA and asks to
    /// ListeningLevelsB, each level storing its label, price as X and quantity as Y, and the top
    /// bid and ask are then read back into the instrument.
    /// </summary>
    public void LoadOrderBook(Instrument instrument)
    {
        Log(StringTable.Get(-473079886) + instrument.Name + StringTable.Get(-473079916));
        // The book is cleared even when the name check below returns early, so such instruments
        // are left with an empty book.
        instrument.bidBook.ListeningLevelsA.Clear();
        instrument.bidBook.ListeningLevelsB.Clear();

        string method = StringTable.Get(-473043740);

        if (!instrument.Name.Contains(StringTable.Get(-473045270))) { return; }

        // The base and quote come from the first and second '-'-separated parts of the name; for
        // example, a name A-B gives base A and quote B.
        string baseAsset = instrument.Name.Split(new char[] { '-' })[0];
        string quoteAsset = instrument.Name.Split(new char[] { '-' })[1];

        // These ServicePointManager settings are process-wide and affect every later HTTP request
        // in the process.
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

        string url = StringTable.Get(-473079912) + baseAsset + StringTable.Get(-473080778) + quoteAsset;

        string response;
        HttpStatusCode statusCode;
        string statusText;
        Hashing.SendHttpRequest(url, string.Empty, null, method, string.Empty, StringTable.Get(-473042057), out response, out statusCode, out statusText, string.Empty);

        if (statusCode == HttpStatusCode.OK && response != StringTable.Get(-473043796))
        {
            // The snapshot is stored with the stream messages, so the Disconnect dump shows the
            // state that later updates were applied to.
            priceMessages.Add(response);

            JsonObject snapshot = (JsonObject)JsonConvert.Import(response);
            JsonArray bids = (JsonArray)snapshot[StringTable.Get(-473080792)];
            JsonArray asks = (JsonArray)snapshot[StringTable.Get(-473080808)];

            for (int index = 0; index < bids.Count; index++)
            {
                Point2D level = new Point2D();
                JsonObject entry = (JsonObject)bids[index];
                level.Label = entry[StringTable.Get(-473080823)].ToString();
                level.X = double.Parse(entry[StringTable.Get(-473079812)].ToString());
                level.Y = double.Parse(entry[StringTable.Get(-473041846)].ToString());
                instrument.bidBook.ListeningLevelsA.Add(level);
            }

            instrument.bidBook.getTopBid(out instrument.bidPrice, out instrument.bidSize);

            for (int index = 0; index < asks.Count; index++)
            {
                Point2D level = new Point2D();
                JsonObject entry = (JsonObject)asks[index];
                level.Label = entry[StringTable.Get(-473080823)].ToString();
                level.X = double.Parse(entry[StringTable.Get(-473079812)].ToString());
                level.Y = double.Parse(entry[StringTable.Get(-473041846)].ToString());
                instrument.bidBook.ListeningLevelsB.Add(level);
            }

            instrument.bidBook.getTopAsk(out instrument.askPrice, out instrument.askSize);
        }
        else
        {
            Log(StringTable.Get(-473080580) + instrument.Name + StringTable.Get(-473080616) + response);
        }
    }

    /// <summary>
    /// Resets changeCount and sends the subscribe request before loading the snapshot. When called
    /// from openClientCallback, updates that arrive during the snapshot load are buffered and
    /// replayed afterwards.
    /// </summary>
    public void RefreshPair(string inName)
    {
        Instrument instrument = FindPair(inName);

        if (instrument == null) { return; }

        instrument.changeCount = 0;

        // Both stream names wrap the instrument name in the same suffix; the request joins them in
        // one message, and UnsubscribePair builds the same pair.
        string firstStream = StringTable.Get(-473080629) + instrument.Name + StringTable.Get(-473048518);
        string secondStream = StringTable.Get(-473080647) + instrument.Name + StringTable.Get(-473048518);
        string request = StringTable.Get(-473080664) + firstStream + StringTable.Get(-473039643) + secondStream + StringTable.Get(-473080462);

        Log(StringTable.Get(-473079150) + instrument.Name + StringTable.Get(-473079916));
        webSocket.Send(request);
        LoadOrderBook(instrument);
    }

    /// <summary>
    /// Clears the book locally and sends an unsubscribe for the same two streams that RefreshPair
    /// subscribed; the instrument stays in instrumentsToSubscribe, so a reconnect subscribes it
    /// again.
    /// </summary>
    public void UnsubscribePair(string inName)
    {
        Instrument instrument = FindPair(inName);

        if (instrument == null) { return; }

        instrument.bidBook.ListeningLevelsA.Clear();
        instrument.bidBook.ListeningLevelsB.Clear();

        string firstStream = StringTable.Get(-473080629) + instrument.Name + StringTable.Get(-473048518);
        string secondStream = StringTable.Get(-473080647) + instrument.Name + StringTable.Get(-473048518);
        string request = StringTable.Get(-473080453) + firstStream + StringTable.Get(-473039643) + secondStream + StringTable.Get(-473080462);

        webSocket.Send(request);
    }

    #region ClientBase

    /// <summary>
    /// Each ClientBase member maps directly onto the public field, property, event or method of the
    /// same meaning.
    /// </summary>
    FXCommonObjects.SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

    string ClientBase.Url { get { return webSocketURL; } set { webSocketURL = value; } }

    FXCommonObjects.ConnectionStatus ClientBase.Status { get { return connectionStatus; } set { connectionStatus = value; } }

    ItemList ClientBase.Instruments { get { return instrumentsToSubscribe; } set { instrumentsToSubscribe = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { onPrice += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { onInstrumentCreated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { onConnectionStatusChanged += handler; }

    /// <summary>
    /// Connect contains no await, so the returned task is already complete when the socket has been
    /// created and Open has been called.
    /// </summary>
    Task ClientBase.ConnectAsync() { return Connect(); }

    Task ClientBase.DisconnectAsync() { return Disconnect(); }

    #endregion
}
