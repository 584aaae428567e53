/*
 * Connects a trading session to an exchange's signed HTTP API. It polls tickers for a list of
 * instruments and raises OnTick when a best bid or ask changes, submits and cancels orders, polls
 * the status of each tracked order, and fetches a symbol map and JSON items. Each authenticated
 * call builds a dictionary payload with apiKey and a rising nonce; SendRequest signs it through
 * ComputeHashV2 and ComputeHmac and posts it as JSON. initNFinex creates the pair list, status log
 * and tracked-order list that most other methods use. SubmitOrder tracks each accepted order, and
 * BatchOrdersUpdate later reports its fills and cancels through OnOrderUpdate and drops finished
 * ones.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Collections.Generic;
using FXCommonObjects;
using System.Globalization;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using System.Security.Cryptography;
using System.Linq;

internal sealed class OrderGateway : GatewayBase
{
    #region private variables
    private FXCommonObjects.SessionQualifier m_Session;
    private string m_Apikey;
    private string m_ApiSecret;
    private string m_Passphrase;
    private int m_Apiversion;
    /// <summary>
    /// Interval in milliseconds for the RateGate built in initNFinex; the host sets it through
    /// UpdateStatusInterval.
    /// </summary>
    private int m_ServerRateLimit;
    private ConnectionStatus m_BeatStatus;
    private string m_StatusMessage;
    /// <summary>
    /// Instruments whose Name values go into the ticker URL and are also the keys looked up in the
    /// ticker reply.
    /// </summary>
    private ItemList m_Pairs;
    /// <summary>
    /// Newest entry first, because Log inserts at index 0.
    /// </summary>
    private List<string> m_StatusLog;
    public RateGate Throttle;
    /// <summary>
    /// Orders accepted by the exchange and still being polled; Account holds the exchange's order
    /// id, and Swap holds the filled quantity already reported.
    /// </summary>
    private List<Order> m_BatchOpenPositions;
    private bool m_IsRunning = false;
    /// <summary>
    /// Lock object that RemoveOrderAt takes while removing a tracked order.
    /// </summary>
    public object SyncRoot = new object();
    private DateTime m_Epoch = new DateTime(1970, 1, 1);
    /// <summary>
    /// Last nonce handed out; starting at 0 makes the first read return the current seconds count.
    /// </summary>
    private ulong m_Servertime = 0;
    #endregion

    /// <summary>
    /// All working state is created later by initNFinex, not here.
    /// </summary>
    public OrderGateway()
    {
    }

    public FXCommonObjects.SessionQualifier Session
    {
        get { return m_Session; }
        set { m_Session = value; }
    }
    public string ApiBaseUrl
    {
        // The setter discards its value. The getter returns StringTable.ye(-473061640), which
        // every request puts in front of its endpoint path.
        get { return StringTable.ye(-473061640); }
        set { }
    }
    public string Apikey
    {
        get { return m_Apikey; }
        set { m_Apikey = value; }
    }
    public string ApiSecret
    {
        get { return m_ApiSecret; }
        set { m_ApiSecret = value; }
    }
    public string Passphrase
    {
        get { return m_Passphrase; }
        set { m_Passphrase = value; }
    }
    public int Apiversion
    {
        get { return m_Apiversion; }
        set { m_Apiversion = value; }
    }
    public bool IsRunning
    {
        get { return m_IsRunning; }
        set { m_IsRunning = value; }
    }
    public int ServerRateLimit
    {
        get { return m_ServerRateLimit; }
        set { m_ServerRateLimit = value; }
    }
    public ConnectionStatus BeatStatus
    {
        get { return m_BeatStatus; }
        set { m_BeatStatus = value; }
    }
    public String StatusMessage
    {
        get { return m_StatusMessage; }
        set { m_StatusMessage = value; }
    }
    public ItemList Pairs
    {
        get { return m_Pairs; }
        set { m_Pairs = value; }
    }
    public List<string> StatusLog
    {
        get { return m_StatusLog; }
        set { m_StatusLog = value; }
    }

    public List<Order> BatchOpenPositions
    {
        get { return m_BatchOpenPositions; }
        set { m_BatchOpenPositions = value; }
    }

    public event QuoteHandler OnTick;
    public event OrderUpdatedHandler OnOrderUpdate;
    public event StatusChangedHandler OnStatusChanged;

    /// <summary>
    /// Stamps each entry with local time in round-trip ("o") form. StatusLog must already be set,
    /// by initNFinex or the host, or Insert throws.
    /// </summary>
    public void Log(string _s)
    {
        string now = DateTime.Now.ToString("o");
        StatusLog.Insert(0, string.Concat(now, ": ", _s));
    }

    /// <summary>
    /// Suppressing finalization after disposal keeps ~OrderGateway from running Dispose(false)
    /// later.
    /// </summary>
    public void Close()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The throttle is disposed only on the Close path; the finalizer path just drops the
    /// reference.
    /// </summary>
    protected void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (Throttle != null)
            {
                Throttle.Dispose();
            }
        }
        Throttle = null;
    }
    // Destructor
    ~OrderGateway()
    {
        Dispose(false);
    }

    /// <summary>
    /// Every read advances the stored nonce, so even a read only for logging uses one up.
    /// Assignments are ignored.
    /// </summary>
    public string Timestamp
    {
        get
        {
            // Whole seconds since 1970 UTC, used as the request nonce, or one more than the last
            // nonce when that is not larger, so requests within the same second still increase.
            m_Servertime = Math.Max(m_Servertime + 1, (ulong)(DateTime.UtcNow - m_Epoch).TotalSeconds);
            return m_Servertime.ToString();
        }


        set { }
    }

    /// <summary>
    /// Can run more than once: Pairs, StatusLog and the tracked orders are kept when already set,
    /// while BeatStatus and Throttle are set anew on each call.
    /// </summary>
    public void initNFinex()
    {
        BeatStatus = ConnectionStatus.DISCONNECTED;
        // ServerRateLimit must be set before this call. For example, 500 lets one occurrence
        // through per half second.
        Throttle = new RateGate(1, TimeSpan.FromMilliseconds(ServerRateLimit));
        if (Pairs == null) Pairs = new ItemList();
        if (StatusLog == null) StatusLog = new List<string>();
        // Tracked orders are created on the first init only. GetItemAsJson calls init as well.
        if (BatchOpenPositions == null) BatchOpenPositions = new List<Order>();
    }

    /// <summary>
    /// Any exception is swallowed, so an index of -1 leaves the list unchanged. Callers pass
    /// IndexOf results, which are -1 for an order that is already gone.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (SyncRoot)
        {
            try
            {
                BatchOpenPositions.RemoveAt(index);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// One request fetches quotes for all pairs at once. An empty pair list sends nothing.
    /// </summary>
    public void RefreshQuotes()
    {
        Instrument _spair;
        string url = string.Empty;

        if (Pairs.Count == 0) return;

        {
            // Both settings are process-wide on ServicePointManager, so they also apply to
            // SendRequest and any other HttpWebRequest in the process.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Only the first name gets the "t" prefix. Pairs named X1 and X2 give
            // "/v2/tickers?symbols=tX1-X2", then "&_=" and the API key.
            url = string.Concat(ApiBaseUrl, "/v2/tickers?symbols=t", Pairs[0].Name);
            for (int i = 1; i < Pairs.Count; i++)
            {
                url = string.Concat(url, "-", Pairs[i].Name);
            }
            url += string.Format("&_={0}", Apikey);

            HttpStatusCode _httpStatusCode;
            string _responseString;
            string _leg;
            // The body is empty. _leg is used only in the failure log below.
            Hashing.SendHttpRequest(url, string.Empty, null, StringTable.ye(-473043740), string.Empty, "Zallavia Launchpad", out _responseString, out _httpStatusCode, out _leg, string.Empty);
            // An exact MAINTENANCE body counts as a failure even when the status is 200.
            if (_httpStatusCode == HttpStatusCode.OK && _responseString != "{\"error\":\"MAINTENANCE\"}")
            {
                try
                {
                    // The reply must be a JSON object keyed by pair name. Under each pair, the
                    // first element of the asks and bids arrays is read as [price, size].
                    JsonObject _jresponse = (JsonObject)JsonConvert.Import(_responseString);

                    for (int i = 0; i < Pairs.Count; i++)
                    {
                        _spair = Pairs[i];
                        // A pair missing from the reply keeps its old quote and raises no tick.
                        if (_jresponse[_spair.Name] != null)
                        {
                            JsonObject _mdata = (JsonObject)_jresponse[_spair.Name];

                            JsonArray _asks = (JsonArray)_mdata[StringTable.ye(-473046539)];
                            JsonArray _bids = (JsonArray)_mdata[StringTable.ye(-473046536)];
                            JsonArray _bestask = (JsonArray)_asks[0];
                            JsonArray _bestbid = (JsonArray)_bids[0];

                            double _bid = double.Parse(_bestbid[0].ToString());
                            double _ask = double.Parse(_bestask[0].ToString());

                            double _bidqty = double.Parse(_bestbid[1].ToString());
                            double _askqty = double.Parse(_bestask[1].ToString());
                            // A change smaller than 1e-6 in all four values is ignored. For
                            // example, a bid moving from 1.2345670 to 1.2345675 differs by 5e-7
                            // and raises nothing.
                            if ((Math.Abs(_spair.bidPrice - _bid) > 0.000001) || (Math.Abs(_spair.askPrice - _ask) > 0.000001) || (Math.Abs(_spair.askSize - _askqty) > 0.000001) || (Math.Abs(_spair.bidSize - _bidqty) > 0.000001))
                            {
                                _spair.bidPrice = _bid;
                                _spair.askPrice = _ask;
                                _spair.askSize = _askqty;
                                _spair.bidSize = _bidqty;
                                _spair.bidTime = DateTime.Now;
                                _spair.askTime = DateTime.Now;
                                // Handlers receive the same Instrument object that is held in
                                // Pairs, already updated.
                                OnTick?.Invoke(this, _spair);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any cast, index or parse failure ends the whole loop, so pairs after the
                    // failing one keep their old quotes until a later poll.
                    Log(string.Format("StockStreamException: {0}", e.Message));
                }
            }
            else
            {
                Log(string.Format("StockHTTPException: {0} Message {1}:{2}", _httpStatusCode, _responseString, _leg));
            }
        }
    }

    /// <summary>
    /// Writes one byte per UTF-16 char and turns anything above 0x7F into '?'. For example, "é"
    /// becomes 0x3F, so a non-ASCII key or message signs differently than its UTF-8 bytes would.
    /// </summary>
    private static byte[] ConvertToByteArray(string str)
    {
        byte[] _bytes = new byte[str.Length];
        for (int i = 0; i < str.Length; i++)
        {
            char _loc = str[i];
            if (_loc <= 0x7F)
            {
                _bytes[i] = (byte)_loc;
            }
            else
            {
                _bytes[i] = (byte)'?';
            }
        }
        return _bytes;
    }

    /// <summary>
    /// BitConverter gives "AB-CD-..." from the 32-byte HMAC-SHA256; removing the dashes leaves 64
    /// uppercase hex chars.
    /// </summary>
    internal static string ComputeHmac(string message, string key)
    {
        byte[] _keybytes = ConvertToByteArray(key);
        byte[] _messagebytes = ConvertToByteArray(message);
        using (var _hmacsha = new HMACSHA256(_keybytes))
        {
            return BitConverter.ToString(_hmacsha.ComputeHash(_messagebytes)).Replace("-", String.Empty);
        }
    }

    /// <summary>
    /// The signed text is the absolute URL followed by one entry per payload key, in the
    /// dictionary's enumeration order. SendRequest serializes the same dictionary, so the JSON
    /// carries the keys in that same order. The "signature" key is added only after this runs, so
    /// it is never part of the signed text.
    /// </summary>
    private string ComputeHashV2(string endpoint, IDictionary<string, object> payload)
    {

        object _o;
        // Uri normalizes the concatenated URL, for example by lowercasing scheme and host, so the
        // signed text may not match the raw string byte for byte.
        StringBuilder _sb = new StringBuilder(new Uri(string.Concat(ApiBaseUrl, endpoint)).ToString());

        foreach (string _key in payload.Keys)
        {
            _sb.Append(',');
            object _val;
            _o = payload[_key];
            if (_o != null && _o.GetType().IsArray && typeof(string).IsAssignableFrom(_o.GetType().GetElementType()))
            {
                string[] _array1 = _o as string[];
                // Elements are joined with commas, unlike plain strings, which lose their commas.
                // {"a","b"} becomes "a,b", while a null array, or one for which
                // CollectionUtil.kx<string> is false, becomes empty.
                _val = _array1 == null || !CollectionUtil.kx<string>(_array1) ? String.Empty : String.Join(",", (_array1).Select(x => x.ToString()));
            }
            else if (_o is string)
            {
                // hack for now -- strip commas and dashes
                _val = ((string)_o).Replace(",", string.Empty).Replace("-", string.Empty);
            }
            else
            {
                // Other values, such as numbers, are formatted with InvariantCulture below, so 0.5
                // gives "0.5" on any locale.
                _val = _o;
            }
            // Each entry writes a comma, then key and value through the StringTable.ye format.
            // Stripping changes only the signed text: a string "1,234-5" signs as "12345" while
            // the JSON body still carries "1,234-5".
            _sb.AppendFormat(CultureInfo.InvariantCulture, StringTable.ye(-473057087), _key, _val);
        }

        string _hash = ComputeHmac(_sb.ToString(), ApiSecret);
        return _hash;
    }

    /// <summary>
    /// Never throws to the caller: local failures come back as ExpectationFailed (417) with a
    /// message as the response. The caller's payload is changed by the added "signature" key, so
    /// sending the same dictionary twice fails in Add and returns 417.
    /// </summary>
    public void SendRequest(string endpoint, IDictionary<string, object> payload, string _verb, out string response, out HttpStatusCode HCODE)
    {
        HttpWebRequest _httpRequest = null;
        string _payloadjson = null;
        try
        {
            string signature = ComputeHashV2(endpoint, payload);
            payload.Add("signature", signature);
            _payloadjson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
            _httpRequest = (HttpWebRequest)WebRequest.Create(string.Concat(ApiBaseUrl, endpoint));
            _httpRequest.UserAgent = "Zallavia Launchpad";
            _httpRequest.ContentType = "application/json";
            _httpRequest.Method = _verb;
            // A reply that does not come within 100 s fails the request instead of blocking.
            _httpRequest.Timeout = 100000;
            // A null proxy sends the request directly, bypassing any system proxy.
            _httpRequest.Proxy = null;
        }
        catch (Exception)
        {
            HCODE = HttpStatusCode.ExpectationFailed;
            // The response text here is StringTable.ye(-473042166), not an exception message.
            response = StringTable.ye(-473042166);
            return;
        }


        try
        {
            if (_payloadjson != null)
            {
                // Disposing the writer closes the request stream, which has to happen before
                // GetResponse is called.
                using (var _httpStreamWriter = new StreamWriter(_httpRequest.GetRequestStream()))
                {
                    _httpStreamWriter.Write(_payloadjson);
                }
            }
            HttpWebResponse httpResponse;
            Stream stream;
            // Statuses outside the success range throw WebException and are handled below.
            httpResponse = (HttpWebResponse)_httpRequest.GetResponse();
            stream = httpResponse.GetResponseStream();
            var reader = new StreamReader(stream);
            response = reader.ReadToEnd();

            stream.Close();
            httpResponse.Close();

            // Any successful status, 201 for example, is reported as OK.
            HCODE = HttpStatusCode.OK;

            return;
        }
        catch (WebException _xw)
        {
            // non valid responses show up as exception
            if (_xw.Response != null)
            {
                // The server's error body becomes the response. For example, a 400 with a JSON
                // body yields BadRequest plus that body.
                var reader = new StreamReader(_xw.Response.GetResponseStream());
                var errText = reader.ReadToEnd();
                HCODE = ((HttpWebResponse)_xw.Response).StatusCode;
                reader.Close();
                _xw.Response.Close();
                response = errText;
            }
            else
            {
                // No HTTP response at all, as on a timeout or name failure, gives 417 with the
                // exception text.
                HCODE = HttpStatusCode.ExpectationFailed;
                response = _xw.Message;
            }
        }
        catch (Exception _xe)
        {
            HCODE = HttpStatusCode.ExpectationFailed;
            response = _xe.Message;
        }
    }

    /// <summary>
    /// Each tracked order is polled by its Account id. Swap holds the filled amount already
    /// reported, so only growth beyond it raises a partial-fill event. A finished order is removed,
    /// and l is reset because removing shifts the later orders down one index.
    /// </summary>
    public void BatchOrdersUpdate()
    {
        try
        {
            if (BatchOpenPositions.Count < 1)
            {
                return;
            }

            for (int l = 0; l < BatchOpenPositions.Count; l++)
            {
                Order _op = BatchOpenPositions[l];
                string _endpoint = "/v2/auth/r/orders";

                Dictionary<string, object> payload = new Dictionary<string, object>();

                payload.Add("apiKey", Apikey);
                payload.Add("nonce", Timestamp);
                payload.Add("id", _op.Account);

                string _responseString;
                HttpStatusCode _httpStatusCode;
                SendRequest(_endpoint, payload, "POST", out _responseString, out _httpStatusCode);

                if (_httpStatusCode == HttpStatusCode.OK && _responseString != "{\"error\":\"MAINTENANCE\"}")
                {
                    // Skips an order that was removed from the list while its request was in
                    // flight.
                    if (BatchOpenPositions.IndexOf(_op) < 0) continue;

                    JsonObject _jresponse = (JsonObject)JsonConvert.Import(_responseString);
                    // The status is compared case-sensitively: a lowercase "error" skips the order
                    // until the next poll, while "ERROR" below cancels it.
                    if ((_jresponse[StringTable.ye(-473061527)].ToString() == "error")) continue;

                    double _oamount = double.Parse(_jresponse[StringTable.ye(-473061542)].ToString());
                    double _oqty = double.Parse(_jresponse[StringTable.ye(-473061578)].ToString());
                    // The third field may be missing and then counts as 0.0. Its value is what the
                    // branches below store as FillPrice.
                    double _comm = _jresponse[StringTable.ye(-473061595)] == null ? 0.0 : double.Parse(_jresponse[StringTable.ye(-473061595)].ToString());

                    if (_jresponse[StringTable.ye(-473061527)].ToString() == "ERROR")
                    {
                        Log(string.Format("Order CANCELED: {0} \n     Message {1}", _op.Account, _responseString));
                        _op.Status = ordStatus.CANCELED;
                        OnOrderUpdate?.Invoke(this, _op);
                        RemoveOrderAt(BatchOpenPositions.IndexOf(_op));
                        l = 0;
                    }
                    else if (_jresponse[StringTable.ye(-473061527)].ToString() == "CANCELED")
                    {
                        // Here the quantity sent is cumulative. For example, with Swap 0.3 and a
                        // reported 0.5, the event carries Quantity 0.5 rather than 0.2, and
                        // CANCELED follows right after.
                        if (_oqty > _op.Swap)
                        {
                            _op.Status = ordStatus.PARTIALY_FILLED;
                            _op.FillPrice = _comm;
                            _op.Swap = _oqty;
                            _op.Quantity = _oqty;
                            string _ns = string.Format("PARTIAL Cancel Executed: Qty={0} of {1} on Order {2} @ {3}", _oqty.ToString("N8"), _oamount.ToString("N8"), _op.Account, _op.FillPrice.ToString("N6"));
                            Log(_ns);
                            OnOrderUpdate?.Invoke(this, _op);
                        }

                        Log(string.Format("Order CANCELED: {0} \n     Message {1}", _op.Account, _responseString));
                        _op.Status = ordStatus.CANCELED;
                        OnOrderUpdate?.Invoke(this, _op);
                        RemoveOrderAt(BatchOpenPositions.IndexOf(_op));
                        l = 0;
                    }
                    else if (_jresponse[StringTable.ye(-473061527)].ToString() == "ACTIVE")
                    {
                        // is in partial state
                        if (_oqty > _op.Swap)
                        {
                            // Only the new part is reported, through a separate Order. With
                            // Quantity 1.0, Swap 0.2 and a reported 0.5, _fop.Quantity is 0.3, the
                            // log shows 0.5 remaining, Swap becomes 0.5, and the order stays
                            // tracked.
                            double _rqty = _op.Quantity - _oqty;
                            Order _fop = new Order(_op);
                            _fop.Status = ordStatus.PARTIALY_FILLED;
                            _fop.Quantity = _oqty - _op.Swap;
                            _fop.FillPrice = _op.FillPrice;
                            _op.Attempts = _op.Attempts + 1;
                            _op.Swap = _oqty;
                            Log(string.Format("ACTIVE Partial Executed: Qty={0}/{1} on Order {2} @ {3} -- {4}", _fop.Quantity.ToString("N8"), _op.Quantity.ToString("N8"), _op.Account, _fop.FillPrice.ToString("N6"), _rqty.ToString("N8")));
                            OnOrderUpdate?.Invoke(this, _fop);
                        }
                    }
                    else if (_jresponse[StringTable.ye(-473061527)].ToString() == "EXECUTED")
                    {
                        // The total filled amount goes into Swap before the FILLED event, and the
                        // order then stops being tracked.
                        _op.FillPrice = _comm;
                        _op.Swap = _oqty;
                        _op.Status = ordStatus.FILLED;
                        Log(string.Format("Order EXECUTED: {0} @ {1}", _op.Account, _op.FillPrice.ToString("N6")));
                        OnOrderUpdate?.Invoke(this, _op);
                        RemoveOrderAt(BatchOpenPositions.IndexOf(_op));
                        l = 0;
                    }
                }
            }
            return;
        }
        catch (Exception _xe)
        {
            // One bad reply ends the poll for all remaining orders. Only the stack trace is
            // logged, not the message.
            Log(string.Concat("BatchOrdersUpdateEx: Seems a service error: ", _xe.StackTrace));
        }
    }

    public bool CanAmend(Order _ip)
    {
        // Amending is never offered, for any order.
        return false;
    }

    public bool CanCancel(Order _ip)
    {
        return true;
    }

    /// <summary>
    /// Venue must hold a dash-separated pair. "ABC-xyz" sends symbol "ABC" and usersymbol "xyz";
    /// without a dash, _psplit[1] throws out of this method.
    /// </summary>
    public bool SubmitOrder(Order _ip)
    {
        Dictionary<string, object> payload;

        string _endpoint = "/v2/auth/w/order/submit";
        string _origssid = _ip.Venue;
        string[] _psplit = _origssid.Split('-');
        string _spid = _psplit[0];
        string _uspid = _psplit[1];
        string _ss = _ip.Side == ordSide.SELL ? "SELL" : "BUY";
        double _oa = _ip.RequestedPrice;
        // "F8" gives eight decimals with no group separators. For example, 1234.5 gives
        // "1234.50000000".
        string _soa = _oa.ToString("F8");
        _oa = _ip.Quantity;
        // Quantity is rounded to six decimals, so 0.1234567 is sent as "0.123457".
        string _sp = _oa.ToString("F6");

        // Only limit orders get a price field, taken from LimitPrice, and a longer side text.
        // Other orders send plain BUY or SELL with no price.
        if (_ip.OrderType == ordType.LIMIT)
        {
            _endpoint = "/v2/auth/w/order/submit";
            _ss = _ip.Side == ordSide.SELL ? "EXCHANGE SELL LIMIT" : "EXCHANGE BUY LIMIT";
            _soa = _ip.LimitPrice.ToString("F8");
        }

        payload = new Dictionary<string, object>();
        payload.Add("apiKey", Apikey);
        payload.Add("nonce", Timestamp);
        payload.Add("symbol", _spid);
        payload.Add("usersymbol", _uspid);
        payload.Add("side", _ss);
        if (_ip.OrderType == ordType.LIMIT)
        {
            payload.Add("price", _soa);
        }
        payload.Add("amount", _sp);

        // The logged payload leaves out apiKey but keeps the nonce and the other fields.
        Log(string.Concat("Submitted payload:", string.Join(",", payload.Where(x => x.Key != "apiKey").Select(x => x.Key + "=" + x.Value).ToArray())));

        string _responseString;
        HttpStatusCode _httpStatusCode;

        SendRequest(_endpoint, payload, "POST", out _responseString, out _httpStatusCode);
        if (_httpStatusCode == HttpStatusCode.OK && _responseString != "{\"error\":\"MAINTENANCE\"}")
        {
            Log(string.Concat("Message:", _responseString));
            try
            {
                JsonObject _jresponse = (JsonObject)JsonConvert.Import(_responseString);
                // The id in the reply becomes Account, which BatchOrdersUpdate and CancelOrder
                // later send as "id".
                _ip.Account = _jresponse[StringTable.ye(-473062167)].ToString();
                Log(string.Format("Position SUBMITTED: {0}", _ip.Account));
                _ip.Status = ordStatus.OPENED;
                OnOrderUpdate?.Invoke(this, _ip);
                // A new Order built from _ip is what gets tracked, so later status events carry
                // that object rather than _ip.
                BatchOpenPositions.Add(new Order(_ip));
                return (true);
            }
            catch (Exception _xe)
            {
                // A 200 reply that is not a JSON object, or lacks the id field, marks the order
                // REJECTED, and it is not tracked.
                Log(string.Concat("SubmitOrder Exception:", _xe.StackTrace));
                _ip.Status = ordStatus.REJECTED;
                OnOrderUpdate?.Invoke(this, _ip);
                return (false);
            }
        }
        else
        {
            // Note keeps the server's reply, or SendRequest's local error text, for the host to
            // show.
            _ip.Note = _responseString;
            _ip.Status = ordStatus.REJECTED;
            OnOrderUpdate?.Invoke(this, _ip);
            Log(String.Format("Position REJECTED: {0}/{1}", _httpStatusCode.ToString(), _responseString));
            return (false);
        }
    }

    /// <summary>
    /// Returns true once the cancel request is accepted. The order's CANCELED status arrives later
    /// through BatchOrdersUpdate.
    /// </summary>
    public bool CancelOrder(Order _ip)
    {
        Log("Canceling open position:" + _ip.Account);

        for (int i = 0; i < BatchOpenPositions.Count; i++)
        {
            if (BatchOpenPositions[i].Account == _ip.Account)
            {
                // Every tracked order with this Account is flagged before the request is sent, and
                // the flag stays set even if the cancel is rejected.
                BatchOpenPositions[i].IsHedged = true;
            }
        }

        string _endpoint = "/v2/auth/w/order/cancel";

        Dictionary<string, object> payload = new Dictionary<string, object>();

        payload.Add("apiKey", Apikey);
        payload.Add("nonce", Timestamp);
        payload.Add("id", _ip.Account);

        string _responseString;

        HttpStatusCode _httpStatusCode;

        SendRequest(_endpoint, payload, "POST", out _responseString, out _httpStatusCode);

        bool RetVal;

        if ((_httpStatusCode == HttpStatusCode.OK) && (_responseString != "{\"error\":\"MAINTENANCE\"}"))
        {
            RetVal = true;
        }
        else
        {
            _ip.Status = ordStatus.CANCEL_REJECTED;
            OnOrderUpdate?.Invoke(this, _ip);
            Log(String.Format("Cancel Order REJECTED: {0}/{1} {2}", _ip.Account, _httpStatusCode.ToString(), _responseString));
            RetVal = false;
        }
        return RetVal;
    }


    /// <summary>
    /// Fills _PairSymbols from the exchange's currency symbol map. A failed request adds nothing
    /// and logs nothing.
    /// </summary>
    public void UpdatePairs(List<string> _plist, Dictionary<string, string> _PairSymbols)
    {

        JsonArray _array;

        string _endpoint = "/v2/auth/conf/pub:map:currency:sym";

        Dictionary<string, object> payload = new Dictionary<string, object>();

        payload.Add("apiKey", Apikey);
        payload.Add("nonce", Timestamp);

        string _responseString;

        HttpStatusCode _httpStatusCode;
        SendRequest(_endpoint, payload, "POST", out _responseString, out _httpStatusCode);

        if (_httpStatusCode == HttpStatusCode.OK && _responseString != "{\"error\":\"MAINTENANCE\"}")
        {
            _array = (JsonArray)JsonConvert.Import(_responseString);

            if (_plist != null)
            {
                foreach (string _s in _plist)
                {
                    for (int i = 0; i < _array.Length; i++)
                    {
                        JsonObject _array1 = (JsonObject)_array[i];
                        // Matches on the uppercased name but stores the name as given: "abc"
                        // matches an entry "ABC" and is added under "abc". A duplicate key makes
                        // Add throw, and that branch does not catch it.
                        if (_array1[StringTable.ye(-473062253)].ToString() == _s.ToUpper())
                        {
                            _PairSymbols.Add(_s, _array1[StringTable.ye(-473062258)].ToString());
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < _array.Length; i++)
                {
                    JsonObject _array1 = (JsonObject)_array[i];

                    try
                    {
                        // Entries whose value does not parse as a positive number, and duplicate
                        // keys, are skipped silently by the catch.
                        double _bid = double.Parse(_array1[StringTable.ye(-473062258)].ToString());
                        if (_bid > 0.0)
                        {
                            _PairSymbols.Add(_array1[StringTable.ye(-473062253)].ToString(), _array1[StringTable.ye(-473062258)].ToString());
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return;
        }
    }

    public bool UpdatePositions(List<Position> _positions, List<string> _symbols)
    {
        // Leaves both lists untouched and reports false.
        return false;
    }

    public string GetItemAsJson(string endpoint)
    {
        // Calling init here resets BeatStatus to DISCONNECTED and builds a new Throttle on every
        // call.
        initNFinex();
        string _responseString;
        HttpStatusCode _httpStatusCode;
        SendRequest(endpoint, new Dictionary<string, object> { { "apiKey", Apikey }, { "nonce", Timestamp } }, "POST", out _responseString, out _httpStatusCode);

        if (_httpStatusCode == HttpStatusCode.OK && _responseString != "{\"error\":\"MAINTENANCE\"}")
        {
            JsonObject _jserverresponse = (JsonObject)JsonConvert.Import(_responseString);
            string _sserver = _jserverresponse["error"]?.ToString();
            // Only a reply without an error leads on to the data payload. Any error value,
            // ERR_RATE_LIMIT among them, returns an empty string.
            if (_sserver != null)
            {
                return string.Empty;
            }
            // A reply that is not a JSON object, or whose data is missing, throws out of this
            // method.
            JsonObject _joresponse = (JsonObject)_jserverresponse["data"];
            if (_joresponse["success"] == null)
            {
                return string.Empty;
            }
            // Returns data.success as text, or empty when it is absent.
            return _joresponse["success"].ToString();
        }
        else
        {
            Log(string.Concat("GetItemAsJson(/", endpoint, "): Undefined response: ", _responseString));
            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike GetItemAsJson, this does not call initNFinex, so Log on failure needs StatusLog
    /// already set.
    /// </summary>
    public string GetPairBookAsJson(string endpoint, double precision, string freq)
    {
        string _responseString;

        string _path = endpoint;

        HttpStatusCode _httpStatusCode;
        SendRequest(_path, new Dictionary<string, object> { { "apiKey", Apikey }, { "nonce", Timestamp } }, "POST", out _responseString, out _httpStatusCode);

        if (_httpStatusCode == HttpStatusCode.OK && _responseString != "{\"error\":\"MAINTENANCE\"}")
        {
            JsonObject _jserverresponse = (JsonObject)JsonConvert.Import(_responseString);
            string _sserver = _jserverresponse["error"]?.ToString();
            if (_sserver != null)
            {
                return string.Empty;
            }

            JsonObject _joresponse = (JsonObject)_jserverresponse["data"];

            // Returns the nested data.data value as text.
            return _joresponse["data"].ToString();
        }
        else
        {
            Log(string.Concat("GetPairBookAsJson(/", endpoint, "): Undefined response: ", _responseString));
            return string.Empty;
        }
    }

    public bool HbBeat()
    {
        // Makes no network call and leaves BeatStatus as it is.
        return true;
    }

    #region GatewayBase

    /// <summary>
    /// These explicit implementations are reached only through GatewayBase. Several map onto
    /// members with other names: UpdateStatusInterval sets ServerRateLimit, WorkThreadsCount sets
    /// Apiversion, OpenAccessKeysForChannel sets IsRunning, and AccountBalance sets StatusLog.
    /// </summary>
    FXCommonObjects.SessionQualifier GatewayBase.SessionQualifier { get { return Session; } set { Session = value; } }
    int GatewayBase.UpdateStatusInterval { get { return ServerRateLimit; } set { ServerRateLimit = value; } }
    string GatewayBase.PublicKey { get { return Apikey; } set { Apikey = value; } }
    int GatewayBase.WorkThreadsCount { get { return Apiversion; } set { Apiversion = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return IsRunning; } set { IsRunning = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return BeatStatus; } set { BeatStatus = value; } }
    ItemList GatewayBase.Instruments { get { return Pairs; } set { Pairs = value; } }
    List<string> GatewayBase.AccountBalance { get { return StatusLog; } set { StatusLog = value; } }

    /// <summary>
    /// Each interface event adds and removes handlers on one of this class's events.
    /// </summary>
    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { OnStatusChanged += value; } remove { OnStatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { OnTick += value; } remove { OnTick -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OnOrderUpdate += value; } remove { OnOrderUpdate -= value; } }

    void GatewayBase.CreateWorkObject() { initNFinex(); }
    bool GatewayBase.StartTradeConnect() { return HbBeat(); }
    void GatewayBase.UpdateOrderStatus() { BatchOrdersUpdate(); }
    bool GatewayBase.SendOrder(Order order) { return SubmitOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { UpdatePairs(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetItemAsJson(key); }
    /// <summary>
    /// The arguments are passed on as they stand: asset becomes the endpoint path, amount the
    /// precision and destination the freq.
    /// </summary>
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return GetPairBookAsJson(asset, amount, destination); }

    #endregion
}
