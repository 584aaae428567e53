/*
 * Connects a trading program to an exchange's HTTP API: it refreshes quotes for the instruments in
 * Book, places and cancels orders, follows placed orders until they finish, and reads balances,
 * rates and transfers. Quote data flows from JSON replies into the Instrument objects held in
 * Book, which are updated in place and then handed to OnUpdateBook subscribers. Orders the
 * exchange accepts are copied into OpenedOrders, which ordersUpdate walks on each call, reporting
 * fills and cancels through OnUpdateOrder and dropping finished entries. init must run first,
 * since it creates the rate gate and the lists the other methods use. The GatewayBase members at
 * the end forward the interface's names to these public members.
 */
using FXCommonObjects;

using Jayrock.Json;
using Jayrock.Json.Conversion;
using PennedObjects.RateLimiting;
using RestSharp;
using RestSharp.Authenticators;
using JsonObject = Jayrock.Json.JsonObject;
using JsonArray = Jayrock.Json.JsonArray;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

	/// <summary>
	/// Public members carry the logic; every GatewayBase member is implemented explicitly at the
	/// bottom, so a caller holding the interface reaches the same state under different names.
	/// </summary>
	internal sealed class BrokerGateway : GatewayBase {

        #region iBroker implementaion
        private SessionQualifier qual;
        public SessionQualifier MySessionQualifier { get => qual; set => qual = value; }

        /// <summary>
        /// Name always reads as a fixed string; assignments are accepted and discarded.
        /// </summary>
        public string Name { get => "JustExchanger"; set { } }
        public string APIKey { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// ThreadsCounter does two jobs: Run uses it to choose which quote passes to run, and
        /// PollQuotes uses it as the book depth to request and as the exact number of levels it
        /// reads per side.
        /// </summary>
        public int ThreadsCounter { get; set; }

        /// <summary>
        /// Milliseconds per permit for the rate gate; init reads it once, so a later change has no
        /// effect until init runs again.
        /// </summary>
        public int ThreadsPeriod { get; set; }
        public bool Running { get; set; }
        public ConnectionStatus Status { get; set; }
        private string statuscomment;
        public string LastErrorText{ get => statuscomment; set => statuscomment = value; }

        public ItemList Book { get; set; }
        /// <summary>
        /// Log inserts its lines here newest first; GatewayBase exposes the same list as
        /// AccountBalance.
        /// </summary>
        public List<string> Symbols { get; set; }

        /// <summary>
        /// Created by init with one permit per ThreadsPeriod and released by Dispose; each init
        /// call replaces it with a new gate.
        /// </summary>
        public RateGate Limiter;
        /// <summary>
        /// Holds copies of orders the exchange accepted; placeIOCOrder adds them and ordersUpdate
        /// removes them once the exchange reports them finished.
        /// </summary>
        public List<Order> OpenedOrders { get; set; }

        //client handlers
        public event QuoteHandler OnUpdateBook = null;

        public event OrderUpdatedHandler OnUpdateOrder = null;

        public event StatusChangedHandler OnUpdateStatus = null;
        #endregion

        /// <summary>
        /// Taken by RemoveInstrumentAt around its removal from Book.
        /// </summary>
        public object SyncLock = new object();
        private int sequence = 0;
        /// <summary>
        /// True while PollQuotes is running; cleared when its loop ends.
        /// </summary>
        private bool updatingTickers = false;
        /// <summary>
        /// True while RefreshQuotes is running; cleared at its end.
        /// </summary>
        private bool updatingBooks = false;
        /// <summary>
        /// Base address read from configuration, with the shown default when no value is set; the
        /// quote methods build their URLs from it, while SendRequest reads the setting again on
        /// each call.
        /// </summary>
        private string Url = Config.Address("BrokerGateway.Url", "https://api.exchange.example");

        private DateTime epoch = new DateTime(1970, 1, 1);
        private ulong milliseconds=0;
        /// <summary>
        /// Reading returns the milliseconds since 1970-01-01 00:00 UTC as text and stores the value
        /// in milliseconds; for example, 1.5 seconds after that instant it yields "1500". Setting
        /// does nothing.
        /// </summary>
        public string ElapsedText
        {
            get
            {
                milliseconds = (ulong)((DateTime.UtcNow - epoch).TotalMilliseconds);
                return milliseconds.ToString();
            }
            set {  }

        }

        /// <summary>
        /// Each entry is a local timestamp, a tab, a fixed tag, a tab and the text, put at index 0
        /// so the newest line comes first. Any exception, such as Symbols still being null before
        /// init, is swallowed so logging never throws to the caller.
        /// </summary>
        public void Log(string txt) {
            try {
                string stime = DateTime.Now.ToString(@"dd/MM/yyyy h:mm:ss:fff tt");
                this.Symbols.Insert(0, stime + "\tJE\t" + txt);
            }catch(Exception)
            {
                
            }
        }

        /// <summary>
        /// Releases the rate gate at once and tells the runtime to skip the finalizer, since
        /// nothing is left for it to do.
        /// </summary>
        public void Shutdown() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// On the finalizer path other managed objects must not be touched, so only the disposing
        /// path disposes Limiter and both paths clear the reference.
        /// </summary>
        protected void Dispose(bool disposing) {
            if (disposing) {
                if (Limiter != null) Limiter.Dispose();
            }
            Limiter = null;
        }
        ~BrokerGateway() {
            Dispose(false);
        }

		/// <summary>
		/// Resets the status and builds a new rate gate, keeps any Book and Symbols already
		/// assigned, and always replaces OpenedOrders, so orders tracked before a repeated init are
		/// no longer followed.
		/// </summary>
		public void init() {
            Status=ConnectionStatus.DISCONNECTED;
            Limiter = new RateGate(1, TimeSpan.FromMilliseconds(ThreadsPeriod));
           if (Book == null) Book = new ItemList();
           if (Symbols == null) Symbols = new List<string>();
           OpenedOrders = new List<Order>();
        }
        /// <summary>
        /// Removes the instrument at index i under SyncLock; an out-of-range index is swallowed and
        /// leaves Book unchanged.
        /// </summary>
        public void RemoveInstrumentAt(int i) {
            lock (SyncLock) {
                try {
                    Book.RemoveAt(i);
	            }catch(Exception) {                    
                }
            }
        }

        /// <summary>
        /// Reconciles the instrument's top-of-book fields with level 0 of its two level lists:
        /// alBidsOffersList holds bids and alOffersList holds asks. Both lists need at least one
        /// level or indexing throws; PollQuotes catches that. A bid above the top level is inserted
        /// as a new level 0 and a bid below it overwrites level 0; asks mirror this, a lower ask is
        /// inserted and a higher one overwrites. For example, top bid 100 and bid 101 with size 2
        /// inserts {101, 2}; bid 99 turns level 0 into 99 at the bid size.
        /// </summary>
        private void setTickers(Instrument instrument)
        {
        // Differences of 0.000001 or less on both sides count as equal and skip this block; the
        // copy at the end still runs.
        if (Math.Abs(instrument.bidPrice - instrument.bidBook.alBidsOffersList[0].X)>0.000001 || Math.Abs(instrument.askPrice - instrument.bidBook.alOffersList[0].X)>0.000001)
	    {
        
	                 // After an insert level 0 equals the price just inserted, so the overwrite
	                 // test that follows on the same side cannot also fire.
	                 if (instrument.bidPrice>instrument.bidBook.alBidsOffersList[0].X)
                     {
			            Point2D o = new Point2D(instrument.bidPrice,instrument.bidSize,string.Empty);
			            o.Id=0;
		                // new top bid price 
			            instrument.bidBook.alBidsOffersList.Insert(0,o);
		             }
                    if (instrument.bidPrice<instrument.bidBook.alBidsOffersList[0].X)
	               	{
			                instrument.bidBook.alBidsOffersList[0].X=instrument.bidPrice;
			                instrument.bidBook.alBidsOffersList[0].Y=instrument.bidSize;
			    	        instrument.bidBook.alBidsOffersList[0].Id=0;
		            }
	    	        if (instrument.askPrice < instrument.bidBook.alOffersList[0].X)
		            {
			                Point2D o = new Point2D(instrument.askPrice, instrument.askSize, string.Empty);
			                o.Id = 0;
	    	                // new top ask price 
			                instrument.bidBook.alOffersList.Insert(0, o);
		            }
	    	        if (instrument.askPrice > instrument.bidBook.alOffersList[0].X)
		            {
			                instrument.bidBook.alOffersList[0].X = instrument.askPrice;
			                instrument.bidBook.alOffersList[0].Y = instrument.askSize;
			                instrument.bidBook.alOffersList[0].Id = 0;
		            }
                    }
	  
         // Whichever branch ran, the top-of-book fields end equal to level 0 of each list, so
         // subscribers see a price that is in the book.
         instrument.bidSize = instrument.bidBook.alBidsOffersList[0].Y;
	     instrument.askSize = instrument.bidBook.alOffersList[0].Y;
	     instrument.bidPrice = instrument.bidBook.alBidsOffersList[0].X;
	     instrument.askPrice = instrument.bidBook.alOffersList[0].X;
        }

        /// <summary>
        /// Fetches a fixed-depth order book for each instrument in turn with one GET per
        /// instrument. Each reply must hold data[name] with "bids" and "asks" arrays of [price,
        /// size, id] levels, the price and size as JSON strings. Both level lists are cleared and
        /// refilled with exactly ThreadsCounter levels, setTickers aligns the top-of-book fields,
        /// and OnUpdateBook fires. A failure for one instrument is logged and the loop moves on to
        /// the next.
        /// </summary>
        public void PollQuotes() {          
            updatingTickers = true;
            Instrument b;
            for (int i=0;i<Book.Count;i++) {
                // With ThreadsCounter 5 and an instrument named ABC the request ends in
                // /api/exchange/orderbook/ABC?depth=5.
                string url = Url + "/api/exchange/orderbook/" + Book[i].Name + "?depth=" + ThreadsCounter.ToString();
                b = Book[i];
                string httpOut;
                string errorText;
                HttpStatusCode status;
                Hashing.SendHttpRequest(url, string.Empty, null, "GET", "application/json", string.Empty, out httpOut, out status, out errorText, string.Empty);

                // Only a 200 status counts as success, and a body of exactly "ERROR" is refused as
                // well.
                if (status == System.Net.HttpStatusCode.OK && httpOut != "ERROR") {
                    try {
                        JsonObject jsonOut = (JsonObject)(JsonConvert.Import(httpOut));
                        JsonObject data = (JsonObject)jsonOut["data"];
                        JsonObject credata = (JsonObject)data[Book[i].Name];
                        JsonArray jsonArrayBids = credata["bids"] as JsonArray;
                        JsonArray jsonArrayAsks = credata["asks"] as JsonArray;
                        // The old levels are cleared before reading, so if parsing fails partway
                        // the lists keep only the levels read so far and no update event is raised
                        // for that instrument.
                        b.bidBook.alBidsOffersList.Clear();
                        b.bidBook.alOffersList.Clear();
                        for (int j = 0; j < ThreadsCounter; j++) {
                            JsonArray level = (JsonArray)jsonArrayBids[j];
                            // The level index j is stored as the point's text and the third array
                            // element as its Id; a price or size sent as a JSON number rather than
                            // a string fails the cast and lands in the catch below.
                            Point2D o = new Point2D(double.Parse((string)level[0]), double.Parse((string)level[1]), j.ToString());
                            o.Id = long.Parse(level[2].ToString());
                            b.bidBook.alBidsOffersList.Add(o);
                        }
                        for (int j = 0; j < ThreadsCounter; j++) {
                            JsonArray level = (JsonArray)jsonArrayAsks[j];
                            Point2D o = new Point2D(double.Parse((string)level[0]), double.Parse((string)level[1]), j.ToString());
                            o.Id = long.Parse(level[2].ToString());
                            b.bidBook.alOffersList.Add(o);
                        }
                        // setTickers runs before the event so the handler sees top-of-book fields
                        // that match level 0.
                        setTickers(b);
                        if (OnUpdateBook != null) OnUpdateBook(this, b);
                    }catch(Exception e) {
                        Log(string.Format("update error: {0}", e.Message));
                    }
                }
                else {
                    // A failed request is logged with the status, the segment
                    // Hashing.ExtractSegment takes from the body, and the error text; the
                    // instrument keeps its previous book.
                    Log(string.Format("update returned {0}: {1} {2}", status, Hashing.ExtractSegment(httpOut), errorText));
                }
            }
            updatingTickers = false;
        }

            /// <summary>
            /// Fetches top-of-book prices for every instrument with one POST whose body is a JSON
            /// array of their names. The reply's data object is keyed by name, each entry holding
            /// "buy" and "sell" arrays of [price, size]. Prices, sizes and both times are
            /// overwritten, and OnUpdateBook fires only when a bid or ask price moved by more than
            /// 0.000001; a change in size alone raises nothing.
            /// </summary>
            public void RefreshQuotes()
            {
            updatingBooks = true;
            string headers = string.Empty;
            string body = null;
            string method = "POST";
            StringBuilder sb=new StringBuilder( "[");
            string url = Url + "/api/exchange/orderbook";
            for (int i = 0; i < Book.Count; i++)
            {
                Instrument instrument = Book[i];
                // Each name is quoted and followed by a comma, so instruments A and B build
                // ["A","B", before the trim below.
                sb.Append("\""+instrument.Name+"\",");
            }
            // Dropping the last character removes the trailing comma, giving ["A","B" before the
            // bracket is closed. With an empty Book it removes the opening bracket instead and the
            // closing one is skipped, so the body is an empty string.
            sb.Length--;
            if (Book.Count > 0) sb.Append("]");
            body = sb.ToString();

            string httpOut;
            string errorText;
            HttpStatusCode status;
            Hashing.SendHttpRequest(url, headers, body, method, "application/json", string.Empty, out httpOut, out status, out errorText, string.Empty);
            if (status == System.Net.HttpStatusCode.OK && httpOut != "ERROR")
            {
                try {
                    // try to deserialize incommig data
                    JsonObject jsonOut = (JsonObject)(JsonConvert.Import(httpOut));
                    JsonObject data = (JsonObject)jsonOut["data"];
                    for (int i = 0; i < Book.Count; i++) {
                        Instrument ck = Book[i];
                        JsonObject credata = (JsonObject)data[ck.Name];
                        // An instrument without an entry in the reply is left untouched.
                        if (credata!=null) {
                            JsonArray jsonArrayAsks = (JsonArray)credata["sell"];
                            JsonArray jsonArrayBids = (JsonArray)credata["buy"];

                            // The old prices are kept only to decide below whether an update event
                            // is due.
                            double existingbidprice=ck.bidPrice;
                            double existingaskprice=ck.askPrice;
                            ck.bidPrice = Double.Parse(jsonArrayBids[0].ToString());
                            ck.askPrice = Double.Parse(jsonArrayAsks[0].ToString());
                            ck.bidSize = Double.Parse(jsonArrayBids[1].ToString());
                            ck.askSize = Double.Parse(jsonArrayAsks[1].ToString());

                            ck.bidTime = DateTime.Now;
                            ck.askTime = DateTime.Now;
                            // For example, a bid moving from 100.0 to 100.0000005 alone does not
                            // count, while a move to 100.01 does.
                            bool updated = (Math.Abs(ck.bidPrice - existingbidprice) > 0.000001) || (Math.Abs(ck.askPrice - existingaskprice) > 0.000001);
                            if (updated && OnUpdateBook != null) OnUpdateBook(this, ck);
                        }
                    }
                }catch(Exception e) {
                    // The whole loop sits inside this try, so one malformed entry stops the
                    // remaining instruments for this pass, unlike PollQuotes.
                    Log(string.Format("update error: {0}", e.Message));
                }
            }
            else
            {
                Log(string.Format("update returned {0}: {1} {2}", status, Hashing.ExtractSegment(httpOut), errorText));
            }

            updatingBooks = false;
        }

		/// <summary>
		/// Chooses the quote pass by ThreadsCounter: 1 runs only RefreshQuotes, more than 1 runs
		/// RefreshQuotes and PollQuotes side by side and waits for both, and 0 or less does
		/// nothing. In the parallel case both passes write into the same Instrument objects in
		/// Book.
		/// </summary>
		public void Run() {
			
            if (ThreadsCounter == 1)
            {
                RefreshQuotes();
            }
            else if (ThreadsCounter > 1)
            {
                    Task[] tasks = new Task[2];
                    tasks[0] = new Task(refreshQuotesTask);
                    tasks[1] = new Task(pollQuotesTask);
                    foreach(Task t in tasks)
                    { 
                    t.Start();
                    }
                    // Blocks until both tasks end; an exception escaping either pass is rethrown
                    // here wrapped in an AggregateException.
                    Task.WaitAll(tasks);
            }
            

        }

        /// <summary>
        /// Performs one call against the configured base address with HTTP basic authentication
        /// from APIKey and Password, building a fresh client each time. Parameters from paramlist
        /// are added to the request, which sets JSON as its request format. Every outcome is
        /// reduced to a status and a body: a successful response reports OK, an unsuccessful one
        /// reports its own status and content, and any exception reports ExpectationFailed with a
        /// body starting "ERROR: ".
        /// </summary>
        public void SendRequest(string resource, Dictionary<string, string> paramlist, Method method, out string httpOut, out HttpStatusCode status)
        {
            try
            {
                RestClient client = new RestClient(Config.Address("BrokerGateway.Url", "https://api.exchange.example")) { Authenticator = new HttpBasicAuthenticator(APIKey, Password) };
                RestRequest request = new RestRequest(resource, method, DataFormat.Xml) { RequestFormat = DataFormat.Json };
                if (paramlist != null)
                {
                    foreach (KeyValuePair<string, string> param in paramlist)
                    {
                        request.AddParameter(param.Key, param.Value);
                    }
                }
                IRestResponse response = client.Execute(request);
                // Any successful response is reported as OK, so a 201 reply reads the same as 200
                // to the callers, which all test for OK.
                if (!response.IsSuccessful)
                {
                    status = response.StatusCode;
                    httpOut = response.Content;
                }
                else
                {
                    status = HttpStatusCode.OK;
                    httpOut = response.Content;
                }
            }
            catch (Exception e)
            {
                // Callers treat this status as a failure because they accept only OK.
                status = HttpStatusCode.ExpectationFailed;
                httpOut = "ERROR: " + e.Message;
            }
        }

        /// <summary>
        /// Reads the trades of an order, whose exchange id is in o.Account, and sums volume and
        /// price times volume; o.Swap holds the volume already reported. For a FILLED order it only
        /// sets FillPrice to the volume-weighted average; otherwise, when traded volume exceeds
        /// Swap, it raises OnUpdateOrder with a PARTIALY_FILLED copy for the increment and moves
        /// Swap up. For example, trades of 1 at 100 and 2 at 103 give volume 3 and cost 306, so the
        /// average is 102; with Swap 1 the copy reports quantity 2 and Swap becomes 3.
        /// </summary>
        private void orderUpdate(Order o)
        {
            double volume = 0;
            Order fill;
            double cost = 0;
            string httpOut;
            HttpStatusCode status;
            SendRequest("/api/exchange/orders/" + o.Account + "/trades", null, Method.GET, out httpOut, out status);
            if (status == System.Net.HttpStatusCode.OK && httpOut != "ERROR")
            {
                // The reply must be a JSON array; anything else throws out of this method, and
                // ordersUpdate catches it.
                JsonArray trades = (JsonArray)(JsonConvert.Import(httpOut));
                for (int i = 0; i < trades.Length; i++)
                {
                    JsonObject trade = (JsonObject)trades[i];
                    try
                    {
                        // A trade whose volume or price will not parse is skipped and counts
                        // toward neither sum.
                        double tradeVolume = double.Parse(trade["volume"].ToString());
                        cost += double.Parse(trade["price"].ToString()) * tradeVolume;
                        volume += tradeVolume;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (o.Status == ordStatus.FILLED)
                {
                    // With no parsed trades volume is 0 and the double division gives NaN.
                    o.FillPrice = cost / volume;
                }
                else if (volume > o.Swap)
                {
                    double remaining = o.Quantity - volume;
                    fill = new Order(o);
                    fill.Status = ordStatus.PARTIALY_FILLED;
                    // The copy's quantity is only the newly traded part, while its price averages
                    // over all trades so far.
                    fill.Quantity = volume - o.Swap;
                    fill.FillPrice = cost / volume;
                    o.Attempts++;
                    o.Swap = volume;
                    Log(string.Format("order {2} was partialy filled by {0} of {1} at {3}, remaining {4}", fill.Quantity.ToString("n8"), o.Quantity.ToString("n8"), o.Account, fill.FillPrice.ToString("n8"), remaining.ToString("n8")));
                    if (OnUpdateOrder != null) OnUpdateOrder(this, fill);
                }
            }
        }

		/// <summary>
		/// Checks each tracked order with a GET by its client id in o.Symbol; if that fails it asks
		/// orders-info with the same id and takes the first element of the returned array. A
		/// "success" state marks the order FILLED, fills in its average price and removes it;
		/// "canceled" reports any fill not yet reported, marks it CANCELED and removes it;
		/// "fulfilling" reports new partial fills; any other state leaves it as it is. Each change
		/// goes out through OnUpdateOrder, and any exception ends the pass and is logged with its
		/// stack trace.
		/// </summary>
		public void ordersUpdate() {
            try
            {
                if (OpenedOrders.Count < 1) return;
                for (int i = 0; i < OpenedOrders.Count; i++)
                {
                    Order o = OpenedOrders[i];
                    string httpOut = string.Empty;
                    HttpStatusCode status = System.Net.HttpStatusCode.NotFound;
                    SendRequest("/api/exchange/trading-orders/" + o.Symbol, null, Method.GET, out httpOut, out status);
                    JsonObject jsonOut = null;
                    // order active on exchange are returned as object. Finished orders are in array
                    if (status == System.Net.HttpStatusCode.OK && httpOut != "ERROR")
                    {
                        // If o is no longer in the list, the whole pass returns here, not just
                        // this order.
                        if (OpenedOrders.IndexOf(o) < 0) return;
                        // we got record describing order with [o.id]
                        jsonOut = (JsonObject)(JsonConvert.Import(httpOut));
                    }
                    else
                    {
                        Dictionary<string, string> paramlist = new Dictionary<string, string>();
                        paramlist.Add("id", o.Symbol);
                        // The fallback sends the same id as a parameter to a second endpoint,
                        // whose reply is an array rather than an object.
                        SendRequest("/api/exchange/orders-info", paramlist, Method.GET, out httpOut, out status);
                        if (status == System.Net.HttpStatusCode.OK && httpOut != "ERROR")
                        {
                            if (OpenedOrders.IndexOf(o) < 0) return;
                            // we got array with that order data
                            JsonArray orderArray = (JsonArray)(JsonConvert.Import(httpOut));
                            if (orderArray.Count > 0)
                            {
                                jsonOut = (JsonObject)orderArray[0];
                            }
                        }
                    }
					// here we have order data in jsonOut that need to be parsed
                      if (jsonOut!=null) {
                        string state = jsonOut["status"].ToString();
                        if (state == "success")
                        {
					        // order complete, returns average price and complete
                            o.Status = ordStatus.FILLED;
                            // orderUpdate runs after the status became FILLED, so it computes the
                            // fill price rather than raising a partial fill.
                            orderUpdate(o);
                            Log(string.Format("order {0} was filled by {1}\n{2}", o.Account,o.FillPrice.ToString("n8"),httpOut));
                            if (OnUpdateOrder != null)OnUpdateOrder(this, o);
                            OpenedOrders.RemoveAt(OpenedOrders.IndexOf(o)); i = 0;
                        }
                        else if (state == "canceled")
                        {
                            // "fulfilled" must parse as a number; when it exceeds the volume
                            // already reported, orderUpdate runs while the status is not yet
                            // CANCELED and reports the rest as a partial fill.
                            double fulfilled = double.Parse(jsonOut["fulfilled"].ToString());
                            if (fulfilled > o.Swap) orderUpdate(o);
					        // order canceled. May be cancled with non-zero "fulfilled"
                            Log(string.Format("order {0} was canceled\n{1}", o.Account, httpOut));
                            o.Status = ordStatus.CANCELED;
                            if (OnUpdateOrder != null)OnUpdateOrder(this, o);
                            OpenedOrders.RemoveAt(OpenedOrders.IndexOf(o)); i = 0;
                        }
                        else if (state == "fulfilling")
                        {
                            // order is being fulfilling
                            orderUpdate(o);
                        }
					}
				}
			}catch(Exception e)
            {
                Log("order check:"+ e.StackTrace);
            }
		}

		/// <summary>
		/// Both capability checks always answer false.
		/// </summary>
		public bool CanReplace(Order o) { return false; }
		public bool CanCancel(Order o) { return false; }

		/// <summary>
		/// Sends one order and returns true only when the exchange accepted it. The id sent is
		/// o.Symbol, taken from Environment.TickCount when empty, and the exchange's reply id is
		/// stored in o.Account; later status, trade and cancel calls depend on this split. Every
		/// rejection path sets REJECTED, fills Note and raises OnUpdateOrder.
		/// </summary>
		public bool placeIOCOrder(Order o) {
            Log("sending order "+ o.ToString());
            if (o.Symbol == string.Empty)
                o.Symbol = Environment.TickCount.ToString();
			// making JSON object with order parameters
            Dictionary<string, string>  paramlist = new Dictionary<string,string>();
			paramlist.Add("id", o.Symbol);
			// Venue supplies the instrument, while Symbol carries the order's own id.
			paramlist.Add("symbol",o.Venue);
			
			paramlist.Add("type",(o.Side==FXCommonObjects.ordSide.SELL)?"sell":"buy");
			// The enum name of OrderType is sent lowercased, so LIMIT becomes "limit".
			paramlist.Add("fill_or_kill",o.OrderType.ToString().ToLower());
			
			// "F8" gives eight decimals with no group separators. For example,
			// 1234.5 becomes 1234.50000000.
			paramlist.Add("volume",o.Quantity.ToString("F8"));
			// Only limit orders carry a price and an expiry, and only stop orders carry a stop
			// price.
			if (o.OrderType==FXCommonObjects.ordType.LIMIT)
			{
				paramlist.Add("price",o.LimitPrice.ToString("F8"));
				paramlist.Add("expire", o.TimeInForce.ToString());
			}
            if (o.OrderType == FXCommonObjects.ordType.STOP)
					paramlist.Add("stop_loss_price", o.StopPrice.ToString("F8"));
			string httpOut;
			HttpStatusCode http_status=HttpStatusCode.ExpectationFailed;


			SendRequest("/api/exchange/trading_orders", paramlist, Method.POST, out httpOut, out http_status);
			if (http_status==System.Net.HttpStatusCode.OK && httpOut!="ERROR")
			{
				JsonObject jo=null;
				try {
					jo=(JsonObject)(JsonConvert.Import(httpOut));
					// A reply with an "error" object is a rejection even though the HTTP status
					// was OK.
					JsonObject obj_error=(JsonObject)jo["error"];
					if (obj_error!=null)
					{
						// exchange has returned error message
                        o.Note=obj_error["message"].ToString();
                        o.Status = ordStatus.REJECTED;
                        if (OnUpdateOrder != null) OnUpdateOrder(this, o);
                            Log(String.Format("order rejected by exchange. Message is {0}", httpOut));
						return false;
					}
					else {
						// exchange sent back order id - set it on order object
                        o.Account = jo["id"].ToString();
                        // The tracked copy is made before Status becomes OPENED, so it keeps the
                        // status o had on entry; ordersUpdate later reports on this copy, not on
                        // o.
                        OpenedOrders.Add(new Order(o));
                        Log(String.Format("order {0} was placed \nresponse \n{1}", o.Account,httpOut));
                        o.Status = ordStatus.OPENED;
                        if (OnUpdateOrder != null) OnUpdateOrder(this, o);
                        return true;
					}
				}
                catch (Exception e)
                {
                    // On a parse failure the raw reply is kept as the note.
                    o.Note = httpOut;
                    o.Status = ordStatus.REJECTED;
                    if (OnUpdateOrder != null) OnUpdateOrder(this, o);
                    Log("error sending order"+e.StackTrace);
                    return false;
				}
			} else
			{
                Log(String.Format("order rejected by exchange. Message is {0}",httpOut));

                o.Note=Hashing.ExtractSegment(httpOut);
					o.Status = ordStatus.REJECTED;
                if (OnUpdateOrder != null) OnUpdateOrder(this, o);
                return false;
			}
		}

        /// <summary>
        /// Requests cancellation of the order whose client id is o.Symbol and returns false only
        /// when the exchange refuses or the call fails. Tracked copies with the same exchange id
        /// are flagged IsHedged first, whatever the outcome. A confirmed cancel only logs; removing
        /// the order from OpenedOrders and raising CANCELED is left to ordersUpdate. Parse errors
        /// in the reply are not caught here.
        /// </summary>
        public bool cancelOrder(Order o) {
            string httpOut = string.Empty;
            HttpStatusCode status = System.Net.HttpStatusCode.ExpectationFailed;
            Log("cancel " + o.Account);
            for (int i = 0; i < OpenedOrders.Count; i++)
            {
                if (OpenedOrders[i].Account == o.Account) OpenedOrders[i].IsHedged = true;
            }
            SendRequest("/api/exchange/trading-orders/"+o.Symbol, null, Method.DELETE, out httpOut, out status);
            if (status == System.Net.HttpStatusCode.OK && httpOut != "ERROR")
            {
                JsonObject jo = (JsonObject)(JsonConvert.Import(httpOut));
                JsonObject error_json = (JsonObject)jo 
["error"];
                if (error_json != null)
                {
                    // jo contains ERROR object
                    o.Status= ordStatus.CANCEL_REJECTED;
                    o.Note = (error_json["message"].ToString());
                    if (OnUpdateOrder != null) OnUpdateOrder(this, o);
                    Log(string.Format("order {0} cancel rejected because {1}\ncancel request respond: {2}",o.Account, status.ToString(), httpOut));
                    return false;
                }
                // Any OK reply without an error object returns true, whether or not its status
                // reads "canceled".
                if (jo["status"].ToString() == "canceled")
                {
                    for (int i = 0; i < OpenedOrders.Count; i++)
                    {
                        // A tracked copy matching either id gets a log line; the list itself is
                        // not changed.
                        if (OpenedOrders[i].Account == o.Account || OpenedOrders[i].Symbol == o.Symbol)
                        {
                            Log(string.Format("order {0} was cancelled \nrequest: {1}", o.Account, httpOut));
                        }
                    }
                }
            }
            else
            {
                o.Status=ordStatus.CANCEL_REJECTED;
                if (OnUpdateOrder != null) OnUpdateOrder(this, o);
            Log(String.Format("order {0} cancel rejected because {1}\ncancel request respond: {2}", o.Account, status.ToString(), Hashing.ExtractSegment(httpOut)));
                return false;
            }
            return true;
        }

        // retreiving balances for specified asset codes, or all non-zero ones
        public void balancesInfo(List<string> codes, Dictionary<string, string> balances) {
            // A failed request leaves balances untouched and logs nothing. With codes given, each
            // code is uppercased and compared with the "currency" field, then stored under the
            // code as passed, so "btc" matches "BTC" and is stored as "btc"; Dictionary.Add throws
            // if the same key arrives twice, and nothing in that branch catches it. With codes
            // null, every currency whose balance parses above zero is added and unparsable ones
            // are skipped.
            string httpOut = string.Empty;
            HttpStatusCode status = System.Net.HttpStatusCode.ExpectationFailed;
            SendRequest("/api/exchange/balances", null, Method.GET, out httpOut, out status);
            if (status == System.Net.HttpStatusCode.OK && httpOut != "ERROR")
            {
                JsonArray items = (JsonArray)(JsonConvert.Import(httpOut));
                if (codes != null)
                {
                    foreach (string code in codes)
                    {
                        for (int i = 0; i < items.Length; i++)
                        {
                            JsonObject item = (JsonObject)items[i];
                            if (item["currency"].ToString() == code.ToUpper())
                            {
                                balances.Add(code, item["balance"].ToString());
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        JsonObject item = (JsonObject)items[i];
                        try
                        {
                            double balance = double.Parse(item["balance"].ToString());
                            if (balance > 0)
                            {
                                balances.Add(item["currency"].ToString(), item["balance"].ToString());
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
        
        // retreiving ledger transactions for specified asset code
        public bool ledgersInfo(List<Position> objs, List<string> codes) {return false;}
        /// <summary>
        /// Returns the "RUB" field of the rates reply for the asset as text, or an empty string
        /// after logging when the request fails. A reply that is not an object, or lacks that
        /// field, throws to the caller.
        /// </summary>
        public string priceKOB(string asset) {
            string price = string.Empty;
            string output = string.Empty;
			HttpStatusCode http_status=HttpStatusCode.ExpectationFailed;
			SendRequest("/api/blockchain/rates/" + asset,null, Method.GET,out output,out http_status);
			if (http_status==System.Net.HttpStatusCode.OK && output!="ERROR")	{

                JsonObject jo=(JsonObject)(JsonConvert.Import(output));
                    price = jo["RUB"].ToString();
			} else
			{
                Log("price update returned error:" + asset + ": " + output);
                        price = string.Empty;
			}

			return price;
        }

        /// <summary>
        /// Posts a transfer with the currency, the amount as eight fixed decimals and the target
        /// under the key "RUB"; returns the new transfer's id, or an empty string after logging a
        /// failure.
        /// </summary>
        public string transferFunds(string currency, double amount, string target)
        {
            string output = string.Empty;
            HttpStatusCode http_status = HttpStatusCode.ExpectationFailed;
            Dictionary<string, string> paramlist = new Dictionary<string, string>();
            paramlist.Add("currency", currency);
            paramlist.Add("amount", amount.ToString("F8"));
            paramlist.Add("RUB", target);
            SendRequest("/api/blockchain/transfer", paramlist, Method.POST, out output, out http_status);
            if (http_status == System.Net.HttpStatusCode.OK && output != "ERROR")
            {
                JsonObject jo = (JsonObject)(JsonConvert.Import(output));
                string id = jo["id"].ToString();
                Log("transfer created " + id);
                return id;
            }
            else
            {
                Log("transfer returned error:" + currency + ": " + output);
                return string.Empty;
            }
        }

        /// <summary>
        /// Always reports success; GatewayBase.StartTradeConnect returns its result.
        /// </summary>
        public bool UpdateCommissions()
        {
            return true;
        }

        /// <summary>
        /// Parameterless wrappers so each quote pass can be handed to a Task in Run.
        /// </summary>
        private void refreshQuotesTask()
        {
            RefreshQuotes();
        }

        private void pollQuotesTask()
        {
            PollQuotes();
        }

        #region GatewayBase
        /// <summary>
        /// Each interface property reads and writes one public member under a different name; for
        /// example WorkThreadsCount is ThreadsCounter, UpdateStatusInterval is ThreadsPeriod and
        /// AccountBalance is the Symbols log list.
        /// </summary>
        SessionQualifier GatewayBase.SessionQualifier { get => MySessionQualifier; set => MySessionQualifier = value; }
        int GatewayBase.UpdateStatusInterval { get => ThreadsPeriod; set => ThreadsPeriod = value; }
        string GatewayBase.PublicKey { get => APIKey; set => APIKey = value; }
        string GatewayBase.ApiSecret { get => Password; set => Password = value; }
        string GatewayBase.Passphrase { get => Token; set => Token = value; }
        int GatewayBase.WorkThreadsCount { get => ThreadsCounter; set => ThreadsCounter = value; }
        bool GatewayBase.OpenAccessKeysForChannel { get => Running; set => Running = value; }
        ConnectionStatus GatewayBase.ConnectionStatus { get => Status; set => Status = value; }
        ItemList GatewayBase.Instruments { get => Book; set => Book = value; }
        List<string> GatewayBase.AccountBalance { get => Symbols; set => Symbols = value; }

        /// <summary>
        /// UpdateTradesEventHandler subscribes to OnUpdateBook and UpdateBookEventHandler to
        /// OnUpdateOrder, so handlers must match those delegate types.
        /// </summary>
        event StatusChangedHandler GatewayBase.ConnectionStatusChangeEventHandler { add { OnUpdateStatus += value; } remove { OnUpdateStatus -= value; } }
        event QuoteHandler GatewayBase.UpdateTradesEventHandler { add { OnUpdateBook += value; } remove { OnUpdateBook -= value; } }
        event OrderUpdatedHandler GatewayBase.UpdateBookEventHandler { add { OnUpdateOrder += value; } remove { OnUpdateOrder -= value; } }

        /// <summary>
        /// Interface calls forward one to one: RefreshQuotes runs Run and so may start both quote
        /// passes, Subscribe fills the settings dictionary with balances, GetBalanceInformation
        /// returns priceKOB, and SimpleAPISendMarketOrder starts a transfer.
        /// </summary>
        void GatewayBase.CreateWorkObject() { init(); }
        void GatewayBase.RefreshQuotes() { Run(); }
        bool GatewayBase.StartTradeConnect() { return UpdateCommissions(); }
        void GatewayBase.UpdateOrderStatus() { ordersUpdate(); }
        bool GatewayBase.SendOrder(Order order) { return placeIOCOrder(order); }
        bool GatewayBase.CancelOrder(Order order) { return cancelOrder(order); }
        void GatewayBase.Subscribe(List<string> symbols, Dictionary<string, string> settings) { balancesInfo(symbols, settings); }
        string GatewayBase.GetBalanceInformation(string key) { return priceKOB(key); }
        string GatewayBase.SimpleAPISendMarketOrder(string asset, double amount, string destination) { return transferFunds(asset, amount, destination); }
        #endregion
    }
