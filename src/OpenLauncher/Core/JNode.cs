using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OpenLauncher.Core;

/// <summary>
/// 极小的 JSON DOM。取值永不返回 null 引用：缺失的键或下标得到一个空节点，
/// 所以 <c>j["a"]["b"][0].Str</c> 总是安全的。数字保留原文，大整数不丢精度。
/// </summary>
public sealed class JNode : IEnumerable<JNode>
{
    private enum Kind { Null, Obj, Arr, Str, Num, Bool }

    private readonly Kind _kind;
    private readonly string _text;                       // Str 的值 / Num 的原文
    private readonly bool _bool;
    private readonly OrderedDictionary<string, JNode> _props;
    private readonly List<JNode> _items;

    private JNode(Kind kind, string text = null, bool b = false)
    {
        _kind = kind;
        _text = text;
        _bool = b;
        if (kind == Kind.Obj) _props = new OrderedDictionary<string, JNode>();
        if (kind == Kind.Arr) _items = new List<JNode>();
    }

    /// <summary>空节点（只读，往里 Set/Add 会抛异常）。</summary>
    public static JNode Null { get; } = new JNode(Kind.Null);
    public static JNode Obj() => new JNode(Kind.Obj);
    public static JNode Arr() => new JNode(Kind.Arr);

