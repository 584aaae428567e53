/*
 * Holds one trade order as a mutable record of private fields behind plain get/set properties,
 * plus a few public fields. It can copy another order, save itself to a subkey of the current
 * user's registry hive and load it back, and render itself as display text, string rows or a
 * delimited line. SaveToRegistry and LoadFromRegistry must use the same value names, so a field
 * added to one has to be added to the other. The arithmetic helpers measure prices against
 * FillPrice and flip the sign for SELL orders. RoundToTickClamped is static and uses no order
 * state.
 */
using System;
using Microsoft.Win32;


public sealed class Order
{
private string symbol = string.Empty;
private string account = string.Empty;
private string venue = string.Empty;
private double quantity = 0.0;
private double requestedPrice = 0.0;
private double fillPrice = 0.0;
private double limitPrice = 0.0;
private double stopPrice = 0.0;
private double commission = 0.0;
private FXCommonObjects.ordSide side = FXCommonObjects.ordSide.BUY;
private FXCommonObjects.ordType orderType = FXCommonObjects.ordType.MARKET;
private FXCommonObjects.ordTimeInForce timeInForce = FXCommonObjects.ordTimeInForce.DAY;
private string note = string.Empty;
private int number = 0;
/// <summary>
/// The constructor overwrites this initial value, so a new order's timestamp starts 20 hours before
/// construction.
/// </summary>
private DateTime timestamp = DateTime.Now;
private FXCommonObjects.ordStatus status = FXCommonObjects.ordStatus.PENDING;
private string exchangeRef = string.Empty;
private int multiplier = 0;
private string comment = string.Empty;
private int rank = 0;
private bool isReported = false;
private bool isPending = false;
private double margin = 0.0;
private double swap = 0.0;
private int attempts = 0;
private double balance = 0.0;
private bool isClosed = false;
private bool isHedged = false;
private string group = string.Empty;
private double spread = 0.0;
private string route = string.Empty;
private string destination = string.Empty;
private double riskAmount = 0.0;
private DateTime expiryTime = DateTime.Now;
private double exitPrice = 0.0;
private string strategy = string.Empty;
private string remarks = string.Empty;
private bool isSimulated = false;

/// <summary>
/// These public fields have no property wrappers and are not copied by the copy constructor; only
/// MaxAdverse and MaxFavorable take part in the registry round trip.
/// </summary>
public int Handle = 0;
public bool IsActive = false;
public int Generation = 0;
public object SyncLock = new object();
public double MaxAdverse = 0;
public double MaxFavorable = 0;
public double Low = 0;
public double High = 0;
public DateTime SavedAt = DateTime.Now;
private int priority = 0;
private int retries = 0;
private int version = 0;
private int revision = 0;



/// <summary>
/// Sets the defaults a fresh order relies on: PENDING status, not reported, not pending, not
/// hedged, empty routing strings, and a zero multiplier.
/// </summary>
public Order()
{
// Back-dates the order by 20 hours from the current local time, replacing the field initializer's
// DateTime.Now.
this.Timestamp = DateTime.Now.AddHours(-20);
this.Status = FXCommonObjects.ordStatus.PENDING;
Rank = 0;
this.IsReported = false;
IsPending = false;
Margin = 0.0;
Group = string.Empty;
IsHedged = false;
Multiplier = 0;
Comment = string.Empty;
Route = string.Empty;
Destination = string.Empty;
}

/// <summary>
/// Copies only the listed properties from other. Number, Swap, Attempts, Balance, IsPending,
/// IsReported, Strategy, Remarks, IsSimulated, Priority, Retries, Version, Revision and all public
/// fields keep their initializer values. other must not be null.
/// </summary>
public Order(Order other)
{
this.Symbol = other.Symbol;
Account = other.Account;
Venue = other.Venue;
this.Quantity = other.Quantity;
RequestedPrice = other.RequestedPrice;
FillPrice = other.FillPrice;
LimitPrice = other.LimitPrice;
StopPrice = other.StopPrice;
Commission = other.Commission;
this.Side = other.Side;
this.OrderType = other.OrderType;
this.TimeInForce = other.TimeInForce;
Note = other.Note;
this.Timestamp = other.Timestamp;
this.Status = other.Status;
ExchangeRef = other.ExchangeRef;
Group = other.Group;
IsClosed = other.IsClosed;
// The copy always starts unhedged, whatever other.IsHedged holds.
IsHedged = false;
Multiplier = other.Multiplier;
Comment = other.Comment;
Spread = other.Spread;
Rank = other.Rank;
Route = other.Route;
Destination = other.Destination;

RiskAmount = other.RiskAmount;
ExpiryTime = other.ExpiryTime;
ExitPrice = other.ExitPrice;
Margin = other.Margin;
}

public string Symbol
{
get { return this.symbol; }
set { this.symbol = value; }
}

public string Account
{
get { return this.account; }
set { this.account = value; }
}

public string Venue
{
get { return this.venue; }
set { this.venue = value; }
}

public double Quantity
{
get { return this.quantity; }
set { this.quantity = value; }
}


public double RequestedPrice
{
get { return this.requestedPrice; }
set { this.requestedPrice = value; }
}

public double FillPrice
{
get { return this.fillPrice; }
set { this.fillPrice = value; }
}

public double LimitPrice
{
get { return this.limitPrice; }
set { this.limitPrice = value; }
}

public double StopPrice
{
get { return this.stopPrice; }
set { this.stopPrice = value; }
}

public double Commission
{
get { return this.commission; }
set { this.commission = value; }
}

public FXCommonObjects.ordSide Side
{
get { return this.side; }
set { this.side = value; }
}

public FXCommonObjects.ordType OrderType
{
get { return this.orderType; }
set { this.orderType = value; }
}

public FXCommonObjects.ordTimeInForce TimeInForce
{
get { return this.timeInForce; }
set { this.timeInForce = value; }
}

public string Note
{
get { return this.note; }
set { this.note = value; }
}

public int Number
{
get { return this.number; }
set { this.number = value; }
}

public DateTime Timestamp
{
get { return this.timestamp; }
set { this.timestamp = value; }
}

public FXCommonObjects.ordStatus Status
{
get { return this.status; }
set { this.status = value; }
}

public string ExchangeRef
{
get { return this.exchangeRef; }
set { this.exchangeRef = value; }
}

public int Multiplier
{
get { return this.multiplier; }
set { this.multiplier = value; }
}

public string Comment
{
get { return this.comment; }
set { this.comment = value; }
}

public int Rank
{
get { return this.rank; }
set { this.rank = value; }
}

public bool IsReported
{
get { return this.isReported; }
set { this.isReported = value; }
}

public bool IsPending
{
get { return this.isPending; }
set { this.isPending = value; }
}

public double Margin
{
get { return this.margin; }
set { this.margin = value; }
}

public double Swap
{
get { return this.swap; }
set { this.swap = value; }
}

public int Attempts
{
get { return this.attempts; }
set { this.attempts = value; }
}

public double Balance
{
get { return this.balance; }
set { this.balance = value; }
}

public bool IsClosed
{
get { return this.isClosed; }
set { this.isClosed = value; }
}

public bool IsHedged
{
get { return this.isHedged; }
set { this.isHedged = value; }
}

public string Group
{
get { return this.group; }
set { this.group = value; }
}

public double Spread
{
get { return this.spread; }
set { this.spread = value; }
}

public string Route
{
get { return this.route; }
set { this.route = value; }
}

public string Destination
{
get { return this.destination; }
set { this.destination = value; }
}

public double RiskAmount
{
get { return this.riskAmount; }
set { this.riskAmount = value; }
}

public DateTime ExpiryTime
{
get { return this.expiryTime; }
set { this.expiryTime = value; }
}

public double ExitPrice
{
get { return this.exitPrice; }
set { this.exitPrice = value; }
}

public string Strategy
{
get { return this.strategy; }
set { this.strategy = value; }
}

public string Remarks
{
get { return this.remarks; }
set { this.remarks = value; }
}

public bool IsSimulated
{
get { return this.isSimulated; }
set { this.isSimulated = value; }
}

public int Priority
{
get { return this.priority; }
set { this.priority = value; }
}

public int Retries
{
get { return this.retries; }
set { this.retries = value; }
}

public int Version
{
get { return this.version; }
set { this.version = value; }
}

public int Revision
{
get { return this.revision; }
set { this.revision = value; }
}

/// <summary>
/// Returns the price difference per unit, not a money amount, and the sign depends on Side. For
/// example, a BUY with fill 1.1000 and exit 1.1050 gives 0.0050, while a SELL with the same prices
/// gives -0.0050.
/// </summary>
public double Profit()
{
double result;
if (this.Side == FXCommonObjects.ordSide.BUY)
{
result = this.ExitPrice - this.FillPrice;
}
else
{
result = this.FillPrice - this.ExitPrice;
}
return result;
}

/// <summary>
/// Writes the order into HKEY_CURRENT_USER under keyPath, one named value per property.
/// LoadFromRegistry reads back exactly these names.
/// </summary>
public void SaveToRegistry(string keyPath)
{
RegistryKey registryKey = Registry.CurrentUser;
// CreateSubKey opens the key if it exists and creates it otherwise, so saving over an existing
// path overwrites values with matching names.
RegistryKey registryKey2 = registryKey.CreateSubKey(keyPath);
registryKey2.SetValue("porOuid", this.Symbol);
registryKey2.SetValue("por_UseId", this.Account);
registryKey2.SetValue("por_SymbolId", this.Venue);
// Quantity is passed as a raw double, while the prices below are first turned into fixed-point
// text (F10 for prices, F6 for commission and margin). All of them end up as text that
// LoadFromRegistry parses with double.Parse under the current culture.
registryKey2.SetValue("cojPrice", this.Quantity);
registryKey2.SetValue("cojolnPrice", this.RequestedPrice.ToString("F10"));
registryKey2.SetValue("cojolxPrice", this.FillPrice.ToString("F10"));
registryKey2.SetValue("cojaIphPrc", this.LimitPrice.ToString("F10"));
registryKey2.SetValue("cojtwdPrc", this.StopPrice.ToString("F10"));
registryKey2.SetValue("cojdPrice", this.Commission.ToString("F6"));
// Enum values are handed over as objects. Enum.Parse on load accepts either the member name or its
// numeric text.
registryKey2.SetValue("pojcOdSide", this.Side);
registryKey2.SetValue("por_Typ", this.OrderType);
registryKey2.SetValue("por_TIF", this.TimeInForce);
registryKey2.SetValue("pojofeiqe", this.Note);
registryKey2.SetValue("cojqx", this.Number);
registryKey2.SetValue("pojtertc", this.Timestamp);
registryKey2.SetValue("cojaotus", this.Status);
registryKey2.SetValue("chjosno", this.ExchangeRef);
// Comment and Destination are written only when non-null. A null leaves any value from an earlier
// save under that name in place, and that value is what a later load will read.
if (this.Comment != null)
{
registryKey2.SetValue("culxooxc", this.Comment);
}
if (this.Destination != null)
{
registryKey2.SetValue("puojoscsd", this.Destination);
}
registryKey2.SetValue("pjoasidOfCloedxz", this.IsReported);
registryKey2.SetValue("cjolPnl", this.Margin.ToString("F6"));
registryKey2.SetValue("cokCnTe", this.ExpiryTime);
registryKey2.SetValue("cokxPice", this.ExitPrice.ToString("F10"));
registryKey2.SetValue("cokcozd", this.Strategy);
registryKey2.SetValue("cjCloeIvePric", this.RiskAmount.ToString("F10"));
registryKey2.SetValue("cookpasOloe_reeKTT", this.MaxAdverse.ToString("F10"));
registryKey2.SetValue("c_OksCramLcoj", this.MaxFavorable.ToString("F10"));
registryKey2.SetValue("cooCxcLpPTpojUonk", this.Priority);
registryKey2.SetValue("cook_Cxc_LPTt", this.Retries);
registryKey2.SetValue("cookCxc_LpPpojIocCoix", this.Version);
registryKey2.SetValue("cookaCncRLoerojpCT", this.Revision);
registryKey2.SetValue("cookpasSrTgce", this.Remarks);
}

/// <summary>
/// Rebuilds the order from the values SaveToRegistry wrote under keyPath. Any missing value falls
/// back to the default given to GetValue, and text is parsed with the current culture, so loading
/// should run under the same culture as saving.
/// </summary>
public void LoadFromRegistry(string keyPath)
{
RegistryKey registryKey = Registry.CurrentUser;
// Uses CreateSubKey rather than OpenSubKey, so loading from a path that does not exist creates an
// empty key and every property takes its fallback default.
RegistryKey registryKey2 = registryKey.CreateSubKey(keyPath);
this.Symbol = registryKey2.GetValue("porOuid", string.Empty).ToString();
this.Account = registryKey2.GetValue("por_UseId", string.Empty).ToString();
this.Venue = registryKey2.GetValue("por_SymbolId", string.Empty).ToString();
// The default 0.0 becomes "0" through ToString, which double.Parse and int.Parse both accept, so
// absent numeric values load as zero.
this.Quantity = double.Parse(registryKey2.GetValue("cojPrice", 0.0).ToString());
this.RequestedPrice = double.Parse(registryKey2.GetValue("cojolnPrice", 0.0).ToString());
this.FillPrice = double.Parse(registryKey2.GetValue("cojolxPrice", 0.0).ToString());
this.LimitPrice = double.Parse(registryKey2.GetValue("cojaIphPrc", 0.0).ToString());
this.StopPrice = double.Parse(registryKey2.GetValue("cojtwdPrc", 0.0).ToString());
this.Commission = double.Parse(registryKey2.GetValue("cojdPrice", 0.0).ToString());
// The fallbacks here differ from the field initializers: a missing type loads as LIMIT (not
// MARKET), a missing time in force as FOK (not DAY), and a missing status as FILLED (not PENDING).
this.Side = (FXCommonObjects.ordSide)Enum.Parse(typeof(FXCommonObjects.ordSide), registryKey2.GetValue("pojcOdSide", "BUY").ToString());
this.OrderType = (FXCommonObjects.ordType)Enum.Parse(typeof(FXCommonObjects.ordType), registryKey2.GetValue("por_Typ", "LIMIT").ToString());
this.TimeInForce = (FXCommonObjects.ordTimeInForce)Enum.Parse(typeof(FXCommonObjects.ordTimeInForce), registryKey2.GetValue("por_TIF", FXCommonObjects.ordTimeInForce.FOK).ToString());
this.Note = registryKey2.GetValue("pojofeiqe", string.Empty).ToString();
this.Number = int.Parse(registryKey2.GetValue("cojqx", 0.0).ToString());
// Timestamp and ExpiryTime round-trip through DateTime.ToString and DateTime.Parse. A missing
// value becomes the current local time.
this.Timestamp = DateTime.Parse(registryKey2.GetValue("pojtertc", DateTime.Now).ToString());
this.Status = (FXCommonObjects.ordStatus)Enum.Parse(typeof(FXCommonObjects.ordStatus), registryKey2.GetValue("cojaotus", FXCommonObjects.ordStatus.FILLED).ToString());
this.ExchangeRef = registryKey2.GetValue("chjosno", string.Empty).ToString();
this.Comment = registryKey2.GetValue("culxooxc", string.Empty).ToString();
this.Destination = registryKey2.GetValue("puojoscsd", string.Empty).ToString();
this.IsReported = bool.Parse(registryKey2.GetValue("pjoasidOfCloedxz", false).ToString());
this.Margin = double.Parse(registryKey2.GetValue("cjolPnl", 0.0).ToString());
this.ExpiryTime = DateTime.Parse(registryKey2.GetValue("cokCnTe", DateTime.Now).ToString());
this.ExitPrice = double.Parse(registryKey2.GetValue("cokxPice", 0.0).ToString());
this.Strategy = registryKey2.GetValue("cokcozd", string.Empty).ToString();
this.RiskAmount = double.Parse(registryKey2.GetValue("cjCloeIvePric", 0.0).ToString());
this.MaxAdverse = double.Parse(registryKey2.GetValue("cookpasOloe_reeKTT", 0.0).ToString());
this.MaxFavorable = double.Parse(registryKey2.GetValue("c_OksCramLcoj", 0.0).ToString());
this.Priority = int.Parse(registryKey2.GetValue("cooCxcLpPTpojUonk", 0.0).ToString());
this.Retries = int.Parse(registryKey2.GetValue("cook_Cxc_LPTt", 0.0).ToString());
this.Version = int.Parse(registryKey2.GetValue("cookCxc_LpPpojIocCoix", 0.0).ToString());
this.Revision = int.Parse(registryKey2.GetValue("cookaCncRLoerojpCT", 0.0).ToString());
this.Remarks = registryKey2.GetValue("cookpasSrTgce", string.Empty).ToString();
}

/// <summary>
/// Builds a multi-line description: a dashed separator, then symbol and account (each only when not
/// empty), then the side, the order type, the quantity to 10 decimals, the venue, and one price
/// chosen by order type.
/// </summary>
public override string ToString()
{
string text = "-------------------------------------------------\n";
if (this.Symbol != string.Empty)
{
text = text + "puxWpie:" + this.Symbol;
}
if (this.Account != string.Empty)
{
text = text + "cdfjkjg:" + this.Account;
}
if (this.Side == FXCommonObjects.ordSide.BUY)
{
text += "pkfoixcp:BUY\n";
}
else
{
text += "pkfoixcp:SELL\n";
}
text = text + this.OrderType.ToString() + "\n";
string str = text;
double num = this.Quantity;
text = str + num.ToString("F10");
text = text + "\n" + this.Venue + "\n";
double num2;
// Picks the price to show. LIMIT shows LimitPrice and STOP shows StopPrice, while any other
// non-MARKET type appends no price at all.
if (this.OrderType != FXCommonObjects.ordType.MARKET)
{
if (this.OrderType != FXCommonObjects.ordType.LIMIT)
{
if (this.OrderType == FXCommonObjects.ordType.STOP)
{
string str2 = text;
num2 = this.StopPrice;
text = str2 + num2.ToString("F10");
}
}
else
{
string str3 = text;
num2 = this.LimitPrice;
text = str3 + num2.ToString("F10");
}
}
else
{
// A MARKET order shows FillPrice once it is FILLED or PARTIALY_FILLED, or when Swap is positive.
// Otherwise it shows RequestedPrice, since no fill has happened.
if (this.Status == FXCommonObjects.ordStatus.FILLED || this.Status == FXCommonObjects.ordStatus.PARTIALY_FILLED || this.Swap > 0.0)
{
string str4 = text;
num2 = this.FillPrice;
text = str4 + num2.ToString("F10");
}
else
{
string str5 = text;
num2 = this.RequestedPrice;
text = str5 + num2.ToString("F10");
}
}
return text;
}

/// <summary>
/// Produces a 13-cell row. Cells 0–11 are filled from the order and cell 12 keeps the fixed table
/// string set below. Side is reduced to the text BUY or SELL.
/// </summary>
public string[] ToExportRow()
{
string[] array = new string[0];
string text = "BUY";
if (this.Side == FXCommonObjects.ordSide.SELL)
{
text = "SELL";
}
// Every cell is pre-filled so the array always has 13 entries; the assignments below overwrite all
// but the last.
array = new string[]
{
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
StringTable.ye(-473084042)
};
// Calling ToString on Group and Account requires both to be non-null, as the constructors leave
// them.
array[0] = this.Group.ToString();
array[1] = this.Destination;
array[2] = this.Account.ToString();
array[3] = this.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
array[4] = this.OrderType.ToString();
array[5] = text;
array[6] = this.Quantity.ToString("F6");
array[7] = this.Venue;
// Prices are cut to two decimals here, while Quantity and RiskAmount keep six.
array[8] = this.FillPrice.ToString("F2");
array[9] = this.StopPrice.ToString("F2");
array[10] = this.LimitPrice.ToString("F2");
array[11] = this.RiskAmount.ToString("F6");
return array;
}

/// <summary>
/// Fills all 13 cells. Strategy and the expiry/exit pair take the places the export row uses for
/// stop and limit prices.
/// </summary>
public string[] ToSummaryRow()
{
string[] array = new string[0];
string text = "BUY";
if (this.Side == FXCommonObjects.ordSide.SELL)
{
text = "SELL";
}
array = new string[]
{
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty
};
array[0] = this.Group.ToString();
array[1] = this.Destination;
array[2] = this.Account.ToString();
array[3] = this.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
array[4] = this.OrderType.ToString();
array[5] = text;
array[6] = this.Quantity.ToString("F6");
array[7] = this.Venue;
array[8] = this.FillPrice.ToString("F2");
array[9] = this.Strategy;
array[10] = this.ExpiryTime.ToString("yyyy-MM-dd HH:mm:ss");
array[11] = this.ExitPrice.ToString("F2");
array[12] = this.RiskAmount.ToString("F6");
return array;
}

/// <summary>
/// Builds a 9-cell row that shows Symbol instead of Account and RequestedPrice instead of
/// FillPrice.
/// </summary>
public string[] ToShortRow()
{
string[] array = new string[0];
string text = "BUY";
if (this.Side == FXCommonObjects.ordSide.SELL)
{
text = "SELL";
}
array = new string[]
{
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty,
string.Empty
};
array[0] = this.Group.ToString();
array[1] = this.Destination;
array[2] = this.Symbol.ToString();
array[3] = this.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
array[4] = this.OrderType.ToString();
array[5] = text;
array[6] = this.Quantity.ToString("F6");
array[7] = this.Venue;
// Shows the requested price rather than a fill, so the row is meaningful before execution.
array[8] = this.RequestedPrice.ToString("F2");
return array;
}

/// <summary>
/// Joins ten fields in a fixed order, writing separator after each one, including the last, so the
/// result always ends with separator. An empty separator simply runs the fields together.
/// </summary>
public string ToDelimited(string separator)
{
string text = "BUY";
if (this.Side == FXCommonObjects.ordSide.SELL)
{
text = "SELL";
}
string text2 = string.Empty;
text2 = text2 + this.Account.ToString() + separator;
text2 = text2 + this.Timestamp.ToString("yyyy-MM-dd HH:mm:ss") + separator;
text2 = text2 + this.OrderType.ToString() + separator;
text2 = text2 + text + separator;
string str = text2;
double num = this.Quantity;
text2 = str + num.ToString("F6") + separator;
text2 = text2 + this.Venue + separator;
string str2 = text2;
num = this.FillPrice;
text2 = str2 + num.ToString("F2") + separator;
text2 = text2 + this.ExpiryTime.ToString("yyyy-MM-dd HH:mm:ss") + separator;
string str3 = text2;
num = this.ExitPrice;
text2 = str3 + num.ToString("F2") + separator;
string str4 = text2;
num = this.RiskAmount;
text2 = str4 + num.ToString("F6") + separator;
// For example, with separator ";" the result has the form
// Account;Timestamp;Type;Side;Qty;Venue;Fill;Expiry;Exit;Risk; with a trailing semicolon.
return text2;
}

/// <summary>
/// Counts how many whole steps the fill sits from price, signed so a positive result means the
/// price has moved in the order's favour. A price within 0.00001 of zero returns 0.
/// </summary>
public int CountGridSteps(double price, double step)
{
int result = 0;
try
{
if (Math.Abs(price) > 0.00001)
{
// The cast to int truncates toward zero. For example, fill 100, price 96.5 and step 1 give 3.5,
// which becomes 3.
result = (int)((this.FillPrice - price) / step);
if (this.Side == FXCommonObjects.ordSide.SELL)
{
// For SELL the sign flips, so the same inputs give -3.
result = -result;
}
}
}
catch (Exception)
{
result = 0;
}
return result;
}

/// <summary>
/// Returns the fill's distance from price as a percentage of price, signed like CountGridSteps. For
/// example, a BUY with fill 102 and price 100 gives (2/100)*100 = 2.0, and a SELL gives -2.0.
/// </summary>
public double PercentFromPrice(double price)
{
double num = 0.0;
try
{
// The near-zero guard keeps price from being used as a divisor when it is zero or tiny; the result
// is then 0.
if (Math.Abs(price) > 0.00001)
{
num = (this.FillPrice - price) / price;
if (this.Side == FXCommonObjects.ordSide.SELL)
{
num = -num;
}
}
}
catch (Exception)
{
num = 0.0;
}
return num * 100.0;
}

/// <summary>
/// Measures how many units lie between the fill and a target level: upper for BUY, lower for SELL.
/// For example, a BUY with fill 100, upper 106 and unit 2 gives 3.
/// </summary>
public double RiskMultiple(double upper, double lower, double unit)
{
double num = 0.0;
if (this.Side == FXCommonObjects.ordSide.BUY)
{
num = (upper - this.FillPrice) / unit;
}
else
{
num = (this.FillPrice - lower) / unit;
}
// Taking the absolute value makes the result non-negative even when the level sits on the wrong
// side of the fill. For example, a SELL with fill 100, lower 106 and unit 2 returns 3, not -3.
return Math.Abs(num);
}

/// <summary>
/// Snaps value to the nearest multiple of tick, then limits it to the range [min, max].
/// </summary>
public static double RoundToTickClamped(double value, double tick, double min, double max)
{
// Math.Round uses round-half-to-even by default, so exactly 2.5 ticks rounds to 2. For example,
// 1.23456 with tick 0.01 gives Math.Round(123.456) = 123, which becomes 1.23.
value = Math.Round(value / tick) * tick;
// min is applied before max, so if min exceeds max the result is max. Continuing the example, a
// min of 1.25 raises 1.23 to 1.25.
if (value < min)
{
value = min;
}
if (value > max)
{
value = max;
}
return value;
}
}
