/*
 * Keeps a WebSocket quote feed connected and turns its messages into per-instrument order books.
 * Connect opens the socket; OnOpened stops the reconnect timer, reports CONNECTED, runs Login over
 * HTTP to fill each instrument's symbolCode, then sends two subscription frames per instrument.
 * OnMessageReceived stores subscription acknowledgements and rebuilds or merges bid and ask levels
 * in bidBook. It then either publishes the top of book through the instrument handlers or, when a
 * side is empty or the book is crossed, clears it and resubscribes. OnClosed schedules 5-second
 * reconnect attempts unless Disconnect set DISCONNECTED first, and Log writes timestamped lines
 * into Symbols, newest first.
 */
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using WebSocket4Net;

internal sealed class QuoteFeedClient3 : ClientBase
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string endpoint;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string clientId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string token;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string label;

	/// <summary>
	/// Caps how many levels each side of a book keeps after every array message; see the trimming
	/// in OnMessageReceived.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int revision;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double weight;

	public object SyncLock;

	public FXCommonObjects.SessionQualifier Session;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private ConnectionStatus status;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string lastError2;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private ItemList instruments;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<string> symbols;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private QuoteHandler2 depthUpdated;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private QuoteHandler instrumentUpdated;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private OrderUpdatedHandler heartbeat;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private StatusChangedHandler statusChanged;

	private System.Timers.Timer reconnectTimer;

	private WebSocket socket;

	private string lastMessage;

	/// <summary>
	/// Serializes the array branch of OnMessageReceived so two messages cannot rebuild the same
	/// book at once; acknowledgement objects are handled outside this lock.
	/// </summary>
	private object messageLock;

	/// <summary>
	/// Chains to the parameterless constructor first, so Initialize has already created the timer
	/// and set DISCONNECTED before the session and credentials are stored.
	/// </summary>
	public QuoteFeedClient3(FXCommonObjects.SessionQualifier session, string clientId, string token) : this()
	{
		this.Session = session;
		this.ClientId = clientId;
		this.Token = token;
	}

	public QuoteFeedClient3()
	{
		this.SyncLock = new object();
		this.lastMessage = string.Empty;
		this.messageLock = new object();
		this.Initialize();
	}

	public string Endpoint
	{
		get
		{
			return this.endpoint;
		}
		set
		{
			this.endpoint = value;
		}
	}

	public string ClientId
	{
		get
		{
			return this.clientId;
		}
		set
		{
			this.clientId = value;
		}
	}

	public string Token
	{
		get
		{
			return this.token;
		}
		set
		{
			this.token = value;
		}
	}

	public string Label
	{
		get
		{
			return this.label;
		}
		set
		{
			this.label = value;
		}
	}

	public int Revision
	{
		get
		{
			return this.revision;
		}
		set
		{
			this.revision = value;
		}
	}

	public double Weight
	{
		get
		{
			return this.weight;
		}
		set
		{
			this.weight = value;
		}
	}

	public ConnectionStatus Status
	{
		get
		{
			return this.status;
		}
		set
		{
			this.status = value;
		}
	}

	public string LastError2()
	{
		return this.lastError2;
	}

	public void LastError2(string value)
	{
		this.lastError2 = value;
	}

	public ItemList Instruments
	{
		get
		{
			return this.instruments;
		}
		set
		{
			this.instruments = value;
		}
	}

	public List<string> Symbols
	{
		get
		{
			return this.symbols;
		}
		set
		{
			this.symbols = value;
		}
	}

	/// <summary>
	/// Adds a handler without a lock: Delegate.Combine builds a new invocation list from a
	/// snapshot, and CompareExchange installs it only if the field still holds that snapshot; if
	/// another thread changed it, the returned value becomes the new snapshot and the loop retries.
	/// The other Add and Remove methods below repeat this loop, using Delegate.Remove for removal.
	/// </summary>
	public void AddDepthUpdated(QuoteHandler2 value)
	{
		QuoteHandler2 handler = this.depthUpdated;
		QuoteHandler2 previous;
		do
		{
			previous = handler;
			QuoteHandler2 combined = (QuoteHandler2)Delegate.Combine(previous, value);
			handler = Interlocked.CompareExchange<QuoteHandler2>(ref this.depthUpdated, combined, previous);
		}
		while (handler != previous);
	}

	public void RemoveDepthUpdated(QuoteHandler2 value)
	{
		QuoteHandler2 handler = this.depthUpdated;
		QuoteHandler2 previous;
		do
		{
			previous = handler;
			QuoteHandler2 remaining = (QuoteHandler2)Delegate.Remove(previous, value);
			handler = Interlocked.CompareExchange<QuoteHandler2>(ref this.depthUpdated, remaining, previous);
		}
		while (handler != previous);
	}

	public void AddInstrumentUpdated(QuoteHandler value)
	{
		QuoteHandler handler = this.instrumentUpdated;
		QuoteHandler previous;
		do
		{
			previous = handler;
			QuoteHandler combined = (QuoteHandler)Delegate.Combine(previous, value);
			handler = Interlocked.CompareExchange<QuoteHandler>(ref this.instrumentUpdated, combined, previous);
		}
		while (handler != previous);
	}

	public void RemoveInstrumentUpdated(QuoteHandler value)
	{
		QuoteHandler handler = this.instrumentUpdated;
		QuoteHandler previous;
		do
		{
			previous = handler;
			QuoteHandler remaining = (QuoteHandler)Delegate.Remove(previous, value);
			handler = Interlocked.CompareExchange<QuoteHandler>(ref this.instrumentUpdated, remaining, previous);
		}
		while (handler != previous);
	}

	public void AddHeartbeat(OrderUpdatedHandler value)
	{
		OrderUpdatedHandler handler = this.heartbeat;
		OrderUpdatedHandler previous;
		do
		{
			previous = handler;
			OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Combine(previous, value);
			handler = Interlocked.CompareExchange<OrderUpdatedHandler>(ref this.heartbeat, combined, previous);
		}
		while (handler != previous);
	}

	public void RemoveHeartbeat(OrderUpdatedHandler value)
	{
		OrderUpdatedHandler handler = this.heartbeat;
		OrderUpdatedHandler previous;
		do
		{
			previous = handler;
			OrderUpdatedHandler remaining = (OrderUpdatedHandler)Delegate.Remove(previous, value);
			handler = Interlocked.CompareExchange<OrderUpdatedHandler>(ref this.heartbeat, remaining, previous);
		}
		while (handler != previous);
	}

	public void AddStatusChanged(StatusChangedHandler value)
	{
		StatusChangedHandler handler = this.statusChanged;
		StatusChangedHandler previous;
		do
		{
			previous = handler;
			StatusChangedHandler combined = (StatusChangedHandler)Delegate.Combine(previous, value);
			handler = Interlocked.CompareExchange<StatusChangedHandler>(ref this.statusChanged, combined, previous);
		}
		while (handler != previous);
	}

	public void RemoveStatusChanged(StatusChangedHandler value)
	{
		StatusChangedHandler handler = this.statusChanged;
		StatusChangedHandler previous;
		do
		{
			previous = handler;
			StatusChangedHandler remaining = (StatusChangedHandler)Delegate.Remove(previous, value);
			handler = Interlocked.CompareExchange<StatusChangedHandler>(ref this.statusChanged, remaining, previous);
		}
		while (handler != previous);
	}

	/// <summary>
	/// Leaves the client idle: status DISCONNECTED, reconnect timer stopped, and Endpoint holding
	/// the placeholder from ResetEndpoint until a caller assigns a real address through Endpoint or
	/// ClientBase.Url.
	/// </summary>
	public void Initialize()
	{
		this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;

		// The 5-second timer repeats until OnOpened turns it off; each tick runs Connect again.
		this.reconnectTimer = new System.Timers.Timer(5000.0);
		this.reconnectTimer.AutoReset = true;
		this.reconnectTimer.Elapsed += new ElapsedEventHandler(this.OnReconnectTimerElapsed);
		this.reconnectTimer.Enabled = false;

		this.ResetEndpoint();
	}

	/// <summary>
	/// Runs on a thread-pool thread for each tick; the Task from Connect is discarded, and because
	/// Connect contains no await it runs to completion inside the tick.
	/// </summary>
	public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
	{
		// reconnect when is broken
		this.Connect();
	}

	/// <summary>
	/// Inserts at index 0 so Symbols reads newest first, for example "14:03:07,215 &gt;&gt; WebSock
	/// OnOpen"; any exception, including one from a null Symbols, is swallowed so logging never
	/// interrupts a socket callback.
	/// </summary>
	public void Log(string message)
	{
		try
		{
			string text = DateTime.Now.ToString("HH:mm:ss,fff");
			this.Symbols.Insert(0, text + " >> " + message);
		}
		catch (Exception)
		{
		}
	}

	private void ResetEndpoint()
	{
		this.Endpoint = "CONNECTING";
	}

	/// <summary>
	/// Disabling the timer first stops further ticks from replacing the socket that has just
	/// opened.
	/// </summary>
	private void OnOpened(object sender, EventArgs e)
	{
		this.Log("WebSock OnOpen");
		this.reconnectTimer.Enabled = false;

		this.Status = ConnectionStatus.CONNECTED;

		// Fire notification to main window
		if (this.statusChanged != null)
		{
			this.statusChanged(this, this.Status);
		}

		// Subscribe to all symbols
		this.Login();
		// Login must run before this loop because SubscribeInstrument puts each instrument's
		// symbolCode into its frames; instruments are subscribed in list order.
		for (int num = 0; num < this.Instruments.Count; num++)
		{
			// Req quotes snapshot
			Instrument instrument = this.Instruments[num];
			this.SubscribeInstrument(instrument.Name);
		}
	}

	public void OnDataReceived(object sender, WebSocket4Net.DataReceivedEventArgs e)
	{
		// Parsing
		byte[] data = e.Data;

		int charCount;
		Decoder d;
		char[] chars;

		StringBuilder sb = new StringBuilder();

		// Calculate character count.
		charCount = data.Length;
		// Create decoder.
		d = Encoding.ASCII.GetDecoder();
		// Convert byte[] to char[]
		chars = new char[d.GetCharCount(data, 0, charCount)];
		d.GetChars(data, 0, charCount, chars, 0);
		// Store in String.
		sb.Append(chars);
	}

	/// <summary>
	/// Ignores any message whose text contains "ping" or "password". Text containing "orderId" is
	/// parsed as a JSON object acknowledgement; anything else is parsed as an array whose first
	/// element names the instrument and whose second-to-last element names the channel. An
	/// exception anywhere in parsing or book handling is logged together with the raw message, and
	/// that message is dropped.
	/// </summary>
	private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
	{
		try
		{
			if (!e.Message.Contains("ping") && !e.Message.Contains("password"))
			{
				if (e.Message.Contains("orderId"))
				{
					JsonObject payload = (JsonObject)JsonConvert.Import(e.Message);
					// An acknowledgement has keys "0" to "3": "0" must be "3", "1" names the
					// channel, "2" the instrument name and "3" the subscription id. The balance
					// channel id goes into description and the live channel id into comment, which
					// UnsubscribeInstrument later sends back. An unknown instrument name leaves
					// Find null, and the assignment throws into the outer catch.
					if (payload["0"].ToString() == "3" && payload["1"].ToString().Contains("nr.accountBalanceMessage"))
					{
						Instrument snapshot = this.Instruments.Find((Instrument k) => k.Name == payload["2"].ToString());
						snapshot.description = payload["3"].ToString();
						this.Log("Get snapshot subscription success " + payload["2"].ToString() + ", subId: " + payload["3"].ToString());
					}
					if (payload["0"].ToString() == "3" && payload["1"].ToString().Contains("qt.lqMessage"))
					{
						Instrument live = this.Instruments.Find((Instrument k) => k.Name == payload["2"].ToString());
						live.comment = payload["3"].ToString();
						this.Log("Get live subscription success " + payload["2"].ToString() + ", subId: " + payload["3"].ToString());
					}
				}
				else
				{
					object obj = this.messageLock;
					lock (obj)
					{
						JsonArray jsonArray = (JsonArray)JsonConvert.Import(e.Message);
						string type = jsonArray[0].ToString();
						string text = jsonArray[jsonArray.Count - 2].ToString();
						if (text == "qt.lqMessage")
						{
							Instrument depthInstrument = this.Instruments.Find((Instrument k) => k.Name == type);
							if (depthInstrument == null)
							{
								return;
							}
							// On qt.lqMessage, element 1 is a list of two-item arrays read as
							// price and size, each passed to depthUpdated with the instrument
							// name; a value TryParse cannot read arrives as 0. This branch does
							// not return, so the message also runs through the book steps below.
							JsonArray jsonArray2 = (JsonArray)jsonArray[1];
							double num = 0.0;
							double num2 = 0.0;
							for (int i = 0; i < jsonArray2.Length; i++)
							{
								JsonArray jsonArray3 = (JsonArray)jsonArray2[i];
								double.TryParse(jsonArray3[0].ToString(), out num);
								double.TryParse(jsonArray3[1].ToString(), out num2);
								if (this.depthUpdated != null)
								{
									this.depthUpdated(this, depthInstrument.Name, num, num2);
								}
							}
						}
						Instrument instrument = this.Instruments.Find((Instrument k) => k.Name == type);
						if (instrument == null)
						{
							return;
						}
						// For a five-element array j takes 1 and 2, skipping element 0 (the name)
						// and the last two; elements that are not JSON objects, such as the
						// qt.lqMessage price list, are skipped.
						for (int j = 1; j < jsonArray.Count - 2; j++)
						{
							JsonObject jsonObject = jsonArray[j] as JsonObject;
							if (jsonObject == null)
							{
								continue;
							}
							foreach (object name in jsonObject.Names)
							{
								JsonArray jsonArray4 = jsonObject[name.ToString()] as JsonArray;
								// A depth update replaces the whole bid side: levels are rebuilt
								// in message order with their index as Label, and level 0 becomes
								// bidPrice and bidSize. The AVAILABLE branch does the same for
								// Asks and askPrice.
								if (name.ToString() == "SubscriptionDepthUpdate_QUOTE")
								{
									instrument.bidBook.Bids.Clear();
									for (int k = 0; k < jsonArray4.Count; k++)
									{
										JsonArray jsonArray5 = (JsonArray)jsonArray4[k];
										Point2D point = new Point2D
										{
											X = double.Parse((string)jsonArray5[0]),
											Y = double.Parse((string)jsonArray5[1]),
											Label = k.ToString()
										};
										instrument.bidBook.Bids.Add(point);
										if (k == 0)
										{
											instrument.bidPrice = point.X;
											instrument.bidSize = point.Y;
										}
									}
									instrument.bidTime = DateTime.Now;
								}
								else if (name.ToString() == "SubscriptionDepthUpdate_AVAILABLE")
								{
									instrument.bidBook.Asks.Clear();
									for (int l = 0; l < jsonArray4.Count; l++)
									{
										JsonArray jsonArray6 = (JsonArray)jsonArray4[l];
										Point2D point2 = new Point2D
										{
											X = double.Parse((string)jsonArray6[0]),
											Y = double.Parse((string)jsonArray6[1]),
											Label = l.ToString()
										};
										instrument.bidBook.Asks.Add(point2);
										if (l == 0)
										{
											instrument.askPrice = point2.X;
											instrument.askSize = point2.Y;
										}
									}
									instrument.askTime = DateTime.Now;
								}
								else if (name.ToString() == "SubscriptionUpdate_BEST_QUOTE")
								{
									// Best-quote updates change single levels instead of
									// rebuilding the side; each [price, size] pair is merged by
									// UpdateLevel.
									for (int m = 0; m < jsonArray4.Count; m++)
									{
										JsonArray jsonArray7 = (JsonArray)jsonArray4[m];
										double num3 = double.Parse((string)jsonArray7[0]);
										double num4 = double.Parse((string)jsonArray7[1]);
										Point2D point3 = new Point2D
										{
											X = num3,
											Y = num4
										};
										// Incremental best updates are merged into the existing
										// book by UpdateLevel; the second argument is 1 for the QUOTE side
										// and 0 for the AVAILABLE side, with the instrument's
										// tickSize.
										instrument.bidBook.UpdateLevel(point3, 1, instrument.tickSize);
									}
								}
								else if (name.ToString() == "SubscriptionUpdate_BEST_AVAILABLE")
								{
									for (int n = 0; n < jsonArray4.Count; n++)
									{
										JsonArray jsonArray8 = (JsonArray)jsonArray4[n];
										double num5 = double.Parse((string)jsonArray8[0]);
										double num6 = double.Parse((string)jsonArray8[1]);
										Point2D point4 = new Point2D
										{
											X = num5,
											Y = num6
										};
										instrument.bidBook.UpdateLevel(point4, 0, instrument.tickSize);
									}
								}
							}
						}
						// Trims each side to at most Revision levels: with Revision 5, eight bids
						// become the first five, while three bids stay three. Revision 0 empties
						// both sides, which the next check treats as an empty book.
						int value = (instrument.bidBook.Bids.Count > this.Revision) ? this.Revision : instrument.bidBook.Bids.Count;
						instrument.bidBook.Bids = instrument.bidBook.Bids.GetRange(0, value);
						value = ((instrument.bidBook.Asks.Count > this.Revision) ? this.Revision : instrument.bidBook.Asks.Count);
						instrument.bidBook.Asks = instrument.bidBook.Asks.GetRange(0, value);
						// An empty side or a crossed book, for example best bid 1.2010 over best
						// ask 1.2005, clears both sides, zeroes the quote, notifies listeners with
						// that zeroed instrument and resubscribes to rebuild from fresh data.
						// Equal best bid and ask do not count as crossed.
						if (instrument.bidBook.Bids.Count == 0 || instrument.bidBook.Asks.Count == 0 || instrument.bidBook.Bids[0].X > instrument.bidBook.Asks[0].X)
						{
							instrument.bidBook.Asks.Clear();
							instrument.bidBook.Bids.Clear();
							instrument.bidPrice = 0.0;
							instrument.bidSize = 0.0;
							instrument.bidTime = DateTime.Now;
							instrument.askPrice = 0.0;
							instrument.askSize = 0.0;
							instrument.askTime = DateTime.Now;
							// The handler is copied to a local before the null test, so a
							// concurrent removal cannot empty the field between the test and the
							// call.
							QuoteHandler handler = this.instrumentUpdated;
							if (handler != null)
							{
								handler(this, instrument);
							}
							this.UnsubscribeInstrument(instrument.Name);
							this.SubscribeInstrument(instrument.Name);
						}
						else
						{
							if (instrument.bidBook.Asks.Count > 0 && instrument.bidBook.Bids.Count > 0)
							{
								// Publishes level 0 of each side as the current quote; both times
								// are stamped now even when only one side changed.
								instrument.askPrice = instrument.bidBook.Asks[0].X;
								instrument.askSize = instrument.bidBook.Asks[0].Y;
								instrument.bidPrice = instrument.bidBook.Bids[0].X;
								instrument.bidSize = instrument.bidBook.Bids[0].Y;
								instrument.bidTime = DateTime.Now;
								instrument.askTime = DateTime.Now;
								QuoteHandler handler2 = this.instrumentUpdated;
								if (handler2 != null)
								{
									handler2(this, instrument);
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			this.Log("ERROR 1150 : " + ex.StackTrace);
			this.Log(e.Message);
		}
	}

	/// <summary>
	/// Runs both after Disconnect and after an unexpected close. Books and the acknowledgement ids
	/// in description are cleared for every instrument so stale levels are not shown.
	/// </summary>
	private void OnClosed(object sender, EventArgs e)
	{
		foreach (Instrument instrument in this.Instruments)
		{
			instrument.description = string.Empty;
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		this.Log("WebSock OnClose");
		// Disabling and then re-enabling the timer restarts its interval, so the first retry comes
		// 5 seconds after the close. After Disconnect the status stays DISCONNECTED and no retry
		// is scheduled; otherwise status passes through BROKEN to CONNECTING, and only CONNECTING
		// reaches the handlers.
		this.reconnectTimer.Enabled = false;

		// Refresh connection
		if (this.Status != ConnectionStatus.DISCONNECTED)
		{
			this.Status = ConnectionStatus.BROKEN;
			this.reconnectTimer.Enabled = true;
			this.Status = ConnectionStatus.CONNECTING;
		}

		// Fire notification to main window
		if (this.statusChanged != null)
		{
			this.statusChanged(this, this.Status);
		}
	}

	/// <summary>
	/// Clears the books but leaves status and the reconnect timer unchanged.
	/// </summary>
	private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
	{
		foreach (Instrument instrument in this.Instruments)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		this.Log("WebSock OnError " + e.Exception.Message);
	}

	/// <summary>
	/// Sets CONNECTING, then detaches this client's handlers from any old socket before closing it,
	/// so that socket's Closed event cannot run OnClosed and re-arm the timer for a connection
	/// being replaced.
	/// </summary>
	public async Task Connect()
	{
		this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
		if (this.socket != null)
		{
			this.socket.Opened -= new EventHandler(this.OnOpened);
			this.socket.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnError);
			this.socket.Closed -= new EventHandler(this.OnClosed);
			this.socket.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(this.OnMessageReceived);
			this.socket.Close();
		}

		try
		{
			// Endpoint is passed as is, and TLS 1.0, 1.1 and 1.2 are allowed. If construction
			// throws, status becomes BROKEN and is reported, but this path does not enable the
			// timer itself.
			this.socket = new WebSocket(this.Endpoint, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, 0);
		}
		catch (Exception ex)
		{
			this.Log("OpenWebSock failed " + ex.Message);
			this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
			if (this.statusChanged != null)
			{
				this.statusChanged(this, this.Status);
			}
			return;
		}
		// Handlers are attached before Open so the Opened event cannot be missed.
		this.socket.Opened += new EventHandler(this.OnOpened);
		this.socket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this.OnError);
		this.socket.Closed += new EventHandler(this.OnClosed);
		this.socket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(this.OnMessageReceived);

		try
		{
			this.socket.Open();
		}
		catch (Exception ex)
		{
			// An Open failure reports BROKEN and enables the timer, so Connect is retried every 5
			// seconds until OnOpened disables it.
			this.Log("OpenWebSock exception " + ex.Message);
			this.Status = FXCommonObjects.ConnectionStatus.BROKEN;

			if (this.statusChanged != null)
			{
				this.statusChanged(this, this.Status);
			}
			this.reconnectTimer.Enabled = true;
		}
	}

	/// <summary>
	/// Setting DISCONNECTED before Close is what makes OnClosed skip its reconnect branch, so this
	/// order must be kept.
	/// </summary>
	public async Task Disconnect()
	{
		// Disable auto reconnect
		this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		this.reconnectTimer.Enabled = false;
		if (this.socket != null)
		{
			this.socket.Close();
		}
		this.Log("Sock is closed");
	}

	/// <summary>
	/// Linear search returning the first instrument with exactly that Name; returns null when none
	/// matches or when enumeration throws, for instance on a null Instruments.
	/// </summary>
	public Instrument FindInstrument(string name)
	{
		try
		{
			foreach (Instrument instrument in this.Instruments)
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

	/// <summary>
	/// Uses socket directly, so it must be called after Connect has created one. The book is
	/// emptied and description set to UnicId until the balance acknowledgement overwrites it; then
	/// one frame goes out for the balance channel and one for the live channel, each carrying
	/// symbolCode as Login left it.
	/// </summary>
	public void SubscribeInstrument(string name)
	{
		Instrument instrument = this.FindInstrument(name);
		if (instrument == null)
		{
			return;
		}
		instrument.bidBook.Bids.Clear();
		instrument.bidBook.Asks.Clear();

		instrument.description = instrument.UnicId.ToString();

		string text = ",[1,\"WelleMex-SSL\",\"nr.accountBalanceMessage\",{\"brokerCode\":\"" + instrument.symbolCode + "\"}]]";
		this.socket.Send(text);
		text = ",[1,\"WelleMex-SSL\",\"qt.lqMessage\",{\"brokerCode\":\"" + instrument.symbolCode;
		text += "\"}]]";
		this.socket.Send(text);
	}

	/// <summary>
	/// Uses the id stored in comment by the live acknowledgement handled in OnMessageReceived.
	/// </summary>
	public void UnsubscribeInstrument(string name)
	{
		Instrument instrument = this.FindInstrument(name);
		if (instrument == null)
		{
			return;
		}
		instrument.bidBook.Bids.Clear();
		instrument.bidBook.Asks.Clear();
		// The unsubscribe request sends the live subscription id that the broker confirmed, then
		// asks for the live channel again.
		string text = ",[1,\"WelleMex-SSL\",\"unns\",{\"subscriptionId\":\"" + instrument.comment;

		text += "\",\"successCode\":\"OK\",\"failureCode\":\"ERROR\"}]]";
		this.socket.Send(text);

		text = ",[1,\"WelleMex-SSL\",\"qt.lqMessage\",{\"brokerCode\":\"" + instrument.symbolCode;
		text += "\"}]]";
		this.socket.Send(text);
	}

	/// <summary>
	/// Changes process-wide ServicePointManager defaults. The login address comes from Config with
	/// a built-in fallback. On an OK non-empty response, each property name under MSG_FIELDS is
	/// matched against instrument names, and that entry's BROKER_CODE becomes symbolCode; a missing
	/// code is ignored. Any other outcome shows a modal MessageBox, which blocks the thread running
	/// OnOpened until it is dismissed, and subscriptions then go out with the previous symbol
	/// codes.
	/// </summary>
	private void Login()
	{
		System.Net.ServicePointManager.Expect100Continue = false;
		System.Net.ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);

		string url = Config.Address("QuoteFeedClient3.LoginUrl", "https://mapi.broker.example/mobileAPI/login.do");

		HttpStatusCode httpStatusCode;
		string text;
		string text2;
		Hashing.SendHttpRequest("Login", string.Empty, null, url, string.Empty, "Fx97", out text, out httpStatusCode, out text2, string.Empty);

		if (httpStatusCode == HttpStatusCode.OK && text != "")
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(text);
			JsonObject jsonObject2 = (JsonObject)jsonObject["MSG_FIELDS"];
			JsonArray namesArray = jsonObject2.GetNamesArray();
			string text3 = string.Empty;
			for (int i = 0; i < namesArray.Length; i++)
			{
				JsonObject jsonObject3 = (JsonObject)jsonObject2[namesArray[i].ToString()];
				text3 = namesArray[i].ToString();
				foreach (Instrument instrument in this.Instruments)
				{
					if (instrument.Name == text3)
					{
						try
						{
							instrument.symbolCode = jsonObject3["BROKER_CODE"].ToString();
						}
						catch
						{
						}
					}
				}
			}
		}
		else
		{
			System.Windows.Forms.MessageBox.Show("ERROR WEBSERVER RESPONSE: " + text);
		}
	}

	#region ClientBase

	/// <summary>
	/// Explicit ClientBase members forward to the public members: Url reads and writes Endpoint,
	/// which Connect opens, and the handler methods feed the same lock-free handler lists.
	/// </summary>
	FXCommonObjects.SessionQualifier ClientBase.Session { get { return this.Session; } set { this.Session = value; } }

	string ClientBase.Url { get { return this.Endpoint; } set { this.Endpoint = value; } }

	void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.AddDepthUpdated(handler); }

	void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.AddInstrumentUpdated(handler); }

	void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.AddStatusChanged(handler); }

	Task ClientBase.ConnectAsync() { return this.Connect(); }

	Task ClientBase.DisconnectAsync() { return this.Disconnect(); }

	#endregion
}
