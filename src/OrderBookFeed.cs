/*
 * Keeps live order books and trade ticks for the instruments in Instruments over a socket feed,
 * seeded by one HTTP snapshot per instrument. ConnectAsync replaces any earlier socket and
 * connects. On success it subscribes. On failure it enables a 10-second timer that calls
 * ConnectAsync again. SubscribeAsync registers the message handlers, loads each snapshot, then
 * subscribes to one fixed channel plus two channels per instrument. Book messages update levels
 * and raise BookChanged only when the top of book moves, and trade messages raise TickReceived
 * once per trade. A socket drop clears every book and restarts the timer, unless DisconnectAsync
 * was called first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using Jayrock.Json;
using System.Timers;
using System.Security.Cryptography;
using CryptoWebSocketAPI;

internal sealed class OrderBookFeed : ClientBase
{
	public object SyncRoot;

	public FXCommonObjects.SessionQualifier Session;

	private string accountName;

	private Timer reconnectTimer;

	private SocketClient activeSocket;

	/// <summary>
	/// Chains to the parameterless constructor, so the timer and default endpoint exist before the
	/// credentials are set.
	/// </summary>
	public OrderBookFeed(FXCommonObjects.SessionQualifier session, string apiKey, string apiSecret)
		: this()
	{
		Session = session;
		ApiKey = apiKey;
		ApiSecret = apiSecret;
	}

	public OrderBookFeed()
	{
		SyncRoot = new object();
		TickReceived = null;
		BookChanged = null;
		StatusMessage = null;
		ConnectionStatusChanged = null;
		reconnectTimer = null;
		Initialize();
	}

	public string Endpoint { get; set; }

	public string ApiKey { get; set; }

	public string ApiSecret { get; set; }

	public string Passphrase { get; set; }

	public int RetryCount { get; set; }

	public double BackoffSeconds { get; set; }

	public FXCommonObjects.ConnectionStatus Status { get; set; }

	public string GetAccountName()
	{
		return accountName;
	}

	public void SetAccountName(string name)
	{
		accountName = name;
	}

	public ItemList Instruments { get; set; }

	public List<string> Log { get; set; }

	public event QuoteHandler2 TickReceived;

	public event QuoteHandler BookChanged;

	public event OrderUpdatedHandler StatusMessage;

	public event StatusChangedHandler ConnectionStatusChanged;

	public void Initialize()
	{
		Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		// The interval is in milliseconds, so the timer fires every 10 seconds. AutoReset keeps it
		// firing while it is enabled, and it starts disabled.
		reconnectTimer = new Timer(10000.0);
		reconnectTimer.AutoReset = true;
		reconnectTimer.Elapsed += OnReconnectTimerElapsed;
		reconnectTimer.Enabled = false;
		SetDefaultEndpoint();
	}

	public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
	{
		// ConnectAsync is not awaited, so the handler returns at once. Each tick starts a fresh
		// attempt that replaces activeSocket.
		ConnectAsync();
	}

	public void AppendLog(string message)
	{
		string timestamp = DateTime.Now.ToString(StringTable.ye(-473074164));
		try
		{
			// Newest entries go to index 0. A null Log throws and is swallowed, so the message is
			// dropped.
			Log.Insert(0, timestamp + StringTable.ye(-473043713) + message);
		}
		catch (Exception)
		{
		}
	}

	private void SetDefaultEndpoint()
	{
		Endpoint = StringTable.ye(-473075904);
	}

	private void LoadOrderBookSnapshot(string symbol)
	{
		Instrument instrument = Instruments.FirstOrDefault((Instrument p) => p.Name == symbol);
		if (instrument == null)
		{
			return;
		}
		// Both sides are cleared before the request, so a failed request leaves the book empty.
		instrument.bidBook.Bids.Clear();
		instrument.bidBook.Asks.Clear();
		// These ServicePointManager settings are process-wide and affect every later HTTP call in
		// the process.
		ServicePointManager.Expect100Continue = false;
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		string text = StringTable.ye(-473075948) + symbol + StringTable.ye(-473075718);
		Hashing.SendHttpRequest(text, string.Empty, null, StringTable.ye(-473043740), string.Empty, StringTable.ye(-473042057), out var response, out var statusCode, out var errorMessage, string.Empty);
		if (statusCode == HttpStatusCode.OK && response != StringTable.ye(-473043796))
		{
			JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(response);
			JsonArray asks = (JsonArray)jsonObject[StringTable.ye(-473057142)];
			// Walking from the last entry and inserting at 0 keeps feed order. For [a,b,c], i=2
			// gives [c], i=1 gives [b,c], and i=0 gives [a,b,c]. Each point is labelled with its
			// index in the response.
			for (int i = asks.Length - 1; i >= 0; i--)
			{
				JsonObject entry = (JsonObject)asks[i];
				Point2D value = new Point2D(double.Parse(entry[StringTable.ye(-473052005)].ToString()), double.Parse(entry[StringTable.ye(-473051992)].ToString()), i.ToString());
				instrument.bidBook.Asks.Insert(0, value);
			}
			// Asks are then re-sorted by X, the price, so after this the front entry is the lowest
			// ask, not necessarily the feed's first entry.
			instrument.bidBook.Asks.Sort((Point2D b, Point2D n) => b.X.CompareTo(n.X));
			JsonArray bids = (JsonArray)jsonObject[StringTable.ye(-473056912)];
			for (int j = bids.Length - 1; j >= 0; j--)
			{
				JsonObject entry2 = (JsonObject)bids[j];
				Point2D value2 = new Point2D(double.Parse(entry2[StringTable.ye(-473052005)].ToString()), double.Parse(entry2[StringTable.ye(-473051992)].ToString()), j.ToString());
				// Bids are not re-sorted, so Bids[0] is the first bid entry in the response.
				instrument.bidBook.Bids.Insert(0, value2);
			}
			// The top of book is read only when both sides came back non-empty, so a one-sided
			// snapshot keeps the previous quotes.
			if (instrument.bidBook.Asks.Count > 0 && instrument.bidBook.Bids.Count > 0)
			{
				instrument.askPrice = instrument.bidBook.Asks[0].X;
				instrument.askSize = instrument.bidBook.Asks[0].Y;
				instrument.bidPrice = instrument.bidBook.Bids[0].X;
				instrument.bidSize = instrument.bidBook.Bids[0].Y;
				instrument.bidTime = DateTime.Now;
				instrument.askTime = DateTime.Now;
				BookChanged?.Invoke(this, instrument);
			}
		}
		else
		{
			AppendLog(StringTable.ye(-473073790) + instrument.Name);
		}
	}

	private void HandleBookUpdate(string message)
	{
		try
		{
			// Any cast, parse or missing-key failure jumps to the catch, which skips the rest of
			// this message, including later matching instruments.
			JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(message);
			string symbol = jsonObject[StringTable.ye(-473075760)].ToString();
			// With 'as', a missing or non-array field gives null and that side is skipped.
			JsonArray firstLevels = jsonObject[StringTable.ye(-473075761)] as JsonArray;
			JsonArray secondLevels = jsonObject[StringTable.ye(-473075777)] as JsonArray;
			foreach (Instrument item in Instruments)
			{
				if (item.Name != symbol)
				{
					continue;
				}
				// The old top-of-book values are captured so the change test below can tell
				// whether listeners need an event.
				double oldBidPrice = item.bidPrice;
				double oldAskPrice = item.askPrice;
				double oldAskSize = item.askSize;
				double oldBidSize = item.bidSize;
				if (firstLevels != null)
				{
					for (int i = 0; i < firstLevels.Length; i++)
					{
						JsonObject entry = (JsonObject)firstLevels[i];
						Point2D level = new Point2D(double.Parse((string)entry[StringTable.ye(-473052005)]), double.Parse((string)entry[StringTable.ye(-473051992)]), i.ToString());
						// Levels from the first array go to UpdateLevel with side index 0 and the
						// instrument's tickSize. The second array below uses index 1.
						item.bidBook.UpdateLevel(level, 0, item.tickSize);
					}
				}
				if (secondLevels != null)
				{
					for (int j = 0; j < secondLevels.Length; j++)
					{
						JsonObject entry2 = (JsonObject)secondLevels[j];
						Point2D level2 = new Point2D(double.Parse((string)entry2[StringTable.ye(-473052005)]), double.Parse((string)entry2[StringTable.ye(-473051992)]), j.ToString());
						item.bidBook.UpdateLevel(level2, 1, item.tickSize);
					}
				}
				if (item.bidBook.Asks.Count > 0 && item.bidBook.Bids.Count > 0)
				{
					item.askPrice = item.bidBook.Asks[0].X;
					item.askSize = item.bidBook.Asks[0].Y;
					item.bidPrice = item.bidBook.Bids[0].X;
					item.bidSize = item.bidBook.Bids[0].Y;
					item.bidTime = DateTime.Now;
					item.askTime = DateTime.Now;
				}
				else
				{
					// When a side is empty, the previous top-of-book values stay in place and only
					// a log line is written.
					AppendLog(StringTable.ye(-473074612) + item.Name);
				}
				if (item.askPrice < item.bidPrice)
				{
					// Logs the negative spread. For ask 99.5 and bid 100, it logs -0.5.
					AppendLog(StringTable.ye(-473074631) + (item.askPrice - item.bidPrice) + StringTable.ye(-473074672) + item.Name + StringTable.ye(-473074676));
				}
				// Changes of 1e-06 or less raise no event. A bid moving from 100.0 to 100.0000005
				// changes by 5e-07 and stays silent.
				if (Math.Abs(item.bidPrice - oldBidPrice) > 1e-06 || Math.Abs(item.askPrice - oldAskPrice) > 1e-06 || Math.Abs(item.askSize - oldAskSize) > 1e-06 || Math.Abs(item.bidSize - oldBidSize) > 1e-06)
				{
					item.bidTime = DateTime.Now;
					item.askTime = DateTime.Now;
					BookChanged?.Invoke(this, item);
				}
			}
		}
		catch (Exception ex)
		{
			AppendLog(StringTable.ye(-473075598) + message);
			AppendLog(StringTable.ye(-473075629) + ex.StackTrace);
		}
	}

	private void HandleTradeMessage(string message)
	{
		try
		{
			JsonObject jsonObject = (JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(message);
			JsonArray trades = (JsonArray)jsonObject[StringTable.ye(-473075793)];
			string symbol = jsonObject[StringTable.ye(-473075760)].ToString();
			double price = 0.0;
			double size = 0.0;
			for (int i = 0; i < trades.Length; i++)
			{
				JsonObject trade = (JsonObject)trades[i];
				// If a parse fails, TryParse sets the value to 0, and the tick is still raised
				// with 0.
				double.TryParse(trade[StringTable.ye(-473052005)].ToString(), out price);
				double.TryParse(trade[StringTable.ye(-473051992)].ToString(), out size);
				TickReceived?.Invoke(this, symbol, price, size);
			}
		}
		catch
		{
		}
	}

	public async Task ConnectAsync()
	{
		AppendLog(StringTable.ye(-473075974));
		// The status handler is detached before Disconnect, so closing the old socket does not
		// reach OnSocketStatusChanged and clear the books.
		if (activeSocket != null)
		{
			activeSocket.OnConnectionStatusChanged -= OnSocketStatusChanged;
			activeSocket.Disconnect();
		}
		// activeSocket is assigned before the await, so DisconnectAsync can reach a socket that is
		// still connecting.
		SocketClient socket = activeSocket = new SocketClient(Endpoint);
		socket.OnConnectionStatusChanged += OnSocketStatusChanged;
		AppendLog(StringTable.ye(-473076009));
		bool connected = await socket.Connect();
		if (connected)
		{
			AppendLog(StringTable.ye(-473076029));
			Status = FXCommonObjects.ConnectionStatus.CONNECTED;
			reconnectTimer.Enabled = false;
			if (ConnectionStatusChanged != null)
			{
				ConnectionStatusChanged(this, Status);
			}
		}
		else
		{
			AppendLog(StringTable.ye(-473076045));
			Status = FXCommonObjects.ConnectionStatus.BROKEN;
			if (ConnectionStatusChanged != null)
			{
				ConnectionStatusChanged(this, Status);
			}
			// The timer is enabled only on failure, and the method returns without subscribing.
			reconnectTimer.Enabled = true;
			return;
		}
		await SubscribeAsync(socket);
	}

	private void OnSocketStatusChanged(object sender, FXCommonObjects.ConnectionStatus status)
	{
		// Acts only when the socket reports DISCONNECTED while the feed's own Status is something
		// else.
		if (Status != FXCommonObjects.ConnectionStatus.DISCONNECTED && status == FXCommonObjects.ConnectionStatus.DISCONNECTED)
		{
			foreach (Instrument item in Instruments)
			{
				item.bidBook.Bids.Clear();
				item.bidBook.Asks.Clear();
			}
			AppendLog(StringTable.ye(-473073834));
			reconnectTimer.Enabled = false;
			if (Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
			{
				Status = FXCommonObjects.ConnectionStatus.BROKEN;
				reconnectTimer.Enabled = true;
				// The feed ends in CONNECTING with the timer running, so listeners receive
				// CONNECTING and the next tick calls ConnectAsync.
				Status = FXCommonObjects.ConnectionStatus.CONNECTING;
			}
			ConnectionStatusChanged?.Invoke(this, Status);
		}
	}

	/// <summary>
	/// No await runs inside, so this completes synchronously. Stopping the timer prevents further
	/// reconnects.
	/// </summary>
	public async Task DisconnectAsync()
	{
		AppendLog(StringTable.ye(-473074155));
		// activeSocket holds the socket of this feed's latest ConnectAsync.
		if (activeSocket != null)
		{
			activeSocket.Disconnect();
		}
		Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		reconnectTimer.Enabled = false;
	}

	private async Task SubscribeAsync(SocketClient socket)
	{
		socket.SetHeartbeatHandler(delegate
		{
		});
		// Handlers are registered before Subscribe so that messages arriving right after
		// subscription are routed.
		socket.AddMessageHandler<object>(StringTable.ye(-473074734), OnTradeMessage);
		socket.AddMessageHandler<object>(StringTable.ye(-473076056), OnBookMessage);
		List<string> channels = new List<string>();
		channels.Add(StringTable.ye(-473076072));
		foreach (Instrument instrument in Instruments)
		{
			// Each instrument adds two channels after the fixed one, so two instruments give five
			// channels.
			channels.Add(StringTable.ye(-473076088) + instrument.Name);
			channels.Add(StringTable.ye(-473075843) + instrument.Name + StringTable.ye(-473075862));
			// Each snapshot is fetched synchronously here, before the subscription request is
			// sent.
			LoadOrderBookSnapshot(instrument.Name);
		}
		string[] channelArray = channels.ToArray();
		List<StatusHolder> results = await socket.Subscribe(channelArray);
		for (int i = 0; i < channelArray.Length; i++)
		{
			// results[i] is matched to channelArray[i] by position. On success the channel is
			// logged with a fixed suffix. Otherwise it is logged with the separator and the result
			// text.
			AppendLog(results[i].GetFlag() ? (channelArray[i] + StringTable.ye(-473075888)) : (channelArray[i] + StringTable.ye(-473043713) + results[i].GetText()));
		}
	}

	public void OnPingMessage(string message)
	{
	}

	public void OnCloseMessage(string message)
	{
	}

	private void OnTradeMessage(string message)
	{
		HandleTradeMessage(message.ToString());
	}

	private void OnBookMessage(string message)
	{
		HandleBookUpdate(message.ToString());
	}

	#region ClientBase
	/// <summary>
	/// The explicit ClientBase members forward to this class's own members. Url maps to Endpoint.
	/// </summary>
	FXCommonObjects.SessionQualifier ClientBase.Session { get { return Session; } set { Session = value; } }

	string ClientBase.Url { get { return Endpoint; } set { Endpoint = value; } }

	/// <summary>
	/// Handlers added here are raised once per trade in HandleTradeMessage.
	/// </summary>
	void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { TickReceived += handler; }

	/// <summary>
	/// Handlers added here receive the updated Instrument when its top of book changes.
	/// </summary>
	void ClientBase.AddInstrumentHandler(QuoteHandler handler) { BookChanged += handler; }

	void ClientBase.AddStatusHandler(StatusChangedHandler handler) { ConnectionStatusChanged += handler; }
	#endregion
}
