/*
 * Holds one tradable symbol's identity, its current best bid and ask with sizes and timestamps,
 * and two order books that feed those quotes. RefreshQuote pulls the best levels from the book,
 * keeps the previous value for a side whose level is empty, and stamps both times when anything
 * moved. HasValidQuote, IsStale, Spread and the string formatters then read those cached fields.
 * Identity fields are persisted under a key of HKEY_CURRENT_USER with SaveToRegistry and restored
 * with LoadFromRegistry, which also recomputes tickSize. Most state is public fields, and the
 * class does no synchronization.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

namespace CryptoArbitrageMonitor
{
    public sealed class Instrument
    {
        private int unicId;
        private string name;
        private double lotMultiplier;
        private int numDigits;
        private bool enabled = false;

        /// <summary>
        /// The default of 1e-5 lasts only through the parameterless constructor; the other
        /// constructors and LoadFromRegistry replace it with 10 to the power of minus NumDigits.
        /// </summary>
        public double tickSize = 0.00001; // minimum price increment

        private int ssboeBid = 0;

        private int usecsBid = 0;

        private int ssboeAsk = 0;
        private int usecsAsk = 0;

        public double bidPrice = 0.0d;

        public double askPrice = 0.0d;

        public double bidSize = 0.0d;
        public double askSize = 0.0d;
        public OrderBook bidBook = null;
        public OrderBook askBook = null;

        public DateTime bidTime = DateTime.MinValue;

        public DateTime askTime = DateTime.MinValue;

        public DateTime lastTime = DateTime.MinValue;

        public bool isActive = false;

        public string exchangeCode = string.Empty;

        public string currencyCode = string.Empty;

        public string comment = string.Empty;
        public string description = string.Empty;
        public int priority = 0;
        public string symbolCode = string.Empty;

        public List<TimedPoint> tradeEntries = new List<TimedPoint>();

        public List<TextBundle> orderRecords = new List<TextBundle>();

        public int changeCount = 0;

        public long timestampTicks = 0;

        public bool isDirty = false;

        public List<object> pendingItems = new List<object>();

        public Instrument()
        {
            // Timestamps start 12 hours in the past instead of at MinValue, so IsStale reports a
            // never-updated instrument as stale for any threshold under 12 hours.
            bidTime = DateTime.Now.AddHours(-12.0d);
            askTime = DateTime.Now.AddHours(-12.0d);

            bidBook = new OrderBook();
            askBook = new OrderBook();
        }

        public Instrument(int id, string symbol, double multiplier, int digits)
    : this()
        {
            UnicId = id;
            Name = symbol;
            LotMultiplier = multiplier;
            NumDigits = digits;

            // The tick is derived from the digit count, e.g. 8 digits gives 1e-8 and 2 digits
            // gives 0.01; Spread divides by this value.
            tickSize = Math.Pow(10.0d, (0 - NumDigits));
            bidBook = new OrderBook();
        }

        /// <summary>
        /// Copies only the four identity fields; prices, sizes, books, timestamps and flags start
        /// fresh as in the parameterless constructor.
        /// </summary>
        public Instrument(Instrument other)
            : this()
        {
            UnicId = other.UnicId;
            Name = other.Name;
            LotMultiplier = other.LotMultiplier;
            NumDigits = other.NumDigits;
            tickSize = Math.Pow(10.0d, (0 - NumDigits));
            bidBook = new OrderBook();
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public int UnicId
        {
            get { return unicId; }
            set { unicId = value; }
        }

        /// <summary>
        /// Ticker symbol
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public double LotMultiplier
        {
            get { return lotMultiplier; }
            set { lotMultiplier = value; }
        }

        public int NumDigits
        {
            get { return numDigits; }
            set { numDigits = value; }
        }

        public double Spread
        {
            // The spread is measured in ticks, e.g. bid 1.00010, ask 1.00025 and tickSize 0.00001
            // give 15; it is negative when the bid is above the ask.
            get { double spread = (askPrice - bidPrice) / tickSize; return spread; }
        }

        public int SsboeBid { get { return ssboeBid; } set { ssboeBid = value; } }
        public int UsecsBid { get { return usecsBid; } set { usecsBid = value; } }
        public int SsboeAsk { get { return ssboeAsk; } set { ssboeAsk = value; } }
        public int UsecsAsk { get { return usecsAsk; } set { usecsAsk = value; } }

        #region Methods

        /// <summary>
        /// Serialize to csv
        /// </summary>
        public string ToCsv()
        {
            // Fields are joined in the order id, name, multiplier, digits, each followed by a
            // comma, so the line ends with a trailing comma; the multiplier uses scientific
            // notation, e.g. 1 becomes 1.000000E+000.
            StringBuilder builder = new StringBuilder();

            builder.Append(UnicId);
            builder.Append(',');
            builder.Append(Name);
            builder.Append(',');
            builder.Append(LotMultiplier.ToString("E"));
            builder.Append(',');
            builder.Append(NumDigits.ToString());
            builder.Append(',');

            string csv = builder.ToString();
            return csv;
        }

        /// <summary>
        /// Generate string array from instance
        /// </summary>
        public string[] GetDisplayRow()
        {
            // Six columns: name, bid, ask, bid size, ask size and bid time; prices are rounded to
            // NumDigits places, e.g. NumDigits 2 builds the format F2, and only the bid timestamp
            // is shown.
            string[] row = new string[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };

            row[0] = Name;
            row[1] = bidPrice.ToString("F" + NumDigits.ToString());
            row[2] = askPrice.ToString("F" + NumDigits.ToString());
            row[3] = bidSize.ToString("E");
            row[4] = askSize.ToString("E");
            row[5] = bidTime.ToString("yyyy-MM-dd HH:mm:ss.ffff");

            return row;
        }

        /// <summary>
        /// Tests if bid and ask prices are non zero
        /// </summary>
        public bool HasValidQuote()
        {
            bool valid = false;

            // A zero on either side, such as the initial 0.0 before RefreshQuote finds a price,
            // makes the quote invalid; negative prices still pass.
            if (bidPrice != 0.0d && askPrice != 0.0d)
                valid = true;

            bool result;
            if (valid)
                result = true;
            else
                result = false;

            return result;
        }

        /// <summary>
        /// Tests if the bid or ask time is older than the given number of milliseconds
        /// </summary>
        public bool IsStale(int milliseconds)
        {
            bool bidStale;
            TimeSpan elapsed;
            // MinValue means never set and counts as fresh, so an unstamped side cannot make the
            // instrument stale; the ask side is checked only when the bid side is fresh, and ages
            // are measured against the local clock.
            if (bidTime != DateTime.MinValue)
            {
                elapsed = (DateTime.Now - bidTime);
                bidStale = elapsed.TotalMilliseconds > milliseconds;
            }
            else
                bidStale = false;

            bool result;
            if (bidStale)
                result = true;
            else
            {
                bool askCheck;
                if (askTime != DateTime.MinValue)
                {
                    elapsed = (DateTime.Now - askTime);
                    askCheck = elapsed.TotalMilliseconds > milliseconds;
                }
                else
                    askCheck = false;

                if (askCheck)
                    result = true;
                else
                    result = false;
            }

            return result;
        }

        public override string ToString()
        {
            string text = Name + "\t" + bidPrice.ToString("F8") + " x " + askPrice.ToString("F8");
            return text;
        }

        /// <summary>
        /// Verbose string
        /// </summary>
        public string ToDetailString()
        {
            // Unlike ToString, this appends the ask timestamp and a trailing tab.
            string text = Name + "\t" + bidPrice.ToString("F8") + " x " + askPrice.ToString("F8") + "\t" + askTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t";
            return text;
        }

        /// <summary>
        /// Serialize values to registry
        /// </summary>
        public void SaveToRegistry(string keyPath)
        {
            RegistryKey root = Registry.CurrentUser;
            // CreateSubKey opens the key under HKEY_CURRENT_USER or creates it if absent, so
            // saving to a new path needs no prior setup.
            RegistryKey key = root.CreateSubKey(keyPath);

            key.SetValue("Enabled", Enabled);
            key.SetValue("UnicId", UnicId);
            key.SetValue("Name", Name);
            key.SetValue("LotMultiplier", LotMultiplier);
            key.SetValue("NumDigits", NumDigits);
            // The comment field is stored under the value name Currency, and LoadFromRegistry
            // reads it back into comment.
            key.SetValue("Currency", comment);
        }

        /// <summary>
        /// Unserialize values from registry
        /// </summary>
        public void LoadFromRegistry(string keyPath)
        {
            RegistryKey root = Registry.CurrentUser;
            // Because the key is created when missing, loading from an unknown path does not fail
            // but falls through to every default below.
            RegistryKey key = root.CreateSubKey(keyPath);

            // Each value is read back as a string and parsed, with a default when missing, e.g. an
            // empty key yields Enabled true, UnicId 0, NumDigits 8 and comment BTC; a stored value
            // that does not parse throws.
            Enabled = Boolean.Parse(key.GetValue("Enabled", "True").ToString());
            UnicId = Int32.Parse(key.GetValue("UnicId", "0").ToString());
            Name = key.GetValue("Name", String.Empty).ToString();
            LotMultiplier = Double.Parse(key.GetValue("LotMultiplier", "0.0").ToString());
            NumDigits = Int32.Parse(key.GetValue("NumDigits", "8").ToString());
            comment = key.GetValue("Currency", "BTC").ToString();
            // Recomputed after NumDigits is loaded so that Spread and the display formats use the
            // restored precision.
            tickSize = Math.Pow(10.0d, (0 - NumDigits));
        }

        /// <summary>
        /// Sets market prices to cache values and updates timestamps for comparison
        /// </summary>
        public bool RefreshQuote()
        {
            // The previous values are kept both to restore an empty side and to detect whether
            // anything changed.
            double oldBid = bidPrice;
            double oldAsk = askPrice;
            double oldBidSize = bidSize;
            double oldAskSize = askSize;

            // Get cache data
            bidBook.BestBid(out bidPrice, out bidSize);
            bidBook.BestAsk(out askPrice, out askSize);

            // Reset to previous values when the cache is empty
            if (Math.Abs(bidPrice) < 0.000001d)
            {
                bidPrice = oldBid;
                bidSize = oldBidSize;
            }
            // The ask side is restored independently of the bid, so one empty side keeps its old
            // quote while the other still updates.
            if (Math.Abs(askPrice) < 0.000001d)
            {
                askPrice = oldAsk;
                askSize = oldAskSize;
            }

            bool changed;

            // Any move over 1e-6 in either price or size counts as a change; a bid going from
            // 100.5 to 100.5000004 does not. Both timestamps are stamped together even when only
            // one side moved, and the return value reports whether a change happened.
            if (Math.Abs(bidPrice - oldBid) > 0.000001d
              || Math.Abs(askPrice - oldAsk) > 0.000001d
              || Math.Abs(askSize - oldAskSize) > 0.000001d
              || Math.Abs(bidSize - oldBidSize) > 0.000001d)
            {
                bidTime = DateTime.Now;
                askTime = DateTime.Now;
                changed = true;
            }
            else
                changed = false;

            return changed;
        }

        #endregion Methods
    }
}
