using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using CryptoTrader.Exchange;

/// <summary>
/// Reaches the stand-in exchange server that tests/run.sh starts on 127.0.0.1:18080, and builds
/// connectors the way the window does.
/// </summary>
internal static class StandIn
{
    public const string Key = "standin-key";
    public const string Secret = "c3RhbmRpbi1zZWNyZXQ=";
    public const string Passphrase = "standin-pass";

    public static void SetBook(string exchange, string pair, double bid, double ask, double size = 1)
    {
        Post($"/admin/book/{exchange}/{pair}?bid={bid}&ask={ask}&bidSize={size}&askSize={size}");
    }

    public static void Post(string path)
    {
        using (var client = new WebClient())
        {
            client.UploadString("http://127.0.0.1:18080" + path, string.Empty);
        }
    }

    public static ExchangeConnector Connector(SupportedExhanges exchange, params string[] instruments)
    {
        var connector = new ExchangeConnector { Exchange = exchange, ApiKey = Key, ApiSecret = Secret, Passphrase = Passphrase };
        connector.SetAccountName("Tests");
        connector.DetermineQuoteApiType();
        connector.CreateConnections();
        for (int i = 0; i < instruments.Length; i++)
        {
            connector.GetQuoteInstruments().Add(new Instrument(i + 1, instruments[i], 0.0, 2));
        }
        return connector;
    }

    /// <summary>
    /// Waits up to 20 s for the condition, as quotes and fills arrive on the connections' threads.
    /// </summary>
    public static bool Eventually(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(20))
            {
                return false;
            }
            Thread.Sleep(100);
        }
        return true;
    }
}
