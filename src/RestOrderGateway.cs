/*
 * Places, polls and cancels orders over a signed HTTP REST API, and raises OrderUpdated as each
 * order's state changes. Every call goes through SendRequest. It builds a sorted query of login,
 * method name, version and UTC timestamp, signs it with HMAC-SHA256 through SignPreHash, and hands
 * back the body and status code through out parameters. OpenOrder adds a copy of each accepted
 * order to Orders. GetOrdersStatus, run on each poll, queries those copies, reports new fills, and
 * removes orders it finds filled or cancelled. Initialize must run before the rest, since it
 * creates Orders, the log list and the rate gate. GatewayBase members are implemented explicitly
 * and forward to the public members below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using FXCommonObjects;

internal sealed class RestOrderGateway : GatewayBase
{
	private SessionQualifier sessionQualifier;

	private string login;

	private string secretKey;

	private string passphrase;

	private int accountId;

	private int requestIntervalMs;

	private ConnectionStatus connectionState;

	private string statusMessage;

	private ItemList logItems;

	private List<string> symbols;

	/// <summary>
	/// One-permit gate created by Initialize from RequestIntervalMs; released by Dispose24.
	/// </summary>
	public RateGate RateGate;

	private List<Order> orders;

	/// <summary>
	/// Passed to SignPreHash as the second line of the signed text, between the HTTP method and the
	/// path.
	/// </summary>
	private readonly string apiKey = "U#t43}m72^67e@9b7.?kg4$C4\"21jq\\i{36](n$04Uh_&8\\b31eL_23.88#8)161f\"61\\0}2{-a9a5b%1^Ad8-5S1^A0h/591^!5Ar]1^e?ea`46dfd]z";

	private bool isActive = false;

	/// <summary>
	/// Only RemoveOrder takes this lock; the other readers and writers of Orders do not.
	/// </summary>
	public object syncLock = new object();

	/// <summary>
	/// Unix epoch; TimestampMs counts milliseconds from it in UTC.
	/// </summary>
	private DateTime epoch = new DateTime(1970, 1, 1);

	private ulong lastTimestamp = 0UL;

	public event QuoteHandler QuoteReceived = null;

	public event OrderUpdatedHandler OrderUpdated = null;

	public event StatusChangedHandler StatusChanged = null;

	public SessionQualifier Session
	{
		get { return sessionQualifier; }
		set { sessionQualifier = value; }
	}

	public string ServerUrl
	{
		// The base address comes from the string table and cannot be changed: the setter discards
		// any value.
		get { return StringTable.Get(-473060660); }
		set { }
	}

	public string Login
	{
		get { return login; }
		set { login = value; }
	}

	public string SecretKey
	{
		get { return secretKey; }
		set { secretKey = value; }
	}

	public string Passphrase
	{
		get { return passphrase; }
		set { passphrase = value; }
	}

	public int AccountId
	{
		get { return accountId; }
		set { accountId = value; }
	}

	public bool IsActive
	{
		get { return isActive; }
		set { isActive = value; }
	}

	public int RequestIntervalMs
	{
		get { return requestIntervalMs; }
		set { requestIntervalMs = value; }
	}

	public ConnectionStatus ConnectionState
	{
		get { return connectionState; }
		set { connectionState = value; }
	}

	public string StatusMessage
	{
		get { return statusMessage; }
		set { statusMessage = value; }
	}

	public ItemList LogItems
	{
		get { return logItems; }
		set { logItems = value; }
	}

	public List<string> Symbols
	{
		get { return symbols; }
		set { symbols = value; }
	}

	public List<Order> Orders
	{
		get { return orders; }
		set { orders = value; }
	}

	/// <summary>
	/// Prepends a line holding the formatted local time, a separator and the message to Symbols, so
	/// the newest entry is at index 0. Throws if Initialize has not created Symbols yet.
	/// </summary>
	public void Log(string message)
	{
		string timestamp = DateTime.Now.ToString(StringTable.Get(-473043968));
		Symbols.Insert(0, string.Concat(timestamp, StringTable.Get(-473043713), message));
	}

	public void Dispose23()
	{
		Dispose24(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// With disposing false, as from the finalizer, the gate is not disposed; only the reference is
	/// cleared.
	/// </summary>
	protected void Dispose24(bool disposing)
	{
		if (disposing)
		{
			if (RateGate != null)
			{
				RateGate.Dispose();
			}
		}
		RateGate = null;
	}

	~RestOrderGateway()
	{
		Dispose24(false);
	}

	public string TimestampMs
	{
		get
		{
			// Stores the count as well as returning it, so lastTimestamp always holds the last
			// value read; the setter ignores assignments.
			lastTimestamp = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
			string result = lastTimestamp.ToString();
			return result;
		}
		set
		{
		}
	}

	/// <summary>
	/// Orders is replaced on every call, which drops all tracked orders. LogItems and Symbols are
	/// kept when they already exist.
	/// </summary>
	public void Initialize()
	{
		ConnectionState = ConnectionStatus.DISCONNECTED;
		// One request permit per RequestIntervalMs; with 0 the gate gets a zero-length period.
		RateGate = new RateGate(1, TimeSpan.FromMilliseconds((double)RequestIntervalMs));
		if (LogItems == null)
		{
			LogItems = new ItemList();
		}
		if (Symbols == null)
		{
			Symbols = new List<string>();
		}
		Orders = new List<Order>();
	}

	/// <summary>
	/// An index that is out of range is ignored because the exception is swallowed. For example,
	/// IndexOf returns -1 for an order that is already gone.
	/// </summary>
	public void RemoveOrder(int index)
	{
		lock (syncLock)
		{
			try
			{
				Orders.RemoveAt(index);
			}
			catch (Exception)
			{
			}
		}
	}

	public void Reset()
	{
	}

	/// <summary>
	/// Produces text such as "login?method=X&amp;oauth_version=2&amp;timestamp=..." with a UTC
	/// timestamp. The login sits in front of the '?', so after RebuildOAuthParameters the first key
	/// is "login?method".
	/// </summary>
	private string GetTimestampedRequestPath()
	{
		string result = string.Format("{0}?method={1}&oauth_version={2}&timestamp={3}", new object[]
		{
			Login,
			StringTable.Get(-473059577),
			2,
			DateTime.UtcNow.ToString("yMMdd-HH:mm:ss.fff")
		});
		return result;
	}

	/// <summary>
	/// Splits the text at '&amp;'. Each key is the text before the first '=', and each value is the
	/// text after the last '=', upper-case URL-encoded. Pairs are emitted in key order. A repeated
	/// key makes Add throw; SendRequest catches this as a build failure.
	/// </summary>
	private string RebuildOAuthParameters(string parameters)
	{
		StringBuilder stringBuilder = new StringBuilder("");
		SortedDictionary<string, string> sortedDictionary = new SortedDictionary<string, string>();
		string[] pairs = parameters.Split(new char[]
		{
			'&'
		});
		foreach (string pair in pairs)
		{
			string[] parts = pair.Split(new char[]
			{
				'='
			});
			sortedDictionary.Add(parts.First<string>(), this.UrlEncodeUpper(parts.Last<string>()));
		}
		foreach (KeyValuePair<string, string> keyValuePair in sortedDictionary)
		{
			stringBuilder.Append(keyValuePair.Key).Append('=').Append(keyValuePair.Value).Append('&');
		}
		string result = stringBuilder.ToString().TrimEnd(new char[]
		{
			'&'
		});
		return result;
	}

	/// <summary>
	/// Encodes one character at a time. A character whose encoding is a single character stays as
	/// it is, so 'a' stays 'a'. Longer encodings are upper-cased, so ':' becomes "%3A". A space
	/// encodes to "+", which is one character long, so the space itself is kept.
	/// </summary>
	public string UrlEncodeUpper(string value)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (char c in value)
		{
			if (HttpUtility.UrlEncode(c.ToString(), Encoding.UTF8).Length > 1)
			{
				stringBuilder.Append(HttpUtility.UrlEncode(c.ToString(), Encoding.UTF8).ToUpper());
			}
			else
			{
				stringBuilder.Append(c);
			}
		}
		string result = stringBuilder.ToString();
		return result;
	}

	private static string SignHmacSha256(string message, string key)
	{
		// The key's UTF-8 bytes key the HMAC; the 32-byte digest is returned as Base64.
		HMACSHA256 hmacsha = new HMACSHA256(Encoding.UTF8.GetBytes(key));
		string result;
		try
		{
			byte[] value = hmacsha.ComputeHash(Encoding.UTF8.GetBytes(message));
			result = Convert.ToBase64String(value);
		}
		finally
		{
			if (hmacsha != null)
			{
				hmacsha.Dispose();
			}
		}
		return result;
	}

	/// <summary>
	/// Signed text is the upper-cased method, key and path, each ending in a newline, followed by
	/// the parameters sorted with string.Compare and joined by '&amp;'. The Base64 signature is
	/// URL-encoded afterwards, so '+', '/' and '=' become %2B, %2F and %3D.
	/// </summary>
	private string SignPreHash(string method, string key, string path, string parameters)
	{
		string text = string.Empty;
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(method.ToString().ToUpper()).Append('\n').Append(key).Append('\n').Append(path).Append('\n');
		string[] array = parameters.Split(new char[]
		{
			'&'
		});
		List<string> list = new List<string>();
		foreach (string item in array)
		{
			list.Add(item);
		}
		list.Sort(delegate(string left, string right)
		{
			int result = string.Compare(left, right);
			return result;
		});
		foreach (string value in list)
		{
			stringBuilder.Append(value).Append('&');
		}
		text = stringBuilder.ToString().TrimEnd(new char[]
		{
			'&'
		});
		text = RestOrderGateway.SignHmacSha256(text, SecretKey);
		string signature = this.UrlEncodeUpper(text);
		return signature;
	}

	/// <summary>
	/// Request building and sending are caught separately. A failure while building returns a fixed
	/// sentinel text with ExpectationFailed; the callers below compare responses against that text.
	/// A successful reply always reports OK, whatever 2xx code the server sent.
	/// </summary>
	public void SendRequest(string url, string path, string body, string method, out string response, out HttpStatusCode statusCode)
	{
		HttpWebRequest httpWebRequest = null;
		try
		{
			// Both settings are process-wide and affect every HttpWebRequest in the application,
			// not only this gateway.
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
			// A GET body is joined onto the signed query, so its parameters are signed and sent in
			// the URL. POST bodies are not signed and are written to the request stream instead.
			string text = this.RebuildOAuthParameters(this.GetTimestampedRequestPath() + ((method == "GET") ? body : string.Empty));
			string sign = this.SignPreHash(method, apiKey, path, text);
			text += "&oauth_signature=";
			text += sign;
			// The address is always ServerUrl plus path; the query carries the signed parameters
			// with oauth_signature last.
			string str = ServerUrl + path + "?" + text;
			httpWebRequest = (HttpWebRequest)WebRequest.Create(str);
			httpWebRequest.UserAgent = "C#REST";
			if (method == "GET")
			{
				httpWebRequest.ContentType = "application/x-www-form-urlencoded";
			}
			else
			{
				httpWebRequest.ContentType = "application/json; charset=utf-8";
			}
			httpWebRequest.Method = method;
			// A reply that does not come within 100 s fails the request instead of blocking.
			httpWebRequest.Timeout = 100000;
			httpWebRequest.Proxy = null;
		}
		catch (Exception)
		{
			statusCode = HttpStatusCode.ExpectationFailed;
			response = "Api.cs: OAuth Access Request Failed\nException:\n";
			return;
		}
		try
		{
			// An empty POST body is not written, so the request goes out without a body stream.
			if (method == "POST" && body != string.Empty)
			{
				StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
				try
				{
					streamWriter.Write(body);
				}
				finally
				{
					if (streamWriter != null)
					{
						streamWriter.Dispose();
					}
				}
			}
			HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			Stream responseStream = httpWebResponse.GetResponseStream();
			StreamReader streamReader = new StreamReader(responseStream);
			response = streamReader.ReadToEnd();
			responseStream.Close();
			httpWebResponse.Close();
			statusCode = HttpStatusCode.OK;
		}
		catch (WebException webException)
		{
			// An HTTP error reply carries the server's own status and body back to the caller. A
			// network failure with no reply yields ExpectationFailed and the exception message.
			if (webException.Response != null)
			{
				StreamReader errorReader = new StreamReader(webException.Response.GetResponseStream());
				string errorText = errorReader.ReadToEnd();
				statusCode = ((HttpWebResponse)webException.Response).StatusCode;
				errorReader.Close();
				webException.Response.Close();
				response = errorText;
			}
			else
			{
				statusCode = HttpStatusCode.ExpectationFailed;
				response = webException.Message;
			}
		}
		catch (Exception ex)
		{
			statusCode = HttpStatusCode.ExpectationFailed;
			response = ex.Message;
		}
	}

	/// <summary>
	/// Reads the fill list of one order and rebuilds Attempts as the number of fills and Balance as
	/// the sum of price times amount. GetOrdersStatus then divides Balance by Quantity to get an
	/// average fill price.
	/// </summary>
	private void GetOrderDetails(Order order)
	{
		string text = string.Empty;
		HttpStatusCode httpStatusCode = HttpStatusCode.NotFound;
		string path = "trading/show_order?id=" + order.Account + "";
		text = string.Empty;
		httpStatusCode = HttpStatusCode.NotFound;
		this.SendRequest(string.Empty, path, string.Empty, "GET", out text, out httpStatusCode);
		// A non-SUCCESS reply leaves Attempts and Balance unchanged.
		if (httpStatusCode == HttpStatusCode.OK && text != "Api.cs: OAuth Access Request Failed\nException:\n")
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(text);
			string value = jsonObject["response"].ToString();
			if (value != "SUCCESS")
			{
				return;
			}
			JsonArray jsonArray = (JsonArray)jsonObject["orders"];
			double totalAmount = 0.0;
			order.Attempts = 0;
			order.Balance = 0.0;
			int index = 0;
			while (index < jsonArray.Length)
			{
				JsonObject fill = (JsonObject)jsonArray[index];
				double price = (fill["amount_k"] == null) ? 0.0 : double.Parse(fill["amount_k"].ToString());
				double amount = (fill["amount"] == null) ? 0.0 : double.Parse(fill["amount"].ToString());
				double open = (fill["open"] == null) ? 0.0 : double.Parse(fill["open"].ToString());
				// A fill with no usable price is priced as open divided by amount. For example,
				// amount 2 and open 3 give 1.5.
				if (price < 1E-08 && amount > 0.0)
				{
					price = open / amount;
				}
				totalAmount += amount;
				Order current = order;
				current.Attempts = current.Attempts + 1;
				order.Balance = order.Balance + price * amount;
				// Swap holds the quantity already reported. A running total above it, but not
				// equal to the full quantity within 1e-6, raises a partial event. When
				// GetOrdersStatus calls this after setting FILLED, this branch never runs.
				if (order.Status != ordStatus.FILLED && totalAmount > order.Swap && Math.Abs(totalAmount - order.Quantity) > 1E-06)
				{
					order.Swap = totalAmount;
					Order partial = new Order(order);
					partial.Status = ordStatus.PARTIALY_FILLED;
					partial.Quantity = amount;
					partial.FillPrice = price;
					this.Log(string.Format("Status of {0}@{1} ({2}) at {3}! OpenAmount: {4}; Request Text: {5}", new object[]
					{
						partial.Quantity.ToString("#.#"),
						order.Quantity.ToString("#.#"),
						order.Account,
						partial.FillPrice.ToString("mm/dd/yyyy"),
						(order.Quantity - order.Swap).ToString("#.#"),
						text
					}));
					OrderUpdated?.Invoke(this, partial);
				}
				index++;
			}
		}
	}

	/// <summary>
	/// Polls each tracked order once. Codes 4 to 7 map to pending-new, open, filled and partially
	/// filled; any other code skips the order. Any exception, such as a missing JSON field, logs
	/// the stack trace and ends the whole pass.
	/// </summary>
	public void GetOrdersStatus()
	{
		try
		{
			if (Orders.Count < 1)
			{
				return;
			}
			for (int i = 0; i < Orders.Count; i++)
			{
				Order order = Orders[i];
				string path = "trading/show_order";
				string body = string.Concat(new string[]
				{
					"id=",
					order.Venue,
					"&id=",
					order.Account,
					"&trailingStop=N"
				});
				string response = string.Empty;
				HttpStatusCode httpStatusCode = HttpStatusCode.NotFound;
				this.SendRequest(string.Empty, path, body, "POST", out response, out httpStatusCode);
				if (httpStatusCode == HttpStatusCode.OK && response != "Api.cs: OAuth Access Request Failed\nException:\n")
				{
					// If the order left the list while its request was in flight, the rest of the
					// pass is abandoned.
					if (Orders.IndexOf(order) < 0)
					{
						return;
					}
					JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
					string value = jsonObject["response"].ToString();
					if (value == "SUCCESS")
					{
						JsonArray jsonArray = (JsonArray)jsonObject["orders"];
						JsonObject orderObject = (JsonObject)jsonArray[0];
						int code = int.Parse(orderObject["response"].ToString());
						string state = "UNKNOWN";
						if (code == 4)
						{
							state = "PENDING_NEW";
						}
						if (code == 5)
						{
							state = "OPEN";
						}
						if (code == 6)
						{
							state = "FILLED";
						}
						if (code == 7)
						{
							state = "PARTIALY_FILLED";
						}
						if (state.Contains("UNKNOWN"))
						{
							continue;
						}
						if (state == "FILLED")
						{
							order.Status = ordStatus.FILLED;
							this.GetOrderDetails(order);
							// Uses the average over the reported fills when there were any;
							// otherwise the single amount_k value.
							if (order.Attempts > 0)
							{
								order.FillPrice = order.Balance / order.Quantity;
							}
							else
							{
								order.FillPrice = double.Parse(orderObject["amount_k"].ToString());
							}
							this.Log(string.Format("Order executed! Id: {0}, Quote: {1}, Request Text: {2}", order.Account, order.FillPrice.ToString("mm/dd/yyyy"), response));
							OrderUpdated?.Invoke(this, order);
							this.RemoveOrder(Orders.IndexOf(order));
							// Removing shrinks the list, so the loop restarts at index 0. Orders
							// already checked are queried again in the same pass.
							i = -1;
						}
						else if (state == "PARTIALY_FILLED" || state == "OPEN")
						{
							// amount_k is treated as the cumulative filled quantity. For example,
							// with Quantity 10 and Swap 3, a value of 7 gives a partial of 4. Swap
							// becomes 7, and the logged open amount is 3.
							double filledAmount = double.Parse(orderObject["amount_k"].ToString());
							if (order.Status != ordStatus.FILLED && filledAmount > order.Swap && Math.Abs(filledAmount - order.Quantity) > 1E-06)
							{
								double execAmount = filledAmount - order.Swap;
								order.Swap = filledAmount;
								Order partial = new Order(order);
								partial.Status = ordStatus.PARTIALY_FILLED;
								partial.Quantity = execAmount;
								partial.FillPrice = double.Parse(orderObject["limit_fix_fill_price"].ToString());
								this.Log(string.Format("Status of {0}@{1} ({2}) at {3}! OpenAmount: {4}; Request Text: {5}", new object[]
								{
									partial.Quantity.ToString("#.#"),
									order.Quantity.ToString("#.#"),
									order.Account,
									partial.FillPrice.ToString("mm/dd/yyyy"),
									(order.Quantity - order.Swap).ToString("#.#"),
									response
								}));
								OrderUpdated?.Invoke(this, partial);
							}
							// An order reported open or partially filled is closed out here as
							// CANCELED and removed, after any new fill is reported.
							this.Log(string.Format("Request order {0} cancellation executed, Reuest Text: {1}", order.Account, response));
							order.Status = ordStatus.CANCELED;
							OrderUpdated?.Invoke(this, order);
							this.RemoveOrder(Orders.IndexOf(order));
							i = -1;
						}
						else if (state == "PENDING_NEW")
						{
							// A pending order only reports new fills; it stays in Orders for the
							// next poll.
							double filledAmount = double.Parse(orderObject["amount_k"].ToString());
							if (order.Status != ordStatus.FILLED && filledAmount > order.Swap && Math.Abs(filledAmount - order.Quantity) > 1E-06)
							{
								double execAmount = filledAmount - order.Swap;
								order.Swap = filledAmount;
								Order partial = new Order(order);
								partial.Status = ordStatus.PARTIALY_FILLED;
								partial.Quantity = execAmount;
								partial.FillPrice = double.Parse(orderObject["limit_fix_fill_price"].ToString());
								this.Log(string.Format("Status of {0}@{1} ({2}) at {3}! OpenAmount: {4}; Request Text: {5}", new object[]
								{
									partial.Quantity.ToString("#.#"),
									order.Quantity.ToString("#.#"),
									order.Account,
									partial.FillPrice.ToString("mm/dd/yyyy"),
									(order.Quantity - order.Swap).ToString("#.#"),
									response
								}));
								OrderUpdated?.Invoke(this, partial);
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			this.Log(StringTable.Get(-473044228) + ex.StackTrace);
		}
	}

	public bool CanModify(Order order)
	{
		return false;
	}

	public bool CanCancel(Order order)
	{
		return true;
	}

	/// <summary>
	/// Fills in defaults before building the request: a blank symbol becomes the tick count, and a
	/// requested price below 1e-8 becomes 1.0.
	/// </summary>
	public bool OpenOrder(Order order)
	{
		this.Log("Send OpenOrder Request: " + order.ToString());
		string path = "OPEN_API_PATH_TBD";
		if (order.Symbol == string.Empty)
		{
			order.Symbol = Environment.TickCount.ToString();
		}
		if (order.RequestedPrice < 1E-08)
		{
			order.RequestedPrice = 1.0;
		}
		// The quantity goes in the rate field with up to seven decimals. The price goes in the
		// amount field rounded to a whole number, so 2.6 is sent as "3".
		double rate = order.Quantity;
		string side = (order.Side == ordSide.SELL) ? "S" : "B";
		string stop = "N";
		if (order.IsSimulated)
		{
			stop = "Y";
		}
		double price = order.RequestedPrice;
		string amount = price.ToString("#");
		if (order.OrderType == ordType.LIMIT)
		{
			price = order.LimitPrice;
			amount = price.ToString("#");
		}
		int rank = order.Rank;
		string orderType = rank.ToString();
		// Non-limit orders always send "ICE". Limit orders send FOK or IOC when asked, and GTC
		// otherwise.
		string timeInForce = "ICE";
		if (order.OrderType == ordType.LIMIT)
		{
			if (order.TimeInForce != ordTimeInForce.FOK && order.TimeInForce != ordTimeInForce.IOC)
			{
				timeInForce = "GTC";
			}
			if (order.TimeInForce == ordTimeInForce.FOK)
			{
				timeInForce = "FOK";
			}
			if (order.TimeInForce == ordTimeInForce.IOC)
			{
				timeInForce = "IOC";
			}
		}
		string request = string.Concat(new string[]
		{
			"id=",
			order.Venue,
			"&amount=",
			amount,
			"&ocoBulkId=&rate=",
			rate.ToString("#.#######"),
			"&side=",
			side,
			"&size_percent_band=0&stop=",
			stop,
			"&order_type=",
			orderType,
			"&time_in_force=",
			timeInForce,
			"&trailingStop=N"
		});
		this.Log("Request Text: id=" + request);
		string response;
		HttpStatusCode httpStatusCode;
		this.SendRequest(string.Empty, path, request, "POST", out response, out httpStatusCode);
		if (httpStatusCode == HttpStatusCode.OK && response != "Api.cs: OAuth Access Request Failed\nException:\n")
		{
			this.Log(StringTable.Get(-473044134) + response);
			try
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
				string result = jsonObject["response"].ToString();
				if (result == "FAILED")
				{
					order.Note = jsonObject["message"].ToString();
					order.Status = ordStatus.REJECTED;
					OrderUpdated?.Invoke(this, order);
					this.Log(string.Format("Response for request {0}", order.Note));
					return false;
				}
				if (result == "SUCCESS")
				{
					// The order id is read from the orders object. The copy added to Orders is
					// taken before the status changes to OPENED, so it keeps whatever status the
					// order had.
					JsonObject data = (JsonObject)jsonObject["orders"];
					order.Account = data["orderID"].ToString();
					this.Orders.Add(new Order(order));
					this.Log(string.Format("Request order {0} transmited, response text: {1}", order.Account, response));
					order.Status = ordStatus.OPENED;
					OrderUpdated?.Invoke(this, order);
					return true;
				}
			}
			catch (Exception ex)
			{
				order.Note = ex.Message;
				this.Log("Exception handler! " + ex.StackTrace);
				order.Status = ordStatus.REJECTED;
				OrderUpdated?.Invoke(this, order);
				return false;
			}
		}
		else
		{
			order.Note = response;
			order.Status = ordStatus.REJECTED;
			OrderUpdated?.Invoke(this, order);
			this.Log(string.Format("Error! Response http status code = {0}, response text: {1}", httpStatusCode.ToString(), response));
			return false;
		}
		// Reached when the reply is neither FAILED nor SUCCESS; such an order is not tracked, yet
		// true is returned.
		return true;
	}

	/// <summary>
	/// Marks every tracked copy with the same id as hedged, then asks the server to cancel. Success
	/// only logs. The order leaves Orders later, when GetOrdersStatus sees it open and marks it
	/// CANCELED. A reply that cannot be parsed is swallowed and counts as success.
	/// </summary>
	public bool CancelOrder(Order order)
	{
		this.Log("Send CancelOrderRequest for order Id=" + order.Account);
		int index = 0;
		while (index < Orders.Count)
		{
			if (Orders[index].Account == order.Account)
			{
				Orders[index].IsHedged = true;
			}
			index++;
		}
		string body = string.Concat(new string[]
		{
			"id=",
			order.Venue,
			"&id=",
			order.Account,
			"&trailingStop=N"
		});
		string response;
		HttpStatusCode httpStatusCode;
		this.SendRequest(string.Empty, "OPEN_API_PATH_TBD", body, "POST", out response, out httpStatusCode);
		if (httpStatusCode == HttpStatusCode.OK && response != "Api.cs: OAuth Access Request Failed\nException:\n")
		{
			try
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
				string value = jsonObject["response"].ToString();
				if (value == "SUCCESS")
				{
					this.Log(string.Format(StringTable.Get(-473047682), order.Account, response));
				}
				else
				{
					order.Status = ordStatus.CANCEL_REJECTED;
					OrderUpdated?.Invoke(this, order);
					this.Log(string.Format("Attempt to cancel order {0} rejected! Response text: {1}", order.Account, response));
					return false;
				}
			}
			catch (Exception)
			{
			}
		}
		else
		{
			order.Status = ordStatus.CANCEL_REJECTED;
			OrderUpdated?.Invoke(this, order);
			this.Log(string.Format("Attempt to cancel order {0} Unsuccessfull! Response HTTP StatusCode = {1}Response text: {2}", order.Account, httpStatusCode.ToString(), response));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Fills prices with bid strings keyed by currency from the offers reply. Nothing is added
	/// unless symbolList is null.
	/// </summary>
	public void GetSecuritiesPrices(List<string> symbolList, Dictionary<string, string> prices)
	{
		string response;
		HttpStatusCode httpStatusCode;
		this.SendRequest(string.Empty, "trading/get_offers", string.Empty, "POST", out response, out httpStatusCode);
		if (httpStatusCode == HttpStatusCode.OK && response != "Api.cs: OAuth Access Request Failed\nException:\n")
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
			if (jsonObject["response"].ToString() != "SUCCESS")
			{
				return;
			}
			JsonArray offers = (JsonArray)jsonObject["orders"];
			if (offers == null)
			{
				return;
			}
			if (symbolList != null)
			{
				return;
			}
			int index = 0;
			while (index < offers.Length)
			{
				JsonObject offer = (JsonObject)offers[index];
				try
				{
					// Offers with a bid of zero or less are skipped. A bad number, or a currency
					// already in prices, throws inside the try and skips only that offer.
					double bid = double.Parse(offer["bid"].ToString());
					if (bid > 0.0)
					{
						prices.Add(offer["currency"].ToString(), offer["bid"].ToString());
					}
				}
				catch (Exception)
				{
				}
				index++;
			}
		}
	}

	/// <summary>
	/// Positions are not reported: the lists are left as passed and false is returned.
	/// </summary>
	public bool GetPositions(List<Position> positions, List<string> symbolList)
	{
		return false;
	}

	/// <summary>
	/// Sends a GET whose text is joined onto the signed query and returns the HbsSecurityId from
	/// Results. On any failure it logs and returns an empty string.
	/// </summary>
	public string GetHbsIdBySecurity(string security)
	{
		string body = "GetHBSIdBySecurityId?accountId=" + security;
		string url = ServerUrl + "/api/hbssecurity";
		HttpStatusCode httpStatusCode;
		string response;
		this.SendRequest(url, string.Empty, body, "GET", out response, out httpStatusCode);
		if (httpStatusCode == HttpStatusCode.OK && response != "Api.cs: OAuth Access Request Failed\nException:\n")
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
			bool success = bool.Parse(jsonObject["Success"].ToString());
			if (success)
			{
				JsonObject results = (JsonObject)jsonObject["Results"];
				return results["HbsSecurityId"].ToString();
			}
			this.Log("Error obtaining openBSidId for tick(" + security + ")! " + jsonObject["ErrorMessage"].ToString());
		}
		else
		{
			this.Log(StringTable.Get(-473050177) + security + ")! " + response);
		}
		return string.Empty;
	}

	public string GetDmaIdBySecurityQty(string hbsSecurityId, double quantity, string isBuyMode)
	{
		// The quantity is formatted "#.#", so 1500 is sent as "1500" and 0.5 as ".5".
		string body = "GetHBSIdBySecurityId?accountId=" + hbsSecurityId + "&quantity=" + quantity.ToString("#.#") + "&isBuyMode=" + isBuyMode;
		string url = ServerUrl + "/api/dmasecurity";
		HttpStatusCode httpStatusCode;
		string response;
		this.SendRequest(url, string.Empty, body, "GET", out response, out httpStatusCode);
		if (httpStatusCode == HttpStatusCode.OK && response != "Api.cs: OAuth Access Request Failed\nException:\n")
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(response);
			bool success = bool.Parse(jsonObject["Success"].ToString());
			if (success)
			{
				JsonObject results = (JsonObject)jsonObject["Results"];
				string dmaId = results["DMASecurityId"].ToString();
				this.Log("Obtained DMASecurityId " + dmaId);
				return dmaId;
			}
			this.Log("Error obtaining openBSidId for tick(" + hbsSecurityId + ")! " + jsonObject["ErrorMessage"].ToString());
		}
		else
		{
			this.Log("Error obtaining openBSidId for tick(" + hbsSecurityId + ")! " + response);
		}
		return string.Empty;
	}

	/// <summary>
	/// Always reports ready; StartTradeConnect returns this value.
	/// </summary>
	public bool IsReady()
	{
		return true;
	}

	#region GatewayBase

	/// <summary>
	/// Each explicit member forwards to a public member here even where the names differ. For
	/// example, WorkThreadsCount reads and writes AccountId, and AccountBalance is the Symbols list
	/// that Log writes to.
	/// </summary>
	SessionQualifier GatewayBase.SessionQualifier { get { return Session; } set { Session = value; } }

	int GatewayBase.UpdateStatusInterval { get { return RequestIntervalMs; } set { RequestIntervalMs = value; } }

	string GatewayBase.PublicKey { get { return Login; } set { Login = value; } }

	string GatewayBase.ApiSecret { get { return SecretKey; } set { SecretKey = value; } }

	int GatewayBase.WorkThreadsCount { get { return AccountId; } set { AccountId = value; } }

	bool GatewayBase.OpenAccessKeysForChannel { get { return IsActive; } set { IsActive = value; } }

	ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectionState; } set { ConnectionState = value; } }

	ItemList GatewayBase.Instruments { get { return LogItems; } set { LogItems = value; } }

	List<string> GatewayBase.AccountBalance { get { return Symbols; } set { Symbols = value; } }

	event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }

	event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteReceived += value; } remove { QuoteReceived -= value; } }

	event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

	/// <summary>
	/// Initialize runs through CreateWorkObject; UpdateOrderStatus runs the polling pass.
	/// </summary>
	void GatewayBase.CreateWorkObject() { Initialize(); }

	void GatewayBase.RefreshQuotes() { Reset(); }

	bool GatewayBase.StartTradeConnect() { return IsReady(); }

	void GatewayBase.UpdateOrderStatus() { GetOrdersStatus(); }

	bool GatewayBase.SendOrder(Order order) { return OpenOrder(order); }

	void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetSecuritiesPrices(symbols, settings); }

	string GatewayBase.GetBalanceInformation(string key) { return GetHbsIdBySecurity(key); }

	string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return GetDmaIdBySecurityQty(asset, amount, destination); }

	#endregion
}
