/*
 * Imports a Minecraft modpack archive, in either the Modrinth index format or the CurseForge
 * manifest format, into a new game version. ReadInfo opens the zip, and Parse picks the format by
 * finding its manifest at the root or one folder down. The result is a ModpackInfo with the game
 * version, loader, file list and override prefixes, and any path that fails validation is rejected
 * there. ImportCoreAsync then installs the game and loader, stores modpack metadata on the
 * instance, extracts override entries and downloads the listed files through the downloader for
 * that format. Progress is mapped into a range the caller gives, and on any exception only a
 * version folder that did not exist before the import is deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.Content
{
    /// <summary>
    /// 整合包导入：Modrinth（.mrpack）与 CurseForge（含 overrides）。
    /// 流程：解析 → 按整合包安装游戏 → 下载整合包内的文件 → 解压覆盖文件 → 写入来源记录。
    /// </summary>
    public static class ModpackImporter
    {
        /// <summary>只读取整合包信息（不安装）。用于导入前的确认提示。</summary>
        public static ModpackInfo ReadInfo(string packFile)
        {
            // A missing file is reported with its path before the zip is opened; a file that is
            // not a valid zip raises InvalidDataException below, which is rewrapped as
            // ContentException.
            if (!File.Exists(packFile)) throw new FileNotFoundException("找不到整合包文件", packFile);
            try
            {
                // The archive is disposed as soon as parsing returns, so later stages such as
                // ExtractOverrides reopen the file by path.
                using (var zip = ZipFile.OpenRead(packFile))
                    return Parse(zip);
            }
            catch (InvalidDataException ex)
            {
                throw new ContentException("整合包文件损坏或不是 zip 格式：" + ex.Message, ex);
            }
        }

        static ModpackInfo Parse(ZipArchive zip)
        {
            // Tries the exact name first, then takes the first entry with exactly one slash whose
            // part after it equals name: "MyPack/manifest.json" matches, but "a/b/manifest.json"
            // and "/manifest.json" (slash at index 0) do not.
            ZipArchiveEntry Find(string name)
            {
                var e = zip.GetEntry(name);
                if (e != null) return e;
                // 有些整合包把清单放在一级子目录里
                return zip.Entries.FirstOrDefault(x =>
                {
                    // Normalizing backslashes lets entries written with Windows separators match
                    // too.
                    var p = x.FullName.Replace('\\', '/');
                    int i = p.IndexOf('/');
                    return i > 0 && i == p.LastIndexOf('/') && p.Substring(i + 1) == name;
                });
            }

            // Modrinth is tried first, so an archive holding both manifests is treated as
            // Modrinth.
            var mrpack = Find("modrinth.index.json");
            if (mrpack != null) return ParseModrinth(zip, mrpack);

            var cfEntry = Find("manifest.json");
            if (cfEntry != null)
            {
                var m = ReadJson(cfEntry);
                // A manifest.json counts as CurseForge only if it declares manifestType
                // minecraftModpack or has a minecraft object; any other manifest.json falls
                // through to the error checks below.
                if (m["manifestType"].Str == "minecraftModpack" || !m["minecraft"].IsNull)
                    return ParseCurseForge(zip, cfEntry, m);
            }

            // MultiMC and Prism markers only change the error message; the import fails either
            // way.
            if (Find("mmc-pack.json") != null || Find("instance.cfg") != null)
                throw new ContentException("暂不支持 MultiMC / Prism 格式的整合包，请导入 Modrinth（.mrpack）或 CurseForge 格式");
            throw new ContentException("无法识别的整合包：找不到 modrinth.index.json 或 CurseForge 的 manifest.json");
        }

        static JNode ReadJson(ZipArchiveEntry e)
        {
            // StreamReader still honours a byte order mark, so UTF-8 is the fallback when none is
            // present.
            using (var sr = new StreamReader(e.Open(), System.Text.Encoding.UTF8))
            {
                var j = LocalMods.ParseLenient(sr.ReadToEnd());
                if (j == null || !j.IsObj) throw new ContentException("整合包清单 " + e.Name + " 格式错误");
                return j;
            }
        }

        /// <summary>压缩包内的条目路径：根目录条目时返回 ""，否则返回如 "MyPack/"。统一用 / 分隔。</summary>
        static string RootOf(ZipArchiveEntry e)
        {
            // For "MyPack/modrinth.index.json" the last slash is at index 6, giving "MyPack/"; a
            // root-level entry has no slash and gives "", so Root can be prefixed directly to
            // "overrides/".
            string f = e.FullName.Replace('\\', '/');
            int i = f.LastIndexOf('/');
            return i >= 0 ? f.Substring(0, i + 1) : "";
        }

        /// <summary>
        /// strict adds a check that PathGuard.Resolve can place rel under a fixed base directory,
        /// and a null result counts as illegal. Manifest paths use strict; override entries do not,
        /// because ExtractOverrides later skips unresolvable names with a warning instead of
        /// failing.
        /// </summary>
        static void CheckRelative(string rel, string what, bool strict)
        {
            // strict=false 时只拒绝越界逃逸
            if (PathGuard.IsEscaping(rel) || (strict && PathGuard.Resolve(@"C:\__ol_check__", rel) == null))
                throw new ContentException("整合包包含非法路径，已拒绝导入（" + what + "：" + rel + "）");
        }

        // ---------------- Modrinth ----------------

        static ModpackInfo ParseModrinth(ZipArchive zip, ZipArchiveEntry entry)
        {
            // A missing game field is allowed; only an explicit value other than minecraft is
            // rejected.
            var j = ReadJson(entry);
            if (j["game"].Str != null && j["game"].Str != "minecraft")
                throw new ContentException("这不是 Minecraft 整合包");
            var info = new ModpackInfo
            {
                Format = ModpackFormat.Modrinth,
                Name = j["name"].Str,
                Version = j["versionId"].Str,
                Summary = j["summary"].Str,
                Root = RootOf(entry)
            };
            var deps = j["dependencies"];
            info.McVersion = deps["minecraft"].Str ?? "";
            // The tuple order sets precedence: if several loaders are listed, the first non-empty
            // one in neoforge, forge, fabric-loader, quilt-loader order wins and break ignores the
            // rest. If none is present, Loader keeps its default value.
            foreach (var kv in new[] { ("neoforge", LoaderType.NeoForge), ("forge", LoaderType.Forge),
                                       ("fabric-loader", LoaderType.Fabric), ("quilt-loader", LoaderType.Quilt) })
            {
                // Example of the prefix strip: McVersion "1.21" with value "1.21-36.2.34" leaves
                // "36.2.34", while "36.2.34" alone is kept as is.
                string v = deps[kv.Item1].Str;
                if (!string.IsNullOrEmpty(v))
                {
                    // 少数整合包写成 "1.21-36.2.34"，去掉前缀
                    if (v.StartsWith(info.McVersion + "-")) v = v.Substring(info.McVersion.Length + 1);
                    info.Loader = kv.Item2;
                    info.LoaderVersion = v;
                    break;
                }
            }
            // This is checked after the loader loop, so an empty version makes the prefix test
            // above compare against "-"; the import still fails here.
            if (info.McVersion.Length == 0)
                throw new ContentException("整合包没有写明 Minecraft 版本");

            // Every kept file's path is validated strictly before it is stored, and one bad path
            // aborts the whole parse instead of skipping that file.
            foreach (var f in j["files"])
            {
                // 只装客户端需要的文件，env 写了 unsupported 的跳过
                if (f["env"]["client"].Str == "unsupported") continue;
                string path = f["path"].Str;
                CheckRelative(path, "files", true);
                var fileEntry = new ModpackFileEntry
                {
                    Path = path.Replace('\\', '/'),
                    Sha1 = f["hashes"]["sha1"].Str,
                    Sha512 = f["hashes"]["sha512"].Str,
                    Size = f["fileSize"].Long
                };
                // Only absolute http or https URLs are kept, in manifest order; the first becomes
                // the primary URL and the rest become fallbacks in DownloadModrinthAsync.
                foreach (string u in f["downloads"].StrList())
                    if (Uri.TryCreate(u, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http"))
                        fileEntry.Downloads.Add(u);
                // A file with no usable URL fails the import, since it could never be fetched.
                if (fileEntry.Downloads.Count == 0)
                    throw new ContentException("整合包里的 " + path + " 没有可用的下载地址");
                info.Files.Add(fileEntry);
            }
            // Both prefixes are rooted at the manifest's folder. client-overrides is listed
            // second, so ExtractOverrides extracts it later and its files overwrite same-named
            // ones from overrides.
            info.OverridePrefixes.Add(info.Root + "overrides/");
            info.OverridePrefixes.Add(info.Root + "client-overrides/");
            CheckOverrides(zip, info);
            return info;
        }

        // ---------------- CurseForge ----------------

        static ModpackInfo ParseCurseForge(ZipArchive zip, ZipArchiveEntry entry, JNode j)
        {
            var info = new ModpackInfo
            {
                Format = ModpackFormat.CurseForge,
                Name = j["name"].Str,
                Version = j["version"].Str,
                Author = j["author"].Str,
                Root = RootOf(entry),
                McVersion = j["minecraft"]["version"].Str
            };
            if (string.IsNullOrEmpty(info.McVersion))
                throw new ContentException("整合包没有写明 Minecraft 版本");

            var loaders = j["minecraft"]["modLoaders"];
            JNode primary = JNode.Null;
            // Takes the first loader marked primary; if none is marked, the first entry in the
            // list is kept. With an empty list, primary stays Null and no loader is set.
            foreach (var l in loaders) { if (primary.IsNull || l["primary"].Bool) { primary = l; if (l["primary"].Bool) break; } }
            string id = primary["id"].Str; // 形如 forge-47.3.0、neoforge-20.4.190、fabric-0.15.11
            if (!string.IsNullOrEmpty(id))
            {
                // Splits at the first dash: "forge-47.3.0" gives kind "forge" and ver "47.3.0",
                // and an id with no dash gets a null version. A version such as "1.20.1-47.3.0"
                // that still starts with the game version and a dash is trimmed as in the Modrinth
                // path.
                int i = id.IndexOf('-');
                string kind = (i < 0 ? id : id.Substring(0, i)).ToLowerInvariant();
                string ver = i < 0 ? null : id.Substring(i + 1);
                if (ver != null && ver.StartsWith(info.McVersion + "-")) ver = ver.Substring(info.McVersion.Length + 1);
                info.Loader = kind == "forge" ? LoaderType.Forge
                            : kind == "neoforge" ? LoaderType.NeoForge
                            : kind == "fabric" ? LoaderType.Fabric
                            : kind == "quilt" ? LoaderType.Quilt : LoaderType.None;
                // An unknown loader kind stops the parse instead of installing the game without a
                // loader.
                if (info.Loader == LoaderType.None)
                    throw new ContentException("不支持的加载器：" + id);
                info.LoaderVersion = ver;
            }

            // Entries missing either id are dropped silently. required defaults to true when
            // absent, so only files explicitly marked false are optional.
            foreach (var f in j["files"])
            {
                string projectId = f["projectID"].Str, fileId = f["fileID"].Str;
                if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(fileId)) continue;
                info.CfFiles.Add(new ModpackCfEntry
                {
                    ProjectId = projectId,
                    FileId = fileId,
                    Required = f["required"].BoolOr(true)
                });
            }

            // The folder name defaults to "overrides", and separators and outer slashes are
            // normalized, so "/overrides/" and "overrides" give the same prefix, which is then
            // checked strictly.
            string ov = (j["overrides"].Str ?? "overrides").Replace('\\', '/').Trim('/');
            CheckRelative(ov, "overrides", true);
            info.OverridePrefixes.Add(info.Root + ov + "/");
            CheckOverrides(zip, info);
            return info;
        }

        /// <summary>只对会被提取的覆盖文件（位于 overrides/ 目录下的文件条目）做校验——目录条目和
        /// 目录之外的文件对解压没有任何影响。</summary>
        static void CheckOverrides(ZipArchive zip, ModpackInfo info)
        {
            // Uses the same case-insensitive prefix and directory tests as ExtractOverrides, so
            // the entries validated here are the ones extraction will consider.
            foreach (var e in zip.Entries)
            {
                string n = e.FullName.Replace('\\', '/');
                foreach (string prefix in info.OverridePrefixes)
                {
                    if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    string rel = n.Substring(prefix.Length);
                    if (rel.Length == 0 || n.EndsWith("/")) continue;   // 根目录本身或目录条目：无内容，跳过
                    CheckRelative(rel, "overrides", false);             // 校验失败时拒绝导入整个整合包
                }
            }
        }

        // ---------------- 安装 ----------------

        public static Task<string> ImportAsync(GameRepo repo, string packFile, string name, LauncherTask task)
        {
            // A plain import uses the full 0 to 1 progress range and records no download source.
            return ImportCoreAsync(repo, packFile, name, task, 0, 1, null);
        }

        /// <summary>从内容词条的下载信息安装整合包（先下载到临时目录，再走标准安装流程），
        /// 记录来源（projectId / fileId）。</summary>
        public static async Task<string> InstallFromFileAsync(GameRepo repo, ContentFile packFile, string name, LauncherTask task)
        {
            if (packFile == null) throw new ArgumentNullException(nameof(packFile));
            // Each call gets its own temp folder named from the first eight hex digits of a new
            // GUID, and the finally block removes it whether the import succeeds or fails.
            string dir = Paths.Ensure(Path.Combine(Paths.Temp, "modpacks", Guid.NewGuid().ToString("N").Substring(0, 8)));
            var path = PathGuard.FileIn(dir, packFile.FileName);
            try
            {
                // The download takes the first 12% of progress, and the import continues from 0.12
                // to 1. The file's hashes and size are passed through to Downloader.
                await Downloader.RunAsync(new[] { new DownloadItem
                {
                    Url = packFile.Url,
                    AltUrls = packFile.AltUrls?.ToList(),
                    Path = path,
                    Sha1 = packFile.Sha1,
                    Sha512 = packFile.Sha512,
                    Size = packFile.Size
                } }, task, 0, 0.12, "下载整合包").ConfigureAwait(false);
                // ImportCoreAsync merges this object into the modpack metadata, so the installed
                // instance records which project and file it came from.
                var source = JNode.Obj()
                    .Set("source", packFile.Source == ContentSource.CurseForge ? "curseforge" : "modrinth")
                    .Set("projectId", packFile.ProjectId)
                    .Set("fileId", packFile.FileId);
                return await ImportCoreAsync(repo, path, name, task, 0.12, 1, source).ConfigureAwait(false);
            }
            finally { Util.TryDeleteDir(dir); }
        }

        static async Task<string> ImportCoreAsync(GameRepo repo, string packFile, string name, LauncherTask task, double from, double to, JNode source)
        {
            if (repo == null) throw new ArgumentNullException(nameof(repo));
            // Map turns a stage fraction into the caller's range: with from 0.12 and to 1,
            // Map(0.45) is 0.12 + 0.88 × 0.45 = 0.516.
            var ct = task?.Token ?? CancellationToken.None;
            double Map(double x) => from + (to - from) * x;
            void Report(double x, string d) { task?.Report(Map(x), d); }

            Report(0, "读取整合包…");
            // Parsing runs on the thread pool. The token only prevents it from starting, so a
            // parse already in progress is not interrupted.
            var info = await Task.Run(() => ReadInfo(packFile), ct).ConfigureAwait(false);
            Log.Info($"导入整合包：{info.Name} {info.Version}（{info.FormatText}，MC {info.McVersion}，{info.LoaderText}，{info.FileCount} 个文件）");

            // Name preference is the caller's non-blank name, then the pack's name, then the
            // archive's file name without extension; UniqueName is applied to whichever is chosen.
            string wanted = repo.UniqueName(!string.IsNullOrWhiteSpace(name) ? name : (info.Name ?? Path.GetFileNameWithoutExtension(packFile)));
            // Snapshot of the version folders present before installing, compared
            // case-insensitively. It decides which folders count as created by this import, both
            // for the id check below and for cleanup.
            var existing = new HashSet<string>(
                Directory.Exists(repo.Versions) ? Directory.GetDirectories(repo.Versions).Select(Path.GetFileName) : Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            string id = null;
            try
            {
                // 1) 安装游戏 + 加载器
                id = await Installer.InstallAsync(new InstallRequest
                {
                    Repo = repo,
                    McVersion = info.McVersion,
                    Loader = info.Loader,
                    LoaderVersion = info.LoaderVersion,
                    Name = wanted
                }, task, Map(0), Map(0.45)).ConfigureAwait(false);
                // Cancellation is checked right after install, so a cancelled import reaches
                // cleanup before any pack content is written.
                ct.ThrowIfCancellationRequested();
                // 没有新文件夹、或指向了安装前就已存在的版本都视为安装失败，
                // 绝不能在这上面继续解压覆盖文件 / 删除文件夹——否则会原地导入并在失败时清掉错误的版本
                if (string.IsNullOrEmpty(id) || existing.Contains(id))
                {
                    string bad = id; id = null;   // 置空以免异常路径误删
                    throw new ContentException("安装器没有新建版本文件夹（返回了 " + (bad ?? "空") + "），为避免覆盖已有版本已停止导入");
                }

                // Isolation is turned on and the metadata saved as the modpack setting before any
                // overrides or downloads run; importedAt uses local time.
                var instance = new Instance(repo, id);
                instance.SetSetting("isolation", "on");
                var meta = JNode.Obj()
                    .Set("name", info.Name)
                    .Set("version", info.Version)
                    .Set("format", info.Format == ModpackFormat.CurseForge ? "curseforge" : "modrinth")
                    .Set("author", info.Author)
                    .Set("mcVersion", info.McVersion)
                    .Set("loader", LoaderInfo.Slug(info.Loader))
                    .Set("loaderVersion", info.LoaderVersion)
                    .Set("importedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // The source keys (source, projectId, fileId) are added next to the pack's own
                // fields.
                if (source != null) foreach (var kv in source.Props) meta.Set(kv.Key, kv.Value);
                instance.SetSetting("modpack", meta);

                // 2) 解压覆盖文件
                string gameDir = instance.Dir;
                Directory.CreateDirectory(gameDir);
                // Overrides take 0.45 to 0.50 of the stage range and file downloads take 0.50 to
                // 1; the extraction callback scales its 0 to 1 value into that 5% slice.
                Report(0.45, "解压覆盖文件…");
                await Task.Run(() => ExtractOverrides(packFile, info, gameDir, id, p => Report(0.45 + 0.05 * p, null), ct), ct).ConfigureAwait(false);

                // 3) 下载清单里的文件
                if (info.Format == ModpackFormat.Modrinth)
                    await DownloadModrinthAsync(info, gameDir, id, task, Map(0.5), Map(1)).ConfigureAwait(false);
                else
                    await DownloadCurseForgeAsync(info, gameDir, id, task, Map(0.5), Map(1)).ConfigureAwait(false);

                Report(1, "整合包导入完成");
                Log.Info("整合包导入完成：" + id);
                return id;
            }
            catch
            {
                // 只删除本次新建的版本（安装阶段可能把 wanted 改名，两个名字都要覆盖到），
                // 绝不能因为清理而删掉用户已有的同名版本。
                foreach (string cand in new[] { id, wanted })
                    if (!string.IsNullOrEmpty(cand) && !existing.Contains(cand))
                        Util.TryDeleteDir(repo.VersionDir(cand));
                // After the deletion attempts, the original exception propagates unchanged.
                throw;
            }
        }

        /// <summary>判断目标（已通过路径校验、位于 gameDir 内）是否会碰到正在导入的游戏版本自身的文件。
        /// 版本 json、版本 jar 与原生库目录决定了游戏能否启动，不能被整合包的文件覆盖。</summary>
        static bool IsProtected(string gameDir, string full, string id)
        {
            // Takes the path after gameDir and its first segment: with gameDir C:\g and id "pack",
            // C:\g\pack.jar gives top "pack.jar" and is protected, while C:\g\mods\a.jar gives
            // "mods" and is not. The launcher's OpenLauncher folder is protected too. Only
            // backslashes are split, matching Windows full paths.
            string rel = full.Substring(Path.GetFullPath(gameDir).TrimEnd('\\').Length).TrimStart('\\');
            string top = rel.Split('\\')[0];
            return top.Equals(id + ".json", StringComparison.OrdinalIgnoreCase)
                || top.Equals(id + ".jar", StringComparison.OrdinalIgnoreCase)
                || top.Equals(id + "-natives", StringComparison.OrdinalIgnoreCase)
                || top.Equals("OpenLauncher", StringComparison.OrdinalIgnoreCase);
        }

        static void ExtractOverrides(string packFile, ModpackInfo info, string gameDir, string id,
                                     Action<double> progress, CancellationToken ct)
        {
            // The whole work list is built first, so progress can be reported as a fraction of the
            // total. Entries that PathGuard cannot resolve, or that would hit protected version
            // files, are skipped with a warning instead of failing the import.
            using (var zip = ZipFile.OpenRead(packFile))
            {
                var work = new List<(ZipArchiveEntry E, string Dest)>();
                foreach (string prefix in info.OverridePrefixes)
                {
                    foreach (var e in zip.Entries)
                    {
                        string n = e.FullName.Replace('\\', '/');
                        if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        string rel = n.Substring(prefix.Length);
                        if (rel.Length == 0 || n.EndsWith("/")) continue;
                        string dest = PathGuard.Resolve(gameDir, rel);
                        if (dest == null) { Log.Warn("跳过文件名不合法的覆盖文件：" + n); continue; }
                        if (IsProtected(gameDir, dest, id))
                        {
                            Log.Warn("跳过会覆盖版本文件的条目：" + n);
                            continue;
                        }
                        work.Add((e, dest));
                    }
                }
                for (int i = 0; i < work.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var (e, dest) = work[i];
                    // Parent folders are created per file, and ExtractToFile overwrites, so later
                    // entries replace earlier ones and pack contents replace files already in the
                    // instance.
                    Util.EnsureParent(dest);
                    e.ExtractToFile(dest, true);
                    // Progress is reported only every 20th file, starting with the first at 0: for
                    // 45 files it reports at i = 0, 20 and 40 as 0, 0.44 and 0.89.
                    if (i % 20 == 0) progress(i / (double)work.Count);
                }
                Log.Info($"已解压 {work.Count} 个覆盖文件");
            }
        }

        static async Task DownloadModrinthAsync(ModpackInfo info, string gameDir, string id, LauncherTask task, double from, double to)
        {
            var ct = task?.Token ?? CancellationToken.None;
            var items = new List<DownloadItem>();
            foreach (var f in info.Files)
            {
                // Unlike overrides, a manifest file that cannot be resolved or that targets a
                // protected path aborts the whole import.
                string dest = PathGuard.Resolve(gameDir, f.Path)
                    ?? throw new ContentException("整合包包含非法路径，已拒绝导入：" + f.Path);
                if (IsProtected(gameDir, dest, id))
                    throw new ContentException("整合包试图覆盖版本文件，已拒绝导入：" + f.Path);
                items.Add(new DownloadItem
                {
                    Url = f.Downloads[0],
                    AltUrls = f.Downloads.Skip(1).ToList(),
                    Path = dest,
                    Sha1 = f.Sha1,
                    // 只在缺少 SHA-1 时给出 SHA-512
                    Sha512 = string.IsNullOrEmpty(f.Sha1) ? f.Sha512 : null,
                    Size = f.Size
                });
            }
            // All files are downloaded in one batch over the given range before any source lookup,
            // so a lookup failure cannot undo downloaded files.
            await Downloader.RunAsync(items, task, from, to, "下载整合包文件").ConfigureAwait(false);

            // 按 SHA-1 反查 Modrinth，补全每个 Mod 的来源记录（失败不影响导入本身）。
            // 按实际落点的父目录分组写入索引
            try
            {
                // Files without a SHA-1 are left out, and an empty list returns without a network
                // call.
                var withHash = info.Files.Where(f => !string.IsNullOrEmpty(f.Sha1)).ToList();
                if (withHash.Count == 0) return;
                var found = await ModrinthProvider.LookupHashesAsync(withHash.Select(f => f.Sha1), ct).ConfigureAwait(false);
                // Indexes are cached per destination folder, case-insensitively, so each folder's
                // index is loaded once, updated for all its files and saved once. Two mods under
                // mods and one under resourcepacks load and save two indexes.
                var cache = new Dictionary<string, ContentIndex>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in withHash)
                {
                    // Hashes the lookup did not return are skipped, and a null ParseVersion result
                    // leaves that file unrecorded.
                    if (!found.TryGetValue(f.Sha1, out var ver)) continue;
                    string dest = PathGuard.Resolve(gameDir, f.Path);
                    string dir = Path.GetDirectoryName(dest);
                    if (!cache.TryGetValue(dir, out var idx)) cache[dir] = idx = ContentIndex.Load(dir);
                    ContentFile cf = ModrinthProvider.ParseVersion(ver, f.Sha1);
                    if (cf != null) idx.Set(Path.GetFileName(dest), cf, null);
                }
                // Saving happens only after every file is processed, so an exception inside the
                // loop leaves all indexes unsaved. A cancellation of the task is rethrown; other
                // failures are only logged.
                foreach (var idx in cache.Values) idx.Save();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Log.Warn("记录整合包 Mod 来源失败：" + ex.Message); }
        }

        static async Task DownloadCurseForgeAsync(ModpackInfo info, string gameDir, string id, LauncherTask task, double from, double to)
        {
            var ct = task?.Token ?? CancellationToken.None;
            var entries = info.CfFiles.Where(f => f.Required).ToList();   // 可选文件（required=false）默认不下载
            // With nothing required, progress jumps to the end of the range and nothing is
            // fetched.
            if (entries.Count == 0) { task?.Report(to, null); return; }

            task?.Report(from, "获取 CurseForge 文件信息…");
            var files = new Dictionary<string, ContentFile>();   // fileId -> 文件
            try
            {
                // One batch request maps fileId to file info. If it fails, files stays empty and
                // every entry falls through to the per-file resolution below.
                var slice = await CurseForgeProvider.GetFilesByIdsAsync(entries.Select(e => e.FileId), ct).ConfigureAwait(false);
                foreach (var f in slice) files[f.FileId] = f;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Log.Warn("批量获取 CurseForge 文件失败，改为逐个解析下载链接：" + ex.Message); }

            // 补全项目类型（资源包 / 光影 / 数据包 决定放到哪个目录）
            var classes = new Dictionary<string, ContentType>();
            // Project types are fetched only when the batch lookup returned something; otherwise
            // the folder is chosen from the file extension.
            if (files.Count > 0)
            {
                try
                {
                    // The cast needs ContentService.CurseForge to be a CurseForgeProvider; a
                    // failed cast is caught and logged like any other failure.
                    var projects = await ((CurseForgeProvider)ContentService.CurseForge).GetProjectsAsync(entries.Select(e => e.ProjectId), ct).ConfigureAwait(false);
                    foreach (var p in projects) classes[p.Id] = p.Type;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { Log.Warn("获取 CurseForge 项目类型失败，按扩展名判断：" + ex.Message); }
            }

            // 补全批量获取中缺失的条目
            var missing = entries.Where(e => !files.ContainsKey(e.FileId)).ToList();
            // A ConcurrentBag is used because the resolver lambdas below run concurrently.
            var failed = new ConcurrentBag<string>();
            if (missing.Count > 0)
            {
                task?.Report(from, $"解析下载链接（{missing.Count} 个）…");
                // At most 8 redirect lookups run at once. WaitAsync honours the token, and because
                // a cancelled wait throws before try, Release runs only after a successful wait.
                using (var sem = new SemaphoreSlim(8))
                {
                    int done = 0;
                    await Task.WhenAll(missing.Select(async e =>
                    {
                        await sem.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            string site = CurseForgeProvider.SiteDownloadUrl(e.ProjectId, e.FileId);
                            string final = await ResolveSiteDownloadAsync(site, ct).ConfigureAwait(false);
                            // The file name is the last segment of the redirect target's path,
                            // percent-decoded: ".../files/123/My%20Mod.jar" gives "My Mod.jar".
                            string name = Uri.UnescapeDataString(new Uri(final).AbsolutePath.Split('/').Last());
                            // The primary URL is EdgeUrl when it returns one, or else the resolved
                            // redirect, with MediaUrl and the site URL added as fallbacks. No hash
                            // or size is known for these entries.
                            var resolved = new ContentFile
                            {
                                Source = ContentSource.CurseForge,
                                ProjectId = e.ProjectId,
                                FileId = e.FileId,
                                FileName = name,
                                DisplayName = name,
                                Url = CurseForgeProvider.EdgeUrl(e.FileId, name) ?? final
                            };
                            resolved.AltUrls.Add(CurseForgeProvider.MediaUrl(e.FileId, name));
                            resolved.AltUrls.Add(site);
                            // The lock guards the shared dictionary, since several lambdas can
                            // write at once.
                            lock (files) files[e.FileId] = resolved;
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (Exception ex)
                        {
                            // A failure is recorded instead of thrown, so the other lookups finish
                            // before the import is stopped as a whole.
                            failed.Add(e.ProjectId + "/" + e.FileId);
                            Log.Warn("解析 CurseForge 下载链接失败 " + e.ProjectId + "/" + e.FileId + "：" + ex.Message);
                        }
                        finally
                        {
                            sem.Release();
                            int d = Interlocked.Increment(ref done);
                            // Link resolution fills the first 10% of the range: with 20 missing
                            // files and d = 5, progress is from + (to - from) × 0.025.
                            task?.Report(from + (to - from) * 0.1 * d / missing.Count, null);
                        }
                    })).ConfigureAwait(false);
                }
            }
            if (!failed.IsEmpty)
                // 不创建“残缺”的整合包：这些 Mod 之间通常有依赖，少装会导致游戏起不来，不如整体失败让用户重试
                throw new ContentException($"有 {failed.Count} 个文件无法获取下载地址（CurseForge 暂时无法访问）。可以稍后重试，或在 设置 → 下载 中填写 CurseForge API Key。");

            // 下载
            var items = new List<DownloadItem>();
            var placed = new List<(ContentFile File, string FullPath)>();
            foreach (var e in entries)
            {
                // Every required entry has a file by now, because any lookup failure already
                // aborted above.
                var f = files[e.FileId];
                string sub;
                // A known project type chooses the folder: resource packs, shaders and data packs
                // get their own, and anything else goes to mods. Without a type, .zip files are
                // treated as resource packs and the rest as mods.
                if (classes.TryGetValue(e.ProjectId, out var t))
                    sub = t == ContentType.ResourcePack ? "resourcepacks" : t == ContentType.Shader ? "shaderpacks" : t == ContentType.DataPack ? "datapacks" : "mods";
                else
                    sub = f.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "resourcepacks" : "mods";
                string dest = PathGuard.FileIn(Path.Combine(gameDir, sub), f.FileName);
                items.Add(new DownloadItem
                {
                    Url = f.Url,
                    AltUrls = f.AltUrls.Where(u => u != null).ToList(),
                    Path = dest,
                    Sha1 = f.Sha1,
                    Size = f.Size
                });
                placed.Add((f, dest));
            }
            // Downloads use the remaining 90% of the range after the 10% set aside for link
            // resolution. Only SHA-1 and size are passed, and entries resolved from redirects
            // carry neither.
            await Downloader.RunAsync(items, task, from + (to - from) * 0.1, to, "下载整合包文件").ConfigureAwait(false);
            // 记录来源（按落点目录分组写入索引）
            try
            {
                // Entries are grouped by target folder, and each folder's index is saved as soon
                // as its group is written, so a later failure keeps the groups already saved.
                foreach (var g in placed.GroupBy(p => Path.GetDirectoryName(p.FullPath), StringComparer.OrdinalIgnoreCase))
                {
                    var idx = ContentIndex.Load(g.Key);
                    foreach (var (file, fullPath) in g) idx.Set(Path.GetFileName(fullPath), file, null);
                    idx.Save();
                }
            }
            catch (Exception ex) { Log.Warn("记录整合包 Mod 来源失败：" + ex.Message); }
        }

        // ---------------- 不自动跟随跳转 ----------------
        // CurseForge 的 site/.../download/<fileID> 用 302 指向 CDN 上的真实文件，整合包导入时需要拿到真实文件名

        static readonly HttpClient NoRedirect = CreateNoRedirectClient();

        // 复用一个无跳转的 HttpClient：不会自动跟随 302，CF 的 /download/{fileID} 在这里停下来、读 Location 头，
        // 拿到的就是带原文件名的地址。收到其他状态码时抛出 HttpStatusException。
        static HttpClient CreateNoRedirectClient()
        {
            // A single shared client stops at a 302 so the Location header can be read. Cookies
            // are off and each request times out after 20 seconds.
            var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            c.Timeout = TimeSpan.FromSeconds(20);
            c.DefaultRequestHeaders.UserAgent.ParseAdd(Http.UserAgent);
            return c;
        }

        static async Task<string> ResolveSiteDownloadAsync(string url, CancellationToken ct)
        {
            // At most two attempts are made: the filter catches only while attempt is 0 and waits
            // 500 ms before retrying, and on the second attempt the error propagates. A
            // cancellation from ct is never retried.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // ResponseHeadersRead completes once the headers arrive, so only the status
                    // and Location are used; the using block disposes the response.
                    using (var res = await NoRedirect.SendAsync(new HttpRequestMessage(HttpMethod.Get, url),
                        HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        int code = (int)res.StatusCode;
                        // Only a 3xx status with a Location header counts, and a relative Location
                        // is resolved against the request URL.
                        if (code >= 300 && code < 400 && res.Headers.Location != null)
                        {
                            var loc = res.Headers.Location.IsAbsoluteUri ? res.Headers.Location : new Uri(new Uri(url), res.Headers.Location);
                            string s = loc.GetLeftPart(UriPartial.Path);   // 去掉查询串（带签名）
                            // A target ending in "/" has no file name, so it is handled like a
                            // non-redirect and thrown as HttpStatusException with the status code.
                            if (!s.EndsWith("/")) return s;
                        }
                        throw new HttpStatusException(url, code);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) when (attempt < 1) { await Task.Delay(500, ct).ConfigureAwait(false); }
            }
        }
    }
}
