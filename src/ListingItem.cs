/*
 * Builds lists of six-field text records for a named category. LoadCategory compares the category
 * value against a series of keys. On a match it either fetches JSON through
 * Hashing.SendHttpRequest and maps each array element or object member onto a new ListingItem, or
 * adds a fixed set of names without any request. Each record starts from the constructor's
 * defaults, so any field a branch does not read keeps DefaultText. Results are appended to the
 * caller's list, and ToFields later flattens one record into a six-string row in a fixed column
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Jayrock.Json;
using Jayrock.Json.Conversion;

/// <summary>
/// One record with a flag and five text columns. Public fields are filled directly by LoadCategory
/// and read back in column order by ToFields.
/// </summary>
public sealed class ListingItem
{
    /// <summary>
    /// Set to false by the constructor. LoadCategory never changes it, so every loaded record
    /// carries false unless a caller sets it afterwards.
    /// </summary>
    public bool IsFlagged;
    /// <summary>
    /// The constructor does not assign this field, so it stays null until set. Every branch of
    /// LoadCategory assigns it before adding the record.
    /// </summary>
    public string Name;
    public string Value;
    public string Detail;
    public string Score;
    public string Comment;
    /// <summary>
    /// Puts DefaultText into the four optional text columns and clears the flag. Name is left null,
    /// so a record built here and never given a name yields null in column 1 of ToFields.
    /// </summary>
    public ListingItem()
    {
        IsFlagged = false;
        Value = DefaultText;
        Detail = DefaultText;
        Score = DefaultText;
        Comment = DefaultText;
    }
    /// <summary>
    /// Static field initializers run before any instance is constructed, so the constructor above
    /// already sees this value even though it is declared later. The field is writable, and
    /// changing it affects records created afterwards; existing records keep the text they already
    /// copied.
    /// </summary>
    public static string DefaultText = StringTable.ye(-473066320);
    /// <summary>
    /// Returns a new six-element array in a fixed order: flag, Name, Value, Detail, Score, Comment.
    /// Callers that show or store rows depend on this order, so adding a column means changing both
    /// the array size and every consumer.
    /// </summary>
    public string[] ToFields()
    {
        // The empty strings are placeholders only. Every slot is overwritten below, so the array
        // length of six is the part that matters.
        string[] fields = new string[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
        // bool.ToString yields "True" or "False", so column 0 always holds one of those two words.
        fields[0] = IsFlagged.ToString();
        // Name is copied as it stands and can be null if it was never assigned.
        fields[1] = Name;
        fields[2] = Value;
        fields[3] = Detail;
        fields[4] = Score;
        fields[5] = Comment;
        return fields;
    }
    /// <summary>
    /// Appends records for one category to items; it does not clear the list, so earlier contents
    /// are kept. Each branch is a separate if rather than else-if, so checking continues after a
    /// match. Only the early returns in three branches stop the method. An unknown category adds
    /// nothing. A failed request, a non-OK status or the sentinel body leaves the list unchanged
    /// for that request. If the JSON does not have the shape a branch expects, the casts and
    /// lookups throw and the exception reaches the caller.
    /// </summary>
    public static void LoadCategory(string category, List<ListingItem> items)
    {
        string body;
        // One option value is shared by every request in this method. It is passed in the same
        // argument position each time.
        string requestOption = StringTable.ye(-473043740);
        HttpStatusCode status;
        string error;
        string url;

        // First remote category. The response is an object holding an array of entries, and each
        // entry holds a nested array of filters.
        if (category == StringTable.ye(-473066334))
        {
            // The out parameters body, status and error are reused by every branch. Each branch
            // checks them right after its own call, before another request overwrites them. error
            // is never read here.
            Hashing.SendHttpRequest(StringTable.ye(-473066348), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            // A record list is built only when the status is 200 and the body differs from one
            // fixed sentinel text. Any other response adds nothing for this category.
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                // The cast requires the top-level JSON to be an object. A top-level array would
                // throw InvalidCastException here.
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473045385)];
                // Builds one record per array element. An empty array adds no records and raises
                // no error.
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473045383)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473066142)].ToString();
                    item.Comment = DefaultText;
                    // Value and Detail come from the filters rather than the entry. They stay at
                    // DefaultText when no filter carries the matching type field.
                    JsonArray filters = (JsonArray)entry[StringTable.ye(-473045398)];
                    for (int j = 0; j < filters.Length; j++)
                    {
                        JsonObject filter = (JsonObject)filters[j];
                        // Every filter is checked with no break, so when several filters match,
                        // the last one decides Value and Detail.
                        if (filter[StringTable.ye(-473045412)].ToString() == StringTable.ye(-473045427))
                        {
                            item.Value = filter[StringTable.ye(-473066145)].ToString();
                            item.Detail = filter[StringTable.ye(-473066176)].ToString();
                        }
                    }
                    items.Add(item);
                }
            }
        }
        // Same response shape and filter handling as the branch above. The only difference is that
        // Score is read from a different entry key.
        if (category == StringTable.ye(-473066187))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473046843), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473045385)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473045383)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473066198)].ToString();
                    item.Comment = DefaultText;
                    JsonArray filters = (JsonArray)entry[StringTable.ye(-473045398)];
                    for (int j = 0; j < filters.Length; j++)
                    {
                        JsonObject filter = (JsonObject)filters[j];
                        if (filter[StringTable.ye(-473045412)].ToString() == StringTable.ye(-473045427))
                        {
                            item.Value = filter[StringTable.ye(-473066145)].ToString();
                            item.Detail = filter[StringTable.ye(-473066176)].ToString();
                        }
                    }
                    items.Add(item);
                }
            }
        }
        // This category needs no request. It always adds the same 17 names, each with the same
        // fixed Score and DefaultText elsewhere.
        if (category == StringTable.ye(-473066233))
        {
            // Records are added in array order, so the order of this list is the order callers
            // see.
            string[] names = new string[] { StringTable.ye(-473066231), StringTable.ye(-473065989), StringTable.ye(-473066003), StringTable.ye(-473066017), StringTable.ye(-473066047), StringTable.ye(-473066061), StringTable.ye(-473066075), StringTable.ye(-473066089), StringTable.ye(-473066106), StringTable.ye(-473066103), StringTable.ye(-473066885), StringTable.ye(-473066899), StringTable.ye(-473066913), StringTable.ye(-473066943), StringTable.ye(-473066960), StringTable.ye(-473066973), StringTable.ye(-473066987) };
            for (int i = 0; i < names.Length; i++)
            {
                ListingItem item = new ListingItem();
                item.Name = names[i];
                item.Value = DefaultText;
                item.Detail = DefaultText;
                item.Score = StringTable.ye(-473046399);
                item.Comment = DefaultText;
                items.Add(item);
            }
        }
        // Here the response body is a bare JSON array, not an object that wraps one. The cast on
        // the next step depends on that.
        if (category == StringTable.ye(-473067001))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473066762), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    // ToUpper uses the current culture, so the same text can give a different
                    // upper-case Name under some cultures.
                    item.Name = entry[StringTable.ye(-473063173)].ToString().ToUpper();
                    item.Value = entry[StringTable.ye(-473066812)].ToString();
                    item.Detail = entry[StringTable.ye(-473066819)].ToString();
                    item.Score = entry[StringTable.ye(-473066862)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Detail comes from the entry. Score is not copied; it is derived from a numeric step
        // value as a count of decimal places.
        if (category == StringTable.ye(-473066868))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473049956), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473045383)].ToString();
                    item.Value = DefaultText;
                    item.Detail = entry[StringTable.ye(-473066639)].ToString();
                    // The tick size becomes a count of decimal places: a step of 0.001 gives Log10
                    // = -3, and Abs turns that into 3. A step of 0.00001 gives 5. A step of 1
                    // gives 0. A step of 0 gives infinity. double.Parse uses the invariant culture,
                    // so the entry's text is read with a dot as the decimal separator.
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473046900)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Reads Value and Score straight from each array entry. Detail and Comment keep
        // DefaultText.
        if (category == StringTable.ye(-473066641))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473066671), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473045383)].ToString();
                    item.Value = entry[StringTable.ye(-473066714)].ToString();
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473066731)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // This and many later branches set the two ServicePointManager properties before their
        // request. These are process-wide settings, so they stay in effect for every later request
        // in the process, including ones in branches that do not set them.
        if (category == StringTable.ye(-473066747))
        {
            // With Expect100Continue off, requests with a body are sent without first waiting for
            // a 100 Continue reply.
            ServicePointManager.Expect100Continue = false;
            // Allows TLS 1.0, 1.1 and 1.2 for later connections. It replaces whatever protocol set
            // was configured before.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Unlike the other requests, the sixth argument here is an empty string instead of the
            // shared constant used elsewhere.
            Hashing.SendHttpRequest(StringTable.ye(-473066508), string.Empty, null, requestOption, string.Empty, string.Empty, out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473066550)].ToString();
                    item.Value = entry[StringTable.ye(-473066565)].ToString();
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473066601)].ToString();
                    // This branch is one of the few that fills Comment from the response instead
                    // of leaving DefaultText.
                    item.Comment = entry[StringTable.ye(-473066610)].ToString();
                    items.Add(item);
                }
            }
        }
        // Entries here may lack the Value and Detail keys. The null checks below fall back to
        // DefaultText, while Name and Score are read without a check.
        if (category == StringTable.ye(-473067396))
        {
            url = StringTable.ye(-473067409);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473052299)].ToString();
                    // The check and the read use the same key, so a present key is looked up
                    // twice. An absent key leads to the else branch.
                    if (entry[StringTable.ye(-473066812)] != null)
                    {
                        item.Value = entry[StringTable.ye(-473066812)].ToString();
                    }
                    else
                    {
                        item.Value = DefaultText;
                    }
                    if (entry[StringTable.ye(-473066819)] != null)
                    {
                        item.Detail = entry[StringTable.ye(-473066819)].ToString();
                    }
                    else
                    {
                        item.Detail = DefaultText;
                    }
                    item.Score = entry[StringTable.ye(-473066862)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // The wrapped array sits under one key, and each entry carries a nested object from which
        // Value and Detail are read.
        if (category == StringTable.ye(-473067467))
        {
            url = StringTable.ye(-473067463);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473049105)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    // The nested object is cast without a null check. Only its inner keys are
                    // tested, so the entry must contain this object.
                    JsonObject limits = (JsonObject)entry[StringTable.ye(-473067509)];
                    item.Name = entry[StringTable.ye(-473052299)].ToString();
                    if (limits[StringTable.ye(-473067291)] != null)
                    {
                        item.Value = limits[StringTable.ye(-473067291)].ToString();
                    }
                    else
                    {
                        item.Value = DefaultText;
                    }
                    if (limits[StringTable.ye(-473067297)] != null)
                    {
                        item.Detail = limits[StringTable.ye(-473067297)].ToString();
                    }
                    else
                    {
                        item.Detail = DefaultText;
                    }
                    item.Score = entry[StringTable.ye(-473067319)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Uses the same URL and parsing as the branch above but keeps only the entry whose Name
        // equals one fixed value. Every other entry is built and then dropped without being added.
        if (category == StringTable.ye(-473067353))
        {
            url = StringTable.ye(-473067463);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473049105)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    JsonObject limits = (JsonObject)entry[StringTable.ye(-473067509)];
                    item.Name = entry[StringTable.ye(-473052299)].ToString();
                    // The comparison is exact and case-sensitive. If no entry matches, nothing is
                    // added; if several match, each is added.
                    if (item.Name == StringTable.ye(-473067364))
                    {
                        if (limits[StringTable.ye(-473067291)] != null)
                        {
                            item.Value = limits[StringTable.ye(-473067291)].ToString();
                        }
                        else
                        {
                            item.Value = DefaultText;
                        }
                        if (limits[StringTable.ye(-473067297)] != null)
                        {
                            item.Detail = limits[StringTable.ye(-473067297)].ToString();
                        }
                        else
                        {
                            item.Detail = DefaultText;
                        }
                        item.Score = entry[StringTable.ye(-473067319)].ToString();
                        item.Comment = DefaultText;
                        items.Add(item);
                    }
                }
            }
        }
        // Walks two levels of objects before reaching the array. Score is not read and stays at
        // DefaultText.
        if (category == StringTable.ye(-473043432))
        {
            url = StringTable.ye(-473067378);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonObject data = (JsonObject)root[StringTable.ye(-473046322)];
                JsonArray list = (JsonArray)data[StringTable.ye(-473067177)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    // Name joins two entry fields with a fixed separator text between them, so two
                    // records whose parts differ can still end up with the same joined Name.
                    item.Name = entry[StringTable.ye(-473067173)].ToString() + StringTable.ye(-473039635) + entry[StringTable.ye(-473067187)].ToString();
                    if (entry[StringTable.ye(-473067201)] != null)
                    {
                        item.Value = entry[StringTable.ye(-473067201)].ToString();
                    }
                    else
                    {
                        item.Value = DefaultText;
                    }
                    if (entry[StringTable.ye(-473067220)] != null)
                    {
                        item.Detail = entry[StringTable.ye(-473067220)].ToString();
                    }
                    else
                    {
                        item.Detail = DefaultText;
                    }
                    item.Score = DefaultText;
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // A bare array; only Name and Score are taken from each entry.
        if (category == StringTable.ye(-473067235))
        {
            url = StringTable.ye(-473067251);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473063173)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473066731)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Reads an object whose array sits under one key. If that key is absent, the whole method
        // returns at once.
        if (category == StringTable.ye(-473067042))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473067059), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                if (root[StringTable.ye(-473046322)] == null)
                {
                    // This return ends LoadCategory, not just this branch, so no later category
                    // check runs for this call.
                    return;
                }
                JsonArray list = (JsonArray)root[StringTable.ye(-473046322)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473045383)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473066862)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Entries are filtered, and the response carries a status field that is checked before any
        // record is built.
        if (category == StringTable.ye(-473067115))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473067124), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                // The method returns only when the status field is present and its text differs
                // from the expected value. A response without the field goes on to the array
                // below.
                if (root[StringTable.ye(-473049105)] != null && root[StringTable.ye(-473049105)].ToString() != StringTable.ye(-473045577))
                {
                    return;
                }
                JsonArray list = (JsonArray)root[StringTable.ye(-473067978)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    // Only entries whose state field equals one fixed text become records. The
                    // rest are skipped.
                    if (entry[StringTable.ye(-473067996)].ToString() == StringTable.ye(-473052274))
                    {
                        ListingItem item = new ListingItem();
                        item.Name = entry[StringTable.ye(-473045383)].ToString();
                        item.Value = entry[StringTable.ye(-473068012)].ToString();
                        item.Detail = DefaultText;
                        // Same decimal-place derivation as above. A step of 0.01 gives 2, and a
                        // value that double.Parse cannot read throws FormatException out of the
                        // method.
                        item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473046900)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                        item.Comment = entry[StringTable.ye(-473048767)].ToString();
                        items.Add(item);
                    }
                }
            }
        }
        // Array under a fixed key. Each entry is kept only when its boolean-like field parses as
        // true.
        if (category == StringTable.ye(-473043444))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473068029), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473049105)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    // bool.Parse ignores case and surrounding spaces, so "true" and "True" both
                    // pass. Any text other than true or false throws FormatException.
                    if (bool.Parse(entry[StringTable.ye(-473063840)].ToString()))
                    {
                        ListingItem item = new ListingItem();
                        item.Name = entry[StringTable.ye(-473067834)].ToString();
                        item.Value = entry[StringTable.ye(-473066714)].ToString();
                        item.Detail = DefaultText;
                        item.Score = entry[StringTable.ye(-473066198)].ToString();
                        item.Comment = entry[StringTable.ye(-473067853)].ToString();
                        items.Add(item);
                    }
                }
            }
        }
        // The response is an object keyed by name rather than an array. Each member name becomes
        // Name, and its value object supplies Value and Detail.
        if (category == StringTable.ye(-473067866))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473067859), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                // GetNamesArray lists the member names. Each name is then used to fetch the
                // matching member, which must itself be a JSON object for the cast.
                JsonArray keys = root.GetNamesArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    JsonObject entry = (JsonObject)root[keys[i].ToString()];
                    ListingItem item = new ListingItem();
                    item.Name = keys[i].ToString();
                    item.Value = entry[StringTable.ye(-473067650)].ToString();
                    item.Detail = entry[StringTable.ye(-473067667)].ToString();
                    item.Score = DefaultText;
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Comment comes from the entry, and Score is derived from a second numeric field that is
        // different from the one used in other branches.
        if (category == StringTable.ye(-473067688))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473067698), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473049105)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473052299)].ToString();
                    item.Value = entry[StringTable.ye(-473067732)].ToString();
                    item.Detail = DefaultText;
                    // The example in the tick-size comment applies here as well. A step of 10
                    // gives Log10 = 1, and Abs leaves 1, so powers of ten above one also map to
                    // positive counts.
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473067751)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = entry[StringTable.ye(-473048767)].ToString();
                    items.Add(item);
                }
            }
        }
        // Bare array. Name, Value and Detail come straight from each entry, and Score is the
        // derived count of decimal places.
        if (category == StringTable.ye(-473067534))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473067527), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473046447)].ToString();
                    item.Value = entry[StringTable.ye(-473067579)].ToString();
                    item.Detail = entry[StringTable.ye(-473067599)].ToString();
                    // A zero or negative step gives infinity or NaN from Log10. That result is
                    // formatted like any other number, so no exception is thrown.
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473067603)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Fixed list of 10 names with no request. Each uses the same constant Score that the
        // combination branch further down also uses.
        if (category == StringTable.ye(-473067641))
        {
            string[] names = new string[] { StringTable.ye(-473039426), StringTable.ye(-473039471), StringTable.ye(-473040154), StringTable.ye(-473049387), StringTable.ye(-473049142), StringTable.ye(-473067639), StringTable.ye(-473068421), StringTable.ye(-473068435), StringTable.ye(-473068449), StringTable.ye(-473068479) };
            for (int i = 0; i < names.Length; i++)
            {
                ListingItem item = new ListingItem();
                item.Name = names[i];
                item.Value = DefaultText;
                item.Detail = DefaultText;
                item.Score = StringTable.ye(-473046367);
                item.Comment = DefaultText;
                items.Add(item);
            }
        }
        // Only Name and the derived Score are filled; Value, Detail and Comment keep DefaultText.
        if (category == StringTable.ye(-473068493))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473068508), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473046447)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473046900)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Array under a fixed key. Name joins two entry fields directly, with no separator between
        // them.
        if (category == StringTable.ye(-473068299))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473059615), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473046322)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    // With no separator, the parts "AB"+"C" and "A"+"BC" give the same Name, so
                    // Name alone cannot recover its two parts.
                    item.Name = entry[StringTable.ye(-473068295)].ToString() + entry[StringTable.ye(-473068331)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473068338)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // This branch and the next parse their responses identically; only the request URL and the
        // category key differ.
        if (category == StringTable.ye(-473068360))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473068376), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473046322)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473061123)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473068178)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Same keys and derivation as the branch above, applied to the response from a different
        // URL.
        if (category == StringTable.ye(-473068193))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473068213), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473046322)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473061123)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473068178)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Makes two requests and builds every pairing of their results. For example, 3 base values
        // and 4 quote values give 12 records, with Name set to base, separator, then quote.
        if (category == StringTable.ye(-473068280))
        {
            JsonArray bases = null;
            JsonArray quotes = null;
            url = StringTable.ye(-473068063);
            // The result of the first request is kept in bases before the second request
            // overwrites body and status.
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                bases = (JsonArray)JsonConvert.Import(body);
            }
            // The second request reuses the same out variables. Its result goes into quotes and
            // does not depend on whether the first request succeeded.
            url = StringTable.ye(-473068142);
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                quotes = (JsonArray)JsonConvert.Import(body);
            }
            // Both lists must have loaded. If either request fails, no records are added, even
            // though the other list was fetched.
            if (bases != null && quotes != null)
            {
                for (int i = 0; i < bases.Length; i++)
                {
                    for (int j = 0; j < quotes.Length; j++)
                    {
                        ListingItem item = new ListingItem();
                        // The outer loop runs over bases, so records come out grouped by base
                        // value, and the quote values repeat in their own order within each group.
                        item.Name = bases[i].ToString() + StringTable.ye(-473045270) + quotes[j].ToString();
                        item.Value = DefaultText;
                        item.Detail = DefaultText;
                        item.Score = StringTable.ye(-473046367);
                        item.Comment = DefaultText;
                        items.Add(item);
                    }
                }
            }
        }
        // The response is an object whose data member is itself keyed by name. Each member name
        // becomes Name, and Score is read from the member's object.
        if (category == StringTable.ye(-473068987))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473069002), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonObject data = (JsonObject)root[StringTable.ye(-473049105)];
                JsonArray keys = data.GetNamesArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    JsonObject entry = (JsonObject)data[keys[i].ToString()];
                    ListingItem item = new ListingItem();
                    item.Name = keys[i].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473069049)].ToString();
                    // Any exception while reading Comment is ignored, so an entry without that key
                    // still produces a record, with Comment left at DefaultText.
                    try
                    {
                        item.Comment = entry[StringTable.ye(-473068813)].ToString();
                    }
                    catch (Exception)
                    {
                    }
                    items.Add(item);
                }
            }
        }
        // Detail comes from the same key used by the earlier branch at 138, and Score is derived
        // from a different step field.
        if (category == StringTable.ye(-473068828))
        {
            Hashing.SendHttpRequest(StringTable.ye(-473068848), string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473046322)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473045383)].ToString();
                    item.Value = DefaultText;
                    item.Detail = entry[StringTable.ye(-473066639)].ToString();
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473068907)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Bare array. Value and Score come from the entry, with Score derived as a count of
        // decimal places.
        if (category == StringTable.ye(-473068918))
        {
            url = StringTable.ye(-473068675);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473068728)].ToString();
                    item.Value = entry[StringTable.ye(-473068764)].ToString();
                    item.Detail = DefaultText;
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473068777)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Same URL pattern and keys as the branch above, but Value is left at DefaultText.
        if (category == StringTable.ye(-473068793))
        {
            url = StringTable.ye(-473068554);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonArray list = (JsonArray)JsonConvert.Import(body);
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473068728)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473068777)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // Requests two URLs in turn and parses both responses the same way. Records from both are
        // appended, and a failure of the first does not stop the second.
        if (category == StringTable.ye(-473068603))
        {
            url = StringTable.ye(-473068618);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473046322)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473069451)].ToString();
                    item.Value = entry[StringTable.ye(-473069466)].ToString();
                    item.Detail = DefaultText;
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473069462)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = entry[StringTable.ye(-473069473)].ToString();
                    items.Add(item);
                }
            }
            // The second request reuses the out variables. Its block declares new locals with the
            // same names, which is allowed because the earlier ones were scoped to the closed
            // block above.
            url = StringTable.ye(-473069499);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray list = (JsonArray)root[StringTable.ye(-473046322)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473069451)].ToString();
                    item.Value = entry[StringTable.ye(-473069466)].ToString();
                    item.Detail = DefaultText;
                    item.Score = Math.Abs(Math.Log10(double.Parse(entry[StringTable.ye(-473069462)].ToString(), CultureInfo.InvariantCulture))).ToString(StringTable.ye(-473052736));
                    item.Comment = entry[StringTable.ye(-473069473)].ToString();
                    items.Add(item);
                }
            }
        }
        // Object keyed by name. Only Comment is taken from each member, while Value, Detail and
        // Score keep DefaultText.
        if (category == StringTable.ye(-473069568))
        {
            url = StringTable.ye(-473069325);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                JsonArray keys = root.GetNamesArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    JsonObject entry = (JsonObject)root[keys[i].ToString()];
                    ListingItem item = new ListingItem();
                    item.Name = keys[i].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    item.Score = DefaultText;
                    // Each member's value must be a JSON object that contains this key.
                    item.Comment = entry[StringTable.ye(-473046447)].ToString();
                    items.Add(item);
                }
            }
        }
        // Fixed list of five names with no request. Score uses the same constant as the 17-name
        // list above.
        if (category == StringTable.ye(-473069366))
        {
            string[] names = new string[] { StringTable.ye(-473069391), StringTable.ye(-473069406), StringTable.ye(-473069417), StringTable.ye(-473069416), StringTable.ye(-473069427) };
            for (int i = 0; i < names.Length; i++)
            {
                ListingItem item = new ListingItem();
                item.Name = names[i];
                item.Value = DefaultText;
                item.Detail = DefaultText;
                item.Score = StringTable.ye(-473046399);
                item.Comment = DefaultText;
                items.Add(item);
            }
        }
        // The response must carry a boolean success flag. The method returns when that flag is
        // false.
        if (category == StringTable.ye(-473069186))
        {
            url = StringTable.ye(-473069203);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                // The direct cast to bool requires the flag to be present as a JSON boolean. A
                // string such as "true" would not pass the cast.
                if (!(bool)root[StringTable.ye(-473045577)])
                {
                    return;
                }
                JsonArray list = (JsonArray)root[StringTable.ye(-473049105)];
                for (int i = 0; i < list.Length; i++)
                {
                    JsonObject entry = (JsonObject)list[i];
                    ListingItem item = new ListingItem();
                    item.Name = entry[StringTable.ye(-473047970)].ToString();
                    item.Value = DefaultText;
                    item.Detail = DefaultText;
                    // Score is a fixed text for every record in this category rather than a value
                    // read from the response.
                    item.Score = StringTable.ye(-473069266);
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
        // The named entries sit under one key of the root object. Each member name becomes Name,
        // and Value and Score are read from the member's object.
        if (category == StringTable.ye(-473069290))
        {
            url = StringTable.ye(-473069286);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Hashing.SendHttpRequest(url, string.Empty, null, requestOption, string.Empty, StringTable.ye(-473042057), out body, out status, out error, string.Empty);
            if (status == HttpStatusCode.OK && body != StringTable.ye(-473043796))
            {
                JsonObject root = (JsonObject)JsonConvert.Import(body);
                // The cast needs this member to be a JSON object. Its member names drive the loop
                // below, one record per name.
                JsonObject data = (JsonObject)root[StringTable.ye(-473067177)];
                JsonArray keys = data.GetNamesArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    JsonObject entry = (JsonObject)data[keys[i].ToString()];
                    ListingItem item = new ListingItem();
                    item.Name = keys[i].ToString();
                    item.Value = entry[StringTable.ye(-473069063)].ToString();
                    item.Detail = DefaultText;
                    item.Score = entry[StringTable.ye(-473069098)].ToString();
                    item.Comment = DefaultText;
                    items.Add(item);
                }
            }
        }
    }
}