    public static implicit operator JNode(string s) => s == null ? Null : new JNode(Kind.Str, s);
    public static implicit operator JNode(int v) => new JNode(Kind.Num, v.ToString(CultureInfo.InvariantCulture));
    public static implicit operator JNode(long v) => new JNode(Kind.Num, v.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// "R" keeps enough digits for the text to parse back to the same double.
    /// </summary>
    public static implicit operator JNode(double v) => new JNode(Kind.Num, v.ToString("R", CultureInfo.InvariantCulture));
    public static implicit operator JNode(bool v) => new JNode(Kind.Bool, null, v);

    // —— 类型 ——
    public bool IsNull => _kind == Kind.Null;
    public bool IsObj => _kind == Kind.Obj;
    public bool IsArr => _kind == Kind.Arr;
    public bool IsStr => _kind == Kind.Str;

    /// <summary>
    /// Scalars and Null report 0.
    /// </summary>
    public int Count => _kind == Kind.Obj ? _props.Count : _kind == Kind.Arr ? _items.Count : 0;

    // —— 取值 ——
    public JNode this[string key] => _kind == Kind.Obj && key != null && _props.TryGetValue(key, out var v) ? v : Null;
    public JNode this[int index] => _kind == Kind.Arr && index >= 0 && index < _items.Count ? _items[index] : Null;

    /// <summary>字符串；数字、布尔给出其文本；其余为 null。</summary>
    public string Str => _kind switch
    {
        Kind.Str or Kind.Num => _text,
        Kind.Bool => _bool ? "true" : "false",
        _ => null,
    };
    public string StrOr(string def) => Str ?? def;

    public long Long => LongOr(0);
    public long LongOr(long def)
    {
        if (_kind != Kind.Num && _kind != Kind.Str) return def;
        if (long.TryParse(_text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        // Non-integer text falls back to double and truncates toward zero: "1.9" gives 1 and "1e3"
        // gives 1000. Str nodes are parsed too, so "42" gives 42.
        return double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)d : def;
    }
    public int Int => IntOr(0);
    /// <summary>
    /// Out-of-range values saturate instead of wrapping: 3000000000 becomes int.MaxValue.
    /// </summary>
    public int IntOr(int def) => (int)Math.Clamp(LongOr(def), int.MinValue, int.MaxValue);

    public bool Bool => BoolOr(false);
    public bool BoolOr(bool def)
    {
        if (_kind == Kind.Bool) return _bool;
        if (_kind == Kind.Str && bool.TryParse(_text, out var b)) return b;
        return def;
    }

    public IEnumerable<KeyValuePair<string, JNode>> Props =>
        _kind == Kind.Obj ? _props.ToList() : Enumerable.Empty<KeyValuePair<string, JNode>>();

    public bool Has(string key) => _kind == Kind.Obj && _props.ContainsKey(key);

    public List<string> StrList() => this.Select(n => n.Str).Where(s => s != null).ToList();

    public IEnumerator<JNode> GetEnumerator() =>
        (_kind == Kind.Arr ? _items.ToList() : Enumerable.Empty<JNode>()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // —— 修改 ——
    public JNode Set(string key, JNode value)
    {
        if (_kind != Kind.Obj) throw new InvalidOperationException("JSON 节点不是对象，不能 Set");
        // A null value is stored as the Null node, so later reads never meet a null reference.
        _props[key] = value ?? Null;
        return this;
    }

    public JNode Add(JNode value)
    {
        if (_kind != Kind.Arr) throw new InvalidOperationException("JSON 节点不是数组，不能 Add");
        _items.Add(value ?? Null);
        return this;
    }

    public void Remove(string key)
    {
        if (_kind == Kind.Obj) _props.Remove(key);
    }

    public JNode Clone()
    {
        switch (_kind)
        {
            case Kind.Obj:
                var o = Obj();
                foreach (var kv in _props) o._props[kv.Key] = kv.Value.Clone();
                return o;
            case Kind.Arr:
                var a = Arr();
                foreach (var i in _items) a._items.Add(i.Clone());
                return a;
            default:
                // Strings, numbers, booleans and null are shared between the copies, not
                // duplicated.
                return this;   // 标量不可变，共用即可
        }
    }

    // —— 读写文本 ——
    public static JNode ParseFile(string path) => Parse(File.ReadAllText(Util.LongPath(path), Encoding.UTF8));

    public void SaveFile(string path, bool pretty = false)
    {
        Util.EnsureParent(path);
        File.WriteAllText(Util.LongPath(path), ToJson(pretty), new UTF8Encoding(false));
    }

    /// <summary>
    /// Only FormatException is caught. Parse reports null text and every syntax error that way, so
    /// all of these return false with node set to Null.
    /// </summary>
    public static bool TryParse(string text, out JNode node)
    {
        try
        {
            node = Parse(text);
            return true;
        }
        catch (FormatException)
        {
            node = Null;
            return false;
        }
    }

    public override string ToString() => ToJson(false);

    public string ToJson(bool pretty = false)
    {
        var sb = new StringBuilder();
        Write(sb, pretty, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, bool pretty, int depth)
    {
        switch (_kind)
        {
            case Kind.Null: sb.Append("null"); break;
            case Kind.Bool: sb.Append(_bool ? "true" : "false"); break;
            case Kind.Num: sb.Append(_text); break;
            case Kind.Str: Quote(sb, _text); break;
            case Kind.Arr:
            case Kind.Obj:
                bool obj = _kind == Kind.Obj;
                sb.Append(obj ? '{' : '[');
                int i = 0;
                foreach (var (key, value) in obj ? _props.Select(kv => (kv.Key, kv.Value)) : _items.Select(v => ((string)null, v)))
                {
                    if (i++ > 0) sb.Append(',');
                    if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 2);
                    if (obj)
                    {
                        Quote(sb, key);
                        sb.Append(pretty ? ": " : ":");
                    }
                    value.Write(sb, pretty, depth + 1);
                }
                // The newline and indent before the closing bracket are written only when
                // something was written, so empty containers print as {} and [] even when pretty.
                if (pretty && i > 0) sb.Append('\n').Append(' ', depth * 2);
                sb.Append(obj ? '}' : ']');
                break;
        }
    }

    private static void Quote(StringBuilder sb, string s)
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
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>解析 JSON 文本；格式错误抛出 <see cref="FormatException"/>。</summary>
    public static JNode Parse(string text)
    {
        if (text == null) throw new FormatException("JSON 文本为空");
        int pos = 0;
        // A leading U+FEFF is skipped so that text still carrying a byte-order mark parses.
        // SaveFile writes no BOM.
        if (text.Length > 0 && text[0] == '\uFEFF') pos = 1;
        var node = ParseValue(text, ref pos, 0);
        SkipWs(text, ref pos);
        if (pos != text.Length) throw Error(text, pos, "多余的内容");
        return node;
    }

    private static FormatException Error(string text, int pos, string what) =>
        new FormatException($"JSON 格式错误（位置 {pos}）：{what}");

    private static void SkipWs(string t, ref int p)
    {
        while (p < t.Length && (t[p] == ' ' || t[p] == '\t' || t[p] == '\n' || t[p] == '\r')) p++;
    }

    private static JNode ParseValue(string t, ref int p, int depth)
    {
        // Nesting is capped at 512 levels, so deep input fails with FormatException before the
        // recursion can overflow the stack.
        if (depth > 512) throw Error(t, p, "嵌套过深");
        SkipWs(t, ref p);
        if (p >= t.Length) throw Error(t, p, "意外的结尾");
        char c = t[p];
        if (c == '{')
        {
            var o = Obj();
            p++;
            SkipWs(t, ref p);
            if (p < t.Length && t[p] == '}') { p++; return o; }
            while (true)
            {
                SkipWs(t, ref p);
                if (p >= t.Length || t[p] != '"') throw Error(t, p, "应为键名");
                string key = ParseString(t, ref p);
                SkipWs(t, ref p);
                if (p >= t.Length || t[p] != ':') throw Error(t, p, "应为 ':'");
                p++;
                // A repeated key overwrites the earlier value and keeps its first position, so
                // {"a":1,"a":2} reads a as 2.
                o._props[key] = ParseValue(t, ref p, depth + 1);
                SkipWs(t, ref p);
                // After a comma the loop requires another key, so a trailing comma such as
                // {"a":1,} is rejected.
                if (p < t.Length && t[p] == ',') { p++; continue; }
                if (p < t.Length && t[p] == '}') { p++; return o; }
                throw Error(t, p, "应为 ',' 或 '}'");
            }
        }
        if (c == '[')
        {
            var a = Arr();
            p++;
            SkipWs(t, ref p);
            if (p < t.Length && t[p] == ']') { p++; return a; }
            while (true)
            {
                a._items.Add(ParseValue(t, ref p, depth + 1));
                SkipWs(t, ref p);
                if (p < t.Length && t[p] == ',') { p++; continue; }
                if (p < t.Length && t[p] == ']') { p++; return a; }
                throw Error(t, p, "应为 ',' 或 ']'");
            }
        }
        if (c == '"') return new JNode(Kind.Str, ParseString(t, ref p));
        if (Word(t, ref p, "true")) return true;
        if (Word(t, ref p, "false")) return false;
        if (Word(t, ref p, "null")) return new JNode(Kind.Null);
        // The scan takes any run of digits, '.', 'e', 'E', '+' and '-', and double.TryParse then
        // rejects bad runs such as "1-2". The raw text is stored, so "12345678901234567890" keeps
        // every digit.
        if (c == '-' || (c >= '0' && c <= '9'))
        {
            int start = p;
            if (t[p] == '-') p++;
            while (p < t.Length && (char.IsAsciiDigit(t[p]) || t[p] == '.' || t[p] == 'e' || t[p] == 'E' || t[p] == '+' || t[p] == '-')) p++;
            string num = t.Substring(start, p - start);
            if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw Error(t, start, "数字无效");
            return new JNode(Kind.Num, num);
        }
        throw Error(t, p, "无法识别的字符 '" + c + "'");
    }

    private static bool Word(string t, ref int p, string w)
    {
        if (string.CompareOrdinal(t, p, w, 0, w.Length) != 0) return false;
        p += w.Length;
        return true;
    }

    private static string ParseString(string t, ref int p)
    {
        var sb = new StringBuilder();
        // The caller must leave p on the opening quote. On return p is just past the closing
        // quote.
        p++;   // 开头的引号
        while (p < t.Length)
        {
            char c = t[p++];
            if (c == '"') return sb.ToString();
            if (c != '\\')
            {
                sb.Append(c);
                continue;
            }
            // A backslash as the last character falls through to the unterminated-string error.
            if (p >= t.Length) break;
            char e = t[p++];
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
                    // Exactly four hex digits give one UTF-16 unit. A surrogate pair arrives as
                    // two escapes and joins up in the builder.
                    if (p + 4 > t.Length || !int.TryParse(t.AsSpan(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                        throw Error(t, p, "\\u 转义无效");
                    sb.Append((char)code);
                    p += 4;
                    break;
                default: throw Error(t, p, "未知的转义 \\" + e);
            }
        }
        throw Error(t, p, "字符串没有结束");
    }
}
