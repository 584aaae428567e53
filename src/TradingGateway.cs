/*
 * Places, cancels and polls orders and reads balances over an exchange's REST API, parsing the
 * JSON replies with Jayrock. Every call goes through SendRequest, which reports the outcome as a
 * status code and a body string instead of throwing. Callers treat OK with a body other than
 * "Error" as success. PlaceOrder adds each accepted order to Orders, and CheckOrders polls each
 * tracked order, raising OrderUpdated on every change and dropping an order once it is canceled or
 * filled. Initialize must run first, because it creates the Orders and LogMessages lists that Log,
 * PlaceOrder and CheckOrders dereference.
 */
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

internal sealed class TradingGateway : GatewayBase
{
	/// <summary>
	/// Only RemoveOrderAt locks on this object in this class.
	/// </summary>
	public object SyncRoot = new object();
	/// <summary>
	/// Base for UnixSeconds, the Unix epoch.
	/// </summary>
	private DateTime epoch = new DateTime(1970, 1, 1);
	/// <summary>
	/// Overwritten with a fresh value on every read of UnixSeconds.
	/// </summary>
	private ulong unixSeconds;
	private string sessionKey;

	public SessionQualifier Session { get; set; }

	public string BaseUrl
	{
		get
		{
			// Read from Config on every get, with the literal as fallback; the setter discards
			// whatever is assigned.
			return Config.Address("TradingGateway.BaseUrl", "https://api.exchange.example");
		}
		set
		{
		}
	}

	public string ApiKey { get; set; }

	public string AccountId { get; set; }

	public string ClientId { get; set; }

	public int RetryCount { get; set; }

	public bool Enabled { get; set; }

	public int RequestIntervalMs { get; set; }

	public ConnectionStatus ConnectionState { get; set; }

	public ItemList Items { get; set; }

	public List<string> LogMessages { get; set; }

	/// <summary>
	/// Allows one occurrence per RequestIntervalMs window; built in Initialize and released by
	/// ReleaseResources.
	/// </summary>
	public RateGate RateGate;

	public List<Order> Orders { get; set; }

	public event QuoteHandler QuoteReceived;

	public event OrderUpdatedHandler OrderUpdated;

	public event StatusChangedHandler StatusChanged;

	public string GetSessionKey()
	{
		return this.sessionKey;
	}

	public void SetSessionKey(string value)
	{
		this.sessionKey = value;
	}

	public void Log(string message)
	{
		// Local time to the millisecond; entries are inserted at index 0, so the list runs newest
		// first, and this throws if LogMessages is still null.
		string s = DateTime.Now.ToString("HH:mm:ss.fff");
		this.LogMessages.Insert(0, s + ": " + message);
	}

	/// <summary>
	/// After releasing resources itself, this suppresses finalization so the finalizer does not run
	/// ReleaseResources a second time.
	/// </summary>
	public void Dispose8()
	{
		this.ReleaseResources(true);
		GC.SuppressFinalize(this);
	}

	protected void ReleaseResources(bool disposing)
	{
		// Only the explicit dispose path touches RateGate, since during finalization it may
		// already have been finalized; both paths drop the reference.
		if (disposing)
		{
			if (this.RateGate != null)
			{
				this.RateGate.Dispose();
			}
		}
		this.RateGate = null;
	}

	~TradingGateway()
	{
		this.ReleaseResources(false);
	}

	public string UnixSeconds
	{
		get
		{
			// The cast truncates fractional seconds, e.g. 90.7 s after the epoch yields "90".
			this.unixSeconds = (ulong)(DateTime.UtcNow - this.epoch).TotalSeconds;
			string result = this.unixSeconds.ToString();
			return result;
		}
		set
		{
		}
	}

	/// <summary>
	/// Existing Items and LogMessages are kept, but Orders is always replaced, so a second call
	/// forgets every tracked order. RequestIntervalMs is read once here, e.g. 500 gives a gate of
	/// one occurrence per 500 ms.
	/// </summary>
	public void Initialize()
	{
		this.ConnectionState = ConnectionStatus.DISCONNECTED;
		this.RateGate = new RateGate(1, TimeSpan.FromMilliseconds((double)this.RequestIntervalMs));
		if (this.Items == null)
		{
			this.Items = new ItemList();
		}
		if (this.LogMessages == null)
		{
			this.LogMessages = new List<string>();
		}
		this.Orders = new List<Order>();
	}

