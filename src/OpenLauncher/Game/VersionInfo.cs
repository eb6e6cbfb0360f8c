/*
 * Builds one merged version description by following inheritsFrom links from a leaf version JSON
 * through its parents, folding each parent under the accumulated child with Merge. The merged JSON
 * and the chain of ids feed property getters for launch data such as main class, assets id and
 * Java major. The Minecraft version and the installed loaders are not read from one field. They
 * are inferred from declared fields, the chain, library coordinates and the id, and are computed
 * on first access and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    /// <summary>
    /// 一份已合并 inheritsFrom 的版本 JSON。这是启动、补全、显示的统一数据源。
    /// </summary>
    public class VersionInfo
    {
        public string Id { get; private set; }
        public JNode Json { get; private set; }
        /// <summary>合并链，顺序为[叶, 父, …]</summary>
        public List<string> Chain { get; } = new List<string>();

        public string MainClass => Json["mainClass"].Str;
        public string Type => Json["type"].StrOr("release");
        /// <summary>
        /// Prefers assetIndex.id, then the older assets field, then falls back to legacy.
        /// </summary>
        public string AssetsId => Json["assetIndex"]["id"].Str ?? Json["assets"].Str ?? "legacy";
        /// <summary>
        /// True only for the older single-string argument format: no arguments object but a
        /// minecraftArguments string.
        /// </summary>
        public bool IsLegacyArguments => Json["arguments"].IsNull && Json["minecraftArguments"].Str != null;
        public DateTime ReleaseTime
        {
            get
            {
                DateTime t;
                // Missing or unparsable times become DateTime.MinValue, which GuessJavaMajor
                // treats as unknown.
                return DateTime.TryParse(Json["releaseTime"].Str, out t) ? t : DateTime.MinValue;
            }
        }
        public int JavaMajor
        {
            get
            {
                JNode jv = Json["javaVersion"]["majorVersion"];
                // The declared majorVersion wins; without it the major is estimated from McVersion
                // and ReleaseTime.
                if (!jv.IsNull) return jv.Int;
                return GuessJavaMajor(McVersion, ReleaseTime);
            }
        }
        public string JavaComponent => Json["javaVersion"]["component"].Str;

        /// <summary>没有 javaVersion 字段（1.16.5 及更早）时的兜底</summary>
        public static int GuessJavaMajor(string mc, DateTime release)
        {
            // A known release time before the cutoff settles on 8 without looking at the version
            // string. Otherwise, thresholds compared with Util.CompareVersion pick the major; e.g.
            // a version at or above 1.17 but below 1.18 gets 16.
            if (release != DateTime.MinValue && release < new DateTime(2021, 5, 1)) return 8;
            if (mc == null) return 8;
            if (Util.CompareVersion(mc, "1.17") < 0) return 8;
            if (Util.CompareVersion(mc, "1.18") < 0) return 16;
            if (Util.CompareVersion(mc, "1.20.5") < 0) return 17;
            if (Util.CompareVersion(mc, "26") < 0) return 21;
            return 25;
        }

        // ---------------------------------------------------------- 识别
        private string _mc;
        /// <summary>
        /// Detected once and cached; later changes to Json are not reflected.
        /// </summary>
        public string McVersion => _mc ?? (_mc = DetectMcVersion());
        private List<LoaderInfo> _loaders;
        public List<LoaderInfo> Loaders => _loaders ?? (_loaders = DetectLoaders());
        public LoaderType PrimaryLoader
        {
            get
            {
                // The main loader is the first one that is not OptiFine or LiteLoader; e.g.
                // [OptiFine, Forge] gives Forge. Failing that, it falls back to the first detected
                // loader, then None.
                LoaderType primary = Loaders.Select(l => l.Type)
                    .FirstOrDefault(t => t != LoaderType.OptiFine && t != LoaderType.LiteLoader);
                if (primary != default(LoaderType)) return primary;
                return Loaders.Count > 0 ? Loaders[0].Type : LoaderType.None;
            }
        }
        /// <summary>
        /// A version with no loaders, or with only OptiFine, is not modded; LiteLoader does count.
        /// </summary>
        public bool IsModded => Loaders.Any(l => l.Type != LoaderType.OptiFine);

        /// <summary>
        /// Reads the leaf JSON and then each inheritsFrom parent, up to eight files in all, with
        /// Chain recording ids leaf first. A missing leaf and a missing parent raise different
        /// FileNotFoundException messages.
        /// </summary>
        public static VersionInfo Load(GameRepo repo, string id)
        {
            var vi = new VersionInfo { Id = id };
            JNode merged = null;
            string cur = id;
            for (int depth = 0; cur != null && depth < 8; depth++)
            {
                string file = repo.VersionJson(cur);
                if (!File.Exists(file))
                    throw depth == 0 ? new FileNotFoundException("找不到版本 " + cur + " 的 JSON")
                                     : new FileNotFoundException("版本 " + id + " 依赖的原版 " + cur + " 不存在，请重新安装或补全文件");
                var j = JNode.ParseFile(file);
                vi.Chain.Add(cur);
                // The accumulated JSON is always passed as the child, so nearer versions override
                // farther ones.
                merged = merged == null ? j : Merge(merged, j);
                cur = j["inheritsFrom"].Str;
                if (vi.Chain.Contains(cur)) break; // 循环依赖
            }
            // The merged result stands alone, so the link is removed and the id is set to the
            // requested one rather than any parent's.
            merged.Remove("inheritsFrom");
            merged.Set("id", id);
            vi.Json = merged;
            return vi;
        }

        /// <summary>用于校验阶段：直接吃一段 JSON 文本而不碰文件系统</summary>
        public static VersionInfo FromJson(string id, JNode json)
        {
            // Chain holds only the given id, so McVersion cannot come from an inheritance chain
            // here.
            return new VersionInfo { Id = id, Json = json, Chain = { id } };
        }

        /// <summary>child 覆盖 parent：libraries 按 name 去重（保留 child 优先），arguments 两侧拼接，其余字段 child 直接替换</summary>
        public static JNode Merge(JNode child, JNode parent)
        {
            // Starts from a copy of the parent so neither input is modified and parent-only fields
            // survive.
            JNode merged = parent.Clone();
            foreach (var p in child.Props)
            {
                switch (p.Key)
                {
                    case "libraries":
                    {
                        JNode libs = JNode.Arr();
                        var seen = new HashSet<string>();
                        foreach (var l in p.Value)
                        {
                            libs.Add(l.Clone());
                            var m = Maven.Parse(l["name"].Str);
                            // The dedupe key combines the Maven key, whether natives is present
                            // and the serialized rules, so entries that differ in natives or rules
                            // are both kept. Child libraries come first in the result.
                            if (m != null) seen.Add(m.Key + "|" + l["natives"].IsNull + "|" + RulesKey(l));
                        }
                        foreach (var l in parent["libraries"])
                        {
                            var m = Maven.Parse(l["name"].Str);
                            // Parent libraries that match a child key are dropped; ones whose name
                            // does not parse are always kept.
                            if (m != null && seen.Contains(m.Key + "|" + l["natives"].IsNull + "|" + RulesKey(l))) continue;
                            libs.Add(l.Clone());
                        }
                        merged.Set("libraries", libs);
                        break;
                    }
                    case "arguments":
                    {
                        // For every argument list the child has, the parent's entries stay first
                        // and the child's are appended after them.
                        JNode args = merged["arguments"].IsObj ? merged["arguments"] : JNode.Obj();
                        foreach (var k in p.Value.Props)
                        {
                            JNode list = args[k.Key].IsArr ? args[k.Key] : JNode.Arr();
                            foreach (var v in k.Value) list.Add(v.Clone());
                            args.Set(k.Key, list);
                        }
                        merged.Set("arguments", args);
                        break;
                    }
                    default:
                        // Any other child field replaces the parent's value wholesale.
                        merged.Set(p.Key, p.Value.Clone());
                        break;
                }
            }
            return merged;
        }

        private static string RulesKey(JNode lib)
        {
            // Rules are compared by their JSON text; a library with no rules gets an empty key.
            return lib["rules"].IsNull ? "" : lib["rules"].ToJson(false);
        }

        /// <summary>从 JSON 各处把版本化依赖里的那个版本抠出来，抠不到时从 Id 里匹配，再不行退回 AssetsId</summary>
        private string DetectMcVersion()
        {
            // 最好：显式标注
            string declared = Json["openlauncher"]["mc"].Str ?? Json["clientVersion"].Str;
            if (!string.IsNullOrEmpty(declared)) return declared;
            // 继承链的最末端就是原版
            if (Chain.Count > 1) return Chain[Chain.Count - 1];
            // Without declarations or a chain, library coordinates give the version; e.g. a Forge
            // artifact version 1.20.1-47.2.0 yields 1.20.1.
            foreach (var l in Json["libraries"])
            {
                var m = Maven.Parse(l["name"].Str);
                if (m == null) continue;
                if (m.Group == "net.fabricmc" && m.Artifact == "intermediary") return m.Version;
                if (m.Group == "org.quiltmc" && m.Artifact == "hashed") return m.Version;
                if (m.Group == "net.minecraftforge" && (m.Artifact == "forge" || m.Artifact == "fmlloader")
                    && m.Version.Contains("-")) return m.Version.Split('-')[0];
            }
            // Next comes the first patches entry, then a version-like pattern in the id (e.g. id
            // Pack-1.19.2 gives 1.19.2); with no match, AssetsId is used.
            var patchVer = Json["patches"][0]["version"].Str;
            if (!string.IsNullOrEmpty(patchVer)) return patchVer;
            var mm = Regex.Match(Id, @"(\d+\.\d+(\.\d+)?(-(pre|rc|snapshot)-?\d+)?|\d\dw\d\d[a-z])");
            return mm.Success ? mm.Groups[1].Value : AssetsId;
        }

        /// <summary>
        /// Scans library coordinates and keeps the first version seen per loader type. It then
        /// applies the NeoForge-over-Forge rule, the explicit openlauncher.loaders entries and the
        /// modlauncher fallback, in that order.
        /// </summary>
        private List<LoaderInfo> DetectLoaders()
        {
            var list = new List<LoaderInfo>();
            void add(LoaderType t, string ver)
            {
                if (!list.Any(x => x.Type == t)) list.Add(new LoaderInfo { Type = t, Version = ver });
            }
            foreach (var l in Json["libraries"])
            {
                var m = Maven.Parse(l["name"].Str);
                if (m == null) continue;
                switch (m.Group)
                {
                    case "net.neoforged":
                        if (m.Artifact != "neoforge" && m.Artifact != "forge") break;
                        // Under the forge artifact the version is the last dash segment, e.g.
                        // 1.20.1-47.1.100 gives 47.1.100; the neoforge artifact's version is used
                        // as is.
                        add(LoaderType.NeoForge, m.Version.Contains("-") && m.Artifact == "forge" ? m.Version.Split('-').Last() : m.Version);
                        break;
                    case "net.neoforged.fancymodloader":
                        // This library shows NeoForge is present but carries no loader version, so
                        // it adds a null version unless NeoForge was already found.
                        if (m.Artifact == "loader") add(LoaderType.NeoForge, null);
                        break;
                    case "net.minecraftforge":
                        if (m.Artifact != "forge" && m.Artifact != "fmlloader" && m.Artifact != "minecraftforge") break;
                        string fv = m.Version;
                        var pair = fv.Split('-'); // 48.1.0 或 mc-48.1.0
                        // Takes the second dash segment, e.g. 1.12.2-14.23.5.2859 gives
                        // 14.23.5.2859; a version without a dash is kept whole.
                        if (pair.Length >= 2) fv = pair[1];
                        add(LoaderType.Forge, fv);
                        break;
                    case "net.fabricmc":
                        if (m.Artifact == "fabric-loader") add(LoaderType.Fabric, m.Version);
                        break;
                    case "org.quiltmc":
                        if (m.Artifact == "quilt-loader") add(LoaderType.Quilt, m.Version);
                        break;
                    case "optifine":
                        if (m.Artifact != "OptiFine" && m.Artifact != "optifine") break;
                        // Drops everything up to the first underscore, e.g. 1.20.1_HD_U_I6 gives
                        // HD_U_I6.
                        add(LoaderType.OptiFine, m.Version.Contains("_") ? m.Version.Substring(m.Version.IndexOf('_') + 1) : m.Version);
                        break;
                    case "com.mumfrey":
                        if (m.Artifact == "liteloader") add(LoaderType.LiteLoader, m.Version);
                        break;
                }
            }
            // NeoForge 是 Forge 的继任，两者同时装是没有意义的（极少数包会两个都列）
            if (list.Any(x => x.Type == LoaderType.NeoForge)) list.RemoveAll(x => x.Type == LoaderType.Forge);
            // OpenLauncher 自己写进来的精确版本，优先于上面的推断
            foreach (var o in Json["openlauncher"]["loaders"])
            {
                LoaderType t;
                // Unparsable type names are ignored; a parsed one replaces any detected entry of
                // that type, which moves it to the end of the list.
                if (Enum.TryParse(o["type"].Str, out t))
                {
                    list.RemoveAll(x => x.Type == t);
                    list.Add(new LoaderInfo { Type = t, Version = o["version"].Str });
                }
            }
            // modlauncher 的入口类是给 Forge/NeoForge 用的，即便 libraries 里没有 artifact 匹配（某些魔改）也应记录
            if (Json["mainClass"].Str == "cpw.mods.modlauncher.Launcher"
                && !list.Any(x => x.Type == LoaderType.Forge || x.Type == LoaderType.NeoForge))
                list.Add(new LoaderInfo { Type = LoaderType.Forge });
            return list;
        }
    }
}
