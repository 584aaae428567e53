using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Jayrock.Json;
using Jayrock.Json.Conversion;

internal sealed class FxOrderClient : GatewayBase
{
	public PennedObjects.RateLimiting.RateGate rateGate;

	public object syncRoot = new object();

	private DateTime epoch = new DateTime(1970, 1, 1);

	private ulong lastTimestamp;

	private HMACSHA384 hmac;

	public FXCommonObjects.SessionQualifier SessionQualifier { get; set; }

	public string BaseUrl
	{
		get
		{
			return StringTable.ye(-473048452);
		}
		set
		{
		}
	}

	public string ApiKey { get; set; }

	public string AccountId { get; set; }

	public string AccountIdValue { get; set; }

	public int Timeout { get; set; }

	public bool IsActive { get; set; }

	public int RateLimitMs { get; set; }

	public FXCommonObjects.ConnectionStatus Status { get; set; }

	public string StatusText { get; set; }

	public ItemList Instruments { get; set; }

	public List<string> LogLines { get; set; }

	public List<Order> Orders { get; set; }

	public event QuoteHandler QuoteUpdated;

	public event OrderUpdatedHandler OrderUpdated;

	public event StatusChangedHandler StatusChanged;

	/// <summary>
	/// The newest line goes first. Logging errors are swallowed so that logging never interrupts
	/// trading calls.
	/// </summary>
	public void Log(string message)
	{
		try
		{
			string text = DateTime.Now.ToString(StringTable.ye(-473043968));
			LogLines.Insert(0, text + StringTable.ye(-473043713) + message);
		}
		catch (Exception)
		{
		}
	}

