// Stand-in exchange server for tests and local runs: the WebSocket quote feeds, each in the dialect
// its CryptoArbitrageMonitor client reads (BitStampEngine, MarketDataFeed, WebSocketFeed,
// MarketSocketClient2, and MarketFeed over Engine.IO v4 / Socket.IO v4). Every message is built
// from the market's books when they change; nothing is canned.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using static Market;

sealed class Session
{
    public string Ex, Sid = Guid.NewGuid().ToString("N");
    public WebSocket Ws;
    public long LastPing = Now;
    public readonly Channel<(byte[] Data, bool Bin)> Out = Channel.CreateUnbounded<(byte[], bool)>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>Pairs whose book flows to this socket; Channels holds Socket.IO channel names.</summary>
    public readonly HashSet<string> Subs = new(), Channels = new();
    /// <summary>The book last sent per pair, for the feeds that send differences.</summary>
    public readonly Dictionary<string, (List<Lvl> B, List<Lvl> A)> Sent = new();
    public void Text(string s) => Out.Writer.TryWrite((Encoding.UTF8.GetBytes(s), false));
    public void Binary(byte[] b) => Out.Writer.TryWrite((b, true));
    public void Close() => Out.Writer.TryWrite((null, false));
}

static class Feeds
{
    public static readonly string[] Names = { "bitstamp", "huobi", "bitfinex", "bybit", "bitbank" };
    const string Marker = "3,(65)|"; // WebSocketFeed parses only array frames that contain this
    static readonly ConcurrentDictionary<Session, byte> All = new();
    static Market M;

    public static void Attach(Market m) { M = m; m.Changed += OnChanged; }

    public static async Task Serve(HttpContext ctx, string ex)
    {
        if (!ctx.WebSockets.IsWebSocketRequest || !Names.Contains(ex)) { ctx.Response.StatusCode = 400; return; }
        Session s = new() { Ex = ex, Ws = await ctx.WebSockets.AcceptWebSocketAsync() };
        All[s] = 0;
        Task pump = Pump(s);
        if (ex == "bitbank") s.Text("0" + J(new { sid = s.Sid, upgrades = Array.Empty<string>(), pingInterval = 25000, pingTimeout = 20000, maxPayload = 1000000 }));
        byte[] buf = new byte[65536];
        MemoryStream msg = new();
        try
        {
            while (s.Ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await s.Ws.ReceiveAsync(buf, ctx.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(msg.ToArray());
                msg.SetLength(0);
                Program.Log(ex + " < " + text);
                try { lock (M.Gate) Receive(s, text); }
                catch (Exception e) { Program.Log(ex + " message not read: " + e.Message); }
            }
        }
        catch (Exception) { }
        finally
        {
            All.TryRemove(s, out _);
            s.Out.Writer.TryComplete();
            await pump;
            try { if (s.Ws.State == WebSocketState.CloseReceived) await s.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); }
            catch (Exception) { }
        }
    }

