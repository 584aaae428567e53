/*
 * Connects trading logic to an exchange's REST interface through the GatewayBase contract. It
 * places and cancels orders, polls their state, and reads balance, depth and quote data. Every
 * network call goes through SendRequest, which signs the request with the stored credentials and
 * returns the body and HTTP status instead of throwing. PlaceNewOrder adds accepted orders to
 * m_mapOrder under SyncLock. RefreshAllOrderStatus later polls each tracked order, raises
 * partial-fill, fill and cancel events through m_OnPrivateOrderStatus, and drops finished orders.
 * Orders with Rank above zero go to the sandbox address rather than the live one, and Initialize
 * must run before anything else.
 */
using FXCommonObjects;
using H.Socket.IO;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using JsonArray = Jayrock.Json.JsonArray;
using JsonObject = Jayrock.Json.JsonObject;
using Microsoft.AspNet.SignalR.Client;
using PennedObjects.RateLimiting;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using WebSocket4Net;


internal sealed class FxOrderConnector : GatewayBase
{
	public SessionQualifier m_SessionQualifier { get; set; }

	DateTime m_beginEpochTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	/// <summary>
	/// Holds the last value produced by the Timestamp getter, in milliseconds since the Unix epoch.
	/// </summary>
	ulong m_Nonce = 0;
	private int m_nMesNb = 0;

	/// <summary>
	/// Sent as the API-KEY header on every request; GatewayBase exposes it as PublicKey.
	/// </summary>
	public string m_Username { get; set; }
	/// <summary>
	/// Its UTF-8 bytes are the key for the request signature; GatewayBase exposes it as ApiSecret.
	/// </summary>
	public string m_Password { get; set; }
	/// <summary>
	/// Sent unchanged as the API-PASSPHRASE header; GatewayBase exposes it as Passphrase.
	/// </summary>
	public string ApiSecret { get; set; }

	/// <summary>
	/// Sandbox address read from Config, used by every request for an order whose Rank is above
	/// zero.
	/// </summary>
	public string BaseUrl()
	{
		return Config.Address("FxOrderConnector.SandboxUrl", "https://sandbox.exchange.example");
	}

	public void BaseUrl(string strUrl)
	{
	}

	/// <summary>
	/// Live address read from Config on each access, used for orders with Rank zero or below and
	/// for the account queries.
	/// </summary>
	public string m_RESTURL
	{
		get { return Config.Address("FxOrderConnector.Url", "https://api.exchange.example"); }
		set { }
	}
	public int MIN_COOLDOWN_TIME { get; set; }  //---------In millisecond
	/// <summary>
	/// Window for the rate gate, read once when Initialize builds RateLimiter, so it must be set
	/// before Initialize runs.
	/// </summary>
	public int m_nCooldownTime { get; set; }   //---------In millisecond

	public ConnectionStatus m_RestConnectionStatus { get; set; }
	private string m_strAuthToken;

	public string AuthToken()
	{
		return m_strAuthToken;
	}

	public void AuthToken(string strToken)
	{
		m_strAuthToken = strToken;
	}

	/// <summary>
	/// Created empty by Initialize when nothing was assigned; GatewayBase exposes it as
	/// Instruments.
	/// </summary>
	public ItemList m_balances { get; set; }
	/// <summary>
	/// Receives every Log line, newest first; GatewayBase exposes the same list as AccountBalance.
	/// </summary>
	public List<string> m_pairListRest { get; set; }
	public RateGate RateLimiter;

	/// <summary>
	/// Orders accepted by the exchange and still being polled; entries are added and removed under
	/// SyncLock.
	/// </summary>
	public List<Order> m_mapOrder { get; set; }
	
	public object SyncLock = new object();

	//****************Events handler
	public event QuoteHandler m_OnMessage = null;
	public event StatusChangedHandler m_OnRestSocketStatus = null;
	/// <summary>
	/// Carries every order state change (opened, rejected, partially filled, filled, canceled,
	/// cancel rejected); GatewayBase exposes it as UpdateBookEventHandler.
	/// </summary>
	public event OrderUpdatedHandler m_OnPrivateOrderStatus = null;
    //*****************************************

