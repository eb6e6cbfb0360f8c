/*
 * Installs and looks up mods, resource packs, shaders and data packs from Modrinth or CurseForge,
 * using one shared provider per source. An install loads the target folder's ContentIndex ledger.
 * For a Modrinth file it first records untracked local files by looking up their SHA-1 on
 * Modrinth. It then collects required dependencies breadth-first into a plan and downloads the
 * whole plan in one Downloader run. Older files of the same projects are moved to the recycle bin
 * and the ledger is saved. The hash cache and the not-on-Modrinth set are static, so they are
 * shared by every call for the life of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>统一入口：挑选来源、聚合查询、解析前置依赖、安装内容。</summary>
    public static class ContentService
    {
        /// <summary>
        /// One provider instance per source, shared by every caller and also used directly by
        /// FillTitlesAsync and Presence.
        /// </summary>
        static readonly ModrinthProvider _modrinth = new ModrinthProvider();
        static readonly CurseForgeProvider _curseForge = new CurseForgeProvider();

        public static IContentProvider Modrinth => _modrinth;
        public static IContentProvider CurseForge => _curseForge;
        /// <summary>
        /// Any source value other than CurseForge falls back to the Modrinth provider, matching
        /// SourceName below.
        /// </summary>
        public static IContentProvider Get(ContentSource s) => s == ContentSource.CurseForge ? _curseForge : _modrinth;

        /// <summary>设置里选的首选来源。</summary>
        public static ContentSource PreferredSource =>
            string.Equals(Settings.PreferredContentSource, "curseforge", StringComparison.OrdinalIgnoreCase) ? ContentSource.CurseForge : ContentSource.Modrinth;

        public static string SourceName(ContentSource s) => s == ContentSource.CurseForge ? "CurseForge" : "Modrinth";

        public static string TypeName(ContentType t)
        {
            // Mod and any type without its own case both display as "Mod".
            switch (t)
            {
                case ContentType.Modpack: return "整合包";
                case ContentType.ResourcePack: return "资源包";
                case ContentType.Shader: return "光影";
                case ContentType.DataPack: return "数据包";
                default: return "Mod";
            }
        }

        public static string LoaderDisplayName(string slug)
        {
            // A null slug becomes empty before matching. Matching ignores case, but an unknown
            // slug is returned exactly as passed, so null stays null.
            switch ((slug ?? "").ToLowerInvariant())
            {
                case "fabric": return "Fabric";
                case "forge": return "Forge";
                case "neoforge": return "NeoForge";
                case "quilt": return "Quilt";
                case "liteloader": return "LiteLoader";
                case "iris": return "Iris";
                case "optifine": return "OptiFine";
                case "canvas": return "Canvas";
                case "vanilla": case "minecraft": return "原版";
                case "datapack": return "数据包";
                default: return slug;
            }
        }

        /// <summary>实例的加载器在搜索语境里对应的标记。</summary>
        public static string LoaderSlug(Game.Instance inst)
        {
            // A null or invalid instance yields null, which callers then pass on as "no loader
            // filter".
            if (inst == null || !inst.IsValid) return null;
            return Game.LoaderInfo.Slug(inst.PrimaryLoader);
        }

        /// <summary>版本号比较。</summary>
        public static int CompareGameVersion(string a, string b) => Util.CompareVersion(a, b);

        /// <summary>支持版本列表太长就压缩成"1.20.1, 1.20.4 等 18 个版本"。</summary>
        public static string CompactVersions(List<string> versions)
        {
            // Only the first three entries in the given order are shown, with no sorting. For
            // example, 18 versions give three names followed by the total count 18, while exactly
            // 3 versions are all listed.
            if (versions == null || versions.Count == 0) return "";
            if (versions.Count <= 3) return string.Join(", ", versions);
            return string.Join(", ", versions.Take(3)) + " 等 " + versions.Count + " 个版本";
        }

        // ======== 查询 ========

        public static async Task<SearchResult> SearchAsync(ContentSource s, SearchQuery q, CancellationToken ct)
        {
            // The query is cloned so the caller's query keeps its original text. EffectiveText
            // tells the caller which text was actually sent after ZhNames translation.
            SearchQuery real = q.Clone();
            real.Text = ZhNames.Translate(q.Text);
            if (real.Text != q.Text) Log.Info("搜索词翻译：" + q.Text + " → " + real.Text);
            var r = await Get(s).SearchAsync(real, ct).ConfigureAwait(false);
            r.EffectiveText = real.Text;
            return r;
        }

        public static Task<List<ContentFile>> GetFilesAsync(ContentProject p, string gameVersion, string loader, CancellationToken ct)
        {
            // The loader filter only applies to Mod and Modpack. Resource packs, shaders and data
            // packs are queried with a null loader.
            bool byLoader = p.Type == ContentType.Mod || p.Type == ContentType.Modpack;
            return Get(p.Source).GetFilesAsync(p.Id, gameVersion, byLoader ? loader : null, ct);
        }

        /// <summary>自动安装时挑一个版本：最新发布的正式版（没有正式版才退到测试版/Alpha）。</summary>
        public static ContentFile PickBest(IEnumerable<ContentFile> files)
        {
            // Null input counts as empty, and null entries are dropped. The newest release wins;
            // only without any release does the newest file of any kind win. For example, a beta
            // from March and a release from February give the release. An empty input gives null.
            var f = (files ?? new List<ContentFile>()).Where(x => x != null).OrderByDescending(x => x.Published).ToList();
            return f.FirstOrDefault(x => x.IsRelease) ?? f.FirstOrDefault();
        }

        /// <summary>内容类型对应的目录。</summary>
        public static string TargetDir(Game.Instance inst, ContentType type)
        {
            // Modpack and any unlisted type return null. InstallWithReportAsync rejects a null
            // target, so callers must handle that case.
            switch (type)
            {
                case ContentType.Mod: return inst.ModsDir;
                case ContentType.ResourcePack: return inst.ResourcePacksDir;
                case ContentType.Shader: return inst.ShaderPacksDir;
                // This is the game directory's shared datapacks folder. Per-world installs use
                // WorldDataPacksDir instead.
                case ContentType.DataPack: return Path.Combine(inst.GameDir, "datapacks");
                default: return null;
            }
        }

        /// <summary>数据包装在"某个存档/datapacks"里，这个方法按世界名算出那个目录。</summary>
        public static string WorldDataPacksDir(Game.Instance inst, string worldFolderName)
        {
            // If PathGuard cannot resolve the world folder under the saves directory, the result
            // is null rather than a path.
            string world = PathGuard.Resolve(inst.SavesDir, worldFolderName);
            return world == null ? null : Path.Combine(world, "datapacks");
        }

        /// <summary>
        /// 安装一个文件：可选先安装它的必需前置。已经装过的同一个项目自动跳过。
        /// 返回装上的文件路径。
        /// </summary>
        public static async Task<List<string>> InstallAsync(ContentFile file, string targetDir,
            bool withDependencies, string gameVersion, string loader, LauncherTask task)
        {
            // Same install as InstallWithReportAsync, keeping only the installed paths and
            // dropping the replaced, skipped and missing lists.
            var report = await InstallWithReportAsync(file, targetDir, withDependencies, gameVersion, loader, task).ConfigureAwait(false);
            return report.Installed;
        }

        /// <summary>
        /// 安装并返回报告：下载走 <see cref="Downloader"/>；
        /// 同项目的旧版本移进回收站，装上的每个文件都记进账本。
        /// </summary>
        public static async Task<InstallReport> InstallWithReportAsync(ContentFile file, string targetDir,
            bool withDependencies, string gameVersion, string loader, LauncherTask task)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (string.IsNullOrEmpty(targetDir)) throw new ArgumentNullException(nameof(targetDir));
            // A null task means no cancellation, and every progress report is skipped through the
            // null-conditional calls.
            var ct = task != null ? task.Token : CancellationToken.None;
            Directory.CreateDirectory(targetDir);
            var report = new InstallReport();
            // The directory is created first so the index loads against a folder that exists.
            var index = ContentIndex.Load(targetDir);

            // 装之前先识别目录里已有但没建账的文件。只认 Modrinth 能对上哈希的文件。
            if (file.Source == ContentSource.Modrinth)
            {
                task?.Report(-1, "正在检查已安装的文件…");
                await IdentifyLocalAsync(targetDir, index, ct).ConfigureAwait(false);
            }

            // The requested file is always plan[0], and dependencies are appended in breadth-first
            // order. The download items below are built in the same order, and the loop at the end
            // pairs them by index.
            var plan = new List<ContentFile> { file };
            // Each tuple holds the source, the project id (null for filename-only dependencies)
            // and a fallback display name.
            var skipped = new List<(ContentSource, string, string)>();
            var missing = new List<(ContentSource, string, string)>();
            // Titles are shared: Presence fills them during resolution, and FillTitlesAsync adds
            // the rest before the report is built.
            Dictionary<string, string> titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Resolution is skipped entirely when the file declares no required dependency.
            if (withDependencies && file.Dependencies.Any(d => d.Required))
            {
                task?.Report(-1, "正在解析前置…");
                await ResolveDependenciesAsync(file, targetDir, index, gameVersion, loader, plan, skipped, missing, titles, ct).ConfigureAwait(false);
            }

            var items = new List<DownloadItem>();
            foreach (ContentFile f in plan)
            {
                // A single plan entry without a URL aborts the whole install before anything is
                // downloaded.
                if (string.IsNullOrEmpty(f.Url))
                    throw new ContentException(f.FileName + " 没有下载地址", null, 0);
                // The destination goes through PathGuard.FileIn. SHA-512 is passed only when SHA-1
                // is absent, so each item carries at most one hash.
                items.Add(new DownloadItem { Url = f.Url, AltUrls = f.AltUrls?.ToList(), Path = PathGuard.FileIn(targetDir, f.FileName), Sha1 = f.Sha1, Sha512 = string.IsNullOrEmpty(f.Sha1) ? f.Sha512 : null, Size = f.Size });
            }
            // For a plan of 3 files, the label names the requested file and "2" dependencies.
            string label = plan.Count == 1 ? "下载 " + file.FileName : "下载 " + file.FileName + " 及 " + (plan.Count - 1) + " 个前置";
            await Downloader.RunAsync(items, task, 0, 1, label).ConfigureAwait(false);

            // This runs only after every download succeeds. For each installed file, the ledger's
            // other files of the same project are recycled, and the new file is then recorded
            // under its file name.
            for (int i = 0; i < plan.Count; i++)
            {
                ContentFile f = plan[i];
                string path = items[i].Path;
                report.Installed.Add(path);
                if (!string.IsNullOrEmpty(f.ProjectId))
                    foreach (string old in index.ExistingFilesOf(f.Source, f.ProjectId))
                    {
                        // The new path and its ".disabled" twin are never recycled, since they are
                        // the file just written. The comparison ignores case.
                        if (string.Equals(old, path, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(old, path + ".disabled", StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            RecycleBin.Delete(old);
                            // The ledger entry is removed only after the delete succeeds. If the
                            // delete fails, the old file stays both on disk and in the ledger, and
                            // the failure is only logged.
                            index.Remove(Path.GetFileName(old));
                            report.Replaced.Add(old);
                            Log.Info("已替换旧版本：" + old + " → " + path);
                        }
                        catch (Exception e) { Log.Warn("移除旧版本失败 " + old + "：" + e.Message); }
                    }
                index.Set(Path.GetFileName(path), f);
            }
            // The ledger is saved once after all plan entries are recorded.
            index.Save();

            // 前置的项目名：取一次，失败就退回文件名。
            await FillTitlesAsync(skipped.Concat(missing), titles, ct).ConfigureAwait(false);
            // The display name is the fetched title when the project id is known. Otherwise it is
            // the fallback name, then the project id. For example, (Modrinth, "abc", null) with no
            // title shows "abc".
            report.Skipped.AddRange(skipped.Select(x => x.Item2 != null && titles.TryGetValue(ContentIndex.Key(x.Item1, x.Item2), out string t) ? t : (x.Item3 ?? x.Item2)));
            report.Missing.AddRange(missing.Select(x => x.Item2 != null && titles.TryGetValue(ContentIndex.Key(x.Item1, x.Item2), out string t) ? t : (x.Item3 ?? x.Item2)));
            Log.Info("安装完成：" + string.Join(", ", report.Installed.Select(Path.GetFileName)) +
                     (report.Skipped.Count > 0 ? "；已有前置：" + string.Join(", ", report.Skipped) : "") +
                     (report.Missing.Count > 0 ? "；缺少前置：" + string.Join(", ", report.Missing) : ""));
            // Missing dependencies do not fail the install. They only change the final progress
            // message and the report.
            if (report.Missing.Count > 0)
                task?.Report(1, "已安装，但找不到适配的前置：" + string.Join("、", report.Missing));
            return report;
        }

        /// <summary>广度优先收集需要安装的前置。存在性以 <see cref="Presence"/> 为准。</summary>
        static async Task ResolveDependenciesAsync(ContentFile root, string targetDir, ContentIndex index,
            string gameVersion, string loader, List<ContentFile> plan,
            List<(ContentSource, string, string)> skipped, List<(ContentSource, string, string)> missing,
            Dictionary<string, string> titles, CancellationToken ct)
        {
            // Visited is seeded with the root's key, so a dependency cycle that leads back to the
            // requested project is ignored.
            var presence = new Presence(targetDir, index, titles);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ContentIndex.Key(root.Source, root.ProjectId) };
            var queue = new Queue<ContentFile>();
            queue.Enqueue(root);
            // The cap is checked only before each dequeued file. All dependencies of the file
            // being processed are still added, even if that takes the plan past 200.
            const int MaxFiles = 200;   // 防环/防爆：最多装 200 个内容
            while (queue.Count > 0 && plan.Count < MaxFiles)
            {
                ContentFile cur = queue.Dequeue();
                // Dependencies are looked up with the same provider as the file that declares
                // them.
                ContentSource src = cur.Source;      // 前置始终来自同一个来源
                IContentProvider provider = Get(src);
                foreach (ContentDependency dep in cur.Dependencies.Where(d => d.Required))
                {
                    ct.ThrowIfCancellationRequested();
                    // A dependency known only by file name is never downloaded or marked visited.
                    // It is reported missing only when no file of that name is on disk.
                    if (string.IsNullOrEmpty(dep.ProjectId) && string.IsNullOrEmpty(dep.FileId))
                    {
                        // 只给了文件名的前置：按文件名判断有没有。
                        if (!string.IsNullOrEmpty(dep.FileName) && !presence.HasFileName(dep.FileName))
                            missing.Add((src, null, dep.FileName));
                        continue;
                    }
                    // The key is the project key when a project id exists, else a "file:" key. A
                    // failed Add means an earlier dependency already covered it, so nothing is
                    // duplicated in plan, skipped or missing.
                    string key = !string.IsNullOrEmpty(dep.ProjectId) ? ContentIndex.Key(src, dep.ProjectId) : "file:" + dep.FileId;
                    if (!visited.Add(key)) continue;

                    ContentFile depFile = null;
                    try
                    {
                        // The presence check needs a project id. A dependency already present is
                        // listed as skipped with no name, and its title is filled in later.
                        if (!string.IsNullOrEmpty(dep.ProjectId) && await presence.IsPresentAsync(src, dep.ProjectId, ct).ConfigureAwait(false))
                        {
                            skipped.Add((src, dep.ProjectId, null));
                            continue;
                        }
                        depFile = await ResolveDependencyAsync(provider, dep, gameVersion, loader, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception e) { Log.Warn("解析前置 " + (dep.ProjectId ?? dep.FileId) + " 失败：" + e.Message); }
                    // The fallback name for a missing dependency is its project id, or else its
                    // file id.
                    if (depFile == null) { missing.Add((src, dep.ProjectId, dep.ProjectId ?? dep.FileId)); continue; }

                    // 只按文件指定的前置：按实际拿到的文件所属项目再核对一次。
                    if (string.IsNullOrEmpty(dep.ProjectId) && !string.IsNullOrEmpty(depFile.ProjectId))
                    {
                        if (!visited.Add(ContentIndex.Key(src, depFile.ProjectId))) continue;
                        try
                        {
                            if (await presence.IsPresentAsync(src, depFile.ProjectId, ct).ConfigureAwait(false))
                            { skipped.Add((src, depFile.ProjectId, depFile.DisplayName)); continue; }
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch { /* 反查不到不影响装它 */ }
                    }
                    // Last check: a file with the same name already on disk, ignoring ".disabled",
                    // counts as present.
                    if (presence.HasFileName(depFile.FileName))
                    { skipped.Add((src, depFile.ProjectId, depFile.DisplayName)); continue; }

                    plan.Add(depFile);
                    // Queued so the dependency's own required dependencies are resolved in turn.
                    queue.Enqueue(depFile);
                }
            }
        }

        static async Task<ContentFile> ResolveDependencyAsync(IContentProvider provider, ContentDependency dep,
            string gameVersion, string loader, CancellationToken ct)
        {
            // A pinned file id is tried first. If it fails and a project id is known, the newest
            // suitable file is used instead. With no project id, the exception reaches the caller,
            // which marks the dependency missing.
            if (!string.IsNullOrEmpty(dep.FileId))
            {
                try { return await provider.GetFileAsync(dep.ProjectId, dep.FileId, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) when (!string.IsNullOrEmpty(dep.ProjectId))
                {
                    Log.Warn("指定的前置版本 " + dep.FileId + " 获取失败，改为挑最新版：" + e.Message);
                }
            }
            // With no pinned file, the file is picked by game version and loader via PickBest. An
            // empty result gives null, which the caller counts as missing.
            return PickBest(await provider.GetFilesAsync(dep.ProjectId, gameVersion, loader, ct).ConfigureAwait(false));
        }

        static async Task FillTitlesAsync(IEnumerable<(ContentSource Source, string ProjectId, string FileName)> items,
            Dictionary<string, string> titles, CancellationToken ct)
        {
            // Only entries with a project id and no title yet are fetched. There is one batch
            // request per source, and Distinct drops repeated ids.
            var ids = items.Where(x => x.ProjectId != null && !titles.ContainsKey(ContentIndex.Key(x.Source, x.ProjectId))).ToList();
            if (ids.Count == 0) return;
            try
            {
                foreach (var grp in ids.GroupBy(x => x.Source))
                {
                    var list = grp.Select(x => x.ProjectId).Distinct();
                    var ps = grp.Key == ContentSource.CurseForge
                        ? await _curseForge.GetProjectsAsync(list, ct).ConfigureAwait(false)
                        : await _modrinth.GetProjectsAsync(list, ct).ConfigureAwait(false);
                    // Titles are stored under the same source/project key used for the report
                    // lookups. Any failure abandons the remaining groups, and those names fall
                    // back as above.
                    foreach (var p in ps) if (p.Id != null && p.Title != null)
                            titles[ContentIndex.Key(grp.Key, p.Id)] = p.Title;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { Log.Warn("获取前置名称失败：" + e.Message); }
        }

        // ======== 本地文件识别 ========

        static readonly ConcurrentDictionary<string, (long, DateTime, string)> HashCache =
            new ConcurrentDictionary<string, (long, DateTime, string)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Process-wide set of SHA-1 values that Modrinth did not recognise, so later installs skip
        /// looking them up again. Entries are only ever added.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> NotOnModrinth =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 找出目录里还没建账的文件，按哈希到 Modrinth 查出所属项目并建账。
        /// 失败只记日志，不影响安装。
        /// </summary>
        public static async Task IdentifyLocalAsync(string dir, ContentIndex index, CancellationToken ct)
        {
            try
            {
                // Untracked means the ledger has no project for the file's name as it appears on
                // disk.
                var files = LocalFiles(dir).Where(f => index.ProjectOf(Path.GetFileName(f)) == null).ToList();
                if (files.Count == 0) return;
                var hashes = await Task.Run(() =>
                {
                    var arr = new string[files.Count];
                    // Hashing runs in parallel; arr[i] lines up with files[i]. Unreadable files
                    // give null and are dropped along with hashes already known to be absent.
                    Parallel.For(0, files.Count, new ParallelOptions { CancellationToken = ct },
                        i => arr[i] = CachedSha1(files[i]));
                    return files.Select((f, i) => (f, arr[i])).Where(x => x.Item2 != null && !NotOnModrinth.ContainsKey(x.Item2)).ToList();
                }, ct).ConfigureAwait(false);
                if (hashes.Count == 0) return;
                // One batch request covers all hashes, and results come back keyed by hash.
                Dictionary<string, JNode> found = await ModrinthProvider.LookupHashesAsync(
                    hashes.Select(h => h.Item2), ct).ConfigureAwait(false);
                foreach (var (path, hash) in hashes)
                {
                    if (!found.TryGetValue(hash, out JNode v))
                    { NotOnModrinth[hash] = true; continue; }   // 记下查不到的哈希，下次不再查
                    ContentFile cf = ModrinthProvider.ParseVersion(v, hash);
                    if (cf == null) continue;
                    string name = Path.GetFileName(path);
                    // Nine is the length of ".disabled". The ledger is keyed by the enabled name,
                    // so the entry still matches when the file is toggled.
                    if (name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
                        name = name.Substring(0, name.Length - 9);
                    index.Set(name, cf);
                }
                // Saved once at the end. Any failure other than our own cancellation is logged and
                // swallowed so the install continues.
                index.Save();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { Log.Warn("识别已安装文件失败：" + e.Message); }
        }

        public static string CachedSha1(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // The cached hash is reused only if the file's length and last write time both
                // still match. Otherwise the file is rehashed and the cache entry replaced. Any
                // error, such as a missing file, returns null.
                if (HashCache.TryGetValue(path, out var c) && c.Item1 == fi.Length && c.Item2 == fi.LastWriteTimeUtc) return c.Item3;
                string v = Util.Sha1File(path);
                HashCache[path] = (fi.Length, fi.LastWriteTimeUtc, v);
                return v;
            }
            catch { return null; }
        }

        internal static List<string> LocalFiles(string dir)
        {
            if (!Directory.Exists(dir)) return new List<string>();
            // Only the folder's top level is scanned. A name counts if it ends in .jar, .zip or
            // .litemod, optionally followed by .disabled, so "x.jar.disabled" is included.
            return Directory.GetFiles(dir).Where(f =>
            {
                string n = f.ToLowerInvariant();
                if (n.EndsWith(".disabled")) n = n.Substring(0, n.Length - 9);
                return n.EndsWith(".jar") || n.EndsWith(".zip") || n.EndsWith(".litemod");
            }).ToList();
        }

        /// <summary>
        /// "某个项目是否已存在于某个文件夹"的判定：先查账本，再按项目 slug 与本地 mod id 比对。
        /// 一次 <see cref="ResolveDependenciesAsync"/> 只构造一次本类，本地 mod id 只扫一遍。
        /// </summary>
        sealed class Presence
        {
            readonly string _dir;
            readonly ContentIndex _index;
            readonly Dictionary<string, string> _titles;
            /// <summary>
            /// Null until IsPresentAsync first needs it, then filled by a single LocalMods scan.
            /// </summary>
            HashSet<string> _modIds;
            /// <summary>磁盘上已有的文件名（去掉 .disabled）。</summary>
            readonly HashSet<string> _fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// File names are captured once at construction, so files written later are not seen.
            /// An unreadable folder leaves the set empty.
            /// </summary>
            public Presence(string dir, ContentIndex index, Dictionary<string, string> titles)
            {
                _dir = dir; _index = index; _titles = titles;
                try { foreach (string f in Directory.GetFiles(dir)) { string n = Path.GetFileName(f); if (n.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 9); _fileNames.Add(n); } }
                catch { }
            }

            /// <summary>按文件名判断前置是否已在目录里。</summary>
            public bool HasFileName(string name) => name != null && _fileNames.Contains(PathGuard.SafeName(name));

            public async Task<bool> IsPresentAsync(ContentSource src, string projectId, CancellationToken ct)
            {
                // A ledger hit answers without any network request.
                if (_index.ExistingFilesOf(src, projectId).Count > 0) return true;   // 账本里有，秒回
                // 没账也可能已经有：取项目 slug，和本地文件声明的 mod id 比对
                ContentProject p = null;
                try
                {
                    // The project is fetched for its slug. Its title is stored in the shared
                    // titles, so FillTitlesAsync need not fetch it again.
                    p = src == ContentSource.Modrinth
                        ? await _modrinth.GetProjectAsync(projectId, ct, withAuthor: false).ConfigureAwait(false)
                        : await _curseForge.GetProjectAsync(projectId, ct).ConfigureAwait(false);
                    if (p.Title != null) _titles[ContentIndex.Key(src, projectId)] = p.Title;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) { Log.Warn("获取前置信息失败 " + projectId + "：" + e.Message); }
                // A project that cannot be fetched or has no slug counts as absent, so it will be
                // downloaded.
                if (string.IsNullOrEmpty(p?.Slug)) return false;   // 查不到就按没装算
                if (_modIds == null)
                {
                    _modIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The local mod scan runs on a background thread. If it fails, the set stays
                    // empty and every slug comparison then returns false.
                    try { foreach (LocalMod m in await Task.Run(() => LocalMods.Scan(_dir), ct).ConfigureAwait(false)) if (!string.IsNullOrEmpty(m.ModId)) _modIds.Add(Norm(m.ModId)); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch { }
                }
                return _modIds.Contains(Norm(p.Slug));
            }

            /// <summary>
            /// Only letters and digits are kept, in lower case, so "fabric-api" and "fabric_api"
            /// both become "fabricapi" and compare equal.
            /// </summary>
            static string Norm(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }
    }
}
