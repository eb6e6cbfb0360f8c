/*
 * Holds the data that describes a modpack before installation, plus a small TOML reader.
 * ModpackInfo keeps Modrinth entries in Files or CurseForge references in CfFiles, and FormatText
 * and FileCount choose between them by Format. MiniToml.Parse scans the text one character at a
 * time into a flat list of Table objects, each with a name, an array flag and raw string values.
 * ReadValue branches on a value's first character and calls itself for array elements, using
 * ReadMulti, Unescape and SkipBraces for the harder forms. Every value stays a string, so callers
 * convert numbers and booleans themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.Content
{
    #region 整合包数据模型

    /// <summary>Modrinth .mrpack 中的一个文件条目（相对游戏目录的路径 + 下载地址）。</summary>
    public class ModpackFileEntry
    {
        public string Path { get; set; }
        public string Sha1 { get; set; }
        public string Sha512 { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Starts empty, never null, so callers can add download URLs directly.
        /// </summary>
        public List<string> Downloads { get; set; } = new List<string>();
    }

    /// <summary>CurseForge 整合包中的一个模组引用（projectID/fileID）。</summary>
    public class ModpackCfEntry
    {
        public string ProjectId { get; set; }
        public string FileId { get; set; }
        /// <summary>
        /// Defaults to true, so an entry without a required flag counts as required.
        /// </summary>
        public bool Required { get; set; } = true;
    }

    /// <summary>整合包序中识别的整合包信息（用于安装前的预览卡片）。</summary>
    public class ModpackInfo
    {
        public ModpackFormat Format { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Summary { get; set; }
        public string McVersion { get; set; }

        /// <summary>加载器类型（无加载器为 None）；<see cref="LoaderVersion"/> 为安装时解析后填入。</summary>
        public LoaderType Loader { get; set; }
        /// <summary>
        /// Shown together with the loader name in LoaderText, for example "Fabric 0.15.0".
        /// </summary>
        public string LoaderVersion { get; set; }

        public string FormatText
        {
            // Every format other than CurseForge is shown as "Modrinth".
            get { return Format == ModpackFormat.CurseForge ? "CurseForge" : "Modrinth"; }
        }

        public string LoaderText
        {
            get
            {
                return Loader == LoaderType.None ? "原版" : LoaderInfo.Name(Loader) + " " + LoaderVersion;
            }
        }

        public int FileCount
        {
            get
            {
                // For CurseForge, optional entries are not counted; Modrinth counts every entry in
                // Files.
                return Format == ModpackFormat.CurseForge
                    ? CfFiles.Count(f => f.Required)
                    : Files.Count;
            }
        }

        /// <summary>清单根目录（mrpack 为空，CurseForge 多为 overrides/）。</summary>
        public string Root { get; set; } = "";
        /// <summary>
        /// Starts empty, like the lists below, so it is never null.
        /// </summary>
        public List<string> OverridePrefixes { get; set; } = new List<string>();
        public List<ModpackFileEntry> Files { get; set; } = new List<ModpackFileEntry>();
        public List<ModpackCfEntry> CfFiles { get; set; } = new List<ModpackCfEntry>();
    }
    #endregion
    #region 最小 TOML 解析

    /// <summary>
    /// 按行扫描的最小 TOML 子集解析器，只覆盖 CurseForge 清单实际会用到的形态：
    /// <code>
    /// manifestType = "minecraftModpack"
    /// name         = "整合包名"
    ///
    /// [minecraft]
    /// version = "1.20.1"
    ///
    /// [[minecraft.modLoaders]]
    /// id      = "fabric-0.15.0"
    /// primary = true
    ///
    /// [[files]]
    /// projectID = 238222
    /// fileID    = 5678901
    /// required  = true
    /// </code>
    /// 故意不做成完整实现：遇到看不懂的值就按原样截取到行尾——这种容错正是
    /// “读不懂当字符串”的思路，畸形清单不会变成未处理异常。
    /// </summary>
    internal static class MiniToml
    {
        /// <summary>返回的表里，第 0 张是根表（键值在[...]之前出现时归它），其余按出现顺序追加。</summary>
        public static List<Table> Parse(string text)
        {
            // Table 0 is the root and collects keys that appear before any header; cur moves to
            // each new header's table.
            var tables = new List<Table> { new Table { Name = "" } };
            Table cur = tables[0];
            int i = 0;
            int n = text.Length;
            while (i < n)
            {
                char c = text[i];
                // A BOM and all whitespace, including blank lines and indentation, are skipped one
                // character at a time.
                if (c == '\uFEFF' || char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '#') { SkipLine(text, ref i); continue; }
                if (c == '[')
                {
                    // "[[" marks an array-of-tables header, and every occurrence is added as a
                    // separate Table.
                    bool array = i + 1 < n && text[i + 1] == '[';
                    int beg = i + (array ? 2 : 1);
                    // Takes the first ']', so for "[[files]]" the name is "files" and SkipLine
                    // discards the second ']'.
                    int end = text.IndexOf(']', beg);
                    // An unterminated header ends parsing and keeps the tables read so far.
                    if (end < 0) break;
                    cur = new Table { Name = text.Substring(beg, end - beg).Trim().Trim('"'), IsArray = array };
                    tables.Add(cur);
                    i = end + 1;
                    SkipLine(text, ref i);
                    continue;
                }
                // key = value
                int eq = -1;
                // '=' is searched for only up to the end of the current line.
                for (int j = i; j < n && text[j] != '\n'; j++) if (text[j] == '=') { eq = j; break; }
                // A line with no '=' is ignored as a whole.
                if (eq < 0) { SkipLine(text, ref i); continue; }
                string key = text.Substring(i, eq - i).Trim().Trim('"', '\'');
                i = eq + 1;
                while (i < n && (text[i] == ' ' || text[i] == '\t')) i++;
                string val = ReadValue(text, ref i);
                // On a duplicate key the first value wins; empty keys are dropped.
                if (key.Length > 0 && !cur.Values.ContainsKey(key)) cur.Values[key] = val;
                // Discards whatever follows the value on its line, such as a trailing comment.
                SkipLine(text, ref i);
            }
            return tables;
        }

        /// <summary>
        /// Leaves i just past the '\n', or at the end of the text.
        /// </summary>
        private static void SkipLine(string s, ref int i)
        {
            while (i < s.Length && s[i] != '\n') i++;
            if (i < s.Length) i++;
        }

        /// <summary>读取一个值；让 <paramref name="i"/> 停在值结束的位置（不跳过行尾）。</summary>
        private static string ReadValue(string s, ref int i)
        {
            int n = s.Length;
            if (i >= n) return "";

            // 多行字串（清单里极少见，但语法要支持，否则会把后面的键错读成值）
            if (Starts(s, i, "\"\"\"")) return ReadMulti(s, ref i, "\"\"\"", true);
            if (Starts(s, i, "'''")) return ReadMulti(s, ref i, "'''", false);

            char c = s[i];
            if (c == '"')
            {
                var sb = new System.Text.StringBuilder();
                i++;
                // A basic string ends at its closing quote or at a newline if it is unterminated;
                // an unterminated string never runs into the next line.
                while (i < n && s[i] != '"' && s[i] != '\n')
                {
                    // i is moved past the backslash, and Unescape consumes the escape letter and
                    // any hex digits.
                    if (s[i] == '\\' && i + 1 < n) { i++; sb.Append(Unescape(s, ref i)); }
                    else sb.Append(s[i++]);
                }
                if (i < n && s[i] == '"') i++;
                return sb.ToString();
            }
            if (c == '\'')
            {
                int end = s.IndexOf('\'', i + 1);
                int nl = s.IndexOf('\n', i + 1);
                // A literal string with no closing quote on its line is cut at the newline or at
                // the end of the text.
                if (end < 0 || (nl >= 0 && nl < end)) end = nl < 0 ? n : nl;
                string lit = s.Substring(i + 1, end - i - 1);
                i = Math.Min(n, end + 1);
                return lit;
            }
            if (c == '[')
            {
                // 数组：逐元素读取后按原样拼回去（调用方大多自己会再解析一遍，比如 loaders）。
                i++;
                // Elements are joined with ", ", so ["a", "b"] becomes "a, b". Nested arrays are
                // flattened and inline tables are dropped.
                var items = new List<string>();
                while (i < n)
                {
                    char k = s[i];
                    if (char.IsWhiteSpace(k) || k == ',') { i++; continue; }
                    if (k == '#') { while (i < n && s[i] != '\n') i++; continue; }
                    if (k == ']') { i++; break; }
                    if (k == '{') { SkipBraces(s, ref i); continue; }
                    int before = i;
                    string one = ReadValue(s, ref i);
                    // Forces progress when an element read consumes nothing, so the loop cannot
                    // spin.
                    if (i == before) i++;
                    if (!string.IsNullOrEmpty(one)) items.Add(one);
                }
                return string.Join(", ", items);
            }
            if (c == '{')
            {
                // An inline table is returned raw, braces included.
                int beg = i;
                SkipBraces(s, ref i);
                return s.Substring(beg, i - beg);
            }
            // 裸值：布尔/数字/日期 —— 截到行尾或注释
            {
                int beg = i;
                while (i < n && s[i] != '\n' && s[i] != '#' && s[i] != ',' && s[i] != ']') i++;
                return s.Substring(beg, i - beg).Trim();
            }
        }

        private static string ReadMulti(string s, ref int i, string quote, bool escapes)
        {
            i += 3;
            // A newline right after the opening quotes is not part of the value, as TOML
            // specifies.
            if (i < s.Length && s[i] == '\r') i++;
            if (i < s.Length && s[i] == '\n') i++;
            var sb = new System.Text.StringBuilder();
            while (i < s.Length && !Starts(s, i, quote))
            {
                if (escapes && s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    // A backslash at the end of a line joins the lines, dropping the newline and
                    // the leading whitespace that follows.
                    if (s[i] == '\n' || s[i] == '\r')
                    {
                        // 行末续行：收掉换行和后面的空白
                        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    }
                    else sb.Append(Unescape(s, ref i));
                }
                else sb.Append(s[i++]);
            }
            // Steps over the closing quotes, clamped in case they are missing.
            i = Math.Min(s.Length, i + 3);
            // CRLF is normalised to LF, so the result does not depend on the file's line endings.
            return sb.ToString().Replace("\r\n", "\n");
        }

        private static string Unescape(string s, ref int i)
        {
            // i points just past the backslash; the escape character and any hex digits that
            // follow are consumed.
            char c = s[i++];
            switch (c)
            {
                case 'n': return "\n";
                case 't': return "\t";
                case 'r': return "\r";
                case 'b': return "\b";
                case 'f': return "\f";
                case '"': return "\"";
                case '\\': return "\\";
                case 'U':
                case 'u':
                {
                    int len = c == 'u' ? 4 : 8;
                    int cp;
                    if (i + len <= s.Length && int.TryParse(s.Substring(i, len), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out cp))
                    {
                        i += len;
                        // Code points that ConvertFromUtf32 rejects, such as surrogates, become
                        // "?".
                        try { return char.ConvertFromUtf32(cp); }
                        catch { return "?"; }
                    }
                    // Unparseable hex keeps the backslash and the letter; the digits are left to
                    // be read as ordinary characters.
                    return "\\" + c;
                }
                default: return "\\" + c;
            }
        }

        private static void SkipBraces(string s, ref int i)
        {
            // Expects i at '{' and returns with i just past the matching '}'. With unbalanced
            // braces, i ends at the end of the text.
            int depth = 0;
            bool str = false;
            while (i < s.Length)
            {
                char c = s[i];
                // Braces inside double-quoted strings are not counted, and a backslash skips the
                // character after it.
                if (str) { if (c == '\\') i++; else if (c == '"') str = false; }
                else if (c == '"') str = true;
                else if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) { i++; return; } }
                i++;
            }
        }

        private static bool Starts(string s, int i, string p)
        {
            // Ordinal prefix test at position i; fewer remaining characters than p.Length gives
            // false.
            return string.CompareOrdinal(s, i, p, 0, p.Length) == 0;
        }

        public class Table
        {
            /// <summary>
            /// The header text without brackets or surrounding quotes; "" for the root table.
            /// </summary>
            public string Name;
            /// <summary>
            /// True for "[[...]]" headers, where each occurrence is its own Table in order.
            /// </summary>
            public bool IsArray;
            /// <summary>
            /// Raw values keyed by unquoted key names.
            /// </summary>
            public Dictionary<string, string> Values = new Dictionary<string, string>();
        }
    }
    #endregion
}