    public FxOrderConnector()
	{
	}

	public bool m_bDemoRun { get; set; }

	/// <summary>
	/// Prepends a local-time stamped line, so index 0 is always the latest entry. This requires
	/// m_pairListRest to exist, which Initialize ensures.
	/// </summary>
	public void Log(string strLog)
	{
		string TimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
		m_pairListRest.Insert(0, TimeString + " : " + strLog);
	}

	/// <summary>
	/// Releases the rate gate and suppresses the finalizer, so the cleanup below runs only once.
	/// </summary>
	public void Dispose14()
	{
		Dispose15(true);

		// tell the GC that the Finalize process no longer needs to be run for this object.
		System.GC.SuppressFinalize(this);
	}

	/// <summary>
	/// When called from the finalizer (disposing false), the gate is only dereferenced, not
	/// disposed.
	/// </summary>
	protected void Dispose15(bool disposing)
	{
		if (disposing)
		{
			// dispose any managed objects
			if (RateLimiter != null)
			{
				RateLimiter.Dispose();
			}
		}

		// set large objects to null
		RateLimiter = null;
	}

	~FxOrderConnector()
	{
		Dispose15(false);
	}
	public string Timestamp
	{
		get
		{
			// Whole milliseconds since 1970-01-01 UTC; for example, 1.5 seconds after the epoch
			// gives 1500. The getter also overwrites m_Nonce each time it is read.
			m_Nonce = (ulong)(DateTime.UtcNow- m_beginEpochTime).TotalMilliseconds;
			string Nonce = m_Nonce.ToString();
			return Nonce;
		}
		set { }
	}

	/// <summary>
	/// Must run before the order methods, because it creates m_mapOrder and resets the connection
	/// status to DISCONNECTED. Calling it again discards all tracked orders.
	/// </summary>
	public void Initialize()
	{
		m_RestConnectionStatus = ConnectionStatus.DISCONNECTED;
		// The gate admits one entry per m_nCooldownTime milliseconds.
		RateLimiter = new RateGate(1, TimeSpan.FromMilliseconds(this.m_nCooldownTime));
		if (m_balances == null)
		{
			m_balances = new ItemList();
		}
		if (m_pairListRest == null)
		{
			m_pairListRest = new List<string>();
		}
		m_mapOrder = new List<Order>();
	}

	/// <summary>
	/// The lock is reentrant, so callers already holding SyncLock can call this. An index of -1
	/// from a failed IndexOf throws inside the try and is swallowed, making removal of a missing
	/// order a no-op.
	/// </summary>
	public void RemoveOrderAt(int index)
	{
		lock (SyncLock)
		{
			try
			{
				m_mapOrder.RemoveAt(index);
			}
			catch (Exception ex)
			{
			}
		}
	}

	public void Flush()
	{
	}

