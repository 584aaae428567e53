using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using Jayrock.Json;
using WebSocket4Net;
using SuperSocket.ClientEngine;

using fm = FXCommonObjects;


/// <summary>
/// Maintains the order books of a set of instruments fed by a WebSocket market data stream
/// </summary>
sealed class MarketSocketClient2: ClientBase
{
    /// <summary>
    /// Lock object shared across threads
    /// </summary>
    public object SyncRoot;

    /// <summary>
    /// Currency exchange and counter party issuing quotes
    /// </summary>
    public fm.SessionQualifier Session;

	/// <summary>
	/// Timer that retries the connection after it was lost, every 5 seconds
	/// </summary>
	private System.Timers.Timer reconnectTimer;

    /// <summary>
    /// WebSocket connection
    /// </summary>
    private WebSocket4Net.WebSocket socket;

    /// <summary>
    /// Rolling sequence number used as request identifier
    /// </summary>
    private int requestSequence;

	/// <summary>
	/// Initializes a new instance of the <see cref="MarketSocketClient2" /> class.
	/// </summary>
	/// <param name="session">The session qualifier.</param>
	/// <param name="username">The user name.</param>
	/// <param name="passphrase">The passphrase.</param>
	public MarketSocketClient2(fm.SessionQualifier session, string username, string passphrase): this()
	{
		// this() has already run, so the timer and the default Url are set before these
		// assignments.
		Session = session;
		this.Username = username;
		this.Passphrase = passphrase;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="MarketSocketClient2" /> class.
	/// </summary>
	public MarketSocketClient2()
    {
		SyncRoot = new object();

        StateChanged = null;
        ItemUpdated = null;
        ItemAdded = null;
        ConnectionChanged = null;

        reconnectTimer = null;

		requestSequence = 1;

		this.Initialize();

        return;
    }

    /// <summary>
    /// Gets or sets the current WebSocket URI
    /// </summary>
    public string Url { get; set; }
	
	/// <summary>
	/// Gets or sets the user name
	/// </summary>
	public string Username { get; set; }

	/// <summary>
	/// Gets or sets the passphrase
	/// </summary>
	public string Passphrase { get; set; }

    /// <summary>
    /// Gets or sets the alias
    /// </summary>
    public string Alias { get; set; }

	/// <summary>
	/// Gets or sets the retry count
	/// </summary>
	public int RetryCount { get; set; }

    /// <summary>
    /// Gets or sets the interval
    /// </summary>
    public double Interval { get; set; }

	/// <summary>
	/// Gets or sets the connection status
	/// </summary>
	public fm.ConnectionStatus Status { get; set; }

    /// <summary>
    /// Gets or sets the status text
    /// </summary>
    public string StatusText { get; set; }

    /// <summary>
    /// Gets or sets the instruments whose order books are maintained
    /// </summary>
    public ItemList Info { get; set; }

    /// <summary>
    /// Gets or sets the log entries, newest first
    /// </summary>
    public List<string> LogEntries { get; set; }

	/// <summary>
	/// Raised on a state change.
	/// </summary>
	public event QuoteHandler2 StateChanged;

	/// <summary>
	/// Raised when the top of an instrument's book changed.
	/// </summary>
	public event QuoteHandler ItemUpdated;

	/// <summary>
	/// Raised when an item was added.
	/// </summary>
	public event OrderUpdatedHandler ItemAdded;

	/// <summary>
	/// Raised when the connection status changed.
	/// </summary>
	public event StatusChangedHandler ConnectionChanged;

	/// <summary>
	/// Sets the status to disconnected, creates the reconnect timer and sets the default URI
	/// </summary>
	public void Initialize()
	{
		this.Status = fm.ConnectionStatus.DISCONNECTED;

		// 5e3 milliseconds is 5 seconds; AutoReset keeps it firing until something disables it.
		reconnectTimer = new System.Timers.Timer(5e3);
		reconnectTimer.AutoReset = true;
		reconnectTimer.Elapsed += this.OnReconnectTimer;
		reconnectTimer.Enabled = false;

		this.SetDefaultUrl();

		return;
	}

	/// <summary>
	/// Handler for the reconnect timer, opens the connection again
	/// </summary>
	public void OnReconnectTimer(object sender, System.Timers.ElapsedEventArgs e)
	{
		// The returned task is not awaited; open failures are caught and logged inside
		// ConnectAsync.
		this.ConnectAsync();
	}

    /// <summary>
    /// Inserts a log message with the current date and time at the top of the log entries
    /// </summary>
    public void Log(string message)
    {
        try
        {
            string time = System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt");
            // Inserting at index 0 keeps the newest entry first; any failure here, such as an
            // unset list, is swallowed so logging never breaks a caller.
            this.LogEntries.Insert(0, time+": "+message);
        }
        catch (System.Exception)
        {
        }
        return;
    }

	/// <summary>
	/// Sets the default WebSocket URI
	/// </summary>
	private void SetDefaultUrl()
	{
		this.Url = Config.Address("MarketSocketClient2.Url", "wss://localhost:61615/");
	}

	/// <summary>
	/// Open event handler, marks the connection as connected and subscribes to the instruments
	/// </summary>
	private void OnOpened(object sender, System.EventArgs e)
	{
		this.Log("CryptoArbitrageMonitor: User Stream is now open");
		// A successful open stops further retry attempts.
		reconnectTimer.Enabled = false;

		this.Status = fm.ConnectionStatus.CONNECTED;
		if (ConnectionChanged != null) { ConnectionChanged(this, this.Status); }

		// Subscribing from the open handler means every reconnect resubscribes all instruments.
		this.SendSubscription(string.Empty);

		return;
	}

	/// <summary>
	/// Message handler, logs subscription replies and updates the order books from book snapshots
	/// </summary>
	private void OnMessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e)
	{
        try
        {
			JsonObject jsonData = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(e.Message);
			if (jsonData["op"] != null)
			{
				string str = jsonData["op"].ToString();
				string str2 = string.Empty;
				// With no match the logged topic stays empty; if several match, the last one wins.
				for (int index = 0; index < this.Info.Count; index++)
				{
					Instrument item = this.Info[index];
					if (item.description == str)
					{
						str2 = item.Name;
					}
				}

				// Replies carrying "op" must also carry "success" and "reason"; a missing key
				// throws and ends up in the catch below.
				bool success = bool.Parse(jsonData["success"].ToString());
				if (!success)
				{
					string reason = jsonData["reason"].ToString();
					this.Log(string.Format("Subscribe Identifier: {0}, Topic: {1}", reason, str2));
					return;
				}
				jsonData["reason"].ToString();
				this.Log(string.Format("Topic: {0}", str2));
				return;
			}

			JsonArray result = (JsonArray)jsonData["result"];
			if (result == null)
			{
				return;
			}
			for (int resultIndex = 0; resultIndex < result.Count; resultIndex++)
			{
				JsonObject entry = (JsonObject)result[resultIndex];
				JsonObject data = (JsonObject)entry["data"];
				if (data == null || data["topic"] == null)
				{
					// An entry without data or topic stops the rest of the batch, not just this
					// entry.
					return;
				}
				string topic = data["topic"].ToString();
				for (int instrumentIndex = 0; instrumentIndex < this.Info.Count; instrumentIndex++)
				{
					Instrument instrument = this.Info[instrumentIndex];
					if (instrument.Name != topic)
					{
						continue;
					}
					double previousBidPrice = instrument.bidPrice;
					double previousAskPrice = instrument.askPrice;
					double previousAskSize = instrument.askSize;
					double previousBidSize = instrument.bidSize;
					JsonArray asks = data["bids"] as JsonArray;
					JsonArray bids = data["asks"] as JsonArray;
					// Each message is treated as a full snapshot: both sides are cleared and
					// rebuilt, never merged with earlier levels.
					instrument.bidBook.Bids.Clear();
					instrument.bidBook.Asks.Clear();
					for (int askIndex = 0; askIndex < asks.Length; askIndex++)
					{
						JsonObject ask = (JsonObject)asks[askIndex];
						double price = ((JsonNumber)ask["price"]).ToDouble();
						double size = ((JsonNumber)ask["size"]).ToDouble();
						// The label is the level's position as text, so the top level is always
						// "0".
						Point2D point = new Point2D(price, size, askIndex.ToString());
						instrument.bidBook.Bids.Add(point);
						if (askIndex == 0)
						{
							instrument.bidPrice = point.X;
							instrument.bidSize = point.Y;
						}
					}
					for (int bidIndex = 0; bidIndex < bids.Length; bidIndex++)
					{
						JsonObject bid = (JsonObject)bids[bidIndex];
						double price = ((JsonNumber)bid["price"]).ToDouble();
						double size = ((JsonNumber)bid["size"]).ToDouble();
						Point2D point = new Point2D(price, size, bidIndex.ToString());
						instrument.bidBook.Asks.Add(point);
						if (bidIndex == 0)
						{
							instrument.askPrice = point.X;
							instrument.askSize = point.Y;
						}
					}
					// A snapshot raises ItemUpdated only when one of the four top-of-book values
					// moved by more than 0.000001, so a repeated identical snapshot notifies
					// nobody.
					bool changed = Math.Abs(instrument.bidPrice - previousBidPrice) > 0.000001
						|| Math.Abs(instrument.askPrice - previousAskPrice) > 0.000001
						|| Math.Abs(instrument.askSize - previousAskSize) > 0.000001
						|| Math.Abs(instrument.bidSize - previousBidSize) > 0.000001;
					if (changed)
					{
						instrument.bidTime = System.DateTime.Now;
						instrument.askTime = System.DateTime.Now;
						this.ItemUpdated?.Invoke(this, instrument);
					}
				}
			}
        }
        catch (System.Exception ex)
        {
            // The raw message is logged so the failing payload can be inspected.
            this.Log("MessageReceived Exception Occurred - " + e.Message);
            this.Log("Exception StackTrace: " + ex.StackTrace);
        }

        return;
	}

