using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using WebSocket4Net;

/// <summary>
/// Streams quotes over a WebSocket. Subscribe stores per-instrument stream keys in description and
/// comment, and OnMessageReceived uses those keys to route incoming JSON into each instrument's
/// book and top-of-book fields and raise priceChanged or bookChanged. A five-second timer retries
/// ConnectAsync after failed opens or unrequested closes.
/// </summary>
internal sealed class QuoteSocketClient : ClientBase
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string url;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string clientName;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string account;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string password;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int reconnectDelay;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double heartbeatSeconds;

	public object syncRoot;

	public SessionQualifier Session;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private ConnectionStatus status;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string lastError;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private ItemList instruments;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<string> logEntries;

	private event QuoteHandler2 priceChanged;

	private event QuoteHandler bookChanged;

	private event OrderUpdatedHandler orderStatusChanged;

	private event StatusChangedHandler statusChanged;

	private Timer reconnectTimer;

	private WebSocket socket;

	/// <summary>
	/// Chains to the parameterless constructor first, so syncRoot, the timer and the default Url
	/// exist before the session and names are stored.
	/// </summary>
	public QuoteSocketClient(SessionQualifier session, string name, string accountName)
		: this()
	{
		Session = session;
		ClientName = name;
		Account = accountName;
	}

	public QuoteSocketClient()
	{
		syncRoot = new object();
		priceChanged = null;
		bookChanged = null;
		orderStatusChanged = null;
		statusChanged = null;
		reconnectTimer = null;
		Initialize();
	}

	public string Url
	{
		get
		{
			return url;
		}
		set
		{
			url = value;
		}
	}

	public string ClientName
	{
		get
		{
			return clientName;
		}
		set
		{
			clientName = value;
		}
	}

	public string Account
	{
		get
		{
			return account;
		}
		set
		{
			account = value;
		}
	}

	public string Password
	{
		get
		{
			return password;
		}
		set
		{
			password = value;
		}
	}

	public int ReconnectDelay
	{
		get
		{
			return reconnectDelay;
		}
		set
		{
			reconnectDelay = value;
		}
	}

	public double HeartbeatSeconds
	{
		get
		{
			return heartbeatSeconds;
		}
		set
		{
			heartbeatSeconds = value;
		}
	}

	public ConnectionStatus Status
	{
		get
		{
			return status;
		}
		set
		{
			status = value;
		}
	}

	/// <summary>
	/// A method pair rather than a property; the shown code reads and writes lastError only through
	/// these two overloads.
	/// </summary>
	public string LastError()
	{
		return lastError;
	}

	public void LastError(string error)
	{
		lastError = error;
	}

	public ItemList Instruments
	{
		get
		{
			return instruments;
		}
		set
		{
			instruments = value;
		}
	}

	public List<string> LogEntries
	{
		get
		{
			return logEntries;
		}
		set
		{
			logEntries = value;
		}
	}

	public void AddPriceChanged(QuoteHandler2 handler)
	{
		priceChanged += handler;
	}

	public void RemovePriceChanged(QuoteHandler2 handler)
	{
		priceChanged -= handler;
	}

	public void AddBookChanged(QuoteHandler handler)
	{
		bookChanged += handler;
	}

	public void RemoveBookChanged(QuoteHandler handler)
	{
		bookChanged -= handler;
	}

	public void AddStatusChanged(OrderUpdatedHandler handler)
	{
		orderStatusChanged += handler;
	}

	public void RemoveStatusChanged(OrderUpdatedHandler handler)
	{
		orderStatusChanged -= handler;
	}

	public void AddConnectionChanged(StatusChangedHandler handler)
	{
		statusChanged += handler;
	}

	public void RemoveConnectionChanged(StatusChangedHandler handler)
	{
		statusChanged -= handler;
	}

	public void Initialize()
	{
		Status = ConnectionStatus.DISCONNECTED;
		// With 5000 ms and AutoReset, ConnectAsync is retried every five seconds while the timer
		// is enabled; OnOpened and DisconnectAsync are the places that stop it.
		reconnectTimer = new Timer(5000.0);
		reconnectTimer.AutoReset = true;
		reconnectTimer.Elapsed += OnReconnectTimer;
		// The timer starts off; the failure path in ConnectAsync and OnClosed turn it on.
		reconnectTimer.Enabled = false;
		SetDefaultUrl();
	}

	public void OnReconnectTimer(object sender, ElapsedEventArgs e)
	{
		// Runs on a timer thread, and the returned task is not awaited.
		ConnectAsync();
	}

	public void Log(string message)
	{
		try
		{
			string timestamp = DateTime.Now.ToString(StringTable.ye(-473074164));
			// The newest entry goes to index 0. Any exception, such as LogEntries not yet
			// assigned, is swallowed and the message is lost.
			LogEntries.Insert(0, timestamp + StringTable.ye(-473043713) + message);
		}
		catch (Exception)
		{
		}
	}

	private void SetDefaultUrl()
	{
		Url = StringTable.ye(-473075541);
	}

	private void OnOpened(object sender, EventArgs e)
	{
		Log(StringTable.ye(-473073983));
		// Stopping the timer here ends the retry loop once a connection succeeds.
		reconnectTimer.Enabled = false;
		Status = ConnectionStatus.CONNECTED;
		if (statusChanged != null)
		{
			statusChanged(this, Status);
		}
		// Resends subscriptions for every instrument on each open, so streams come back after an
		// automatic reconnect; Instruments must be assigned before the socket opens.
		for (int i = 0; i < Instruments.Count; i++)
		{
			Instrument instrument = Instruments[i];
			Subscribe(instrument.Name);
		}
	}

	private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
	{
		try
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(e.Message);
			// Messages without the type field are dropped. The checks below are separate ifs on
			// that one value, and the first four only write to the log.
			if (jsonObject[StringTable.ye(-473074179)] == null)
			{
				return;
			}
			string text = jsonObject[StringTable.ye(-473074179)].ToString();
			if (text == StringTable.ye(-473075569))
			{
				Log(StringTable.ye(-473075348));
			}
			if (text == StringTable.ye(-473075384))
			{
				string text2 = jsonObject[StringTable.ye(-473074210)].ToString();
				Log(StringTable.ye(-473075415) + text2);
			}
			if (text == StringTable.ye(-473075445))
			{
				string text3 = jsonObject[StringTable.ye(-473074210)].ToString();
				Log(StringTable.ye(-473075220) + text3);
			}
			if (text == StringTable.ye(-473075273))
			{
				JsonObject jsonObject2 = jsonObject[StringTable.ye(-473046322)] as JsonObject;
				string text4 = jsonObject2[StringTable.ye(-473052662)].ToString();
				if (text4.IndexOf(StringTable.ye(-473075289)) < 0)
				{
					Log(StringTable.ye(-473075297) + text4);
				}
			}
			if (text == StringTable.ye(-473074734))
			{
				try
				{
					string symbol = jsonObject[StringTable.ye(-473074210)].ToString();
					JsonObject jsonObject3 = (JsonObject)jsonObject[StringTable.ye(-473046322)];
					double result = 0.0;
					double result2 = 0.0;
					// Quote messages are matched by comment, one of the keys Subscribe stored. If
					// no instrument matches, arg is null, reading arg.Name throws, and the empty
					// catch drops the message without an event.
					Instrument arg = Instruments.FirstOrDefault(instrument => instrument.comment == symbol);
					// TryParse leaves 0 when a field fails to parse, so a bad field reaches
					// listeners as 0 instead of stopping the handler.
					double.TryParse(jsonObject3[StringTable.ye(-473043827)].ToString(), out result);
					double.TryParse(jsonObject3[StringTable.ye(-473043599)].ToString(), out result2);
					priceChanged?.Invoke(this, arg.Name, result, result2);
				}
				catch
				{
				}
				return;
			}
			if (text == StringTable.ye(-473046322))
			{
				string s2 = jsonObject[StringTable.ye(-473074210)].ToString();
				// Book messages are matched by description, the other key Subscribe stored.
				// OnClosed blanks description, so book messages stop applying until the instrument
				// is subscribed again.
				foreach (Instrument item in Instruments)
				{
					if (item.description != s2)
					{
						continue;
					}
					// The previous top-of-book values are saved so the change check below can
					// compare against them.
					double bidPrice = item.bidPrice;
					double askPrice = item.askPrice;
					double askSize = item.askSize;
					double bidSize = item.bidSize;
					// The data field holds a JSON string, not an object, so it is turned into text
					// and parsed a second time.
					string s3 = jsonObject[StringTable.ye(-473046322)].ToString();
					JsonObject jsonObject4 = (JsonObject)JsonConvert.Import(s3);
					JsonArray jsonArray = jsonObject4[StringTable.ye(-473046536)] as JsonArray;
					JsonArray jsonArray2 = jsonObject4[StringTable.ye(-473046539)] as JsonArray;
					// Both sides are rebuilt from scratch on each message; bidBook holds both the
					// bids and the asks.
					item.bidBook.Bids.Clear();
					item.bidBook.Asks.Clear();
					// Reads at most 20 levels per side; a message with fewer entries fills only
					// the levels it carries.
					for (int level = 0; level < 20 && level < jsonArray.Count; level++)
					{
						JsonArray jsonArray3 = (JsonArray)jsonArray[level];
						// Each level is a pair of strings, price then size: X is the price, Y is
						// the size, and the label is the level index. A non-numeric string makes
						// double.Parse throw, and the outer catch logs it.
						Point2D item2 = new Point2D(double.Parse((string)jsonArray3[0]), double.Parse((string)jsonArray3[1]), level.ToString());
						item.bidBook.Bids.Add(item2);
						if (level == 0)
						{
							item.bidPrice = item2.X;
							item.bidSize = item2.Y;
						}
					}
					for (int i = 0; i < 20 && i < jsonArray2.Count; i++)
					{
						JsonArray jsonArray4 = (JsonArray)jsonArray2[i];
						Point2D item3 = new Point2D(double.Parse((string)jsonArray4[0]), double.Parse((string)jsonArray4[1]), i.ToString());
						item.bidBook.Asks.Add(item3);
						if (i == 0)
						{
							item.askPrice = item3.X;
							item.askSize = item3.Y;
						}
					}
					// Fires only when a top-of-book value moves by more than 1E-06. For example, a
					// bid going from 1.10000 to 1.10001 differs by 1E-05 and fires, while an
					// identical snapshot does not. Changes in deeper levels alone raise no event.
					if (Math.Abs(item.bidPrice - bidPrice) > 1E-06 || Math.Abs(item.askPrice - askPrice) > 1E-06 || Math.Abs(item.askSize - askSize) > 1E-06 || Math.Abs(item.bidSize - bidSize) > 1E-06)
					{
						item.bidTime = DateTime.Now;
						item.askTime = DateTime.Now;
						bookChanged?.Invoke(this, item);
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Only the stack trace is logged, after a fixed prefix.
			Log(StringTable.ye(-473073802) + ex.StackTrace);
		}
	}

	private void OnClosed(object sender, EventArgs e)
	{
		foreach (Instrument item in Instruments)
		{
			// Blanking description stops book messages from matching this instrument until
			// Subscribe runs again.
			item.description = string.Empty;
			item.bidBook.Bids.Clear();
			item.bidBook.Asks.Clear();
		}
		Log(StringTable.ye(-473073834));
		reconnectTimer.Enabled = false;
		// DisconnectAsync sets DISCONNECTED before closing, so a requested close skips this block,
		// while any other close turns the timer on. BROKEN is overwritten at once, so listeners
		// are told CONNECTING.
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

	private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
	{
		// Only the books are cleared here; status and the timer are left to OnClosed.
		foreach (Instrument item in Instruments)
		{
			item.bidBook.Bids.Clear();
			item.bidBook.Asks.Clear();
		}
		Log(StringTable.ye(-473073854) + e.Exception.Message);
	}

	public async Task ConnectAsync()
	{
		Status = ConnectionStatus.CONNECTING;
		// Each instance owns its socket; a second ConnectAsync replaces the socket used by
		// Subscribe and Unsubscribe.
		if (socket != null)
		{
			// Detaching before Dispose keeps events from the old socket out of these handlers.
			socket.Opened -= OnOpened;
			socket.Error -= OnError;
			socket.Closed -= OnClosed;
			socket.MessageReceived -= OnMessageReceived;
			socket.Dispose();
		}
		// Allows TLS 1.0, 1.1 and 1.2.
		socket = new WebSocket(Url, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
		socket.Opened += OnOpened;
		socket.Error += OnError;
		socket.Closed += OnClosed;
		socket.MessageReceived += OnMessageReceived;
		try
		{
			// Success is reported later through OnOpened, not by this call returning.
			socket.Open();
		}
		catch (Exception ex)
		{
			// Handles only exceptions thrown by Open itself: status becomes BROKEN, listeners are
			// told, and the timer retries.
			Log(StringTable.ye(-473074123) + ex.Message);
			Status = ConnectionStatus.BROKEN;
			if (statusChanged != null)
			{
				statusChanged(this, Status);
			}
			reconnectTimer.Enabled = true;
		}
	}

	public async Task DisconnectAsync()
	{
		// Set before Close so OnClosed sees DISCONNECTED and does not restart the timer.
		Status = ConnectionStatus.DISCONNECTED;
		reconnectTimer.Enabled = false;
		if (socket != null)
		{
			socket.Close();
		}
		Log(StringTable.ye(-473074155));
	}

	/// <summary>
	/// A linear scan that returns the first instrument whose Name matches. It returns null when
	/// none matches or when enumeration throws, for instance with Instruments unset.
	/// </summary>
	public Instrument FindInstrument(string name)
	{
		try
		{
			foreach (Instrument item in Instruments)
			{
				if (item.Name == name)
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
	/// Sends two requests, each framing a key built from a prefix and the instrument name, and
	/// stores those keys in description and comment for routing in OnMessageReceived. It needs a
	/// socket from ConnectAsync, and unknown names are ignored.
	/// </summary>
	public void Subscribe(string name)
	{
		Instrument instrument = FindInstrument(name);
		if (instrument != null)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
			string text = StringTable.ye(-473075327) + instrument.Name;
			instrument.description = text;
			string msg = StringTable.ye(-473076097) + text + StringTable.ye(-473076149);
			socket.Send(msg);
			text = StringTable.ye(-473076175) + instrument.Name;
			instrument.comment = text;
			msg = StringTable.ye(-473076097) + text + StringTable.ye(-473076149);
			socket.Send(msg);
		}
	}

	public void Unsubscribe(string name)
	{
		Instrument instrument = FindInstrument(name);
		if (instrument != null)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
			// Sends the description key in the same framing that Subscribe uses.
			string msg = StringTable.ye(-473076097) + instrument.description + StringTable.ye(-473076149);
			socket.Send(msg);
		}
	}

	#region ClientBase

	/// <summary>
	/// The explicit ClientBase members forward to the public ones; AddStatusHandler feeds the
	/// connection-status event, not the order-status one.
	/// </summary>
	SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

	void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { AddPriceChanged(handler); }

	void ClientBase.AddInstrumentHandler(QuoteHandler handler) { AddBookChanged(handler); }

	void ClientBase.AddStatusHandler(StatusChangedHandler handler) { AddConnectionChanged(handler); }

	#endregion
}
/// <summary>
/// A depth snapshot payload whose properties bind to the short JSON names PS, CS, AO and BO through
/// Newtonsoft attributes; both order lists start as empty lists.
/// </summary>
public sealed class DepthSnapshot : SocketEnvelope
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int sessionCode;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string pairSymbol = string.Empty;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<CheckpointSettings> askOrders = new List<CheckpointSettings>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<CheckpointSettings> bidOrders = new List<CheckpointSettings>();

	[Newtonsoft.Json.JsonProperty("PS")]
	public string PairSymbol
	{
		get
		{
			return pairSymbol;
		}
		set
		{
			pairSymbol = value;
		}
	}

	[Newtonsoft.Json.JsonProperty("CS")]
	public int SessionCode
	{
		get
		{
			return sessionCode;
		}
		set
		{
			sessionCode = value;
		}
	}

	[Newtonsoft.Json.JsonProperty("AO")]
	public List<CheckpointSettings> AskOrders
	{
		get
		{
			return askOrders;
		}
		set
		{
			askOrders = value;
		}
	}

	[Newtonsoft.Json.JsonProperty("BO")]
	public List<CheckpointSettings> BidOrders
	{
		get
		{
			return bidOrders;
		}
		set
		{
			bidOrders = value;
		}
	}
}
/// <summary>
/// 32-bit FNV-1a. It starts from the offset basis 2166136261, then for each UTF-16 char XORs the
/// char in and multiplies by the prime 16777619, keeping the low 32 bits. Null yields 0, and an
/// empty string yields 2166136261 because the loop never runs.
/// </summary>
static class Fnv1aHasher
{
	internal static uint ComputeHash(string text)
	{
		uint result = 0u;
		if (text != null)
		{
			result = 2166136261u;
			int i = 0;
			int length = text.Length;
			while (i < length)
			{
				// XOR comes before the multiply, as FNV-1a requires. For "a" (0x61), 0x811C9DC5
				// XOR 0x61 is 0x811C9DA4, and multiplying wraps to 0xE40C292C in the default
				// unchecked context.
				result = (text[i] ^ result) * 16777619u;
				i++;
			}
		}
		return result;
	}
}
