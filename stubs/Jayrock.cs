// Stand-in for Jayrock.Json (JsonObject, JsonArray, JsonNumber, JsonConvert.Import): only the members
// this program calls, written from this program's callers; parsing and writing are handed to Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Jayrock.Json
{
    /// <summary>JSON object: names kept in document order; a missing name reads as null.</summary>
    public class JsonObject : IEnumerable
    {
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string name]
        {
            get { object v; return name != null && values.TryGetValue(name, out v) ? v : null; }
            set { if (!values.ContainsKey(name)) names.Add(name); values[name] = value; }
        }

        public int Count { get { return names.Count; } }
        public ICollection Names { get { return names.ToArray(); } }
        public bool Contains(string name) { return name != null && values.ContainsKey(name); }

        public void ListNames(IList list) { foreach (string n in names) list.Add(n); }
        public JsonArray GetNamesArray() { JsonArray a = new JsonArray(); ListNames(a); return a; }

        /// <summary>Enumerates DictionaryEntry (name, value) pairs in order.</summary>
        public IEnumerator GetEnumerator()
        {
            foreach (string n in names) yield return new DictionaryEntry(n, values[n]);
        }

        public override string ToString() { return JsonText.Write(this); }
    }

    /// <summary>JSON array (a CollectionBase, as some callers cast it to one).</summary>
    public class JsonArray : CollectionBase
    {
        public object this[int index] { get { return InnerList[index]; } }
        public int Length { get { return Count; } }
        public void Add(object value) { InnerList.Add(value); }
        public override string ToString() { return JsonText.Write(this); }
    }

    /// <summary>JSON number kept as its text.</summary>
    public class JsonNumber
    {
        private readonly string text;
        public JsonNumber(string text) { this.text = text; }

        public override string ToString() { return text; }

        public double ToDouble() { return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        public decimal ToDecimal() { return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        public int ToInt32() { return checked((int)ToInt64()); }
        public long ToInt64()
        {
            long l;
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l : checked((long)ToDecimal());
        }
    }

    /// <summary>Converts between JSON text and JsonObject / JsonArray / JsonNumber / string / bool / null.</summary>
    internal static class JsonText
    {
        public static object Read(string text)
        {
            using (var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(text)))
            {
                reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                reader.FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal;
                if (!reader.Read()) throw new FormatException("Empty JSON text.");
                object value = ReadValue(reader);
                if (reader.Read()) throw new FormatException("Unexpected text after JSON value.");
                return value;
            }
        }

        private static object ReadValue(Newtonsoft.Json.JsonTextReader r)
        {
            while (r.TokenType == Newtonsoft.Json.JsonToken.Comment) r.Read();
            switch (r.TokenType)
            {
                case Newtonsoft.Json.JsonToken.StartObject:
                    JsonObject o = new JsonObject();
                    while (r.Read() && r.TokenType != Newtonsoft.Json.JsonToken.EndObject)
                    {
                        if (r.TokenType == Newtonsoft.Json.JsonToken.Comment) continue;
                        string name = (string)r.Value;
                        r.Read();
                        o[name] = ReadValue(r);
                    }
                    return o;
                case Newtonsoft.Json.JsonToken.StartArray:
                    JsonArray a = new JsonArray();
                    while (r.Read() && r.TokenType != Newtonsoft.Json.JsonToken.EndArray)
                    {
                        if (r.TokenType == Newtonsoft.Json.JsonToken.Comment) continue;
                        a.Add(ReadValue(r));
                    }
                    return a;
                case Newtonsoft.Json.JsonToken.Integer:
                case Newtonsoft.Json.JsonToken.Float:
                    return new JsonNumber(Convert.ToString(r.Value, CultureInfo.InvariantCulture));
                case Newtonsoft.Json.JsonToken.String:
                    return (string)r.Value;
                case Newtonsoft.Json.JsonToken.Boolean:
                    return (bool)r.Value;
                case Newtonsoft.Json.JsonToken.Null:
                case Newtonsoft.Json.JsonToken.Undefined:
                    return null;
                default:
                    throw new FormatException("Unexpected JSON token " + r.TokenType + ".");
            }
        }

        public static string Write(object value)
        {
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new Newtonsoft.Json.JsonTextWriter(sw)) WriteValue(w, value);
            return sw.ToString();
        }

        private static void WriteValue(Newtonsoft.Json.JsonTextWriter w, object value)
        {
            if (value == null) { w.WriteNull(); return; }
            JsonObject o = value as JsonObject;
            if (o != null)
            {
                w.WriteStartObject();
                foreach (DictionaryEntry e in o) { w.WritePropertyName((string)e.Key); WriteValue(w, e.Value); }
                w.WriteEndObject();
                return;
            }
            if (value is JsonNumber) { w.WriteRawValue(value.ToString()); return; }
            if (value is string || value is char) { w.WriteValue(value.ToString()); return; }
            if (value is bool) { w.WriteValue((bool)value); return; }
            IDictionary d = value as IDictionary;
            if (d != null)
            {
                w.WriteStartObject();
                foreach (DictionaryEntry e in d) { w.WritePropertyName(Convert.ToString(e.Key, CultureInfo.InvariantCulture)); WriteValue(w, e.Value); }
                w.WriteEndObject();
                return;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                w.WriteStartArray();
                foreach (object item in list) WriteValue(w, item);
                w.WriteEndArray();
                return;
            }
            TypeCode tc = Type.GetTypeCode(value.GetType());
            if (tc >= TypeCode.SByte && tc <= TypeCode.Decimal && !value.GetType().IsEnum) { w.WriteValue(value); return; }
            w.WriteValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}

namespace Jayrock.Json.Conversion
{
    public static class JsonConvert
    {
        /// <summary>Parses JSON text into JsonObject, JsonArray, JsonNumber, string, bool or null.</summary>
        public static object Import(string text) { return JsonText.Read(text); }
    }
}
