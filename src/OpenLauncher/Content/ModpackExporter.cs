/*
 * Builds a Modrinth .mrpack archive from an instance's game directory. ExportMrpackAsync first
 * gets forward-slash relative paths from Collect. It then hashes the jars and zips sitting
 * directly inside mods, resourcepacks or shaderpacks, in parallel. It asks ModrinthProvider which
 * SHA-1 hashes it recognises and lists those files as downloads in modrinth.index.json, while
 * every other collected file is copied under overrides/. The archive is written to a ".oltmp"
 * sibling and moved onto outFile only once it is complete. Progress runs 0–0.3 for hashing, 0.3
 * for the lookup and 0.4–1.0 for packing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.Content
{
    public static class ModpackExporter
    {
        /// <summary>
        /// A null task means no progress reports and no cancellation. inst and outFile must be
        /// non-null and the game directory must exist.
        /// </summary>
        public static async Task ExportMrpackAsync(Instance inst, string outFile,
            string packName, string packVersion, bool includeSaves, LauncherTask task)
        {
            if (inst == null) throw new ArgumentNullException("inst");
            if (string.IsNullOrEmpty(outFile)) throw new ArgumentNullException("outFile");
            var ct = task == null ? CancellationToken.None : task.Token;
            // Normalised to an absolute path with no trailing backslash, the base that every
            // relative path is combined with.
            string gameDir = Path.GetFullPath(inst.GameDir).TrimEnd('\\');
            if (!Directory.Exists(gameDir)) throw new DirectoryNotFoundException("游戏目录不存在：" + gameDir);

            if (task != null) task.Report(0, "收集文件…");
            // Collect walks the tree on the thread pool. Its list is the full set of files:
            // anything that does not become a remote download ends up in overrides.
            var allRel = await Task.Run(() => Collect(inst, gameDir, includeSaves, ct), ct).ConfigureAwait(false);

            // 只对这几类目录算哈希去 Modrinth 查 —— 只有它们里的文件才可能是 Modrinth 项目文件
            var candidates = allRel.Where(rel =>
                   rel.Split('/') is var p && p.Length == 2 && HashableDirs.Contains(p[0], StringComparer.OrdinalIgnoreCase)
                && (rel.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                 || rel.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))).ToList();

            // 并行算哈希：一个大包几百个 Jar，顺序算要好几十秒
            var hashes = new Dictionary<string, (string sha1, string sha512, long size)>();
            // Shared by all parallel workers, so it is only changed through Interlocked.
            int done = 0;
            await Task.Run(() => Parallel.ForEach(candidates,
                new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount },
                rel =>
                {
                    // Relative paths use '/' (as they appear in the pack), so they are converted
                    // back to '\' for the file system.
                    string fp = Path.Combine(gameDir, rel.Replace('/', '\\'));
                    try
                    {
                        // If hashing throws, the file gets no entry in hashes, so it can never
                        // become a remote file and is packed into overrides instead.
                        var h = (Util.Sha1File(fp), Util.Sha512File(fp), new FileInfo(fp).Length);
                        // Dictionary is not thread-safe, so concurrent workers serialise their
                        // writes on it.
                        lock (hashes) hashes[rel] = h;
                    }
                    catch (Exception e) { Log.Warn("计算哈希失败 " + rel + "：" + e.Message); }
                    int d = Interlocked.Increment(ref done);
                    // Reports every tenth file, for example after 50 of 150 candidates: 0.3 * 50 /
                    // 150 = 0.1.
                    if (d % 10 == 0 && task != null)
                        task.Report(0.3 * d / Math.Max(1, candidates.Count), "计算哈希：" + d + "/" + candidates.Count);
                }), ct).ConfigureAwait(false);

            if (task != null) task.Report(0.3, "在 Modrinth 上查找文件…");
            Dictionary<string, JNode> known;
            try
            {
                // The result is keyed by SHA-1 and is matched against each file's SHA-1 below.
                known = await ModrinthProvider.LookupHashesAsync(hashes.Values.Select(h => h.sha1), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // Modrinth 不通时不应让导出整体失败：找出不到的文件都打进 overrides 就行了
                Log.Warn("Modrinth 哈希查询失败，所有文件都放进 overrides：" + e.Message);
                // With an empty result, no file becomes remote, so everything collected goes to
                // overrides.
                known = new Dictionary<string, JNode>();
            }

            // ---- 哪些文件走 Modrinth 下载，哪些打进 overrides ----
            var remote = JNode.Arr();
            // Case-insensitive, like the Windows paths it filters when building the overrides
            // list.
            var remoteRel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorting by path keeps the "files" array in a stable order from one export to the
            // next.
            foreach (var kv in hashes.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                JNode ver;
                // Hashes that Modrinth does not recognise are skipped here and so stay in
                // overrides.
                if (!known.TryGetValue(kv.Value.sha1, out ver)) continue;
                string url = null;
                // A version can carry several files, so the URL is taken from the one whose SHA-1
                // matches this file.
                foreach (JNode f in ver["files"])
                    if (string.Equals(f["hashes"]["sha1"].Str, kv.Value.sha1, StringComparison.OrdinalIgnoreCase)) { url = f["url"].Str; break; }
                // Without a matching download URL the file is not listed remotely and is packed as
                // an override.
                if (string.IsNullOrEmpty(url)) continue;
                // Only mods get a server requirement from the project's environment; resource
                // packs and shader packs are always "unsupported" on the server.
                bool isMod = kv.Key.StartsWith("mods/", StringComparison.OrdinalIgnoreCase);
                remote.Add(JNode.Obj()
                    .Set("path", kv.Key)
                    .Set("hashes", JNode.Obj().Set("sha1", kv.Value.sha1).Set("sha512", kv.Value.sha512))
                    .Set("env", JNode.Obj().Set("client", "required").Set("server", isMod ? ServerSide(ver) : "unsupported"))
                    .Set("downloads", JNode.Arr().Add(url))
                    .Set("fileSize", kv.Value.size));
                // Recorded so the override list below can leave this path out.
                remoteRel.Add(kv.Key);
            }

            // 依赖：启动器已经解析出确切的加载器版本，写进去比让导入方再猜一遍准
            var deps = JNode.Obj().Set("minecraft", inst.McVersion);
            // Loader types outside the four mapped ones, and loaders with an empty version, add no
            // dependency.
            foreach (LoaderInfo l in inst.Loaders)
            {
                string dep;
                switch (l.Type)
                {
                    case LoaderType.Forge: dep = "forge"; break;
                    case LoaderType.NeoForge: dep = "neoforge"; break;
                    case LoaderType.Fabric: dep = "fabric-loader"; break;
                    case LoaderType.Quilt: dep = "quilt-loader"; break;
                    default: dep = null; break;
                }
                if (dep != null && !string.IsNullOrEmpty(l.Version)) deps.Set(dep, l.Version);
            }

            // A blank packVersion becomes "1.0.0" and a blank packName falls back to the instance
            // Id.
            var index = JNode.Obj()
                .Set("formatVersion", 1).Set("game", "minecraft")
                .Set("versionId", string.IsNullOrWhiteSpace(packVersion) ? "1.0.0" : packVersion.Trim())
                .Set("name", string.IsNullOrWhiteSpace(packName) ? inst.Id : packName.Trim())
                .Set("summary", "由 OpenLauncher 导出")
                .Set("files", remote)
                .Set("dependencies", deps);

            // Keeps Collect's order, which is the order the files are added to the zip.
            var overrides = allRel.Where(r => !remoteRel.Contains(r)).ToList();

            // Writing to a temporary file means an existing outFile is only replaced after the
            // whole archive has been built.
            string tmp = outFile + ".oltmp";
            Util.EnsureParent(outFile);
            // Any failure or cancellation deletes the temporary file and rethrows.
            try
            {
                await Task.Run(() =>
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        // Written without a BOM. Disposing the writer closes the entry stream,
                        // which must happen before the next entry is created in Create mode.
                        using (var w = new StreamWriter(zip.CreateEntry("modrinth.index.json", CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false)))
                            w.Write(index.ToJson(true));
                        for (int i = 0; i < overrides.Count; i++)
                        {
                            // Cancellation is checked before each file, so a large pack stops
                            // between copies.
                            ct.ThrowIfCancellationRequested();
                            string rel = overrides[i];
                            string fp = Path.Combine(gameDir, rel.Replace('/', '\\'));
                            try
                            {
                                // Sharing ReadWrite|Delete lets files be read while another
                                // process holds them open.
                                using (var src = new FileStream(fp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                {
                                    // The entry is created only after the source opens, so a file
                                    // that cannot be opened leaves no entry.
                                    var entry = zip.CreateEntry("overrides/" + rel, NoCompress(rel) ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                                    entry.LastWriteTime = File.GetLastWriteTime(fp);
                                    using (var dst = entry.Open()) src.CopyTo(dst);
                                }
                            }
                            catch (IOException e) { Log.Warn("跳过无法读取的文件 " + rel + "：" + e.Message); }
                            // For example, 100 overrides at i = 40 gives 0.4 + 0.6 * 40 / 100 =
                            // 0.64.
                            if (i % 20 == 0 && task != null) task.Report(0.4 + 0.6 * i / Math.Max(1, overrides.Count), "打包：" + i + "/" + overrides.Count);
                        }
                    }
                }, ct).ConfigureAwait(false);
                // Removes any existing pack first, so the move onto the same name can succeed.
                if (File.Exists(outFile)) File.Delete(outFile);
                File.Move(tmp, outFile);
            }
            catch { Util.TryDelete(tmp); throw; }
            if (task != null) task.Report(1.0, "导出完成：" + remoteRel.Count + " 个文件走 Modrinth 下载，" + overrides.Count + " 个文件打包进 overrides");
            Log.Info(string.Format("导出整合包 {0}：files {1}，overrides {2}", outFile, remoteRel.Count, overrides.Count));
        }

        /// <summary>仅客户端的项目在服务端标为不支持，其余为必需。</summary>
        private static string ServerSide(JNode version)
        {
            // Only the exact value "client_only" yields "unsupported"; any other value, missing
            // ones included, yields "required".
            return version["environment"].Str == "client_only" ? "unsupported" : "required";
        }

        // -------------------- 文件收集 --------------------

        /// <summary>客户端专属管理的顶层目录名（不打包进整合包）。</summary>
        private static readonly HashSet<string> SkipTop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "logs", "crash-reports", "screenshots", "versions", "libraries", "assets", "natives", "downloads",
            "debug", "backups", ".fabric", ".quilt", ".mixin.out", ".cache", ".git", "cache", "local", "temp",
            "journeymap", "XaeroWaypoints", "XaeroWorldMap", "replay_recordings", "replay_videos", "essential",
            "moddata", "usercache.json", "usernamecache.json", "launcher_profiles.json", "launcher_accounts.json",
            "launcher_log.txt", "command_history.txt", "realms_persistence.json", "patchouli_data.json", "OpenLauncher",
        };

        /// <summary>
        /// Only files whose path has exactly two segments under one of these directories are
        /// hashed, so nested files are always packed as overrides.
        /// </summary>
        private static readonly string[] HashableDirs = { "mods", "resourcepacks", "shaderpacks" };

        /// <summary>本身已经压缩过的文件再 Deflate 也是白费 CPU。</summary>
        private static bool NoCompress(string rel)
        {
            // Compared in lowercase, so ".JAR" and ".jar" are treated the same.
            string e = Path.GetExtension(rel).ToLowerInvariant();
            return e == ".jar" || e == ".zip" || e == ".png" || e == ".ogg" || e == ".gz" || e == ".mca";
        }

        /// <summary>收集游戏目录下要打包的所有文件（相对路径、正斜杠）。</summary>
        private static List<string> Collect(Instance inst, string gameDir, bool includeSaves, CancellationToken ct)
        {
            // A per-call copy of SkipTop, extended with names that depend on this instance and on
            // includeSaves.
            var skip = new HashSet<string>(SkipTop, StringComparer.OrdinalIgnoreCase);
            skip.Add(inst.Id + ".json"); skip.Add(inst.Id + ".jar"); skip.Add(inst.Id + "-natives");
            // Without saves, the whole top-level saves directory is left out.
            if (!includeSaves) skip.Add("saves");
            var result = new List<string>();

            // Recursive walk. relPrefix is "" at the game directory and ends in '/' below it, so
            // relPrefix + name is the relative path.
            void Walk(string dir, string relPrefix)
            {
                ct.ThrowIfCancellationRequested();
                foreach (string f in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(f);
                    // Top-level skip names apply only at the root, so for example a "logs" folder
                    // inside config is still collected.
                    if (relPrefix.Length == 0 && skip.Contains(name)) continue;
                    // The content index file and leftover ".oltmp" temporaries are excluded at
                    // every depth.
                    if (name == ContentIndex.FileName || name.EndsWith(".oltmp", StringComparison.OrdinalIgnoreCase)) continue;
                    string lower = name.ToLowerInvariant();
                    // 运行时垃圾：日志、崩溃转储、客户端专属的启动器日志
                    if (lower.EndsWith(".log") || lower.StartsWith("hs_err_")) continue;
                    // Disabled mods anywhere under mods/ are not exported.
                    if (lower.EndsWith(".disabled") && relPrefix.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)) continue;
                    // Root-level files starting with "launcher_" are dropped even if they are not
                    // in the skip list.
                    if (relPrefix.Length == 0 && lower.StartsWith("launcher_")) continue;
                    // 存档里的会话锁文件（游戏运行时留下的）没用
                    if (includeSaves && relPrefix.StartsWith("saves/", StringComparison.OrdinalIgnoreCase) && lower == "session.lock") continue;
                    result.Add(relPrefix + name);
                }
                foreach (string d in Directory.GetDirectories(dir))
                {
                    string name = Path.GetFileName(d);
                    if (relPrefix.Length == 0 && skip.Contains(name)) continue;
                    // 符号链接/联接点：不进去（否则可能把整个磁盘打进包里）
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                    Walk(d, relPrefix + name + "/");
                }
            }
            Walk(gameDir, "");
            return result;
        }
    }
}
