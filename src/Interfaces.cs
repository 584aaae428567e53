/*
 * Keeps a two-sided order book as lists of Point2D levels (X price, Y volume, Label entry id) and
 * turns it into a coarser bucketed view; it also issues unique ids and defines a candle list with
 * two extra settings. Feed updates go into ApplyUpdate, which sends adds through UpdateLevel and
 * changes or deletes straight to the matching level. UpdateLevel keeps bids high-to-low and asks
 * low-to-high by inserting each new level in front of the first level it beats. DetectCross reads
 * that ordering to fill another OrderBook with fixed-width buckets, and BestBid/BestAsk scan the
 * lists without relying on order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CryptoTrader.Common_objects;

#region MEV Aggregate Book Matrices
public sealed class OrderBook
{
    /// <summary>
    /// Bid levels, expected highest price first; UpdateLevel and DetectCross depend on that order.
    /// </summary>
    public List<Point2D> Bids;
    public List<Point2D> Asks;
    public int Capacity = 10;
    public long count = 0;

    /// <summary>
    /// The lists are created from Capacity before it is set to d, so they start with room for 10
    /// levels; d only ends up in the Capacity field.
    /// </summary>
    public OrderBook(int d = 100)
    {
        Bids = new List<Point2D>(Capacity);
        Asks = new List<Point2D>(Capacity);
        Capacity = d;
    }
    
    public OrderBook()
    {
        Bids = new List<Point2D>();
        Asks = new List<Point2D>();
    }

    /// <summary>
    /// Cut-off used only by RemoveDust. It is far below the 0.00001 volume floor that UpdateLevel
    /// applies.
    /// </summary>
    private static double tiny = 0.0000000001;
    /// <summary>
    /// Scans every bid rather than trusting Bids[0], so it also works on an unsorted list. On a tie
    /// the first level wins because the test is strict. An empty side gives price 0 and volume 0.
    /// </summary>
    public void BestBid(out double btp, out double btv)
    {
        btp = 0;
        btv = 0;
        for (int x = 0; x < Bids.Count; x++)
        {
            if (Bids[x].X > btp)
            {
                btp = Bids[x].X;
                btv = Bids[x].Y;
            }
        }
    }
    /// <summary>
    /// Lowest ask found by a full scan, starting from a 1e10 sentinel. An empty side gives 0/0. If
    /// every ask is priced at 1e10 or above, the sentinel price comes back with volume 0.
    /// </summary>
    public void BestAsk(out double btp, out double btv)
    {
        btp = 10000000000;
        btv = 0;
        if (Asks.Count == 0)
        {
            btp = 0;
            btv = 0;
        }
        else
        {
            for (int x = 0; x < Asks.Count; x++)
            {
                if (Asks[x].X < btp)
                {
                    btp = Asks[x].X;
                    btv = Asks[x].Y;
                }
            }
        }
    }
    /// <summary>
    /// Type 0 searches bids and any other type searches asks. Returns null when no level carries
    /// that label.
    /// </summary>
    public Point2D FindLevel(string NativeBookEntryId, int type)
    {
        return type == 0 ? Bids.FirstOrDefault(a => a.Label == NativeBookEntryId) :
        Asks.FirstOrDefault(a => a.Label == NativeBookEntryId);
    }

    /// <summary>
    /// Action 0 adds a level, 1 changes the volume of an existing level, 2 deletes one, and any
    /// other action is ignored. Type 0 targets bids; every other type targets asks. With totalvol
    /// set, volume is divided by price, so volume 50 at price 25 is stored as 2.
    /// </summary>
    public void ApplyUpdate(int type, string NativeBookEntryId, double volume, double price, int action, bool totalvol = false)
    {
        List<Point2D> found = null;
        int x;
        
        Point2D dataset;
        if (type == 0)
        {
            found = Bids;
        }
        else
        {
            found = Asks;
        }
        switch (action)
        {    
            case 0:
                dataset = new Point2D(price, volume, NativeBookEntryId);
                if (totalvol && volume > 0.0 && price > 0.0)
                    dataset.Y = volume / price;
                // Adds go through UpdateLevel with a 0.00001 tolerance, so a new price within
                // 0.000001 of an existing level overwrites that level.
                UpdateLevel(dataset, type, 0.00001);
                break;
            case 1:
                // A non-empty id selects a level by label; an empty id falls back to exact price
                // equality. Only the first match is touched, and nothing happens when there is no
                // match.
                if (NativeBookEntryId != string.Empty)
                {
                    for (x = 0; x < found.Count; x++)
                    {
                        if (found[x].Label == NativeBookEntryId)
                        {
                            found[x].Y = volume;
                            // This divides by the level's stored price, not by the price argument.
                            if (totalvol)
                                found[x].Y = volume/found[x].X;
                            break;
                        }
                    }
                }
                else
                {
                    for (x = 0; x < found.Count; x++)
                    {
                        if (found[x].X == price)
                        {
                            found[x].Y = volume;
                            if (totalvol)
                                found[x].Y = volume/found[x].X;
                            break;
                        }
                    }
                }
                break;
            // Deletes by label or by exact price, following the same rule as the change case. Only
            // the first match is removed.
            case 2:
                if (NativeBookEntryId != string.Empty)
                {
                    for (x = 0; x < found.Count; x++)
                    {
                        if (found[x].Label == NativeBookEntryId)
                        {
                            found.RemoveAt(x);
                            break;
                        }
                    }
                }
                else
                {
                    for (x = 0; x < found.Count; x++)
                    {
                        if (found[x].X == price)
                        {
                            found.RemoveAt(x);
                            break;
                        }
                    }
                }
                break;
            default:
                break;
        }
    }
	
    /// <summary>
    /// Removes every level whose volume is below 1e-10, including negative volumes. Setting i to -1
    /// makes the loop restart at index 0 after each removal, so entries that shift down are
    /// rechecked.
    /// </summary>
    public static void RemoveDust(List<Point2D> bk)
    {
        for (int i = 0; i < bk.Count; i++)
        {
            if (bk[i].Y < tiny)
            {
                bk.RemoveAt(i);
                i = -1;
            }
        }
    }
    /// <summary>
    /// Inserts at position i and rethrows any failure with the index in the message.
    /// </summary>
    private void NativeAdd(List<Point2D> bk, int i, Point2D m)
    {
        try
        {
            bk.Insert(i, m);
        }
        catch (Exception e3)
        {
            throw new Exception("Invalid Index " + i + " — " + e3.Message);
        }
    }

    /// <summary>
    /// Finds an existing level within AddTolerance/10 of the new price. If there is none, it finds
    /// the first level the new price beats (bids: at least as high; asks: at most as low). Close
    /// matches are overwritten, and otherwise the new level is inserted before that position.
    /// Example for bids with tolerance 1: an existing 100.0 and a new 100.4 do not match within
    /// 0.1, so 100.0 becomes the insert point. Their gap of 0.4 is within 0.5, so 100.0 takes the
    /// new volume and keeps its price.
    /// </summary>
    public void UpdateLevel(Point2D dataset, int type, double AddTolerance)
    {
        int perfectmatch = -1;
        try 
        {
            int matchKeep = -1;
            if (type == 0)
            {
                for (int x = 0; x < Bids.Count; x++)
                {
                    if (Math.Abs(Bids[x].X - dataset.X) <= AddTolerance / 10)
                    {
                        matchKeep = x;
                        break;
                    }
                }
            }
            if (type == 1)
            {
                for (int x = 0; x < Asks.Count; x++)
                {
                    if (Math.Abs(Asks[x].X - dataset.X) <= AddTolerance / 10)
                    {
                        matchKeep = x;
                        break;
                    }
                }
            }

            int HighAdd = -1;
            if (type == 0 && matchKeep == -1)
            {
                for (int x = 0; x < this.Bids.Count; x++)
                {
                    if (dataset.X >= this.Bids[x].X)
                    {
                        HighAdd = x;
                        break;
                    }
                }
            }
            if (type == 1 && matchKeep == -1)
            {
                for (int x = 0; x < this.Asks.Count; x++)
                {
                    if (dataset.X <= this.Asks[x].X)
                    {
                        HighAdd = x;
                        break;
                    }
                }
            }

            if (matchKeep > -1)
            {
                perfectmatch = matchKeep;
            }
            else if (HighAdd > -1)
            {
                perfectmatch = HighAdd;
            }

            // No match and no insert point means the new price ranks last, so it is appended.
            // Volumes of 0.00001 or less are not added.
            if (perfectmatch == -1)
            {
                if (type == 0 & dataset.Y > 0.00001)
                {
                    NativeAdd(Bids, this.Bids.Count, dataset);
                }
                else if (type == 1 & dataset.Y > 0.00001)
                {
                    NativeAdd(Asks, this.Asks.Count, dataset);
                }
                return;
            }
            // An updated volume below 0.00001 deletes the level, which lets a zero-volume add act
            // as a delete.
            if (type == 0 && Math.Abs(Bids[perfectmatch].X - dataset.X) <= AddTolerance / 2)
            {
                Bids[perfectmatch].Y = dataset.Y;
                if (Bids[perfectmatch].Y < 0.00001)
                {
                    Bids.RemoveAt(perfectmatch);
                }
            }
            else if (type == 0 && Math.Abs(Bids[perfectmatch].X - dataset.X) > AddTolerance / 2)
            {
                if (dataset.Y > 0.00001)
                    NativeAdd(Bids, perfectmatch, dataset);
            }
            else if (type == 1 && Math.Abs(Asks[perfectmatch].X - dataset.X) <= AddTolerance / 2)
            {
                Asks[perfectmatch].Y = dataset.Y;
                if (Asks[perfectmatch].Y < 0.00001)
                {
                    Asks.RemoveAt(perfectmatch);
                }
            }
            else if (type == 1 && Math.Abs(Asks[perfectmatch].X - dataset.X) > AddTolerance / 2)
            {
                if (dataset.Y > 0.00001) {
                    NativeAdd(Asks, perfectmatch, dataset);
				}
            }
        }
		catch (Exception e3)
		{
			throw new Exception("Invalid Index " + perfectmatch + " — " + e3.Message);
		}
    }
	
    /// <summary>
    /// Rebuilds tobook as at most trim buckets per side, each AddTolerance wide. It assumes asks
    /// ascend and bids descend. If either side here has fewer than trim levels, it returns with
    /// tobook untouched and changed false.
    /// </summary>
    public void DetectCross(OrderBook tobook, int trim, double AddTolerance, out bool changed)
    {
        changed = false;
        if (Asks.Count < trim)
            return;
        if (Bids.Count < trim)
            return;

        // tobook's old top prices are kept before clearing so the new tops can be compared with
        // them at the end.
        double betterbid = 0, betterask = 0;
        if (tobook.Bids.Count > 0)
            betterbid = tobook.Bids[0].X;
        if (tobook.Asks.Count > 0)
            betterask = tobook.Asks[0].X;
        tobook.Asks.Clear();
        tobook.Bids.Clear();
        double hold = 0;
        // The ask grid starts at the integer part of the best ask, and each pass sums the levels
        // up to the current target. Example with tolerance 1 and asks 100.2, 100.7, 101.5: target
        // 100 collects nothing, target 101 gives (101, 0.9 of summed volume from both levels), and
        // target 102 takes 101.5.
        double targetAsk = (int)Asks[0].X;
        int holdcount = 0;
        int x = 0;
        while (x < Asks.Count)
        {
            while (x < Asks.Count && Math.Abs(Asks[x].X) <= targetAsk)
            {
                hold += Asks[x].Y;
                x++;
            }
            // Empty buckets are skipped and do not count toward trim, but the target still moves
            // up.
            if (hold > 0.000000001)
            {
                tobook.Asks.Add(new Point2D(targetAsk, hold, string.Empty));
                holdcount += 1;
                if (holdcount > trim - 1)
                    break;
            }
            targetAsk += AddTolerance;
            hold = 0;
        }

        hold = 0;
        holdcount = 0;
        // Bids use the mirror grid: it starts at the ceiling of the best bid and steps down,
        // collecting levels at or above each target.
        double targetBid = Math.Ceiling(Bids[0].X);
        x = 0;
        while (x < Bids.Count)
        {
            while (x < Bids.Count && Math.Abs(Bids[x].X) >= targetBid)
            {
                hold += Bids[x].Y;
                x++;
            }
            if (hold > 0.000000001)
            {
                tobook.Bids.Add(new Point2D(targetBid, hold, string.Empty));
                holdcount += 1;
                if (holdcount > trim - 1)
                    break;
            }
            targetBid -= AddTolerance;
            hold = 0;
        }

        // Reports a change only when tobook had both tops before the call and either new top has
        // moved by more than 0.001.
        if (betterbid > 0.00001 && betterask > 0.00001)
        {
            if (Math.Abs(betterbid - tobook.Bids[0].X) > 0.001 || Math.Abs(betterask - tobook.Asks[0].X) > 0.001)
            {
                changed = true;
            }
        }
    }

    #region Names used by the clients
    // Bid side list.
    public List<Point2D> bids { get { return Bids; } }
    /// <summary>
    /// Every alias returns the same list object, so edits made through any of them change this
    /// book.
    /// </summary>
    public List<Point2D> BidOrders { get { return Bids; } }
    public List<Point2D> Bid_rows { get { return Bids; } }
    public List<Point2D> m_LevelTwoBids { get { return Bids; } }
    public List<Point2D> alBidsOffersList { get { return Bids; } }
    public List<Point2D> ListeningLevelsA { get { return Bids; } }
    public List<Point2D> alIndications2 { get { return Bids; } }
    // Ask side list.
    public List<Point2D> asks { get { return Asks; } }
    public List<Point2D> AskOrders { get { return Asks; } }
    public List<Point2D> Ask_rows { get { return Asks; } }
    public List<Point2D> m_LevelTwoAsks { get { return Asks; } }
    public List<Point2D> alOffersList { get { return Asks; } }
    public List<Point2D> ListeningLevelsB { get { return Asks; } }
    public List<Point2D> alIndications { get { return Asks; } }
    // Update counter.
    // BestBid.
    public void GetBestBid(out double p, out double v) { BestBid(out p, out v); }
    public void getTopBid(out double p, out double v) { BestBid(out p, out v); }
    // BestAsk.
    public void GetBestAsk(out double p, out double v) { BestAsk(out p, out v); }
    public void getTopAsk(out double p, out double v) { BestAsk(out p, out v); }
    // ApplyUpdate.
    public void AddBookLevel(int type, string id, double volume, double price, int action, bool totalvol = false) { ApplyUpdate(type, id, volume, price, action, totalvol); }
    public void ValueSet(int type, string id, double volume, double price, int action, bool totalvol = false) { ApplyUpdate(type, id, volume, price, action, totalvol); }
    public void bookChange(int type, string id, double volume, double price, int action, bool totalvol = false) { ApplyUpdate(type, id, volume, price, action, totalvol); }
    public void Aggregate(int type, string id, double volume, double price, int action, bool totalvol = false) { ApplyUpdate(type, id, volume, price, action, totalvol); }
    // UpdateLevel.
    public void Update(Point2D dataset, int type, double AddTolerance) { UpdateLevel(dataset, type, AddTolerance); }
    public void OrderbookUpdate(Point2D dataset, int type, double AddTolerance) { UpdateLevel(dataset, type, AddTolerance); }
    public void AddOrder(Point2D dataset, int type, double AddTolerance) { UpdateLevel(dataset, type, AddTolerance); }
    // FindLevel and DetectCross.
    public Point2D findLevel(string id, int type) { return FindLevel(id, type); }
    #endregion
}
#endregion

#region Stream
/// <summary>
/// Hands out ids that never repeat within the process: each id pairs a randomly drawn block number
/// (0..32767) with a randomly drawn slot in that block (0..32767). Once all 32768 blocks are
/// spent, the next call throws.
/// </summary>
internal static class IdGenerator
{
    private static readonly List<short> freeBlocks;
    private static List<short> freeSlots;
    private static int block;
    private static readonly Random random;
    static IdGenerator()
    {
        random = new Random();
        freeBlocks =
            new List<short>();
        freeSlots =
            new List<short>();
        for (int index = 0; index <= 32767; index++)
        {
            freeBlocks.Add((short)index);
        }
    }

    /// <summary>
    /// Ids come in blocks of 32768 slots, so 32768 × 32768 calls can be served before the
    /// exception.
    /// </summary>
    public static int NextId()
    {
        if (freeSlots.Count == 0)
        {
            if (freeBlocks.Count == 0)
            {
                throw new Exception("Out of aggregate counters! (1)");
            }
            // The drawn block is taken out of freeBlocks so it cannot come up again. freeSlots is
            // then refilled with all 32768 slot numbers for that block.
            int blockIndex = random.Next(freeBlocks.Count);
            block = freeBlocks[blockIndex];
            freeBlocks.RemoveAt(blockIndex);
            freeSlots =
                new List<short>();
            for (int index = 0; index <= 32767; index++)
            {
                freeSlots.Add((short)index);
            }
        }
        int slotIndex = random.Next(freeSlots.Count);
        short slot = freeSlots[slotIndex];
        freeSlots.RemoveAt(slotIndex);
        // This packs the pair into 0..2^30-1 with the block in the high bits. The byte reversal
        // after it is one-to-one, so ids stay unique. Example: block = 1, slot = 2 gives 32770
        // (0x00008002); its bytes 02 80 00 00 reversed read back as 0x02800000 = 41943040.
        int packed = slot + (block * 32768);
        byte[] bytes = BitConverter.GetBytes(packed);
        int id = BitConverter.ToInt32(bytes.Reverse().ToArray(), 0);
        return id;
    }
}
/// <summary>
/// A list of OHLCCandle that also carries a flag and an integer setting through get/set methods.
/// The attributes hide both fields from the debugger view.
/// </summary>
public sealed class CandleSeries2 : List<OHLCCandle>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool convertsize = false;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int candlesize = 0;

    public CandleSeries2()
    {
    }

    public bool GetFlag()
    {
        return convertsize;
    }
    public void SetFlag(bool value)
    {
        convertsize = value;
    }
    /// <summary>
    /// Returns the stored candlesize setting, not the number of candles; the number of candles is
    /// the inherited Count.
    /// </summary>
    public int GetCount()
    {
        return candlesize;
    }
    public void SetCount(int value)
    {
        candlesize = value;
    }
}
#endregion
