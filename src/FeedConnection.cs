/*
 * Maintains a WebSocket market-data feed and turns its JSON messages into quote callbacks and
 * per-instrument order-book updates. ConnectAsync builds a socket and wires four handlers.
 * OnMessageReceived parses each frame, rebuilds or patches the matching Instrument's book from
 * Settings, copies the top level into its bid/ask fields and raises InstrumentUpdated when those
 * change. OnSocketClosed and ConnectAsync failures enable a five-second timer that calls
 * ConnectAsync again until OnSocketOpened disables it. DisconnectAsync marks the status
 * DISCONNECTED first, so the close it causes does not restart the timer.
 */
using Jayrock.Json;
using Jayrock.Json.Conversion;
using SuperSocket.ClientEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using WebSocket4Net;

/// <summary>
/// Implements ClientBase through the explicit members at the end, which map its Session, Url and
/// Instruments onto this class's own properties.
/// </summary>
internal sealed class FeedConnection : ClientBase
{
    /// <summary>
    /// The backing fields are hidden from the debugger's variable windows, but their public
    /// properties still show the values.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string serverUrl;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string serverAddress;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string accessKey;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string displayName;

    public object SyncRoot;
    public FXCommonObjects.SessionQualifier Session;

    /// <summary>
    /// Created in Initialize with a 5000 ms auto-reset interval, so while enabled it calls
    /// ConnectAsync every five seconds.
    /// </summary>
    private System.Timers.Timer reconnectTimer;
    /// <summary>
    /// Each FeedConnection instance has its own socket, and the most recent ConnectAsync call
    /// replaces it.
    /// </summary>
    private WebSocket socket;

    public string ServerUrl
    {
        get { return this.serverUrl; }
        set { this.serverUrl = value; }
    }

    public string ServerAddress
    {
        get { return this.serverAddress; }
        set { this.serverAddress = value; }
    }

    public string AccessKey
    {
        get { return this.accessKey; }
        set { this.accessKey = value; }
    }

    public string DisplayName
    {
        get { return this.displayName; }
        set { this.displayName = value; }
    }

    public int Level { get; set; }

    public double Precision { get; set; }

    public FXCommonObjects.ConnectionStatus Status { get; set; }

    public string LastError { get; set; }

    /// <summary>
    /// Holds the instruments that incoming messages are matched against by Name; a message for a
    /// name not in this list is dropped.
    /// </summary>
    public ItemList Settings { get; set; }

    public List<string> SubscribedSymbols { get; set; }

    public event QuoteHandler2 QuoteReceived;

    public event QuoteHandler InstrumentUpdated;

    public event OrderUpdatedHandler Connected;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Chains to the parameterless constructor first, so the timer and default URL exist before
    /// session, address and key are set.
    /// </summary>
    public FeedConnection(FXCommonObjects.SessionQualifier session, string serverAddress, string accessKey)
      : this()
    {
      this.Session = session;
      this.ServerAddress = serverAddress;
      this.AccessKey = accessKey;
    }

    public FeedConnection()
    {
      this.SyncRoot = new object();
      this.QuoteReceived = (QuoteHandler2) null;
      this.InstrumentUpdated = (QuoteHandler) null;
      this.Connected = (OrderUpdatedHandler) null;
      this.StatusChanged = (StatusChangedHandler) null;
      this.reconnectTimer = (System.Timers.Timer) null;
      this.Initialize();
    }

    /// <summary>
    /// Sets the starting status to DISCONNECTED and creates the reconnect timer disabled, so
    /// nothing reconnects until a socket closes or an open attempt throws.
    /// </summary>
    public void Initialize()
    {
      this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
      this.reconnectTimer = new System.Timers.Timer(5000.0);
      this.reconnectTimer.AutoReset = true;
      this.reconnectTimer.Elapsed += new ElapsedEventHandler(this.OnReconnectTimerElapsed);
      this.reconnectTimer.Enabled = false;
      this.SetDefaultServerUrl();
    }

    /// <summary>
    /// Runs on a timer thread and discards the returned Task. ConnectAsync has no await, so each
    /// call builds and opens a socket before returning.
    /// </summary>
    public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
    {
            this.ConnectAsync();
    }