    static async Task Pump(Session s)
    {
        try
        {
            await foreach (var (data, bin) in s.Out.Reader.ReadAllAsync())
            {
                if (data == null) { await s.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by stand-in", default); return; }
                await s.Ws.SendAsync(data, bin ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, default);
            }
        }
        catch (Exception) { }
    }

    static IEnumerable<Session> Of(string ex) => All.Keys.Where(s => s.Ex == ex);
    public static int CloseAll(string ex) => Of(ex).Count(s => { s.Close(); return true; });
    public static void AbortAll() { foreach (Session s in All.Keys) s.Ws.Abort(); }

    /// <summary>One message no client can parse, in the framing its transport expects.</summary>
    public static int Garbage(string ex) => Of(ex).Count(s =>
    {
        if (ex == "bitbank") s.Text("42[\"message\",{not json");
        else if (ex == "huobi") s.Binary(Deflate("{not json"));
        else s.Text("{not json");
        return true;
    });

    /// <summary>Engine.IO: the server pings every pingInterval; the client answers "3".</summary>
    public static void Ping()
    {
        // Pong replies are never checked, so a client that stops answering stays connected. An
        // Engine.IO server instead drops a client after pingInterval plus pingTimeout without a
        // pong.
        foreach (Session s in Of("bitbank"))
            if (Now - s.LastPing >= 25000) { s.LastPing = Now; s.Text("2"); }
    }

    /// <summary>
    /// Frames here are raw deflate, unlike Huobi's WebSocket feed, whose frames are
    /// gzip-compressed, so a client decoding one format will not read the other.
    /// </summary>
    static byte[] Deflate(string text)
    {
        MemoryStream ms = new();
        using (DeflateStream d = new(ms, CompressionLevel.Fastest, true)) d.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : n?["topic"]?.ToString();

    /// <summary>A request from a client (under Gate).</summary>
    static void Receive(Session s, string text)
    {
        if (s.Ex == "bitbank") { SocketIo(s, text); return; }
        JsonNode j = JsonNode.Parse(text);
        switch (s.Ex)
        {
            case "bitstamp":
                {
                    string ev = Str(j["event"]), ch = Str(j["data"]?["channel"]);
                    Book b = M.Find(s.Ex, ch ?? "");
                    if (ev == "bts:heartbeat") s.Text(J(new { @event = "bts:heartbeat", channel = "", data = new { status = "success" } }));
                    else if (ev == "bts:subscribe" && b != null)
                    {
                        s.Text(J(new { @event = "bts:subscription_succeeded", channel = ch, data = new { } }));
                        s.Subs.Add(ch);
                        Push(s, b);
                    }
                    else if (ev == "bts:unsubscribe" && s.Subs.Remove(ch ?? "")) s.Text(J(new { @event = "bts:unsubscription_succeeded", channel = ch, data = new { } }));
                    else s.Text(J(new { @event = "bts:error", channel = ch ?? "", data = new { code = (int?)null, message = "Bad subscription string." } }));
                    break;
                }
            case "huobi":
                {
                    string id = Str(j["id"]), topic = Str(j["sub"] ?? j["unsub"]);
                    if (topic == null) return; // pong and the like
                    string[] p = topic.Split('.');
                    Book b = p.Length == 4 && p[0] == "market" && p[2] == "depth" ? M.Find(s.Ex, p[1]) : null;
                    if (b == null)
                        s.Binary(Deflate(J(new Dictionary<string, object> { ["id"] = id, ["status"] = "error", ["err-code"] = "bad-request", ["err-msg"] = "invalid topic " + topic, ["ts"] = Now })));
                    else if (j["sub"] != null)
                    {
                        s.Binary(Deflate(J(new { id, status = "ok", subbed = topic, ts = Now })));
                        s.Subs.Add(b.Pair); s.Sent.Remove(b.Pair);
                        Push(s, b);
                    }
                    else
                    {
                        s.Subs.Remove(b.Pair); s.Sent.Remove(b.Pair);
                        s.Binary(Deflate(J(new { id, status = "ok", unsubbed = topic, ts = Now })));
                    }
                    break;
                }
            case "bitfinex":
                {
                    string kind = Str(j["s"]), name = Str(j["E"]) ?? Str(j["I"])?.Replace(Marker, "");
                    Book b = M.Find(s.Ex, name ?? "");
                    Dictionary<string, string> S(string a, string c) => new() { ["0"] = a, ["1"] = c, ["2"] = "SUB" + name, ["3"] = Marker + name };
                    if (b == null) { var e = S("E", kind); e["3"] = "unknown symbol"; s.Text(J(e)); return; }
                    if (kind == "SNAPSHOT")
                    {
                        s.Text(J(S("S", "Subscribed")));
                        s.Sent[name] = (b.Bids, b.Asks);
                        s.Text(J(new object[] { Marker + name, "SNAPSHOT", b.Bids.Select(l => new object[] { l.P, 1, l.V }).Concat(b.Asks.Select(l => new object[] { l.P, 1, -l.V })) }));
                    }
                    else if (kind == "UPDATES") s.Subs.Add(name);
                    else if (kind == "UNSUBSCRIBE") { s.Subs.Remove(name); s.Sent.Remove(name); s.Text(J(S("S", "Unsubscribed"))); }
                    break;
                }
            case "bybit":
                {
                    string op = Str(j["op"]), req = Str(j["req_id"]);
                    List<string> topics = j["args"]?.AsArray().Select(Str).ToList() ?? new();
                    List<Book> known = topics.Select(t => M.Find(s.Ex, t ?? "")).Where(b => b != null).ToList();
                    bool all = known.Count == topics.Count;
                    if (op == "ping") { s.Text(J(new { req_id = req, op = "pong", success = true, reason = "", conn_id = s.Sid })); return; }
                    s.Text(J(new { req_id = req, op, success = all, reason = all ? "" : "topic not found", conn_id = s.Sid }));
                    foreach (Book b in known)
                        if (op == "subscribe") { s.Subs.Add(b.Pair); Push(s, b); }
                        else if (op == "unsubscribe") s.Subs.Remove(b.Pair);
                    break;
                }
        }
    }

    /// <summary>Engine.IO v4 packets, and inside "4" the Socket.IO v4 ones (default namespace).</summary>
    static void SocketIo(Session s, string text)
    {
        if (text == "2") s.Text("3");
        else if (text == "40" || text.StartsWith("40{")) s.Text("40" + J(new { sid = s.Sid }));
        else if (text == "41" || text == "1") s.Close();
        else if (text.StartsWith("42"))
        {
            JsonArray a = JsonNode.Parse(text[2..]).AsArray();
            string ev = Str(a[0]), ch = a.Count > 1 ? Str(a[1]) : null;
            string[] p = (ch ?? "").Split('.');
            Book b = p.Length == 3 && p[0] == "market" ? M.Find(s.Ex, p[1]) : null;
            if (ev == "subscribe" && ch != null)
            {
                s.Channels.Add(ch);
                if (b == null) return;
                s.Subs.Add(b.Pair);
                if (p[2] == "depth20") { s.Sent.Remove(b.Pair); Push(s, b); }
            }
            else if (ev == "unsubscribe" && ch != null) s.Channels.Remove(ch);
        }
    }

    static void OnChanged(Book b)
    {
        foreach (Session s in All.Keys)
            if (s.Ex == b.Ex && s.Subs.Contains(b.Pair)) Push(s, b);
    }

    /// <summary>Levels of cur that are new or changed, and those of old gone from cur (size 0).</summary>
    static List<Lvl> Diff(List<Lvl> old, List<Lvl> cur)
    {
        List<Lvl> res = new();
        if (old != null) res.AddRange(old.Where(l => !cur.Any(c => c.P == l.P)).Select(l => l with { V = 0 }));
        res.AddRange(cur.Where(l => old == null || !old.Contains(l)));
        return res;
    }

    /// <summary>The book to one socket, in its exchange's dialect (under Gate).</summary>
    static void Push(Session s, Book b)
    {
        s.Sent.TryGetValue(b.Pair, out var last);
        bool had = s.Sent.ContainsKey(b.Pair);
        List<Lvl> db = Diff(last.B, b.Bids), da = Diff(last.A, b.Asks);
        object[] Rows(List<Lvl> side) => side.Select(l => new[] { F(l.P), F(l.V) }).ToArray();
        switch (s.Ex)
        {
            case "bitstamp":
                // Bids and asks sit beside data as price/amount objects in this stub, whereas
                // Bitstamp puts them inside data as two-element arrays.
                s.Text(J(new { @event = "data", channel = b.Pair, data = new { timestamp = (Now / 1000).ToString(Inv) },
                    bids = b.Bids.Select(l => new { price = F(l.P), amount = F(l.V) }), asks = b.Asks.Select(l => new { price = F(l.P), amount = F(l.V) }) }));
                return;
            case "bybit":
                s.Text(J(new { result = new[] { new { data = new { topic = b.Pair, bids = b.Bids.Select(l => new { price = l.P, size = l.V }), asks = b.Asks.Select(l => new { price = l.P, size = l.V }) } } } }));
                return;
            case "huobi":
                // Only the levels changed since the last push go out, under data, with removed
                // levels at size 0. Huobi's depth topic instead pushes the whole book under tick
                // every time.
                s.Binary(Deflate(J(new { status = "ok", ts = Now, data = new[] { new { symbol = b.Pair, bids = Rows(db), asks = Rows(da) } } })));
                break;
            case "bitfinex":
                if (!had) return; // updates follow a snapshot
                foreach (Lvl l in db) s.Text(J(new object[] { Marker + b.Pair, new object[] { l.P, l.V > 0 ? 1 : 0, l.V > 0 ? l.V : 1 } }));
                foreach (Lvl l in da) s.Text(J(new object[] { Marker + b.Pair, new object[] { l.P, l.V > 0 ? 1 : 0, l.V > 0 ? -l.V : -1 } }));
                break;
            case "bitbank":
                string name = "market." + b.Pair + ".";
                bool diff = had && s.Channels.Contains(name + "depth_diff");
                if (!diff && !s.Channels.Contains(name + "depth20")) return;
                s.Text("42" + J(new object[] { "message", new { channel = name + (diff ? "depth_diff" : "depth20"),
                    data = new { data = new { asks = Rows(diff ? da : b.Asks), bids = Rows(diff ? db : b.Bids), timestamp = Now } } } }));
                break;
        }
        s.Sent[b.Pair] = (b.Bids, b.Asks);
    }
}