	public void Dispose16()
	{
		Dispose17(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The gate is disposed only on the explicit path. From the finalizer the reference is just
	/// dropped.
	/// </summary>
	protected void Dispose17(bool disposing)
	{
		if (disposing)
		{
			if (rateGate != null)
			{
				rateGate.Dispose();
			}
		}
		rateGate = null;
	}

	~FxOrderClient()
	{
		Dispose17(false);
	}

	/// <summary>
	/// Milliseconds since the Unix epoch, taken from UtcNow. Each read also stores the value in
	/// lastTimestamp.
	/// </summary>
	public string GetTimestampMs
	{
		get
		{
			lastTimestamp = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
			return lastTimestamp.ToString();
		}
		set
		{
		}
	}

	/// <summary>
	/// Must run before any signed request, because the HMAC key is built here from the UTF-8 bytes
	/// of AccountId. Orders is always reset, while existing instruments and log lines are kept.
	/// </summary>
	public void Initialize()
	{
		Status = FXCommonObjects.ConnectionStatus.DISCONNECTED;
		hmac = new HMACSHA384(Encoding.UTF8.GetBytes(AccountId));
		// The gate admits one call per RateLimitMs milliseconds.
		rateGate = new PennedObjects.RateLimiting.RateGate(1, TimeSpan.FromMilliseconds((double)RateLimitMs));
		if (Instruments == null)
		{
			Instruments = new ItemList();
		}
		if (LogLines == null)
		{
			LogLines = new List<string>();
		}
		Orders = new List<Order>();
	}

	/// <summary>
	/// Serialized on syncRoot. An out-of-range index is ignored.
	/// </summary>
	public void RemoveOrderAt(int index)
	{
		lock (syncRoot)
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

	public void UpdateQuotes()
	{
		string result = string.Empty;
		string text = null;
		string text2 = StringTable.ye(-473043740);
		StringBuilder stringBuilder = new StringBuilder();
		text = BaseUrl + StringTable.ye(-473048484);
		text2 = StringTable.ye(-473043740);
		for (int i = 0; i < Instruments.Count; i++)
		{
			Instrument instrument = Instruments[i];
			stringBuilder.Append(StringTable.ye(-473048526) + instrument.Name + StringTable.ye(-473039643));
		}
		stringBuilder.Length--;
		Hashing.SendHttpRequest(text, result, null, text2, StringTable.ye(-473042113), string.Empty, out var ret, out var responseStatusCode, out var contentType, string.Empty);
		if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
		{
			int num = 1;
			try
			{
				while (num < ret.Length)
				{
					int num2;
					int num3;
					// Each iteration scans from just past an opening bracket to the next ']', so
					// the reply is read as an array of flat arrays. num starts at 1 to skip the
					// outer opening bracket.
					for (num2 = (num3 = num + 1); ret[num] != ']'; num++)
					{
					}
					// Reaching the last character means this ']' closes the outer array, so no
					// inner array is left to read.
					if (num == ret.Length - 1)
					{
						break;
					}
					num3 = num;
					string s = ret.Substring(num2, num3 - num2);
					s = s.Replace(StringTable.ye(-473048518), string.Empty);
					// Fields by position: 0 is the prefixed instrument name, 1 bid price, 2 bid
					// size, 3 ask price, 4 ask size. Fewer fields throw, and the catch below ends
					// parsing for the rest of the reply.
					string[] array = s.Split(',');
					for (int j = 0; j < Instruments.Count; j++)
					{
						Instrument instrument = Instruments[j];
						if (StringTable.ye(-473048526) + instrument.Name == array[0])
						{
							double previousBid = instrument.bidPrice;
							double previousAsk = instrument.askPrice;
							instrument.bidPrice = double.Parse(array[1]);
							instrument.bidSize = double.Parse(array[2]);
							instrument.askPrice = double.Parse(array[3]);
							instrument.askSize = double.Parse(array[4]);
							instrument.bidTime = DateTime.Now;
							instrument.askTime = DateTime.Now;
							// QuoteUpdated fires only when bid or ask moved by more than 1e-6. A
							// size-only change updates the instrument silently.
							if ((Math.Abs(instrument.bidPrice - previousBid) > 1E-06 || Math.Abs(instrument.askPrice - previousAsk) > 1E-06) && QuoteUpdated != null)
							{
								QuoteUpdated(this, instrument);
							}
						}
					}
					// Skips the "]," between inner arrays so num lands on the next '[', and the
					// next pass starts one character later.
					num += 2;
				}
			}
			catch (Exception ex)
			{
				Log(string.Format(StringTable.ye(-473043614), ex.Message));
			}
		}
		else
		{
			Log(string.Format(StringTable.ye(-473043644), responseStatusCode, Hashing.ExtractSegment(ret), contentType));
		}
	}

	public void SendRequest(string url, string nonce, string content, string method, out string ret, out HttpStatusCode responseStatusCode)
	{
		HttpWebRequest httpWebRequest = null;
		ret = string.Empty;
		try
		{
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.UserAgent = StringTable.ye(-473042057);
			httpWebRequest.ContentType = StringTable.ye(-473046715);
			httpWebRequest.Accept = StringTable.ye(-473046715);
			httpWebRequest.Method = method;
			httpWebRequest.Proxy = null;
			string text = GetTimestampMs;
			// The payload embeds the nonce, the millisecond timestamp and the request content. It
			// is Base64-encoded, and the HMAC is computed over the Base64 text, not the raw
			// payload.
			string s = StringTable.ye(-473048007) + string.Format(StringTable.ye(-473048542), nonce, text) + content + StringTable.ye(-473047849);
			// Clearing content means the request body is never written. The content reaches the
			// server only inside the signed payload header.
			content = null;
			string s2 = Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
			byte[] bytes = Encoding.UTF8.GetBytes(s2);
			byte[] inArray = hmac.ComputeHash(bytes);
			// The signature is sent as lowercase hex. The header carries the key, the Base64
			// payload and this digest.
			string value = Hashing.ToHexFormatted(inArray).ToLower();
			httpWebRequest.Headers.Add(StringTable.ye(-473048562), ApiKey);
			httpWebRequest.Headers.Add(StringTable.ye(-473048323), s2);
			httpWebRequest.Headers.Add(StringTable.ye(-473048343), value);
		}
		catch (Exception)
		{
			// ExpectationFailed marks a failure that happened before any network call. Callers
			// only test for OK or NotFound, so it counts as a generic failure.
			responseStatusCode = HttpStatusCode.ExpectationFailed;
			ret = StringTable.ye(-473042166);
			return;
		}
		try
		{
			if (content != null)
			{
				StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
				try
				{
					streamWriter.Write(content);
				}
				finally
				{
					if (streamWriter != null)
					{
						((IDisposable)streamWriter).Dispose();
					}
				}
			}
			HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			Stream responseStream = httpWebResponse.GetResponseStream();
			StreamReader streamReader = new StreamReader(responseStream);
			ret = streamReader.ReadToEnd();
			responseStream.Close();
			httpWebResponse.Close();
			responseStatusCode = HttpStatusCode.OK;
		}
		catch (WebException ex)
		{
			// For HTTP error statuses the server's error body is returned in ret, so callers can
			// log the exchange's message.
			if (ex.Response != null)
			{
				StreamReader streamReader2 = new StreamReader(ex.Response.GetResponseStream());
				string text2 = streamReader2.ReadToEnd();
				responseStatusCode = ((HttpWebResponse)ex.Response).StatusCode;
				streamReader2.Close();
				ex.Response.Close();
				ret = text2;
			}
			else
			{
				responseStatusCode = HttpStatusCode.ExpectationFailed;
				ret = ex.Message;
			}
		}
		catch (Exception ex2)
		{
			responseStatusCode = HttpStatusCode.ExpectationFailed;
			ret = ex2.Message;
		}
	}

	public void CheckOrders()
	{
		try
		{
			if (Orders.Count < 1)
			{
				return;
			}
			string content = null;
			for (int i = 0; i < Orders.Count; i++)
			{
				Order order = Orders[i];
				string url = BaseUrl + StringTable.ye(-473048381);
				content = StringTable.ye(-473039643) + string.Format(StringTable.ye(-473048387), order.Account);
				string ret = string.Empty;
				HttpStatusCode responseStatusCode = HttpStatusCode.NotFound;
				SendRequest(url, StringTable.ye(-473048426), content, StringTable.ye(-473042169), out ret, out responseStatusCode);
				if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
				{
					// If the order left Orders during the request, for example through
					// RemoveOrderAt from another thread, the pass stops rather than acting on a
					// stale index.
					if (Orders.IndexOf(order) < 0)
					{
						break;
					}
					JsonObject jsonObject = (JsonObject)JsonConvert.Import(ret);
					bool flag = bool.Parse(jsonObject[StringTable.ye(-473048447)].ToString());
					bool flag2 = bool.Parse(jsonObject[StringTable.ye(-473048205)].ToString());
					double.Parse(jsonObject[StringTable.ye(-473043827)].ToString());
					double num = double.Parse(jsonObject[StringTable.ye(-473048210)].ToString());
					double.Parse(jsonObject[StringTable.ye(-473048252)].ToString());
					double num2 = double.Parse(jsonObject[StringTable.ye(-473047155)].ToString());
					double num3 = double.Parse(jsonObject[StringTable.ye(-473047961)].ToString());
					// Both flags false is treated as a complete fill. The second flag set means
					// the order was cancelled, possibly after a partial fill. The first flag alone
					// with more executed means a new partial fill.
					if (!flag && !flag2)
					{
						order.FillPrice = num;
						order.Status = FXCommonObjects.ordStatus.FILLED;
						Log(string.Format(StringTable.ye(-473048258), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433)), ret));
						OrderUpdated?.Invoke(this, order);
						RemoveOrderAt(Orders.IndexOf(order));
						i = 0;
					}
					else if (flag2)
					{
						// Swap holds the quantity already reported as executed, so only the
						// increase becomes a partial fill. Example: Swap 2 and executed 5 emit a
						// partial of 3.
						if (num2 > order.Swap)
						{
							Order partialFill = new Order(order);
							partialFill.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
							partialFill.Quantity = num2 - order.Swap;
							partialFill.FillPrice = num;
							Log(string.Format(StringTable.ye(-473043570), partialFill.Quantity.ToString(StringTable.ye(-473039827)), order.Quantity.ToString(StringTable.ye(-473039827)), order.Account, partialFill.FillPrice.ToString(StringTable.ye(-473044433)), num3.ToString(StringTable.ye(-473039827)), ret));
							OrderUpdated?.Invoke(this, partialFill);
						}
						Log(string.Format(StringTable.ye(-473043505), order.Account, ret));
						order.Status = FXCommonObjects.ordStatus.CANCELED;
						OrderUpdated?.Invoke(this, order);
						RemoveOrderAt(Orders.IndexOf(order));
						i = 0;
					}
					else if (flag && num2 > order.Swap)
					{
						Order partialFill2 = new Order(order);
						partialFill2.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
						partialFill2.Quantity = num2 - order.Swap;
						partialFill2.FillPrice = num;
						Order obj = order;
						int num4 = obj.Attempts;
						obj.Attempts = num4 + 1;
						// Advancing Swap to the executed total stops the same amount being
						// reported again on the next poll.
						order.Swap = num2;
						Log(string.Format(StringTable.ye(-473043570), partialFill2.Quantity.ToString(StringTable.ye(-473039827)), order.Quantity.ToString(StringTable.ye(-473039827)), order.Account, partialFill2.FillPrice.ToString(StringTable.ye(-473044433)), num3.ToString(StringTable.ye(-473039827)), ret));
						OrderUpdated?.Invoke(this, partialFill2);
					}
				}
				else if (responseStatusCode == HttpStatusCode.NotFound)
				{
					// NotFound ends the whole pass, so the remaining orders wait for the next
					// call.
					break;
				}
			}
		}
		catch (Exception ex)
		{
			// Only the stack trace is logged. A parse failure on one order abandons the rest of
			// the pass.
			Log(StringTable.ye(-473044228) + ex.StackTrace);
		}
	}

	/// <summary>
	/// Uses the same status query as CheckOrders and returns true only when the reply's cancel flag
	/// is set. The order is not removed from Orders.
	/// </summary>
	public bool TryCancelOrder(Order ord)
	{
		string ret;
		try
		{
			string content = null;
			string url = BaseUrl + StringTable.ye(-473048381);
			content = StringTable.ye(-473039643) + string.Format(StringTable.ye(-473048387), ord.Account);
			HttpStatusCode responseStatusCode;
			SendRequest(url, StringTable.ye(-473048426), content, StringTable.ye(-473042169), out ret, out responseStatusCode);
			if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(ret);
				if (bool.Parse(jsonObject[StringTable.ye(-473048205)].ToString()))
				{
					Log(string.Format(StringTable.ye(-473043505), ord.Account, ret));
					ord.Status = FXCommonObjects.ordStatus.CANCELED;
					return true;
				}
			}
		}
		catch (Exception ex)
		{
			Log(StringTable.ye(-473044228) + ex.StackTrace);
		}
		return false;
	}

