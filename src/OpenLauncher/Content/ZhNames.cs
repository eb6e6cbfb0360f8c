/*
 * Rewrites Chinese search text into English keywords through a phrase table built lazily on first
 * use. Ensure merges four sources in order: the embedded zh-names.json, the content.remoteZhNames
 * setting, the OverrideFile and the content.zhNames setting, with later entries overwriting
 * earlier ones. It also derives the CJK keys, sorted longest first. Both fields are guarded by
 * Lock; Reload clears them, and Translate snapshots both under the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>
    /// 中文搜索词映射：把“光影”“玻璃”这样的中文词换成平台上能搜到的英文。
    ///
    /// 词表来自内嵌资源（zh-names.json）、用户自己维护的 <see cref="OverrideFile"/>
    /// 以及设置项 <c>content.zhNames</c>，三者格式相同，后读入的覆盖先读入的。
    /// </summary>
    public static class ZhNames
    {
        /// <summary>
        /// Recomputed from Paths.DataDir on every read.
        /// </summary>
        public static string OverrideFile { get { return Path.Combine(Paths.DataDir, "zh-names.json"); } }

        private static Dictionary<string, string> _map;
        private static List<KeyValuePair<string, string>> _cjkKeys;    // 逐词翻译用，键按长度降序
        private static readonly object Lock = new object();

        public static IReadOnlyDictionary<string, string> Entries { get { lock (Lock) { Ensure(); return _map; } } }

        public static void Reload()
        {
            // Only drops the tables; nothing is read again until the next Entries or Translate
            // call.
            lock (Lock) { _map = null; _cjkKeys = null; }
        }

        private static void Ensure()
        {
            if (_map != null) return;
            lock (Lock)
            {
                if (_map != null) return;
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (Stream s = typeof(ZhNames).Assembly.GetManifestResourceStream("zh-names.json"))
                    {
                        if (s != null)
                        {
                            using (var r = new StreamReader(s, Encoding.UTF8))
                                Merge(map, JNode.Parse(r.ReadToEnd()));
                        }
                    }
                }
                catch (Exception ex) { Log.Warn("读取内置中文词表失败：" + ex.Message); }
                // Setting nodes are wrapped as {entries: …} so Merge reads them like a file; their
                // failures are ignored without logging, unlike the resource and the override file.
                try { Merge(map, JNode.Obj().Set("entries", Settings.GetNode("content.remoteZhNames"))); }
                catch { }
                try { if (File.Exists(OverrideFile)) Merge(map, JNode.ParseFile(OverrideFile)); }
                catch (Exception ex) { Log.Warn("读取中文词表失败：" + ex.Message); }

                try { Merge(map, JNode.Obj().Set("entries", Settings.GetNode("content.zhNames"))); }
                catch { }

                // 逐词翻译时先换长的（「暗影反射」「光影包」要先于「影」「包」「光」被换掉）
                _cjkKeys = map.Where(kv => ContainsCjk(kv.Key)).OrderByDescending(kv => kv.Key.Length).ToList();
                _map = map;
            }
        }

        /// <summary>
        /// Keys and values are trimmed, a pair with either side empty is skipped, and key matching
        /// ignores case.
        /// </summary>
        private static void Merge(Dictionary<string, string> map, JNode json)
        {
            foreach (var e in json["entries"].Props)
            {
                string zh = (e.Key ?? "").Trim();
                string en = (e.Value.Str ?? "").Trim();
                if (zh.Length > 0 && en.Length > 0) map[zh] = en;
            }
        }

        /// <summary>
        /// 把搜索框里的中文换成平台的关键词。
        ///
        /// 整句命中词表就直接换成对应的英文；不含中文的查询原样返回（去掉首尾空白）。
        /// 否则逐词替换词表里的中文词，再去掉剩下的中文字符；一个词都没命中就原样返回。
        /// </summary>
        public static string Translate(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return query;
            Dictionary<string, string> map;
            List<KeyValuePair<string, string>> cjkKeys;
            lock (Lock) { Ensure(); map = _map; cjkKeys = _cjkKeys; }      // Reload 可能随时把两者置空

            // A whole-query hit wins first; a query with no CJK character is returned trimmed and
            // otherwise untouched.
            string key = query.Trim();
            string en;
            if (map.TryGetValue(key, out en)) return en;
            if (!ContainsCjk(key)) return key;

            // 逐词翻译（键按长度降序）：真实搜索很少整句命中词表，
            // 比如「不用安装的光影模组」整段没有条目，但「光影」「模组」都在词表里。
            var sb = new StringBuilder(key);
            bool changed = false;
            // Each hit is replaced by its English value padded with spaces. Example: if 光影 maps to
            // shaders and 模组 to mods, 不用安装的光影模组 becomes 不用安装的 shaders  mods, and the pass below
            // reduces that to "shaders mods".
            foreach (var e in cjkKeys)
            {
                if (sb.ToString().IndexOf(e.Key, StringComparison.Ordinal) >= 0)
                {
                    sb.Replace(e.Key, " " + e.Value + " "); changed = true;
                }
            }
            if (!changed) return key;

            // 词表没覆盖到的 CJK 字符（「安装」之类的虚词）去掉
            var remainder = new StringBuilder(sb.ToString().Length);
            foreach (char c in sb.ToString()) remainder.Append(IsCjk(c) ? ' ' : c);
            string res = Regex.Replace(remainder.ToString(), @"\s+", " ").Trim();
            // If stripping leaves nothing, the trimmed original query is returned instead of an
            // empty string.
            return res.Length == 0 ? key : res;
        }

        public static bool ContainsCjk(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (IsCjk(c)) return true;
            return false;
        }

        /// <summary>
        /// Counts CJK ideographs, kana, CJK punctuation, full-width forms and any UTF-16 surrogate
        /// half. As a result, Translate also strips full-width Latin letters and characters outside
        /// the BMP, such as emoji.
        /// </summary>
        private static bool IsCjk(char c)
        {
            return (c >= 0x4e00 && c <= 0x9fff) || (c >= 0x3400 && c <= 0x4dbf)
                || (c >= 0xf900 && c <= 0xfaff) || (c >= 0x3040 && c <= 0x30ff)
                || (c >= 0x3000 && c <= 0x303f)
                || (c >= 0xff00 && c <= 0xffef) || char.IsSurrogate(c);
        }
    }
}
