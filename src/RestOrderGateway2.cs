/*
 * Connects a trading program to an exchange's REST API: it polls quotes for a list of instruments,
 * places, tracks and cancels orders, and reads account balances. Order, balance and sell calls go
 * through SendRequest, which builds a body from a command and a fresh nonce, signs it with
 * Hashing.HmacSha512Hex keyed by ApiSecret, and sends it with ApiKey in a header. The quote poll
 * instead uses Hashing.SendHttpRequest with the key placed in the URL. Initialize must run first,
 * since it creates the rate gate and the order list that other methods use without null checks.
 * Orders accepted by SubmitOrder are copied into PendingOrders, which UpdateOrders polls until
 * each is reported canceled, filled or partly filled, raising OrderUpdated on each change; the
 * explicit GatewayBase members at the end forward the interface onto these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;

/// <summary>
/// Holds one connection's credentials, instrument list, pending orders and log, and exposes them to
/// callers of GatewayBase through the forwarding members at the end.
/// </summary>
internal sealed class RestOrderGateway2 : GatewayBase
{
	private string name;

	/// <summary>
	/// Created in Initialize to let one call through per RateLimitMs milliseconds; ReleaseResources
	/// disposes it and sets the field to null.
	/// </summary>
	public RateGate RateLimiter;

	/// <summary>
	/// Lock object taken by RemoveOrderAt around removals from PendingOrders; it is public, so
	/// outside code can lock on the same object.
	/// </summary>
	public object SyncRoot = new object();

	/// <summary>
	/// Start of Unix time, subtracted from DateTime.UtcNow in Nonce.
	/// </summary>
	private DateTime epoch = new DateTime(1970, 1, 1);

	/// <summary>
	/// Last value handed out by Nonce; starting at zero means the first read returns the current
	/// Unix seconds.
	/// </summary>
	private ulong lastNonce = 0uL;

	public RestOrderGateway2()
	{
	}

	public SessionQualifier Session { get; set; }

	/// <summary>
	/// Picks one of two fixed endpoints by Session: one for QUOTE and one for any other value.
	/// </summary>
	public string BaseUrl
	{
		get
		{
			string result;
			if (Session == SessionQualifier.QUOTE)
			{
				result = StringTable.ye(-473070546);
			}
			else
			{
				result = StringTable.ye(-473070591);
			}
			return result;
		}
		set
		{
		}
	}

	public string ApiKey { get; set; }

	/// <summary>
	/// Used only as the signing key in SendRequest.
	/// </summary>
	public string ApiSecret { get; set; }

	public string AccountName { get; set; }

	public int AccountNumber { get; set; }

	public bool IsActive { get; set; }

	/// <summary>
	/// Read once in Initialize to size the rate gate, so a later change has no effect until
	/// Initialize runs again.
	/// </summary>
	public int RateLimitMs { get; set; }

	/// <summary>
	/// Initialize sets this to DISCONNECTED; Connect does not change it.
	/// </summary>
	public ConnectionStatus ConnectionState { get; set; }

	public string GetName()
	{
		return name;
	}

	public void SetName(string value)
	{
		name = value;
	}

	/// <summary>
	/// Symbols polled by RefreshQuotes; each instrument's prices, sizes and times are updated in
	/// place.
	/// </summary>
	public ItemList Instruments { get; set; }

	/// <summary>
	/// Newest entry first, because Log inserts at index 0.
	/// </summary>
	public List<string> Logs { get; set; }

	/// <summary>
	/// Copies of orders accepted by SubmitOrder, polled by UpdateOrders; Initialize replaces it
	/// with an empty list.
	/// </summary>
	public List<Order> PendingOrders { get; set; }

	public event QuoteHandler QuoteUpdated;

	public event OrderUpdatedHandler OrderUpdated;

	public event StatusChangedHandler StatusChanged;

	/// <summary>
	/// Local time is formatted and joined to the message with a fixed separator before being put at
	/// the front of Logs.
	/// </summary>
	public void Log(string message)
	{
		string timestamp = DateTime.Now.ToString(StringTable.ye(-473043968));
		Logs.Insert(0, timestamp + StringTable.ye(-473043713) + message);
	}

	/// <summary>
	/// Releases the rate gate and suppresses the finalizer, so cleanup does not run a second time
	/// from the finalizer.
	/// </summary>
	public void Dispose28()
	{
		ReleaseResources(disposing: true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The gate is disposed only when disposing is true; from the finalizer it is left alone and
	/// only the field is cleared.
	/// </summary>
	protected void ReleaseResources(bool disposing)
	{
		if (disposing)
		{
			if (RateLimiter != null)
			{
				RateLimiter.Dispose();
			}
		}
		RateLimiter = null;
	}

	~RestOrderGateway2()
	{
		ReleaseResources(disposing: false);
	}

	/// <summary>
	/// Seconds since the Unix epoch, or one more than the last nonce when that is not larger, so
	/// two calls within the same second still get increasing values; 90 seconds after the epoch
	/// gives "90". The setter ignores its value.
	/// </summary>
	public string Nonce
	{
		get
		{
			// Using UtcNow keeps local time-zone or daylight changes from moving the seconds
			// count.
			lastNonce = Math.Max(lastNonce + 1, (ulong)(DateTime.UtcNow - epoch).TotalSeconds);
			string result = lastNonce.ToString();
			return result;
		}
		set
		{
		}
	}

	/// <summary>
	/// Keeps any Instruments or Logs already assigned but always replaces PendingOrders, so calling
	/// it again drops every tracked order.
	/// </summary>
	public void Initialize()
	{
		ConnectionState = ConnectionStatus.DISCONNECTED;
		RateLimiter = new RateGate(1, TimeSpan.FromMilliseconds(RateLimitMs));
		if (Instruments == null)
		{
			Instruments = new ItemList();
		}
		if (Logs == null)
		{
			Logs = new List<string>();
		}
		PendingOrders = new List<Order>();
	}

	/// <summary>
	/// An index out of range is caught and ignored, so the call then does nothing.
	/// </summary>
	public void RemoveOrderAt(int index)
	{
		lock (SyncRoot)
		{
			try
			{
				PendingOrders.RemoveAt(index);
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// Fetches every instrument's book in one request and raises QuoteUpdated for each instrument
	/// whose best bid or ask changed. Does nothing when Instruments is empty.
	/// </summary>
	public void RefreshQuotes()
	{
		Instrument instrument;
		string text = string.Empty;
		int num;
		string text5;
		JsonObject jsonObject;
		JsonObject jsonObject2;
		JsonArray jsonArray;
		JsonArray jsonArray2;
		double num2;
		double num3;
		double num4;
		double num5;
		HttpStatusCode httpStatusCode;
		string text6 = null;
		if (Instruments.Count != 0)
		{
			// Both settings are process-wide ServicePointManager values, so they also apply to
			// every later request anywhere in the program.
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			// The URL is BaseUrl, a fixed fragment and the first name, then a separator before
			// each further name and the API key at the end; with names A and B it lists A,
			// separator, B.
			text = BaseUrl + StringTable.ye(-473047373) + Instruments[0].Name;
			for (num = 1; num < Instruments.Count; num++)
			{
				text = text + StringTable.ye(-473045270) + Instruments[num].Name;
			}
			text += string.Format(StringTable.ye(-473047388), ApiKey);
			JsonArray jsonArray3;
			JsonArray jsonArray4;
			string responseUrl;
			// The response body lands in text5 and the final URL in responseUrl, both reported by
			// the failure log below.
			Hashing.SendHttpRequest(text, string.Empty, text6, StringTable.ye(-473043740), string.Empty, StringTable.ye(-473042057), out text5, out httpStatusCode, out responseUrl, string.Empty);
			// Besides the status, the body is compared with a fixed failure text; every request in
			// this class is checked the same way.
			if (httpStatusCode == HttpStatusCode.OK && text5 != StringTable.ye(-473043796))
			{
				try
				{
					jsonObject = (JsonObject)JsonConvert.Import(text5);
					for (int i = 0; i < Instruments.Count; i++)
					{
						instrument = Instruments[i];
						// Instruments absent from the reply are skipped and keep their previous
						// quote.
						if (jsonObject[instrument.Name] != null)
						{
							jsonObject2 = (JsonObject)jsonObject[instrument.Name];
							jsonArray3 = (JsonArray)jsonObject2[StringTable.ye(-473046539)];
							jsonArray4 = (JsonArray)jsonObject2[StringTable.ye(-473046536)];
							// Only the first level of each side is read, taking element 0 as price
							// and element 1 as size; jsonArray3's level fills the ask,
							// jsonArray4's the bid.
							jsonArray = (JsonArray)jsonArray3[0];
							jsonArray2 = (JsonArray)jsonArray4[0];
							// double.Parse uses the current culture, so the reply's numbers must
							// match its decimal separator.
							num2 = double.Parse(jsonArray2[0].ToString());
							num3 = double.Parse(jsonArray[0].ToString());
							num4 = double.Parse(jsonArray2[1].ToString());
							num5 = double.Parse(jsonArray[1].ToString());
							// A move beyond 1e-6 in any of the four values rewrites all four plus
							// both timestamps; a bid of 1.2345 received again as 1.2345 raises no
							// event.
							if (Math.Abs(instrument.bidPrice - num2) > 1E-06 || Math.Abs(instrument.askPrice - num3) > 1E-06 || Math.Abs(instrument.askSize - num5) > 1E-06 || Math.Abs(instrument.bidSize - num4) > 1E-06)
							{
								instrument.bidPrice = num2;
								instrument.askPrice = num3;
								instrument.askSize = num5;
								instrument.bidSize = num4;
								instrument.bidTime = DateTime.Now;
								instrument.askTime = DateTime.Now;
								QuoteUpdated?.Invoke(this, instrument);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log(string.Format(StringTable.ye(-473043614), ex.Message));
				}
			}
			else
			{
				Log(string.Format(StringTable.ye(-473043644), httpStatusCode, text5, responseUrl));
			}
		}
	}

	/// <summary>
	/// Sends one signed private call and never throws: setup failures return ExpectationFailed with
	/// a fixed text, HTTP error replies return their own status and body, and other failures return
	/// ExpectationFailed with the exception message.
	/// </summary>
	public void SendRequest(string endpoint, string command, string type, string method, out string result, out HttpStatusCode httpStatusCode)
	{
		HttpWebRequest httpWebRequest = null;
		string s = null;
		try
		{
			// Nonce is read once, because each read advances it; the signed text and the sent body
			// must carry the same value.
			string nonce = Nonce;
			// The signature below covers exactly s, so any change to the body text after this
			// point must happen before the HMAC is computed.
			s = string.Format(StringTable.ye(-473070365), command, nonce);
			if (type != null)
			{
				s += StringTable.ye(-473054974) + type;
			}
			string text = string.Empty;
			text = Hashing.HmacSha512Hex(s, ApiSecret);
			httpWebRequest = (HttpWebRequest)WebRequest.Create(BaseUrl);
			httpWebRequest.UserAgent = StringTable.ye(-473042057);
			httpWebRequest.ContentType = StringTable.ye(-473042113);
			httpWebRequest.Method = method;
			// A reply that does not come within 100 s fails the request instead of blocking.
			httpWebRequest.Timeout = 100000;
			// A null proxy sends the request directly, bypassing any system proxy.
			httpWebRequest.Proxy = null;
			httpWebRequest.Headers.Add(StringTable.ye(-473056997), ApiKey);
			httpWebRequest.Headers.Add(StringTable.ye(-473057004), text);
		}
		catch (Exception)
		{
			httpStatusCode = HttpStatusCode.ExpectationFailed;
			result = StringTable.ye(-473042166);
			return;
		}
		try
		{
			if (s != null)
			{
				// Disposing the writer closes the request stream, which completes the body before
				// GetResponse.
				using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
				{
					streamWriter.Write(s);
				}
			}
			HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			Stream responseStream = httpWebResponse.GetResponseStream();
			StreamReader streamReader = new StreamReader(responseStream);
			result = streamReader.ReadToEnd();
			responseStream.Close();
			httpWebResponse.Close();
			// Any response reaching here is reported as OK, because HttpWebRequest throws
			// WebException for error statuses.
			httpStatusCode = HttpStatusCode.OK;
		}
		catch (WebException ex)
		{
			// A WebException with a response carries the server's status and body; without one,
			// such as on timeout or connection failure, only the message is returned.
			if (ex.Response != null)
			{
				StreamReader streamReader2 = new StreamReader(ex.Response.GetResponseStream());
				string text2 = streamReader2.ReadToEnd();
				httpStatusCode = ((HttpWebResponse)ex.Response).StatusCode;
				streamReader2.Close();
				ex.Response.Close();
				result = text2;
			}
			else
			{
				httpStatusCode = HttpStatusCode.ExpectationFailed;
				result = ex.Message;
			}
		}
		catch (Exception ex2)
		{
			httpStatusCode = HttpStatusCode.ExpectationFailed;
			result = ex2.Message;
		}
	}

	/// <summary>
	/// For each pending order, one request reads its state. Unless it equals one fixed value, the
	/// order is either marked canceled or, after a second request for trades, given a fill price
	/// and marked filled, or partly filled and then canceled. Orders that reach a final state are
	/// removed from PendingOrders.
	/// </summary>
	public void UpdateOrders()
	{
		try
		{
			if (PendingOrders.Count >= 1)
			{
				string text = null;
				for (int i = 0; i < PendingOrders.Count; i++)
				{
					Order order = PendingOrders[i];
					string baseUrl = BaseUrl;
					text = StringTable.ye(-473070394) + order.Account;
					SendRequest(baseUrl, StringTable.ye(-473066420), text, StringTable.ye(-473042169), out var result, out var httpStatusCode);
					if (httpStatusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
					{
						// Skips the reply if the order is no longer in PendingOrders when it
						// arrives.
						if (PendingOrders.IndexOf(order) >= 0)
						{
							JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
							string text2 = jsonObject[StringTable.ye(-473045577)].ToString();
							if (text2 == StringTable.ye(-473046359))
							{
								JsonObject obj = (JsonObject)jsonObject[StringTable.ye(-473047636)];
								if (obj != null)
								{
									// The result object is keyed by order id, which SubmitOrder
									// stored in order.Account.
									JsonObject jsonObject2 = (JsonObject)obj[order.Account];
									if (jsonObject2[StringTable.ye(-473042878)].ToString() != StringTable.ye(-473045457))
									{
										if (jsonObject2[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473046367))
										{
											Log(string.Format(StringTable.ye(-473043505), order.Account, result));
											order.Status = ordStatus.CANCELED;
											OrderUpdated?.Invoke(this, order);
											RemoveOrderAt(i);
											i = 0;
										}
										else
										{
											text = StringTable.ye(-473070409) + order.Venue;
											// The trade request is keyed by Venue, the same field
											// SubmitOrder sends as the market.
											SendRequest(string.Empty, StringTable.ye(-473070441), text, StringTable.ye(-473042169), out result, out httpStatusCode);
											if (httpStatusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
											{
												jsonObject = (JsonObject)JsonConvert.Import(result);
												text2 = jsonObject[StringTable.ye(-473045577)].ToString();
												if (text2 == StringTable.ye(-473046359))
												{
													obj = (JsonObject)jsonObject[StringTable.ye(-473047636)];
													if (obj != null)
													{
														List<string> list = new List<string>();
														obj.ListNames(list);
														double num = 0.0;
														// num2 is the difference of two numeric fields of
														// the order record and is used as the filled amount
														// that divides the trade total.
														double num2 = double.Parse(jsonObject2[StringTable.ye(-473070462)].ToString()) - double.Parse(jsonObject2[StringTable.ye(-473043599)].ToString());
														for (int j = 0; j < list.Count; j++)
														{
															JsonObject jsonObject3 = (JsonObject)obj[list[j]];
															if (jsonObject3[StringTable.ye(-473047870)].ToString() == order.Account)
															{
																// Sums price times amount over trades whose order id
																// matches; with trades of 2 at 10 and 3 at 20, num
																// is 80, and with num2 of 5, FillPrice is 16.
																num += double.Parse(jsonObject3[StringTable.ye(-473052005)].ToString()) * double.Parse(jsonObject3[StringTable.ye(-473043599)].ToString());
															}
														}
														// Double division does not throw, so a num2 of zero
														// yields an infinite or NaN FillPrice.
														order.FillPrice = num / num2;
														if (jsonObject2[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473046359))
														{
															order.Status = ordStatus.FILLED;
															Log(string.Format(StringTable.ye(-473044460), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433))));
															OrderUpdated?.Invoke(this, order);
															RemoveOrderAt(i);
															i = 0;
														}
														else
														{
															if (jsonObject2[StringTable.ye(-473042878)].ToString() == StringTable.ye(-473046383))
															{
																// A partly filled order is reported twice, first as
																// PARTIALY_FILLED with its fill price and then as
																// CANCELED, before being removed.
																order.Status = ordStatus.PARTIALY_FILLED;
																Log(string.Format(StringTable.ye(-473061390), num2.ToString(StringTable.ye(-473039827)), order.Quantity.ToString(StringTable.ye(-473039827)), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433))));
																OrderUpdated?.Invoke(this, order);
																Log(string.Format(StringTable.ye(-473043505), order.Account, result));
																order.Status = ordStatus.CANCELED;
																OrderUpdated?.Invoke(this, order);
																RemoveOrderAt(i);
																i = 0;
															}
														}
													}
												}
											}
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
			Log(StringTable.ye(-473044228) + ex.StackTrace);
		}
	}

	public bool CanAmend(Order order)
	{
		return false;
	}

	public bool CanCancel(Order order)
	{
		return true;
	}

	/// <summary>
	/// Sends a new order and, when the reply reports success, stores the returned order id in
	/// order.Account, marks it OPENED and queues a copy for polling. An HTTP failure, an error
	/// message in the reply, or a parse failure marks the order REJECTED, raises OrderUpdated and
	/// returns false.
	/// </summary>
	public bool SubmitOrder(Order order)
	{
		string result = null;
		// priceLimit holds the market from Venue, quantity holds the price and feesInMoney holds
		// the amount, in the order the format string takes them.
		string priceLimit = order.Venue;
		string side = (order.Side != FXCommonObjects.ordSide.SELL) ? StringTable.ye(-473043824) : StringTable.ye(-473043834);
		// Market orders send RequestedPrice; for LIMIT orders the block below replaces it with
		// LimitPrice, and recomputing the side there gives the same value.
		double num = order.RequestedPrice;
		string quantity = num.ToString(StringTable.ye(-473047997));
		num = order.Quantity;
		string feesInMoney = num.ToString(StringTable.ye(-473044433));
		if (order.OrderType == FXCommonObjects.ordType.LIMIT)
		{
			side = ((order.Side != FXCommonObjects.ordSide.SELL) ? StringTable.ye(-473043824) : StringTable.ye(-473043834));
			num = order.LimitPrice;
			quantity = num.ToString(StringTable.ye(-473047997));
		}
		result = string.Format(StringTable.ye(-473070223), priceLimit, side, quantity, feesInMoney);
		Log(StringTable.ye(-473044099) + result);
		SendRequest(string.Empty, StringTable.ye(-473070267), result, StringTable.ye(-473042169), out var result2, out var httpStatusCode);
		bool result4;
		if (httpStatusCode == HttpStatusCode.OK && result2 != StringTable.ye(-473043796))
		{
			Log(StringTable.ye(-473044134) + result2);
			try
			{
				JsonObject jsonObject = (JsonObject)JsonConvert.Import(result2);
				string text = jsonObject[StringTable.ye(-473045577)].ToString();
				// A failure reply without a message field is not rejected here; it falls through,
				// and reading a missing result object then ends in the catch below.
				if (text != StringTable.ye(-473046359))
				{
					object obj = jsonObject[StringTable.ye(-473042889)];
					if (obj != null)
					{
						Log(string.Format(StringTable.ye(-473044163), obj.ToString()));
						order.Note = obj.ToString();
						order.Status = FXCommonObjects.ordStatus.REJECTED;
						OrderUpdated?.Invoke(this, order);
						result4 = false;
						return result4;
					}
				}
				JsonObject jsonObject2 = (JsonObject)jsonObject[StringTable.ye(-473047636)];
				order.Account = jsonObject2[StringTable.ye(-473047870)].ToString();
				Log(string.Format(StringTable.ye(-473044222), order.Account));
				order.Status = FXCommonObjects.ordStatus.OPENED;
				OrderUpdated?.Invoke(this, order);
				// UpdateOrders later raises its events with this new instance, not with the
				// caller's order object.
				PendingOrders.Add(new Order(order));
				result4 = true;
			}
			catch (Exception ex)
			{
				Log(StringTable.ye(-473043993) + ex.StackTrace);
				order.Status = FXCommonObjects.ordStatus.REJECTED;
				OrderUpdated?.Invoke(this, order);
				result4 = false;
			}
		}
		else
		{
			order.Note = result2;
			order.Status = FXCommonObjects.ordStatus.REJECTED;
			OrderUpdated?.Invoke(this, order);
			Log(string.Format(StringTable.ye(-473044045), httpStatusCode.ToString(), result2));
			result4 = false;
		}
		return result4;
	}

	/// <summary>
	/// Flags matching pending orders with IsHedged, then sends the cancel by order id. Success only
	/// means the request went through; the order stays pending until UpdateOrders sees a canceled
	/// state. Failure sets CANCEL_REJECTED and raises OrderUpdated.
	/// </summary>
	public bool CancelOrder(Order order)
	{
		Log(StringTable.ye(-473044082) + order.Account);
		for (int i = 0; i < PendingOrders.Count; i++)
		{
			if (PendingOrders[i].Account == order.Account)
			{
				PendingOrders[i].IsHedged = true;
			}
		}
		string uuid = StringTable.ye(-473070394) + order.Account;
		SendRequest(string.Empty, StringTable.ye(-473062523), uuid, StringTable.ye(-473042169), out var result, out var httpStatusCode);
		bool result2;
		if (httpStatusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
		{
			result2 = true;
		}
		else
		{
			order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
			OrderUpdated?.Invoke(this, order);
			Log(string.Format(StringTable.ye(-473044963), order.Account, httpStatusCode.ToString(), result));
			result2 = false;
		}
		return result2;
	}

	/// <summary>
	/// Reads every balance in one call and adds each positive one to balances, keyed by currency,
	/// with the reply's text kept as the value. An HTTP failure or a missing balance object returns
	/// silently.
	/// </summary>
	public void GetBalances(List<string> currencies, Dictionary<string, string> balances)
	{
		int num;
		List<string> list;
		JsonObject jsonObject;
		JsonObject jsonObject2;
		string text = BaseUrl;
		SendRequest(text, StringTable.ye(-473070263), null, StringTable.ye(-473042169), out var result, out var httpStatusCode);
		if (!(httpStatusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796)))
		{
			return;
		}
		JsonObject jsonObject3 = (JsonObject)JsonConvert.Import(result);
		if (jsonObject3[StringTable.ye(-473045577)] != null)
		{
			string text2 = jsonObject3[StringTable.ye(-473045577)].ToString();
			// Goes on only when the status field equals the success value; otherwise balances is
			// left untouched.
			if (!(text2 != StringTable.ye(-473046359)))
			{
				jsonObject = (JsonObject)jsonObject3[StringTable.ye(-473047636)];
				jsonObject2 = (JsonObject)jsonObject[StringTable.ye(-473070277)];
				if (jsonObject2 == null)
				{
					return;
				}
				list = new List<string>();
				jsonObject2.ListNames(list);
				// A non-null currency list limits balances to the listed currencies. A null list fills
				// balances with every currency.
				for (num = 0; num < list.Count; num++)
				{
					double num2 = double.Parse(jsonObject2[list[num]].ToString());
					if (num2 > 0.0 && (currencies == null || currencies.Contains(list[num])))
					{
						// Dictionary.Add throws on a key already present, so balances must not
						// already hold any returned currency.
						balances.Add(list[num], jsonObject2[list[num]].ToString());
					}
				}
			}
		}
	}

	/// <summary>
	/// Positions are not reported: the list is left untouched and false is returned.
	/// </summary>
	public bool GetPositions(List<Position> positions, List<string> symbols)
	{
		return false;
	}

	/// <summary>
	/// Returns one currency's balance as text, or an empty string when the request fails, the reply
	/// reports failure, or the field is absent; only the HTTP failure is logged.
	/// </summary>
	public string GetBalance(string currency)
	{
		string parameters = StringTable.ye(-473047612) + currency;
		SendRequest(string.Empty, StringTable.ye(-473047628), parameters, StringTable.ye(-473042169), out var result, out var httpStatusCode);
		string result2;
		if (httpStatusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
			string text = jsonObject[StringTable.ye(-473045577)].ToString();
			if (text != StringTable.ye(-473046359))
			{
				result2 = string.Empty;
			}
			else
			{
				JsonObject jsonObject2 = (JsonObject)jsonObject[StringTable.ye(-473047636)];
				if (jsonObject2[StringTable.ye(-473045575)] != null)
				{
					result2 = jsonObject2[StringTable.ye(-473045575)].ToString();
				}
				else
				{
					result2 = string.Empty;
				}
			}
		}
		else
		{
			Log(StringTable.ye(-473044840) + currency + StringTable.ye(-473044632) + result);
			result2 = string.Empty;
		}
		return result2;
	}

	/// <summary>
	/// Sends a sell for market with the amount in a fixed format and rate passed as given, and
	/// returns one field of the result object as text, or an empty string on any failure.
	/// </summary>
	public string SellMarket(string market, double quantity, string rate)
	{
		string text = null;
		string baseUrl = BaseUrl;
		text = StringTable.ye(-473047663) + market + StringTable.ye(-473044663) + quantity.ToString(StringTable.ye(-473044680)) + StringTable.ye(-473044703) + rate;
		SendRequest(baseUrl, StringTable.ye(-473044719), text, StringTable.ye(-473042169), out var result, out var httpStatusCode);
		string result2;
		if (httpStatusCode == HttpStatusCode.OK && result != StringTable.ye(-473043796))
		{
			JsonObject jsonObject = (JsonObject)JsonConvert.Import(result);
			string text2 = jsonObject[StringTable.ye(-473045577)].ToString();
			if (text2 != StringTable.ye(-473046359))
			{
				result2 = string.Empty;
			}
			else
			{
				JsonObject jsonObject2 = (JsonObject)jsonObject[StringTable.ye(-473047636)];
				result2 = jsonObject2[StringTable.ye(-473047666)].ToString();
			}
		}
		else
		{
			Log(StringTable.ye(-473044493) + market + StringTable.ye(-473044632) + result);
			result2 = string.Empty;
		}
		return result2;
	}

	/// <summary>
	/// Returns true without contacting the server or changing ConnectionState; each later request
	/// carries its own signature.
	/// </summary>
	public bool Connect()
	{
		return true;
	}

	#region GatewayBase

	/// <summary>
	/// Each member only forwards, and the target decides the behaviour rather than the interface
	/// name: AccountBalance exposes Logs, and UpdateStatusInterval sets RateLimitMs, which takes
	/// effect at the next Initialize.
	/// </summary>
	SessionQualifier GatewayBase.SessionQualifier { get { return Session; } set { Session = value; } }

	int GatewayBase.UpdateStatusInterval { get { return RateLimitMs; } set { RateLimitMs = value; } }

	string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }

	string GatewayBase.Passphrase { get { return AccountName; } set { AccountName = value; } }

	int GatewayBase.WorkThreadsCount { get { return AccountNumber; } set { AccountNumber = value; } }

	bool GatewayBase.OpenAccessKeysForChannel { get { return IsActive; } set { IsActive = value; } }

	ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectionState; } set { ConnectionState = value; } }

	List<string> GatewayBase.AccountBalance { get { return Logs; } set { Logs = value; } }

	event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }

	event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteUpdated += value; } remove { QuoteUpdated -= value; } }

	event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

	/// <summary>
	/// This is the interface's way to run Initialize, so it must be called before any other member
	/// is used.
	/// </summary>
	void GatewayBase.CreateWorkObject() { Initialize(); }

	bool GatewayBase.StartTradeConnect() { return Connect(); }

	void GatewayBase.UpdateOrderStatus() { UpdateOrders(); }

	bool GatewayBase.SendOrder(Order order) { return SubmitOrder(order); }

	/// <summary>
	/// Fills settings with balances rather than subscribing; symbols limits the currencies, and
	/// null means all of them.
	/// </summary>
	void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBalances(symbols, settings); }

	string GatewayBase.GetBalanceInformation(string key) { return GetBalance(key); }

	string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return SellMarket(asset, amount, destination); }

	#endregion
}
