/*
 * Keeps order books and best bid and ask prices for the instruments in Options up to date from a
 * WebSocket feed, and reports changes to delegate subscribers. Connect builds a socket and wires
 * its open, message, close and error events to the handlers below. Each message is parsed as JSON,
 * matched by name to an instrument, and applied to that instrument's bidBook either as a full
 * snapshot or as level changes. The best prices are then copied onto the instrument, and
 * quoteUpdated fires. A five-second timer calls Connect again after an unplanned close or a failed
 * open.
 */
using System;
using FXCommonObjects;
using SuperSocket.ClientEngine;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Jayrock.Json.Conversion;
using Jayrock.Json;
using WebSocket4Net;
using System.Timers;
using System.Threading.Tasks;

/// <summary>
/// The ClientBase and ClientDepth members are implemented explicitly at the end and forward to the
/// public members.
/// </summary>
internal sealed class MarketFeedClient : ClientBase, ClientDepth
{
	public object SyncRoot;

	public SessionQualifier Session;

	/// <summary>
	/// Each delegate field holds a combined subscriber list that changes only through the matching
	/// Add and Remove methods.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private QuoteHandler2 symbolListChanged;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private QuoteHandler quoteUpdated;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private OrderUpdatedHandler dataReceived;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private StatusChangedHandler statusChanged;

	/// <summary>
	/// Created disabled in Initialize. It is enabled by a failed open or an unplanned close, and
	/// disabled by OnOpened and Disconnect.
	/// </summary>
	private System.Timers.Timer reconnectTimer;

	/// <summary>
	/// Connect replaces this socket on every call, so the handlers only ever see events from the
	/// latest socket.
	/// </summary>
	private WebSocket socket;

	public MarketFeedClient(SessionQualifier session, string login, string password)
		: this()
	{
		Session = session;
		Login = login;
		Password = password;
	}

	/// <summary>
	/// Both constructors run Initialize, so a new client starts DISCONNECTED, with the timer off
	/// and the default Url.
	/// </summary>
	public MarketFeedClient()
	{
		SyncRoot = new object();
		symbolListChanged = null;
		quoteUpdated = null;
		dataReceived = null;
		statusChanged = null;
		reconnectTimer = null;
		Initialize();
	}

	public string Url { get; set; }

	public string Login { get; set; }

	public string Password { get; set; }

	public string SessionId { get; set; }

	/// <summary>
	/// LevelCount and Threshold pick the quote path in OnMessageReceived. The DetectCross branch
	/// runs only when LevelCount &gt; 1 and Threshold &gt; 0.
	/// </summary>
	public int LevelCount { get; set; }

	public double Threshold { get; set; }

	public FXCommonObjects.ConnectionStatus Status { get; set; }

	public string LastMessage { get; set; }

	public ItemList Options { get; set; }

	public List<string> Symbols { get; set; }

