/*
 * Keeps one WebSocket connection for a list of instruments and turns its JSON messages into
 * callbacks. Connect builds the URL from ServerUrl plus a stream list taken from Subscriptions,
 * replaces any earlier socket and opens it. OnMessageReceived then updates the matching Instrument
 * objects and raises the quote or instrument callbacks. Open, close and error events go to the
 * status callback and to a log list. A close that Disconnect did not request arms a 10-second
 * timer that calls Connect until a socket opens.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using WebSocket4Net;

internal sealed class QuoteFeed : ClientBase
{
	public object SyncRoot;

	public SessionQualifier Session;

	private string displayText;

	/// <summary>
	/// Callback lists. The add and remove methods below replace each list as a whole, and a list is
	/// null while it has no handlers, which is why every raise checks for null first.
	/// </summary>
	private QuoteHandler2 quoteUpdated;

	private QuoteHandler instrumentUpdated;

	private OrderUpdatedHandler bookUpdated;

	private StatusChangedHandler statusChanged;

	/// <summary>
	/// Fires every 10 seconds while enabled, because AutoReset is true; only the open, close,
	/// connect and disconnect paths switch it on or off.
	/// </summary>
	private System.Timers.Timer reconnectTimer;

	/// <summary>
	/// The current connection; Connect replaces it and detaches the old socket's handlers first.
	/// </summary>
	private WebSocket socket;

	public string ServerUrl { get; set; }

	public string ApiHost { get; set; }

	public string ApiPath { get; set; }

	public string ApiVersion { get; set; }

	public int MaxRetries { get; set; }

	public double Timeout { get; set; }

	public ConnectionStatus Status { get; set; }

	public ItemList Subscriptions { get; set; }

	public List<string> SubscribedSymbols { get; set; }

	public QuoteFeed()
	{
		SyncRoot = new object();
		quoteUpdated = null;
		instrumentUpdated = null;
		bookUpdated = null;
		statusChanged = null;
		reconnectTimer = null;
		// The timer is created here, so every instance starts DISCONNECTED, with the timer off and
		// the default URL set.
		SetupReconnectTimer();
	}

	/// <summary>
	/// Chains to the parameterless constructor, so the timer and default URL are in place before
	/// these values are stored.
	/// </summary>
	public QuoteFeed(SessionQualifier session, string apiHost, string apiPath)
		: this()
	{
		Session = session;
		ApiHost = apiHost;
		ApiPath = apiPath;
	}

	public string DisplayText()
	{
		return displayText;
	}

	public void DisplayText(string value)
	{
		displayText = value;
	}

	public void AddQuoteUpdatedHandler(QuoteHandler2 handler)
	{
		// Lock-free add: it combines the snapshot with the handler and publishes the result only
		// if the field still holds that snapshot. If another thread changed the field meanwhile,
		// CompareExchange returns the newer value and the loop retries with it.
		QuoteHandler2 current = quoteUpdated;
		QuoteHandler2 previous;
		do
		{
			previous = current;
			QuoteHandler2 combined = (QuoteHandler2)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref quoteUpdated, combined, previous);
		}
		while ((object)current != previous);
	}

	public void RemoveQuoteUpdatedHandler(QuoteHandler2 handler)
	{
		// Same retry loop as the add methods; removing a handler that is not in the list leaves
		// the list as it was.
		QuoteHandler2 current = quoteUpdated;
		QuoteHandler2 previous;
		do
		{
			previous = current;
			QuoteHandler2 remaining = (QuoteHandler2)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref quoteUpdated, remaining, previous);
		}
		while ((object)current != previous);
	}

	public void AddInstrumentUpdatedHandler(QuoteHandler handler)
	{
		QuoteHandler current = instrumentUpdated;
		QuoteHandler previous;
		do
		{
			previous = current;
			QuoteHandler combined = (QuoteHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref instrumentUpdated, combined, previous);
		}
		while ((object)current != previous);
	}

	public void RemoveInstrumentUpdatedHandler(QuoteHandler handler)
	{
		QuoteHandler current = instrumentUpdated;
		QuoteHandler previous;
		do
		{
			previous = current;
			QuoteHandler remaining = (QuoteHandler)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref instrumentUpdated, remaining, previous);
		}
		while ((object)current != previous);
	}

	public void AddBookUpdatedHandler(OrderUpdatedHandler handler)
	{
		OrderUpdatedHandler current = bookUpdated;
		OrderUpdatedHandler previous;
		do
		{
			previous = current;
			OrderUpdatedHandler combined = (OrderUpdatedHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref bookUpdated, combined, previous);
		}
		while ((object)current != previous);
	}

	public void RemoveBookUpdatedHandler(OrderUpdatedHandler handler)
	{
		OrderUpdatedHandler current = bookUpdated;
		OrderUpdatedHandler previous;
		do
		{
			previous = current;
			OrderUpdatedHandler remaining = (OrderUpdatedHandler)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref bookUpdated, remaining, previous);
		}
		while ((object)current != previous);
	}

	public void AddStatusChangedHandler(StatusChangedHandler handler)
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

	public void RemoveStatusChangedHandler(StatusChangedHandler handler)
	{
		StatusChangedHandler current = statusChanged;
		StatusChangedHandler previous;
		do
		{
			previous = current;
			StatusChangedHandler remaining = (StatusChangedHandler)Delegate.Remove(previous, handler);
			current = Interlocked.CompareExchange(ref statusChanged, remaining, previous);
		}
		while ((object)current != previous);
	}

	public void SetupReconnectTimer()
	{
		Status = ConnectionStatus.DISCONNECTED;
		reconnectTimer = new System.Timers.Timer(10000.0);
		reconnectTimer.AutoReset = true;
		reconnectTimer.Elapsed += OnReconnectTimerElapsed;
		// Stays off until a dropped connection or a failed open needs it.
		reconnectTimer.Enabled = false;
		SetDefaultServerUrl();
	}

	public void OnReconnectTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
	{
		// Connect is not awaited. A failed open inside it re-enables the timer, and AutoReset
		// keeps the attempts coming until OnSocketOpened turns the timer off.
		Connect();
	}

	public void AppendLog(string message)
	{
		string timestamp = DateTime.Now.ToString(StringTable.ye(-473074164));
		try
		{
			// The newest entry goes first, at index 0. Any exception from the insert, for example
			// a NullReferenceException when the list was never set, is swallowed, so logging
			// cannot break the socket callbacks.
			SubscribedSymbols.Insert(0, timestamp + StringTable.ye(-473043713) + message);
		}
		catch (Exception)
		{
		}
	}

	private void SetDefaultServerUrl()
	{
		ServerUrl = StringTable.ye(-473074460);
	}

	private void OnSocketOpened(object sender, EventArgs e)
	{
		AppendLog(StringTable.ye(-473073983));
		// Stops the retry cycle once a connection is up.
		reconnectTimer.Enabled = false;
		Status = ConnectionStatus.CONNECTED;
		if (statusChanged != null)
		{
			statusChanged(this, Status);
		}
	}

	private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
	{
		try
		{
			// A message must be a JSON object with a stream name and an object payload; anything
			// else throws into the catch below.
			JsonObject message = (JsonObject)JsonConvert.Import(e.Message);
			string stream = message[StringTable.ye(-473073986)].ToString();
			JsonObject payload = (JsonObject)message[StringTable.ye(-473046322)];
			double firstValue = 0.0;
			double secondValue = 0.0;
			// The three checks are separate ifs, not else-if, so a stream name that contains more
			// than one marker runs every matching branch.
			if (stream.IndexOf(StringTable.ye(-473074588)) >= 0)
			{
				string symbol = payload[StringTable.ye(-473074027)].ToString();
				foreach (Instrument instrument in Subscriptions)
				{
					// Names are compared case-insensitively, and each matching instrument raises
					// its own callback.
					if (instrument.Name.ToUpper() == symbol.ToUpper())
					{
						// TryParse leaves 0 in the value when a field does not parse, so a bad
						// field is reported as 0 rather than skipped.
						double.TryParse(payload[StringTable.ye(-473074604)].ToString(), out firstValue);
						double.TryParse(payload[StringTable.ye(-473073195)].ToString(), out secondValue);
						if (quoteUpdated != null)
						{
							quoteUpdated(this, symbol, firstValue, secondValue);
						}
					}
				}
			}
			if (stream.IndexOf(StringTable.ye(-473074013)) >= 0)
			{
				string symbol = payload[StringTable.ye(-473074027)].ToString();
				foreach (Instrument instrument in Subscriptions)
				{
					if (instrument.Name.ToUpper() == symbol.ToUpper())
					{
						// Parses straight into the instrument's fields, so the stored prices
						// change in place before the instrument callback runs; a field that does
						// not parse becomes 0.
						double.TryParse(payload[StringTable.ye(-473059288)].ToString(), out instrument.askPrice);
						double.TryParse(payload[StringTable.ye(-473074019)].ToString(), out instrument.askSize);
						double.TryParse(payload[StringTable.ye(-473059312)].ToString(), out instrument.bidPrice);
						double.TryParse(payload[StringTable.ye(-473073187)].ToString(), out instrument.bidSize);
						instrument.bidTime = DateTime.Now;
						instrument.askTime = DateTime.Now;
						if (instrumentUpdated != null)
						{
							instrumentUpdated(this, instrument);
						}
					}
				}
			}
			if (stream.IndexOf(StringTable.ye(-473074043)) >= 0)
			{
				foreach (Instrument instrument in Subscriptions)
				{
					// Matches any instrument whose name appears anywhere in the stream name,
					// ignoring case. A name that is part of a longer name therefore matches that
					// longer name's stream too.
					if (stream.ToUpper().IndexOf(instrument.Name.ToUpper()) >= 0)
					{
						JsonArray bids = payload[StringTable.ye(-473046536)] as JsonArray;
						JsonArray asks = payload[StringTable.ye(-473046539)] as JsonArray;
						// Both sides are rebuilt from scratch on each message, so the book holds
						// only the levels in the latest payload.
						instrument.bidBook.Bids.Clear();
						instrument.bidBook.Asks.Clear();
						for (int i = 0; i < bids.Length; i++)
						{
							JsonArray level = (JsonArray)bids[i];
							// Each level is a two-element array of strings, price then size,
							// labelled with its index. For example, ["1.5","2"] at index 0 becomes
							// Point2D(1.5, 2, "0"). double.Parse throws on a bad string, which
							// sends the whole message to the catch.
							Point2D point = new Point2D(double.Parse((string)level[0]), double.Parse((string)level[1]), i.ToString());
							instrument.bidBook.Bids.Add(point);
							// The first level supplies the instrument's bidPrice and bidSize.
							if (i == 0)
							{
								instrument.bidPrice = point.X;
								instrument.bidSize = point.Y;
							}
						}
						for (int j = 0; j < asks.Length; j++)
						{
							JsonArray level = (JsonArray)asks[j];
							Point2D point = new Point2D(double.Parse((string)level[0]), double.Parse((string)level[1]), j.ToString());
							// Ask levels go to Asks, keeping them apart from the bids in Bids.
							instrument.bidBook.Asks.Add(point);
							// Likewise, the first ask level supplies askPrice and askSize.
							if (j == 0)
							{
								instrument.askPrice = point.X;
								instrument.askSize = point.Y;
							}
						}
						instrument.bidTime = DateTime.Now;
						instrument.askTime = DateTime.Now;
						if (instrumentUpdated != null)
						{
							instrumentUpdated(this, instrument);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Only the prefix and the stack trace are logged, not the exception message.
			AppendLog(StringTable.ye(-473073802) + ex.StackTrace);
		}
	}

	private void OnSocketClosed(object sender, EventArgs e)
	{
		// Books are emptied on any close, so depth from the closed connection is not shown as
		// current.
		foreach (Instrument instrument in Subscriptions)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		AppendLog(StringTable.ye(-473073834));
		reconnectTimer.Enabled = false;
		// Disconnect sets DISCONNECTED before closing, so this branch runs only for closes it did
		// not request. The timer is armed and the status ends as CONNECTING, which is the only
		// value listeners see.
		if (Status != ConnectionStatus.DISCONNECTED)
		{
			Status = ConnectionStatus.BROKEN;
			reconnectTimer.Enabled = true;
			Status = ConnectionStatus.CONNECTING;
		}
		if (statusChanged != null)
		{
			statusChanged(this, Status);
		}
	}

	private void OnSocketError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
	{
		// Errors are only logged; reconnecting is left to the Closed handler.
		AppendLog(StringTable.ye(-473073854) + e.Exception.Message);
	}

	public async Task Connect()
	{
		Status = ConnectionStatus.CONNECTING;
		// Only the QUOTE session opens a socket; for any other session Connect just sets the
		// status to CONNECTING.
		if (Session == SessionQualifier.QUOTE)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(StringTable.ye(-473074070));
			foreach (Instrument instrument in Subscriptions)
			{
				// Two stream entries per instrument, each made of the lower-cased name plus a
				// suffix.
				builder.Append(instrument.Name.ToLower() + StringTable.ye(-473074107));
				builder.Append(instrument.Name.ToLower() + StringTable.ye(-473073889));
			}
			// Drops the last character of the built text, which is the end of the final suffix
			// appended in the loop.
			builder.Length--;
			string streams = builder.ToString();
			Status = ConnectionStatus.CONNECTING;
			// Handlers are detached before closing, so the old socket's Closed event cannot run
			// OnSocketClosed and arm a reconnect for the connection being replaced.
			if (socket != null)
			{
				socket.Opened -= OnSocketOpened;
				socket.Error -= OnSocketError;
				socket.Closed -= OnSocketClosed;
				socket.MessageReceived -= OnMessageReceived;
				socket.Close();
			}
			socket = new WebSocket(ServerUrl + streams, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
			socket.Opened += OnSocketOpened;
			socket.Error += OnSocketError;
			socket.Closed += OnSocketClosed;
			socket.MessageReceived += OnMessageReceived;
			try
			{
				// A failure thrown here is reported as BROKEN and arms the retry timer; success is
				// reported later through OnSocketOpened.
				socket.Open();
			}
			catch (Exception ex)
			{
				AppendLog(StringTable.ye(-473074123) + ex.Message);
				Status = ConnectionStatus.BROKEN;
				if (statusChanged != null)
				{
					statusChanged(this, Status);
				}
				reconnectTimer.Enabled = true;
			}
		}
	}

	public async Task Disconnect()
	{
		// Set first, so that OnSocketClosed, when raised by Close, sees DISCONNECTED and does not
		// start reconnecting.
		Status = ConnectionStatus.DISCONNECTED;
		reconnectTimer.Enabled = false;
		if (socket != null)
		{
			socket.Close();
		}
		AppendLog(StringTable.ye(-473074155));
	}

	public void OnTraceText(string text)
	{
	}

	public void OnNoticeText(string text)
	{
	}

	#region ClientBase
	/// <summary>
	/// The explicit ClientBase members only forward to the public ones, so both views share the
	/// same state and callback lists.
	/// </summary>
	SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

	string ClientBase.Url { get { return ServerUrl; } set { ServerUrl = value; } }

	ItemList ClientBase.Instruments { get { return Subscriptions; } set { Subscriptions = value; } }

	void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { AddQuoteUpdatedHandler(handler); }

	void ClientBase.AddInstrumentHandler(QuoteHandler handler) { AddInstrumentUpdatedHandler(handler); }

	void ClientBase.AddStatusHandler(StatusChangedHandler handler) { AddStatusChangedHandler(handler); }

	Task ClientBase.ConnectAsync() { return Connect(); }

	Task ClientBase.DisconnectAsync() { return Disconnect(); }
	#endregion
}
