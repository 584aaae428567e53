// Stand-in exchange server for tests and local runs: the market state. One order book per
// (exchange, pair), built from books.json (mid, spread, tick, depth, size, offset) and moved by a
// timer; a trade history per book (seeded backwards at start, then one trade per move and one per
// fill) from which candles are bucketed; accounts and orders that fill against the books.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

record struct Lvl(double P, double V);
record struct Trade(long T, double P, double V);
record struct Candle(long T, double O, double H, double L, double C, double V, int N, double Q);

/// <summary>Candle length: fixed seconds, or calendar months when Months > 0.</summary>
record struct Span(long Sec, int Months);

sealed class Book
{
    public string Ex, Pair, Base, Quote;
    public double Mid, Spread, Tick = 0.01, Step, LevelStep, Size = 1, Offset;
    public int Depth = 10;
    public bool Frozen;
    public double? TopBidSize, TopAskSize;
    // Replaced, never changed in place, so a reader holding a list sees one consistent side.
    public List<Lvl> Bids = new(), Asks = new();
    public List<Trade> Trades = new();
    public double BestBid => Bids.Count > 0 ? Bids[0].P : 0;
    public double BestAsk => Asks.Count > 0 ? Asks[0].P : 0;

    public double R(double x) => Math.Round(Math.Round(x / Tick) * Tick, 10);

    /// <summary>Lays both sides out around Mid + Offset: Depth levels LevelStep apart.</summary>
    public void Build(Random rnd)
    {
        double bb = R(Mid + Offset - Spread / 2), ba = R(Mid + Offset + Spread / 2);
        if (ba <= bb) ba = R(bb + Tick);
        List<Lvl> bids = new(), asks = new();
        for (int i = 0; i < Depth; i++)
        {
            double v = Size * (1 + 0.3 * i), vb = Math.Round(v * (0.8 + 0.4 * rnd.NextDouble()), 4), va = Math.Round(v * (0.8 + 0.4 * rnd.NextDouble()), 4);
            bids.Add(new Lvl(R(bb - i * LevelStep), i == 0 && TopBidSize.HasValue ? TopBidSize.Value : vb));
            asks.Add(new Lvl(R(ba + i * LevelStep), i == 0 && TopAskSize.HasValue ? TopAskSize.Value : va));
        }
        Bids = bids; Asks = asks;
    }

    public void Record(long t, double p, double v)
    {
        Trades.Add(new Trade(t, p, v));
        if (Trades.Count > 300000) Trades.RemoveRange(0, 50000);
    }
}

sealed class Order
{
    public string Id, Ex, Pair, Side, Type, Tif = "gtc", UserRef, ClOrdId, Status = "open";
    public double Qty, Px, Filled, Cost;
    public long Time = Market.Now;
    public double Avg => Filled > 0 ? Cost / Filled : 0;
    public double Left => Qty - Filled;
}

