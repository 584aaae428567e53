/*
 * Connects a trading front end to an exchange's REST interface. It loads per-instrument number
 * formats, polls a bulk ticker into the shared Instrument list, places, polls and cancels orders,
 * and reads balances, contract sizes and funding rates. Initialize must run before the other
 * methods, because it builds the lists, the rate gate and the format tables they read. Most calls
 * go through SendRequest, which adds a key header, a millisecond timestamp and a matching
 * signature, then returns the body and an HTTP status, with "noconnerr" marking a request that
 * could not even be built. The Orders list links PlaceOrder, PollOrders and CancelOrder, and
 * OrderUpdated carries order status changes to subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FXCommonObjects;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;


/// <summary>
/// Implements GatewayBase explicitly in the region at the end, so callers that hold the interface
/// reach these public methods under other names, such as RefreshQuotes for RefreshPositions and
/// SendOrder for PlaceOrder.
/// </summary>
sealed class OrderGateway7 : GatewayBase
{
    /// <summary>
    /// Backing value for GatewayBase.SessionQualifier, which reads and writes it directly.
    /// </summary>
    public SessionQualifier sessionQualifier { get; set; }

    /// <summary>
    /// The getter returns the same fixed text every time and the setter discards its value, so
    /// every URL built as Host plus a path starts with that text whatever a caller assigns.
    /// </summary>
    public string Host { get { return "host"; } set { } }

    /// <summary>
    /// Sent as the X-MBX-APIKEY header on every SendRequest call and placed at the front of the
    /// signed string in Sign.
    /// </summary>
    public string ApiKey { get; set; }
    /// <summary>
    /// Read twice: as UTF-8 bytes for the HMAC key in Initialize, and as Base64 in Sign, where text
    /// that is not valid Base64 makes Sign log and return null.
    /// </summary>
    public string ApiSecret { get; set; }

    public string Passphrase { get; set; }

    public int Port { get; set; }

    public bool ReconnectNow { get; set; }

    /// <summary>
    /// Sets the rate gate period when Initialize runs, one slot per UpdateDelay milliseconds, so it
    /// must be set before that call; later changes do not rebuild the gate.
    /// </summary>
    public int UpdateDelay { get; set; }

    public ConnectionStatus ConnectionState { get; set; }
    public string StatusMessage { get; set; }

    public ItemList Instruments { get; set; }

    /// <summary>
    /// Newest entry first, because Log inserts at index 0; the interface exposes this list as
    /// AccountBalance.
    /// </summary>
    public List<string> LogLines { get; set; }

    /// <summary>
    /// Orders accepted by PlaceOrder and still being tracked; PollOrders removes an entry once it
    /// is filled or canceled, and CancelOrder flags matching entries.
    /// </summary>
    public List<Order> Orders { get; set; }

    public string AccountNumber { get; set; }

    /// <summary>
    /// Created in Initialize and disposed by Dispose29 or the finalizer path.
    /// </summary>
    public RateGate rateGate;

    /// <summary>
    /// Taken only by RemoveOrder; other reads and writes of Orders in this class run without it.
    /// </summary>
    public object syncRoot = new object();

    public event QuoteHandler QuoteUpdated;
    public event OrderUpdatedHandler OrderUpdated;
    public event StatusChangedHandler StatusChanged;

    HMACSHA384 hmac;
    /// <summary>
    /// Unix epoch; Timestamp subtracts it from DateTime.UtcNow to get milliseconds since 1970.
    /// </summary>
    DateTime epoch = new DateTime(1970, 1, 1);
    ulong lastTimestamp = 0;
    /// <summary>
    /// Instrument id to numeric format string, built from each instrument's tick size; PlaceOrder
    /// looks entries up by upper-cased Venue.
    /// </summary>
    Dictionary<string, string> priceFormats = new Dictionary<string, string>();
    /// <summary>
    /// Instrument id to quantity format string, built from each instrument's step size.
    /// </summary>
    Dictionary<string, string> sizeFormats = new Dictionary<string, string>();


    /// <summary>
    /// Prefixes the local time with milliseconds. Any exception, such as a null LogLines before
    /// Initialize, is swallowed, so logging never interrupts the calling method.
    /// </summary>
    public void Log(string message)
    {
        try
        {
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            LogLines.Insert(0, time + " " + message);
        }
        catch (Exception)
        {
        }
    }

    #region DISPOSE

    /// <summary>
    /// Releases the rate gate and tells the runtime to skip the finalizer, since nothing is left
    /// for it to release.
    /// </summary>
    public void Dispose29() { ReleaseResources(true); GC.SuppressFinalize(this); }
    /// <summary>
    /// When disposing is true the gate is disposed; on the finalizer path only the reference is
    /// dropped, because the gate may already have been finalized by then.
    /// </summary>
    protected void ReleaseResources(bool disposing)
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

    ~OrderGateway7()
    {
        ReleaseResources(false);
    }
    #endregion

    /// <summary>
    /// Whole milliseconds since the Unix epoch in UTC; the cast drops the fraction, so 1234.9 ms
    /// becomes 1234. Each call also overwrites lastTimestamp.
    /// </summary>
    public ulong Timestamp()
    {
        lastTimestamp = (ulong)(DateTime.UtcNow - epoch).TotalMilliseconds;
        return lastTimestamp;

    }

    public void SetTimestamp(ulong tst)
    {
    }
    /// <summary>
    /// Must run before other calls. It needs ApiSecret set, since UTF-8 encoding of a null string
    /// throws, and it keeps existing Instruments and LogLines lists but always starts a new, empty
    /// Orders list.
    /// </summary>
    public void Initialize()
    {

        // The state starts as DISCONNECTED; nothing in this class moves it to another value.
        ConnectionState = ConnectionStatus.DISCONNECTED;

        hmac = new HMACSHA384(Encoding.UTF8.GetBytes(ApiSecret));
        rateGate = new RateGate(1, TimeSpan.FromMilliseconds(UpdateDelay));

        if (Instruments == null) { Instruments = new ItemList(); }
        if (LogLines == null) { LogLines = new List<string>(); }
        Orders = new List<Order>();
        // Runs last, so the format tables are filled from the exchange before PlaceOrder reads
        // them.
        LoadSymbolFilters();
    }


    /// <summary>
    /// Reads exchangeInfo and, for each instrument row, turns its size and price filters into
    /// format strings. Any exception, including a malformed reply or a repeated instrument id
    /// (Dictionary.Add throws), silently ends the load, and entries added before it stay in place.
    /// </summary>
    void LoadSymbolFilters()

    {

        try
        {

            int i, n;
            JsonObject filter;
            string sizeFormat, priceFormat;
            JsonArray rows;
            JsonObject item;
            string instID;
            JsonArray filters;
            int pos;
            string answer;
            JsonObject JSON, data;
            HttpStatusCode code;
            string status;
            // Plain GET of exchangeInfo with no body; the reply text, HTTP code and status text
            // come back through the out parameters.
            Hashing.SendHttpRequest("exchangeInfo?", string.Empty, null, "GET", string.Empty, "application/json", out answer, out code, out status, string.Empty);


            if (code == HttpStatusCode.OK && answer != "noconnerr")
            {
                JSON = (JsonObject)JsonConvert.Import(answer);
                // Expects the shape {"data":{"rows":[{"instId":…,"filters":[…]}]}}; any other
                // shape throws an invalid cast or a null reference, which the catch below
                // swallows.
                data = (JsonObject)JSON["data"];
                rows = (JsonArray)data["rows"];
                for (i = 0; i < rows.Length; i++)
                {
                    item = (JsonObject)rows[i];
                    instID = item["instId"].ToString();
                    filters = (JsonArray)item["filters"];
                    for (n = 0; n < filters.Length; n++)
                    {
                        filter = (JsonObject)filters[n];
                        if (filter["filterType"].ToString() == "LOB:T:SZ")
                        {
                            sizeFormat = filter["stepSize"].ToString();
                            // The position of the first '1' in the step size gives the number of
                            // decimals. For "0.001" it is 4, so the format becomes "0." plus three
                            // zeros, that is three decimals. For "1", "10" or text without a '1'
                            // (index 0 or -1) the format is "0", an integer.
                            pos = sizeFormat.IndexOf('1');
                            if (pos < 2)
                            {
                                sizeFormat = "0";
                            }
                            else
                            {
                                sizeFormat = "0." + new string('0', pos - 1);
                            }
                            // Add throws on an instrument that already has a size filter, which
                            // ends the whole load through the outer catch.
                            sizeFormats.Add(instID, sizeFormat);
                        }
                        if (filter["filterType"].ToString() == "UT:MER")
                        {
                            priceFormat = filter["tickSize"].ToString();
                            // Each '1' is turned into a '0', so a tick size of "0.01" becomes the
                            // format "0.00", which prints two decimals.
                            priceFormat = priceFormat.Replace('1', '0');
                            priceFormats.Add(instID, priceFormat);
                        }
                    }
                }
            }
        }
        catch
        {
        }



    }

    /// <summary>
    /// Runs under syncRoot. An index outside the list, such as the -1 that IndexOf returns for a
    /// missing order, throws ArgumentOutOfRangeException, which is swallowed, so the call then does
    /// nothing.
    /// </summary>
    public void RemoveOrder(int index)
    {
        lock (syncRoot)
        {
            try
            {
                Orders.RemoveAt(index);
            }
            catch (Exception)
            { }
        }

    }

    /// <summary>
    /// Asks for all instruments in one bulk ticker request and parses the reply by hand as an array
    /// of arrays. Each inner array is "symbol:NAME",bid,bidSize,ask,askSize, and its values are
    /// written into the matching Instrument.
    /// </summary>
    public void RefreshPositions()
    {
        Instrument instrument;
        int i;
        string answer;
        string[] fields;
        int k, n;
        string s, url, method;
        StringBuilder sb;
        int start, end;
        HttpStatusCode code;
        string contentType = null;
        string status;

        sb = new StringBuilder();
        url = Host + "/ticker/bulk?symbols=";
        method = "GET";
        // With instruments A and B the list becomes "symbol:A,symbol:B,"; the step below removes
        // the trailing comma.
        for (k = 0; k < Instruments.Count; k++)
        {
            Instrument item = Instruments[k];
            sb.Append("symbol:" + item.Name + ",");
        }
        if (sb.Length > 0)
        {
            sb.Length--;
        }

        // The symbol list goes as the second argument, which holds the request data for this call.
        Hashing.SendHttpRequest(url, sb.ToString(), contentType, method, "application/x-www-form-urlencoded", string.Empty, out answer, out code, out status, string.Empty);


        if (code == HttpStatusCode.OK && answer != "noconnerr")
        {
            // Starts at 1 to skip the outer '['. For [["symbol:A",1,2,3,4],["symbol:B",5,6,7,8]]
            // the first pass takes the text between index 2 and the first ']'. The +2 below then
            // jumps over "]," onto the next '['. After the last inner ']' the +2 moves past the
            // outer ']' and the loop ends.
            i = 1;

            try
            {
                while (i < answer.Length)
                {
                    start = i + 1;
                    // A reply with no further ']' runs the index past the end, and the
                    // IndexOutOfRangeException goes to the catch below, which logs it.
                    while (answer[i] != ']')
                    {
                        i++;
                    }
                    // Reached when the ']' found is the final character, as for the empty reply
                    // "[]", where index 1 is both the first ']' and the last character.
                    if (i == answer.Length - 1) { break; }
                    end = i;

                    s = answer.Substring(start, end - start);
                    // Removes the JSON quotes so fields[0] reads symbol:NAME and can be compared
                    // with the instrument name directly.
                    s = s.Replace("\"", string.Empty);

                    fields = s.Split(',');

                    for (n = 0; n < Instruments.Count; n++)
                    {
                        instrument = Instruments[n];
                        if ("symbol:" + instrument.Name == fields[0])
                        {
                            double oldBid = instrument.bidPrice;
                            double oldAsk = instrument.askPrice;

                            // double.Parse uses the current culture, so on a system that uses a
                            // comma as decimal separator "1.5" is read differently or throws,
                            // which sends control to the catch.
                            instrument.bidPrice = double.Parse(fields[1].ToString());
                            instrument.bidSize = double.Parse(fields[2].ToString());
                            instrument.askPrice = double.Parse(fields[3].ToString());
                            instrument.askSize = double.Parse(fields[4].ToString());
                            instrument.bidTime = DateTime.Now;
                            instrument.askTime = DateTime.Now;
                            // Subscribers hear about a quote only when bid or ask moved by more
                            // than 0.000001; a change in sizes alone updates the fields but raises
                            // no event.
                            if ((Math.Abs(instrument.bidPrice - oldBid) > 0.000001 || Math.Abs(instrument.askPrice - oldAsk) > 0.000001) && QuoteUpdated != null)
                            {
                                QuoteUpdated(this, instrument);
                            }
                        }
                    }

                    // Skips the "]," between inner arrays so the next pass begins at the following
                    // '['.
                    i = i + 2;
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("Exception: {0}", ex.Message));

            }
        }
        else
        {
            Log(string.Format("Error in request: {0}--{1}--{2}", code, Hashing.ExtractSegment(answer), status));
        }

    }


    /// <summary>
    /// Signs "ApiKey&amp;timestamp=n" with HMAC-SHA256 keyed by the Base64-decoded ApiSecret and
    /// returns the Base64 digest. For key K and n = 42 the signed text is "K&amp;timestamp=42". On
    /// any failure it logs and returns null.
    /// </summary>
    string Sign(ulong n)
    {
        string hash = null;
        try
        {
            string signature = string.Format("{0}&timestamp={1}", ApiKey, n);
            using (HMACSHA256 hmacSha256 = new HMACSHA256(Convert.FromBase64String(ApiSecret)))
            {
                byte[] hashmessage = hmacSha256.ComputeHash(Encoding.UTF8.GetBytes(signature));
                hash = Convert.ToBase64String(hashmessage);
            }
        }
        catch (Exception e)
        {
            Log("Signing error" + e.Message);
        }
        return hash;
    }

    /// <summary>
    /// Works in two phases. An exception while building the request returns ExpectationFailed and
    /// "noconnerr". An exception while sending or reading returns either the server's own status
    /// and error body, when a response exists, or ExpectationFailed and the exception message. Any
    /// response read without an exception is reported as OK, whatever its actual 2xx code.
    /// </summary>
    public void SendRequest(string url, string apiPubKey, string query, string method, out string rsendResult, out HttpStatusCode statusCode)
    {
        HttpWebRequest htpWbReq = null;
        rsendResult = string.Empty;


        try
        {
            // These ServicePointManager settings apply to the whole process, not just this
            // request, so other HTTP code in the process sees them too.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


            string finalUrl = url;
            if (method == "GET" || method == "DELETE")
            {
                // For GET and DELETE the query goes in the URL. For POST it is written to the body
                // below.
                finalUrl = finalUrl + "?" + query;
            }
            // With a null query, as from GetBalances, the URL of a GET or DELETE ends in "?" with
            // nothing after it, since a null string concatenates as empty text.
            htpWbReq = (HttpWebRequest)WebRequest.Create(finalUrl);
            htpWbReq.UserAgent = "application/json";
            if (method == "POST")
            {
                htpWbReq.ContentType = "application/json";
                htpWbReq.Accept = "application/json";
            }
            else
            {
                htpWbReq.ContentType = "application/x-www-form-urlencoded";
                htpWbReq.Accept = "application/x-www-form-urlencoded";
            }

            htpWbReq.Method = method;
            // A null proxy sends the request straight to the host, without the system proxy
            // settings.
            htpWbReq.Proxy = null;

            // One timestamp feeds both the timestamp header and the signature, so the two always
            // describe the same instant.
            ulong timestamp = Timestamp();

            htpWbReq.Headers.Add("X-MBX-APIKEY", ApiKey);
            htpWbReq.Headers.Add("timestamp", timestamp.ToString());
            htpWbReq.Headers.Add("signature", Sign(timestamp));
        }
        catch (Exception)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            rsendResult = "noconnerr";
            return;
        }


        try
        {
            // Only POST writes a body; GET and DELETE already carry the query in the URL.
            // Disposing the writer closes the request stream, which has to happen before
            // GetResponse.
            if (query != null && method == "POST")
            {
                using (var streamWriter = new StreamWriter(htpWbReq.GetRequestStream()))
                {
                    streamWriter.Write(query);
                }
            }


            HttpWebResponse responseRest = (HttpWebResponse)htpWbReq.GetResponse();
            Stream streamRest = responseRest.GetResponseStream();
            StreamReader readerRest = new StreamReader(streamRest);
            rsendResult = readerRest.ReadToEnd();

            streamRest.Close();


            responseRest.Close();
            statusCode = HttpStatusCode.OK;

        }


        catch (WebException ex)
        {

            if (ex.Response != null)
            {
                // Error replies such as 400 or 401 carry a JSON body that callers log or show, so
                // it is read and returned in place of the exception text.
                var errorResponseObj = new StreamReader(ex.Response.GetResponseStream());
                var errorResponse = errorResponseObj.ReadToEnd();
                statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                errorResponseObj.Close();
                ex.Response.Close();
                rsendResult = errorResponse;
            }
            else
            {

                statusCode = HttpStatusCode.ExpectationFailed;
                rsendResult = ex.Message;

            }

        }
        catch (Exception e)
        {
            statusCode = HttpStatusCode.ExpectationFailed;
            rsendResult = e.Message;
        }
    }


    /// <summary>
    /// Polls each tracked order and reports fills, partial fills and cancels through OrderUpdated.
    /// order.Swap holds the quantity already reported as filled, so each partial event carries
    /// only the new amount.
    /// </summary>
    public void PollOrders()
    {
        try
        {
            Order order;
            int i;
            string answer;
            JsonObject row;
            double value;
            Order partial;
            double filledQty;
            int j;
            JsonArray arr;
            double fillPrice;
            string query;
            JsonObject mess;
            HttpStatusCode code;

            // With nothing tracked there is nothing to poll.
            if (Orders.Count < 1) { return; }
            query = null;
            i = 0;
            while (i < Orders.Count)
            {
                // The exchange order id is in order.Account, written there by PlaceOrder, and the
                // instrument is in order.Venue.
                order = Orders[i];
                string url = Host + "/api/v3/allOrders";
                query = string.Format("orderId={0}&symbol={1}", order.Account, order.Venue);
                answer = string.Empty;
                code = HttpStatusCode.NotFound;

                SendRequest(url, string.Empty, query, "GET", out answer, out code);


                if (code == HttpStatusCode.OK && answer != "noconnerr")
                {

                    // If the order has left Orders by the time the reply is handled, the whole
                    // pass stops, and later orders wait for the next call.
                    if (Orders.IndexOf(order) < 0)
                    {
                        return;
                    }
                    mess = (JsonObject)JsonConvert.Import(answer);
                    // The JSON number 200 prints as "200", so this text compare accepts the
                    // success code.
                    if (mess["code"].ToString() == "200")
                    {
                        arr = (JsonArray)mess["data"];
                        for (j = 0; j < arr.Length; j++)
                        {
                            row = (JsonObject)arr[j];
                            // Only rows for this order's id count; the reply can hold other orders
                            // of the same symbol.
                            if (row["ordId"].ToString() != order.Account) { continue; }
                            fillPrice = double.Parse(row["fillSz"].ToString());
                            double total = double.Parse(row["sz"].ToString());
                            double left = double.Parse(row["leftSz"].ToString());
                            // Quantity filled so far is total size minus what is left; sz 10 and
                            // leftSz 4 give 6.
                            filledQty = total - left;


                            if (row["state"].ToString() == "filled")
                            {
                                order.FillPrice = fillPrice;
                                order.Status = ordStatus.FILLED;
                                value = order.FillPrice;
                                Log(string.Format("Filled: {0} for {1}{2}", order.Account, value.ToString("F1"), answer));
                                OrderUpdated?.Invoke(this, order);
                                // Removal shifts the later entries down, so i is reset before the
                                // i++ at the end of the outer loop.
                                RemoveOrder(Orders.IndexOf(order));
                                i = 0;
                            }
                            else if (row["state"].ToString() == "canceled")
                            {
                                // A cancel can follow fills that were not reported yet. With Swap
                                // 6 and 8 filled, a partial of 2 is sent first, and then the
                                // cancel event for the parent.
                                if (filledQty > order.Swap)
                                {
                                    partial = new Order(order);
                                    partial.Status = ordStatus.PARTIALY_FILLED;
                                    partial.Quantity = filledQty - order.Swap;
                                    partial.FillPrice = fillPrice;

                                    Log(string.Format("Partially Filled: {0} / {1} {2} for {3} left {4}{5}", partial.Quantity.ToString("0.########"),
                                        order.Quantity.ToString("0.########"), order.Account, partial.FillPrice.ToString("F1"), left.ToString("0.########"), answer));
                                    OrderUpdated?.Invoke(this, partial);
                                }
                                Log(string.Format("Parent id {0} external cancel{1}", order.Account, answer));
                                order.Status = ordStatus.CANCELED;
                                OrderUpdated?.Invoke(this, order);
                                RemoveOrder(Orders.IndexOf(order));
                                i = 0;
                            }
                            else if (filledQty > order.Swap)
                            {
                                partial = new Order(order);
                                partial.Status = ordStatus.PARTIALY_FILLED;
                                partial.Quantity = filledQty - order.Swap;
                                partial.FillPrice = fillPrice;
                                int attempts = order.Attempts;
                                // Attempts counts the partial-fill reports made for this order.
                                order.Attempts = attempts + 1;
                                order.Swap = filledQty;

                                Log(string.Format("Partially Filled: {0} / {1} {2} for {3} left {4}{5}", partial.Quantity.ToString("0.########"),
                                    order.Quantity.ToString("0.########"), order.Account, partial.FillPrice.ToString("F1"), left.ToString("0.########"), answer));

                                OrderUpdated?.Invoke(this, partial);
                            }
                        }
                    }
                }
                i++;
            }
        }
        catch (Exception err)
        {
            // Logs the stack trace only; orders not yet polled in this pass wait for the next
            // call.
            Log("Order request exception E: " + err.StackTrace);
        }

    }


    /// <summary>
    /// Posts the order id to the cancel path and marks the order CANCELED when the reply's success
    /// flag is true. It raises no event and does not remove the order from Orders, and any failure,
    /// including an absent success field, returns false.
    /// </summary>
    public bool TryCancelOrder(Order order)
    {
        string answer;
        try
        {
            string body = null;
            string method = Host + "/fapi/v1/order";
            // The body is a comma followed by the id; for id 123 it is ",123".
            body = "," + string.Format("{0}", order.Account);
            HttpStatusCode code;

            SendRequest(method, "order", body, "POST", out answer, out code);
            if (code == HttpStatusCode.OK && answer != "noconnerr")
            {
                JsonObject mess = (JsonObject)JsonConvert.Import(answer);
                bool success = Boolean.Parse(mess["success"].ToString());
                if (success == true)
                {
                    Log(string.Format("Parent id {0} external cancel{1}", order.Account, answer));
                    order.Status = ordStatus.CANCELED;
                    return true;
                }
            }
        }
        catch (Exception err)
        {
            Log("Order request exception E: " + err.StackTrace);
        }
        return false;
    }


    /// <summary>
    /// Uses the same request as TryCancelOrder and treats the order as filled when isAuctionOrder
    /// and success are both false, storing avgPrice as the fill price without raising an event.
    /// </summary>
    public bool CheckOrderFilled(Order order)
    {
        try
        {
            string answer;
            string body = null;
            string method = Host + "/fapi/v1/order";
            body = "," + string.Format("{0}", order.Account);
            HttpStatusCode code;

            SendRequest(method, "order", body, "POST", out answer, out code);
            if (code == HttpStatusCode.OK && answer != "noconnerr")
            {
                JsonObject mess = (JsonObject)JsonConvert.Import(answer);
                bool auction = Boolean.Parse(mess["isAuctionOrder"].ToString());
                bool working = Boolean.Parse(mess["success"].ToString());
                // These results are unused, but each call still throws if its field is absent or
                // not a number, which sends control to the catch and makes the method return
                // false.
                double.Parse(mess["fillSz"].ToString());
                double avgPrice = double.Parse(mess["avgPrice"].ToString());
                double.Parse(mess["origQty"].ToString());
                double.Parse(mess["price"].ToString());

                if (auction == false && working == false)
                {
                    order.FillPrice = avgPrice;
                    order.Status = ordStatus.FILLED;
                    Log(string.Format("Filled: {0} for {1}{2}", order.Account, order.FillPrice.ToString("F1"), answer));
                    return true;
                }
            }
        }
        catch (Exception err)
        {
            Log("Status order exception e: " + err.StackTrace);
        }
        return false;
    }


    /// <summary>
    /// Builds a form-style query, posts it to the order path and, on a reply code of 200, stores
    /// the returned ordId in order.Account, marks the order OPENED, raises the event and tracks a
    /// new Order built from it. Every other outcome marks the order REJECTED and raises the event.
    /// </summary>
    public bool PlaceOrder(Order order)
    {
        string answer, responseString = null;
        Log("Order for Futures: " + order.ToString());
        string method = Host + "/order";
        string side = order.Side == ordSide.SELL ? "SELL" : "BUY";
        // An empty Symbol is replaced by the millisecond tick count as text.
        if (order.Symbol == string.Empty)
        { order.Symbol = System.Environment.TickCount.ToString(); }
        string priceFormat = "0.01";
        try
        {
            // A venue absent from priceFormats makes the indexer throw KeyNotFoundException, which
            // is swallowed, so the default format stays in use.
            if (priceFormats[order.Venue.ToUpper()] != null) { priceFormat = priceFormats[order.Venue.ToUpper()]; }
        }
        catch { }

        string type = "MARKET";
        // Market orders format RequestedPrice and limit orders LimitPrice, but only limit orders
        // send a price in the query.
        double value = order.RequestedPrice;
        string price2 = value.ToString(priceFormat);
        if (order.OrderType == ordType.LIMIT)
        {
            type = "LIMIT";
            value = order.LimitPrice;
            price2 = value.ToString(priceFormat);
        }

        double qty1 = order.Quantity;
        // Market buys send the amount as price times quantity. A RequestedPrice of 50000 and a
        // Quantity of 0.002 send quantity=100, since "0.########" keeps up to eight decimals and
        // drops trailing zeros.
        if (order.OrderType == ordType.MARKET && order.Side == ordSide.BUY)
            qty1 = order.RequestedPrice * order.Quantity;

        // A limit sell of 0.5 gives
        // symbol=V&quantity=0.5&side=SELL&type=LIMIT&timeInForce=GTC&price=… followed by
        // &workingType=MARK_PRICE.
        responseString = "symbol=" + string.Format("{0}&quantity={1}&side={2}&type={3}", order.Venue, qty1.ToString("0.########"), side, type);
        if (order.OrderType == ordType.LIMIT)
            responseString += string.Format("&timeInForce=GTC&price={0}", price2);
        responseString += "&workingType=MARK_PRICE";
        Log("params:" + responseString);

        HttpStatusCode code;
        SendRequest(method, string.Empty, responseString, "POST", out answer, out code);

        if (code == HttpStatusCode.OK && answer != "noconnerr")
        {


            try
            {
                JsonObject mess = (JsonObject)JsonConvert.Import(answer);
                if (mess["code"].ToString() == "200")
                {
                    JsonObject data = (JsonObject)mess["data"];
                    order.Account = data["ordId"].ToString();
                    Log(string.Format("Successfully accepted order {0}", order.Account));
                    order.Status = ordStatus.OPENED;
                    OrderUpdated?.Invoke(this, order);
                    // The new Order is the instance that PollOrders later looks up by Account and
                    // Venue.
                    this.Orders.Add(new Order(order));
                    return true;
                }

                order.Note = mess["msg"].ToString();
                order.Status = ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                Log(string.Format("Rejected order code {0}, json:{1}", code.ToString(), answer));
                return false;
            }
            catch (Exception err)
            {
                Log("Order reply exception E: " + err.StackTrace);
                order.Status = ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                return false;
            }
        }
        // Reached when the HTTP call failed or could not be built; the note keeps the part of the
        // reply that Hashing.ExtractSegment returns.
        order.Note = Hashing.ExtractSegment(answer);
        order.Status = ordStatus.REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format("Rejected order code {0}, json:{1}", code.ToString(), Hashing.ExtractSegment(answer)));
        return false;
    }


    /// <summary>
    /// Flags each tracked order with the same exchange id as hedged before asking the exchange, and
    /// the flag stays even if the cancel is refused. A reply code of 200 returns true without an
    /// event, and the CANCELED status comes later from PollOrders when the exchange reports the
    /// canceled state.
    /// </summary>
    public bool CancelOrder(Order order)
    {

        int i;
        string answer;
        string body = null;

        Log("Cancel order for " + order.Account);

        for (i = 0; i < Orders.Count; i++)
        {
            if (Orders[i].Account == order.Account)
            {
                Orders[i].IsHedged = true;
            }
        }

        string method = Host + "/order";
        // Sent with DELETE, so SendRequest puts this text in the URL rather than the body.
        body = string.Format("orderId={0}&symbol={1}", order.Account, order.Venue) + "&workingType=MARK_PRICE";
        HttpStatusCode code;

        SendRequest(method, string.Empty, body, "DELETE", out answer, out code);

        if (code == HttpStatusCode.OK && answer != "noconnerr")
        {
            // This parse has no try block here, so a reply that is not a JSON object with a code
            // field throws out to the caller.
            JsonObject mess = (JsonObject)JsonConvert.Import(answer);
            if (mess["code"].ToString() != "200")
            {
                order.Note = mess["msg"].ToString();
                order.Status = ordStatus.CANCEL_REJECTED;
                OrderUpdated?.Invoke(this, order);
                Log(string.Format("Cancel is not accepted {0} {1}", order.Account, answer));
                return false;
            }
            Log(string.Format("Cancelled {0} {1}", order.Account, answer));
            return true;
        }
        order.Status = ordStatus.CANCEL_REJECTED;
        OrderUpdated?.Invoke(this, order);
        Log(string.Format("Cancel is not accepted {0} code={1},{2}", order.Account, code.ToString(), Hashing.ExtractSegment(answer)));
        return false;
    }


    /// <summary>
    /// Adds "product_symbol" → contractSize pairs to contractSizes. If products is given, only
    /// products matching its entries in lowercase are added, and a duplicate key throws out of the
    /// method. Without products, rows with a non-positive or unparsable size are skipped one by one.
    /// </summary>
    public void LoadContractSizes(List<string> products, Dictionary<string, string> contractSizes)
    {
        JsonArray JsonARRAY1;
        JsonObject jsonOBJ1;
        string ss1 = Host + "/exchangeInfo";
        string ss;
        HttpStatusCode code = HttpStatusCode.NotFound;

        // POST with no body; the reply must be a top-level JSON array of contract rows.
        SendRequest(ss1, "contracts", null, "POST", out ss, out code);

        if (code == HttpStatusCode.OK && ss != "noconnerr")
        {
            JsonARRAY1 = (JsonArray)JsonConvert.Import(ss);

            // An empty array leaves contractSizes unchanged.
            if (JsonARRAY1.Length == 0) { return; }
            if (products != null)
            {
                foreach (string b in products)
                {
                    int ii = 0;

                    while (ii < JsonARRAY1.Length)
                    {
                        jsonOBJ1 = (JsonObject)JsonARRAY1[ii];

                        // Rows are matched against the product in lowercase, but the key keeps the
                        // caller's spelling. For products ["BTC"], a row with product "btc" and
                        // symbol "X" is stored under "BTC_X".
                        if (jsonOBJ1["product"].ToString() == b.ToLower() && jsonOBJ1["symbol"].ToString() != "err-0001")

                            contractSizes.Add(b + "_" + jsonOBJ1["symbol"].ToString(), jsonOBJ1["contractSize"].ToString());

                        ii++;
                    }
                }
            }
            else
            {
                int ii = 0;

                while (ii < JsonARRAY1.Length)
                {

                    jsonOBJ1 = (JsonObject)JsonARRAY1[ii];
                    try
                    {

                        // A row whose contractSize does not parse throws inside the try, so only
                        // that row is skipped and the loop moves on to the next.
                        if (jsonOBJ1["symbol"].ToString() != "err-0001" && Double.Parse(jsonOBJ1["contractSize"].ToString()) > 0)

                            contractSizes.Add(jsonOBJ1["product"].ToString() + "_" + jsonOBJ1["symbol"].ToString(), jsonOBJ1["contractSize"].ToString());
                    }
                    catch (Exception)
                    {
                    }

                    ii++;
                }
            }

        }
        else
        { Log(string.Format("Bitfinex:Symbols Request: {0}", ss)); }
    }
    /// <summary>
    /// Adds per-currency positions, then equity, margin, their ratio and a funding rate for each
    /// symbol listed in symbols. It always returns true, even when both requests fail.
    /// </summary>
    public bool GetBalances(List<Position> positions, List<string> symbols)
    {
        // No try block is used here, so a reply field that is absent or not a number throws out to
        // the caller.
        Position equity, margin, ratio, item;
        int i;
        string ss;
        HttpStatusCode code = HttpStatusCode.NotFound;
        string body = null;
        JsonArray jsonArr;
        JsonObject jsonObj;

        string url = Host + "/positions";
        SendRequest(url, "positions", body, "POST", out ss, out code);

        if (code == HttpStatusCode.OK && ss != "noconnerr")
        {
            jsonArr = (JsonArray)JsonConvert.Import(ss);
            // Each row gives one Position with the currency as venue, contractSize as net position
            // and availBal as balance.
            for (i = 0; i < jsonArr.Length; i++)
            {
                jsonObj = (JsonObject)jsonArr[i];
                item = new Position();
                item.SetVenue(jsonObj["ccy"].ToString());
                item.SetNetPosition(double.Parse(jsonObj["contractSize"].ToString()));
                item.SetBalance(double.Parse(jsonObj["availBal"].ToString()));
                positions.Add(item);
            }
        }

        SendRequest(Host + "/account", "account", body, "POST", out ss, out code);

        if (code == HttpStatusCode.OK && ss != "noconnerr")
        {
            JsonArray accounts = (JsonArray)JsonConvert.Import(ss);
            // Only the first account object in the reply array is read.
            JsonObject account = (JsonObject)accounts[0];

            equity = new Position();
            equity.SetVenue("equity");
            equity.SetNetPosition(double.Parse(account["totalEquity"].ToString()));
            equity.SetBalance(0);
            positions.Add(equity);

            margin = new Position();
            margin.SetVenue("margin");
            margin.SetNetPosition(double.Parse(account["totalMargin"].ToString()));
            margin.SetBalance(0);
            positions.Add(margin);

            ratio = new Position();
            ratio.SetVenue("marginRatio");
            // The ratio is a percentage of equity over margin. Equity 5000 and margin 1000 give
            // 500. A margin of 0 gives infinity, or NaN when equity is also 0, since double
            // division does not throw.
            ratio.SetNetPosition(100 * (equity.GetNetPosition() / margin.GetNetPosition()));
            ratio.SetBalance(0);
            positions.Add(ratio);

            JsonArray list = (JsonArray)account["list"];
            for (i = 0; i < list.Length; i++)
            {
                jsonObj = (JsonObject)list[i];
                // Each listed symbol that matches adds one funding entry, so a symbol given twice
                // adds two entries.
                foreach (string u in symbols)
                {
                    if (jsonObj["symbol"].ToString() == u)
                    {
                        item = new Position();
                        item.SetVenue("fee:" + u);
                        item.SetNetPosition(double.Parse(jsonObj["fundingRate"].ToString()));
                        item.SetBalance(0);
                        positions.Add(item);
                    }
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Maps a symbol without a slash, such as "BTCUSD", to the slashed form through a fixed table
    /// and asks the ticker for its funding rate. It returns the rate text, or an empty string for
    /// an unknown symbol or any other reply.
    /// </summary>
    public string GetFundingRate(string s1)
    {
        string answer, s;
        string body = null;
        JsonObject mess;
        HttpStatusCode code;
        string url = Host + "/ticker";
        code = HttpStatusCode.NotFound;
        answer = string.Empty;
        Dictionary<string, string> pairs = new Dictionary<string, string>() { { "BTCUSD", "BTC/USD" }, { "BTCUSDT", "BTC/USDT" },
                                  { "ETHUSD", "ETH/USD" }, { "ETHUSDT", "ETH/USDT" }, { "BNBUSD", "BNB/USD" },  { "BNBUSDT", "BNB/USDT" }, { "SOLUSD", "SOL/USD" }, { "SOLUSDT", "SOL/USDT" },
                                  { "DOGEUSD", "DOGE/USD" } };
        // For a symbol missing from the table, FirstOrDefault returns the default pair, whose
        // Value is null, and the check below turns that into an empty result.
        answer = pairs.FirstOrDefault(l => l.Key == s1).Value;
        if (string.IsNullOrEmpty(answer))
        {
            Log("Unknown symbol: " + s1);
            return string.Empty;
        }

        // For ETHUSDT the body is instrument=ETH/USDT&field=fundingRate.
        body = "instrument=" + answer + "&field=fundingRate";
        SendRequest(url, "/ticker", body, "POST", out s, out code);

        if (code == HttpStatusCode.OK && s != "noconnerr")
        {
            mess = (JsonObject)JsonConvert.Import(s);
            // The rate is returned only when the status field holds the exact text "code"; any
            // other value falls through to the empty result.
            if (mess["status"].ToString() == "code")
            {
                return mess["fundingRate"].ToString();
            }
        }
        else
        {
            Log("Funding rate request failed for " + s1 + ": " + s);
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps the symbol, without a side suffix after '_', through a fixed table and sends the order
    /// with that side, or buy without one. It returns the order id, or an empty string.
    /// </summary>
    public string SubmitOrder(string symbol, double amount, string params2)
    {
        string mapped, answer;
        string body = null;
        string side;
        string[] parts;
        JsonObject mess;
        string result;
        HttpStatusCode code;
        string url = Host + "/ticker";
        code = HttpStatusCode.NotFound;
        mapped = string.Empty;
        Dictionary<string, string> pairs = new Dictionary<string, string>() { { "BTCUSD", "BTC/USD" }, { "BTCUSDT", "BTC/USDT" },
            { "ETHUSD", "ETH/USD" }, { "ETHUSDT", "ETH/USDT" }, { "BNBUSD", "BNB/USD" },  { "BNBUSDT", "BNB/USDT" }, { "SOLUSD", "SOL/USD" },
            { "SOLUSDT", "SOL/USDT" }, { "DOGEUSD", "DOGE/USD" }, { "DOGEUSDT", "DOGE/USDT" }, { "XRPUSD", "XRP/USD" }, { "XRPUSDT", "XRP/USDT" },
            { "ADAUSDT", "ADA/USDT" } };
        // Only the part before '_' is looked up, so "ETHUSDT_sell" maps to ETH/USDT. A null symbol
        // throws here, outside any try block.
        mapped = pairs.FirstOrDefault(l => l.Key == symbol.Split('_')[0]).Value;
        if (string.IsNullOrEmpty(mapped))
        {
            Log("Unknown order symbol: " + symbol);
            return string.Empty;
        }

        side = "buy";
        parts = symbol.Split('_');
        if (parts.Length > 1)
        {
            side = parts[1];
        }
        // The amount uses the "G" format, and params2 is wrapped in literal double quotes. For
        // "ETHUSDT_sell", 2 and p the body is symbol=ETH/USDT&side=sell&amount=2&params="p".
        body = "symbol=" + mapped + "&side=" + side + "&amount=" + amount.ToString("G") + "&params=\"" + params2 + "\"";
        SendRequest(url, "/ticker", body, "POST", out answer, out code);

        if (code == HttpStatusCode.OK && answer != "noconnerr")
        {
            mess = (JsonObject)JsonConvert.Import(answer);
            // As in GetFundingRate, success means the state field holds the exact text "code", and
            // only then is the id returned.
            if (mess["state"].ToString() == "code")
            {
                result = mess["id"].ToString();
                Log("Order id: " + result);
                return result;
            }
        }
        else
        {
            Log("Order request failed for " + symbol + ": " + answer);
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns true without contacting the exchange; the interface calls it as StartTradeConnect.
    /// </summary>
    public bool Verify()
    {
        return true;
    }

    #region GatewayBase

    SessionQualifier GatewayBase.SessionQualifier { get { return sessionQualifier; } set { sessionQualifier = value; } }

    int GatewayBase.UpdateStatusInterval { get { return UpdateDelay; } set { UpdateDelay = value; } }

    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }

    /// <summary>
    /// The interface's WorkThreadsCount reads and writes Port, and OpenAccessKeysForChannel below
    /// reads and writes ReconnectNow.
    /// </summary>
    int GatewayBase.WorkThreadsCount { get { return Port; } set { Port = value; } }

    bool GatewayBase.OpenAccessKeysForChannel { get { return ReconnectNow; } set { ReconnectNow = value; } }

    ConnectionStatus GatewayBase.ConnectionStatus { get { return ConnectionState; } set { ConnectionState = value; } }

    /// <summary>
    /// AccountBalance hands out the log list itself, so the caller and Log share the same entries.
    /// </summary>
    List<string> GatewayBase.AccountBalance { get { return LogLines; } set { LogLines = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }

    /// <summary>
    /// Trade and book handlers subscribe to QuoteUpdated and OrderUpdated, so they receive quote
    /// changes and order status changes.
    /// </summary>
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteUpdated += value; } remove { QuoteUpdated -= value; } }

    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    void GatewayBase.CreateWorkObject() { Initialize(); }

    void GatewayBase.RefreshQuotes() { RefreshPositions(); }

    bool GatewayBase.StartTradeConnect() { return Verify(); }

    void GatewayBase.UpdateOrderStatus() { PollOrders(); }

    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }

    /// <summary>
    /// The settings dictionary receives the contract sizes, keyed as product_symbol.
    /// </summary>
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { LoadContractSizes(symbols, settings); }

    string GatewayBase.GetBalanceInformation(string key) { return GetFundingRate(key); }

    /// <summary>
    /// The destination argument becomes the params text that SubmitOrder sends in quotes.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return SubmitOrder(asset, amount, destination); }

    #endregion

}
