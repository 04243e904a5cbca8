/*
 * The JSON value model the serializer and the content loader share: nodes for each JSON kind,
 * a strict parser and a writer. Objects keep their keys in insertion order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TabsBannerlord.Core.Serialization
{
    /// <summary>
    /// Represents JSON as a small tree of nodes: subclasses for null, booleans, numbers, strings,
    /// arrays and objects, each appending itself through Write to one shared StringBuilder, with
    /// two spaces of indentation per level when asked. Typed accessors such as AsString, AsLong and
    /// AsObject throw JsonException naming the kind expected and the kind found. Implicit
    /// conversions let strings, booleans, longs and doubles be used directly as nodes. JsonParser
    /// is a recursive-descent reader: one cursor moves over the text, builds these nodes, and
    /// errors report a line and column worked out from that cursor. NotSavedAttribute,
    /// SaveTypeAttribute and IJsonCustom are markers and hooks for the serializer to read.
    /// </summary>
    public sealed class JsonException : Exception { public JsonException(string message) : base(message) { } }

    /// <summary>Members so marked are left out of saves.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class NotSavedAttribute : Attribute { }

    /// <summary>The alias a subtype is saved under when stored as its base type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SaveTypeAttribute : Attribute { public readonly string Alias; public SaveTypeAttribute(string alias) { Alias = alias; } }

    /// <summary>A type that writes and reads its own JSON form.</summary>
    public interface IJsonCustom
    {
        JsonNode ToJson(JsonSerializer serializer);
        void FromJson(JsonNode node, JsonSerializer serializer);
    }

    public abstract class JsonNode
    {
        /// <summary>
        /// True only for JsonNull; GetString uses it to treat JSON null like a missing key.
        /// </summary>
        public virtual bool IsNull { get { return false; } }
        /// <summary>
        /// The base accessors all throw, and each subclass overrides only its own kind. Example:
        /// AsLong on a JsonString throws "expected a number but found string".
        /// </summary>
        public virtual string AsString { get { throw Wrong("a string"); } }
        public virtual bool AsBool { get { throw Wrong("a boolean"); } }
        public virtual double AsDouble { get { throw Wrong("a number"); } }
        public virtual long AsLong { get { throw Wrong("a number"); } }
        /// <summary>
        /// The cast is checked, so a whole number above int's range, such as 3000000000, throws
        /// OverflowException rather than JsonException.
        /// </summary>
        public int AsInt { get { return checked((int)AsLong); } }
        public JsonObject AsObject { get { return this as JsonObject ?? throw Wrong("an object"); } }
        public JsonArray AsArray { get { return this as JsonArray ?? throw Wrong("an array"); } }
        /// <summary>
        /// The kind comes from the type name with "Json" removed and lower-cased: JsonArray gives
        /// "array", JsonNumber gives "number".
        /// </summary>
        JsonException Wrong(string what) { return new JsonException("expected " + what + " but found " + GetType().Name.Replace("Json", "").ToLowerInvariant()); }

        public string ToJson(bool indented = false) { var sb = new StringBuilder(); Write(sb, indented, 0); return sb.ToString(); }
        public override string ToString() { return ToJson(); }
        internal abstract void Write(StringBuilder sb, bool indented, int depth);

        /// <summary>
        /// A null string becomes the shared JsonNull, so it is written as null, not as "".
        /// </summary>
        public static implicit operator JsonNode(string s) { return s == null ? (JsonNode)JsonNull.Instance : new JsonString(s); }
        /// <summary>
        /// Reuses the two shared instances instead of allocating.
        /// </summary>
        public static implicit operator JsonNode(bool b) { return b ? JsonBool.True : JsonBool.False; }
        public static implicit operator JsonNode(long n) { return new JsonNumber(n); }
        /// <summary>
        /// A double is always stored as not whole, even 2.0; it is written as "2", which parses
        /// back as a whole long.
        /// </summary>
        public static implicit operator JsonNode(double n) { return new JsonNumber(n); }

        internal static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    public sealed class JsonNull : JsonNode
    {
        /// <summary>
        /// The parser, the implicit conversion and the collection setters all use this one instance
        /// for null.
        /// </summary>
        public static readonly JsonNull Instance = new JsonNull();
        public override bool IsNull { get { return true; } }
        internal override void Write(StringBuilder sb, bool indented, int depth) { sb.Append("null"); }
    }

    public sealed class JsonBool : JsonNode
    {
        /// <summary>
        /// The constructor is private, so these two are the only JsonBool values.
        /// </summary>
        public static readonly JsonBool True = new JsonBool(true), False = new JsonBool(false);
        public readonly bool Value;
        JsonBool(bool v) { Value = v; }
        public override bool AsBool { get { return Value; } }
        internal override void Write(StringBuilder sb, bool indented, int depth) { sb.Append(Value ? "true" : "false"); }
    }

    /// <summary>Keeps integers exact: a whole number is held as a long, anything else as a double.</summary>
    public sealed class JsonNumber : JsonNode
    {
        /// <summary>
        /// _whole chooses which field is read: _long for whole numbers, _double otherwise.
        /// </summary>
        readonly long _long; readonly double _double; readonly bool _whole;
        public JsonNumber(long v) { _long = v; _double = v; _whole = true; }
        /// <summary>
        /// The truncated _long is not read for such a number, because _whole is false.
        /// </summary>
        public JsonNumber(double v) { _double = v; _long = (long)v; _whole = false; }
        public override double AsDouble { get { return _double; } }
        public override long AsLong
        {
            get
            {
                if (_whole) return _long;
                // A double is accepted as a long only if it has no fraction and lies within about
                // ±9.2e18, inside long's range. Example: 3.0 gives 3, while 3.5 and 1e19 throw.
                if (Math.Floor(_double) != _double || Math.Abs(_double) > 9.2e18) throw new JsonException("expected a whole number but found " + _double.ToString("R", CultureInfo.InvariantCulture));
                return (long)_double;
            }
        }
        internal override void Write(StringBuilder sb, bool indented, int depth)
        {
            if (_whole) sb.Append(_long.ToString(CultureInfo.InvariantCulture));
            else if (double.IsNaN(_double) || double.IsInfinity(_double)) throw new JsonException("cannot write " + _double + " as JSON");
            else sb.Append(_double.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    public sealed class JsonString : JsonNode
    {
        public readonly string Value;
        /// <summary>
        /// A null value becomes "", so Value is never null. The implicit string conversion, by
        /// contrast, turns null into JsonNull.
        /// </summary>
        public JsonString(string v) { Value = v ?? ""; }
        public override string AsString { get { return Value; } }
        internal override void Write(StringBuilder sb, bool indented, int depth) { Quote(sb, Value); }
    }

    public sealed class JsonArray : JsonNode
    {
        public readonly List<JsonNode> Items = new List<JsonNode>();
        public int Count { get { return Items.Count; } }
        public JsonNode this[int i] { get { return Items[i]; } }
        /// <summary>
        /// Null items are stored as JsonNull, so Write never meets a null.
        /// </summary>
        public void Add(JsonNode n) { Items.Add(n ?? JsonNull.Instance); }
        internal override void Write(StringBuilder sb, bool indented, int depth)
        {
            // An empty array is written as "[]" even when indented.
            if (Items.Count == 0) { sb.Append("[]"); return; }
            sb.Append('[');
            for (int i = 0; i < Items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Example: indented [1,2] at depth 0 becomes "[", then "  1," and "  2" on their
                // own lines, then "]".
                if (indented) sb.Append('\n').Append(' ', (depth + 1) * 2);
                Items[i].Write(sb, indented, depth + 1);
            }
            if (indented) sb.Append('\n').Append(' ', depth * 2);
            sb.Append(']');
        }
    }

    public sealed class JsonObject : JsonNode
    {
        readonly List<string> _keys = new List<string>();
        /// <summary>
        /// Values are looked up here by ordinal key, and _keys keeps the order for writing.
        /// </summary>
        readonly Dictionary<string, JsonNode> _values = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        public IEnumerable<string> Keys { get { return _keys; } }
        public int Count { get { return _keys.Count; } }
        /// <summary>Null for a missing key; setting a key again keeps its place.</summary>
        public JsonNode this[string key]
        {
            // A missing key gives C# null, while a key holding JSON null gives JsonNull; callers
            // can tell the two apart.
            get { JsonNode n; return _values.TryGetValue(key, out n) ? n : null; }
            // Null is stored as JsonNull so that Write can call every stored value.
            set { if (!_values.ContainsKey(key)) _keys.Add(key); _values[key] = value ?? JsonNull.Instance; }
        }
        public bool TryGet(string key, out JsonNode node) { return _values.TryGetValue(key, out node); }
        public bool Has(string key) { return _values.ContainsKey(key); }
        /// <summary>
        /// Returns the fallback for a missing key or JSON null; any other non-string kind throws
        /// through AsString.
        /// </summary>
        public string GetString(string key, string fallback = "") { JsonNode n = this[key]; return n == null || n.IsNull ? fallback : n.AsString; }
        /// <summary>
        /// These return null for a missing key or a value of another kind, without throwing.
        /// </summary>
        public JsonObject GetObject(string key) { return this[key] as JsonObject; }
        public JsonArray GetArray(string key) { return this[key] as JsonArray; }
        internal override void Write(StringBuilder sb, bool indented, int depth)
        {
            if (_keys.Count == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            for (int i = 0; i < _keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                if (indented) sb.Append('\n').Append(' ', (depth + 1) * 2);
                Quote(sb, _keys[i]);
                sb.Append(indented ? ": " : ":");
                _values[_keys[i]].Write(sb, indented, depth + 1);
            }
            if (indented) sb.Append('\n').Append(' ', depth * 2);
            sb.Append('}');
        }
    }

    /// <summary>A strict parser: one value, no comments, no trailing commas; errors name the line and column.</summary>
    public sealed class JsonParser
    {
        /// <summary>
        /// _i is the cursor shared by every reading method; each one leaves it just past what it
        /// consumed.
        /// </summary>
        readonly string _s; int _i;
        JsonParser(string s) { _s = s ?? ""; }

        public static JsonNode Parse(string text)
        {
            var p = new JsonParser(text);
            // Whitespace is allowed before and after the value; empty input fails in Value with
            // "ends early".
            p.Space();
            JsonNode n = p.Value(0);
            p.Space();
            // Anything else after the value is rejected, so "1 2" fails.
            if (p._i < p._s.Length) throw p.Error("unexpected text after the value");
            return n;
        }

        JsonException Error(string what)
        {
            int line = 1, col = 1;
            for (int k = 0; k < _i && k < _s.Length; k++) { if (_s[k] == '\n') { line++; col = 1; } else col++; }
            return new JsonException("JSON " + what + " at line " + line + ", column " + col);
        }

        /// <summary>
        /// A byte order mark is skipped like whitespace wherever it appears between tokens.
        /// </summary>
        void Space() { while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r' || _s[_i] == '\uFEFF')) _i++; }

        JsonNode Value(int depth)
        {
            // Each object or array level adds one to depth, so input nested more than 256 levels
            // throws instead of recursing further.
            if (depth > 256) throw Error("nests too deep");
            if (_i >= _s.Length) throw Error("ends early");
            char c = _s[_i];
            if (c == '{') return Object(depth);
            if (c == '[') return Array(depth);
            if (c == '"') return new JsonString(String());
            // A number must start with '-' or a digit, so a leading '+' or '.' falls through to
            // the error below.
            if (c == '-' || (c >= '0' && c <= '9')) return Number();
            if (Word("true")) return JsonBool.True;
            if (Word("false")) return JsonBool.False;
            if (Word("null")) return JsonNull.Instance;
            throw Error("has an unexpected '" + c + "'");
        }

        bool Word(string w)
        {
            // Only the word itself is compared; whatever follows is checked by the caller, so
            // "trueX" fails later as unexpected text.
            if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) return false;
            _i += w.Length; return true;
        }

        JsonObject Object(int depth)
        {
            var o = new JsonObject(); _i++; Space();
            // Handles "{}" before the loop, which otherwise needs a key.
            if (_i < _s.Length && _s[_i] == '}') { _i++; return o; }
            while (true)
            {
                Space();
                // Keys must be quoted strings. After a comma this test also rejects a trailing
                // comma such as {"a":1,}.
                if (_i >= _s.Length || _s[_i] != '"') throw Error("expects a key");
                string key = String(); Space();
                if (_i >= _s.Length || _s[_i] != ':') throw Error("expects ':'");
                _i++; Space();
                // A repeated key replaces the earlier value but keeps its first position, through
                // the indexer.
                o[key] = Value(depth + 1); Space();
                if (_i < _s.Length && _s[_i] == ',') { _i++; continue; }
                if (_i < _s.Length && _s[_i] == '}') { _i++; return o; }
                throw Error("expects ',' or '}'");
            }
        }

        JsonArray Array(int depth)
        {
            var a = new JsonArray(); _i++; Space();
            if (_i < _s.Length && _s[_i] == ']') { _i++; return a; }
            while (true)
            {
                // A trailing comma such as [1,] fails in Value with an unexpected ']'.
                Space(); a.Add(Value(depth + 1)); Space();
                if (_i < _s.Length && _s[_i] == ',') { _i++; continue; }
                if (_i < _s.Length && _s[_i] == ']') { _i++; return a; }
                throw Error("expects ',' or ']'");
            }
        }

        string String()
        {
            var sb = new StringBuilder(); _i++;
            while (true)
            {
                if (_i >= _s.Length) throw Error("has an unterminated string");
                char c = _s[_i++];
                if (c == '"') return sb.ToString();
                // Raw control characters must be escaped inside strings, as JSON requires.
                if (c < 0x20) throw Error("has a control character in a string");
                if (c != '\\') { sb.Append(c); continue; }
                if (_i >= _s.Length) throw Error("has an unterminated string");
                char e = _s[_i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        // Takes exactly four hex digits. A character outside the basic plane
                        // arrives as two escapes, each appended as its own char.
                        if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw Error("has a bad \\u escape");
                        sb.Append((char)code); _i += 4; break;
                    default: throw Error("has a bad escape");
                }
            }
        }

        JsonNode Number()
        {
            int start = _i;
            if (_s[_i] == '-') _i++;
            while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
            bool whole = true;
            if (_i < _s.Length && _s[_i] == '.') { whole = false; _i++; while (_i < _s.Length && char.IsDigit(_s[_i])) _i++; }
            if (_i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E'))
            {
                whole = false; _i++;
                if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
            }
            string text = _s.Substring(start, _i - start);
            long l;
            // A whole number that fits in a long stays exact; one that is too large, such as
            // 12345678901234567890, falls through and is kept as a double.
            if (whole && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return new JsonNumber(l);
            double d;
            // A scan that matched no usable number, for example a lone '-', throws here.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw Error("has a bad number");
            return new JsonNumber(d);
        }
    }
}