sealed class Market
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string F(double x) => Math.Round(x, 10).ToString("0.##########", Inv);

    public readonly object Gate = new();
    public readonly Dictionary<(string, string), Book> Books = new();
    public readonly Dictionary<string, Dictionary<string, double>> Balances = new();
    public readonly Dictionary<string, Order> Orders = new();
    public readonly Random Rnd;
    public string Key = "standin-key", Secret = "c3RhbmRpbi1zZWNyZXQ=", Passphrase = "standin-pass";
    public long NonceWindow = 5000;
    public int MoveMs = 1000;
    /// <summary>Called under Gate after a book changed (moved, set by admin, or traded).</summary>
    public event Action<Book> Changed;
    private long nextId = 1000;

    public Market(string path, Dictionary<string, double> offsets, bool freeze, int? moveMs, int seed)
    {
        JsonNode root = JsonNode.Parse(File.ReadAllText(path));
        Rnd = new Random(seed != 0 ? seed : (int?)root["seed"] ?? 7);
        Key = (string)root["key"] ?? Key; Secret = (string)root["secret"] ?? Secret; Passphrase = (string)root["passphrase"] ?? Passphrase;
        NonceWindow = (long?)root["nonceWindow"] ?? NonceWindow;
        MoveMs = moveMs ?? (int?)root["moveMs"] ?? MoveMs;
        int history = (int?)root["historyMinutes"] ?? 0;
        foreach (JsonNode n in root["books"].AsArray())
        {
            string ex = ((string)n["exchange"]).ToLowerInvariant(), pair = (string)n["pair"];
            Book b = new() { Ex = ex, Pair = pair, Base = (string)n["base"], Quote = (string)n["quote"], Mid = (double)n["mid"], Spread = (double?)n["spread"] ?? 1,
                Tick = (double?)n["tick"] ?? 0.01, Depth = (int?)n["depth"] ?? 10, Size = (double?)n["size"] ?? 1, Step = (double?)n["step"] ?? 1,
                Offset = (double?)n["offset"] ?? 0, Frozen = freeze || ((bool?)n["frozen"] ?? false) };
            b.LevelStep = (double?)n["levelStep"] ?? Math.Max(b.Tick, b.Spread);
            if (offsets.TryGetValue(ex, out double o) || offsets.TryGetValue(ex + "/" + pair, out o)) b.Offset = o;
            Seed(b, history);
            b.Build(Rnd);
            Books[(ex, pair)] = b;
        }
        foreach (var kv in root["balances"]?.AsObject() ?? new JsonObject())
            Balances[kv.Key.ToLowerInvariant()] = kv.Value.AsObject().ToDictionary(a => a.Key, a => (double)a.Value);
    }

    /// <summary>Trade history for the last minutes before start: a walk back from the mid.</summary>
    private void Seed(Book b, int minutes)
    {
        long now = Now, every = Math.Max(MoveMs, 5000);
        long n = minutes * 60000L / every;
        double p = b.Mid + b.Offset;
        List<Trade> back = new();
        for (long i = 1; i <= n; i++)
        {
            back.Add(new Trade(now - i * every, b.R(p + (Rnd.NextDouble() - 0.5) * b.Spread), Math.Round(b.Size * 0.1 * (0.1 + Rnd.NextDouble()), 4)));
            p -= b.Step * (Rnd.NextDouble() * 2 - 1);
        }
        back.Reverse();
        b.Trades.AddRange(back);
    }

    public Book Find(string ex, string pair)
    {
        Books.TryGetValue((ex.ToLowerInvariant(), pair ?? ""), out Book b);
        return b;
    }

    public Dictionary<string, double> Account(string ex)
    {
        if (!Balances.TryGetValue(ex, out var acc))
            Balances[ex] = acc = new Dictionary<string, double>(Balances.TryGetValue("*", out var d) ? d : new());
        return acc;
    }

    public string NewId() => (++nextId).ToString(Inv);

    /// <summary>One timer step: each book that is not frozen walks, relays out, records a trade;
    /// then open limit orders are matched and listeners told.</summary>
    public void Move()
    {
        lock (Gate)
        {
            foreach (Book b in Books.Values)
            {
                if (b.Frozen) continue;
                b.Mid = b.R(b.Mid + b.Step * (Rnd.NextDouble() * 2 - 1));
                b.Build(Rnd);
                bool buy = Rnd.Next(2) == 0;
                b.Record(Now, buy ? b.BestAsk : b.BestBid, Math.Round(b.Size * 0.1 * (0.1 + Rnd.NextDouble()), 4));
                MatchOpen(b);
                Changed?.Invoke(b);
            }
        }
    }

    /// <summary>Admin: sets the best bid and ask (and their sizes) and freezes the book there.</summary>
    public Book Set(string ex, string pair, double bid, double ask, double? bidSize, double? askSize)
    {
        lock (Gate)
        {
            Book b = Find(ex, pair);
            if (b == null) return null;
            b.Mid = (bid + ask) / 2 - b.Offset; b.Spread = ask - bid; b.Frozen = true;
            b.TopBidSize = bidSize ?? b.TopBidSize; b.TopAskSize = askSize ?? b.TopAskSize;
            b.Build(Rnd);
            b.Bids[0] = b.Bids[0] with { P = b.R(bid) }; b.Asks[0] = b.Asks[0] with { P = b.R(Math.Max(ask, bid + b.Tick)) };
            MatchOpen(b);
            Changed?.Invoke(b);
            return b;
        }
    }

    /// <summary>Places an order (caller holds no lock). Market orders fill at once through the
    /// book; limit orders fill as far as the book crosses their price, the rest stays open, or is
    /// canceled for IOC; FOK fills whole or not at all.</summary>
    public Order Place(Order o)
    {
        lock (Gate)
        {
            o.Id ??= NewId();
            Orders[o.Id] = o;
            Book b = Find(o.Ex, o.Pair);
            Fill(b, o);
            if (o.Status == "open" && (o.Tif == "ioc" || o.Tif == "fok")) o.Status = "canceled";
            return o;
        }
    }

    public bool Cancel(string id)
    {
        lock (Gate)
        {
            if (!Orders.TryGetValue(id, out Order o) || o.Status != "open") return false;
            o.Status = "canceled";
            return true;
        }
    }

    private void MatchOpen(Book b)
    {
        foreach (Order o in Orders.Values)
            if (o.Status == "open" && o.Ex == b.Ex && o.Pair == b.Pair) Fill(b, o);
    }

    private void Fill(Book b, Order o)
    {
        bool buy = o.Side == "buy";
        List<Lvl> side = buy ? b.Asks : b.Bids;
        bool limit = o.Type == "limit";
        Func<double, bool> ok = p => !limit || (buy ? p <= o.Px : p >= o.Px);
        if (o.Tif == "fok" && side.Where(l => ok(l.P)).Sum(l => l.V) < o.Left) return;
        Dictionary<string, double> acc = Account(o.Ex);
        for (int i = 0; i < side.Count && o.Left > 1e-12; i++)
        {
            if (!ok(side[i].P)) break;
            // A market order takes whatever is left at the last level.
            double q = Math.Min(o.Left, i == side.Count - 1 && !limit ? o.Left : side[i].V), p = side[i].P;
            o.Filled += q; o.Cost += q * p;
            acc[b.Base] = acc.GetValueOrDefault(b.Base) + (buy ? q : -q);
            acc[b.Quote] = acc.GetValueOrDefault(b.Quote) - (buy ? q * p : -q * p);
            b.Record(Now, p, q);
        }
        if (o.Left <= 1e-12) o.Status = "closed";
    }

    // Candles ----------------------------------------------------------------------------------

    static long Mod(long a, long m) => ((a % m) + m) % m;

    public static long Floor(long ms, Span s)
    {
        if (s.Months > 0)
        {
            DateTime d = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
            int m = d.Year * 12 + d.Month - 1;
            m -= m % s.Months;
            return new DateTimeOffset(m / 12, m % 12 + 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        }
        long w = s.Sec * 1000, off = s.Sec % 604800 == 0 ? 4 * 86400000L : 0; // weeks start on Monday
        return ms - Mod(ms - off, w);
    }

    /// <summary>"1m", "4hour", "1D" ... with the unit names given; null when not in allowed.</summary>
    public static Span? Interval(string text, params string[] allowed)
    {
        if (text == null || !allowed.Contains(text)) return null;
        int i = 0;
        while (i < text.Length && char.IsDigit(text[i])) i++;
        long n = i == 0 ? 1 : long.Parse(text[..i], Inv);
        return text[i..] switch
        {
            "m" or "min" => new Span(n * 60, 0), "h" or "hour" => new Span(n * 3600, 0), "d" or "D" or "day" => new Span(n * 86400, 0),
            "w" or "W" or "week" => new Span(n * 604800, 0), "M" or "month" => new Span(0, (int)n), _ => null
        };
    }

    /// <summary>Candles of trades from the bucket holding from up to to, oldest first.</summary>
    public List<Candle> Candles(Book b, Span s, long from, long to)
    {
        lock (Gate)
        {
            long start = Floor(from, s);
            List<Candle> list = new();
            foreach (Trade t in b.Trades)
            {
                if (t.T < start || t.T > to) continue;
                long k = Floor(t.T, s);
                if (list.Count > 0 && list[^1].T == k)
                {
                    Candle c = list[^1];
                    list[^1] = c with { H = Math.Max(c.H, t.P), L = Math.Min(c.L, t.P), C = t.P, V = c.V + t.V, N = c.N + 1, Q = c.Q + t.P * t.V };
                }
                else list.Add(new Candle(k, t.P, t.P, t.P, t.P, t.V, 1, t.P * t.V));
            }
            return list;
        }
    }

    public static long End(long open, Span s) => s.Months > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(open).AddMonths(s.Months).ToUnixTimeMilliseconds() - 1 : open + s.Sec * 1000 - 1;

    public static string J(object o) => JsonSerializer.Serialize(o);
}
