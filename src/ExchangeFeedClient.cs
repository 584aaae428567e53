/*
 * Keeps a live market-data feed over a WebSocket and turns its JSON messages into per-instrument
 * order books, best quotes and trade callbacks. Connect builds a socket whose Opened,
 * MessageReceived, Closed and Error events drive the rest: opening resubscribes every instrument,
 * messages rebuild or patch each Instrument's bidBook, and closing or a failed open starts a
 * five-second timer that keeps calling Connect until a socket opens. Status moves through
 * CONNECTING, CONNECTED, BROKEN and DISCONNECTED; Disconnect sets DISCONNECTED first, so the close
 * that follows does not reconnect. Instruments must be assigned before connecting, since the
 * socket handlers iterate it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using WebSocket4Net;

internal sealed class ExchangeFeedClient : ClientBase
{
	/// <summary>
	/// Chaining to this() runs Initialize first, so the timer and default Url exist before the
	/// credentials are stored.
	/// </summary>
	public ExchangeFeedClient(FXCommonObjects.SessionQualifier qualifier, string apiKey, string apiSecret) : this()
	{
		this.qualifier = qualifier;
		this.ApiKey = apiKey;
		this.ApiSecret = apiSecret;
	}

	public ExchangeFeedClient()
	{
		this.syncRoot = new object();
		this.TradeReceived = null;
		this.QuoteUpdated = null;
		this.OrderUpdated = null;
		this.StatusChanged = null;
		this.reconnectTimer = null;
		this.Initialize();
	}

	public string Url { get; set; }

	public string ApiKey { get; set; }

	public string ApiSecret { get; set; }

	public string Account { get; set; }

	public int Index { get; set; }

	public double Commission { get; set; }

	public string GetLabel()
	{
		return this.label;
	}

	public void SetLabel(string value)
	{
		this.label = value;
	}

	public FXCommonObjects.ConnectionStatus Status { get; set; }

	public ItemList Instruments { get; set; }

	public List<string> Log { get; set; }

	public event QuoteHandler2 TradeReceived;

	public event QuoteHandler QuoteUpdated;

	public event OrderUpdatedHandler OrderUpdated;

	public event StatusChangedHandler StatusChanged;

	/// <summary>
	/// Creates the reconnect timer disabled, with AutoReset on, so once enabled it fires every 5000
	/// ms until OnOpened or Disconnect turns it off.
	/// </summary>
	public void Initialize()
	{
		this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		this.reconnectTimer = new System.Timers.Timer(5000.0);
		this.reconnectTimer.AutoReset = true;
		this.reconnectTimer.Elapsed += this.OnReconnectTimerElapsed;
		this.reconnectTimer.Enabled = false;
		this.SetDefaultUrl();
	}

	public void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
	{
		this.Connect();
	}

	/// <summary>
	/// Newest entries go to index 0; any exception, such as a null Log, is swallowed so logging
	/// never breaks a socket handler.
	/// </summary>
	public void AddLog(string message)
	{
		string str = DateTime.Now.ToString(StringTable.ye(-473074164));
		try
		{
			this.Log.Insert(0, str + StringTable.ye(-473043713) + message);
		}
		catch (Exception)
		{
		}
	}

	private void SetDefaultUrl()
	{
		this.Url = StringTable.ye(-473078413);
	}

	/// <summary>
	/// Stops the reconnect timer, reports CONNECTED, then resubscribes every instrument; this is
	/// how subscriptions come back after a reconnect.
	/// </summary>
	private void OnOpened(object sender, EventArgs e)
	{
		this.AddLog(StringTable.ye(-473073983));
		this.reconnectTimer.Enabled = false;
		this.Status = FXCommonObjects.ConnectionStatus.CONNECTED;
		if (this.StatusChanged != null)
		{
			this.StatusChanged(this, this.Status);
		}
		foreach (Instrument instrument in this.Instruments)
		{
			this.Subscribe(instrument.Name);
		}
	}

	/// <summary>
	/// The JSON parse sits outside the try, so a malformed message throws out of the handler. Both
	/// routing fields must be present and the symbol must match an instrument, or the message is
	/// dropped.
	/// </summary>
	private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
	{
		JsonObject jsonObject = (JsonObject)JsonConvert.Import(e.Message);
		string text = string.Empty;
		string symbol = string.Empty;
		if (!(jsonObject[StringTable.ye(-473074210)] == null || jsonObject[StringTable.ye(-473047970)] == null))
		{
			text = jsonObject[StringTable.ye(-473074210)].ToString();
			symbol = jsonObject[StringTable.ye(-473047970)].ToString();
			Instrument instrument = this.Instruments.FirstOrDefault((Instrument item) => item.Name == symbol);
			if (instrument != null)
			{
				try
				{
					if (text == StringTable.ye(-473076056))
					{
						// Prior best bid, ask and sizes are saved so the change check further down
						// can tell whether to raise QuoteUpdated.
						string text3 = jsonObject[StringTable.ye(-473048767)].ToString();
						double bidPrice = instrument.bidPrice;
						double askPrice = instrument.askPrice;
						double askSize = instrument.askSize;
						double bidSize = instrument.bidSize;
						// Rebuilds both sides from scratch: each row is [price, size], stored as a
						// Point2D tagged with its row index, and row 0 is taken as the best level.
						if (text3 == StringTable.ye(-473074774))
						{
							JsonObject jsonObject2 = (JsonObject)jsonObject[StringTable.ye(-473046322)];
							JsonArray jsonArray = jsonObject2[StringTable.ye(-473046536)] as JsonArray;
							JsonArray jsonArray2 = jsonObject2[StringTable.ye(-473046539)] as JsonArray;
							instrument.bidBook.Bids.Clear();
							instrument.bidBook.Asks.Clear();
							for (int i = 0; i < jsonArray.Count; i++)
							{
								JsonArray jsonArray3 = (JsonArray)jsonArray[i];
								JsonNumber jsonNumber = (JsonNumber)jsonArray3[0];
								double num5 = jsonNumber.ToDouble();
								jsonNumber = (JsonNumber)jsonArray3[1];
								Point2D point = new Point2D(num5, jsonNumber.ToDouble(), i.ToString());
								instrument.bidBook.Bids.Add(point);
								if (i == 0)
								{
									instrument.bidPrice = point.X;
									instrument.bidSize = point.Y;
								}
							}
							for (int j = 0; j < jsonArray2.Count; j++)
							{
								JsonArray jsonArray4 = (JsonArray)jsonArray2[j];
								JsonNumber jsonNumber = (JsonNumber)jsonArray4[0];
								double num12 = jsonNumber.ToDouble();
								jsonNumber = (JsonNumber)jsonArray4[1];
								Point2D point2 = new Point2D(num12, jsonNumber.ToDouble(), j.ToString());
								instrument.bidBook.Asks.Add(point2);
								if (j == 0)
								{
									instrument.askPrice = point2.X;
									instrument.askSize = point2.Y;
								}
							}
						}
						// Patches the book one level at a time through ApplyUpdate, side 0 for
						// bids and 1 for asks, then reads the best levels back from the book.
						if (text3 == StringTable.ye(-473074788))
						{
							JsonObject jsonObject3 = (JsonObject)jsonObject[StringTable.ye(-473046322)];
							JsonArray jsonArray5 = jsonObject3[StringTable.ye(-473046536)] as JsonArray;
							JsonArray jsonArray6 = jsonObject3[StringTable.ye(-473046539)] as JsonArray;
							// The action is reset to 1 for each level; a zero size sets it to 2 and a
							// price not yet in that side of the book sets it to 0.
							int action = 1;
							for (int k = 0; k < jsonArray5.Count; k++)
							{
								action = 1;
								JsonArray jsonArray7 = (JsonArray)jsonArray5[k];
								double levelPrice = ((JsonNumber)jsonArray7[0]).ToDouble();
								double num14 = ((JsonNumber)jsonArray7[1]).ToDouble();
								// The missing-price check runs after this, so a zero size for a
								// price not in the book ends with action 0.
								if (num14 == 0.0)
								{
									action = 2;
								}
								if (!instrument.bidBook.Bids.Exists((Point2D point) => point.X == levelPrice))
								{
									action = 0;
								}
								instrument.bidBook.ApplyUpdate(0, string.Empty, num14, levelPrice, action, false);
							}
							for (int l = 0; l < jsonArray6.Count; l++)
							{
								action = 1;
								JsonArray jsonArray8 = (JsonArray)jsonArray6[l];
								double levelPrice = ((JsonNumber)jsonArray8[0]).ToDouble();
								double num15 = ((JsonNumber)jsonArray8[1]).ToDouble();
								if (num15 == 0.0)
								{
									action = 2;
								}
								if (!instrument.bidBook.Asks.Exists((Point2D point) => point.X == levelPrice))
								{
									action = 0;
								}
								instrument.bidBook.ApplyUpdate(1, string.Empty, num15, levelPrice, action, false);
							}
							instrument.bidBook.BestBid(out instrument.bidPrice, out instrument.bidSize);
							instrument.bidBook.BestAsk(out instrument.askPrice, out instrument.askSize);
						}
						// Fires only if some value moved by more than 1e-6; for example a bid
						// going from 1.2345 to 1.2346 differs by 1e-4 and raises QuoteUpdated,
						// while an identical rebuild raises nothing.
						if (Math.Abs(instrument.bidPrice - bidPrice) > 1E-06 || Math.Abs(instrument.askPrice - askPrice) > 1E-06 || Math.Abs(instrument.askSize - askSize) > 1E-06 || Math.Abs(instrument.bidSize - bidSize) > 1E-06)
						{
							instrument.bidTime = DateTime.Now;
							instrument.askTime = DateTime.Now;
							if (this.QuoteUpdated != null)
							{
								this.QuoteUpdated(this, instrument);
							}
						}
					}
					// Each element of the payload array yields one TradeReceived call; a field
					// that fails to parse is passed as 0.
					if (text == StringTable.ye(-473043555))
					{
						JsonArray jsonArray9 = (JsonArray)jsonObject[StringTable.ye(-473046322)];
						if (jsonArray9 == null)
						{
							return;
						}
						for (int m = 0; m < jsonArray9.Length; m++)
						{
							JsonObject jsonObject4 = (JsonObject)jsonArray9[m];
							double num16;
							double.TryParse(jsonObject4[StringTable.ye(-473043827)].ToString(), out num16);
							double num17;
							double.TryParse(jsonObject4[StringTable.ye(-473056219)].ToString(), out num17);
							if (this.TradeReceived != null)
							{
								this.TradeReceived(this, instrument.Name, num16, num17);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Only the stack trace is logged, not the exception message.
					this.AddLog(StringTable.ye(-473073802) + ex.StackTrace);
				}
			}
		}
	}

	/// <summary>
	/// Books are emptied so stale levels are never shown. Unless Disconnect set DISCONNECTED,
	/// status passes BROKEN and ends at CONNECTING with the timer running, and listeners see only
	/// CONNECTING.
	/// </summary>
	private void OnClosed(object sender, EventArgs e)
	{
		foreach (Instrument instrument in this.Instruments)
		{
			instrument.description = string.Empty;
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		this.AddLog(StringTable.ye(-473073834));
		this.reconnectTimer.Enabled = false;
		if (this.Status != FXCommonObjects.ConnectionStatus.DISCONNECTED)
		{
			this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
			this.reconnectTimer.Enabled = true;
			this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
		}
		if (this.StatusChanged != null)
		{
			this.StatusChanged(this, this.Status);
		}
	}

	/// <summary>
	/// Clears books and logs but leaves status and the timer alone; reconnecting relies on a Closed
	/// event.
	/// </summary>
	private void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
	{
		foreach (Instrument instrument in this.Instruments)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
		}
		this.AddLog(StringTable.ye(-473073854) + e.Exception.Message);
	}

	/// <summary>
	/// The body has no await, so it runs synchronously. The old socket's handlers are removed
	/// before Close so its closing cannot trigger this instance's OnClosed and start a reconnect.
	/// </summary>
	public async Task Connect()
	{
		this.Status = FXCommonObjects.ConnectionStatus.CONNECTING;
		// Each instance has its own socket; the previous one is unhooked and closed first.
		if (this.socket != null)
		{
			this.socket.Opened -= this.OnOpened;
			this.socket.Error -= this.OnError;
			this.socket.Closed -= this.OnClosed;
			this.socket.MessageReceived -= this.OnMessageReceived;
			this.socket.Close();
		}
		// The socket is built from Url alone with TLS 1.0 to 1.2 allowed; the other arguments are
		// empty or null.
		this.socket = new WebSocket(this.Url, string.Empty, null, null, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, 0);
		this.socket.Opened += this.OnOpened;
		this.socket.Error += this.OnError;
		this.socket.Closed += this.OnClosed;
		this.socket.MessageReceived += this.OnMessageReceived;
		try
		{
			this.socket.Open();
		}
		catch (Exception ex)
		{
			// A failed Open reports BROKEN and starts the timer, which retries every five seconds.
			this.AddLog(StringTable.ye(-473074123) + ex.Message);
			this.Status = FXCommonObjects.ConnectionStatus.BROKEN;
			if (this.StatusChanged != null)
			{
				this.StatusChanged(this, this.Status);
			}
			this.reconnectTimer.Enabled = true;
		}
	}

	/// <summary>
	/// DISCONNECTED is set before Close so that OnClosed, seeing that status, does not restart the
	/// timer.
	/// </summary>
	public async Task Disconnect()
	{
		this.Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		this.reconnectTimer.Enabled = false;
		if (this.socket != null)
		{
			this.socket.Close();
		}
		this.AddLog(StringTable.ye(-473074155));
	}

	/// <summary>
	/// Exact, case-sensitive name match; returns null when nothing matches or when iterating
	/// throws, for example with a null Instruments.
	/// </summary>
	public Instrument FindInstrument(string symbol)
	{
		try
		{
			foreach (Instrument instrument in this.Instruments)
			{
				if (instrument.Name == symbol)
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
	/// The book is cleared before the requests go out so old levels do not mix with the next
	/// rebuild. Two messages are sent, each a StringTable prefix, the instrument name and a shared
	/// suffix.
	/// </summary>
	public void Subscribe(string symbol)
	{
		Instrument instrument = this.FindInstrument(symbol);
		if (instrument != null)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
			string text = string.Empty;
			text = StringTable.ye(-473078421) + instrument.Name + StringTable.ye(-473049625);
			// Send is called on the socket with no state check, so this needs an open
			// connection.
			this.socket.Send(text);
			text = StringTable.ye(-473078495) + instrument.Name + StringTable.ye(-473049625);
			this.socket.Send(text);
		}
	}

	/// <summary>
	/// Mirrors Subscribe with different prefixes, and also needs an open socket.
	/// </summary>
	public void Unsubscribe(string symbol)
	{
		Instrument instrument = this.FindInstrument(symbol);
		if (instrument != null)
		{
			instrument.bidBook.Bids.Clear();
			instrument.bidBook.Asks.Clear();
			string text = string.Empty;
			text = StringTable.ye(-473078280) + instrument.Name + StringTable.ye(-473049625);
			this.socket.Send(text);
			text = StringTable.ye(-473078340) + instrument.Name + StringTable.ye(-473049625);
			this.socket.Send(text);
		}
	}

	public object syncRoot;

	/// <summary>
	/// Read and written through ClientBase.Session.
	/// </summary>
	public FXCommonObjects.SessionQualifier qualifier;

	private string label;

	/// <summary>
	/// Enabled by OnClosed or a failed Open, disabled by OnOpened, OnClosed and Disconnect.
	/// </summary>
	private System.Timers.Timer reconnectTimer;

	/// <summary>
	/// Replaced on each Connect; null until the first one, so Subscribe and Unsubscribe fail before
	/// any Connect.
	/// </summary>
	private WebSocket socket;

	#region ClientBase
	/// <summary>
	/// Explicit interface members: AddQuoteHandler wires TradeReceived, AddInstrumentHandler wires
	/// QuoteUpdated, and the async methods forward to Connect and Disconnect.
	/// </summary>
	FXCommonObjects.SessionQualifier ClientBase.Session { get { return this.qualifier; } set { this.qualifier = value; } }
	void ClientBase.AddQuoteHandler(QuoteHandler2 handler) { this.TradeReceived += handler; }
	void ClientBase.AddInstrumentHandler(QuoteHandler handler) { this.QuoteUpdated += handler; }
	void ClientBase.AddStatusHandler(StatusChangedHandler handler) { this.StatusChanged += handler; }
	Task ClientBase.ConnectAsync() { return this.Connect(); }
	Task ClientBase.DisconnectAsync() { return this.Disconnect(); }
	#endregion
}
