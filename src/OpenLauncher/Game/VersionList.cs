/*
 * Fetches installable version lists. GetMinecraftAsync downloads the official manifest, saves it
 * to a cache file and keeps the parsed entries in memory for ten minutes. When the network fails,
 * it falls back to that file. FindAsync looks ids up in that list and refreshes once on a miss.
 * GetLoaderVersionsAsync dispatches to per-loader fetchers that query each project's metadata,
 * filter to the given Minecraft version and mark one entry as recommended, with NeoForgeToMc
 * mapping NeoForge numbers back to Minecraft versions for that filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    /// <summary>
    /// One entry of the official version manifest, plus display helpers.
    /// </summary>
    public class McVersionEntry
    {
        public string Id { get; set; }
        public string Type { get; set; }       // release snapshot old_alpha old_beta
        public string Url { get; set; }        // 版本 JSON 的地址（官方源）
        public string Sha1 { get; set; }
        public DateTime ReleaseTime { get; set; }
        public bool IsAprilFools { get; set; }

        public string TypeText
        {
            get
            {
                // The joke-release flag wins over the manifest type; unknown types are shown raw.
                if (IsAprilFools) return "愚人节版";
                switch (Type)
                {
                    case "release": return "正式版";
                    case "snapshot": return "快照版";
                    case "old_beta": return "远古 Beta";
                    case "old_alpha": return "远古 Alpha";
                    default: return Type;
                }
            }
        }
        /// <summary>
        /// Empty when the release time was missing or unparsable; otherwise the local calendar
        /// date.
        /// </summary>
        public string DateText => ReleaseTime == DateTime.MinValue ? "" : ReleaseTime.ToLocalTime().ToString("yyyy-MM-dd");
        public override string ToString() { return Id; }
    }

    public class LoaderVersionEntry
    {
        public LoaderType Loader { get; set; }
        public string Version { get; set; }      // 对用户展示的版本号
        public string FullVersion { get; set; }  // 安装器里使用的完整版本字符串（含 MC 前缀等）
        public bool Stable { get; set; } = true;
        public bool Recommended { get; set; }
        /// <summary>
        /// A recommended entry shows the recommended label, an unstable one shows the test label,
        /// and a plain stable one shows nothing.
        /// </summary>
        public string Tag => Recommended ? "推荐" : (Stable ? "" : "测试版");
        public override string ToString() { return Version; }
    }

    /// <summary>
    /// 从官方源拉取可安装的版本列表。结果会缓存到本地，离线时退回缓存。
    /// </summary>
    public static class VersionList
    {
        public const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

        /// <summary>
        /// Together with _cacheTime, holds the last parsed list and when it was built for the
        /// ten-minute reuse check.
        /// </summary>
        private static List<McVersionEntry> _cache;
        private static DateTime _cacheTime;
        private static string CacheFile => Path.Combine(Paths.Cache, "version_manifest_v2.json");

        public static async Task<List<McVersionEntry>> GetMinecraftAsync(bool force = false, CancellationToken ct = default(CancellationToken))
        {
            // force bypasses the in-memory reuse.
            if (!force && _cache != null && (DateTime.Now - _cacheTime).TotalMinutes < 10) return _cache;
            JNode root;
            try
            {
                root = await Http.GetJsonAsync(ManifestUrl, ct).ConfigureAwait(false);
                // Failure to write the cache file is ignored; the fresh data is still used.
                try { root.SaveFile(CacheFile); } catch { }
            }
            catch (Exception ex)
            {
                // Any fetch error falls back to the last saved manifest if one exists; otherwise
                // the error propagates.
                if (File.Exists(CacheFile))
                {
                    Log.Warn("获取版本列表失败，使用缓存：" + ex.Message);
                    root = JNode.ParseFile(CacheFile);
                }
                else throw;
            }
            var list = new List<McVersionEntry>();
            foreach (var e in root["versions"])
            {
                // Entries without a parsable time get MinValue, which keeps them out of the
                // joke-release check below. That check flags only snapshot entries in its short
                // window whose id does not look like a weekly snapshot, pre-release or release
                // candidate.
                var v = new McVersionEntry
                {
                    Id = e["id"].Str, Type = e["type"].Str, Url = e["url"].Str, Sha1 = e["sha1"].Str,
                    ReleaseTime = DateTime.TryParse(e["releaseTime"].Str, out DateTime t) ? t : DateTime.MinValue
                };
                // 4 月 1 日的快照形如 25w14craftmine / 3D Shareware v1.34，是玩的东西，单独标出
                v.IsAprilFools = v.Type == "snapshot" && v.ReleaseTime.Month == 4 && v.ReleaseTime.Day <= 2
                                 && !Regex.IsMatch(v.Id, @"^\d\dw\d\d[a-z]$|pre|rc|snapshot");
                list.Add(v);
            }
            // The cache is replaced only after a full parse.
            _cache = list;
            _cacheTime = DateTime.Now;
            return list;
        }

        public static async Task<McVersionEntry> FindAsync(string id, CancellationToken ct = default(CancellationToken))
        {
            var all = await GetMinecraftAsync(false, ct).ConfigureAwait(false);
            // A miss in the cached list forces one refresh before giving up with an exception.
            return all.FirstOrDefault(v => v.Id == id) ?? (await GetMinecraftAsync(true, ct).ConfigureAwait(false)).FirstOrDefault(v => v.Id == id)
                   ?? throw new Exception("官方版本列表里没有 " + id);
        }

        public static async Task<List<LoaderVersionEntry>> GetLoaderVersionsAsync(LoaderType loader, string mc, CancellationToken ct = default(CancellationToken))
        {
            switch (loader)
            {
                case LoaderType.Fabric: return await FabricAsync(mc, ct).ConfigureAwait(false);
                case LoaderType.Quilt: return await QuiltAsync(mc, ct).ConfigureAwait(false);
                case LoaderType.Forge: return await ForgeAsync(mc, ct).ConfigureAwait(false);
                case LoaderType.NeoForge: return await NeoForgeAsync(mc, ct).ConfigureAwait(false);
            }
            // Other loader types have no online list here and get an empty result.
            return new List<LoaderVersionEntry>();
        }

        private static async Task<List<LoaderVersionEntry>> FabricAsync(string mc, CancellationToken ct)
        {
            var root = await Http.GetJsonAsync("https://meta.fabricmc.net/v2/versions/loader/" + Uri.EscapeDataString(mc), ct).ConfigureAwait(false);
            var list = root.Select(n => new LoaderVersionEntry
            {
                Loader = LoaderType.Fabric, Version = n["loader"]["version"].Str, Stable = n["loader"]["stable"].BoolOr(true)
            }).Where(e => e.Version != null).ToList();
            // The service's own order is kept, so its first stable entry becomes the recommended
            // one.
            var stable = list.FirstOrDefault(e => e.Stable);
            if (stable != null) stable.Recommended = true;
            return list;
        }

        private static async Task<List<LoaderVersionEntry>> QuiltAsync(string mc, CancellationToken ct)
        {
            var root = await Http.GetJsonAsync("https://meta.quiltmc.org/v3/versions/loader/" + Uri.EscapeDataString(mc), ct).ConfigureAwait(false);
            // No stable flag is read here; any version containing beta counts as unstable.
            var list = root.Select(n => new LoaderVersionEntry
            {
                Loader = LoaderType.Quilt, Version = n["loader"]["version"].Str,
                Stable = !(n["loader"]["version"].Str ?? "").Contains("beta")
            }).Where(e => e.Version != null).ToList();
            var stable = list.FirstOrDefault(e => e.Stable);
            if (stable != null) stable.Recommended = true;
            return list;
        }

        private static async Task<List<LoaderVersionEntry>> ForgeAsync(string mc, CancellationToken ct)
        {
            var xml = await Http.GetStringAsync(
                "https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml", ct).ConfigureAwait(false);
            // The trailing dash keeps, e.g., 1.20 from matching 1.20.1 builds.
            string prefix = mc + "-";
            // The display version is the part after the prefix up to the next dash, e.g.
            // 1.7.10-10.13.4.1614-1.7.10 gives 10.13.4.1614, while FullVersion keeps the whole
            // string. The list is sorted newest first by Util.CompareVersion.
            var list = Regex.Matches(xml, @"<version>([^<]+)</version>").Cast<Match>().Select(m => m.Groups[1].Value)
                .Where(v => v.StartsWith(prefix, StringComparison.Ordinal))
                .Select(v => new LoaderVersionEntry { Loader = LoaderType.Forge, Version = v.Substring(prefix.Length).Split('-')[0], FullVersion = v })
                .OrderByDescending(e => e.Version, Comparer<string>.Create(Util.CompareVersion)).ToList();
            try
            {
                var proms = await Http.GetJsonAsync("https://files.minecraftforge.net/net/minecraftforge/forge/promotions_slim.json", ct, null, true, 10).ConfigureAwait(false);
                // Prefers the recommended promotion, otherwise the latest one. If neither matches
                // a listed version, nothing is marked. A fetch error is only logged, so the list
                // is still returned.
                string rec = proms["promos"][mc + "-recommended"].Str ?? proms["promos"][mc + "-latest"].Str;
                var m = list.FirstOrDefault(e => e.Version == rec);
                if (m != null) m.Recommended = true;
            }
            catch (Exception ex) { Log.Warn("Forge 推荐版本获取失败：" + ex.Message); }
            return list;
        }

        private static async Task<List<LoaderVersionEntry>> NeoForgeAsync(string mc, CancellationToken ct)
        {
            // 1.20.1 的 NeoForge 仍沿用 net.neoforged:forge 坐标，版本号带 MC 前缀
            const string mavenApi = "https://maven.neoforged.net/api/maven/versions/releases/";
            var list = new List<LoaderVersionEntry>();
            if (mc == "1.20.1")
            {
                // The prefix is cut off for display while FullVersion keeps it; beta builds count
                // as unstable.
                foreach (var v in (await Http.GetJsonAsync(mavenApi + "net/neoforged/forge", ct).ConfigureAwait(false))["versions"].StrList())
                    if (v.StartsWith("1.20.1-"))
                        list.Add(new LoaderVersionEntry { Loader = LoaderType.NeoForge, Version = v.Substring("1.20.1-".Length), FullVersion = v, Stable = !v.Contains("beta") });
            }
            else
            {
                // Each neoforge version is mapped back with NeoForgeToMc and kept only when it
                // equals mc; beta and alpha builds count as unstable.
                foreach (var v in (await Http.GetJsonAsync(mavenApi + "net/neoforged/neoforge", ct).ConfigureAwait(false))["versions"].StrList())
                    if (NeoForgeToMc(v) == mc)
                        list.Add(new LoaderVersionEntry { Loader = LoaderType.NeoForge, Version = v, FullVersion = v, Stable = !v.Contains("beta") && !v.Contains("alpha") });
            }
            // Sorting newest first makes the recommended entry the newest stable build.
            list = list.OrderByDescending(e => e.Version, Comparer<string>.Create(Util.CompareVersion)).ToList();
            var stable = list.FirstOrDefault(e => e.Stable);
            if (stable != null) stable.Recommended = true;
            return list;
        }

        /// <summary>NeoForge 版本号 → MC。26.1.2.14 → 26.1.2，21.0.167 → 1.21，20.4.0-beta(alpha) → 1.20.4</summary>
        public static string NeoForgeToMc(string neo)
        {
            // Any suffix after the first dash is ignored; fewer than three parts or a non-numeric
            // major gives null.
            string head = neo.Split('-')[0];
            var p = head.Split('.');
            if (p.Length < 3) return null;
            int major;
            if (!int.TryParse(p[0], out major)) return null;
            if (major >= 26) return p.Length >= 4 ? (p[2] == "0" ? p[0] + "." + p[1] : p[0] + "." + p[1] + "." + p[2]) : p[0] + "." + p[1];
            // Older numbers omit the leading 1., e.g. 20.2.3-beta gives 1.20.2, and a zero second
            // part such as 20.0.5 gives 1.20.
            return p[1] != "0" ? "1." + p[0] + "." + p[1] : "1." + p[0];
        }
    }
}