    /// <summary>
    /// Any exception while writing the entry, for example from a null SubscribedSymbols, is
    /// swallowed, so logging never stops a handler.
    /// </summary>
    public void Log(string message)
    {
      try
      {
        string str = DateTime.Now.ToString("yyyy/MM/dd/hh:mm:ss");
        this.SubscribedSymbols.Insert(0, str + "," + message);
      }
      catch (Exception ex)
      {
      }
    }

    private void SetDefaultServerUrl()
    {
      this.ServerUrl = Config.Address("FeedConnection.ServerUrl", "https://127.0.0.1:12001/socket.io/?EIO=4&transport=polling");
    }

    /// <summary>
    /// Stops the reconnect timer once a socket is open and reports CONNECTED before the
    /// per-instrument loop runs.
    /// </summary>
    private void OnSocketOpened(object sender, EventArgs e)
    {
      this.Log("CHOIC SOCKET CONNECTED");
      this.reconnectTimer.Enabled = false;
      this.Status = FXCommonObjects.ConnectionStatus.CONNECTED;
      if (this.StatusChanged != null)
        this.StatusChanged(this, this.Status);
      for (int index = 0; index < this.Settings.Count; ++index)
      {
        Instrument instrument = this.Settings[index];
        this.Unsubscribe(instrument.Name);
      }
    }