	/// <summary>
	/// Close event handler, clears the order books and starts reconnecting unless disconnected on purpose
	/// </summary>
	private void OnClosed(object sender, System.EventArgs e)
	{
		foreach (Instrument instrument in this.Info)
		{
			// Clearing description stops replies from the previous session from matching a topic
			// name.
			instrument.description = string.Empty;
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		this.Log("CryptoArbitrageMonitor: User Stream is now closed");
		// Disabling first means a re-enable below restarts the full 5 second countdown.
		reconnectTimer.Enabled = false;
		// DisconnectAsync sets DISCONNECTED before closing, so a deliberate close skips the retry;
		// any other close restarts the timer.
		if (this.Status != fm.ConnectionStatus.DISCONNECTED)
		{
			this.Status = fm.ConnectionStatus.BROKEN;
			reconnectTimer.Enabled = true;
			// BROKEN is overwritten within the same call, so listeners only ever see CONNECTING
			// after an unplanned close.
			this.Status = fm.ConnectionStatus.CONNECTING;
		}
		if (this.ConnectionChanged != null) { this.ConnectionChanged(this, this.Status); }
	}

	/// <summary>
	/// Error event handler, clears the order books and logs the error
	/// </summary>
	private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
	{
		foreach (Instrument instrument in this.Info)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		this.Log("CryptoArbitrageMonitor: User Stream Error Occurred " + e.Exception.Message);
	}
	
	/// <summary>
	/// Opens the WebSocket connection, sets the connection state to CONNECTING
	/// </summary>
	public async System.Threading.Tasks.Task ConnectAsync()
	{
		this.Status = fm.ConnectionStatus.CONNECTING;

		// A new socket is built on every attempt; the previous one is unhooked and closed first.
		if (this.socket != null)
		{
			this.socket.Opened -= this.OnOpened;
			this.socket.Error -= this.OnError;
			this.socket.Closed -= this.OnClosed;
			this.socket.MessageReceived -= this.OnMessageReceived;
			this.socket.Close();
		}
		this.socket = new WebSocket4Net.WebSocket(this.Url, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, 0);
        this.socket.Opened += this.OnOpened;
        this.socket.Error += this.OnError;
        this.socket.Closed += this.OnClosed;
        this.socket.MessageReceived += this.OnMessageReceived;
        
        try
        {
            this.socket.Open();
        }
        catch (System.Exception ex)
        {
            this.Log("CryptoArbitrageMonitor: Exception occured while opening web_socket stream: " + ex.Message);
            this.Status = fm.ConnectionStatus.BROKEN;
            this.ConnectionChanged?.Invoke(this, this.Status);
            // After a failed open the timer keeps retrying every 5 seconds until OnOpened disables
            // it.
            this.reconnectTimer.Enabled = true;
        }
	}

	/// <summary>
	/// Closes the WebSocket connection, sets the connection state to DISCONNECTED
	/// </summary>
	public async System.Threading.Tasks.Task DisconnectAsync()
	{
		this.Status = fm.ConnectionStatus.DISCONNECTED;
		this.reconnectTimer.Enabled = false;
		if (this.socket != null)
		{
			this.socket.Close();
		}
		this.Log("CryptoArbitrageMonitor: User Stream disconnected...");
	}

	/// <summary>
	/// Gets an instrument by its name
	/// </summary>
	/// <param name="name">instrument name</param>
	/// <returns>the instrument, or null if none matches</returns>
	public Instrument FindInstrument(string name)
	{
		try
		{
			foreach (Instrument instrument in this.Info)
			{
				if (instrument.Name == name)
				{
					return instrument;
				}
			}
		}
		catch (System.Exception)
		{
		}
		// Returns null both when no name matches and when enumeration throws.
		return null;
	}

	/// <summary>
	/// Builds the request signature from the timestamp, the credentials and the request
	/// </summary>
	private string BuildSignature(string timestamp, string request, string body)
	{
		string result = string.Empty;
		string text = string.Format("GET/realtime{0}{1}{2}", timestamp, this.Username, this.Passphrase, request);
		if (body != string.Empty)
		{
			text += body;
		}
		using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
		{
			byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
			text = System.Convert.ToBase64String(hash);
		}
		// The signature has the form user:timestamp:hash, where the SHA-256 hash is 32 bytes and
		// so 44 Base64 characters.
		result = this.Username + ":" + timestamp + ":" + text;
		return result;
	}

	/// <summary>
	/// Sends a signed subscription request for all instruments
	/// </summary>
	public void SendSubscription(string topic)
	{
		if (this.Info.Count == 0)
		{
			return;
		}
		StringBuilder strtopic = new StringBuilder();
		StringBuilder strcat = new StringBuilder();
		for (int index = 0; index < this.Info.Count; index++)
		{
			Instrument instrument = this.Info[index];
			strtopic.Append("{\"topic\": \"" + instrument.Name + "\"},");
			strcat.Append(instrument.Name);
		}
		// Drops the trailing comma; the Count check above ensures at least one entry, e.g. two
		// instruments A and B give {"topic": "A"},{"topic": "B"}.
		strtopic.Length = strtopic.Length - 1;
		string str1 = string.Format("{{\"op\":\"subscribe\",\"args\":[{0}]}}", strcat.ToString());
		// The timestamp is whole milliseconds since the Unix epoch in UTC, written as a decimal
		// string.
		string text = this.BuildSignature(((ulong)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds).ToString(), str1, string.Empty);
		// Post-increment means the first request carries req_id "1", the next "2", and so on.
		string text2 = "{\"req_id\":\"" + (this.requestSequence++).ToString() + "\",\"op\":\"subscribe\",\"args\":[" + strtopic.ToString() + "],\"sign\":\"" + text + "\"}";
		this.socket.Send(text2);
	}

	/// <summary>
	/// Handles a heartbeat message
	/// </summary>
	public void OnHeartbeat(string message)
	{
	}

	#region ClientBase
	fm.SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

	ItemList ClientBase.Instruments { get { return this.Info; } set { this.Info = value; } }

	void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.StateChanged += handler; }

	void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.ItemUpdated += handler; }

	void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.ConnectionChanged += handler; }
	#endregion
}
