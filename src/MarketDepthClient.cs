/*
 * Keeps a per-instrument order book and best bid/ask current from a WebSocket feed, and passes
 * trades and quote changes to subscribers through events. Construction sets the endpoint and
 * builds a five-second reconnect timer. Connect opens a fresh socket, and OnOpened then clears
 * each book and subscribes every instrument in Instruments. Incoming binary frames go through
 * OnDataReceived, which decompresses them, answers marker frames directly, logs subscription
 * replies, and routes channel data either to TradeReceived or to a book rebuild capped at Depth
 * levels. OnClosed turns an unrequested close into CONNECTING and starts the timer, which keeps
 * calling Connect until a socket opens; Disconnect sets DISCONNECTED first so its own close is not
 * retried.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using SuperSocket.ClientEngine;
using WebSocket4Net;

internal sealed partial class MarketDepthClient : ClientBase, ClientDepth
{
    public object syncRoot;
    private string endpoint;
    public SessionQualifier Session;
    private Timer reconnectTimer;
    private WebSocket socket;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer and Url already exist before the
    /// session and credentials are stored.
    /// </summary>
    public MarketDepthClient(SessionQualifier session, string apiKey, string apiSecret) : this()
    {
        Session = session;
        ApiKey = apiKey;
        ApiSecret = apiSecret;
    }

    public MarketDepthClient()
    {
        syncRoot = new object();
        // Built-in endpoint; LoadSettings may replace it, and ApplyEndpoint copies whichever value
        // remains into Url.
        endpoint = StringTable.ye(-473080072);
        reconnectTimer = null;
        Initialize();
    }

    public string Url { get; set; }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public string AccountId { get; set; }

    public int Depth { get; set; }

    public double Fee { get; set; }

    public ConnectionStatus Status { get; set; }

    public string Name { get; set; }

    public ItemList Instruments { get; set; }

    public List<string> LogLines { get; set; }

    public event QuoteHandler2 TradeReceived;

    public event QuoteHandler QuoteUpdated;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    private void LoadSettings()
    {
        // The settings file is looked for beside the executing assembly, so its location follows
        // wherever the assembly is loaded from.
        string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.ye(-473059836);
        if (System.IO.File.Exists(path))
        {
            string[] lines = System.IO.File.ReadAllLines(path);
            if (lines.Any(line => IsEndpointLine(line)))
            {
                // Keeps the text after the first '=' of the first matching line, up to any second
                // '=', behind a fixed prefix; a line "key=host" would give the prefix plus "host".
                endpoint = StringTable.ye(-473080291) + lines.FirstOrDefault(line => IsEndpointLine(line)).Split(new char[] { '=' })[1];
            }
        }
    }

    // The settings key this test looked for is not in the source, so no line matches and the
    // endpoint keeps its built-in value.
    private bool IsEndpointLine(string line)
    {
        return false;
    }

    public void Initialize()
    {
        Status = ConnectionStatus.DISCONNECTED;
        // The interval is in milliseconds. AutoReset makes the timer call Connect every five
        // seconds until something disables it, and it starts disabled so no attempt happens before
        // Connect is called.
        reconnectTimer = new Timer(5000d);
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += OnReconnectTimerElapsed;
        reconnectTimer.Enabled = false;
        // LoadSettings must run before ApplyEndpoint, because Url is copied from endpoint only at
        // this point.
        LoadSettings();
        ApplyEndpoint();
    }

    public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
    {
        // System.Timers.Timer raises Elapsed on a thread-pool thread, and the task Connect returns
        // is not awaited here.
        Connect();
    }

    public void Log(string message)
    {
        try
        {
            // Newest entries go to index 0. Any exception, such as LogLines still being null, is
            // swallowed so that logging never interrupts a socket handler.
            string time = DateTime.Now.ToString(StringTable.ye(-473074164));
            LogLines.Insert(0, time + StringTable.ye(-473043713) + message);
        }
        catch (Exception)
        {
        }
    }

    private void ApplyEndpoint()
    {
        Url = endpoint;
    }

    private void OnOpened(object sender, EventArgs e)
    {
        Log(StringTable.ye(-473073983));
        // Stops pending retries now that a socket is open; StatusChanged is raised before any
        // subscription goes out.
        reconnectTimer.Enabled = false;
        Status = ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
        foreach (Instrument instrument in Instruments)
        {
            // Books are emptied before subscribing, so levels from an earlier connection do not
            // mix with new data.
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
            Subscribe(instrument.Name);
        }
    }

    public void OnDataReceived(object sender, DataReceivedEventArgs e)
    {
        // Every frame is decompressed before any check. A frame containing the marker string is
        // answered at once with the marker replaced and is parsed no further.
        string text = GzipCodec2.DecompressToString(e.Data);
        if (text.IndexOf(StringTable.ye(-473077207)) != -1)
        {
            string reply = text.Replace(StringTable.ye(-473077207), StringTable.ye(-473079497));
            socket.Send(reply);
            return;
        }

        // A top level that is not a JSON object makes this cast throw, and nothing in this method
        // catches it.
        JsonObject message = (JsonObject)JsonConvert.Import(text);
        // Replies carrying this field are control replies: one value logs the subscription with
        // its id and timestamp, another logs only the id, and any other value falls through to
        // channel handling below.
        if (message[StringTable.ye(-473042878)] != null)
        {
            string id = message[StringTable.ye(-473046447)].ToString();
            if (message[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473042889))
            {
                string subscribed = message[StringTable.ye(-473079494)].ToString();
                string timestamp = message[StringTable.ye(-473060741)].ToString();
                Log(string.Concat(new string[] { StringTable.ye(-473079507), id, StringTable.ye(-473079547), subscribed, StringTable.ye(-473079311), timestamp }));
                return;
            }
            if (message[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473039225))
            {
                Log(StringTable.ye(-473079317) + id);
                return;
            }
        }

        // Messages without a channel, or without a tick object, are dropped silently.
        if (message[StringTable.ye(-473079375)] == null)
        {
            return;
        }

        string channel = message[StringTable.ye(-473079375)].ToString();
        JsonObject tick = (JsonObject)message[StringTable.ye(-473077695)];
        if (tick == null)
        {
            return;
        }

        foreach (Instrument instrument in Instruments)
        {
            // The exact trade-channel name is tested first, because the depth test below only
            // checks that the channel contains the prefix and name, which a trade channel would
            // also satisfy.
            if (channel == StringTable.ye(-473079386) + instrument.Name + StringTable.ye(-473079384))
            {
                JsonArray trades = (JsonArray)tick[StringTable.ye(-473046322)];
                double price = 0d;
                double amount = 0d;
                for (int i = 0; i < trades.Length; i++)
                {
                    JsonObject trade = (JsonObject)trades[i];
                    string name = instrument.Name;
                    // TryParse sets the out value to 0 when the text does not parse, so a bad
                    // field reports a trade at price or amount 0 instead of skipping it.
                    double.TryParse(trade[StringTable.ye(-473043827)].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out price);
                    double.TryParse(trade[StringTable.ye(-473043599)].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
                    TradeReceived?.Invoke(this, name, price, amount);
                }
            }
            else if (channel.Contains(StringTable.ye(-473079386) + instrument.Name))
            {
                // The old best levels are kept to decide afterwards whether subscribers need a
                // QuoteUpdated.
                double oldBidPrice = instrument.bidPrice;
                double oldAskPrice = instrument.askPrice;
                double oldAskSize = instrument.askSize;
                double oldBidSize = instrument.bidSize;
                JsonArray bids = tick[StringTable.ye(-473046536)] as JsonArray;
                JsonArray asks = tick[StringTable.ye(-473046539)] as JsonArray;

                // A side missing from the tick keeps its previous book and best level; a side that
                // is present is rebuilt from scratch.
                if (bids != null)
                {
                    instrument.bidBook.Bids.Clear();
                    // At most Depth levels are kept: with 20 bids and Depth 5, levels 0 to 4 are
                    // stored, each labelled with its index. With Depth 0 the book is emptied and
                    // the best bid keeps its old value. Level 0 becomes the best bid.
                    for (int i = 0; i < Math.Min(bids.Length, Depth); i++)
                    {
                        JsonArray level = (JsonArray)bids[i];
                        double levelPrice = ((JsonNumber)level[0]).ToDouble();
                        Point2D point = new Point2D(levelPrice, ((JsonNumber)level[1]).ToDouble(), i.ToString());
                        instrument.bidBook.Bids.Add(point);
                        if (i == 0)
                        {
                            instrument.bidPrice = point.X;
                            instrument.bidSize = point.Y;
                        }
                    }
                }

                if (asks != null)
                {
                    instrument.bidBook.Asks.Clear();
                    for (int i = 0; i < Math.Min(asks.Length, Depth); i++)
                    {
                        JsonArray level = (JsonArray)asks[i];
                        double levelPrice = ((JsonNumber)level[0]).ToDouble();
                        Point2D point = new Point2D(levelPrice, ((JsonNumber)level[1]).ToDouble(), i.ToString());
                        instrument.bidBook.Asks.Add(point);
                        if (i == 0)
                        {
                            instrument.askPrice = point.X;
                            instrument.askSize = point.Y;
                        }
                    }
                }

                // Only the best price and size on each side are compared, with a 1e-06 tolerance.
                // A bid moving from 1.2345 to 1.2346 differs by 1e-04 and fires the event; changes
                // only in deeper levels do not.
                bool changed = Math.Abs(instrument.bidPrice - oldBidPrice) > 1e-06
                    || Math.Abs(instrument.askPrice - oldAskPrice) > 1e-06
                    || Math.Abs(instrument.askSize - oldAskSize) > 1e-06
                    || Math.Abs(instrument.bidSize - oldBidSize) > 1e-06;
                if (changed)
                {
                    // Both times are stamped even when only one side moved.
                    instrument.bidTime = DateTime.Now;
                    instrument.askTime = DateTime.Now;
                    QuoteUpdated?.Invoke(this, instrument);
                }
            }
        }
    }

    private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        try
        {
            // The parsed result is not used; only a parse failure has an effect, logging the raw
            // message and the stack trace.
            JsonArray data = (JsonArray)JsonConvert.Import(e.Message);
        }
        catch (Exception ex)
        {
            Log(StringTable.ye(-473075598) + e.Message);
            Log(StringTable.ye(-473075629) + ex.StackTrace);
        }
    }

    private void OnClosed(object sender, EventArgs e)
    {
        foreach (Instrument instrument in Instruments)
        {
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
        }
        Log(StringTable.ye(-473073834));
        reconnectTimer.Enabled = false;
        // A close while Status is not DISCONNECTED came without Disconnect, so the timer is
        // started. Listeners see only the final CONNECTING, because BROKEN is overwritten before
        // the event is raised.
        if (Status != ConnectionStatus.DISCONNECTED)
        {
            Status = ConnectionStatus.BROKEN;
            reconnectTimer.Enabled = true;
            Status = ConnectionStatus.CONNECTING;
        }
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        foreach (Instrument instrument in Instruments)
        {
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
        }
        // Status and the timer are left unchanged here; only OnClosed and Connect's own failure
        // path schedule retries.
        Log(StringTable.ye(-473073854) + e.Exception.Message);
    }

    public async Task Connect()
    {
        Status = ConnectionStatus.CONNECTING;
        // A new socket replaces the earlier one on every attempt; the earlier socket's handlers are
        // detached and it is closed first.
        if (socket != null)
        {
            socket.Opened -= OnOpened;
            socket.Error -= OnError;
            socket.Closed -= OnClosed;
            socket.DataReceived -= OnDataReceived;
            socket.Close();
        }
        // Url is read on every attempt, so changing it affects the next reconnect. TLS 1.0, 1.1
        // and 1.2 are allowed.
        socket = new WebSocket(Url, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
        socket.Opened += OnOpened;
        socket.Error += OnError;
        socket.Closed += OnClosed;
        socket.DataReceived += OnDataReceived;
        try
        {
            // If Open throws, the status becomes BROKEN and the timer retries. A connection that
            // fails later is reported through OnError and OnClosed instead.
            socket.Open();
        }
        catch (Exception ex)
        {
            Log(StringTable.ye(-473074123) + ex.Message);
            Status = ConnectionStatus.BROKEN;
            if (StatusChanged != null)
            {
                StatusChanged(this, Status);
            }
            reconnectTimer.Enabled = true;
        }
    }

    public async Task Disconnect()
    {
        // Status is set before Close so that OnClosed sees DISCONNECTED and does not start the
        // reconnect timer.
        Status = ConnectionStatus.DISCONNECTED;
        reconnectTimer.Enabled = false;
        if (socket != null)
        {
            socket.Close();
        }
        Log(StringTable.ye(-473074155));
    }

    public Instrument FindSubscription(string name)
    {
        // Returns the first instrument whose Name equals name exactly. Returns null when none
        // matches or when the enumeration throws, for example if Instruments is null.
        try
        {
            foreach (Instrument instrument in Instruments)
            {
                if (instrument.Name == name)
                {
                    return instrument;
                }
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    public void Subscribe(string name)
    {
        // Unknown names are ignored; socket must already exist from Connect.
        Instrument instrument = FindSubscription(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        // The description is stored on the instrument so Resubscribe can send the same value
        // later. Two requests follow for the same name and description, differing only in their
        // middle segment.
        string description = StringTable.ye(-473079420) + instrument.Name;
        instrument.description = description;
        string request = StringTable.ye(-473080208) + instrument.Name + StringTable.ye(-473080214) + description + StringTable.ye(-473049625);
        socket.Send(request);
        request = StringTable.ye(-473080208) + instrument.Name + StringTable.ye(-473080255) + description + StringTable.ye(-473049625);
        socket.Send(request);
    }

    public void Resubscribe(string name)
    {
        Instrument instrument = FindSubscription(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        // Sends one request with a different leading segment, reusing the description that
        // Subscribe saved on the instrument.
        string request = StringTable.ye(-473080283) + instrument.Name + StringTable.ye(-473080214) + instrument.description + StringTable.ye(-473049625);
        socket.Send(request);
    }

    #region ClientBase
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { TradeReceived += handler; }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { QuoteUpdated += handler; }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }
    Task ClientBase.ConnectAsync() { return Connect(); }
    Task ClientBase.DisconnectAsync() { return Disconnect(); }
    /// <summary>
    /// Only the level count is kept; threshold is ignored.
    /// </summary>
    void ClientDepth.SetDepth(int levels, double threshold) { Depth = levels; }
    #endregion
}