	/// <summary>
	/// Lock-free update: a combined delegate is stored only if the field still holds the value that
	/// was read. If another thread changed it first, the loop retries from the new value. The
	/// Remove methods follow the same pattern.
	/// </summary>
	public void AddSymbolListChanged(QuoteHandler2 handler)
	{
		QuoteHandler2 current = symbolListChanged;
		QuoteHandler2 previous;
		do
		{
			previous = current;
			QuoteHandler2 combined = (QuoteHandler2)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref symbolListChanged, combined, previous);
		}
		while ((object)current != previous);
	}

	public void RemoveSymbolListChanged(QuoteHandler2 handler)
	{
		QuoteHandler2 current = symbolListChanged;
		QuoteHandler2 previous;
		do
		{
			previous = current;
			QuoteHandler2 combined = (QuoteHandler2)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref symbolListChanged, combined, previous);
		}
		while ((object)current != previous);
	}

	public void AddQuoteUpdated(QuoteHandler handler)
	{
		QuoteHandler current = quoteUpdated;
		QuoteHandler previous;
		do
		{
			previous = current;
			QuoteHandler combined = (QuoteHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref quoteUpdated, combined, previous);
		}
		while ((object)current != previous);
	}

	public void RemoveQuoteUpdated(QuoteHandler handler)
	{
		QuoteHandler current = quoteUpdated;
		QuoteHandler previous;
		do
		{
			previous = current;
			QuoteHandler combined = (QuoteHandler)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref quoteUpdated, combined, previous);
		}
		while ((object)current != previous);
	}

	public void AddDataReceived(OrderUpdatedHandler handler)
	{
		OrderUpdatedHandler current = dataReceived;
		OrderUpdatedHandler previous;
		do
		{
			previous = current;
			OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref dataReceived, combined, previous);
		}
		while ((object)current != previous);
	}

	public void RemoveDataReceived(OrderUpdatedHandler handler)
	{
		OrderUpdatedHandler current = dataReceived;
		OrderUpdatedHandler previous;
		do
		{
			previous = current;
			OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref dataReceived, combined, previous);
		}
		while ((object)current != previous);
	}

	public void AddStatusChanged(StatusChangedHandler handler)
	{
		StatusChangedHandler current = statusChanged;
		StatusChangedHandler previous;
		do
		{
			previous = current;
			StatusChangedHandler combined = (StatusChangedHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref statusChanged, combined, previous);
		}
		while ((object)current != previous);
	}

	public void RemoveStatusChanged(StatusChangedHandler handler)
	{
		StatusChangedHandler current = statusChanged;
		StatusChangedHandler previous;
		do
		{
			previous = current;
			StatusChangedHandler combined = (StatusChangedHandler)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref statusChanged, combined, previous);
		}
		while ((object)current != previous);
	}

	/// <summary>
	/// Sets the timer to 5000 ms with AutoReset, so once enabled it calls Connect every five
	/// seconds until something disables it.
	/// </summary>
	public void Initialize()
	{
		Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		reconnectTimer = new System.Timers.Timer(5000.0);
		reconnectTimer.AutoReset = true;
		reconnectTimer.Elapsed += OnReconnectTimerElapsed;
		reconnectTimer.Enabled = false;
		SetDefaultUrl();
	}

	/// <summary>
	/// Runs on a timer thread, and the Task returned by Connect is not awaited.
	/// </summary>
	public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
	{
		Connect();
	}

	/// <summary>
	/// Inserts at index 0 of Symbols, so the newest entry comes first. Any exception, such as a
	/// null Symbols list, is discarded, so logging never breaks a caller.
	/// </summary>
	public void AppendLog(string message)
	{
		try
		{
			string timestamp = DateTime.Now.ToString(StringTable.ye(-473074164));
			Symbols.Insert(0, timestamp + StringTable.ye(-473043713) + message);
		}
		catch (Exception)
		{
		}
	}

	private void SetDefaultUrl()
	{
		Url = StringTable.ye(-473078925);
	}

	/// <summary>
	/// Stops the retry timer, reports CONNECTED, then sends one request per instrument in Options
	/// through Unsubscribe. Options must be set before the socket opens, because it is iterated
	/// without a null check.
	/// </summary>
	private void OnOpened(object sender, EventArgs e)
	{
		AppendLog(StringTable.ye(-473073983));
		reconnectTimer.Enabled = false;
		Status = FXCommonObjects.ConnectionStatus.CONNECTED;
		if (statusChanged != null)
		{
			statusChanged(this, Status);
		}
		for (int i = 0; i < Options.Count; i++)
		{
			Instrument instrument = Options[i];
			Unsubscribe(instrument.Name);
		}
	}

	private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
	{
		try
		{
			JsonObject message = (JsonObject)JsonConvert.Import(e.Message);
			// One message type returns here, before the symbol field is read. Messages for names
			// not found in Options are also dropped.
			string messageType = message[StringTable.ye(-473048767)].ToString();
			if (messageType == StringTable.ye(-473078956))
			{
				return;
			}

			string symbol = message[StringTable.ye(-473078079)].ToString();
			Instrument instrument = FindInstrument(symbol);
			if (instrument == null)
			{
				return;
			}

			if (messageType == StringTable.ye(-473078976))
			{
				// Each change is an array of side, price and size. Any first element other than
				// the compared string counts as side 1. A price or size that fails to parse stays
				// 0.
				JsonArray changes = (JsonArray)message[StringTable.ye(-473078989)];
				for (int i = 0; i < changes.Count; i++)
				{
					Point2D point = new Point2D();
					JsonArray change = (JsonArray)changes[i];
					int side;
					if (change[0].ToString() == StringTable.ye(-473043824))
					{
						side = 0;
					}
					else
					{
						side = 1;
					}
					double.TryParse(change[1].ToString(), out point.X);
					double.TryParse(change[2].ToString(), out point.Y);
					instrument.bidBook.UpdateLevel(point, side, instrument.tickSize);
					instrument.bidTime = DateTime.Now;
					instrument.askTime = DateTime.Now;
				}
			}
			// A snapshot replaces both sides of the book and keeps at most 1000 levels per side.
			// For example, 1500 bids keep entries 0 to 999.
			if (messageType == StringTable.ye(-473076490))
			{
				instrument.bidBook.Bids.Clear();
				instrument.bidBook.Asks.Clear();
				JsonArray bids = (JsonArray)message[StringTable.ye(-473046536)];
				JsonArray asks = (JsonArray)message[StringTable.ye(-473046539)];
				for (int i = 0; i < Math.Min(1000, bids.Count); i++)
				{
					Point2D bidPoint = new Point2D();
					JsonArray bidEntry = (JsonArray)bids[i];
					double.TryParse(bidEntry[0].ToString(), out bidPoint.X);
					double.TryParse(bidEntry[1].ToString(), out bidPoint.Y);
					instrument.bidBook.Bids.Add(bidPoint);
				}
				for (int i = 0; i < Math.Min(1000, asks.Count); i++)
				{
					Point2D askPoint = new Point2D();
					JsonArray askEntry = (JsonArray)asks[i];
					double.TryParse(askEntry[0].ToString(), out askPoint.X);
					double.TryParse(askEntry[1].ToString(), out askPoint.Y);
					instrument.bidBook.Asks.Add(askPoint);
				}
			}
			if (messageType == StringTable.ye(-473076490) || messageType == StringTable.ye(-473078976))
			{
				// The top-of-book path runs when depth is off: LevelCount <= 1, or Threshold is
				// zero, negative or NaN. NaN qualifies because !(NaN > 0) is true.
				if (LevelCount <= 1 || !(Threshold > 0.0))
				{
					double previousBidPrice = instrument.bidPrice;
					double previousAskPrice = instrument.askPrice;
					double previousAskSize = instrument.askSize;
					double previousBidSize = instrument.bidSize;
					instrument.askPrice = instrument.bidBook.Asks[0].X;
					instrument.askSize = instrument.bidBook.Asks[0].Y;
					instrument.bidPrice = instrument.bidBook.Bids[0].X;
					instrument.bidSize = instrument.bidBook.Bids[0].Y;
					// Changes of 1e-6 or less are not reported. For example, a bid moving from 1.1
					// to 1.1000005 differs by 5e-7, so no event fires, although the new price is
					// still stored.
					if (Math.Abs(instrument.bidPrice - previousBidPrice) > 1E-06 || Math.Abs(instrument.askPrice - previousAskPrice) > 1E-06 || Math.Abs(instrument.askSize - previousAskSize) > 1E-06 || Math.Abs(instrument.bidSize - previousBidSize) > 1E-06)
					{
						instrument.bidTime = DateTime.Now;
						instrument.askTime = DateTime.Now;
						quoteUpdated?.Invoke(this, instrument);
					}
				}
				else
				{
					// DetectCross fills askBook from bidBook, so the published prices come from
					// askBook. The event fires when DetectCross reports a change, and on every
					// snapshot.
					instrument.bidBook.DetectCross(instrument.askBook, LevelCount, Threshold, out var changed);
					instrument.askPrice = instrument.askBook.Asks[0].X;
					instrument.askSize = instrument.askBook.Asks[0].Y;
					instrument.bidPrice = instrument.askBook.Bids[0].X;
					instrument.bidSize = instrument.askBook.Bids[0].Y;
					if ((changed || messageType == StringTable.ye(-473076490)) && quoteUpdated != null)
					{
						instrument.bidTime = DateTime.Now;
						instrument.askTime = DateTime.Now;
						quoteUpdated(this, instrument);
					}
				}
			}
		}
		catch (Exception ex)
		{
			AppendLog(StringTable.ye(-473073802) + ex.StackTrace);
		}
	}

	/// <summary>
	/// Clears every book. Unless Disconnect set DISCONNECTED, the status passes through BROKEN to
	/// CONNECTING and the retry timer starts. Subscribers are told only the final status,
	/// CONNECTING.
	/// </summary>
	private void OnClosed(object sender, EventArgs e)
	{
		foreach (Instrument instrument in Options)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		AppendLog(StringTable.ye(-473073834));
		reconnectTimer.Enabled = false;
		if (Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
		{
			Status = FXCommonObjects.ConnectionStatus.BROKEN;
			reconnectTimer.Enabled = true;
			Status = FXCommonObjects.ConnectionStatus.CONNECTING;
		}
		if (statusChanged != null)
		{
			statusChanged(this, Status);
		}
	}

	/// <summary>
	/// Clears the books and logs the error. Status and timer are left unchanged here.
	/// </summary>
	private void OnError(object sender, ErrorEventArgs e)
	{
		foreach (Instrument instrument in Options)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		AppendLog(StringTable.ye(-473073854) + e.Exception.Message);
	}

	/// <summary>
	/// Each call detaches and closes any previous socket of this instance, then builds a new one.
	/// When Open throws synchronously, the status becomes BROKEN and the timer retries every five
	/// seconds.
	/// </summary>
	public async Task Connect()
	{
		Status = FXCommonObjects.ConnectionStatus.CONNECTING;
		if (socket != null)
		{
			// The old socket is detached before closing, so its Closed event cannot reach
			// OnClosed, clear the books or restart the timer for the new connection.
			socket.Opened -= OnOpened;
			socket.Error -= OnError;
			socket.Closed -= OnClosed;
			socket.MessageReceived -= OnMessageReceived;
			socket.Close();
		}
		socket = new WebSocket(Url);
		socket.Opened += OnOpened;
		socket.Error += OnError;
		socket.Closed += OnClosed;
		socket.MessageReceived += OnMessageReceived;
		try
		{
			socket.Open();
		}
		catch (Exception ex)
		{
			AppendLog(StringTable.ye(-473074123) + ex.Message);
			Status = FXCommonObjects.ConnectionStatus.BROKEN;
			if (statusChanged != null)
			{
				statusChanged(this, Status);
			}
			reconnectTimer.Enabled = true;
		}
	}

	public async Task Disconnect()
	{
		// Setting DISCONNECTED before Close makes OnClosed skip the reconnect.
		Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		reconnectTimer.Enabled = false;
		if (socket != null)
		{
			socket.Close();
		}
		AppendLog(StringTable.ye(-473074155));
	}

	/// <summary>
	/// Linear search returning the first instrument whose Name equals the argument exactly. If
	/// Options is null, or the search throws, null is returned.
	/// </summary>
	public Instrument FindInstrument(string name)
	{
		try
		{
			foreach (Instrument instrument in Options)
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
	/// Clears the instrument's book, then sends its name between a fixed prefix and suffix. The
	/// socket must already exist, so this is only valid after Connect. Subscribe differs only in
	/// the prefix.
	/// </summary>
	public void Unsubscribe(string symbol)
	{
		Instrument instrument = FindInstrument(symbol);
		if (instrument == null)
		{
			return;
		}

		instrument.bidBook.Bids.Clear();
		instrument.bidBook.Asks.Clear();
		string request = StringTable.ye(-473079003) + instrument.Name + StringTable.ye(-473079031);
		socket.Send(request);
	}

	public void Subscribe(string symbol)
	{
		Instrument instrument = FindInstrument(symbol);
		if (instrument == null)
		{
			return;
		}

		instrument.bidBook.Bids.Clear();
		instrument.bidBook.Asks.Clear();
		string request = StringTable.ye(-473078826) + instrument.Name + StringTable.ye(-473079031);
		socket.Send(request);
	}

	#region ClientBase
	SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

	ItemList ClientBase.Instruments { get { return Options; } set { Options = value; } }

	/// <summary>
	/// AddQuoteHandler feeds symbolListChanged, while AddInstrumentHandler feeds quoteUpdated,
	/// which is the list OnMessageReceived invokes.
	/// </summary>
	void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { AddSymbolListChanged(handler); }

	void ClientBase.AddInstrumentHandler(QuoteHandler handler) { AddQuoteUpdated(handler); }

	void ClientBase.AddStatusHandler(StatusChangedHandler handler) { AddStatusChanged(handler); }

	Task ClientBase.ConnectAsync() { return Connect(); }

	Task ClientBase.DisconnectAsync() { return Disconnect(); }

	/// <summary>
	/// Takes effect from the next book message, choosing between the top-of-book path and the
	/// DetectCross path.
	/// </summary>
	void ClientDepth.SetDepth(int levels, double threshold) { LevelCount = levels; Threshold = threshold; }
	#endregion
}
