/*
 * Helpers that copy a dictionary into a name/value collection and read the current Unix time in
 * milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

public static class Utilities2
{
    /// <summary>
    /// Converts a dictionary to NameValueCollection
    /// </summary>
    public static NameValueCollection ToNameValueCollection<TKey, TValue>(this IDictionary<TKey, TValue> dict)
    {
        var collection = new NameValueCollection();
        foreach (var entry in dict)
        {
            // Null values become empty strings so that ToString is never called on null.
            var value = string.Empty;
            if (entry.Value != null)
                value = entry.Value.ToString();
            // Add appends rather than replaces, so distinct keys whose strings match end up
            // sharing one name with several values.
            collection.Add(entry.Key.ToString(), value);
        }
        return collection;
    }

    /// <summary>
    /// Milliseconds elapsed from 1970-01-01 to the current UTC time
    /// </summary>
    public static long GetUnixTimeMilliseconds()
    {
        var timeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        // The cast drops fractional milliseconds.
        return (long)timeSpan;
    }
}
