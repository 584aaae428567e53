/*
 * Keeps a WebSocket connection whose frames arrive gzip-compressed. ConnectAsync builds a fresh
 * socket and wires OnOpened, OnError, OnClosed and OnDataReceived to it, and OnOpened subscribes
 * every instrument in State through Subscribe. OnDataReceived decompresses each frame and answers
 * one kind of text frame directly on the socket. It parses other frames as JSON, then either
 * raises PriceReceived per entry or rebuilds an instrument's bid and ask books and raises
 * InstrumentUpdated. Status is shared by the connect, close and disconnect paths and decides
 * whether a close starts the reconnect timer, which calls ConnectAsync until a socket opens; State
 * must be assigned before connecting because the handlers enumerate it.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using WebSocket4Net;
using Jayrock.Json.Conversion;
using Jayrock.Json;

using FXCommonObjects;

internal sealed class StreamClient : ClientBase
{
    public string Url { get; set; }

    public string Endpoint { get; set; }

    public string Token { get; set; }

    public string Label { get; set; }

    /// <summary>
    /// Used by OnDataReceived as the most price levels kept per side of a book; zero or a negative
    /// value leaves both sides empty after an update.
    /// </summary>
    public int RetryCount { get; set; }

    public double RetryDelay { get; set; }

    public object SyncRoot;
    public SessionQualifier Session;

    public ConnectionStatus Status { get; set; }

    public string LastError { get; set; }

    public ItemList State { get; set; }

    /// <summary>
    /// Receives the log lines written by AppendLog, with the newest line at index 0.
    /// </summary>
    public List<string> Symbols { get; set; }

    public event QuoteHandler2 PriceReceived;
    public event QuoteHandler InstrumentUpdated;
    public event OrderUpdatedHandler OrderUpdated;
    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// While enabled, fires every 5000 ms and calls ConnectAsync each time; a failed Open or an
    /// unrequested close enables it, and OnOpened, OnClosed and DisconnectAsync disable it.
    /// </summary>
    private System.Timers.Timer reconnectTimer;
    private WebSocket socket;

    /// <summary>
    /// Chains to the parameterless constructor, so the timer, the default Url and DISCONNECTED
    /// status exist before session, endpoint and token are stored.
    /// </summary>
    public StreamClient(SessionQualifier session, string endpoint, string token)
        : this()
    {
        Session = session;
        Endpoint = endpoint;
        Token = token;
    }

    public StreamClient()
    {
        SyncRoot = new object();
        PriceReceived = null;
        InstrumentUpdated = null;
        OrderUpdated = null;
        StatusChanged = null;
        reconnectTimer = null;
        Initialize();
    }

    public void Initialize()
    {
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        // AutoReset keeps the timer repeating, so reconnect attempts continue until something
        // disables it; it starts disabled.
        reconnectTimer = new System.Timers.Timer(5000d);
        reconnectTimer.AutoReset = true;
        reconnectTimer.Elapsed += new ElapsedEventHandler(OnReconnectTimer);
        reconnectTimer.Enabled = false;
        // Url is overwritten here during construction, so a caller must set Url after constructing
        // to use another address.
        ApplyDefaultUrl();
    }

    public void OnReconnectTimer(object sender, ElapsedEventArgs e)
    {
        // ConnectAsync contains no await, so it runs to completion on the timer's thread and the
        // returned task is dropped.
        ConnectAsync();
    }

    public void AppendLog(string message)
    {
        // Any exception, for example when Symbols has not been assigned, is swallowed, so logging
        // never throws into the socket handlers.
        try
        {
            // Each line is prefixed with the local time, formatted by a table string and joined to
            // the message by a separator.
            string text = DateTime.Now.ToString(StringTable.ye(-473074164));
            Symbols.Insert(0, text + StringTable.ye(-473043713) + message);
        }
        catch (Exception)
        {
        }
    }

    private void ApplyDefaultUrl()
    {
        Url = StringTable.ye(-473079466);
    }

    private void OnOpened(object sender, EventArgs e)
    {
        // Stops reconnect attempts, reports CONNECTED, then clears each instrument's book and
        // subscribes it on the new socket, which also restores subscriptions after a reconnect.
        AppendLog(StringTable.ye(-473073983));
        reconnectTimer.Enabled = false;
        Status = FXCommonObjects.ConnectionStatus.CONNECTED;
        if (StatusChanged != null)
        {
            StatusChanged(this, Status);
        }
        foreach (Instrument current in State)
        {
            current.bidBook.Bids.Clear();
            current.bidBook.Asks.Clear();
            Subscribe(current.Name);
        }
    }

    public void OnDataReceived(object sender, WebSocket4Net.DataReceivedEventArgs e)
    {
        // Every frame is treated as gzip data and decompressed to text before any inspection.
        string text = GzipCodec2.DecompressToString(e.Data);
        // A frame containing this marker is answered with the same text, the marker replaced by
        // another string, and is never parsed as JSON.
        if (text.IndexOf(StringTable.ye(-473077207)) != -1)
        {
            string reply = text.Replace(StringTable.ye(-473077207), StringTable.ye(-473079497));
            socket.Send(reply);
            return;
        }
        // The cast requires the top-level JSON value to be an object; any other value throws here.
        JsonObject message = (JsonObject)JsonConvert.Import(text);
        // Frames with this field are status replies: one value logs channel, status and details,
        // another logs only the channel, and both return; other values fall through to the topic
        // check.
        if (message[StringTable.ye(-473042878)] != null)
        {
            string channel = message[StringTable.ye(-473046447)].ToString();
            if (message[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473042889))
            {
                string status = message[StringTable.ye(-473079494)].ToString();
                string details = message[StringTable.ye(-473060741)].ToString();
                AppendLog(StringTable.ye(-473079507) + channel + StringTable.ye(-473079547) + status + StringTable.ye(-473079311) + details);
                return;
            }
            if (message[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473039225))
            {
                AppendLog(StringTable.ye(-473079317) + channel);
                return;
            }
        }
        if (message[StringTable.ye(-473079375)] != null)
        {
            string topic = message[StringTable.ye(-473079375)].ToString();
            JsonObject jsonObject = (JsonObject)message[StringTable.ye(-473077695)];
            if (jsonObject == null)
            {
                return;
            }
            // The topic is tested against each instrument: an exact match of prefix, name and
            // suffix carries a list of entries for PriceReceived, while a topic that only contains
            // prefix and name is a book update.
            foreach (Instrument current in State)
            {
                if (topic == StringTable.ye(-473079386) + current.Name + StringTable.ye(-473079384))
                {
                    JsonArray jsonArray = (JsonArray)jsonObject[StringTable.ye(-473046322)];
                    double price = 0d;
                    double amount = 0d;
                    // Each entry raises PriceReceived with the instrument name; a field that fails
                    // to parse is reported as 0, since TryParse writes 0 on failure.
                    for (int i = 0; i < jsonArray.Length; i++)
                    {
                        JsonObject entry = (JsonObject)jsonArray[i];
                        string symbol = current.Name;
                        double.TryParse(entry[StringTable.ye(-473043827)].ToString(), out price);
                        double.TryParse(entry[StringTable.ye(-473043599)].ToString(), out amount);
                        PriceReceived?.Invoke(this, symbol, price, amount);
                    }
                }
                else if (topic.Contains(StringTable.ye(-473079386) + current.Name))
                {
                    // The best prices and sizes are saved first so the change test below compares
                    // against the values before this update.
                    double oldBidPrice = current.bidPrice;
                    double oldAskPrice = current.askPrice;
                    double oldAskSize = current.askSize;
                    double oldBidSize = current.bidSize;
                    // The as casts give null when a side is absent or not an array, and a null
                    // side keeps its previous levels and best price and size.
                    JsonArray bids = jsonObject[StringTable.ye(-473046536)] as JsonArray;
                    JsonArray asks = jsonObject[StringTable.ye(-473046539)] as JsonArray;
                    if (bids != null)
                    {
                        current.bidBook.Bids.Clear();
                        int i = 0;
                        // For example, 20 received levels with RetryCount 10 keep indices 0 to 9,
                        // each Point2D labelled with its index; level 0 becomes bidPrice and
                        // bidSize.
                        while (i < Math.Min(bids.Length, RetryCount))
                        {
                            JsonArray row = (JsonArray)bids[i];
                            JsonNumber jsonNumber = (JsonNumber)row[0];
                            double levelPrice = jsonNumber.ToDouble();
                            jsonNumber = (JsonNumber)row[1];
                            Point2D level = new Point2D(levelPrice, jsonNumber.ToDouble(), i.ToString());
                            current.bidBook.Bids.Add(level);
                            if (i == 0)
                            {
                                current.bidPrice = level.X;
                                current.bidSize = level.Y;
                            }
                            i++;
                        }
                    }
                    if (asks != null)
                    {
                        // The asks go into Asks of the same bidBook object, so Bids holds bids and
                        // Asks holds asks for one instrument.
                        current.bidBook.Asks.Clear();
                        int j = 0;
                        // Asks are capped and indexed the same way as bids, and level 0 sets
                        // askPrice and askSize.
                        while (j < Math.Min(asks.Length, RetryCount))
                        {
                            JsonArray row = (JsonArray)asks[j];
                            JsonNumber jsonNumber = (JsonNumber)row[0];
                            double levelPrice = jsonNumber.ToDouble();
                            jsonNumber = (JsonNumber)row[1];
                            Point2D level = new Point2D(levelPrice, jsonNumber.ToDouble(), j.ToString());
                            current.bidBook.Asks.Add(level);
                            if (j == 0)
                            {
                                current.askPrice = level.X;
                                current.askSize = level.Y;
                            }
                            j++;
                        }
                    }
                    // Fires only when a best price or size moved by more than 1E-06; a bid going
                    // from 1.2000 to 1.20005 differs by 5E-05 and fires, while changes below level
                    // 0 never do.
                    if (Math.Abs(current.bidPrice - oldBidPrice) > 1E-06 || Math.Abs(current.askPrice - oldAskPrice) > 1E-06 || Math.Abs(current.askSize - oldAskSize) > 1E-06 || Math.Abs(current.bidSize - oldBidSize) > 1E-06)
                    {
                        // Both timestamps are set even when only one side changed.
                        current.bidTime = DateTime.Now;
                        current.askTime = DateTime.Now;
                        InstrumentUpdated?.Invoke(this, current);
                    }
                }
            }
        }
    }

    private void OnMessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Books are emptied on close so no levels from the dead connection remain.
        foreach (Instrument current in State)
        {
            current.bidBook.Bids.Clear();
            current.bidBook.Asks.Clear();
        }
        AppendLog(StringTable.ye(-473073834));
        reconnectTimer.Enabled = false;
        // DisconnectAsync sets DISCONNECTED before closing, so only a close it did not request
        // restarts the timer; BROKEN is replaced by CONNECTING before StatusChanged runs, so
        // listeners see CONNECTING.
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
    /// Clears the books and logs the exception message, without changing Status or the timer.
    /// </summary>
    private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        foreach (Instrument current in State)
        {
            current.bidBook.Bids.Clear();
            current.bidBook.Asks.Clear();
        }
        AppendLog(StringTable.ye(-473073854) + e.Exception.Message);
    }

    public async Task ConnectAsync()
    {
        // Set without raising StatusChanged, so listeners learn of this state only through
        // OnClosed or a later change.
        Status = FXCommonObjects.ConnectionStatus.CONNECTING;
        // Each StreamClient has its own socket, and Subscribe,
        // Unsubscribe and the reply frames all go through it.
        if (socket != null)
        {
            socket.Opened -= new EventHandler(OnOpened);
            socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnError);
            socket.Closed -= new EventHandler(OnClosed);
            socket.DataReceived -= new EventHandler<WebSocket4Net.DataReceivedEventArgs>(OnDataReceived);
            socket.Close();
        }
        // Allows TLS 1.0, 1.1 and 1.2 when the Url uses a secure scheme.
        socket = new WebSocket(Url, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12);
        // Handlers are attached to each new socket, and the previous socket loses its handlers
        // and is closed first.
        socket.Opened += new EventHandler(OnOpened);
        socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(OnError);
        socket.Closed += new EventHandler(OnClosed);
        socket.DataReceived += new EventHandler<WebSocket4Net.DataReceivedEventArgs>(OnDataReceived);
        try
        {
            // Success is reported later through OnOpened; the catch handles only exceptions thrown
            // by Open itself.
            socket.Open();
        }
        catch (Exception ex)
        {
            AppendLog(StringTable.ye(-473074123) + ex.Message);
            Status = FXCommonObjects.ConnectionStatus.BROKEN;
            if (StatusChanged != null)
            {
                StatusChanged(this, Status);
            }
            // The timer then retries ConnectAsync every 5 seconds.
            reconnectTimer.Enabled = true;
        }
    }

    public async Task DisconnectAsync()
    {
        // Status is changed before Close so that OnClosed sees DISCONNECTED and does not start
        // reconnecting.
        Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
        reconnectTimer.Enabled = false;
        if (socket != null)
        {
            socket.Close();
        }
        AppendLog(StringTable.ye(-473074155));
    }

    /// <summary>
    /// Linear, case-sensitive search by name; returns null when no instrument matches, and also
    /// when State is null because the resulting exception is caught.
    /// </summary>
    public Instrument FindInstrument(string name)
    {
        try
        {
            foreach (Instrument current in State)
            {
                if (current.Name == name)
                {
                    return current;
                }
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Does nothing for an unknown name; otherwise it needs an existing socket and sends two
    /// requests that differ only in their middle piece.
    /// </summary>
    public void Subscribe(string name)
    {
        Instrument instrument = FindInstrument(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        string text = StringTable.ye(-473079420) + instrument.Name;
        // The built text is kept in description so Unsubscribe can send the same value later.
        instrument.description = text;
        string msg = StringTable.ye(-473080208) + instrument.Name + StringTable.ye(-473080214) + text + StringTable.ye(-473049625);
        socket.Send(msg);
        msg = StringTable.ye(-473080208) + instrument.Name + StringTable.ye(-473080255) + text + StringTable.ye(-473049625);
        socket.Send(msg);
    }

    /// <summary>
    /// Sends the two counterparts of Subscribe's requests, reusing the description stored there;
    /// called before Subscribe, it sends whatever description holds.
    /// </summary>
    public void Unsubscribe(string name)
    {
        Instrument instrument = FindInstrument(name);
        if (instrument == null)
        {
            return;
        }
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
        string msg = StringTable.ye(-473080283) + instrument.Name + StringTable.ye(-473080214) + instrument.description + StringTable.ye(-473049625);
        socket.Send(msg);
        msg = StringTable.ye(-473080283) + instrument.Name + StringTable.ye(-473080255) + instrument.description + StringTable.ye(-473049625);
        socket.Send(msg);
    }

    #region ClientBase

    /// <summary>
    /// These explicit interface members map ClientBase onto this class's members, so Instruments is
    /// the same list as State and the handler methods add to the public events.
    /// </summary>
    SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

    ItemList ClientBase.Instruments { get { return State; } set { State = value; } }

    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { PriceReceived += handler; }

    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { InstrumentUpdated += handler; }

    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { StatusChanged += handler; }

    #endregion
}
