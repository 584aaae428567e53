// Stand-in exchange server for tests and local runs of CryptoArbitrageMonitor: one HTTP/WebSocket
// server on 127.0.0.1 that plays the exchanges whose addresses and message keys stand plain in the
// program (see README.md). Start: dotnet run --project stubs/StandIn -- [--port 18080]
// [--books FILE] [--offset EXCHANGE=PRICE ...] [--freeze] [--move-ms N] [--seed N] [--verbose]
using System.Net;

static partial class Program
{
    static bool verbose;

    public static void Log(string text)
    {
        if (verbose) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);
    }

    static int Main(string[] args)
    {
        int port = 18080, seed = 0;
        int? moveMs = null;
        bool freeze = false;
        string books = null;
        Dictionary<string, double> offsets = new();
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port": port = int.Parse(next); i++; break;
                case "--books": books = next; i++; break;
                case "--move-ms": moveMs = int.Parse(next); i++; break;
                case "--seed": seed = int.Parse(next); i++; break;
                case "--freeze": freeze = true; break;
                case "--verbose": verbose = true; break;
                case "--offset":
                    string[] kv = next.Split('=');
                    offsets[kv[0].ToLowerInvariant()] = double.Parse(kv[1], Market.Inv);
                    i++;
                    break;
                default:
                    Console.Error.WriteLine("unknown argument " + args[i]);
                    return 2;
            }
        }
        books ??= new[] { Path.Combine(AppContext.BaseDirectory, "books.json"), "books.json", "stubs/StandIn/books.json" }.FirstOrDefault(File.Exists);
        if (books == null || !File.Exists(books)) { Console.Error.WriteLine("books.json not found; give --books FILE"); return 2; }
        Market market = new(books, offsets, freeze, moveMs, seed);

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        WebApplication app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            await next();
            Log(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString + " -> " + ctx.Response.StatusCode);
        });
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        Feeds.Attach(market);
        app.Map("/ws/{ex}", (HttpContext c, string ex) => Feeds.Serve(c, ex.ToLowerInvariant()));
        app.Map("/socket.io", (HttpContext c) => Feeds.Serve(c, "bitbank"));
        Api.Map(app, market);

        CancellationToken stop = app.Lifetime.ApplicationStopping;
        stop.Register(Feeds.AbortAll);
        Task.Run(async () =>
        {
            using PeriodicTimer timer = new(TimeSpan.FromMilliseconds(market.MoveMs));
            try
            {
                while (await timer.WaitForNextTickAsync(stop))
                {
                    market.Move();
                    // Engine.IO pings go out only on these ticks. With a move interval above 25 s
                    // they arrive later than the pingInterval announced in the open packet.
                    Feeds.Ping();
                }
            }
            catch (OperationCanceledException) { }
        });
        app.Start();
        Console.WriteLine($"StandIn listening on http://127.0.0.1:{port} ({market.Books.Count} books from {books})");
        app.WaitForShutdown();
        return 0;
    }
}
