/*
 * Talks to the CurseForge REST API for searching, fetching projects and files, and turning the
 * JSON into ContentProject and ContentFile objects. Every request goes through SendAsync. It tries
 * the official endpoint with the configured API key and/or the addresses from Mirrors.Expand, in
 * order, and turns the collected failures into one ContentException. Static helpers map between
 * ContentType and CurseForge class IDs, and between loader names and loader type IDs. Other
 * helpers build CDN and site download addresses, which ParseFile uses as primary and fallback file
 * URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>CurseForge（Eternal / api.curseforge.com/v1）。</summary>
    public class CurseForgeProvider : IContentProvider
    {
        /// <summary>
        /// Base for every request path. SendAsync appends paths such as /mods/search, and only this
        /// exact address counts as official and gets the key header.
        /// </summary>
        public const string Api = "https://api.curseforge.com/v1";

        // 基础常量
        public const int GameId = 432;
        /// <summary>
        /// Class IDs are sent as classId in searches and read back from each project. ClassId and
        /// TypeFromClass map four of them both ways and treat everything else as a mod.
        /// </summary>
        public const int ClassMod = 6;
        public const int ClassModpack = 4471;
        public const int ClassResourcePack = 12;
        public const int ClassShader = 6552;
        public const int ClassDataPack = 6945;
        public const int ClassWorld = 17;

        public ContentSource Source { get { return ContentSource.CurseForge; } }

        // ---------- 工具 ----------

        public static int ClassId(ContentType t)
        {
            // Any type without its own case, Mod included, maps to ClassMod, so a search always
            // sends some classId.
            switch (t)
            {
                case ContentType.Modpack: return ClassModpack;
                case ContentType.ResourcePack: return ClassResourcePack;
                case ContentType.Shader: return ClassShader;
                case ContentType.DataPack: return ClassDataPack;
            }
            return ClassMod;
        }

        public static ContentType TypeFromClass(int classId)
        {
            // Inverse of ClassId. Any class not listed, ClassWorld included, becomes
            // ContentType.Mod.
            switch (classId)
            {
                case ClassModpack: return ContentType.Modpack;
                case ClassResourcePack: return ContentType.ResourcePack;
                case ClassShader: return ContentType.Shader;
                case ClassDataPack: return ContentType.DataPack;
            }
            return ContentType.Mod;
        }

        /// <summary>名称 → ModLoaderType 枚举值（CurseForge）；0=Any。</summary>
        public static int LoaderTypeId(string loader)
        {
            // Matching ignores case. Null or an unrecognised name gives 0, which callers treat as
            // no loader filter. Example: "NeoForge" → "neoforge" → 6.
            switch ((loader ?? "").ToLowerInvariant())
            {
                case "forge": return 1;
                case "liteloader": return 3;
                case "fabric": return 4;
                case "quilt": return 5;
                case "neoforge": return 6;
            }
            return 0;
        }

        /// <summary>ModLoaderType → 与 Modrinth 统一的加载器名；未知返回 null。</summary>
        public static string LoaderSlug(int id)
        {
            // Inverse of LoaderTypeId for the five known IDs. 0 or any other ID gives null, so
            // ParseMod skips that index entry's loader.
            switch (id)
            {
                case 1: return "forge";
                case 3: return "liteloader";
                case 4: return "fabric";
                case 5: return "quilt";
                case 6: return "neoforge";
            }
            return null;
        }

        private static string WebSection(ContentType t)
        {
            // Website section used to build a project address when the API gives no websiteUrl.
            // Unlisted types fall back to the mods section.
            switch (t)
            {
                case ContentType.Modpack: return "modpacks";
                case ContentType.ResourcePack: return "texture-packs";
                case ContentType.Shader: return "shaders";
                case ContentType.DataPack: return "data-packs";
            }
            return "mc-mods";
        }

        // ---------- 镜像 + Key 的请求通道 ----------

        // 只有官方地址挂 x-api-key；镜像地址按 Mirrors.Expand 的结果原样发出去，不插请求头。
        internal static Task<JNode> GetAsync(string pathAndQuery, CancellationToken ct)
        {
            // A null body makes SendAsync issue a GET.
            return SendAsync(pathAndQuery, null, ct);
        }

        internal static Task<JNode> PostAsync(string path, JNode body, CancellationToken ct)
        {
            // A non-null body makes SendAsync POST it as JSON.
            return SendAsync(path, body, ct);
        }

        /// <summary>按设置决定从哪个地址取；拿不到结果就退一级、再退一级。</summary>
        private static async Task<JNode> SendAsync(string path, JNode body, CancellationToken ct)
        {
            // Mirror URLs are told apart from this address by plain string equality, both when
            // building attempts and when classifying failures.
            string official = Api + path;
            // A null or blank setting means no key. The key is trimmed before it goes into the
            // header.
            string key = (Settings.CurseForgeApiKey ?? "").Trim();
            bool hasKey = key.Length > 0;

            // 有 Key 时先试官方，除非设置为仅官方，否则再退到镜像；没有 Key 只走镜像。
            List<(string Url, bool WithKey)> attempts = new List<(string, bool)>();
            // Example with a key and a non-OfficialOnly mode: the official URL with the key, then
            // each Expand result that differs from it, without the key. With OfficialOnly the list
            // holds only the official entry.
            if (hasKey)
            {
                attempts.Add((official, true));
                if (Settings.ModSource != SourceMode.OfficialOnly)
                    foreach (string u in Mirrors.Expand(official)) if (u != official) attempts.Add((u, false));
            }
            else
            {
                // Without a key, every Expand result is tried without a header. If that includes
                // the official address, a 401/403 from it sets officialDenied.
                foreach (string u in Mirrors.Expand(official)) attempts.Add((u, false));
            }

            // last holds the most recent failure of any attempt and becomes the inner exception of
            // whatever is thrown. mirrorError holds only the first non-official failure.
            Exception last = null;
            Exception mirrorError = null;
            bool notFound = false, officialDenied = false;
            // Attempts run strictly in order. The first success returns at once and later
            // addresses are never contacted.
            foreach (var a in attempts)
            {
                // Checked before each attempt, so a cancel between attempts stops the loop instead
                // of starting another request.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var headers = a.WithKey ? new Dictionary<string, string> { { "x-api-key", key } } : null;
                    return body == null
                        ? await Http.GetJsonAsync(a.Url, ct, headers, false, 20).ConfigureAwait(false)
                        : await Http.PostJsonAsync(a.Url, body, headers, ct, false, 30).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancellation of this caller's token escapes. An
                    // OperationCanceledException while ct is not cancelled goes to the general
                    // handler, and the next address is tried.
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    bool isOfficial = a.Url == official;
                    // Status codes decide the final message: 404 counts from any address, 401/403
                    // only from the official one.
                    HttpStatusException hs = ex as HttpStatusException;
                    if (hs != null)
                    {
                        if (hs.Status == 404) notFound = true;
                        if (isOfficial && (hs.Status == 401 || hs.Status == 403)) officialDenied = true;
                    }
                    if (!isOfficial && mirrorError == null) mirrorError = ex;
                    Log.Warn("CurseForge 请求失败 " + a.Url + "：" + ex.Message);
                }
            }
            // Order of the final errors: a 404 anywhere wins even if other addresses failed
            // differently. Next comes a rejected key, then a keyless official denial, then a
            // generic connection error.
            if (notFound) throw new ContentException("CurseForge 上找不到该资源（可能已被删除）", last, 404);
            // The key is blamed only when no mirror also failed. With a key plus a mirror failure,
            // this falls through to the generic message built from last.
            if (officialDenied && hasKey && mirrorError == null)
                throw new ContentException("CurseForge 拒绝了请求：API Key 无效或已过期，请在 设置 → 下载 中检查", last, 403);
            // hasKey false means the official URL was called without a header, so the denial
            // concerns the missing key.
            if (officialDenied && !hasKey)
            {
                // 没填 Key 时官方接口不可用，提示用户稍后重试、换来源或填写 Key
                string tail = mirrorError == null ? "" : "（镜像：" + Describe(mirrorError) + "）";
                throw new ContentException("CurseForge 暂时无法访问：免 Key 的公益镜像 MCIM 连接失败" + tail
                    + "，而官方接口需要 API Key。可以稍后重试、改用 Modrinth，或在 设置 → 下载 中填写自己的 CurseForge API Key。", last, 403);
            }
            // last is null only when the attempt list was empty, i.e. there was no key and Expand
            // returned nothing.
            throw new ContentException("无法连接 CurseForge：" + Describe(last ?? new Exception("没有可用的地址")), last, 0);
        }

        private static string Describe(Exception ex)
        {
            // Short reason for messages. 502/503 get an extra unavailable note and other statuses
            // just the number. Other exceptions prefer the inner exception's message over the
            // outer one.
            HttpStatusException hs = ex as HttpStatusException;
            if (hs != null) return hs.Status == 503 || hs.Status == 502
                ? "HTTP " + hs.Status + " 服务暂不可用"
                : "HTTP " + hs.Status;
            if (ex is TimeoutException) return "连接超时";
            if (ex is FormatException) return "返回了无法识别的数据";
            return (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
        }

        // ---------- 搜索 ----------

        public async Task<SearchResult> SearchAsync(SearchQuery q, CancellationToken ct)
        {
            // Clamps paging so limit stays in 1–50 and offset + limit never exceeds 10000.
            // Example: Limit 80, Offset 9990 → limit 50, offset min(9990, 9950) = 9950. A negative
            // offset becomes 0.
            int limit = Math.Max(1, Math.Min(50, q.Limit));
            int offset = Math.Max(0, Math.Min(q.Offset, 10000 - limit));

            string sortField;
            // Null or unknown sort names fall to the default field.
            switch (q.Sort)
            {
                case "downloads": sortField = "6"; break;
                case "updated": sortField = "3"; break;
                case "newest": sortField = "11"; break;
                case "popularity": sortField = "2"; break;
                default: sortField = "1"; break;               // Featured
            }

            // modLoaderType 仅针对模组 / 模组整合包
            string loader = null;
            if (q.Type == ContentType.Mod || q.Type == ContentType.Modpack)
            {
                // Quilt is searched as Fabric. Other names go through LoaderTypeId unchanged, and
                // an unknown loader adds no filter.
                int lt = LoaderTypeId((q.Loader ?? "").ToLowerInvariant() == "quilt" ? "fabric" : q.Loader);
                if (lt > 0) loader = lt.ToString();
            }

            // Blank text and blank version are passed as null rather than as empty strings.
            string pathq = Http.Query(new (string, string)[]
            {
                ("gameId", GameId.ToString()),
                ("classId", ClassId(q.Type).ToString()),
                ("searchFilter", string.IsNullOrWhiteSpace(q.Text) ? null : q.Text.Trim()),
                ("gameVersion", string.IsNullOrWhiteSpace(q.GameVersion) ? null : q.GameVersion.Trim()),
                ("modLoaderType", loader),
                ("sortField", sortField),
                ("sortOrder", "desc"),
                ("index", offset.ToString()),
                ("pageSize", limit.ToString())
            });

            JNode root = await GetAsync("/mods/search?" + pathq, ct).ConfigureAwait(false);
            SearchResult res = new SearchResult();
            // Total is capped at 10000 to match the offset clamp, so callers are not told of pages
            // they cannot reach.
            res.Total = Math.Min(10000, root["pagination"]["totalCount"].Int);
            // Each hit is parsed with the requested type as fallback for a missing classId.
            foreach (JNode m in root["data"])
                res.Items.Add(ParseMod(m, q.Type));
            return res;
        }

        public async Task<ContentProject> GetProjectAsync(string id, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException("id");
            JNode root = await GetAsync("/mods/" + Uri.EscapeDataString(id), ct).ConfigureAwait(false);
            return ParseMod(root["data"], null);
        }

        public async Task<List<ContentProject>> GetProjectsAsync(IEnumerable<string> ids, CancellationToken ct)
        {
            List<ContentProject> list = new List<ContentProject>();
            // Non-numeric IDs are dropped and duplicates removed, so the result can be shorter
            // than the input and follows the server's order. Example: 1200 numeric IDs → three
            // POSTs of 500, 500 and 200.
            List<string> all = ids.Where(x => { long n; return long.TryParse(x, out n); }).Distinct().ToList();
            const int batchSize = 500;
            for (int i = 0; i < all.Count; i += batchSize)
            {
                JNode body = JNode.Arr();
                foreach (string x in all.Skip(i).Take(batchSize)) body.Add(long.Parse(x));
                JNode root = await PostAsync("/mods", JNode.Obj().Set("modIds", body), ct).ConfigureAwait(false);
                foreach (JNode m in root["data"]) list.Add(ParseMod(m, null));
            }
            return list;
        }

        /// <summary>
        /// Builds a ContentProject from one mod object. fallbackType is used only when classId is
        /// null; otherwise TypeFromClass decides.
        /// </summary>
        internal static ContentProject ParseMod(JNode m, ContentType? fallbackType)
        {
            // classId 缺失时用调用方按请求给出的类型兜底
            ContentType type = m["classId"].IsNull && fallbackType.HasValue
                ? fallbackType.Value : TypeFromClass(m["classId"].Int);

            // 加载器 / 游戏版本只存在于每个文件的索引里（latestFilesIndexes），没有汇总字段
            List<string> loaders = new List<string>();
            List<string> versions = new List<string>();
            // Loaders and versions are deduplicated in first-seen order. An entry with an unknown
            // loader ID still contributes its game version if IsMcVersion accepts it.
            foreach (JNode idx in m["latestFilesIndexes"])
            {
                string loader = LoaderSlug(idx["modLoader"].Int);
                if (loader != null && !loaders.Contains(loader)) loaders.Add(loader);
                string gv = idx["gameVersion"].Str;
                if (IsMcVersion(gv) && !versions.Contains(gv)) versions.Add(gv);
            }

            string slug = m["slug"].Str;
            string webUrl = m["links"]["websiteUrl"].Str;
            // Fallback site address from the type's section and the slug, used when the API omits
            // websiteUrl.
            if (webUrl == null) webUrl = "https://www.curseforge.com/minecraft/" + WebSection(type) + "/" + slug;

            // Author is the first listed author, and the icon prefers the thumbnail over the full
            // logo. Updated uses dateReleased only when dateModified is null. Versions go through
            // ModrinthProvider.SortVersionsDesc, so both sources order them the same way.
            return new ContentProject
            {
                Source = ContentSource.CurseForge,
                Id = m["id"].Str,
                Slug = slug,
                Title = m["name"].Str,
                Description = m["summary"].Str,
                Author = m["authors"][0]["name"].Str,
                IconUrl = m["logo"]["thumbnailUrl"].Str ?? m["logo"]["url"].Str,
                WebUrl = webUrl,
                Downloads = m["downloadCount"].Long,
                Updated = ContentJson.Date(m["dateModified"].IsNull ? m["dateReleased"] : m["dateModified"]),
                Categories = m["categories"].Select(c => c["name"].Str).Where(s => s != null).Distinct().ToList(),
                Loaders = loaders,
                GameVersions = ModrinthProvider.SortVersionsDesc(versions),
                Type = type
            };
        }

        // ---------- 文件 ----------

        public async Task<List<ContentFile>> GetFilesAsync(string projectId, string gameVersion, string loader, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(projectId)) throw new ArgumentNullException("projectId");

            // 1=Forge 4=Fabric 5=Quilt 6=NeoForge。Quilt 也能吃 Fabric 模组；
            // 未指定加载器时用 0（任意）
            List<int> loaders = new List<int>();
            // Example: "quilt" → [5, 4], so Quilt and Fabric files are both fetched. "forge" →
            // [1]. Null or unknown → [0], which sends no modLoaderType.
            int lt = LoaderTypeId(loader);
            if (lt > 0) loaders.Add(lt);
            if (lt == 5) loaders.Add(4);          // Quilt → Fabric
            if (loaders.Count == 0) loaders.Add(0);

            // Keyed by FileId, so a file returned by both loader passes appears once, with the
            // later pass overwriting the earlier entry.
            Dictionary<string, ContentFile> all = new Dictionary<string, ContentFile>();
            foreach (int l in loaders)
            {
                // At most 4 pages of 50, i.e. 200 files per loader pass. Files beyond that are not
                // fetched.
                const int PageSize = 50, MaxPages = 4;
                int page = 0, index = 0;
                while (page < MaxPages)
                {
                    string pathq = Http.Query(new (string, string)[]
                    {
                        ("gameVersion", string.IsNullOrWhiteSpace(gameVersion) ? null : gameVersion.Trim()),
                        ("modLoaderType", l > 0 ? l.ToString() : null),
                        ("index", index.ToString()),
                        ("pageSize", PageSize.ToString())
                    });
                    JNode root = await GetAsync("/mods/" + Uri.EscapeDataString(projectId) + "/files?" + pathq, ct).ConfigureAwait(false);
                    JNode data = root["data"];
                    int count = 0;
                    foreach (JNode f in data)
                    {
                        count++;
                        ContentFile cf = ParseFile(f);
                        if (cf != null) all[cf.FileId] = cf;
                    }
                    index += count;
                    // Stops on an empty page or once index reaches totalCount. Example: totalCount
                    // 120 → pages of 50, 50 and 20, index 120, stop after the third request.
                    if (count == 0 || index >= root["pagination"]["totalCount"].Int) break;
                    page++;
                }
            }
            // Newest first across all passes.
            return all.Values.OrderByDescending(f => f.Published).ToList();
        }

        public async Task<ContentFile> GetFileAsync(string projectId, string fileId, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(fileId)) throw new ArgumentNullException("fileId");
            // Without projectId the per-file endpoint cannot be used, so the batch endpoint
            // resolves the file. A missing or non-numeric ID ends in a 404 ContentException.
            if (string.IsNullOrEmpty(projectId))
            {
                // 单文件接口需要工程 ID；批量接口只要文件 ID
                List<ContentFile> one = await GetFilesByIdsAsync(new[] { fileId }, ct).ConfigureAwait(false);
                if (one.Count == 0) throw new ContentException("CurseForge 上找不到该文件", null, 404);
                return one[0];
            }
            JNode root = await GetAsync("/mods/" + Uri.EscapeDataString(projectId) + "/files/" + Uri.EscapeDataString(fileId), ct).ConfigureAwait(false);
            // ParseFile returns null when id or fileName is missing, which becomes a
            // ContentException with code 0.
            return ParseFile(root["data"]) ?? throw new ContentException("CurseForge 返回的文件信息不完整", null, 0);
        }

        /// <summary>按文件 ID 批量解析文件，每批 500 个。</summary>
        public static async Task<List<ContentFile>> GetFilesByIdsAsync(IEnumerable<string> fileIds, CancellationToken ct)
        {
            List<ContentFile> list = new List<ContentFile>();
            // Same filtering and 500-per-batch POSTs as GetProjectsAsync. Files that ParseFile
            // rejects are skipped, so the list can be shorter than the input.
            List<string> all = fileIds.Where(x => { long n; return long.TryParse(x, out n); }).Distinct().ToList();
            const int batchSize = 500;
            for (int i = 0; i < all.Count; i += batchSize)
            {
                JNode body = JNode.Arr();
                foreach (string x in all.Skip(i).Take(batchSize)) body.Add(long.Parse(x));
                JNode root = await PostAsync("/mods/files", JNode.Obj().Set("fileIds", body), ct).ConfigureAwait(false);
                foreach (JNode f in root["data"])
                {
                    ContentFile cf = ParseFile(f);
                    if (cf != null) list.Add(cf);
                }
            }
            return list;
        }

        internal static ContentFile ParseFile(JNode f)
        {
            string id = f["id"].Str;
            string project = f["modId"].Str;
            string file = f["fileName"].Str;
            // GetFilesAsync and GetFilesByIdsAsync skip a null result, while GetFileAsync throws.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(file)) return null;

            ContentFile cf = new ContentFile
            {
                Source = ContentSource.CurseForge,
                ProjectId = project,
                FileId = id,
                DisplayName = f["displayName"].Str ?? file,
                VersionNumber = f["displayName"].Str ?? file,
                FileName = file,
                Size = f["fileLength"].Long,
                ReleaseType = f["releaseType"].Int == 2 ? "beta" : f["releaseType"].Int == 3 ? "alpha" : "release",
                Published = ContentJson.Date(f["fileDate"])
            };
            // If several SHA1 entries exist, the last one wins. Other algorithms are ignored.
            foreach (JNode h in f["hashes"]) if (h["algo"].Int == 1) cf.Sha1 = h["value"].Str;   // 1=SHA1

            // This list mixes loader names and game versions. Loader names go to Loaders,
            // IsMcVersion matches go to GameVersions, and anything else is dropped. Example:
            // ["1.20.1", "Forge", "Client"] → Loaders [forge], GameVersions [1.20.1].
            foreach (string gv in f["gameVersions"].StrList())
            {
                // The lowercased copy is only for loader matching. Versions are stored as given.
                string x = gv.ToLowerInvariant();
                if (x == "forge" || x == "fabric" || x == "quilt" || x == "neoforge" || x == "liteloader")
                {
                    if (!cf.Loaders.Contains(x)) cf.Loaders.Add(x);
                }
                else if (IsMcVersion(gv))
                {
                    if (!cf.GameVersions.Contains(gv)) cf.GameVersions.Add(gv);
                }
            }
            cf.GameVersions = ModrinthProvider.SortVersionsDesc(cf.GameVersions);

            foreach (JNode d in f["dependencies"])
            {
                // Only relation 3 (required) and 2 (optional) become dependencies. Every other
                // relation type is skipped.
                int rel = d["relationType"].Int;
                if (rel == 3 || rel == 2)        // RequiredDependency / OptionalDependency（3=必须 2=可选）
                    cf.Dependencies.Add(new ContentDependency
                    {
                        ProjectId = d["modId"].Str,
                        Required = rel == 3
                    });
            }

            // 首选 downloadUrl，缺失时用 edge.forgecdn.net；
            // edge、mediafilez 与站点下载接口作为备用地址。
            string edge = EdgeUrl(id, file);
            string downloadUrl = f["downloadUrl"].Str;
            // Example: with no downloadUrl, Url is the edge address and AltUrls gets the
            // mediafilez and site addresses. With a downloadUrl, all three become alternates. A
            // non-numeric id makes edge null, so Url can be null.
            cf.Url = string.IsNullOrEmpty(downloadUrl) ? edge : downloadUrl;
            string media = MediaUrl(id, file);
            // The site address is offered only when modId is present. Nulls, duplicates and the
            // primary URL are filtered out.
            foreach (string alt in new[] { edge, media, project != null ? SiteDownloadUrl(project, id) : null })
                if (alt != null && alt != cf.Url && !cf.AltUrls.Contains(alt)) cf.AltUrls.Add(alt);
            return cf;
        }

        /// <summary>fileId=5960941，fileName=Apple_Skin-Forge_1.20.1-1.4.9.jar → files/5960/941/Apple_Skin-Forge_1.20.1-1.4.9.jar</summary>
        private static string CdnPath(string fileId, string fileName)
        {
            // A non-numeric ID gives null, which EdgeUrl and MediaUrl pass on. The remainder is
            // not zero-padded: 5000012 → files/5000/12/…, and the file name is percent-escaped.
            long id;
            if (!long.TryParse(fileId, out id)) return null;
            return "files/" + (id / 1000) + "/" + (id % 1000) + "/" + Uri.EscapeDataString(fileName);
        }

        public static string EdgeUrl(string fileId, string fileName)
        {
            string p = CdnPath(fileId, fileName);
            return p == null ? null : "https://edge.forgecdn.net/" + p;
        }

        public static string MediaUrl(string fileId, string fileName)
        {
            string p = CdnPath(fileId, fileName);
            return p == null ? null : "https://mediafilez.forgecdn.net/" + p;
        }

        /// <summary>站点下载接口：/api/v1/mods/{modId}/files/{fileId}/download。</summary>
        public static string SiteDownloadUrl(string projectId, string fileId)
        {
            // IDs are inserted without escaping.
            return "https://www.curseforge.com/api/v1/mods/" + projectId + "/files/" + fileId + "/download";
        }

        private static bool IsMcVersion(string s)
        {
            // Accepts anything that starts with a digit and contains a dot: "1.20.1" passes,
            // "Forge" and "1" do not.
            return !string.IsNullOrEmpty(s) && char.IsDigit(s[0]) && s.Contains(".");
        }
    }
}
