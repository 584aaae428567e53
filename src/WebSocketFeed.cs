/*
 * Keeps a live order book and top-of-book quote for each instrument in its list from a WebSocket
 * market feed, and notifies registered handlers about prices, stale quotes and connection status.
 * Connect opens a socket, and OnOpened then marks the feed connected, starts a watcher thread and
 * subscribes every instrument. OnMessageReceived links subscription replies to instruments by
 * frame id and applies book frames to the matching instrument. OnClosed clears the books and,
 * unless Disconnect set DISCONNECTED first, arms a five-second timer that calls Connect until a
 * socket opens. Handler lists change through compare-and-swap loops, and SyncRoot is locked around
 * incremental book updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using SuperSocket.ClientEngine;
using WebSocket4Net;

internal sealed class WebSocketFeed : ClientBase
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string endpoint;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string apiKey;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string token;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string account;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private int retryCount;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double reconnectDelay;

	/// <summary>
	/// Locked around the incremental order-book update in OnMessageReceived; because it is public,
	/// callers can take the same lock.
	/// </summary>
	public object SyncRoot;

	public SessionQualifier Session;

	/// <summary>
	/// Status drives reconnection: OnClosed rearms the timer only when status is not DISCONNECTED,
	/// and the watcher thread runs only while it is CONNECTED.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ConnectionStatus status;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string statusText;

	/// <summary>
	/// Instruments served by this feed; each item's description and comment hold the frame ids that
	/// route book frames and price frames to it.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ItemList info;

	/// <summary>
	/// Log entries, newest first.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<string> logLines;

	/// <summary>
	/// Called with instrument name, price and amount for frames matched by an instrument's comment
	/// id.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private QuoteHandler2 priceUpdated;

	/// <summary>
	/// Called by the watcher thread when an instrument's quote stops changing.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private QuoteHandler stale;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private OrderUpdatedHandler refreshed;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private StatusChangedHandler statusChanged;
	/// <summary>
	/// Fires every five seconds while enabled, calling Connect each time until OnOpened disables
	/// it.
	/// </summary>
	private System.Timers.Timer timer;
	/// <summary>
	/// One socket per instance; each Connect unhooks and disposes the previous one.
	/// </summary>
	private WebSocket webSocket;

	/// <summary>
	/// Chains to the parameterless constructor, so Initialize has already run when the session, key
	/// and token are set.
	/// </summary>
	public WebSocketFeed(SessionQualifier qualifier, string apiKey, string token) : this()
	{
		this.Session = qualifier;
		this.SetApiKey(apiKey);
		this.SetToken(token);
	}

	/// <summary>
	/// Handler fields start empty, and Initialize creates the timer disabled, so nothing runs until
	/// Connect is called.
	/// </summary>
	public WebSocketFeed()
	{
		this.SyncRoot = new object();
		priceUpdated = null;
		stale = null;
		refreshed = null;
		this.statusChanged = null;
		this.timer = null;
		this.Initialize();
	}

	public string GetEndpoint()
	{
		return this.endpoint;
	}

	public void SetEndpoint(string AValue)
	{
		this.endpoint = AValue;
	}

	public string GetApiKey()
	{
		return this.apiKey;
	}

	public void SetApiKey(string AValue)
	{
		this.apiKey = AValue;
	}

	public string GetToken()
	{
		return this.token;
	}

	public void SetToken(string AValue)
	{
		this.token = AValue;
	}

	public string GetAccount()
	{
		return this.account;
	}

	public void SetAccount(string AValue)
	{
		this.account = AValue;
	}

	public int GetRetryCount()
	{
		return this.retryCount;
	}

	public void SetRetryCount(int AValue)
	{
		this.retryCount = AValue;
	}

	public double GetReconnectDelay()
	{
		return this.reconnectDelay;
	}

	public void SetReconnectDelay(double AValue)
	{
		this.reconnectDelay = AValue;
	}

	public ConnectionStatus GetStatus()
	{
		return this.status;
	}

	public void SetStatus(ConnectionStatus AValue)
	{
		this.status = AValue;
	}

	public string GetStatusText()
	{
		return this.statusText;
	}

	public void SetStatusText(string AValue)
	{
		this.statusText = AValue;
	}

	public ItemList GetInfo()
	{
		return this.info;
	}

	public void SetInfo(ItemList AValue)
	{
		this.info = AValue;
	}

	public List<string> GetLogLines()
	{
		return this.logLines;
	}

	public void SetLogLines(List<string> AValue)
	{
		this.logLines = AValue;
	}

	/// <summary>
	/// Lock-free add: combines the handler into a snapshot of the list and swaps the result in only
	/// if the field still holds that snapshot. If another thread changed the field meanwhile,
	/// CompareExchange returns the newer list and the loop retries from it, so no concurrent add or
	/// remove is lost.
	/// </summary>
	public void AddPriceUpdated(QuoteHandler2 AHandler)
	{
		var temp = this.priceUpdated;
		QuoteHandler2 StartValue;
		do
		{
			StartValue = temp;
			var result = (QuoteHandler2)Delegate.Combine(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.priceUpdated, result, StartValue);
		} while (temp != StartValue);
	}


	/// <summary>
	/// Same retry loop as AddPriceUpdated. Delegate.Remove drops the last matching entry, leaves
	/// the list unchanged when the handler is absent, and yields null once the list is empty.
	/// </summary>
	public void RemovePriceUpdated(QuoteHandler2 AHandler)
	{
		var temp = this.priceUpdated;
		QuoteHandler2 StartValue;
		do
		{
			StartValue = temp;
			var result = (QuoteHandler2)Delegate.Remove(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.priceUpdated, result, StartValue);
		} while (temp != StartValue);
	}

	/// <summary>
	/// Same compare-and-swap pattern, applied to the stale-quote list.
	/// </summary>
	public void AddStale(QuoteHandler AHandler)
	{
		var temp = this.stale;
		QuoteHandler StartValue;
		do
		{
			StartValue = temp;
			var result = (QuoteHandler)Delegate.Combine(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.stale, result, StartValue);
		} while (temp != StartValue);
	}


	public void RemoveStale(QuoteHandler AHandler)
	{
		var temp = this.stale;
		QuoteHandler StartValue;
		do
		{
			StartValue = temp;
			var result = (QuoteHandler)Delegate.Remove(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.stale, result, StartValue);
		} while (temp != StartValue);
	}

	public void AddRefreshed(OrderUpdatedHandler AHandler)
	{
		var temp = this.refreshed;
		OrderUpdatedHandler StartValue;
		do
		{
			StartValue = temp;
			var result = (OrderUpdatedHandler)Delegate.Combine(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.refreshed, result, StartValue);
		} while (temp != StartValue);
	}


	public void RemoveRefreshed(OrderUpdatedHandler AHandler)
	{
		var temp = this.refreshed;
		OrderUpdatedHandler StartValue;
		do
		{
			StartValue = temp;
			var result = (OrderUpdatedHandler)Delegate.Remove(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.refreshed, result, StartValue);
		} while (temp != StartValue);
	}

	/// <summary>
	/// Same pattern, applied to the status-change handlers.
	/// </summary>
	public void AddStatusChanged(StatusChangedHandler AHandler)
	{
		var temp = this.statusChanged;
		StatusChangedHandler StartValue;
		do
		{
			StartValue = temp;
			var result = (StatusChangedHandler)Delegate.Combine(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.statusChanged, result, StartValue);
		} while (temp != StartValue);
	}


	public void RemoveStatusChanged(StatusChangedHandler AHandler)
	{
		var temp = this.statusChanged;
		StatusChangedHandler StartValue;
		do
		{
			StartValue = temp;
			var result = (StatusChangedHandler)Delegate.Remove(StartValue, AHandler);
			temp = Interlocked.CompareExchange(ref this.statusChanged, result, StartValue);
		} while (temp != StartValue);
	}

	/// <summary>
	/// Starts DISCONNECTED with the reconnect timer built but disabled, and reads the endpoint from
	/// configuration with a fallback address.
	/// </summary>
	public void Initialize()
	{
		this.SetStatus(ConnectionStatus.DISCONNECTED);
		this.timer = new System.Timers.Timer(5 * 1000);
		this.timer.AutoReset = true;
		this.timer.Elapsed += OnReconnectTimer;
		this.timer.Enabled = false;
		this.LoadDefaultEndpoint();
	}

	/// <summary>
	/// Runs on a thread-pool thread each time the timer fires; the task returned by Connect is not
	/// awaited.
	/// </summary>
	public void OnReconnectTimer(object AObject, ElapsedEventArgs AEvent)
	{
		this.Connect();
	}

	/// <summary>
	/// Prepends a local timestamp; if the log list is null, the resulting exception is swallowed
	/// and the message is dropped.
	/// </summary>
	public void Log(string Amessage)
	{
		var now = DateTime.Now.ToString();
		try
		{
			this.GetLogLines().Insert(0, now + " " + Amessage);
		}
		catch (Exception)
		{
		}
	}

	private void LoadDefaultEndpoint()
	{
		this.SetEndpoint(Config.Address("WebSocketFeed.Endpoint", "wss://market-gateway.example/"));
	}

	/// <summary>
	/// Watcher thread body: exits once status leaves CONNECTED, so a close or a disconnect ends it.
	/// </summary>
	private void WatchStaleQuotes()
	{
		while (this.GetStatus() == ConnectionStatus.CONNECTED)
		{
			// Any exception during a pass is swallowed, and a new pass starts while the feed is
			// still connected.
			try
			{
				foreach (Instrument item in this.GetInfo())
				{
					// Sleeping 2 ms per instrument spaces the checks out; with three instruments,
					// each one is revisited about every 6 ms.
					Thread.Sleep(2);
					// An active quote unchanged for more than 2 ms is stale. If lastTime was set 6
					// ms ago, 6 > 2, so the quote is marked inactive and stale fires once. It
					// fires again only after a changed quote sets isActive back to true.
					var expired = item.isActive && (DateTime.Now - item.lastTime).TotalMilliseconds > 2;
					if (expired)
					{
						item.bidTime = DateTime.Now;
						item.askTime = DateTime.Now;
						item.isActive = false;
						stale?.Invoke(this, item);
					}
				}
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Socket-open handler: stops reconnect attempts, reports CONNECTED, then starts the watcher
	/// and subscribes every instrument.
	/// </summary>
	private void OnOpened(object AObject, EventArgs AEvent)
	{
		this.Log("WebSocket is Opened.");
		this.timer.Enabled = false;
		this.SetStatus(ConnectionStatus.CONNECTED);
		if (this.statusChanged != null)
			statusChanged(this, this.GetStatus());
		// The watcher is started only when there are instruments to scan.
		if (this.GetInfo().Count > 0)
		{
			var watcher = new Thread(WatchStaleQuotes);
			watcher.Start();
		}
		foreach (Instrument item in this.GetInfo())
		{
			Subscribe(item.Name);
		}
	}

	/// <summary>
	/// Handles two text forms: a JSON object carries status or error replies, and any other text
	/// containing the marker below is a JSON array of book data.
	/// </summary>
	private void OnMessageReceived(object AObject, MessageReceivedEventArgs AEvent)
	{
		JsonArray levels;
		Point2D entry;
		JsonObject message;
		Point2D level;
		string kind;
		JsonArray frame;
		int levelSide;
		JsonArray row;
		double pulseAmount = 0;
		string channel;
		double pulsePrice = 0;
		try
		{
			kind = string.Empty;
			if (AEvent.Message.IndexOf("{") >= 0)
			{
				message = (JsonObject)JsonConvert.Import(AEvent.Message);
				channel = message["0"].ToString();
				// Channel S holds subscription replies: key 2 is compared with SUB plus the
				// instrument name, and key 3 is stored on that instrument.
				if (channel == "S")
				{
					kind = message["1"].ToString();
					if (kind == "Subscribed" || kind == "Unsubscribed")
					{
						var subscription = message["2"].ToString();
						var state = message["3"].ToString();
						foreach (Instrument eachInstrument in this.GetInfo())
						{
							if ("SUB" + eachInstrument.Name == subscription)
							{
								// This stored id routes later book frames: a frame whose first
								// element equals it updates this instrument's book.
								eachInstrument.description = state;
								Log(String.Format("{0} is {1} ", eachInstrument.Name, state));
								break;
							}
						}
					}
					if (kind == "Heartbeat")
					{
						var subscription = message["2"].ToString();
						var state = message["3"].ToString();
						foreach (Instrument eachInstrument in this.GetInfo())
						{
							if ("SUB" + eachInstrument.Name == subscription)
							{
								// Heartbeat replies store the id that routes price frames, which
								// is matched against comment below.
								eachInstrument.comment = state;
								Log(String.Format("{0} is {1} ", eachInstrument.Name, state));
								break;
							}
						}
					}
				}
				// Channel E only logs the error.
				if (channel == "E")
				{
					kind = message["1"].ToString();
					var source = message["2"].ToString();
					var reason = message["3"].ToString();
					Log(String.Format("On {0} on {1} with a reason {2}", reason, kind, source));
				}
			}
			else
			{
				if (AEvent.Message.IndexOf("3,(65)|") >= 0)
				{
					// Element 0 is the frame id; element 1 is the level data, or the tag SNAPSHOT
					// with the data in element 2.
					frame = (JsonArray)JsonConvert.Import(AEvent.Message);
					var frameId = frame[0].ToString();
					levels = frame[1] as JsonArray;
					if (levels == null)
					{
						var tag = frame[1] as string;
						if (tag != null && tag == "SNAPSHOT")
						{
							levels = frame[2] as JsonArray;
						}
					}
					// Frames without level data are ignored.
					if (levels == null)
						return;
					foreach (Instrument instrument in this.GetInfo())
					{
						if (instrument.description == frameId)
						{
							// Three elements form one level (price, count, amount) that is applied
							// incrementally; otherwise the data is a list of such rows that are
							// appended as a snapshot.
							if (levels.Count == 3)
							{
								level = new Point2D();
								double.TryParse(levels[0].ToString(), out level.X);
								double.TryParse(levels[2].ToString(), out level.Y);
								var count = int.Parse(levels[1].ToString());
								var side = 0;
								// Count 0 with amount 1 gives side 0, and with amount -1 gives
								// side 1, both passed with size 0; any other amount keeps side 0
								// and its value.
								if (count == 0)
								{
									if (Math.Abs(level.Y - 1) < 0.00001)
									{
										side = 0;
										level.Y = 0;
									}
									if (Math.Abs(level.Y + 1) < 0.00001)
									{
										side = 1;
										level.Y = 0;
									}
								}
								else
								{
									// Otherwise the amount's sign picks the side: 2.5 gives side 0
									// with size 2.5, and -2.5 gives side 1 with size 2.5.
									if (level.Y > 0)
									{
										side = 0;
									}
									else
									{
										level.Y = Math.Abs(level.Y);
										side = 1;
									}
								}
								lock (this.SyncRoot)
								{
									instrument.bidBook.UpdateLevel(level, side, instrument.tickSize);
								}
							}
							else
							{
								for (var i = 0; i < levels.Count; i++)
								{
									entry = new Point2D();
									row = (JsonArray)levels[i];
									double.TryParse(row[0].ToString(), out entry.X);
									double.TryParse(row[2].ToString(), out entry.Y);
									// Count is parsed but discarded; a non-integer value throws,
									// and the outer catch ends processing of the message.
									int.Parse(row[1].ToString());
									levelSide = 0;
									// Positive amounts go to Bids and the rest go to Asks as
									// absolute values, so side 0 is the bid side here.
									if (entry.Y > 0)
									{
										levelSide = 0;
									}
									else
									{
										levelSide = 1;
										entry.Y = Math.Abs(entry.Y);
									}

									if (levelSide == 0)
									{
										instrument.bidBook.Bids.Add(entry);
									}
									if (levelSide == 1)
									{
										instrument.bidBook.Asks.Add(entry);
									}
								}
							}

							var oldBidPrice = instrument.bidPrice;
							var oldAskPrice = instrument.askPrice;
							var oldAskSize = instrument.askSize;
							var oldBidSize = instrument.bidSize;
							// Index 0 of each list is taken as top of book, and only when both
							// sides have levels.
							var bothSides = instrument.bidBook.Asks.Count > 0 && instrument.bidBook.Bids.Count > 0;
							if (bothSides)
							{
								instrument.askPrice = instrument.bidBook.Asks[0].X;
								instrument.askSize = instrument.bidBook.Asks[0].Y;
								instrument.bidPrice = instrument.bidBook.Bids[0].X;
								instrument.bidSize = instrument.bidBook.Bids[0].Y;
								instrument.bidTime = DateTime.Now;
								instrument.askTime = DateTime.Now;
							}
							else
							{
								Log(string.Concat("in singleBook is empty. ", instrument.Name));
							}

							// A size below 1e-8, including one left at 0, triggers RemoveDust on
							// that side before index 0 is read again.
							if (instrument.bidSize < 0.00000001)
							{
								Log("bid price is wrong");
								OrderBook.RemoveDust(instrument.bidBook.Bids);
								instrument.bidPrice = instrument.bidBook.Bids[0].X;
								instrument.bidSize = instrument.bidBook.Bids[0].Y;
							}

							if (instrument.askSize < 0.00000001)
							{
								Log("sell price is wrong");
								OrderBook.RemoveDust(instrument.bidBook.Asks);
								instrument.askPrice = instrument.bidBook.Asks[0].X;
								instrument.askSize = instrument.bidBook.Asks[0].Y;
							}
							// Activity is recorded only if a price or size moved by more than
							// 1e-6. A bid moving from 100.0 to 100.0000005 does not refresh
							// lastTime, so the watcher may still mark the quote stale.
							if (Math.Abs(instrument.bidPrice - oldBidPrice) > 0.000001 || Math.Abs(instrument.askPrice - oldAskPrice) > 0.000001 ||
								Math.Abs(instrument.askSize - oldAskSize) > 0.000001 || Math.Abs(instrument.bidSize - oldBidSize) > 0.000001)
							{
								instrument.lastTime = DateTime.Now;
								instrument.isActive = true;
							}
						}
						// Price frames matched by the heartbeat id take the price from element 3
						// and the amount from element 2 of the data; a zero price is not reported.
						if (instrument.comment == frameId)
						{
							double.TryParse(levels[3].ToString(), out pulsePrice);
							double.TryParse(levels[2].ToString(), out pulseAmount);
							if (pulsePrice != 0)
							{
								priceUpdated?.Invoke(this, instrument.Name, pulsePrice, pulseAmount);
							}
						}
					}
				}
			}
		}
		catch (Exception e)
		{
			// Any parsing or lookup failure is logged with its stack trace, and the message is
			// dropped.
			Log("on webSocket_MessageReceived " + e.StackTrace);
		}
	}


	/// <summary>
	/// Clearing each description unlinks book frames until the next Subscribed reply sets it again.
	/// </summary>
	private void OnClosed(object AObject, EventArgs AEvent)
	{
		foreach (Instrument item in this.GetInfo())
		{
			item.description = string.Empty;
			item.bidBook.Bids.Clear();
			item.bidBook.Asks.Clear();
		}
		Log("WebSocket is Closed.");
		this.timer.Enabled = false;
		// A close not preceded by Disconnect counts as a dropped link: status passes through
		// BROKEN, the timer is armed, and handlers are told CONNECTING.
		if (this.GetStatus() != ConnectionStatus.DISCONNECTED)
		{
			this.SetStatus(ConnectionStatus.BROKEN);
			this.timer.Enabled = true;
			this.SetStatus(ConnectionStatus.CONNECTING);
		}
		if (this.statusChanged != null)
			statusChanged(this, this.GetStatus());
	}

	/// <summary>
	/// Errors empty every book but leave status and timer unchanged; reconnecting relies on the
	/// Closed event.
	/// </summary>
	private void OnError(object AObject, ErrorEventArgs AEvent)
	{
		foreach (Instrument item in this.GetInfo())
		{
			item.bidBook.Bids.Clear();
			item.bidBook.Asks.Clear();
		}
		Log("WebSocket has an error:" + AEvent.Exception.Message);
	}

	/// <summary>
	/// Contains no await, so it runs synchronously on the caller's thread.
	/// </summary>
	public async Task Connect()
	{
		this.SetStatus(ConnectionStatus.CONNECTING);
		// Handlers are detached before disposal, so the old socket's events no longer reach these
		// handlers.
		if (webSocket != null)
		{
			webSocket.Opened -= OnOpened;
			webSocket.Error -= OnError;
			webSocket.Closed -= OnClosed;
			webSocket.MessageReceived -= OnMessageReceived;
			webSocket.Dispose();
		}
		webSocket = new WebSocket(this.GetEndpoint());
		webSocket.Opened += OnOpened;
		webSocket.Error += OnError;
		webSocket.Closed += OnClosed;
		webSocket.MessageReceived += OnMessageReceived;
		try
		{
			webSocket.Open();
		}
		catch (Exception anError)
		{
			// A failed Open reports BROKEN and arms the timer, so the attempt repeats every five
			// seconds.
			Log("can not run subscribe methods. " + anError.Message);
			this.SetStatus(ConnectionStatus.BROKEN);
			if (this.statusChanged != null)
				statusChanged(this, this.GetStatus());
			this.timer.Enabled = true;
		}
	}

	public async Task Disconnect()
	{
		// Setting DISCONNECTED before closing makes OnClosed skip reconnection and ends the
		// watcher loop.
		this.SetStatus(ConnectionStatus.DISCONNECTED);
		this.timer.Enabled = false;
		if (webSocket != null)
			webSocket.Close();
		this.Log("Session has been closed.");
	}

	/// <summary>
	/// Linear search that returns the first instrument with that name, or null when none matches or
	/// the list cannot be enumerated.
	/// </summary>
	public Instrument FindInstrument(string AName)
	{
		try
		{
			foreach (Instrument item in this.GetInfo())
			{
				if (item.Name == AName)
				{
					return item;
				}
			}
		}
		catch (Exception)
		{
		}
		return null;
	}

	/// <summary>
	/// Sends on webSocket, so this throws if Connect has never run.
	/// </summary>
	public void Subscribe(string AName)
	{
		var instrument = this.FindInstrument(AName);
		if (instrument == null)
			return;

		// Books are emptied first because snapshot rows are appended; the snapshot request is sent
		// before the updates request.
		instrument.bidBook.Bids.Clear();
		instrument.bidBook.Asks.Clear();
		var request = string.Empty;
		request = @"{""H"": ""YOUR_API_KEY"",""E"":""" + instrument.Name + @""", ""s"": ""SNAPSHOT""}";
		webSocket.Send(request);

		request = @"{""H"": ""YOUR_API_KEY"",""E"":""" + instrument.Name + @""", ""s"": ""UPDATES""}";
		webSocket.Send(request);
	}

	public void Unsubscribe(string AName)
	{
		var instrument = this.FindInstrument(AName);
		if (instrument == null)
			return;
		instrument.bidBook.Bids.Clear();
		instrument.bidBook.Asks.Clear();
		var request = string.Empty;
		// Identifies the stream by the id stored from the Subscribed reply, not by the instrument
		// name.
		request = @"{""H"": ""YOUR_API_KEY"", ""s"": ""UNSUBSCRIBE"",""I"" : """ + instrument.description + @"""}";
		webSocket.Send(request);
	}

	#region ClientBase

	/// <summary>
	/// These ClientBase members forward to the feed's own getters, setters and methods.
	/// </summary>
	SessionQualifier ClientBase.Session { get { return this.Session; } set { this.Session = value; } }

	string ClientBase.Url { get { return this.GetEndpoint(); } set { this.SetEndpoint(value); } }

	ConnectionStatus ClientBase.Status { get { return this.GetStatus(); } set { this.SetStatus(value); } }

	ItemList ClientBase.Instruments { get { return this.GetInfo(); } set { this.SetInfo(value); } }

	void ClientBase.AddQuoteHandler(QuoteHandler2 AHandler) { this.AddPriceUpdated(AHandler); }

	/// <summary>
	/// Instrument handlers receive stale-quote notices.
	/// </summary>
	void ClientBase.AddInstrumentHandler(QuoteHandler AHandler) { this.AddStale(AHandler); }

	void ClientBase.AddStatusHandler(StatusChangedHandler AHandler) { this.AddStatusChanged(AHandler); }

	Task ClientBase.ConnectAsync() { return this.Connect(); }

	Task ClientBase.DisconnectAsync() { return this.Disconnect(); }

	#endregion
}