	public void RemoveOrderAt(int index)
	{
		// Any exception, including the one thrown for index -1 when IndexOf found nothing, is
		// swallowed, so a missing order makes this a no-op.
		lock (this.SyncRoot)
		{
			try
			{
				this.Orders.RemoveAt(index);
			}
			catch (Exception)
			{
			}
		}
	}

	public void Connect()
	{
	}

	public void SendRequest(string url, string key, string body, string method, out string response, out HttpStatusCode statusCode)
	{
		HttpWebRequest httpWebRequest = null;
		string data = null;
		try
		{
			// Two phases: a setup failure returns ExpectationFailed with a fixed message; a
			// transport failure returns the server's own status and body when it sent one,
			// otherwise ExpectationFailed and the exception text.
			string timestamp = this.UnixSeconds;
			if (body != null)
			{
				data = body;
			}
			// These ServicePointManager settings are process-wide and apply to every later
			// connection; with Expect100Continue off, the body goes out without waiting for a 100
			// Continue reply.
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			httpWebRequest = (WebRequest.Create(url) as HttpWebRequest);
			httpWebRequest.UserAgent = "ZaltaLin AlgoTrader";
			httpWebRequest.ContentType = "application/x-www-form-urlencoded";
			httpWebRequest.Method = method;
			// A reply that does not come within 100 s fails the request instead of blocking.
			httpWebRequest.Timeout = 100000;
			httpWebRequest.Proxy = null;
			httpWebRequest.Headers.Add("KC-API-TIMESTAMP", "key: " + this.ApiKey);
		}
		catch (Exception)
		{
			statusCode = HttpStatusCode.ExpectationFailed;
			response = "Error. Webrequest init error!";
			return;
		}
		try
		{
			// GET and DELETE callers pass a null body, so no request stream is opened for them.
			if (data != null)
			{
				using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
				{
					streamWriter.Write(data);
				}
			}
			HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			Stream responseStream = httpWebResponse.GetResponseStream();
			StreamReader streamReader = new StreamReader(responseStream);
			response = streamReader.ReadToEnd();
			responseStream.Close();
			httpWebResponse.Close();
			// Any response GetResponse returns without throwing is reported as OK, whatever its
			// actual 2xx code.
			statusCode = HttpStatusCode.OK;
		}
		catch (WebException ex2)
		{
			// A non-null Response means the server answered with an error status, so its body and
			// code are passed back to the caller.
			if (ex2.Response != null)
			{
				StreamReader streamReader2 = new StreamReader(ex2.Response.GetResponseStream());
				string text = streamReader2.ReadToEnd();
				statusCode = (ex2.Response as HttpWebResponse).StatusCode;
				streamReader2.Close();
				ex2.Response.Close();
				response = text;
			}
			else
			{
				statusCode = HttpStatusCode.ExpectationFailed;
				response = ex2.Message;
			}
		}
		catch (Exception ex3)
		{
			statusCode = HttpStatusCode.ExpectationFailed;
			response = ex3.Message;
		}
	}

