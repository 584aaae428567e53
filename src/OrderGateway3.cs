/*
 * Connects the trading framework to a signed HTTP trading service. Connect reads an optional
 * settings file for the server address and host name, loads per-symbol precisions once, and looks
 * up up to two account ids. Each signed call goes through SendRequest: it merges fixed parameters
 * with the request data, sorts and percent-encodes them, and signs the sorted text with
 * HMAC-SHA256 under SecretKey. SendRequest returns the reply text and HTTP status rather than
 * throwing. PlaceOrder records accepted orders in OpenOrders, and CheckOrders polls each one, uses
 * UpdateFills to total its fills and report partial fills, and removes filled or canceled orders
 * after raising OrderUpdated. Initialize has to run before Log or order tracking is used, because
 * it creates Messages and OpenOrders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Jayrock.Json;
using Jayrock.Json.Conversion;
using System.Net.Security;
using System.Web;
using FXCommonObjects;
using System.Diagnostics;
using PennedObjects.RateLimiting;

/// <summary>
/// Gateway that implements GatewayBase by forwarding the interface members in the region at the end
/// to the public members here; all exchange traffic is plain HTTP polling, and its results reach
/// callers through OrderUpdated, Log messages and return values.
/// </summary>
internal sealed class OrderGateway3 : GatewayBase
{
    /// <summary>
    /// Host name that goes into the signed text in Sign, so it must match the host that serverUrl
    /// points at; LoadSettings may replace both.
    /// </summary>
    private string host = StringTable.ye(-473059788);
    /// <summary>
    /// Base of every signed request address; BaseUrl returns it and ignores assignments, so
    /// LoadSettings is the only shown place that changes it.
    /// </summary>
    public string serverUrl = StringTable.ye(-473059808);
    public RateGate limiter;
    /// <summary>
    /// Guards removals in RemoveOrderAt; the other reads and writes of OpenOrders in this class do
    /// not take it.
    /// </summary>
    public object syncLock = new object();
    /// <summary>
    /// Reference point for TimestampText, which counts milliseconds from this moment.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);
    private ulong lastTimestamp = 0;
    /// <summary>
    /// Set by LoadAccounts from the first matching account kind and chosen by PlaceOrder for orders
    /// with Rank 0; Connect reports success if either id is non-empty.
    /// </summary>
    private string primaryAccountId = String.Empty;
    private string secondaryAccountId = String.Empty;
    /// <summary>
    /// Maps each symbol from the symbol list to its precision text; filled once by LoadSymbols and
    /// read by PlaceOrder through order.Venue to format the amount.
    /// </summary>
    private Dictionary<string, string> precisions = new Dictionary<string, string>();

    public OrderGateway3()
    {

    }

    public SessionQualifier Session { get; set; }

    /// <summary>
    /// The getter always yields serverUrl and the setter discards its value, so the address can
    /// only be changed through LoadSettings.
    /// </summary>
    public string BaseUrl
    {
        get
        {
            return serverUrl;
        }
        set
        {
        }
    }

    public string ApiKey { get; set; }

    public string SecretKey { get; set; }

    public string Passphrase { get; set; }

    public int ConnectionId { get; set; }

    public bool Enabled { get; set; }

    public int RequestInterval { get; set; }

    public ConnectionStatus Status { get; set; }

    public string LastMessage { get; set; }

    public ItemList Items { get; set; }

    public List<string> Messages { get; set; }

    public List<Order> OpenOrders { get; set; }

    public event QuoteHandler QuoteReceived;

    public event OrderUpdatedHandler OrderUpdated;

    public event StatusChangedHandler StatusChanged;

    /// <summary>
    /// Reads a settings file next to the executing assembly and, if a line contains the first key,
    /// rebuilds serverUrl from a fixed prefix plus the text after the first '=' of the first such
    /// line.
    /// </summary>
    private void LoadSettings()
    {
        string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + StringTable.ye(-473059836);
        bool exists = File.Exists(path);
        if (exists)
        {
            string[] lines = File.ReadAllLines(path);
            bool found = lines.Any(line => line.Contains(StringTable.ye(-473059623)));
            if (found)
            {
                // Split('=')[1] keeps only the segment between the first and second '=', so the
                // value itself must not contain '='.
                serverUrl = StringTable.ye(-473059586) + lines.FirstOrDefault(line => line.Contains(StringTable.ye(-473059623))).Split('=')[1];
                // Runs only when the first key was found; the file then needs a line containing
                // the second key as well, otherwise FirstOrDefault yields null and the Split call
                // throws out of Connect.
                host = lines.FirstOrDefault(line => line.Contains(StringTable.ye(-473059648))).Split('=')[1];
            }
        }
    }

    /// <summary>
    /// Prepends a timestamped entry so the newest message stays at index 0; Messages must already
    /// exist, so Initialize has to have run first.
    /// </summary>
    public void Log(string text)
    {
        string time = DateTime.Now.ToString(StringTable.ye(-473043968));
        Messages.Insert(0, time + StringTable.ye(-473043713) + text);
    }

    /// <summary>
    /// Releases the rate gate and suppresses the finalizer, so the cleanup runs only once through
    /// this path.
    /// </summary>
    public void Dispose13()
    {
        DisposeCore(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing true it also disposes the RateGate; from the finalizer it only drops the
    /// reference, because the gate may already have been finalized by then.
    /// </summary>
    protected void DisposeCore(bool disposing)
    {
        bool managed = disposing;
        if (managed)
        {
            bool hasLimiter = (limiter != null);
            if (hasLimiter)
            {
                limiter.Dispose();
            }
        }
        limiter = null;
    }

    ~OrderGateway3()
    {
        DisposeCore(false);
    }

    /// <summary>
    /// Each read stores and returns the current UTC milliseconds since 1970; for example, 1.5
    /// seconds after the epoch it gives "1500". Assignments are ignored.
    /// </summary>
    public string TimestampText
    {
        get
        {
            lastTimestamp = ((ulong)(DateTime.UtcNow - epoch).TotalMilliseconds);
            {
                string text = lastTimestamp.ToString();
                return text;
            }
        }
        set
        {
        }
    }

    /// <summary>
    /// Creates OpenOrders only if it does not exist yet, and a fresh rate gate on every call.
    /// LoadAccounts and GetBalances call this, and orders tracked so far are kept. Items and
    /// Messages are kept if they already exist.
    /// </summary>
    public void Initialize()
    {
        // Resets the reported status on every call, and LoadAccounts and GetBalances both call
        // this, so either one sets the gateway back to DISCONNECTED.
        Status = ConnectionStatus.DISCONNECTED;
        // The gate permits one operation per RequestInterval milliseconds; it is replaced on each
        // call, and the previous gate is not disposed here.
        limiter = new RateGate(1, TimeSpan.FromMilliseconds(RequestInterval));
        bool noItems = (Items == null);
        if (noItems)
        {
            Items = new ItemList();
        }
        bool noMessages = (Messages == null);
        if (noMessages)
        {
            Messages = new List<string>();
        }
        if (OpenOrders == null)
        {
            OpenOrders = new List<Order>();
        }
    }

    /// <summary>
    /// Fetches the symbol list with an unsigned request the first time only; once precisions holds
    /// an entry the method returns at once, so later Connect calls reuse the stored map.
    /// </summary>
    private void LoadSymbols()
    {
        bool loaded = precisions.Count > 0;
        if (loaded)
        {
            return;
        }

        precisions.Clear();
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        string response = string.Empty;
        string error;
        string precision;
        HttpStatusCode status;
        Hashing.SendHttpRequest(StringTable.ye(-473059615), string.Empty, null, StringTable.ye(-473043740), string.Empty, StringTable.ye(-473042057), out response, out status, out error, string.Empty);
        // Only an OK status whose body differs from the table value that every caller in this
        // class treats as an empty reply is parsed; anything else is logged together with the raw
        // response.
        if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            JsonObject json = (JsonObject)JsonConvert.Import(response);
            JsonArray data = (JsonArray)json[StringTable.ye(-473046322)];
            for (int i = 0; i < data.Length; i++)
            {
                JsonObject item = (JsonObject)data[i];
                var symbol = item[StringTable.ye(-473045383)].ToString();
                precision = item[StringTable.ye(-473059661)].ToString();
                // When the first precision field holds one particular value, the second field
                // supplies the precision instead.
                bool useFallback = precision == StringTable.ye(-473045457);
                if (useFallback)
                {
                    precision = item[StringTable.ye(-473059670)].ToString();
                }

                // Dictionary.Add throws on a repeated symbol, and nothing here catches it, so such
                // a list ends the load with an exception.
                precisions.Add(symbol, precision);
            }
        }
        else
        {
            Log(StringTable.ye(-473059708) + response);
        }
    }

    /// <summary>
    /// Swallows every exception from RemoveAt, so an index of -1, which IndexOf returns for an
    /// order that is no longer listed, is silently ignored.
    /// </summary>
    public void RemoveOrderAt(int index)
    {
        lock (syncLock)
        {
            try
            {
                OpenOrders.RemoveAt(index);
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
    /// Builds the fixed part of every signed query from ApiKey, a table value, the number 2 and the
    /// current UTC time in a table format, so each call carries a fresh time.
    /// </summary>
    private string BaseParameters()
    {
        string parameters = string.Format(StringTable.ye(-473059502), ApiKey, StringTable.ye(-473059577), 2, DateTime.UtcNow.ToString(StringTable.ye(-473059340)));
        return parameters;
    }

    /// <summary>
    /// Splits the query on '&amp;' and '=', percent-encodes each value with UrlEncode, and rebuilds
    /// the query with keys in SortedDictionary order.
    /// </summary>
    private string SortParameters(string query)
    {
        StringBuilder builder = new StringBuilder();
        string[] pairs = query.Split('&');
        var sorted = new SortedDictionary<string, string>();
        foreach (var pair in pairs)
        {
            string[] parts = pair.Split('=');
            // Add throws on a repeated key; SendRequest catches that and reports
            // ExpectationFailed. A pair without '=' uses its whole text as both key and value.
            sorted.Add(parts.First(), UrlEncode(parts.Last()));
        }

        foreach (var entry in sorted)
        {
            builder.Append(entry.Key).Append('=').Append(entry.Value).Append('&');
        }
        {
            var result = builder.ToString().TrimEnd('&');
            return result;
        }
    }

    /// <summary>
    /// Keeps each character that HttpUtility.UrlEncode leaves as a single character and replaces
    /// the others with their encoded form in upper case, so '/' becomes "%2F" rather than "%2f".
    /// </summary>
    public string UrlEncode(string text)
    {
        StringBuilder builder = new StringBuilder();
        foreach (char character in text)
        {
            bool escaped = HttpUtility.UrlEncode(character.ToString(), Encoding.UTF8).Length > 1;
            if (escaped)
            {
                builder.Append(HttpUtility.UrlEncode(character.ToString(), Encoding.UTF8).ToUpper());
            }
            else
            {
                builder.Append(character);
            }
        }

        string encoded = builder.ToString();
        return encoded;
    }

    /// <summary>
    /// HMAC-SHA256 over the UTF-8 bytes of message, keyed with the UTF-8 bytes of key, returned as
    /// Base64 text.
    /// </summary>
    private static string ComputeHmac(string message, string key)
    {
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
        {
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
            return Convert.ToBase64String(hash);
        }
    }

    /// <summary>
    /// Builds the text to sign as the upper-cased method, host and path, each followed by a
    /// newline, and then the already-encoded query pairs sorted again and joined with '&amp;'; the
    /// server has to rebuild exactly this text.
    /// </summary>
    private string Sign(string method, string hostName, string path, string query)
    {
        string payload = string.Empty;
        StringBuilder builder = new StringBuilder();
        builder.Append(method.ToString().ToUpper()).Append('\n').Append(hostName).Append('\n').Append(path).Append('\n');
        string[] pairs = query.Split('&');
        List<string> sorted = new List<string>();
        foreach (string pair in pairs)
        {
            sorted.Add(pair);
        }

        // Sorted with string.CompareTo, which is culture-aware, and not by the ordering
        // SortedDictionary used in SortParameters.
        sorted.Sort((left, right) => left.CompareTo(right));
        foreach (string pair in sorted)
        {
            builder.Append(pair).Append('&');
        }

        payload = builder.ToString().TrimEnd('&');
        {
            string signature = ComputeHmac(payload, SecretKey);
            // Base64 output can contain '+', '/' and '=', so it is percent-encoded before it goes
            // into the address; for example '+' becomes "%2B".
            string encoded = UrlEncode(signature);
            return encoded;
        }
    }

    /// <summary>
    /// Sends one signed request and always assigns both outputs. Setup failures report
    /// ExpectationFailed with a fixed message, HTTP error replies report their own status and body,
    /// and other failures report ExpectationFailed with the exception message.
    /// </summary>
    public void SendRequest(string url, string path, string body, string method, out string response, out HttpStatusCode status)
    {
        HttpWebRequest request = null;
        string query = string.Empty;
        try
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // The body is merged into the signed query only for the method value that
            // LoadAccounts, CheckOrders and GetBalances pass; for the other method it travels in
            // the request stream and is not signed.
            query = SortParameters(BaseParameters() + (method == StringTable.ye(-473043740) ? body : string.Empty));
            var signature = Sign(method, host, path, query);
            // Appends the encoded signature after the sorted parameters, so the signature covers
            // every pair that comes before it.
            query = query + StringTable.ye(-473059350) + signature;
            string address = BaseUrl + path + StringTable.ye(-473045294) + query;
            request = (HttpWebRequest)WebRequest.Create(address);
            request.UserAgent = StringTable.ye(-473042057);
            bool isGet = (method == StringTable.ye(-473043740));
            if (isGet)
            {
                request.ContentType = StringTable.ye(-473042113);
            }
            else
            {
                request.ContentType = StringTable.ye(-473046715);
            }
            request.Method = method;
            // A reply that does not come within 100 s fails the request instead of blocking.
            request.Timeout = 100000;
            // Setting Proxy to null sends requests directly instead of using the system proxy
            // settings.
            request.Proxy = null;
        }
        catch (Exception)
        {
            status = HttpStatusCode.ExpectationFailed;
            response = StringTable.ye(-473042166);
            return;
        }

        try
        {
            // The stream is written only for the method value that PlaceOrder and CancelOrder use,
            // and only when there is a body; with the other method the body has already gone into
            // the query.
            var hasBody = (method == StringTable.ye(-473042169)) && (body != String.Empty);
            if (hasBody)
            {
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }
            }

            // HttpWebRequest throws WebException on a non-success status, so reaching the next
            // lines means the server accepted the request, and OK is reported whatever 2xx code
            // came back.
            HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
            Stream stream = webResponse.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            response = reader.ReadToEnd();
            stream.Close();
            webResponse.Close();
            status = HttpStatusCode.OK;
        }
        catch (WebException ex)
        {
            // With a server reply, the real status code and error body go back to the caller;
            // without one, as on a timeout or a connection failure, only the exception message is
            // returned.
            bool hasResponse = (ex.Response != null);
            if (hasResponse)
            {
                StreamReader reader = new StreamReader(ex.Response.GetResponseStream());
                string content = reader.ReadToEnd();
                status = ((HttpWebResponse)ex.Response).StatusCode;
                response = content;
                reader.Close();
                ex.Response.Close();
            }
            else
            {
                status = HttpStatusCode.ExpectationFailed;
                response = ex.Message;
            }
        }
        catch (Exception ex)
        {
            status = HttpStatusCode.ExpectationFailed;
            response = ex.Message;
        }
    }

    /// <summary>
    /// Calls Initialize first, then lists the accounts and keeps the id of each one that matches
    /// one of two kinds with the same value in a second field; a later match overwrites an earlier
    /// one of the same kind.
    /// </summary>
    private void LoadAccounts()
    {
        Initialize();
        JsonObject account;
        string path = StringTable.ye(-473059368);
        string response = string.Empty;
        HttpStatusCode status;
        SendRequest(string.Empty, path, string.Empty, StringTable.ye(-473043740), out response, out status);
        bool failed = status != HttpStatusCode.OK || response == StringTable.ye(-473043796);
        if (failed)
        {
            Log(StringTable.ye(-473059393));
        }
        else
        {
            JsonObject json = (JsonObject)JsonConvert.Import(response);
            bool noData = (json[StringTable.ye(-473046322)] == null);
            // A reply without the data member is logged only if its result field holds the error
            // value; any other such reply is ignored without a log.
            if (noData)
            {
                string result = json[StringTable.ye(-473042878)].ToString();
                bool isError = result == StringTable.ye(-473042889);
                if (isError)
                {
                    Log(StringTable.ye(-473059444) + response);
                }
            }
            else
            {
                JsonArray data = (JsonArray)json[StringTable.ye(-473046322)];
                for (int i = 0; i < data.Length; i++)
                {
                    account = (JsonObject)data[i];
                    bool isPrimary = (account[StringTable.ye(-473048767)].ToString() == StringTable.ye(-473060280) && account[StringTable.ye(-473056470)].ToString() == StringTable.ye(-473060289));
                    if (isPrimary)
                    {
                        primaryAccountId = account[StringTable.ye(-473046447)].ToString();
                    }

                    bool isSecondary = (account[StringTable.ye(-473048767)].ToString() == StringTable.ye(-473060319) && account[StringTable.ye(-473056470)].ToString() == StringTable.ye(-473060289));
                    if (isSecondary)
                    {
                        secondaryAccountId = account[StringTable.ye(-473046447)].ToString();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fetches the fills of the order whose exchange id PlaceOrder stored in order.Account. It
    /// rewrites Attempts as the fill count and Balance as the sum of price times amount, and raises
    /// OrderUpdated for each new partial fill.
    /// </summary>
    private void UpdateFills(Order order)
    {
        string response = string.Empty;
        HttpStatusCode status = HttpStatusCode.NotFound;
        string path = StringTable.ye(-473060334) + order.Account + StringTable.ye(-473060342);
        {
            response = string.Empty;
            status = HttpStatusCode.NotFound;
            SendRequest(string.Empty, path, string.Empty, StringTable.ye(-473043740), out response, out status);
            bool ok = (status == HttpStatusCode.OK && response != StringTable.ye(-473043796));
            if (ok)
            {
                JsonObject json = (JsonObject)JsonConvert.Import(response);
                string result = json[StringTable.ye(-473042878)].ToString();
                bool success = (result == StringTable.ye(-473039225));
                // Returns before touching the order, so Attempts and Balance keep the values from
                // the last successful fetch.
                if (!success)
                {
                    return;
                }

                JsonArray fills = (JsonArray)json[StringTable.ye(-473046322)];
                double filled = 0.0;
                // Both totals are rebuilt from the full fill list on every call, so repeated polls
                // do not count the same fill twice.
                order.Attempts = 0;
                order.Balance = 0.0;
                for (int i = 0; i < fills.Length; i++)
                {
                    JsonObject fill = (JsonObject)fills[i];
                    double price;
                    if (fill[StringTable.ye(-473043827)] == null)
                    {
                        price = 0;
                    }
                    else
                    {
                        price = double.Parse(fill[StringTable.ye(-473043827)].ToString());
                    }
                    double amount;
                    if (fill[StringTable.ye(-473060122)] == null)
                    {
                        amount = 0;
                    }
                    else
                    {
                        amount = double.Parse(fill[StringTable.ye(-473060122)].ToString());
                    }
                    double value;
                    if (fill[StringTable.ye(-473060142)] == null)
                    {
                        value = 0;
                    }
                    else
                    {
                        value = double.Parse(fill[StringTable.ye(-473060142)].ToString());
                    }
                    // A fill with no usable price gets value divided by amount; for example, value
                    // 50 and amount 2 give a price of 25. A zero amount keeps the price at 0.
                    bool noPrice = (price < 1E-08 && amount > 0);
                    if (noPrice)
                    {
                        price = value / amount;
                    }
                    filled += amount;
                    int attempts = order.Attempts;
                    order.Attempts = attempts + 1;
                    order.Balance = order.Balance + (price * amount);
                    // order.Swap holds the highest cumulative amount already reported. With
                    // Quantity 10 and fills of 3 and 4, the first poll reports 3 and then 4 and
                    // leaves Swap at 7, and later polls report nothing until the total passes 7. A
                    // total equal to Quantity is not reported here.
                    bool partial = (order.Status != FXCommonObjects.ordStatus.FILLED && (filled > order.Swap) && Math.Abs((filled - order.Quantity)) > 1E-06);
                    if (partial)
                    {
                        order.Swap = filled;
                        // The partial-fill event carries a separate Order built from the tracked
                        // one, with that single fill's amount and price, while the tracked order
                        // keeps its full quantity.
                        Order part = new Order(order);
                        part.Status = FXCommonObjects.ordStatus.PARTIALY_FILLED;
                        part.Quantity = amount;
                        part.FillPrice = price;
                        string format = StringTable.ye(-473043570);
                        object[] args = new Object[6];
                        double partQuantity = part.Quantity;
                        args[0] = partQuantity.ToString(StringTable.ye(-473039827));
                        double totalQuantity = order.Quantity;
                        args[1] = totalQuantity.ToString(StringTable.ye(-473039827));
                        args[2] = order.Account;
                        double fillPrice = part.FillPrice;
                        args[3] = fillPrice.ToString(StringTable.ye(-473044433));
                        double remaining = order.Quantity - order.Swap;
                        args[4] = remaining.ToString(StringTable.ye(-473039827));
                        args[5] = response;
                        Log(string.Format(format, args));
                        OrderUpdated?.Invoke(this, part);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Polls each tracked order's status and acts on it; any exception is logged with its stack
    /// trace and ends the scan for this call.
    /// </summary>
    public void CheckOrders()
    {
        try
        {
            if (OpenOrders.Count < 1)
            {
                return;
            }

            int index = 0;
            while (index < OpenOrders.Count)
            {
                Order order = OpenOrders[index];
                string path = StringTable.ye(-473060334) + order.Account;
                string response = string.Empty;
                HttpStatusCode status = HttpStatusCode.NotFound;
                SendRequest(string.Empty, path, string.Empty, StringTable.ye(-473043740), out response, out status);
                bool ok = (status == HttpStatusCode.OK && response != StringTable.ye(-473043796));
                if (ok)
                {
                    // If the order is no longer listed, for example because CancelOrder's caller
                    // or RemoveOrderAt removed it during the request, the whole scan ends here.
                    bool removed = (OpenOrders.IndexOf(order)) < 0;
                    if (removed)
                    {
                        return;
                    }

                    JsonObject json = (JsonObject)JsonConvert.Import(response);
                    string result = json[StringTable.ye(-473042878)].ToString();
                    bool success = (result == StringTable.ye(-473039225));
                    if (success)
                    {
                        JsonObject data = (JsonObject)json[StringTable.ye(-473046322)];
                        string state = data[StringTable.ye(-473056470)].ToString();
                        // States that contain this table value are left alone, and the scan moves
                        // on to the next order.
                        bool skip = state.Contains(StringTable.ye(-473060150));
                        if (skip)
                        {
                            index += 1;
                            continue;
                        }

                        bool isFilled = state == StringTable.ye(-473059186);
                        if (isFilled)
                        {
                            // FILLED is set before UpdateFills runs, so its partial-fill check is
                            // false and no partial events are raised for the final fills.
                            order.Status = FXCommonObjects.ordStatus.FILLED;
                            UpdateFills(order);
                            bool hasFills = order.Attempts > 0;
                            if (hasFills)
                            {
                                // Average fill price from the fill totals; for example, fills of 3
                                // at 100 and 7 at 110 give a Balance of 1070, and with Quantity 10
                                // a FillPrice of 107. Without fills, the price field of the order
                                // reply is used.
                                order.FillPrice = order.Balance / order.Quantity;
                            }
                            else
                            {
                                order.FillPrice = double.Parse(data[StringTable.ye(-473043827)].ToString());
                            }
                            Log(string.Format(StringTable.ye(-473048258), order.Account, order.FillPrice.ToString(StringTable.ye(-473044433)), response));
                            OrderUpdated?.Invoke(this, order);
                            RemoveOrderAt(OpenOrders.IndexOf(order));
                            // After a removal index is set to 0, and the shared increment at the
                            // end of the loop then makes the next poll use position 1 of the
                            // shortened list.
                            index = 0;
                        }
                        else
                        {
                            bool isCanceled = state == StringTable.ye(-473058436) || state == StringTable.ye(-473060161);
                            if (isCanceled)
                            {
                                // Fills are collected before the status changes to CANCELED, so
                                // fills made before the cancel can still be raised as partial
                                // fills.
                                UpdateFills(order);
                                Log(string.Format(StringTable.ye(-473043505), order.Account, response));
                                order.Status = FXCommonObjects.ordStatus.CANCELED;
                                OrderUpdated?.Invoke(this, order);
                                RemoveOrderAt(OpenOrders.IndexOf(order));
                                index = 0;
                            }
                            else
                            {
                                bool isPartial = state == StringTable.ye(-473060204);
                                if (isPartial)
                                {
                                    // Any other state is not acted on, and the order stays tracked
                                    // for the next call.
                                    UpdateFills(order);
                                }
                            }
                        }
                    }
                }
                index += 1;
            }
        }
        catch (Exception ex)
        {
            Log(StringTable.ye(-473044228) + ex.StackTrace);
        }
    }

    /// <summary>
    /// Always false, so the gateway never refuses an order in advance.
    /// </summary>
    public bool RejectsOrder(Order order)
    {
        return false;
    }

    public bool AcceptsOrder(Order order)
    {
        return true;
    }

    /// <summary>
    /// Builds and posts a new order. On success it stores the exchange's order id in order.Account,
    /// tracks the order in OpenOrders, marks it OPENED and returns true. Error replies, transport
    /// failures and parse failures mark it REJECTED, raise OrderUpdated and return false.
    /// </summary>
    public bool PlaceOrder(Order order)
    {
        Log(StringTable.ye(-473044287) + order.ToString());
        string response;
        string path = StringTable.ye(-473060223);
        if (order.Symbol == string.Empty)
        {
            // An order without a symbol gets the current tick count as text so that the field is
            // never empty.
            order.Symbol = System.Environment.TickCount.ToString();
        }

        // Rank 0 selects the primary account and the first source value; every other rank uses the
        // secondary account and the second source value.
        string accountId = order.Rank == 0 ? primaryAccountId : secondaryAccountId;
        string source = order.Rank == 0 ? StringTable.ye(-473060013) : StringTable.ye(-473059998);
        if (order.RequestedPrice < 1E-08)
        {
            // A requested price below 1e-8 is replaced by 1, so the amount computation below uses
            // the quantity as it is instead of producing 0.
            order.RequestedPrice = 1d;
        }

        // For market orders a sell sends the quantity and any other side sends quantity times
        // requested price; for example, quantity 2 at requested price 1.5 sends 3. Limit orders
        // below send the plain quantity.
        double amount = order.Side == FXCommonObjects.ordSide.SELL ? order.Quantity : order.Quantity * order.RequestedPrice;
        string type = order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473060042) : StringTable.ye(-473060007);
        string price = string.Empty;
        bool isLimit = order.OrderType == FXCommonObjects.ordType.LIMIT;
        if (isLimit)
        {
            amount = order.Quantity;
            type = order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473060076) : StringTable.ye(-473060060);
            bool isFok = order.TimeInForce == FXCommonObjects.ordTimeInForce.FOK;
            if (isFok)
            {
                // A FOK or IOC time in force replaces the plain limit type, and IOC is checked
                // last.
                type = order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473059855) : StringTable.ye(-473060091);
            }

            bool isIoc = order.TimeInForce == FXCommonObjects.ordTimeInForce.IOC;
            if (isIoc)
            {
                type = order.Side == FXCommonObjects.ordSide.SELL ? StringTable.ye(-473059876) : StringTable.ye(-473059862);
            }

            price = StringTable.ye(-473059889) + order.LimitPrice.ToString(StringTable.ye(-473050276)) + StringTable.ye(-473048518);
        }

        // Venues missing from precisions use a default table value; the chosen precision text
        // completes the number format applied to the amount below.
        string precision = StringTable.ye(-473054302);
        bool known = precisions.ContainsKey(order.Venue);
        if (known)
        {
            precision = precisions[order.Venue];
        }

        // The JSON body is built by plain concatenation; it is written to the request stream and
        // not added to the signed query.
        string body = StringTable.ye(-473059908) + accountId + StringTable.ye(-473054129) + amount.ToString(StringTable.ye(-473059946) + precision) + StringTable.ye(-473048518) + price + StringTable.ye(-473059938) + source + StringTable.ye(-473059956) + order.Venue + StringTable.ye(-473054114) + type + StringTable.ye(-473049625);
        Log(StringTable.ye(-473044099) + body);
        string result = string.Empty;
        HttpStatusCode status;
        SendRequest(string.Empty, path, body, StringTable.ye(-473042169), out response, out status);
        if (status == HttpStatusCode.OK && response != StringTable.ye(-473043796))
        {
            Log(StringTable.ye(-473044134) + response);
            try
            {
                JsonObject json = (JsonObject)JsonConvert.Import(response);
                result = json[StringTable.ye(-473042878)].ToString();
                if (result == StringTable.ye(-473042889))
                {
                    order.Note = json[StringTable.ye(-473060741)].ToString();
                    order.Status = FXCommonObjects.ordStatus.REJECTED;
                    OrderUpdated?.Invoke(this, order);
                    Log(string.Format(StringTable.ye(-473044163), order.Note));
                    return false;
                }

                if (result == StringTable.ye(-473039225))
                {
                    order.Account = json[StringTable.ye(-473046322)].ToString();
                    // The entry is added to OpenOrders before the status becomes OPENED, so it
                    // keeps the status the order had when it was passed in.
                    OpenOrders.Add(new Order(order));
                    Log(string.Format(StringTable.ye(-473049075), order.Account, response));
                    order.Status = FXCommonObjects.ordStatus.OPENED;
                    OrderUpdated?.Invoke(this, order);
                    return true;
                }
            }
            catch (Exception ex)
            {
                order.Note = ex.Message;
                Log(StringTable.ye(-473043993) + ex.StackTrace);
                order.Status = FXCommonObjects.ordStatus.REJECTED;
                OrderUpdated?.Invoke(this, order);
                return false;
            }
        }
        else
        {
            order.Note = response;
            order.Status = FXCommonObjects.ordStatus.REJECTED;
            OrderUpdated?.Invoke(this, order);
            Log(string.Format(StringTable.ye(-473044045), status.ToString(), response));
            return false;
        }

        // Reached when the result is neither the error nor the success value; the order is then
        // neither tracked nor updated, and the call still reports success.
        return true;
    }

    /// <summary>
    /// Asks the exchange to cancel the order whose id is in order.Account. Success is only logged,
    /// and the removal happens when CheckOrders later sees a canceled state.
    /// </summary>
    public bool CancelOrder(Order order)
    {
        Log(StringTable.ye(-473044082) + order.Account);
        // Every tracked entry with the same exchange id is marked IsHedged before the request, and
        // this mark stays even if the cancel fails.
        for (int i = 0; i < OpenOrders.Count; i += 1)
        {
            bool same = OpenOrders[i].Account == order.Account;
            if (same)
            {
                OpenOrders[i].IsHedged = true;
            }
        }

        string url = BaseUrl + StringTable.ye(-473060755);
        string path = StringTable.ye(-473060334) + order.Account + StringTable.ye(-473060794);
        string response = string.Empty;
        HttpStatusCode status;
        SendRequest(url, path, string.Empty, StringTable.ye(-473042169), out response, out status);
        bool ok = (status == HttpStatusCode.OK && response != StringTable.ye(-473043796));
        if (ok)
        {
            try
            {
                JsonObject json = (JsonObject)JsonConvert.Import(response);
                string result = json[StringTable.ye(-473042878)].ToString();
                bool success = (result == StringTable.ye(-473039225));
                if (success)
                {
                    Log(string.Format(StringTable.ye(-473047682), order.Account, response));
                }
                else
                {
                    order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
                    OrderUpdated?.Invoke(this, order);
                    Log(string.Format(StringTable.ye(-473060814), order.Account, response));
                    return false;
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            order.Status = FXCommonObjects.ordStatus.CANCEL_REJECTED;
            OrderUpdated?.Invoke(this, order);
            Log(string.Format(StringTable.ye(-473044963), order.Account, status.ToString(), response));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Calls Initialize, takes the first account from the account list, and adds each positive
    /// balance of that account to balances. With currencies given, only those currencies are added;
    /// with null, every positive entry is added under its currency field.
    /// </summary>
    public void GetBalances(List<string> currencies, Dictionary<string, string> balances)
    {
        Initialize();
        string response = string.Empty;
        HttpStatusCode status;
        SendRequest(string.Empty, StringTable.ye(-473059368), string.Empty, StringTable.ye(-473043740), out response, out status);
        bool failed = status != HttpStatusCode.OK || response == StringTable.ye(-473043796);
        if (failed)
        {
            return;
        }

        JsonObject json = (JsonObject)JsonConvert.Import(response);
        bool noData = (json[StringTable.ye(-473046322)] == null);
        if (noData)
        {
            return;
        }

        JsonArray accounts = (JsonArray)json[StringTable.ye(-473046322)];
        JsonObject account = (JsonObject)accounts[0];
        string accountId = account[StringTable.ye(-473046447)].ToString();
        SendRequest(string.Empty, StringTable.ye(-473060854) + accountId + StringTable.ye(-473060626), string.Empty, StringTable.ye(-473043740), out response, out status);
        bool ok = status == HttpStatusCode.OK && response != StringTable.ye(-473043796);
        if (ok)
        {
            json = (JsonObject)JsonConvert.Import(response);
            // A reply whose result is not the success value, or that has no data member, leaves
            // balances unchanged.
            bool notSuccess = (json[StringTable.ye(-473042878)].ToString() != StringTable.ye(-473039225));
            if (notSuccess)
            {
                return;
            }

            JsonObject data = (JsonObject)json[StringTable.ye(-473046322)];
            bool missing = (data == null);
            if (missing)
            {
                return;
            }

            JsonArray list = (JsonArray)data[StringTable.ye(-473058164)];
            bool filtered = currencies != null;
            if (filtered)
            {
                foreach (string currency in currencies)
                {
                    for (int i = 0; i < list.Length; i++)
                    {
                        JsonObject entry = (JsonObject)list[i];
                        // Unparsable balances and repeated keys are swallowed here; since Add
                        // throws on a key that already exists, the first entry for a currency is
                        // the one that stays.
                        try
                        {
                            double balance = double.Parse(entry[StringTable.ye(-473044811)].ToString());
                            bool matches = (balance > 0) && (entry[StringTable.ye(-473044798)].ToString() == currency);
                            if (matches)
                            {
                                balances.Add(currency, entry[StringTable.ye(-473044811)].ToString());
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
                for (int i = 0; i < list.Length; i += 1)
                {
                    JsonObject entry = (JsonObject)list[i];
                    try
                    {
                        double balance = double.Parse(entry[StringTable.ye(-473044811)].ToString());
                        bool positive = balance > 0;
                        if (positive)
                        {
                            balances.Add(entry[StringTable.ye(-473044798)].ToString(), entry[StringTable.ye(-473044811)].ToString());
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
    }

    /// <summary>
    /// Positions are not supported, so this always returns false and leaves positions unchanged.
    /// </summary>
    public bool GetPositions(List<Position> positions, List<string> symbols)
    {
        return false;
    }

    /// <summary>
    /// Returns the deposit address for currency, or an empty string after logging the failure. The
    /// query text is passed as the body with the method value whose body SendRequest merges into
    /// the signed query.
    /// </summary>
    public string GetDepositAddress(string currency)
    {
        string response;
        string query = StringTable.ye(-473052600) + currency;
        string url = BaseUrl + StringTable.ye(-473052616);
        SendRequest(url, StringTable.ye(-473052616), query, StringTable.ye(-473043740), out response, out var status);
        bool ok = status == HttpStatusCode.OK && response != StringTable.ye(-473043796);
        if (ok)
        {
            JsonObject json = (JsonObject)JsonConvert.Import(response);
            // bool.Parse throws if the status member is not "True" or "False", and nothing in this
            // method catches it.
            bool success = bool.Parse(json[StringTable.ye(-473045577)].ToString());
            if (success)
            {
                JsonObject data = (JsonObject)json[StringTable.ye(-473049105)];
                var address = data[StringTable.ye(-473052648)].ToString();
                return address;
            }

            Log(StringTable.ye(-473044493) + currency + StringTable.ye(-473044632) + json[StringTable.ye(-473052662)].ToString());
        }
        else
        {
            Log(StringTable.ye(-473050177) + currency + StringTable.ye(-473044632) + response);
        }
        return string.Empty;
    }

    /// <summary>
    /// Requests a withdrawal of amount to address and returns the id from the reply, or an empty
    /// string after logging the failure; the parameters are signed into the query in the same way
    /// as in GetDepositAddress.
    /// </summary>
    public string Withdraw(string currency, double amount, string address)
    {
        string response;
        string query = StringTable.ye(-473052600) + currency + StringTable.ye(-473045882) + amount.ToString(StringTable.ye(-473044680)) + StringTable.ye(-473044703) + address;
        string url = BaseUrl + StringTable.ye(-473052420);
        SendRequest(url, StringTable.ye(-473052420), query, StringTable.ye(-473043740), out response, out var status);
        bool ok = status == HttpStatusCode.OK && response != StringTable.ye(-473043796);
        if (ok)
        {
            JsonObject json = (JsonObject)JsonConvert.Import(response);
            bool success = bool.Parse(json[StringTable.ye(-473045577)].ToString());
            if (success)
            {
                JsonObject data = (JsonObject)json[StringTable.ye(-473049105)];
                var withdrawalId = data[StringTable.ye(-473052457)].ToString();
                Log(StringTable.ye(-473046458) + withdrawalId);
                return withdrawalId;
            }

            Log(StringTable.ye(-473044493) + currency + StringTable.ye(-473044632) + json[StringTable.ye(-473052662)].ToString());
        }
        else
        {
            Log(StringTable.ye(-473044493) + currency + StringTable.ye(-473044632) + response);
        }
        return string.Empty;
    }

    /// <summary>
    /// Order matters here: the settings must set serverUrl and host before any signed request uses
    /// them, and precisions should be loaded before PlaceOrder formats amounts. Status is left
    /// unchanged, since LoadAccounts has set it to DISCONNECTED.
    /// </summary>
    public bool Connect()
    {
        LoadSettings();
        LoadSymbols();
        LoadAccounts();
        // Connect succeeds when at least one account id was found, even if the other kind is
        // missing.
        bool noAccount = (primaryAccountId == string.Empty) && (secondaryAccountId == string.Empty);
        bool connected;
        if (noAccount)
        {
            connected = false;
        }
        else
        {
            connected = true;
        }

        return connected;
    }

    #region GatewayBase

    /// <summary>
    /// Each interface member below forwards to a member of this class whose name does not describe
    /// the same thing; for example, AccountBalance exposes Messages, Subscribe fills balances
    /// through GetBalances, and SimpleAPISendMarketOrder calls Withdraw.
    /// </summary>
    SessionQualifier GatewayBase.SessionQualifier { get { return Session; } set { Session = value; } }
    int GatewayBase.UpdateStatusInterval { get { return RequestInterval; } set { RequestInterval = value; } }
    string GatewayBase.PublicKey { get { return ApiKey; } set { ApiKey = value; } }
    string GatewayBase.ApiSecret { get { return SecretKey; } set { SecretKey = value; } }
    int GatewayBase.WorkThreadsCount { get { return ConnectionId; } set { ConnectionId = value; } }
    bool GatewayBase.OpenAccessKeysForChannel { get { return Enabled; } set { Enabled = value; } }
    ConnectionStatus GatewayBase.ConnectionStatus { get { return Status; } set { Status = value; } }
    ItemList GatewayBase.Instruments { get { return Items; } set { Items = value; } }
    List<string> GatewayBase.AccountBalance { get { return Messages; } set { Messages = value; } }

    event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { StatusChanged += value; } remove { StatusChanged -= value; } }
    event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { QuoteReceived += value; } remove { QuoteReceived -= value; } }
    event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OrderUpdated += value; } remove { OrderUpdated -= value; } }

    void GatewayBase.CreateWorkObject() { Initialize(); }
    /// <summary>
    /// RefreshQuotes calls Reset, which has an empty body.
    /// </summary>
    void GatewayBase.RefreshQuotes() { Reset(); }
    bool GatewayBase.StartTradeConnect() { return Connect(); }
    void GatewayBase.UpdateOrderStatus() { CheckOrders(); }
    bool GatewayBase.SendOrder(Order order) { return PlaceOrder(order); }
    void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { GetBalances(symbols, settings); }
    string GatewayBase.GetBalanceInformation(string key) { return GetDepositAddress(key); }
    string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return Withdraw(asset, amount, destination); }

    #endregion
}
