/*
 * Wraps the Modrinth v2 REST API behind IContentProvider. Search, project details, version lists
 * and bulk SHA-1 lookups each build a path, then fetch JSON through GetAsync, which walks the
 * Mirrors.Expand candidates, or through PostAsync, which uses the official endpoint only. The JSON
 * is then mapped to ContentProject or ContentFile objects. Every failure except caller
 * cancellation passes through Wrap, so callers see a ContentException with a user-facing message
 * and the HTTP status, or 0. LoaderTags and ShownLoaders split Modrinth's mixed category list into
 * genre categories and the loader badges shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>
    /// Modrinth API v2 客户端：
    ///  - 一次 `/version_files/update` 就能把本地整夹 jar 的 SHA-1 反查为“平台上还有没有更新版本”；
    ///  - 文件一律按 SHA-1/SHA-512 识别，文件名不作为身份依据；
    ///  - 查询经由 <see cref="Mirrors"/> 展开的地址依次尝试。
    /// </summary>
    public class ModrinthProvider : IContentProvider
    {
        public ContentSource Source { get { return ContentSource.Modrinth; } }
        /// <summary>
        /// Base of every official URL; GetAsync is given a different base only by the v3
        /// organization lookup in GetAuthorAsync.
        /// </summary>
        public const string Api = "https://api.modrinth.com/v2";

        /// <summary>这几个是 Fabric/Forge 一类的“加载器分类标签”，它们混在 categories 里，要和 mod 自己的分类分开。</summary>
        private static readonly HashSet<string> LoaderTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "fabric", "forge", "neoforge", "quilt", "liteloader", "modloader", "rift", "risugami",
            "legacy-fabric", "ornithe", "nilloader", "babric", "bta-babric", "java-agent", "iris",
            "optifine", "canvas", "vanilla", "minecraft", "datapack", "bukkit", "spigot", "paper",
            "purpur", "folia", "sponge", "bungeecord", "velocity", "waterfall", "geyser",
        };
        /// <summary>
        /// Subset of LoaderTags that is kept, lower-cased, as a project's Loaders list; matching
        /// ignores case, so "Fabric" and "fabric" both count.
        /// </summary>
        private static readonly HashSet<string> ShownLoaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "fabric", "forge", "neoforge", "quilt", "liteloader", "iris", "optifine", "canvas", "vanilla", "datapack",
        };

        #region HTTP

        /// <summary>
        /// Tries each candidate URL from Mirrors.Expand in order and returns the first JSON that
        /// loads. A 404 is remembered and reported ahead of later errors, so a resource missing
        /// everywhere surfaces as not-found rather than as the last mirror's timeout. Cancellation
        /// by ct is rethrown unwrapped; if there are no candidates at all, the generic fallback
        /// exception is wrapped instead.
        /// </summary>
        internal static async Task<JNode> GetAsync(string pathAndQuery, CancellationToken ct, string api = Api)
        {
            string official = api + pathAndQuery;
            Exception last = null, notFound = null;
            foreach (string url in Mirrors.Expand(official))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    return await Http.GetJsonAsync(url, ct, null, false, 20).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    // 404 记下来优先报告；官方地址返回 404 时不再试镜像。
                    var st = ex as HttpStatusException;
                    if (st != null && st.Status == 404)
                    {
                        notFound = ex;
                        // A 404 from a mirror still lets the remaining candidates run; only a 404
                        // from the official address ends the loop at once.
                        if (url == official) break;
                    }
                }
            }
            // Priority: remembered 404, then the last failure of any kind, then the no-candidates
            // fallback; all go through Wrap.
            throw Wrap(notFound ?? last ?? new Exception("没有可用的地址"));
        }

        /// <summary>
        /// Posts to the official endpoint only, with no mirror fallback. The filter leaves an
        /// OperationCanceledException unwrapped only when ct itself was cancelled; a cancellation
        /// exception while ct is still live is wrapped like any other failure.
        /// </summary>
        internal static async Task<JNode> PostAsync(string path, JNode body, CancellationToken ct)
        {
            try
            {
                return await Http.PostJsonAsync(Api + path, body, null, ct, true, 30).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested) { throw Wrap(ex); }
        }

        /// <summary>
        /// Maps a failure to a ContentException with a user message and a code. 404, 429 and 410
        /// get specific texts, and any other HTTP status gets a generic text carrying its number.
        /// Non-HTTP failures use code 0. An existing ContentException is returned unchanged so
        /// nothing is wrapped twice.
        /// </summary>
        private static Exception Wrap(Exception ex)
        {
            if (ex is ContentException) return ex;
            var st = ex as HttpStatusException;
            if (st != null)
            {
                if (st.Status == 404) return new ContentException("Modrinth 上找不到该资源（可能已被删除或隐藏）", ex, 404);
                if (st.Status == 429) return new ContentException("Modrinth 请求过于频繁，请稍等一会儿再试", ex, 429);
                if (st.Status == 410) return new ContentException("Modrinth 接口已变更，请更新启动器", ex, 410);
                return new ContentException("Modrinth 返回错误（HTTP " + st.Status + "），请稍后重试或在设置中切换下载源", ex, st.Status);
            }
            if (ex is TimeoutException) return new ContentException("连接 Modrinth 超时，请检查网络或在 设置 → 下载 中切换下载源", ex, 0);
            // The inner exception's message is shown when one exists, otherwise the outer message.
            if (ex is HttpRequestException) return new ContentException("无法连接 Modrinth：" + ((ex.InnerException != null) ? ex.InnerException.Message : ex.Message), ex, 0);
            if (ex is FormatException) return new ContentException("Modrinth 返回了无法识别的数据（镜像可能异常），请稍后重试", ex, 0);
            return new ContentException("Modrinth 请求失败：" + ex.Message, ex, 0);
        }

        #endregion

        #region 搜索（Labrinth facets）

        //     注意：这里把 facets 里单个词也包成长度为 1 的数组 —— Modrinth 的写法是
        //     [[ "a", "b" ], ["c"]] 表示 AND，直接写成 ["a","b"] 是 OR，两者不一样。

        private static string Arr(IEnumerable<string> items) { return ContentJson.StrArr(items).ToJson(false); }

        /// <summary>
        /// Maps the launcher's content type to Modrinth's project_type slug; any type not listed,
        /// Mod included, becomes "mod".
        /// </summary>
        public static string TypeSlug(ContentType t)
        {
            switch (t)
            {
                case ContentType.Modpack: return "modpack";
                case ContentType.ResourcePack: return "resourcepack";
                case ContentType.Shader: return "shader";
                case ContentType.DataPack: return "datapack";
                default: return "mod";
            }
        }

        /// <summary>
        /// Inverse of TypeSlug. An unrecognised slug falls back on the loader list: a non-empty
        /// list made only of "datapack" gives DataPack. For example, ("mod", ["datapack"]) →
        /// DataPack, while ("mod", []) or ("mod", ["datapack","fabric"]) → Mod. The comparisons
        /// here are case-sensitive, unlike the HashSets.
        /// </summary>
        public static ContentType TypeFromSlug(string s, IEnumerable<string> loaders = null)
        {
            switch (s)
            {
                case "modpack": return ContentType.Modpack;
                case "resourcepack": return ContentType.ResourcePack;
                case "shader": return ContentType.Shader;
                case "datapack": return ContentType.DataPack;
            }
            // 没有可识别的 project_type 时，退回到“只有数据包加载器”这个特征。
            if (loaders != null)
            {
                // Materialised once so Count and All don't enumerate the source twice.
                var ls = loaders.ToList();
                if (ls.Count > 0 && ls.All(x => x == "datapack")) return ContentType.DataPack;
            }
            return ContentType.Mod;
        }

        /// <summary>点 “Quilt” 时也要给出 Fabric 系的结果（Quilt 兼容 Fabric mod）。</summary>
        internal static List<string> LoaderFilter(string loader)
        {
            // Null or empty means no loader filter, and callers then leave the loader facet or
            // query parameter out. Example: "Quilt" → ["quilt","fabric"], "Forge" → ["forge"].
            if (string.IsNullOrEmpty(loader)) return null;
            loader = loader.ToLowerInvariant();
            if (loader == "quilt") return new List<string> { "quilt", "fabric" };
            return new List<string> { loader };
        }

        private static string WebUrl(string typeSlug, string slug) { return "https://modrinth.com/" + typeSlug + "/" + slug; }

        /// <summary>
        /// Example: Type Mod, Loader "Quilt" and GameVersion " 1.20.1 " give facets
        /// [["project_type:mod"],["categories:quilt","categories:fabric"],["versions:1.20.1"]],
        /// i.e. mods for Quilt or Fabric on 1.20.1. Total is taken from total_hits so callers can
        /// page with Offset.
        /// </summary>
        public async Task<SearchResult> SearchAsync(SearchQuery q, CancellationToken ct)
        {
            var facets = JNode.Arr();

            string typeSlug = TypeSlug(q.Type); // 项目类型必须带上，否则会搜出一堆

            facets.Add(JNode.Arr().Add("project_type:" + typeSlug));

            // 只有 mod 和整合包按加载器分类筛选。
            if (q.Type == ContentType.Mod || q.Type == ContentType.Modpack)
            {
                var loaders = LoaderFilter(q.Loader);
                if (loaders != null)
                {
                    var g = JNode.Arr();
                    foreach (var l in loaders) g.Add("categories:" + l);
                    facets.Add(g);
                }
            }
            if (!string.IsNullOrWhiteSpace(q.GameVersion))
            {
                facets.Add(JNode.Arr().Add("versions:" + q.GameVersion.Trim()));
            }
            // Unknown or null sort keys fall back to relevance, so index only ever carries one of
            // these five values.
            string index;
            switch (q.Sort)
            {
                case "downloads": index = "downloads"; break;
                case "updated": index = "updated"; break;
                case "newest": index = "newest"; break;
                case "follows": index = "follows"; break;
                default: index = "relevance"; break;
            }
            // Blank text is passed as null, offset is floored at 0 and limit is clamped to 1..100.
            // Examples: Limit 0 → 1, Limit 250 → 100, Offset -5 → 0.
            string query = Http.Query(
                ("query", string.IsNullOrWhiteSpace(q.Text) ? null : q.Text.Trim()),
                ("facets", facets.ToJson(false)),
                ("index", index),
                ("offset", Math.Max(0, q.Offset).ToString()),
                ("limit", Math.Max(1, Math.Min(100, q.Limit)).ToString()));
            JNode j = await GetAsync("/search?" + query, ct).ConfigureAwait(false);
            var res = new SearchResult { Total = j["total_hits"].Int };
            foreach (JNode h in j["hits"])
            {
                // Raw categories feed both lists: Categories drops every loader tag, and Loaders
                // keeps only ShownLoaders entries, lower-cased. Without display_categories,
                // ["Fabric","optimization","bukkit"] gives Categories ["optimization"] and Loaders
                // ["fabric"]. Type is copied from the query, not read from the hit.
                var cats = h["categories"].StrList();
                // 没有 display_categories 时退回原始分类；两种情况都要把加载器标签滤掉。
                var p = new ContentProject
                {
                    Source = ContentSource.Modrinth,
                    Id = h["project_id"].Str,
                    Slug = h["slug"].Str,
                    Title = h["title"].Str,
                    Description = h["description"].Str,
                    Author = h["author"].Str,
                    IconUrl = NullIfEmpty(h["icon_url"].Str),
                    Downloads = h["downloads"].Long,
                    Updated = ContentJson.Date(h["date_modified"]),
                    Categories = (h["display_categories"].IsArr ? h["display_categories"].StrList() : cats)
                        .Where(c => !LoaderTags.Contains(c)).ToList(),
                    Loaders = cats.Where(c => ShownLoaders.Contains(c)).Select(c => c.ToLowerInvariant()).ToList(),
                    GameVersions = SortVersionsDesc(h["versions"].StrList()),
                    Type = q.Type,
                };
                // The slug is preferred for the link, with the id as fallback; the type section
                // comes from the query, not the hit.
                p.WebUrl = WebUrl(typeSlug, p.Slug ?? p.Id);
                res.Items.Add(p);
            }
            return res;
        }

        /// <summary>
        /// Interface entry point; always resolves the author, at the cost of one or two extra
        /// requests.
        /// </summary>
        public Task<ContentProject> GetProjectAsync(string id, CancellationToken ct) { return GetProjectAsync(id, ct, true); }

        /// <summary>
        /// 取项目详情。<paramref name="withAuthor"/> 为 false 时不取作者，省下额外的请求。
        /// </summary>
        internal async Task<ContentProject> GetProjectAsync(string id, CancellationToken ct, bool withAuthor)
        {
            // A null or empty id is rejected before any request; the id is escaped so characters
            // like "/" stay inside one path segment.
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException("id");
            JNode j = await GetAsync("/project/" + Uri.EscapeDataString(id), ct).ConfigureAwait(false);
            var p = ParseProject(j);
            // A failed author lookup is only logged, and the project is returned with Author
            // unset; cancellation still propagates.
            if (withAuthor)
            {
                // 项目详情里没有作者字段，需要时再多请求一次。
                try { p.Author = await GetAuthorAsync(j, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { Log.Warn("获取 Modrinth 作者失败 " + id + "：" + ex.Message); }
            }
            return p;
        }

        /// <summary>
        /// Null or empty ids are dropped and duplicates removed, then sent 100 per request. For
        /// example, 250 distinct ids → requests of 100, 100 and 50. Results are appended in
        /// response order, with no reordering to match the input.
        /// </summary>
        public async Task<List<ContentProject>> GetProjectsAsync(IEnumerable<string> ids, CancellationToken ct)
        {
            var list = new List<ContentProject>();
            var all = ids.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            for (int i = 0; i < all.Count; i += 100)
            {
                IEnumerable<string> chunk = all.Skip(i).Take(100);
                JNode arr = await GetAsync("/projects?" + Http.Query(("ids", Arr(chunk))), ct).ConfigureAwait(false);
                foreach (JNode j in arr) list.Add(ParseProject(j));
            }
            return list;
        }

        /// <summary>
        /// Maps a /project record to a ContentProject. categories and additional_categories are
        /// merged, loader tags removed and duplicates dropped. Loaders comes from the separate
        /// loaders field, unlike search hits. Author is left unset here.
        /// </summary>
        private static ContentProject ParseProject(JNode j)
        {
            var loaders = j["loaders"].StrList();
            // A missing project_type counts as "mod".
            string pt = j["project_type"].StrOr("mod");
            ContentType type = TypeFromSlug(pt, loaders);
            var cats = j["categories"].StrList(); cats.AddRange(j["additional_categories"].StrList());
            var p = new ContentProject
            {
                Source = ContentSource.Modrinth,
                Id = j["id"].Str,
                Slug = j["slug"].Str,
                Title = j["title"].Str,
                Description = j["description"].Str,   // 短简介
                IconUrl = NullIfEmpty(j["icon_url"].Str),
                Downloads = j["downloads"].Long,
                Updated = ContentJson.Date(j["updated"]),
                Categories = cats.Where(c => !LoaderTags.Contains(c)).Distinct().ToList(),
                Loaders = loaders.Where(c => ShownLoaders.Contains(c)).Select(c => c.ToLowerInvariant()).ToList(),
                GameVersions = SortVersionsDesc(j["game_versions"].StrList()),
                Type = type,
            };
            // The URL section is "datapack" when the type was detected as DataPack, otherwise the
            // raw project_type, so a "mod" project whose only loader is datapack links under
            // /datapack/.
            p.WebUrl = WebUrl(type == ContentType.DataPack ? "datapack" : pt, j["slug"].Str ?? j["id"].Str);
            return p;
        }

        /// <summary>
        /// 项目记录里没有作者字段：有组织（org）就取组织名，否则取 Owner 成员。
        /// </summary>
        private static async Task<string> GetAuthorAsync(JNode project, CancellationToken ct)
        {
            // The organisation lookup goes to the v3 base; any failure other than cancellation, or
            // an empty name, falls through to the member list.
            string orgId = project["organization"].Str;
            if (!string.IsNullOrEmpty(orgId))
            {
                try
                {
                    JNode org = await GetAsync("/organization/" + Uri.EscapeDataString(orgId), ct, "https://api.modrinth.com/v3").ConfigureAwait(false);
                    string name = org["name"].Str;
                    if (!string.IsNullOrEmpty(name)) return name;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { /* 失败就退回到成员列表 */ }
            }
            // Among team members, the first marked Owner by role or by is_owner wins; otherwise
            // the first listed member is used.
            JNode members = await GetAsync("/project/" + Uri.EscapeDataString(project["id"].Str) + "/members", ct).ConfigureAwait(false);
            JNode owner = null;
            foreach (JNode m in members)
            {
                if (m["role"].Str == "Owner" || m["is_owner"].Bool) { owner = m; break; }
            }
            owner = owner ?? members[0];
            return owner["user"]["username"].Str;
        }

        #endregion

        #region 版本 / 文件

        /// <summary>
        /// Filters versions server-side by loader (Quilt widened to Fabric) and by trimmed game
        /// version, without changelogs. Versions lacking a usable file are dropped, and the rest
        /// are ordered newest published first.
        /// </summary>
        public async Task<List<ContentFile>> GetFilesAsync(string projectId, string gameVersion, string loader, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(projectId)) throw new ArgumentNullException("projectId");
            var loaders = LoaderFilter(loader);
            string query = Http.Query(
                ("loaders", loaders == null ? null : Arr(loaders)),
                ("game_versions", string.IsNullOrWhiteSpace(gameVersion) ? null : Arr(new[] { gameVersion.Trim() })),
                ("include_changelog", "false"));
            JNode arr = await GetAsync("/project/" + Uri.EscapeDataString(projectId) + "/version?" + query, ct).ConfigureAwait(false);
            var list = new List<ContentFile>();
            foreach (JNode v in arr)
            {
                ContentFile f = ParseVersion(v, null);
                if (f != null) list.Add(f);
            }
            return list.OrderByDescending(f => f.Published).ToList();
        }

        /// <summary>
        /// fileId is used as a Modrinth version id in the path; a version without a downloadable
        /// file becomes a ContentException instead of a null result.
        /// </summary>
        public async Task<ContentFile> GetFileAsync(string projectId, string fileId, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(fileId)) throw new ArgumentNullException("fileId");
            JNode v = await GetAsync("/version/" + Uri.EscapeDataString(fileId), ct).ConfigureAwait(false);
            ContentFile f = ParseVersion(v, null);
            if (f == null) throw new ContentException("这个版本没有可下载的文件", null, 0);
            return f;
        }

        /// <summary>
        /// With preferSha1, the first file whose SHA-1 matches in any case is chosen; without it,
        /// the first primary file is chosen. If that finds nothing, the first primary file and then
        /// the first file are used, so a hash mismatch still yields the primary download. Returns
        /// null when the chosen file is null or has no url.
        /// </summary>
        internal static ContentFile ParseVersion(JNode v, string preferSha1 = null)
        {
            JNode file = null;
            foreach (JNode fu in v["files"])
            {
                if (preferSha1 != null && string.Equals(fu["hashes"]["sha1"].Str, preferSha1, StringComparison.OrdinalIgnoreCase)) { file = fu; break; }
                if (preferSha1 == null && fu["primary"].Bool) { file = fu; break; }
            }
            if (file == null)
            {
                foreach (JNode fu in v["files"]) if (fu["primary"].Bool) { file = fu; break; }
                if (file == null) file = v["files"][0];
            }
            if (file.IsNull || string.IsNullOrEmpty(file["url"].Str)) return null;

            var f = new ContentFile
            {
                Source = ContentSource.Modrinth,
                ProjectId = v["project_id"].Str,
                FileId = v["id"].Str,
                DisplayName = v["name"].Str ?? v["version_number"].Str,
                VersionNumber = v["version_number"].Str,
                FileName = file["filename"].Str ?? Path.GetFileName(Uri.UnescapeDataString(new Uri(file["url"].Str).AbsolutePath)),
                Url = file["url"].Str,
                Sha1 = file["hashes"]["sha1"].Str,
                Sha512 = file["hashes"]["sha512"].Str,
                Size = file["size"].Long,
                GameVersions = v["game_versions"].StrList(),
                Loaders = v["loaders"].StrList().Select(x => x.ToLowerInvariant()).ToList(),
                ReleaseType = v["version_type"].StrOr("release"),
                Published = ContentJson.Date(v["date_published"]),
            };
            // Only required and optional dependencies are kept; any other or missing
            // dependency_type is skipped.
            foreach (JNode d in v["dependencies"])
            {
                string t = d["dependency_type"].Str;
                if (t != "required" && t != "optional") continue;
                var dep = new ContentDependency
                {
                    ProjectId = d["project_id"].Str,
                    FileId = d["version_id"].Str,
                    FileName = d["file_name"].Str,     // 只有外部依赖（没在 Modrinth 上）才有这个字段
                    Required = t == "required",
                };
                f.Dependencies.Add(dep);
            }
            return f;
        }

        /// <summary>SHA-1 → 该版本。查询前哈希一律转小写。</summary>
        public static async Task<Dictionary<string, JNode>> LookupHashesAsync(IEnumerable<string> sha1s, CancellationToken ct)
        {
            // Hashes are lower-cased and de-duplicated, then posted 500 per request. For example,
            // 1,200 hashes → 500, 500 and 200. Response keys land in a case-insensitive
            // dictionary, so callers may look up with either case.
            var result = new Dictionary<string, JNode>(StringComparer.OrdinalIgnoreCase);
            var all = sha1s.Where(h => !string.IsNullOrEmpty(h)).Select(h => h.ToLowerInvariant()).Distinct().ToList();
            for (int i = 0; i < all.Count; i += 500)
            {
                var body = JNode.Obj().Set("hashes", ContentJson.StrArr(all.Skip(i).Take(500))).Set("algorithm", "sha1");
                JNode obj = await PostAsync("/version_files", body, ct).ConfigureAwait(false);
                foreach (var kv in obj.Props) result[kv.Key] = kv.Value;
            }
            return result;
        }

        /// <summary>
        /// 用本地哈希反查“当前平台上的最新版本”。<paramref name="loaders"/>/<paramref name="gameVersions"/>
        /// 传实例的环境 —— 这样不会把一个 Fabric 整合包的 mod 升到一个连自己都跑不起来的版本。
        /// 找不到的（手动下的、改过的、平台没有的）不会出现在返回里。
        /// </summary>
        public static async Task<Dictionary<string, JNode>> LookupUpdatesAsync(IEnumerable<string> sha1s, IList<string> loaders, IList<string> gameVersions, CancellationToken ct)
        {
            // Same de-duplication, 500-per-request batching and case-insensitive keys as
            // LookupHashesAsync, posted to /version_files/update.
            var result = new Dictionary<string, JNode>(StringComparer.OrdinalIgnoreCase);
            var all = sha1s.Where(h => !string.IsNullOrEmpty(h)).Select(h => h.ToLowerInvariant()).Distinct().ToList();
            for (int i = 0; i < all.Count; i += 500)
            {
                var body = JNode.Obj()
                    .Set("hashes", ContentJson.StrArr(all.Skip(i).Take(500)))
                    .Set("algorithm", "sha1");
                // A null or empty filter leaves that field out of the body entirely rather than
                // sending an empty array.
                if (loaders != null && loaders.Count > 0) body.Set("loaders", ContentJson.StrArr(loaders));
                if (gameVersions != null && gameVersions.Count > 0) body.Set("game_versions", ContentJson.StrArr(gameVersions));
                JNode obj = await PostAsync("/version_files/update", body, ct).ConfigureAwait(false);
                foreach (var kv in obj.Props) result[kv.Key] = kv.Value;
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Turns "" into null so an empty icon_url reads as no icon.
        /// </summary>
        private static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        /// <summary>
        /// Drops exact duplicate strings (case-sensitive) and sorts newest first by negating
        /// ContentService.CompareGameVersion; a new list is returned and the input is not modified.
        /// </summary>
        internal static List<string> SortVersionsDesc(List<string> versions)
        {
            var v = versions.Distinct().ToList();
            v.Sort((a, b) => -ContentService.CompareGameVersion(a, b));
            return v;
        }
    }
}