	public void CheckOrders()
	{
		// Every request runs inside one try, so an exception on one order is logged and ends this
		// pass for the orders after it.
		try
		{
			if (this.Orders.Count >= 1)
			{
				string body = null;
				for (int i = 0; i < this.Orders.Count; i++)
				{
					Order order = this.Orders[i];
					// Account holds the exchange order id stored by PlaceOrder.
					string url = this.BaseUrl + "/api/v3/orders/" + order.Account;
					HttpStatusCode httpStatusCode;
					string text;
					this.SendRequest(url, "key: ", body, "GET", out text, out httpStatusCode);
					if (httpStatusCode == HttpStatusCode.OK && text != "Error")
					{
						// Skips an order that left Orders while its request was in flight.
						if (this.Orders.IndexOf(order) < 0)
						{
							continue;
						}
						JsonObject jsonObject = (JsonObject)JsonConvert.Import(text);
						string text2 = jsonObject["status"].ToString();
						if (text2 == "CANCELED")
						{
							this.Log(
								string.Format(
									"CANCEL-> Order: {0} is canceled. \n {1}",
									order.Account,
									text
								)
							);
							order.Status = ordStatus.CANCELED;
							OrderUpdatedHandler orderUpdatedHandler = this.OrderUpdated;
							if (orderUpdatedHandler != null)
							{
								orderUpdatedHandler(this, order);
							}
							this.RemoveOrderAt(this.Orders.IndexOf(order));
							// The loop's i++ then makes i 1, so scanning resumes at index 1: with
							// [A,B,C] and B filled at i=1, the list becomes [A,C] and C is checked
							// next, while A is not polled again.
							i = 0;
						}
						else
						{
							if (text2 == "FILLED")
							{
								order.FillPrice = double.Parse(jsonObject["cumulative_executed_value"].ToString());
								order.Status = ordStatus.FILLED;
								this.Log(string.Format("FILLED-> Order: {0} is filled, last price: {1} \n", order.Account, order.FillPrice.ToString("0.00000000")));
								OrderUpdatedHandler orderUpdatedHandler2 = this.OrderUpdated;
								if (orderUpdatedHandler2 != null)
								{
									orderUpdatedHandler2(this, order);
								}
								this.RemoveOrderAt(this.Orders.IndexOf(order));
								i = 0;
							}
							else
							{
								if (text2 == "PARTIAL")
								{
									order.FillPrice = double.Parse(jsonObject["cumulative_executed_value"].ToString());
									double num = double.Parse(jsonObject["filled_size"].ToString());
									// Swap records the filled quantity already reported, so only
									// growth raises an event: Swap 0 and filled_size 0.3 report
									// 0.3, and a later 0.5 reports 0.2. The order stays tracked.
									if (num > order.Swap)
									{
										// The event carries a new Order built from the tracked
										// one, with just the newly filled quantity.
										Order order2 = new Order(order);
										order2.Status = ordStatus.PARTIALY_FILLED;
										order2.Quantity = num - order.Swap;
										order.Swap = num;
										order2.FillPrice = order.FillPrice;
										this.Log(
											string.Format(
												"PARTIAL fill-> Order {0} is filled on {1} at price {2} for trade value {3}. Left from order: {4}",
												order2.Quantity.ToString("0.00000000"),
												order.Quantity.ToString("0.00000000"),
												order.Account,
												order2.FillPrice.ToString("0.00000000"),
												(order.Quantity - order.Swap).ToString("0.00000000"),
												text
											)
										);
										OrderUpdatedHandler orderUpdatedHandler3 = this.OrderUpdated;
										if (orderUpdatedHandler3 != null)
										{
											orderUpdatedHandler3(this, order2);
										}
									}
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			this.Log(
				"CheckOrderMtd exc:" + ex.StackTrace
			);
		}
	}

	public bool IsCancelable(Order order)
	{
		return false;
	}

	public bool CanModify(Order order)
	{
		return true;
	}

	public bool PlaceOrder(Order order)
	{
		string text = null;
		// A market SELL of 0.5 on venue X gives "symbol=X&side=SELL&type=MARKET&quantity=0.5"; the
		// format keeps up to eight decimals and drops trailing zeros, so 1.0 becomes "1".
		string str = (order.Side == ordSide.SELL) ? "SELL" : "BUY";
		double num = order.Quantity;
		string text2 = num.ToString("0.########");
		text = string.Format("symbol={0}&side={1}&type=MARKET&quantity={2}", order.Venue, str, text2);
		if (order.OrderType == ordType.LIMIT)
		{
			// For LIMIT the market type is removed and the limit fields appended, with a fresh
			// 32-character hex GUID as the client order id.
			string text3 = text.Replace("&type=MARKET", string.Empty);
			string format = "&type=LIMIT&timeInForce=GTC&price={0}&newClientOrderId={1}";
			num = order.LimitPrice;
			text = text3 + string.Format(format, num.ToString("0.########"), Guid.NewGuid().ToString("N"));
		}
		this.Log("PlaceOrderMtd info:" + text);
		// The request path ends with the side string, BUY or SELL.
		string url = this.BaseUrl + "/api/v3/orders/" + str;
		string text4;
		HttpStatusCode httpStatusCode;
		this.SendRequest(url, string.Empty, text, "POST", out text4, out httpStatusCode);
		bool result;
		if (httpStatusCode == HttpStatusCode.OK && text4 != "Error")
		{
			this.Log("PlaceMarketOrderMtd info:" + text4);
			try
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(text4);
				// Account now holds the exchange id that CheckOrders and CancelOrder put in their
				// URLs; a reply lacking orderId falls to the catch and the order is rejected
				// despite the OK status.
				order.Account = jsonObject["orderId"].ToString();
				this.Log(string.Format("Order {0} placed", order.Account));
				order.Status = ordStatus.OPENED;
				OrderUpdatedHandler orderUpdatedHandler = this.OrderUpdated;
				if (orderUpdatedHandler != null)
				{
					orderUpdatedHandler(this, order);
				}
				// The tracked entry is a new Order built from the caller's, and CheckOrders raises
				// its events with that entry.
				this.Orders.Add(new Order(order));
				result = true;
				return result;
			}
			catch (Exception ex)
			{
				this.Log("PlaceOrderMtd exc:" + ex.StackTrace);
				order.Status = ordStatus.REJECTED;
				OrderUpdatedHandler orderUpdatedHandler2 = this.OrderUpdated;
				if (orderUpdatedHandler2 != null)
				{
					orderUpdatedHandler2(this, order);
				}
				result = false;
				return result;
			}
		}
		// Note keeps the server's error body or the SendRequest failure text.
		order.Note = text4;
		order.Status = ordStatus.REJECTED;
		OrderUpdatedHandler orderUpdatedHandler3 = this.OrderUpdated;
		if (orderUpdatedHandler3 != null)
		{
			orderUpdatedHandler3(this, order);
		}
		this.Log(string.Format("PlaceOrderMtd error:{0} - {1}", httpStatusCode.ToString(), text4));
		result = false;
		return result;
	}

	/// <summary>
	/// Matching tracked entries are flagged IsHedged before the DELETE goes out, and the flag stays
	/// even if it fails. Success changes no status; the CANCELED state arrives through a later
	/// CheckOrders poll.
	/// </summary>
	public bool CancelOrder(Order order)
	{
		this.Log("CancelOrderMtd IN: ClOrId:" + order.Account);
		int i = 0;
		while (i < this.Orders.Count)
		{
			if (this.Orders[i].Account == order.Account)
			{
				this.Orders[i].IsHedged = true;
			}
			i++;
		}
		string url = this.BaseUrl + "/api/v3/orders/" + order.Account;
		string text;
		HttpStatusCode httpStatusCode;
		this.SendRequest(url, string.Empty, null, "DELETE", out text, out httpStatusCode);
		bool result;
		if (httpStatusCode == HttpStatusCode.OK && text != "Error")
		{
			result = true;
		}
		else
		{
			order.Status = ordStatus.CANCEL_REJECTED;
			OrderUpdatedHandler orderUpdatedHandler = this.OrderUpdated;
			if (orderUpdatedHandler != null)
			{
				orderUpdatedHandler(this, order);
			}
			this.Log(string.Format("CancelOrderMtd - Order: {0} can't be canceled, StatusCode:{1}. \n {2}", order.Account, httpStatusCode.ToString(), text));
			result = false;
		}
		return result;
	}

	/// <summary>
	/// Expects a JSON array of account objects. Only a null currency list fills balances, mapping
	/// each currency with positive available funds to that amount as text; a repeated currency
	/// makes Dictionary.Add throw. A failed request leaves balances unchanged, and parse errors
	/// propagate to the caller.
	/// </summary>
	public void GetBalances(List<string> currencies, Dictionary<string, string> balances)
	{
		string text = this.BaseUrl + "/api/v3/accounts";
		string text2;
		HttpStatusCode httpStatusCode;
		this.SendRequest(text, string.Empty, null, "GET", out text2, out httpStatusCode);
		if (httpStatusCode == HttpStatusCode.OK && text2 != "Error")
		{
			JsonArray jsonArray = (JsonArray)JsonConvert.Import(text2);
			if (currencies == null)
			{
				for (int i = 0; i < jsonArray.Count; i++)
				{
					JsonObject jsonObject = (JsonObject)jsonArray[i];
					double num = double.Parse(jsonObject["available"].ToString());
					if (num > 0.0)
					{
						balances.Add(jsonObject["currency"].ToString(), jsonObject["available"].ToString());
					}
				}
			}
		}
	}

	public bool GetPositions(List<Position> positions, List<string> symbols)
	{
		return false;
	}

	/// <summary>
	/// Success needs both HTTP OK and an envelope code of "200000"; any other code, a missing
	/// data.balance or a failed request gives an empty string, and only the last is logged.
	/// </summary>
	public string GetAccountBalance(string account)
	{
		string result;
		string text;
		HttpStatusCode httpStatusCode;
		this.SendRequest(
			this.BaseUrl + "/api/v3/accounts/" + account,
			"AccountId",
			null,
			"POST",
			out text, 
			out httpStatusCode
		);
		if (httpStatusCode == HttpStatusCode.OK && text != "Error")
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(text);
			string text2 = jsonObject["code"].ToString();
			if (text2 != "200000")
			{
				result = string.Empty;
			}
			else
			{
				JsonObject jsonObject2 = (JsonObject)jsonObject["data"];
				if (jsonObject2["balance"] == null)
				{
					result = string.Empty;
				}
				else
				{
					result = jsonObject2["balance"].ToString();
				}
			}
		}
		else
		{
			this.Log("GetAccountBalance:" + account + " error:" + text);
			result = string.Empty;
		}
		return result;
	}

	public string Withdraw(string currency, double amount, string target)
	{
		string result = null;
		string text = null;
		// The withdrawal is posted to BaseUrl itself; the form carries currency as symbol and
		// target as currency.
		string url = this.BaseUrl;
		text = "symbol=" + currency + "&amount=" + amount.ToString("0.########") + "&currency=" + target;
		string text2;
		HttpStatusCode httpStatusCode;
		this.SendRequest(url, "currency", text, "POST", out text2, out httpStatusCode);
		if (httpStatusCode == HttpStatusCode.OK && text2 != "Error")
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(text2);
			string text3 = jsonObject["code"].ToString();
			// An envelope code other than "200000" returns an empty string, otherwise data.orderId
			// is returned.
			if (text3 != "200000")
			{
				result = string.Empty;
			}
			else
			{
				JsonObject jsonObject2 = (JsonObject)jsonObject["data"];
				result = jsonObject2["orderId"].ToString();
			}
		}
		else
		{
			this.Log(string.Concat(new string[]
			{
				"WithdrawCoinToAccountId: ",
				currency,
				" error:",
				text2
			}));
			result = string.Empty;
		}
		return result;
	}

	public bool CheckConnection()
	{
		return true;
	}

	#region GatewayBase

	/// <summary>
	/// The interface members map onto differently named properties, e.g. GatewayBase.ApiSecret
	/// reads and writes AccountId, and GatewayBase.AccountBalance exposes LogMessages.
	/// </summary>
	SessionQualifier GatewayBase.SessionQualifier { get { return this.Session; } set { this.Session = value; } }
	int GatewayBase.UpdateStatusInterval { get { return this.RequestIntervalMs; } set { this.RequestIntervalMs = value; } }
	string GatewayBase.PublicKey { get { return this.ApiKey; } set { this.ApiKey = value; } }
	string GatewayBase.ApiSecret { get { return this.AccountId; } set { this.AccountId = value; } }
	string GatewayBase.Passphrase { get { return this.ClientId; } set { this.ClientId = value; } }
	int GatewayBase.WorkThreadsCount { get { return this.RetryCount; } set { this.RetryCount = value; } }
	bool GatewayBase.OpenAccessKeysForChannel { get { return this.Enabled; } set { this.Enabled = value; } }
	ConnectionStatus GatewayBase.ConnectionStatus { get { return this.ConnectionState; } set { this.ConnectionState = value; } }
	ItemList GatewayBase.Instruments { get { return this.Items; } set { this.Items = value; } }
	List<string> GatewayBase.AccountBalance { get { return this.LogMessages; } set { this.LogMessages = value; } }

	event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { this.StatusChanged += value; } remove { this.StatusChanged -= value; } }
	event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { this.QuoteReceived += value; } remove { this.QuoteReceived -= value; } }
	event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { this.OrderUpdated += value; } remove { this.OrderUpdated -= value; } }

	/// <summary>
	/// CreateWorkObject is Initialize, so interface users must call it before the other members.
	/// </summary>
	void GatewayBase.CreateWorkObject() { this.Initialize(); }
	void GatewayBase.RefreshQuotes() { this.Connect(); }
	bool GatewayBase.StartTradeConnect() { return this.CheckConnection(); }
	void GatewayBase.UpdateOrderStatus() { this.CheckOrders(); }
	bool GatewayBase.SendOrder(Order order) { return this.PlaceOrder(order); }
	void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { this.GetBalances(symbols, settings); }
	string GatewayBase.GetBalanceInformation(string key) { return this.GetAccountBalance(key); }
	/// <summary>
	/// SimpleAPISendMarketOrder calls Withdraw, with destination passed as its target.
	/// </summary>
	string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return this.Withdraw(asset, amount, destination); }

	#endregion
}
