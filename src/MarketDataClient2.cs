/*
 * Maintains a WebSocket market-data session: it connects, signs an Auth request, subscribes each
 * instrument in Session, and turns incoming book messages into bid/ask prices on those Instrument
 * objects. OnOpened sends Auth, and the Auth reply in OnMessage starts the Subscribe calls;
 * "subscribe" replies load a full book, and "snapshot" messages then update it level by level.
 * Each sequence number is checked against the instrument's priority field, and a gap closes the
 * socket. OnClosed and a failed Open enable a 5-second timer that calls Connect until OnOpened
 * stops it; Disconnect sets DISCONNECTED first so that its own close is not retried.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using SuperSocket.ClientEngine;
using WebSocket4Net;

internal sealed class MarketDataClient2 : ClientBase {

  public object SyncRoot = new object();

  public SessionQualifier Qualifier;

  /// <summary>
  /// Fires Connect every 5000 ms while enabled; only Connect's open failure and OnClosed turn it
  /// on, and OnOpened and Disconnect turn it off.
  /// </summary>
  private Timer reconnectTimer = null;

  /// <summary>
  /// Each instance owns its socket; Connect replaces it on each attempt.
  /// </summary>
  private WebSocket socket = null;

  private int attempt = 1;

  /// <summary>
  /// Chains to the parameterless constructor so the timer, status and endpoint are set up before
  /// the credentials are stored.
  /// </summary>
  public MarketDataClient2(SessionQualifier qualifier, string apiKey, string apiSecret, string accountId) : this() {
    this.Qualifier = qualifier;
    this.ApiKey = apiKey;
    this.ApiSecret = apiSecret;
    this.AccountId = accountId;
  }

  public MarketDataClient2() {
    this.Initialize();
  }

  public string Endpoint { get; set; }

  public string ApiKey { get; set; }

  public string ApiSecret { get; set; }

  public string AccountId { get; set; }

  public int Depth { get; set; }

  public double Rate { get; set; }

  public ConnectionStatus Status { get; set; }

  public string Label2 { get; set; }

  public ItemList Session { get; set; }

  public List<string> LogMessages { get; set; }

  public event QuoteHandler2 MessageReceivedHandlers;

  public event QuoteHandler QuoteUpdated;

  public event OrderUpdatedHandler Heartbeat;

  public event StatusChangedHandler StatusChanged;

  public void Initialize() {
    this.Status = ConnectionStatus.DISCONNECTED;
    // Starts disabled with AutoReset, so once enabled it keeps retrying until something switches
    // it off.
    this.reconnectTimer = new Timer(5000.0);
    this.reconnectTimer.AutoReset = true;
    this.reconnectTimer.Elapsed += this.OnReconnectTick;
    this.reconnectTimer.Enabled = false;
    this.SetDefaultEndpoint();
  }

  public void OnReconnectTick(object sender, ElapsedEventArgs e) => this.Connect();

  /// <summary>
  /// Newest entries go first; any exception, including a null LogMessages, is swallowed so logging
  /// cannot throw into a socket callback.
  /// </summary>
  public void Log(string message) {
    try {
      string value = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss:ffff");
      this.LogMessages.Insert(0, value + " " + message);
    } catch (Exception) { }
  }

  /// <summary>
  /// Config.Address is given this setting key and a local ws fallback URL.
  /// </summary>
  private void SetDefaultEndpoint() => this.Endpoint = Config.Address("MarketDataClient2.Endpoint", "ws://127.0.0.1:5002/websocket/");

  private void OnOpened(object sender, EventArgs e) {
    this.Log("Connected..");
    // Stops the retry timer first, so a tick that is still pending does not replace the socket
    // that just opened.
    this.reconnectTimer.Enabled = false;
    this.Status = ConnectionStatus.CONNECTED;
    StatusChangedHandler handler = this.StatusChanged;
    if (handler != null)
      handler(this, this.Status);
    // The nonce is whole seconds since the Unix epoch as a decimal string, and it is both signed
    // and sent.
    string s = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
    string ht = this.Sign(s);
    // Uses single-quoted JSON; the Auth reply handled in OnMessage triggers the per-instrument
    // subscriptions.
    string text = "{'id':'" + this.ApiKey + "', 'method':'Auth', 'signature':'" + ht + "', 'nonce': '" + s + "', 'payload':''}";
    text = text.Replace('(', '{').Replace(')', '}');
    socket.Send(text);
  }

  private void OnMessage(object sender, MessageReceivedEventArgs e) {
    try {
      // Any parse failure or missing key here or below is caught by the outer catch and only
      // logged.
      JsonObject jsonObject = (JsonObject) JsonConvert.Import(e.Message);
      string eventName = jsonObject["event"].ToString();
      if (eventName == "pong")
        return;
      if (eventName == "error") {
        this.Log(string.Format("error"));
        return;
      }
      if (eventName == "ping") {
        // Answers a server ping with the bare text "pong" rather than a JSON object.
        socket.Send("pong");
        return;
      }
      if (eventName == "Auth") {
        string str = jsonObject["status"].ToString();
        // A status other than "success" logs an auth error; "success" subscribes every
        // instrument in Session.
        if (str != "success") {
          this.Log(string.Format("Auth error: {0}", jsonObject["data"].ToString()));
        } else {
          this.Log(string.Format("Authed .. Subscribe to topics.."));
          foreach (Instrument instrument in this.Session)
            this.Subscribe(instrument.Name);
        }
      }
      if (eventName == "subscribe") {
        // The reply's instId is compared with the uId that Subscribe stored in description, so
        // replies to an older subscription match no instrument.
        string str = jsonObject["instId"].ToString();
        JsonObject data = (JsonObject) jsonObject["data"];
        for (int index = 0; index < this.Session.Count; ++index) {
          Instrument instrument = this.Session[index];
          if (instrument.description == str) {
            double prevBid = instrument.bidPrice;
            double prevAsk = instrument.askPrice;
            double prevAskSize = instrument.askSize;
            double prevBidSize = instrument.bidSize;
            JsonArray bidArray = data["bid"] as JsonArray;
            JsonArray askArray = data["ask"] as JsonArray;
            // A subscribe reply replaces the whole book; entries are [price, size] pairs and each
            // level is labelled with its index.
            instrument.bidBook.Bids.Clear();
            instrument.bidBook.Asks.Clear();
            for (int level = 0; level < bidArray.Length; ++level) {
              JsonArray entry = (JsonArray) bidArray[level];
              Point2D point = new Point2D(double.Parse(entry[0].ToString()), double.Parse(entry[1].ToString()), level.ToString());
              instrument.bidBook.Bids.Add(point);
              // Level 0 of each side becomes the top-of-book price and size.
              if (level == 0) {
                instrument.bidPrice = point.X;
                instrument.bidSize = point.Y;
              }
            }

            for (int level = 0; level < askArray.Length; ++level) {
              JsonArray entry = (JsonArray) askArray[level];
              Point2D point = new Point2D(double.Parse(entry[0].ToString()), double.Parse(entry[1].ToString()), level.ToString());
              instrument.bidBook.Asks.Add(point);
              if (level == 0) {
                instrument.askPrice = point.X;
                instrument.askSize = point.Y;
              }
            }

            // A quote event fires only if at least one of the four top-of-book values moved by
            // more than 1E-06.
            if (Math.Abs(instrument.bidPrice - prevBid) > 1E-06 || Math.Abs(instrument.askPrice - prevAsk) > 1E-06 || Math.Abs(instrument.askSize - prevAskSize) > 1E-06 ||
                Math.Abs(instrument.bidSize - prevBidSize) > 1E-06) {
              instrument.bidTime = DateTime.Now;
              instrument.askTime = DateTime.Now;
              QuoteHandler quoteHandler = this.QuoteUpdated;
              if (quoteHandler != null)
                quoteHandler(this, instrument);
            }

            // Stores the book's sequenceId as the base for the gap check on later snapshots.
            instrument.priority = int.Parse(data["sequenceId"].ToString());
          }
        }
      }

      if (eventName == "snapshot") {
        jsonObject = (JsonObject) jsonObject["data"];
        // Maps the market name onto instrument names, e.g. "EUR:USD" becomes "EUR/USD".
        string str = jsonObject["market"].ToString().Replace(':', '/');
        foreach (Instrument instrument in this.Session) {
          if (str == instrument.Name) {
            double prevBid = instrument.bidPrice;
            double prevAsk = instrument.askPrice;
            double prevAskSize = instrument.askSize;
            double prevBidSize = instrument.bidSize;
            int sequenceId = int.Parse(jsonObject["sequenceId"].ToString());
            // With priority 41, sequenceId 42 is applied, and so is a repeat or a lower value; 43
            // logs "Wrong sequenceId 42 != 43" and closes the socket, and OnClosed then schedules
            // a reconnect and a fresh subscription.
            if (sequenceId > instrument.priority + 1) {
              this.Log(string.Format("Wrong sequenceId {0} != {1}", instrument.priority + 1, sequenceId));
              WebSocket webSocket = this.socket;
              if (webSocket != null)
                webSocket.Close();
              break;
            }

            instrument.priority = sequenceId;
            JsonArray bidArray = jsonObject["bid"] as JsonArray;
            JsonArray askArray = jsonObject["ask"] as JsonArray;
            for (int index = 0; index < bidArray.Length; ++index) {
              JsonArray entry = (JsonArray) bidArray[index];
              Point2D value = new Point2D(double.Parse(entry[0].ToString()), double.Parse(entry[1].ToString()),
                index.ToString());
              // Side 0 is bids and 1 is asks; each level is applied with the instrument's
              // tickSize.
              instrument.bidBook.UpdateLevel(value, 0, instrument.tickSize);
            }

            for (int index = 0; index < askArray.Length; ++index) {
              JsonArray entry = (JsonArray) askArray[index];
              Point2D value = new Point2D(double.Parse(entry[0].ToString()), double.Parse(entry[1].ToString()),
                index.ToString());
              instrument.bidBook.UpdateLevel(value, 1, instrument.tickSize);
            }

            // Top of book is refreshed only while both sides hold levels; otherwise the previous
            // prices and sizes remain.
            if (instrument.bidBook.Asks.Count > 0 && instrument.bidBook.Bids.Count > 0) {
              instrument.askPrice = instrument.bidBook.Asks[0].X;
              instrument.askSize = instrument.bidBook.Asks[0].Y;
              instrument.bidPrice = instrument.bidBook.Bids[0].X;
              instrument.bidSize = instrument.bidBook.Bids[0].Y;
              instrument.bidTime = DateTime.Now;
              instrument.askTime = DateTime.Now;
            }

            if (Math.Abs(instrument.bidPrice - prevBid) > 1E-06 || Math.Abs(instrument.askPrice - prevAsk) > 1E-06 || Math.Abs(instrument.askSize - prevAskSize) > 1E-06 ||
                Math.Abs(instrument.bidSize - prevBidSize) > 1E-06) {
              instrument.bidTime = DateTime.Now;
              instrument.askTime = DateTime.Now;
              QuoteHandler quoteHandler = this.QuoteUpdated;
              if (quoteHandler != null)
                quoteHandler(this, instrument);
            }
          }
        }
      }
    } catch (Exception ex) {
      // e.Message here is the raw incoming text, not the exception message.
      this.Log("Data Error:" + e.Message);
      this.Log("Stack Trace:" + ex.StackTrace);
    }
  }

  private void OnClosed(object sender, EventArgs e) {
    foreach (Instrument instrument in this.Session) {
      // Clearing description makes late subscribe replies for the dead connection match nothing.
      instrument.description = string.Empty;
      instrument.bidBook.Bids.Clear();
      instrument.bidBook.Asks.Clear();
    }

    this.Log("Disconnected..");
    this.reconnectTimer.Enabled = false;
    // Only an unrequested close reconnects: status passes through BROKEN, but listeners are told
    // CONNECTING; after Disconnect they are told DISCONNECTED.
    if (this.Status != ConnectionStatus.DISCONNECTED) {
      this.Status = ConnectionStatus.BROKEN;
      this.reconnectTimer.Enabled = true;
      this.Status = ConnectionStatus.CONNECTING;
    }

    StatusChangedHandler handler = this.StatusChanged;
    if (handler != null)
      handler(this, this.Status);
  }

  /// <summary>
  /// Empties every book but leaves the status and the timer alone; any reconnect comes from
  /// OnClosed.
  /// </summary>
  private void OnError(object sender, ErrorEventArgs e) {
    foreach (Instrument instrument in this.Session) {
      instrument.bidBook.Bids.Clear();
      instrument.bidBook.Asks.Clear();
    }

    this.Log("WS Error: " + e.Exception.Message);
  }

  public async Task Connect() {
    this.Status = ConnectionStatus.CONNECTING;
    // A new socket is built on each attempt; the old socket is detached and closed first.
    if (this.socket != null) {
      this.socket.Opened -= this.OnOpened;
      this.socket.Error -= this.OnError;
      this.socket.Closed -= this.OnClosed;
      this.socket.MessageReceived -= this.OnMessage;
      this.socket.Close();
    }
    this.socket = new WebSocket(this.Endpoint, string.Empty, null, null, "", "", WebSocketVersion.None, null,
      SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12);
    this.socket.Opened += this.OnOpened;
    this.socket.Error += this.OnError;
    this.socket.Closed += this.OnClosed;
    this.socket.MessageReceived += this.OnMessage;
    try {
      // A failed Open reports BROKEN and turns on the 5-second retry timer, which calls Connect
      // again.
      this.socket.Open();
    } catch (Exception ex) {
      this.Log("WS Open Error: " + ex.Message);
      this.Status = ConnectionStatus.BROKEN;
      StatusChangedHandler handler = this.StatusChanged;
      if (handler != null)
        handler(this, this.Status);
      this.reconnectTimer.Enabled = true;
    }
  }

  public async Task Disconnect() {
    // Set before closing, so the Closed event that follows does not re-enable the timer.
    this.Status = ConnectionStatus.DISCONNECTED;
    this.reconnectTimer.Enabled = false;
    if (this.socket != null)
      this.socket.Close();
    this.Log("Handler Closed..");
  }

  /// <summary>
  /// Returns the first instrument with this exact Name, or null when there is none or enumeration
  /// throws, for example when Session is null.
  /// </summary>
  public Instrument FindByName(string name) {
    try {
      foreach (Instrument instrument in this.Session) {
        if (instrument.Name == name)
          return instrument;
      }
    } catch (Exception) { }

    return (Instrument) null;
  }

  /// <summary>
  /// For nonce N, AccountId A and ApiKey K, the string passed is "N\nsignedA\nK", with ApiSecret as
  /// the key argument.
  /// </summary>
  private string Sign(string nonce) {
    return Hashing.HmacSha256Hex(
      string.Format("{0}\nsigned{1}\n{2}", nonce, this.AccountId,
        this.ApiKey), this.ApiSecret);
  }

  /// <summary>
  /// Resets the book and priority to 0 so that the subscribe reply sets the base sequence, and
  /// stores a fresh uId of nonce plus "|" plus UnicId in description.
  /// </summary>
  public void Subscribe(string name) {
    Instrument instrument = this.FindByName(name);
    if (instrument == null)
      return;
    instrument.bidBook.Bids.Clear();
    instrument.bidBook.Asks.Clear();
    instrument.priority = 0;
    string str = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
    instrument.description = str + "|" + instrument.UnicId.ToString();
    // The target joins the two parts of the name split on '/' with '-'; the requested depth is
    // Depth.
    string text = "{'action':'orders_delta_subscribe', 'target':'" + Hashing.SplitFirst(name, '/') + "-" + Hashing.SplitSecond(name, '/') +
                  "', 'depth': '" + this.Depth + "', 'uId': '" + instrument.description + "'}";
    text = text.Replace('(', '{').Replace(')', '}');
    this.socket.Send(text);
  }

  public void Unsubscribe(string name) {
    Instrument instrument = this.FindByName(name);
    if (instrument == null)
      return;
    instrument.bidBook.Bids.Clear();
    instrument.bidBook.Asks.Clear();
    // Sends the uId from the last Subscribe, so the server can match which subscription to drop.
    string text = "{'action':'orders_delta_unsubscribe', 'target':'" + Hashing.SplitFirst(name, '/') + "-" + Hashing.SplitSecond(name, '/') +
                  "', 'uId': '" + instrument.description + "'}";
    text = text.Replace('(', '{').Replace(')', '}');
    this.socket.Send(text);
  }

  #region ClientBase
  /// <summary>
  /// Explicit ClientBase members map onto this class: ClientBase.Session is Qualifier, while
  /// ClientBase.Instruments is this class's Session list.
  /// </summary>
  SessionQualifier ClientBase.Session { get => this.Qualifier; set => this.Qualifier = value; }
  string ClientBase.Url { get => this.Endpoint; set => this.Endpoint = value; }
  ItemList ClientBase.Instruments { get => this.Session; set => this.Session = value; }
  void ClientBase.AddQuoteHandler(QuoteHandler2 handler) => this.MessageReceivedHandlers += handler;
  void ClientBase.AddInstrumentHandler(QuoteHandler handler) => this.QuoteUpdated += handler;
  void ClientBase.AddStatusHandler(StatusChangedHandler handler) => this.StatusChanged += handler;
  Task ClientBase.ConnectAsync() => this.Connect();
  Task ClientBase.DisconnectAsync() => this.Disconnect();
  #endregion
}