	/// <summary>
	/// Returns true only for a complete fill. Open, partially filled or cancelled orders return
	/// false without being changed.
	/// </summary>
	public bool UpdateOrderFromServer(Order ord)
	{
		try
		{
			string content = null;
			string url = BaseUrl + StringTable.ye(-473048381);
			content = StringTable.ye(-473039643) + string.Format(StringTable.ye(-473048387), ord.Account);
			HttpStatusCode responseStatusCode;
			SendRequest(url, StringTable.ye(-473048426), content, StringTable.ye(-473042169), out var ret, out responseStatusCode);
			if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(ret);
				bool flag = bool.Parse(jsonObject[StringTable.ye(-473048447)].ToString());
				bool flag2 = bool.Parse(jsonObject[StringTable.ye(-473048205)].ToString());
				double.Parse(jsonObject[StringTable.ye(-473043827)].ToString());
				double num = double.Parse(jsonObject[StringTable.ye(-473048210)].ToString());
				double.Parse(jsonObject[StringTable.ye(-473048252)].ToString());
				double.Parse(jsonObject[StringTable.ye(-473047155)].ToString());
				if (!flag && !flag2)
				{
					ord.FillPrice = num;
					ord.Status = FXCommonObjects.ordStatus.FILLED;
					Log(string.Format(StringTable.ye(-473048258), ord.Account, ord.FillPrice.ToString(StringTable.ye(-473044433)), ret));
					return true;
				}
			}
		}
		catch (Exception ex)
		{
			Log(StringTable.ye(-473048077) + ex.StackTrace);
		}
		return false;
	}

	public bool PlaceOrder(Order ord)
	{
		string text = null;
		string str = null;
		Log(StringTable.ye(-473044287) + ord.ToString());
		string url = BaseUrl + StringTable.ye(-473048122);
		// Any side other than SELL is sent as a buy.
		string text2 = ((ord.Side != FXCommonObjects.ordSide.SELL) ? StringTable.ye(-473043824) : StringTable.ye(-473043834));
		string text3 = StringTable.ye(-473048139);
		string text4 = ord.RequestedPrice.ToString(StringTable.ye(-473039803));
		if (ord.OrderType == FXCommonObjects.ordType.LIMIT)
		{
			// A nonzero Rank selects the alternate type string for limit orders. The same rule
			// applies for market orders below.
			text3 = ((ord.Rank != 0) ? StringTable.ye(-473048011) : StringTable.ye(-473048145));
			text4 = ord.LimitPrice.ToString(StringTable.ye(-473039803));
		}
		if (ord.OrderType == FXCommonObjects.ordType.MARKET)
		{
			text3 = ((ord.Rank != 0) ? StringTable.ye(-473047970) : StringTable.ye(-473048139));
			// For market orders the price field gets a random integer from 1 to 99, since Next
			// excludes its upper bound. The requested price is not sent.
			text4 = new Random(Guid.NewGuid().GetHashCode()).Next(1, 100).ToString();
		}
		if (ord.Symbol == string.Empty)
		{
			// An empty Symbol is filled with the tick count so that it is never sent blank.
			ord.Symbol = Environment.TickCount.ToString();
		}
		text = StringTable.ye(-473039643) + string.Format(StringTable.ye(-473048168), ord.Venue, ord.Quantity.ToString(StringTable.ye(-473039827)), text4, text2, text3, StringTable.ye(-473049043), ord.IsClosed.ToString().ToLower());
		Log(StringTable.ye(-473044099) + text);
		HttpStatusCode responseStatusCode;
		SendRequest(url, StringTable.ye(-473049071), text, StringTable.ye(-473042169), out str, out responseStatusCode);
		bool result;
		if (responseStatusCode == HttpStatusCode.OK && str != StringTable.ye(-473043796))
		{
			try
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(str);
				// The id the server returns is stored in Account before the copy is made, so the
				// tracked copy in Orders can be polled by that id.
				ord.Account = jsonObject[StringTable.ye(-473046447)].ToString();
				// The copy is taken before the status becomes OPENED, so the tracked copy keeps
				// the status the order had on entry.
				Orders.Add(new Order(ord));
				Log(string.Format(StringTable.ye(-473049075), ord.Account, str));
				ord.Status = FXCommonObjects.ordStatus.OPENED;
				OrderUpdated?.Invoke(this, ord);
				return true;
			}
			catch (Exception ex)
			{
				Log(StringTable.ye(-473043993) + ex.StackTrace);
				ord.Status = FXCommonObjects.ordStatus.REJECTED;
				OrderUpdated?.Invoke(this, ord);
				return false;
			}
		}
		// Every non-OK reply, or an empty-body reply, rejects the order and raises OrderUpdated
		// once.
		ord.Note = Hashing.ExtractSegment(str);
		ord.Status = FXCommonObjects.ordStatus.REJECTED;
		OrderUpdated?.Invoke(this, ord);
		Log(string.Format(StringTable.ye(-473044045), responseStatusCode.ToString(), Hashing.ExtractSegment(str)));
		result = false;
		return result;
	}

	public bool CancelOrder(Order ord)
	{
		string content = null;
		Log(StringTable.ye(-473044082) + ord.Account);
		// Every tracked order with this id is flagged IsHedged before the request, whatever the
		// cancel outcome.
		for (int i = 0; i < Orders.Count; i++)
		{
			if (Orders[i].Account == ord.Account)
			{
				Orders[i].IsHedged = true;
			}
		}
		string url = BaseUrl + StringTable.ye(-473048869);
		content = StringTable.ye(-473039643) + string.Format(StringTable.ye(-473048387), ord.Account);
		string ret = string.Empty;
		HttpStatusCode responseStatusCode = HttpStatusCode.NotFound;
		SendRequest(url, StringTable.ye(-473048907), content, StringTable.ye(-473042169), out ret, out responseStatusCode);
		bool result;
		if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(ret);
			bool flag = bool.Parse(jsonObject[StringTable.ye(-473048447)].ToString());
			bool flag2 = bool.Parse(jsonObject[StringTable.ye(-473048205)].ToString());
			// First flag set without the cancel flag means the exchange kept the order live. Any
			// other parsed reply counts as success, and the status is left unchanged.
			if (flag && !flag2)
			{
				Log(string.Format(StringTable.ye(-473048916), ord.Account, ret));
				ord.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
				OrderUpdated?.Invoke(this, ord);
				result = false;
			}
			else
			{
				Log(string.Format(StringTable.ye(-473044922), ord.Account, ret));
				result = true;
			}
		}
		else
		{
			ord.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
			OrderUpdated?.Invoke(this, ord);
			Log(string.Format(StringTable.ye(-473044963), ord.Account, responseStatusCode.ToString(), Hashing.ExtractSegment(ret)));
			result = false;
		}
		return result;
	}

	/// <summary>
	/// Keys are the currency, a separator and the wallet type, and each value is the raw amount
	/// string. Entries whose type matches the excluded value are skipped.
	/// </summary>
	public void GetWalletBalances(List<string> currency, Dictionary<string, string> result)
	{
		string url = BaseUrl + StringTable.ye(-473048732);
		HttpStatusCode responseStatusCode = HttpStatusCode.NotFound;
		SendRequest(url, StringTable.ye(-473048750), null, StringTable.ye(-473042169), out var ret, out responseStatusCode);
		if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
		{
			JsonArray jsonArray = (JsonArray)JsonConvert.Import(ret);
			// An empty array leaves result untouched.
			if (jsonArray.Length == 0)
			{
				return;
			}
			if (currency != null)
			{
				foreach (string item in currency)
				{
					for (int i = 0; i < jsonArray.Length; i++)
					{
						JsonObject jsonObject = (JsonObject)jsonArray[i];
						// Currencies are lowercased only for the comparison. The key keeps the
						// caller's spelling.
						if (jsonObject[StringTable.ye(-473044798)].ToString() == item.ToLower() && jsonObject[StringTable.ye(-473048767)].ToString() != StringTable.ye(-473048780))
						{
							// Dictionary.Add throws on a duplicate key. This branch has no catch,
							// so the exception leaves the method.
							result.Add(item + StringTable.ye(-473048794) + jsonObject[StringTable.ye(-473048767)].ToString(), jsonObject[StringTable.ye(-473043599)].ToString());
						}
					}
				}
			}
			else
			{
				for (int j = 0; j < jsonArray.Length; j++)
				{
					JsonObject jsonObject2 = (JsonObject)jsonArray[j];
					// In this branch a bad entry or a duplicate key is dropped and the loop
					// continues.
					try
					{
						if (jsonObject2[StringTable.ye(-473048767)].ToString() == StringTable.ye(-473048780))
						{
							continue;
						}
						double num = double.Parse(jsonObject2[StringTable.ye(-473043599)].ToString());
						// Without a currency filter, only positive amounts are reported.
						if (num > 0.0)
						{
							result.Add(jsonObject2[StringTable.ye(-473044798)].ToString() + StringTable.ye(-473048794) + jsonObject2[StringTable.ye(-473048767)].ToString(), jsonObject2[StringTable.ye(-473043599)].ToString());
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}
		else
		{
			Log(string.Format(StringTable.ye(-473048786), ret));
		}
	}

	/// <summary>
	/// Always returns true. Failed requests simply add fewer positions. A null currency list throws
	/// once the second reply holds entries.
	/// </summary>
	public bool GetPositions(List<Position> balances, List<string> currency)
	{
		string ret = null;
		string url = BaseUrl + StringTable.ye(-473048578);
		HttpStatusCode responseStatusCode = HttpStatusCode.NotFound;
		SendRequest(url, StringTable.ye(-473048595), ret, StringTable.ye(-473042169), out var ret2, out responseStatusCode);
		if (responseStatusCode == HttpStatusCode.OK && ret2 != StringTable.ye(-473043796))
		{
			JsonArray jsonArray = (JsonArray)JsonConvert.Import(ret2);
			for (int i = 0; i < jsonArray.Length; i++)
			{
				JsonObject jsonObject = (JsonObject)jsonArray[i];
				Position position = new Position();
				position.SetVenue(jsonObject[StringTable.ye(-473045383)].ToString());
				position.SetNetPosition(double.Parse(jsonObject[StringTable.ye(-473043599)].ToString()));
				position.SetBalance(double.Parse(jsonObject[StringTable.ye(-473048615)].ToString()));
				balances.Add(position);
			}
		}
		SendRequest(BaseUrl + StringTable.ye(-473048626), StringTable.ye(-473048648), ret, StringTable.ye(-473042169), out ret2, out responseStatusCode);
		if (responseStatusCode == HttpStatusCode.OK && ret2 != StringTable.ye(-473043796))
		{
			JsonArray jsonArray2 = (JsonArray)JsonConvert.Import(ret2);
			// Only the first element of the second reply is read, and it yields two totals plus
			// their ratio.
			JsonObject jsonObject2 = (JsonObject)jsonArray2[0];
			Position position2 = new Position();
			position2.SetVenue(StringTable.ye(-473048685));
			position2.SetNetPosition(double.Parse(jsonObject2[StringTable.ye(-473048700)].ToString()));
			position2.SetBalance(0.0);
			balances.Add(position2);
			Position position3 = new Position();
			position3.SetVenue(StringTable.ye(-473049484));
			position3.SetNetPosition(double.Parse(jsonObject2[StringTable.ye(-473049502)].ToString()));
			position3.SetBalance(0.0);
			balances.Add(position3);
			Position position4 = new Position();
			position4.SetVenue(StringTable.ye(-473049508));
			// Ratio as a percentage. For example, 250 over 1000 gives 25. A zero divisor gives
			// Infinity or NaN rather than an exception.
			position4.SetNetPosition(100.0 * (position2.GetNetPosition() / position3.GetNetPosition()));
			position4.SetBalance(0.0);
			balances.Add(position4);
			JsonArray jsonArray3 = (JsonArray)jsonObject2[StringTable.ye(-473049525)];
			for (int j = 0; j < jsonArray3.Length; j++)
			{
				JsonObject jsonObject3 = (JsonObject)jsonArray3[j];
				foreach (string item in currency)
				{
					// The currency match is case-sensitive here, unlike GetWalletBalances.
					if (jsonObject3[StringTable.ye(-473049561)].ToString() == item)
					{
						Position position5 = new Position();
						position5.SetVenue(StringTable.ye(-473049559) + item);
						position5.SetNetPosition(double.Parse(jsonObject3[StringTable.ye(-473049569)].ToString()));
						position5.SetBalance(0.0);
						balances.Add(position5);
					}
				}
			}
		}
		return true;
	}

	public string RequestDepositAddress(string currency)
	{
		SymbolLookup lookup = new SymbolLookup();
		lookup.Symbol = currency;
		string s = null;
		string empty = string.Empty;
		string url = BaseUrl + StringTable.ye(-473049354);
		HttpStatusCode responseStatusCode = HttpStatusCode.NotFound;
		empty = string.Empty;
		Dictionary<string, string> dictionary = new Dictionary<string, string>
		{
			{ StringTable.ye(-473039426), StringTable.ye(-473049373) },
			{ StringTable.ye(-473049387), StringTable.ye(-473049381) },
			{ StringTable.ye(-473039471), StringTable.ye(-473049398) },
			{ StringTable.ye(-473049411), StringTable.ye(-473049437) },
			{ StringTable.ye(-473049453), StringTable.ye(-473049447) },
			{ StringTable.ye(-473049463), StringTable.ye(-473049217) },
			{ StringTable.ye(-473049245), StringTable.ye(-473049239) },
			{ StringTable.ye(-473049254), StringTable.ye(-473049279) },
			{ StringTable.ye(-473040154), StringTable.ye(-473049292) }
		};
		// Takes the first table entry whose key contains the symbol, by substring, in insertion
		// order. An empty symbol matches the first entry, and a null symbol throws.
		empty = dictionary.FirstOrDefault((KeyValuePair<string, string> kvp) => kvp.Key.Contains(lookup.Symbol)).Value;
		string result;
		if (string.IsNullOrEmpty(empty))
		{
			Log(StringTable.ye(-473049288) + lookup.Symbol);
			result = string.Empty;
		}
		else
		{
			s = StringTable.ye(-473049318) + empty + StringTable.ye(-473049334);
			SendRequest(url, StringTable.ye(-473049354), s, StringTable.ye(-473042169), out var ret, out responseStatusCode);
			if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(ret);
				empty = jsonObject[StringTable.ye(-473049105)].ToString();
				// The address is returned only when the status field equals the success value.
				// Every other path returns an empty string.
				if (empty == StringTable.ye(-473045577))
				{
					return jsonObject[StringTable.ye(-473045575)].ToString();
				}
			}
			else
			{
				Log(StringTable.ye(-473044840) + lookup.Symbol + StringTable.ye(-473044632) + ret);
			}
			result = string.Empty;
		}
		return result;
	}

	public string RequestTransfer(string currencyPair, double price, string quantity)
	{
		InstrumentLookup lookup = new InstrumentLookup();
		lookup.Instrument = currencyPair;
		string s = null;
		string empty = string.Empty;
		string url = BaseUrl + StringTable.ye(-473049354);
		HttpStatusCode responseStatusCode = HttpStatusCode.NotFound;
		empty = string.Empty;
		Dictionary<string, string> dictionary = new Dictionary<string, string>
		{
			{ StringTable.ye(-473039426), StringTable.ye(-473049373) },
			{ StringTable.ye(-473049387), StringTable.ye(-473049381) },
			{ StringTable.ye(-473039471), StringTable.ye(-473049398) },
			{ StringTable.ye(-473049411), StringTable.ye(-473049437) },
			{ StringTable.ye(-473049453), StringTable.ye(-473049447) },
			{ StringTable.ye(-473049463), StringTable.ye(-473049217) },
			{ StringTable.ye(-473049245), StringTable.ye(-473049239) },
			{ StringTable.ye(-473049136), StringTable.ye(-473049145) },
			{ StringTable.ye(-473049142), StringTable.ye(-473049168) },
			{ StringTable.ye(-473049179), StringTable.ye(-473049173) },
			{ StringTable.ye(-473049199), StringTable.ye(-473049209) },
			{ StringTable.ye(-473049207), StringTable.ye(-473049988) },
			{ StringTable.ye(-473050013), StringTable.ye(-473050007) }
		};
		empty = dictionary.FirstOrDefault((KeyValuePair<string, string> kvp) => kvp.Key.Contains(lookup.Instrument)).Value;
		string result;
		if (string.IsNullOrEmpty(empty))
		{
			Log(StringTable.ye(-473050019) + lookup.Instrument);
			result = string.Empty;
		}
		else
		{
			string text = StringTable.ye(-473050079);
			// The part after the first '_' is used as the second currency. Without an underscore
			// the default above is kept.
			string[] array = lookup.Instrument.Split(new char[1] { '_' });
			if (array.Length > 1)
			{
				text = array[1];
			}
			// The price is formatted with a fixed format string, and the quantity is inserted
			// exactly as given.
			s = StringTable.ye(-473050096) + empty + StringTable.ye(-473050101) + text + StringTable.ye(-473049888) + price.ToString(StringTable.ye(-473044680)) + StringTable.ye(-473049903) + quantity + StringTable.ye(-473048518);
			SendRequest(url, StringTable.ye(-473049354), s, StringTable.ye(-473042169), out var ret, out responseStatusCode);
			if (responseStatusCode == HttpStatusCode.OK && ret != StringTable.ye(-473043796))
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(ret);
				string text2 = jsonObject[StringTable.ye(-473042878)].ToString();
				// The transfer id is returned and logged only on the success status. Otherwise the
				// result is an empty string.
				if (text2 == StringTable.ye(-473045577))
				{
					string text3 = jsonObject[StringTable.ye(-473049905)].ToString();
					Log(StringTable.ye(-473046458) + text3);
					return text3;
				}
			}
			else
			{
				Log(StringTable.ye(-473044493) + lookup.Instrument + StringTable.ye(-473044632) + ret);
			}
			result = string.Empty;
		}
		return result;
	}

	public bool CheckConnection()
	{
		return true;
	}

	#region GatewayBase

	int GatewayBase.UpdateStatusInterval { get { return RateLimitMs; } set { RateLimitMs = value; } }
	string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
	string GatewayBase.ApiSecret { get { return AccountId; } set { AccountId = value; } }
	string GatewayBase.Passphrase { get { return AccountIdValue; } set { AccountIdValue = value; } }
	int GatewayBase.WorkThreadsCount { get { return Timeout; } set { Timeout = value; } }
	bool GatewayBase.OpenAccessKeysForChannel { get { return IsActive; } set { IsActive = value; } }
	FXCommonObjects.ConnectionStatus GatewayBase.ConnectionStatus { get { return Status; } set { Status = value; } }
	List<string> GatewayBase.AccountBalance { get { return LogLines; } set { LogLines = value; } }

	event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
	event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteUpdated += value; } remove { QuoteUpdated -= value; } }
	event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

	void GatewayBase.CreateWorkObject() { Initialize(); }
	void GatewayBase.RefreshQuotes() { UpdateQuotes(); }
	bool GatewayBase.StartTradeConnect() { return CheckConnection(); }
	void GatewayBase.UpdateOrderStatus() { CheckOrders(); }
	bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
	void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetWalletBalances(symbols, settings); }
	string GatewayBase.GetBalanceInformation(string key) { return RequestDepositAddress(key); }
	string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return RequestTransfer(asset, amount, destination); }

	#endregion

	private sealed class SymbolLookup
	{
		public string Symbol;
	}

	private sealed class InstrumentLookup
	{
		public string Instrument;
	}
}