    private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
      try
      {
        // Each frame must be a JSON array whose first element names the message type or an
        // instrument; anything else throws and lands in the catch below.
        JsonArray jsonArray1 = (JsonArray) JsonConvert.Import(e.Message);
        string messageType = jsonArray1[0].ToString();
        // For "nq" the third element is [name, price]. Only the price is parsed, and the second
        // value passed to QuoteReceived stays 0.0; a price that fails TryParse also gives 0.0.
        if (messageType == "nq")
        {
          if (jsonArray1.Length < 3)
            return;
          JsonArray jsonArray2 = (JsonArray) jsonArray1[2];
          Instrument symbol = this.Settings.FirstOrDefault<Instrument>((Func<Instrument, bool>) (item => item.Name == jsonArray2[0].ToString()));
          if (symbol == null)
            return;
          double result1 = 0.0;
          double result2 = 0.0;
          double.TryParse(jsonArray2[1].ToString(), out result1);
          this.QuoteReceived?.Invoke(this, symbol.Name, result1, result2);
        }
        else
        {
          // Any other first element is taken as an instrument name, and the third element is a
          // list of update arrays for it.
          if (jsonArray1.Length <= 2)
            return;
          Instrument symbol = this.Settings.FirstOrDefault<Instrument>((Func<Instrument, bool>) (item => item.Name == messageType));
          if (symbol == null)
            return;
          // Each local captures the field it is later compared with at the end (now_bid_quantity
          // holds askPrice, now_offer_price holds askSize), whatever the names suggest.
          double now_bid_price = symbol.bidPrice;
          double now_bid_quantity = symbol.askPrice;
          double now_offer_quantity = symbol.bidSize;
          double now_offer_price = symbol.askSize;
          JsonArray updates = (JsonArray) jsonArray1[2];
          for (int position = 0; position < updates.Length; ++position)
          {
            JsonArray jsonArray2 = (JsonArray) updates[position];
            string str = jsonArray2[0].ToString();
            // A snapshot empties both sides and rebuilds them from two objects that map price
            // strings to quantity strings; the first object is applied with direction 1, the
            // second with direction 0.
            if (str == "snapshot_l2")
            {
              symbol.bidBook.Bids.Clear();
              symbol.bidBook.Asks.Clear();
              JsonArray book = (JsonArray) ((JsonObject) jsonArray2[1])[StringTable.ye(-473083314)];
              JsonObject firstLevels = (JsonObject) book[0];
              JsonObject secondLevels = (JsonObject) book[1];
              List<string> stringList1 = new List<string>();
              firstLevels.ListNames((IList) stringList1);
              for (int index = 0; index < stringList1.Count; ++index)
              {
                // For example a key "1.105" with value "2.5" becomes Point2D(1.105, 2.5, "0") when
                // it comes from the first update in the list; the third argument is the update's
                // index as text.
                Point2D level = new Point2D(double.Parse(stringList1[index]), double.Parse((string) firstLevels[stringList1[index]]), position.ToString());
                symbol.bidBook.UpdateLevel(level, 1, symbol.tickSize);
              }
              List<string> stringList2 = new List<string>();
              secondLevels.ListNames((IList) stringList2);
              for (int index = 0; index < stringList2.Count; ++index)
              {
                Point2D level = new Point2D(double.Parse(stringList2[index]), double.Parse((string) secondLevels[stringList2[index]]), position.ToString());
                symbol.bidBook.UpdateLevel(level, 0, symbol.tickSize);
              }
            }
            if (str == "update_l2")
            {
              // Inverts the wire side: a side of 1 becomes direction 0 and any other value becomes
              // 1, matching the snapshot's mapping of its second object to 0.
              int new_dir = int.Parse(jsonArray2[1].ToString()) != 1 ? 1 : 0;
              double new_upd_price = double.Parse(jsonArray2[2].ToString());
              double new_upd_quantity = double.Parse(jsonArray2[3].ToString());
              Point2D level = new Point2D(new_upd_price, new_upd_quantity, position.ToString());
              symbol.bidBook.UpdateLevel(level, new_dir, symbol.tickSize);
            }
          }
          // The best level on each side is taken from index 0 of Asks and Bids, and both
          // timestamps are refreshed together.
          if (symbol.bidBook.Asks.Count > 0 && symbol.bidBook.Bids.Count > 0)
          {
            symbol.askPrice = symbol.bidBook.Asks[0].X;
            symbol.askSize = symbol.bidBook.Asks[0].Y;
            symbol.bidPrice = symbol.bidBook.Bids[0].X;
            symbol.bidSize = symbol.bidBook.Bids[0].Y;
            symbol.bidTime = DateTime.Now;
            symbol.askTime = DateTime.Now;
          }
          else
          {
            // An empty side after the updates closes the socket, which runs OnSocketClosed and,
            // unless the status is DISCONNECTED, starts reconnecting.
            this.Log("Symbol Payload Null " + symbol.Name);
            this.socket.Close();
          }
          // Fires only when a best price or size moved by more than 1E-06; for example a bid going
          // from 1.10500 to 1.10500000001 does not count as a change.
          if (Math.Abs(symbol.bidPrice - now_bid_price) > 1E-06 || Math.Abs(symbol.askPrice - now_bid_quantity) > 1E-06 || Math.Abs(symbol.askSize - now_offer_price) > 1E-06 || Math.Abs(symbol.bidSize - now_offer_quantity) > 1E-06)
          {
            symbol.bidTime = DateTime.Now;
            symbol.askTime = DateTime.Now;
            this.InstrumentUpdated?.Invoke(this, symbol);
          }
        }
      }
      catch (Exception ex)
      {
        this.Log("Error Message bhe :" + ex.StackTrace);
      }
    }

    /// <summary>
    /// Empties every book so stale levels are not kept across a reconnect.
    /// </summary>
    private void OnSocketClosed(object sender, EventArgs e)
    {
      foreach (Instrument instrument in this.Settings)
      {
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
      }
      this.Log("CHOIC SOCKET CLOSED");
      this.reconnectTimer.Enabled = false;
      // A close that DisconnectAsync did not start goes from BROKEN straight to CONNECTING with
      // the timer on, so listeners see only CONNECTING. After a user disconnect they see
      // DISCONNECTED and nothing restarts.
      if (this.Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
      {
        this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
        this.reconnectTimer.Enabled = true;
        this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
      }
      if (this.StatusChanged != null)
        this.StatusChanged(this, this.Status);
    }

    /// <summary>
    /// Clears the books and logs. Status and the reconnect timer are left to OnSocketClosed.
    /// </summary>
    private void OnSocketError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
      foreach (Instrument instrument in this.Settings)
      {
        instrument.bidBook.Bids.Clear();
        instrument.bidBook.Asks.Clear();
      }
      this.Log("CHOIC SOCKET ERROR | " + e.Exception.Message);
    }

    /// <summary>
    /// Sets CONNECTING without raising StatusChanged. A listener is first told about this attempt
    /// when it opens, closes or fails to open.
    /// </summary>
    public async Task ConnectAsync()
    {
      this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
      // Handlers are detached before the old socket is closed, so its Closed event cannot clear
      // books or restart the timer for the socket that replaces it.
      if (this.socket != null)
      {
        this.socket.Opened -= new EventHandler(this.OnSocketOpened);
        this.socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnSocketError);
        this.socket.Closed -= new EventHandler(this.OnSocketClosed);
        this.socket.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(this.OnMessageReceived);
        this.socket.Close();
      }
      // Opens ServerUrl with TLS 1.0, 1.1 or 1.2 allowed and no subprotocol, cookies or extra
      // headers.
      this.socket = new WebSocket(this.ServerUrl, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
      this.socket.Opened += new EventHandler(this.OnSocketOpened);
      this.socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnSocketError);
      this.socket.Closed += new EventHandler(this.OnSocketClosed);
      this.socket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(this.OnMessageReceived);
      try
      {
        this.socket.Open();
      }
      catch (Exception ex)
      {
        this.Log(StringTable.ye(-473074123) + ex.Message);
        // A synchronous failure in Open marks the link BROKEN, reports it, and lets the timer
        // retry in five seconds.
        this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
        if (this.StatusChanged != null)
          this.StatusChanged(this, this.Status);
        this.reconnectTimer.Enabled = true;
      }
    }

    /// <summary>
    /// Setting DISCONNECTED before Close makes OnSocketClosed skip reconnecting when the close
    /// arrives.
    /// </summary>
    public async Task DisconnectAsync()
    {
      this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
      this.reconnectTimer.Enabled = false;
      if (this.socket != null)
        this.socket.Close();
      this.Log(StringTable.ye(-473074155));
    }

    /// <summary>
    /// A linear search by exact Name. A null Settings throws inside the try and the method returns
    /// null.
    /// </summary>
    public Instrument FindInstrument(string name)
    {
      try
      {
        foreach (Instrument symbol in this.Settings)
        {
          if (symbol.Name == name)
            return symbol;
        }
      }
      catch (Exception ex)
      {
      }
      return (Instrument) null;
    }

    /// <summary>
    /// Returns silently when the name is not in Settings. Otherwise it clears both sides of that
    /// instrument's book and sends two text frames on the current socket.
    /// </summary>
    public void Unsubscribe(string name)
    {
      Instrument symbol = this.FindInstrument(name);
      if (symbol == null)
        return;
      symbol.bidBook.Bids.Clear();
      symbol.bidBook.Asks.Clear();
      string s = "Subscribing to " + symbol.Name + " MD ..." + Environment.NewLine;
      this.socket.Send(s);
      s = "subscribe";
      this.socket.Send(s);
    }

    /// <summary>
    /// Returns silently for an unknown name. Like Unsubscribe, it clears the book before sending,
    /// so levels from before this call are dropped.
    /// </summary>
    public void Subscribe(string name)
    {
      Instrument symbol = this.FindInstrument(name);
      if (symbol == null)
        return;
      symbol.bidBook.Bids.Clear();
      symbol.bidBook.Asks.Clear();
      string s = "Unsubscribing from " + symbol.Name + " MD ..." + Environment.NewLine;
      this.socket.Send(s);
      s = "unsubscribe";
      this.socket.Send(s);
    }

    #region ClientBase
    /// <summary>
    /// Explicit ClientBase members forward straight to this class's public properties and events,
    /// so changes through either path share the same state.
    /// </summary>
    FXCommonObjects.SessionQualifier ClientBase.Session { get { return this.Session; } set { this.Session = value; } }
    string ClientBase.Url { get { return this.ServerUrl; } set { this.ServerUrl = value; } }
    ItemList ClientBase.Instruments { get { return this.Settings; } set { this.Settings = value; } }
    void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.QuoteReceived += handler; }
    void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.InstrumentUpdated += handler; }
    void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.StatusChanged += handler; }
    #endregion
}
