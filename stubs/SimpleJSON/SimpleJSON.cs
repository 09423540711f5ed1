// Stand-in for the SimpleJSON library: a small JSON reader and writer with the members the mod calls.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text) { int i = 0; return JSONNode.Read(text, ref i); }
    }

    /// <summary>A node; a missing key or index gives a JSONNull, which compares equal to null.</summary>
    public abstract class JSONNode : IEnumerable<JSONNode>
    {
        public virtual JSONNode this[string key] { get => new JSONNull(); set { } }
        public virtual JSONNode this[int index] { get => new JSONNull(); set { } }
        public virtual int Count => 0;
        public virtual string Value => null;
        /// <summary>
        /// A string that reads as neither true nor false gives false here; SimpleJSON gives true
        /// for any such string that is not empty.
        /// </summary>
        public virtual bool AsBool => bool.TryParse(Value, out bool b) && b;
        /// <summary>
        /// A node that is not an array gives a new empty array here, where SimpleJSON's AsArray
        /// gives null.
        /// </summary>
        public JSONArray AsArray => this as JSONArray ?? new JSONArray();
        public JSONObject AsObject => this as JSONObject;
        public virtual IEnumerator<JSONNode> GetEnumerator() { yield break; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public abstract void Write(StringBuilder sb);
        public override string ToString() { var sb = new StringBuilder(); Write(sb); return sb.ToString(); }

        public static implicit operator JSONNode(string s) => s == null ? new JSONNull() : new JSONString(s);
        public static implicit operator JSONNode(bool b) => new JSONBool(b);
        public static implicit operator string(JSONNode n) => n?.Value;
        public static bool operator ==(JSONNode a, object b)
            => ReferenceEquals(a, b) || (a is null || a is JSONNull) && (b is null || b is JSONNull);
        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public override bool Equals(object o) => this == o;
        public override int GetHashCode() => base.GetHashCode();

        internal static JSONNode Read(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length) return new JSONNull();
            char c = s[i];
            if (c == '{')
            {
                var o = new JSONObject(); i++;
                while (Skip(s, ref i) != '}')
                {
                    if (s[i] == ',') { i++; continue; }
                    Skip(s, ref i); string key = ReadString(s, ref i);
                    Skip(s, ref i); i++; // ':'
                    o[key] = Read(s, ref i);
                }
                i++; return o;
            }
            if (c == '[')
            {
                var a = new JSONArray(); i++;
                while (Skip(s, ref i) != ']')
                {
                    if (s[i] == ',') { i++; continue; }
                    a.Add(Read(s, ref i));
                }
                i++; return a;
            }
            if (c == '"') return new JSONString(ReadString(s, ref i));
            int st = i;
            while (i < s.Length && ",]} \t\r\n".IndexOf(s[i]) < 0) i++;
            string t = s.Substring(st, i - st);
            // Only lower-case true, false and null are taken as words, and any other bare token
            // goes to double.Parse, which throws when it is not a number. SimpleJSON matches these
            // words in any case and keeps other tokens as strings.
            if (t == "true" || t == "false") return new JSONBool(t == "true");
            if (t == "null") return new JSONNull();
            return new JSONNumber(double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        static char Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length) throw new System.FormatException("JSON ends early");
            return s[i];
        }

        static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder(); i++;
            for (; s[i] != '"'; i++)
            {
                if (s[i] != '\\') { sb.Append(s[i]); continue; }
                char e = s[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            i++; return sb.ToString();
        }

        internal static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            sb.Append('"');
        }
    }

    public class JSONNull : JSONNode
    {
        public override void Write(StringBuilder sb) => sb.Append("null");
    }

    public class JSONString : JSONNode
    {
        readonly string v;
        public JSONString(string v) { this.v = v; }
        public override string Value => v;
        public override void Write(StringBuilder sb) => Quote(sb, v);
    }

    public class JSONNumber : JSONNode
    {
        readonly double v;
        public JSONNumber(double v) { this.v = v; }
        public override string Value => v.ToString("R", CultureInfo.InvariantCulture);
        public override void Write(StringBuilder sb) => sb.Append(Value);
    }

    public class JSONBool : JSONNode
    {
        readonly bool v;
        public JSONBool(bool v) { this.v = v; }
        public override string Value => v ? "true" : "false";
        public override bool AsBool => v;
        public override void Write(StringBuilder sb) => sb.Append(Value);
    }

    public class JSONArray : JSONNode
    {
        readonly List<JSONNode> list = new List<JSONNode>();
        public override JSONNode this[int index]
        {
            get => index >= 0 && index < list.Count ? list[index] : new JSONNull();
            set { if (index >= 0 && index < list.Count) list[index] = value; else list.Add(value); }
        }
        public override int Count => list.Count;
        public void Add(JSONNode n) => list.Add(n ?? new JSONNull());
        public override IEnumerator<JSONNode> GetEnumerator() => list.GetEnumerator();
        public override void Write(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); list[i].Write(sb); }
            sb.Append(']');
        }
    }

    public class JSONObject : JSONNode
    {
        readonly Dictionary<string, JSONNode> dict = new Dictionary<string, JSONNode>();
        public override JSONNode this[string key]
        {
            get => dict.TryGetValue(key, out var n) ? n : new JSONNull();
            set => dict[key] = value ?? new JSONNull();
        }
        public override int Count => dict.Count;
        public IEnumerable<string> Keys => dict.Keys;
        public override IEnumerator<JSONNode> GetEnumerator() => dict.Values.GetEnumerator();
        public override void Write(StringBuilder sb)
        {
            sb.Append('{'); bool first = true;
            foreach (var kv in dict)
            {
                if (!first) sb.Append(',');
                first = false; Quote(sb, kv.Key); sb.Append(':'); kv.Value.Write(sb);
            }
            sb.Append('}');
        }
    }
}