	/// <summary>
	/// Never throws. If the request cannot be built, it returns status ExpectationFailed with body
	/// "ERROR". An HTTP error returns the server's status and error body, and a failure with no
	/// response returns ExpectationFailed with the exception message. Callers treat only OK with a
	/// body other than "ERROR" as success.
	/// </summary>
	public void SendRequest(string strUrlParam, string strQueryString, string requestParamString, string strMethod, out string strOutput, out System.Net.HttpStatusCode responseStatus)
	{
		HttpWebRequest request = null;
		try
		{

			// These ServicePointManager settings are static and apply to every HTTP request in the
			// process, not just this one.
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
			request = (HttpWebRequest)WebRequest.Create(strUrlParam + strQueryString);
			request.UserAgent = "Bot";
			request.ContentType = "application/json";
			request.Accept = "application/json";
			request.Method = strMethod;
			request.Proxy = null;
			// The nonce is the current UTC time at one-second resolution, and it is sent both in
			// the API-NONCE header and as the first part of the signed text.
			string Nonce = System.TimeZoneInfo.ConvertTimeToUtc(DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss");
			string path = request.RequestUri.PathAndQuery;
			string sign = string.Empty;
			byte[] key = Encoding.UTF8.GetBytes(m_Password);
			// The signed text is nonce, method, then path with query, plus the raw JSON body when
			// one is sent. The body written below must therefore be exactly this string.
			if (requestParamString != null)
				sign = Hashing.HmacSha256Base64(Nonce + strMethod.ToString() + path + requestParamString, key);
			else
				sign = Hashing.HmacSha256Base64(Nonce + strMethod.ToString() + path, key);
			request.Headers.Add("API-KEY", m_Username);
			request.Headers.Add("API-SIGN", sign);
			request.Headers.Add("API-NONCE", Nonce);
			request.Headers.Add("API-PASSPHRASE", ApiSecret);
		}

		catch (Exception ex)
		{
			responseStatus = HttpStatusCode.ExpectationFailed;
			strOutput = "ERROR";
			return;
		}
		// A non-null requestParamString is written as the request body; with null, no body is sent
		// (as for the GET calls).
		try
		{
			// adding the POST data
			if (requestParamString != null)
			{
				using (var sw = new StreamWriter(request.GetRequestStream()))
				{
					sw.Write(requestParamString);
				}
			}
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			Stream receiveStream = response.GetResponseStream();
			StreamReader responseReader = new StreamReader(receiveStream);
			strOutput = responseReader.ReadToEnd();
			receiveStream.Close();
			response.Close();
			responseStatus = HttpStatusCode.OK;
		}
		catch (WebException wex)
		{
			if (wex.Response != null)
			{
				string str;
				using (StreamReader reader = new StreamReader(wex.Response.GetResponseStream()))
				{
					str = reader.ReadToEnd();
				}
				responseStatus = ((HttpWebResponse)wex.Response).StatusCode;
				wex.Response.Close();
				strOutput = str;
			}
			else
			{
				responseStatus = System.Net.HttpStatusCode.ExpectationFailed;
				strOutput = wex.Message;
			}
		}
		catch (Exception ex)
		{
			responseStatus = System.Net.HttpStatusCode.ExpectationFailed;
			strOutput = ex.Message;
		}
	}

	/// <summary>
	/// Fetches the trades for one exchange order and raises a PARTIALY_FILLED event for each new
	/// cumulative fill beyond what Swap already recorded. An empty trade list returns before
	/// Attempts and Balance are reset.
	/// </summary>
	private void RefreshOpenOrder(Order structOrder)
	{
		Order newOrder;
		string strUrl = m_RESTURL + "/api/v1/orders/" + structOrder.Account + "/" + structOrder.Venue;
		if (structOrder.Rank > 0)
		{
			strUrl = BaseUrl() + "/api/v1/orders/" + structOrder.Account + "/" + structOrder.Venue;
		}
		SendRequest(strUrl, string.Empty, null, "GET", out string response, out System.Net.HttpStatusCode responseStatus);
		if (responseStatus == System.Net.HttpStatusCode.OK && response != "ERROR")
		{
			JsonArray orderarray = (JsonArray)JsonConvert.Import(response);
			if (orderarray.Length == 0)
			{
				return;
			}
			double dTradesVol = 0;
			structOrder.Attempts = 0;
			structOrder.Balance = 0;
			// Walks the array from the last entry to the first, accumulating quantity, trade count
			// in Attempts and notional (quantity times price) in Balance.
			for (int i = orderarray.Length - 1; i >= 0; i--)
			{
				JsonObject order = (JsonObject)orderarray[i];
				double qty = double.Parse(order["quantity"].ToString());
				double price = double.Parse(order["price"].ToString());
				dTradesVol = dTradesVol + qty;
				structOrder.Attempts = structOrder.Attempts + 1;
				structOrder.Balance = structOrder.Balance + qty * price;
				// With Quantity 1.0 and Swap 0, trades of 0.3 then 0.5 emit two events and leave
				// Swap at 0.8. A running total equal to the full Quantity is not reported here,
				// since the filled status covers it. Because the running total restarts at 0 on
				// each call, trades already counted in Swap are not re-emitted.
				if (dTradesVol > structOrder.Swap + 0.000001 && Math.Abs(dTradesVol - structOrder.Quantity) > 0.000001)
				{
					structOrder.Swap = dTradesVol;
					// The event carries a copy made with the Order constructor, holding this
					// trade's quantity and price, while structOrder keeps the running totals.
					newOrder = new Order(structOrder);
					newOrder.Status = ordStatus.PARTIALY_FILLED;
					newOrder.Quantity = qty;
					newOrder.FillPrice = price;
					Log(string.Format("REST:Order Id={0} and size={1}and Last Sharesize={2} Whereas Ex Id= {3} and FilledSize={4}\nOrderMsg={5}", newOrder.Quantity.ToString("F6"), structOrder.Quantity.ToString("F6"), structOrder.Account, newOrder.FillPrice.ToString("F4"), (structOrder.Quantity - structOrder.Swap).ToString("F6"), response
					));
					m_OnPrivateOrderStatus?.Invoke(this, newOrder);
				}
			}


		}

	}
#region Order routings
	/// <summary>
	/// Polls each tracked order by its Venue and matches response entries on order_id against the
	/// order's Account. Any exception stops the pass and is logged with its stack trace.
	/// </summary>
	public void RefreshAllOrderStatus()
	{
		try
		{
			if (m_mapOrder.Count < 1) return;
			for (int i = 0; i < m_mapOrder.Count; i++)
			{
				Order order = m_mapOrder[i];
				string strUrl = m_RESTURL + "/api/v1/orders/" + order.Venue + "/";
				if (order.Rank > 0)
				{
					strUrl = BaseUrl() + "/api/v1/orders/" + order.Venue + "/";
				}
				SendRequest(strUrl, string.Empty, null, "GET", out string response, out System.Net.HttpStatusCode responseStatus);
				if (responseStatus == System.Net.HttpStatusCode.OK && response != "ERROR")
				{
					// If the order left m_mapOrder during the request, the rest of this pass is
					// abandoned, not only this order.
					if (m_mapOrder.IndexOf(order) < 0)
					{
						return;
					}
					JsonArray orderarray = (JsonArray)JsonConvert.Import(response);
					if (orderarray == null || orderarray.Count == 0)
					{
						continue;
					}
					for (int j = 0; j < orderarray.Length; j++)
					{
						JsonObject orderJson = (JsonObject)orderarray[j];
						string str2 = orderJson["status"].ToString();
						if (str2 == "rejected") continue;
						string strOrderId = orderJson["order_id"].ToString();
						// Entries for other exchange order ids under the same Venue are skipped.
						if (strOrderId != order.Account) continue;
						double dPrice = double.Parse(orderJson["price"].ToString());
						double dAmount = double.Parse(orderJson["quantity"].ToString());
						if (str2 == "filled")
						{
							// If neither avg_deal_price nor completed_quantity is present, the
							// fill price stays 0.
							double averagePrice = 0;
							if (orderJson["avg_deal_price"] != null)
							{
								averagePrice = double.Parse(orderJson["avg_deal_price"].ToString());
							}
							else if (orderJson["completed_quantity"] != null)
							{
								// This branch runs only when avg_deal_price is absent. The value
								// falls back to the order price.
								averagePrice = dPrice;
							}
							order.FillPrice = averagePrice;
							order.Status = ordStatus.FILLED;
							Log(string.Format("REST: {0} filled at {1}:{2}", order.Account, order.FillPrice.ToString("F4"), response));

							m_OnPrivateOrderStatus?.Invoke(this, order);
							lock (SyncLock)
							{
								RemoveOrderAt(m_mapOrder.IndexOf(order));
							}
							// Removal shifts later entries down, so the outer index is rewound to
							// 0.
							i = 0;
						}
						else if (str2 == "canceled")
						{
							// Remaining partial fills are reported before the CANCELED event, so
							// listeners see the traded quantity first.
							RefreshOpenOrder(order);
							Log(string.Format("REST: {0} cancelled at {1}", order.Account, response));
							order.Status = ordStatus.CANCELED;
							m_OnPrivateOrderStatus?.Invoke(this, order);
							lock (SyncLock)
							{
								RemoveOrderAt(m_mapOrder.IndexOf(order));
							}
							i = 0;
						}
						else if (str2 == "active" && dAmount > order.Swap)
						{
							// not deleting the active order now as partial filling may happen afterwards
							RefreshOpenOrder(order);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			Log("Order Status refresh error  " + ex.StackTrace);
		}
	}
	public bool CanCancel(Order order)
	{
		return false;
	}
	public bool CanModify(Order order)
	{
		return false;
	}
	/// <summary>
	/// Returns true only when the exchange answers with result true. Every other path raises a
	/// REJECTED event and returns false.
	/// </summary>
	public bool PlaceNewOrder(Order order)
	{
		string strResult = string.Empty;
		Log("PlaceOrder:" + order.ToString());
		string strUrl = m_RESTURL + "/api/v1/orders/";
		// The account field is "1" for live orders and "2" for sandbox orders (Rank above zero).
		int nAccountType = 1;
		if (order.Rank > 0)
		{
			strUrl = BaseUrl() + "/api/v1/orders/";
			nAccountType = 2;
		}
		if (order.Symbol == string.Empty)
		{
			// An empty Symbol is replaced by the millisecond tick count, as text.
			order.Symbol = Environment.TickCount.ToString();
		}
		double dOrdPrice = order.RequestedPrice;
		string strordPrice = dOrdPrice.ToString("F6", CultureInfo.InvariantCulture);
		double dOrdSz = order.Quantity;
		// Amounts use fixed decimals: quantity and limit prices with 8 places, other prices with
		// 6. ToString uses the invariant culture, so the JSON body always has a period decimal
		// separator.
		string strordersz = dOrdSz.ToString("F8", CultureInfo.InvariantCulture);
		if (order.OrderType == ordType.LIMIT)
		{
			dOrdPrice = order.LimitPrice;
			strordPrice = dOrdPrice.ToString("F8", CultureInfo.InvariantCulture);
		}

		// The side enum's name in lower case; for example, BUY becomes "buy".
		string strSide = order.Side.ToString().ToLower();
		// The body is built by hand. With Venue "v1", side buy, quantity 0.5 and limit price 2, it
		// reads
		// {"order_id":"v1","side":"buy","quantity":0.50000000,"price":2.00000000,"account":"1"}.
		string requestParamString = "{\"order_id\":\"" + order.Venue + "\",\"side\":\"" + strSide + "\",\"quantity\":" + strordersz
			+ ",\"price\":" + strordPrice + ",\"account\":\"" + nAccountType.ToString() + "\"}";
		Log("PlaceOrder:Order=" + requestParamString);
		bool bSentSuccess = false;
		SendRequest(strUrl, string.Empty, requestParamString, "POST", out strResult, out System.Net.HttpStatusCode responseStatus);
		if (responseStatus == System.Net.HttpStatusCode.OK && strResult != "ERROR")
		{
			Log("PlaceOrder:orderInformation" + strResult);
			try
			{
				JsonObject result = (JsonObject)JsonConvert.Import(strResult);
				// A missing result counts as false. A value bool.Parse cannot read throws and ends
				// in the REJECTED branch below.
				bool state = (result["result"] == null) ? false : bool.Parse(result["result"].ToString());
				if (state == true)
				{
					// Account then holds the exchange's id, which status polling, cancellation and
					// trade lookups all key on.
					order.Account = result["order_id"].ToString();
					lock (SyncLock)
					{
						this.m_mapOrder.Add(new Order(order));
					}
					Log(string.Format("PlaceOrder:MapOrderKey={0},RestAnswer={1}", order.Account, strResult));
					order.Status = ordStatus.OPENED;
					if (m_OnPrivateOrderStatus != null)
					{
						m_OnPrivateOrderStatus(this, order);
					}
					bSentSuccess = true;
				}
				else
				{
					// A missing code field throws here, and the catch below still reports
					// REJECTED.
					order.Note = "code:" + result["code"].ToString();
					order.Status = ordStatus.REJECTED;
					if (m_OnPrivateOrderStatus != null)
					{
						m_OnPrivateOrderStatus(this, order);
					}
					Log(string.Format("PlaceOrder:RESTCallFailed! order rejected with code {0}", order.Note));
					bSentSuccess = false;
				}
			}
			catch (Exception ex)
			{
				Log(string.Format("PlaceOrder:RESTcallException!={0}", ex.StackTrace));
				order.Status = ordStatus.REJECTED;
				if (m_OnPrivateOrderStatus != null)
				{
					m_OnPrivateOrderStatus(this, order);
				}
				bSentSuccess = false;
			}
		}
		else
		{
			//REST call failed - we kill the order.
			order.Note = strResult;
			order.Status = ordStatus.REJECTED;
			if (m_OnPrivateOrderStatus != null)
			{
				m_OnPrivateOrderStatus(this, order);
			}
			Log(string.Format("PlaceOrder:RESTCallFailed!code={0},rsp={1}", responseStatus.ToString(), strResult));
			bSentSuccess = false;
		}
		return bSentSuccess;
	}

	/// <summary>
	/// Marks the matching tracked orders as hedged before sending. A success here means only that
	/// the request was accepted; the order leaves m_mapOrder when RefreshAllOrderStatus later sees
	/// "canceled".
	/// </summary>
	public bool CancelOrder(Order order)
	{
		Log("CancelOrder:" + order.Account);
		for (int index = 0; index < m_mapOrder.Count; index++)
		{
			if (m_mapOrder[index].Account == order.Account)
			{
				m_mapOrder[index].IsHedged = true;
			}
		}
		// The URL carries the exchange id in Account, while the body carries Venue.
		string strUrl = m_RESTURL + "/api/v1/orders/cancel/" + order.Account;
		if (order.Rank > 0) strUrl = BaseUrl() + "/api/v1/orders/cancel/" + order.Account;
		string requestParamString = "{\"order_id\":\"" + order.Venue + "\"}";
		Log("CancelOrder:Order=" + requestParamString);
		SendRequest(strUrl, string.Empty, requestParamString, "POST", out string response, out System.Net.HttpStatusCode responseStatus);
		// Any OK response returns true whatever its body says; a result of "canceling" is only
		// logged.
		if (responseStatus == System.Net.HttpStatusCode.OK && response != "ERROR")
		{
			try
			{
				JsonObject result1 = (JsonObject)JsonConvert.Import(response);
				object status = result1["result"];
				if (status != null)
				{
					if (status.ToString() == "canceling")
					{
						Log(string.Format("CancelOrder:Order{0}cancelled at{1}", order.Account, response));
					}
				}
			}
			catch (Exception ex)
			{
			}
		}
		else
		{
			order.Status = ordStatus.CANCEL_REJECTED;
			if (m_OnPrivateOrderStatus != null)
			{
				m_OnPrivateOrderStatus(this, order);
			}
			
			Log(string.Format("Cancel: Order {0} cancellation failed, code = {1} with detail {2}", order.Account, responseStatus.ToString(), response));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Makes two requests. The live one maps unit_amount by the "balance" field. The sandbox one
	/// finds members whose names contain "balance" and adds their frozen amounts.
	/// </summary>
	public void GetOrdersByPair(List<string> list, Dictionary<string, string> map)
	{

		string strUrl = m_RESTURL + "/api/v1/all-orders/";
		// The query string is fixed, so the symbols passed in only filter the reply.
		SendRequest(strUrl, "?pair=btc_eur&states=active", null, "GET", out string response, out System.Net.HttpStatusCode responseStatus);
		if (responseStatus == System.Net.HttpStatusCode.OK && response != "ERROR")
		{

			JsonArray marketInformation = (JsonArray)JsonConvert.Import(response);
			if (marketInformation == null)
			{
				// A null reply also skips the second request.
				return;
			}
			if (list != null)
			{
				foreach (var pair in list)
				{
					for (int i = 0; i < marketInformation.Length; i++)
					{
						JsonObject market = (JsonObject)marketInformation[i];
						if (market["balance"].ToString().ToLower() == pair.ToLower())
						{
							// Matching is case-insensitive, and the key keeps the server's
							// spelling plus ":divider". Dictionary.Add throws on a duplicate key,
							// and nothing here catches that.
							map.Add(market["balance"].ToString() + ":divider", market["unit_amount"].ToString());
						}
					}
				}
			}
			else
			{
				for (int i = 0; i < marketInformation.Length; i++)
				{
					JsonObject market = (JsonObject)marketInformation[i];
					map.Add(market["balance"].ToString(), market["unit_amount"].ToString());
				}
			}
		}
		strUrl = BaseUrl() + "/api/v1/all-orders/";
		SendRequest(strUrl, "?pair=BTC_EUR&states=active", null, "GET", out response, out responseStatus);
		if (responseStatus == System.Net.HttpStatusCode.OK && response != "ERROR")
		{
			JsonArray balanceArray = (JsonArray)JsonConvert.Import(response);
			if (balanceArray == null)
			{
				return;
			}
			if (list != null)
			{
				foreach (var item in list)
				{
					for (int i = 0; i < balanceArray.Length; i++)
					{
						JsonObject balance = (JsonObject)balanceArray[i];

						List<string> keys = new List<string>();
						balance.ListNames(keys);
						for(int j = 0; j < keys.Count; j++)
						{
							if (keys[j].IndexOf("balance") == -1)
							{
								continue;
							}
							JsonObject bal = (JsonObject)balance[keys[j]];
							// A member named "eth_balance" yields key "eth", which is stored as
							// "eth_Frozen" only when its frozen amount is above zero.
							string key = keys[j].Replace("_balance", string.Empty);
							if (key.ToLower() != item.ToLower())
							{
								continue;
							}
							double dAmount = double.Parse(bal["frozen"].ToString());
							if (dAmount > 0)
							{
								map.Add(key +"_Frozen", bal["frozen"].ToString());
							}
						}
					}
				}
			}
			else
			{
				for (int i = 0; i < balanceArray.Length; i++)
				{
					JsonObject balance = (JsonObject)balanceArray[i];

					List<string> keys = new List<string>();
					balance.ListNames(keys);
					for (int j = 0; j < keys.Count; j++)
					{
						if (keys[j].IndexOf("balance") == -1)
						{
							continue;
						}
						JsonObject bal = (JsonObject)balance[keys[j]];
						string key = keys[j].Replace("_balance", string.Empty);
						double dAmount = double.Parse(bal["frozen"].ToString());
						if (dAmount > 0)
						{
							map.Add(key + "_Frozen", bal["frozen"].ToString());
						}
					}
				}
			}
		}
	}

	public bool GetPositions(List<Position> positions, List<string> list)
	{
		return false;
	}

	/// <summary>
	/// Returns the amount of the first depth entry as text, or an empty string for an empty array
	/// or a failed request.
	/// </summary>
	public string GetOrderBookVol(string strSymbol)
	{ string strUrl = Config.Address("FxOrderConnector.Url", "https://api.exchange.example") + "/api/v1/merge-depth/symbol=" + strSymbol;
		SendRequest(strUrl, string.Empty, null, "GET", out string response, out System.Net.HttpStatusCode responseStatus);
		if (responseStatus == System.Net.HttpStatusCode.OK && response != "ERROR")
		{
			JsonArray depthArray = (JsonArray)JsonConvert.Import(response);
			if (depthArray.Count == 0)
			{
				return string.Empty;
			}
			return ((JsonObject)depthArray[0])["amount"].ToString();
		}
		Log("GetOrderBookVol:RESTCallFailed!symbol=" + strSymbol + ",rsp=" + response);
		return string.Empty;
	}

	/// <summary>
	/// The arguments appear only in the failure log. Returns the price text when the reply's result
	/// is "true", and an empty string otherwise.
	/// </summary>
	public string GetPrice(string strFromSymbol, double dQty, string strToSymbol)
	{
		string strUrl = Config.Address("FxOrderConnector.Url", "https://api.exchange.example") + "/api/v1/public/quote/";

		SendRequest(strUrl, string.Empty, null, "GET", out string response, out System.Net.HttpStatusCode responseStatus);
		if (responseStatus == System.Net.HttpStatusCode.OK && response != "ERROR")
		{
			JsonObject quote = (JsonObject)JsonConvert.Import(response);
			if (quote["result"].ToString() != "true")
			{
				return string.Empty;
			}
			string strPrice = quote["price"].ToString();
			Log("GetPrice:price=" + strPrice);
			return strPrice;
		}
		Log("GetPrice:RESTCallFailed!from=" + strFromSymbol + ",rsp=" + response);
		return string.Empty;
	}

	public bool IsUiSocketOpen()
	{
		return true;
	}
	#endregion  //Order routings

	#region GatewayBase

	/// <summary>
	/// These explicit GatewayBase members forward to the fields above. UpdateStatusInterval sets
	/// the rate-gate window, AccountBalance is the log list, and WorkThreadsCount and
	/// OpenAccessKeysForChannel store MIN_COOLDOWN_TIME and m_bDemoRun.
	/// </summary>
	SessionQualifier GatewayBase.SessionQualifier { get { return m_SessionQualifier; } set { m_SessionQualifier = value; } }
	int GatewayBase.UpdateStatusInterval { get { return m_nCooldownTime; } set { m_nCooldownTime = value; } }
	string GatewayBase.PublicKey { get { return m_Username; } set { m_Username = value; } }
	string GatewayBase.ApiSecret { get { return m_Password; } set { m_Password = value; } }
	string GatewayBase.Passphrase { get { return ApiSecret; } set { ApiSecret = value; } }
	int GatewayBase.WorkThreadsCount { get { return MIN_COOLDOWN_TIME; } set { MIN_COOLDOWN_TIME = value; } }
	bool GatewayBase.OpenAccessKeysForChannel { get { return m_bDemoRun; } set { m_bDemoRun = value; } }
	ConnectionStatus GatewayBase.ConnectionStatus { get { return m_RestConnectionStatus; } set { m_RestConnectionStatus = value; } }
	ItemList GatewayBase.Instruments { get { return m_balances; } set { m_balances = value; } }
	List<string> GatewayBase.AccountBalance { get { return m_pairListRest; } set { m_pairListRest = value; } }

	event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { m_OnRestSocketStatus += value; } remove { m_OnRestSocketStatus -= value; } }
	event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { m_OnMessage += value; } remove { m_OnMessage -= value; } }
	event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { m_OnPrivateOrderStatus += value; } remove { m_OnPrivateOrderStatus -= value; } }

	/// <summary>
	/// GatewayBase callers must invoke CreateWorkObject first, since it runs Initialize.
	/// </summary>
	void GatewayBase.CreateWorkObject() { Initialize(); }
	void GatewayBase.RefreshQuotes() { Flush(); }
	bool GatewayBase.StartTradeConnect() { return IsUiSocketOpen(); }
	/// <summary>
	/// Each UpdateOrderStatus call performs one polling pass over all tracked orders.
	/// </summary>
	void GatewayBase.UpdateOrderStatus() { RefreshAllOrderStatus(); }
	bool GatewayBase.SendOrder(Order order) { return PlaceNewOrder(order); }
	/// <summary>
	/// The settings dictionary receives the divider and frozen entries and must not already hold
	/// those keys.
	/// </summary>
	void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetOrdersByPair(symbols, settings); }
	string GatewayBase.GetBalanceInformation(string key) { return GetOrderBookVol(key); }
	string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return GetPrice(asset, amount, destination); }

	#endregion
}
