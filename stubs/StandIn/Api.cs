// Stand-in exchange server for tests and local runs: the REST interfaces. Kraken public Depth/OHLC
// and signed /0/private calls (TradingSession), CEX.IO order book and signed calls (OrderRouter),
// OKX v5 books and signed calls (OkexV5Client), the candle calls of ExchangeConnector.FetchCandles
// for Binance, Bitbank and Bitfinex, and the admin calls tests use.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using static Market;

static class Api
{
    static Market M;
    static long krakenNonce, cexNonce;
    static IResult Json(object o, int status = 200) => Results.Text(J(o), "application/json", Encoding.UTF8, status);
    static string Q(HttpRequest r, string k) => r.Query[k].FirstOrDefault();
    static double? D(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out double d) ? d : null;
    static long? L(string s) => long.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out long d) ? d : null;
    static async Task<string> Body(HttpRequest r) => await new StreamReader(r.Body).ReadToEndAsync();
    static object[] Side(List<Lvl> side, int n, Func<Lvl, object> row) => side.Take(n).Select(row).ToArray();

    public static void Map(WebApplication app, Market m)
    {
        M = m;
        // Kraken ---------------------------------------------------------------------------------
        app.MapGet("/0/public/Depth", (HttpRequest r) =>
        {
            string pair = Q(r, "pair");
            int n = (int)(L(Q(r, "count")) ?? 100);
            lock (M.Gate)
            {
                Book b = M.Find("kraken", pair);
                if (b == null) return Json(new { error = new[] { "EQuery:Unknown asset pair" } });
                long ts = Now / 1000;
                // Every level carries the current time, where Kraken gives the time of the level's
                // last update.
                Func<Lvl, object> row = l => new object[] { F(l.P), F(l.V), ts };
                return Json(new { error = Array.Empty<string>(), result = new Dictionary<string, object> { [pair] = new { asks = Side(b.Asks, n, row), bids = Side(b.Bids, n, row) } } });
            }
        });
        app.MapGet("/0/public/OHLC", (HttpRequest r) =>
        {
            string pair = Q(r, "pair");
            long minutes = L(Q(r, "interval")) ?? 1;
            Book b = M.Find("kraken", pair);
            if (b == null) return Json(new { error = new[] { "EQuery:Unknown asset pair" } });
            if (!new long[] { 1, 5, 15, 30, 60, 240, 1440, 10080, 21600 }.Contains(minutes)) return Json(new { error = new[] { "EGeneral:Invalid arguments" } });
            Span s = new(minutes * 60, 0);
            long since = (L(Q(r, "since")) ?? 0) * 1000;
            var rows = M.Candles(b, s, Math.Max(since, Now - 720 * s.Sec * 1000), Now).TakeLast(720).ToList();
            return Json(new { error = Array.Empty<string>(), result = new Dictionary<string, object> {
                [pair] = rows.Select(c => new object[] { c.T / 1000, F(c.O), F(c.H), F(c.L), F(c.C), F(c.Q / c.V), F(c.V), c.N }), ["last"] = rows.Count > 0 ? rows[^1].T / 1000 : since / 1000 } });
        });
        app.MapPost("/0/private/{method}", async (HttpContext c, string method) =>
        {
            string body = await Body(c.Request);
            Dictionary<string, StringValues> f = QueryHelpers.ParseQuery(body);
            string V(string k) => f.TryGetValue(k, out var v) ? v.ToString() : null;
            string err = KrakenAuth(c.Request, body, V("nonce"));
            if (err != null) return Json(new { error = new[] { err } });
            object result = null;
            switch (method)
            {
                case "Balance":
                    lock (M.Gate) result = M.Account("kraken").ToDictionary(a => a.Key, a => F(a.Value));
                    break;
                case "AddOrder":
                    {
                        string pair = V("pair"), type = V("type"), kind = V("ordertype");
                        double? vol = D(V("volume")), px = D(V("price"));
                        if (M.Find("kraken", pair) == null) err = "EQuery:Unknown asset pair";
                        else if (type != "buy" && type != "sell") err = "EGeneral:Invalid arguments:type";
                        else if (kind != "market" && kind != "limit") err = "EGeneral:Invalid arguments:ordertype";
                        else if (vol == null || vol <= 0) err = "EGeneral:Invalid arguments:volume";
                        else if (kind == "limit" && (px == null || px <= 0)) err = "EGeneral:Invalid arguments:price";
                        if (err != null) break;
                        string id = "O" + Code(5) + "-" + Code(5) + "-" + Code(6);
                        M.Place(new Order { Id = id, Ex = "kraken", Pair = pair, Side = type, Type = kind, Qty = vol.Value, Px = px ?? 0, Tif = V("timeinforce") == "IOC" ? "ioc" : "gtc", UserRef = V("userref") });
                        result = new { descr = new { order = type + " " + V("volume") + " " + pair + " @ " + (kind == "limit" ? "limit " + V("price") : "market") }, txid = new[] { id } };
                        break;
                    }
                case "CancelOrder":
                    if (M.Cancel(V("txid") ?? "")) result = new { count = 1 }; else err = "EOrder:Unknown order";
                    break;
                case "QueryOrders":
                    lock (M.Gate)
                        result = (V("txid") ?? "").Split(',').Where(M.Orders.ContainsKey).Select(id => M.Orders[id]).Where(o => o.Ex == "kraken").ToDictionary(o => o.Id, o => (object)new
                        {
                            refid = (string)null, userref = L(o.UserRef), status = o.Status, opentm = o.Time / 1000.0, starttm = 0, expiretm = 0,
                            descr = new { pair = o.Pair, type = o.Side, ordertype = o.Type, price = F(o.Px) },
                            vol = F(o.Qty), vol_exec = F(o.Filled), cost = F(o.Cost), fee = "0", price = F(o.Avg), misc = "", oflags = ""
                        });
                    break;
                default:
                    err = "EGeneral:Unknown method";
                    break;
            }
            return err != null ? Json(new { error = new[] { err } }) : Json(new { error = Array.Empty<string>(), result });
        });

        // CEX.IO ---------------------------------------------------------------------------------
        app.MapGet("/api/order_book/{b}/{q}", (HttpRequest r, string b, string q) =>
        {
            int n = (int)(L(Q(r, "depth")) ?? 100);
            lock (M.Gate)
            {
                Book k = M.Find("cexio", b + ":" + q);
                if (k == null) return Json(new { error = "Invalid Symbols Pair" });
                Func<Lvl, object> row = l => new[] { l.P, l.V };
                return Json(new { timestamp = Now / 1000, bids = Side(k.Bids, n, row), asks = Side(k.Asks, n, row), pair = k.Pair, id = k.Trades.Count,
                    sell_total = F(k.Asks.Sum(l => l.V)), buy_total = F(k.Bids.Sum(l => l.V * l.P)) });
            }
        });
        app.MapPost("/api/{call}/{b?}/{q?}", async (HttpContext c, string call, string b, string q) =>
        {
            Dictionary<string, StringValues> f = QueryHelpers.ParseQuery(await Body(c.Request));
            string V(string k) => f.TryGetValue(k, out var v) ? v.ToString() : null;
            string err = CexAuth(V("key"), V("signature"), V("nonce"));
            if (err != null) return Json(new { error = err });
            switch (call)
            {
                case "balance":
                    lock (M.Gate)
                    {
                        Dictionary<string, object> res = new() { ["timestamp"] = (Now / 1000).ToString(Inv), ["username"] = M.Passphrase };
                        // Funds held in open orders are always "0" here, where CEX.IO reports the
                        // amount tied up in orders.
                        foreach (var a in M.Account("cexio")) res[a.Key] = new { available = F(a.Value), orders = "0" };
                        return Json(res);
                    }
                case "place_order":
                    {
                        Book k = M.Find("cexio", b + ":" + q);
                        string type = V("type");
                        bool market = V("order_type") == "market";
                        double? amount = D(V("amount")), px = D(V("price"));
                        if (k == null) return Json(new { error = "Invalid Symbols Pair" });
                        if (type != "buy" && type != "sell") return Json(new { error = "Invalid order type" });
                        if (amount == null || amount <= 0) return Json(new { error = "Invalid amount" });
                        if (!market && (px == null || px <= 0)) return Json(new { error = "Invalid price" });
                        double qty = amount.Value;
                        // A market buy is sized in the quote currency.
                        if (market && type == "buy") lock (M.Gate) qty = amount.Value / k.BestAsk;
                        Order o = M.Place(new Order { Ex = "cexio", Pair = k.Pair, Side = type, Type = market ? "market" : "limit", Qty = qty, Px = px ?? 0 });
                        return Json(new { complete = o.Status == "closed", id = o.Id, time = o.Time, pending = F(o.Left), amount = F(o.Qty), type, price = F(market ? o.Avg : o.Px) });
                    }
                case "cancel_order":
                    return M.Cancel(V("id") ?? "") ? Json(true) : Json(new { error = "Error: Order not found" });
                case "get_order":
                    lock (M.Gate)
                    {
                        if (!M.Orders.TryGetValue(V("id") ?? "", out Order o) || o.Ex != "cexio") return Json(new { error = "Error: Order not found" });
                        Book k = M.Find("cexio", o.Pair);
                        string state = o.Status == "closed" ? "d" : o.Status == "open" ? "a" : o.Filled > 0 ? "cd" : "c";
                        return Json(new Dictionary<string, object> { ["id"] = o.Id, ["type"] = o.Side, ["time"] = o.Time, ["lastTxTime"] = Now, ["status"] = state,
                            ["symbol1"] = k.Base, ["symbol2"] = k.Quote, ["amount"] = F(o.Qty), ["price"] = F(o.Type == "limit" ? o.Px : o.Avg), ["remains"] = F(o.Left),
                            ["ta:" + k.Quote] = F(o.Cost), ["tta:" + k.Quote] = "0", ["fa:" + k.Quote] = "0", ["orderType"] = o.Type });
                    }
            }
            return Json(new { error = "Invalid API method" });
        });

        // OKX v5 ---------------------------------------------------------------------------------
        app.MapGet("/api/v5/market/books", (HttpRequest r) =>
        {
            int n = (int)(L(Q(r, "sz")) ?? 1);
            lock (M.Gate)
            {
                Book k = M.Find("okx", Q(r, "instId"));
                if (k == null) return Json(new { code = "51001", msg = "Instrument ID does not exist", data = Array.Empty<object>() });
                // Each level reports "0" liquidated orders and exactly one order, where OKX gives
                // the real order count at that price.
                Func<Lvl, object> row = l => new[] { F(l.P), F(l.V), "0", "1" };
                return Json(new { code = "0", msg = "", data = new[] { new { asks = Side(k.Asks, n, row), bids = Side(k.Bids, n, row), ts = Now.ToString(Inv) } } });
            }
        });
        app.MapMethods("/api/v5/{group}/{call}", new[] { "GET", "POST" }, async (HttpContext c, string group, string call) =>
        {
            HttpRequest r = c.Request;
            string body = await Body(r);
            var (status, code, msg) = OkxAuth(r, body);
            if (code != null) return Json(new { code, msg, data = Array.Empty<object>() }, status);
            JsonNode j = body.Length > 0 ? JsonNode.Parse(body) : new JsonObject();
            string V(string k) => r.Method == "GET" ? Q(r, k) : j[k]?.ToString();
            object Fail(string scode, string smsg, string id = "") => new { code = "1", msg = "Operation failed.", data = new[] { new { ordId = id, clOrdId = V("clOrdId") ?? "", sCode = scode, sMsg = smsg } } };
            switch (r.Method + " " + group + "/" + call)
            {
                case "GET account/balance":
                    lock (M.Gate)
                        return Json(new { code = "0", msg = "", data = new[] { new { uTime = Now.ToString(Inv), details = M.Account("okx").Select(a => new { ccy = a.Key, availBal = F(a.Value), cashBal = F(a.Value), eq = F(a.Value) }) } } });
                case "POST trade/order":
                    {
                        Book k = M.Find("okx", V("instId"));
                        string side = V("side"), type = V("ordType");
                        double? sz = D(V("sz")), px = D(V("px"));
                        if (k == null) return Json(Fail("51001", "Instrument ID does not exist"));
                        if (side != "buy" && side != "sell") return Json(Fail("51000", "Parameter side error"));
                        if (!new[] { "market", "limit", "ioc", "fok" }.Contains(type)) return Json(Fail("51000", "Parameter ordType error"));
                        if (sz == null || sz <= 0) return Json(Fail("51000", "Parameter sz error"));
                        if (type != "market" && (px == null || px <= 0)) return Json(Fail("51000", "Parameter px error"));
                        double qty = sz.Value;
                        if (type == "market" && side == "buy" && V("tgtCcy") != "base_ccy") lock (M.Gate) qty = sz.Value / k.BestAsk;
                        Order o = M.Place(new Order { Ex = "okx", Pair = k.Pair, Side = side, Type = type == "market" ? "market" : "limit", Tif = type == "ioc" || type == "fok" ? type : "gtc", Qty = qty, Px = px ?? 0, ClOrdId = V("clOrdId") });
                        return Json(new { code = "0", msg = "", data = new[] { new { ordId = o.Id, clOrdId = o.ClOrdId ?? "", tag = "", sCode = "0", sMsg = "Order placed" } } });
                    }
                case "GET trade/order":
                    lock (M.Gate)
                    {
                        if (!M.Orders.TryGetValue(V("ordId") ?? "", out Order o) || o.Ex != "okx" || o.Pair != V("instId"))
                            return Json(new { code = "51603", msg = "Order does not exist", data = Array.Empty<object>() });
                        string state = o.Status == "closed" ? "filled" : o.Status == "open" ? (o.Filled > 0 ? "partially_filled" : "live") : "canceled";
                        // Only these fields are returned; OKX also returns fee and last-fill
                        // fields for an order.
                        return Json(new { code = "0", msg = "", data = new[] { new { instId = o.Pair, ordId = o.Id, clOrdId = o.ClOrdId ?? "", px = o.Type == "limit" ? F(o.Px) : "",
                            sz = F(o.Qty), ordType = o.Type, side = o.Side, state, accFillSz = F(o.Filled), avgPx = o.Filled > 0 ? F(o.Avg) : "", cTime = o.Time.ToString(Inv), uTime = Now.ToString(Inv) } } });
                    }
                case "POST trade/cancel-order":
                    {
                        string id = V("ordId") ?? "";
                        bool mine;
                        lock (M.Gate) mine = M.Orders.TryGetValue(id, out Order o) && o.Ex == "okx" && o.Pair == V("instId");
                        if (!mine || !M.Cancel(id)) return Json(Fail("51400", "Order cancellation failed as the order has been filled, canceled or does not exist", id));
                        return Json(new { code = "0", msg = "", data = new[] { new { ordId = id, clOrdId = V("clOrdId") ?? "", sCode = "0", sMsg = "" } } });
                    }
            }
            return Json(new { code = "404", msg = "Not Found", data = Array.Empty<object>() }, 404);
        });

        // Candles --------------------------------------------------------------------------------
        Func<HttpRequest, IResult> klines = r =>
        {
            Book b = M.Find("binance", Q(r, "symbol"));
            if (b == null) return Json(new { code = -1121, msg = "Invalid symbol." }, 400);
            Span? s = Interval(Q(r, "interval"), "1m", "3m", "5m", "15m", "30m", "1h", "2h", "4h", "6h", "8h", "12h", "1d", "3d", "1w", "1M");
            if (s == null) return Json(new { code = -1120, msg = "Invalid interval." }, 400);
            int limit = (int)Math.Clamp(L(Q(r, "limit")) ?? 500, 1, 1000);
            long? start = L(Q(r, "startTime"));
            var rows = M.Candles(b, s.Value, start ?? 0, L(Q(r, "endTime")) ?? Now).Where(c => start == null || c.T >= start);
            rows = start == null ? rows.TakeLast(limit) : rows.Take(limit);
            // Taker-buy base and quote volumes are fixed at half the candle's volumes, where
            // Binance reports the actual taker-buy volumes.
            return Json(rows.Select(c => new object[] { c.T, F(c.O), F(c.H), F(c.L), F(c.C), F(c.V), End(c.T, s.Value), F(c.Q), c.N, F(c.V / 2), F(c.Q / 2), "0" }));
        };
        app.MapGet("/api/v1/klines", klines);
        app.MapGet("/api/v3/klines", klines);
        app.MapGet("/v1/candlestick/{pair}/{type}/{date}", (string pair, string type, string date) =>
        {
            Book b = M.Find("bitbank", pair);
            Span? s = Interval(type, "1min", "5min", "15min", "30min", "1hour", "4hour", "8hour", "12hour", "1day", "1week", "1month");
            bool daily = type.EndsWith("min") || type.EndsWith("hour");
            if (b == null || s == null || !DateTime.TryParseExact(date, daily ? "yyyyMMdd" : "yyyy", Inv, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime day))
                return Json(new { success = 0, data = new { code = 10000 } }, 404);
            long from = new DateTimeOffset(day, TimeSpan.Zero).ToUnixTimeMilliseconds(), to = new DateTimeOffset(daily ? day.AddDays(1) : day.AddYears(1), TimeSpan.Zero).ToUnixTimeMilliseconds() - 1;
            var rows = M.Candles(b, s.Value, from, to).Select(c => new object[] { F(c.O), F(c.H), F(c.L), F(c.C), F(c.V), c.T });
            return Json(new { success = 1, data = new { candlestick = new[] { new { type, ohlcv = rows } }, timestamp = Now } });
        });
        // Bitfinex: /v2/candles/trade:1m:tBTCUSD/hist?start=..., and the form FetchCandles sends,
        // /v2/candles/trade:timeframe=1m&symbol=tBTCUSD&start=...&end=...&limit=... (all in the path).
        app.MapGet("/v2/candles/{**rest}", (HttpRequest r, string rest) =>
        {
            if (!rest.StartsWith("trade:")) return Json(new object[] { "error", 10020, "key: invalid" }, 500);
            string tf, sym;
            Func<string, string> arg = k => Q(r, k);
            if (rest.Contains("timeframe="))
            {
                Dictionary<string, StringValues> kv = QueryHelpers.ParseQuery(rest[6..]);
                tf = kv.GetValueOrDefault("timeframe"); sym = kv.GetValueOrDefault("symbol");
                arg = k => kv.TryGetValue(k, out var v) ? v.ToString() : Q(r, k);
            }
            else { string[] p = rest[6..].Split('/')[0].Split(':'); tf = p[0]; sym = p.Length > 1 ? p[1] : null; }
            Span? s = Interval(tf, "1m", "5m", "15m", "30m", "1h", "3h", "6h", "12h", "1D", "1W", "14D", "1M");
            if (s == null) return Json(new object[] { "error", 10020, "time_interval: invalid" }, 500);
            Book b = M.Find("bitfinex", sym);
            if (b == null) return Json(Array.Empty<object>());
            int limit = (int)Math.Clamp(L(arg("limit")) ?? 100, 1, 10000);
            var rows = M.Candles(b, s.Value, L(arg("start")) ?? 0, L(arg("end")) ?? Now);
            rows = arg("sort") == "1" ? rows.Take(limit).ToList() : rows.TakeLast(limit).Reverse().ToList();
            return Json(rows.Select(c => new object[] { c.T, c.O, c.C, c.H, c.L, Math.Round(c.V, 8) }));
        });

        // Admin ----------------------------------------------------------------------------------
        app.MapPost("/admin/book/{ex}/{pair}", async (HttpContext c, string ex, string pair) =>
        {
            HttpRequest r = c.Request;
            Dictionary<string, StringValues> f = r.HasFormContentType ? (await r.ReadFormAsync()).ToDictionary(a => a.Key, a => a.Value) : new();
            string V(string k) => f.TryGetValue(k, out var v) ? v.ToString() : Q(r, k);
            double? bid = D(V("bid")), ask = D(V("ask"));
            if (bid == null || ask == null) return Json(new { error = "bid and ask are required" }, 400);
            Book b = M.Set(ex, pair, bid.Value, ask.Value, D(V("bidSize")), D(V("askSize")));
            if (b == null) return Json(new { error = "unknown book" }, 404);
            if (V("frozen") == "false") lock (M.Gate) { b.Frozen = false; b.TopBidSize = b.TopAskSize = null; }
            return Json(Top(b));
        });
        app.MapPost("/admin/close/{ex}", (string ex) => Json(new { closed = Feeds.CloseAll(ex.ToLowerInvariant()) }));
        app.MapPost("/admin/garbage/{ex}", (string ex) => Json(new { sent = Feeds.Garbage(ex.ToLowerInvariant()) }));
        app.MapGet("/admin/books", () => { lock (M.Gate) return Json(M.Books.Values.Select(Top).ToList()); });
    }

    static object Top(Book b) => new { exchange = b.Ex, pair = b.Pair, bid = b.BestBid, ask = b.BestAsk, bidSize = b.Bids[0].V, askSize = b.Asks[0].V, frozen = b.Frozen };

    static string Code(int n) => new(Enumerable.Range(0, n).Select(_ => (char)('A' + Random.Shared.Next(26))).ToArray());

    /// <summary>Nonces must grow; one up to NonceWindow ms older than the newest seen still passes.</summary>
    static bool Nonce(ref long last, long? nonce)
    {
        lock (M.Gate)
        {
            if (nonce == null || nonce <= 0 || nonce <= last - M.NonceWindow) return false;
            last = Math.Max(last, nonce.Value);
            return true;
        }
    }

    /// <summary>Kraken: API-Sign = base64(HMAC-SHA512(base64-decoded secret, path + SHA256(nonce + postdata))).</summary>
    static string KrakenAuth(HttpRequest r, string body, string nonce)
    {
        if (r.Headers["API-Key"].ToString() != M.Key) return "EAPI:Invalid key";
        byte[] path = Encoding.UTF8.GetBytes(r.Path.Value);
        byte[] sign = HMACSHA512.HashData(Convert.FromBase64String(M.Secret), path.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(nonce + body))).ToArray());
        if (r.Headers["API-Sign"].ToString() != Convert.ToBase64String(sign)) return "EAPI:Invalid signature";
        return Nonce(ref krakenNonce, L(nonce)) ? null : "EAPI:Invalid nonce";
    }

    /// <summary>CEX.IO: signature = upper-hex HMAC-SHA256(secret, nonce + user id + key).</summary>
    static string CexAuth(string key, string signature, string nonce)
    {
        if (key != M.Key) return "API key is not valid";
        string sign = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(M.Secret), Encoding.UTF8.GetBytes(nonce + M.Passphrase + key)));
        if (signature != sign) return "Invalid signature";
        return Nonce(ref cexNonce, L(nonce)) ? null : "Nonce must be incremented";
    }

    /// <summary>OKX: OK-ACCESS-SIGN = base64(HMAC-SHA256(secret, timestamp + method + path?query + body)).</summary>
    static (int, string, string) OkxAuth(HttpRequest r, string body)
    {
        string ts = r.Headers["OK-ACCESS-TIMESTAMP"];
        if (r.Headers["OK-ACCESS-KEY"].ToString() != M.Key) return (401, "50111", "Invalid OK-ACCESS-KEY");
        if (r.Headers["OK-ACCESS-PASSPHRASE"].ToString() != M.Passphrase) return (401, "50105", "Invalid OK-ACCESS-PASSPHRASE");
        if (!DateTimeOffset.TryParse(ts, Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var t) || Math.Abs((DateTimeOffset.UtcNow - t).TotalSeconds) > 30)
            return (401, "50102", "Timestamp request expired");
        string target = r.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>().RawTarget;
        string sign = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(M.Secret), Encoding.UTF8.GetBytes(ts + r.Method + target + body)));
        return r.Headers["OK-ACCESS-SIGN"].ToString() == sign ? (200, null, null) : (401, "50113", "Invalid Sign");
    }
}
