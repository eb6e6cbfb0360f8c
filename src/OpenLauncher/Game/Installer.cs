/*
 * Installs a game version as a brand-new version folder. It checks the request, fetches the base
 * version JSON, and writes a child JSON that inherits from it with loader content layered on top.
 * It then completes client, library and asset files and runs any deferred loader step.
 * LoaderProfileAsync picks the loader-specific JSON and may return an `after` callback: for Forge
 * and NeoForge that callback runs the installer's client processors through RunProcessorsAsync and
 * RunJavaAsync, and an OptiFine step is chained behind it. Progress is reported inside the
 * caller's from–to slice of the task, and any exception deletes the version folder, which also
 * holds the downloaded installer jar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    /// <summary>
    /// Input to InstallAsync; Repo and McVersion are always read, and LoaderVersion must be set
    /// whenever Loader is not None or InstallAsync rejects the request.
    /// </summary>
    public class InstallRequest
    {
        public GameRepo Repo { get; set; }
        public string McVersion { get; set; }
        public LoaderType Loader { get; set; }
        public string LoaderVersion { get; set; }
        /// <summary>
        /// Null means no OptiFine; any non-null value, even an empty string, adds the OptiFine step
        /// and its loader entry.
        /// </summary>
        public string OptiFineVersion { get; set; }
        /// <summary>新版本的名字（版本文件夹名）；留空用 <see cref="Installer.DefaultName"/>。</summary>
        public string Name { get; set; }
    }

    /// <summary>安装原版与加载器：新版本总是一个新的版本文件夹，失败时不留下半个文件夹。</summary>
    public static class Installer
    {
        /// <summary>
        /// Example: mc "1.20.1", Fabric and "0.15.0" give "1.20.1-Fabric_0.15.0"; an empty loader
        /// version drops the underscore part, and None returns mc unchanged.
        /// </summary>
        public static string DefaultName(string mc, LoaderType loader, string loaderVersion)
        {
            if (loader == LoaderType.None) return mc;
            return mc + "-" + LoaderInfo.Name(loader) + (string.IsNullOrEmpty(loaderVersion) ? "" : "_" + loaderVersion);
        }

        /// <summary>安装并返回新版本的 id。</summary>
        public static async Task<string> InstallAsync(InstallRequest req, LauncherTask task, double from = 0, double to = 1)
        {
            var repo = req.Repo;
            // Without a task the token is default, so nothing can cancel the install.
            var ct = task?.Token ?? default;
            // The name is defaulted first and then passed through Util.SafeFileName, and the check
            // below rejects the result if it is empty.
            var name = Util.SafeFileName(string.IsNullOrWhiteSpace(req.Name) ? DefaultName(req.McVersion, req.Loader, req.LoaderVersion) : req.Name);
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("版本名不能为空");
            string dir = repo.VersionDir(name);
            // Refusing an existing folder matters because the catch below deletes dir; installing
            // over an existing version would otherwise wipe it on failure.
            if (Directory.Exists(dir)) throw new Exception("已经有叫 " + name + " 的版本了");
            if (req.Loader != LoaderType.None && string.IsNullOrEmpty(req.LoaderVersion))
                throw new ArgumentException("没有选择 " + LoaderInfo.Name(req.Loader) + " 版本");
            // A loader or OptiFine version named like its base version would map to the same
            // VersionJson path and overwrite the JSON it inherits from; the comparison ignores
            // case as file names do on Windows.
            if ((req.Loader != LoaderType.None || req.OptiFineVersion != null) && string.Equals(name, req.McVersion, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("版本名不能和原版 " + req.McVersion + " 相同");

            // Maps a step fraction into the caller's range; with from 0.5 and to 1, at(0.2) is
            // 0.6.
            double at(double f) => from + (to - from) * f;
            // Set by LoaderProfileAsync when work must run after game files are complete; whether
            // it is null also decides how much of the range file completion gets.
            Func<VersionInfo, Task> after = null;
            try
            {
                // 1. 原版 JSON（sha1 校验）
                task?.Report(at(0), "获取 " + req.McVersion + " 的版本信息…");
                // The base JSON is downloaded only if the local copy fails IsValid against the
                // listed sha1, so an existing base version is reused.
                var entry = await VersionList.FindAsync(req.McVersion, ct).ConfigureAwait(false);
                var vanilla = new DownloadItem(entry.Url, repo.VersionJson(req.McVersion), entry.Sha1);
                if (!vanilla.IsValid()) await Downloader.DownloadFileAsync(vanilla, task, at(0), at(0.05)).ConfigureAwait(false);

                // 2. 新版本的 JSON：继承原版，加载器的内容写在上面
                if (name != req.McVersion || req.Loader != LoaderType.None || req.OptiFineVersion != null)
                {
                    // The loader profile, and any OptiFine preparation, share the 5% to 20% span
                    // of the range.
                    task?.Report(at(0.05), "生成版本文件…");
                    JNode json;
                    (json, after) = await LoaderProfileAsync(req, name, task, at(0.05), at(0.2)).ConfigureAwait(false);
                    json.Set("id", name);
                    // An inheritsFrom already present in the loader JSON is kept; the base version
                    // is filled in only when it is absent.
                    if (json["inheritsFrom"].IsNull) json.Set("inheritsFrom", req.McVersion);
                    var loaders = JNode.Arr();
                    if (req.Loader != LoaderType.None)
                        loaders.Add(JNode.Obj().Set("type", req.Loader.ToString()).Set("version", req.LoaderVersion));
                    if (req.OptiFineVersion != null)
                        loaders.Add(JNode.Obj().Set("type", nameof(LoaderType.OptiFine)).Set("version", req.OptiFineVersion));
                    // Records the base version and each installed loader as type/version pairs
                    // under a launcher-specific key.
                    json.Set("openlauncher", JNode.Obj().Set("mc", req.McVersion).Set("loaders", loaders));
                    json.SaveFile(repo.VersionJson(name), true);
                }

                // 3. 游戏文件：客户端、库、资源
                var info = VersionInfo.Load(repo, name);
                // Without an after step, file completion runs to the end of the range; otherwise
                // it stops at 80% and leaves the remainder for the after step.
                await GameFiles.CompleteAsync(repo, info, task, at(0.2), after == null ? to : at(0.8)).ConfigureAwait(false);

                // 4. 安装器的后续步骤（Forge 的处理器、OptiFine 的补丁）
                if (after != null) await after(info).ConfigureAwait(false);
                repo.EnsureLauncherProfiles();
                Log.Info("安装完成：" + name);
                return name;
            }
            catch
            {
                // Deletes the whole new folder, including the written JSON and any installer jar,
                // then rethrows the original exception, cancellation included.
                Util.TryDeleteDir(dir);
                throw;
            }
        }

        /// <summary>
        /// 加载器的版本 JSON（继承原版），以及原版文件补全之后还要做的事。原版改名安装时只有一个 inheritsFrom。
        /// </summary>
        private static async Task<(JNode json, Func<VersionInfo, Task> after)> LoaderProfileAsync(InstallRequest req, string name, LauncherTask task, double from, double to)
        {
            var ct = task?.Token ?? default;
            // Both versions are escaped because they go into URL path segments; a null loader
            // version becomes an empty segment.
            string mc = Uri.EscapeDataString(req.McVersion), lv = Uri.EscapeDataString(req.LoaderVersion ?? "");
            JNode json;
            Func<VersionInfo, Task> after = null;
            switch (req.Loader)
            {
                case LoaderType.Fabric:
                    // For Fabric and Quilt the metadata service returns a ready profile JSON, and
                    // no after step is needed.
                    json = await Http.GetJsonAsync($"https://meta.fabricmc.net/v2/versions/loader/{mc}/{lv}/profile/json", ct).ConfigureAwait(false);
                    break;
                case LoaderType.Quilt:
                    json = await Http.GetJsonAsync($"https://meta.quiltmc.org/v3/versions/loader/{mc}/{lv}/profile/json", ct).ConfigureAwait(false);
                    break;
                case LoaderType.Forge:
                case LoaderType.NeoForge:
                    (json, after) = await ForgeAsync(req, name, task, from, to).ConfigureAwait(false);
                    break;
                case LoaderType.None:
                    // The None loader yields an empty object, which InstallAsync fills with id and
                    // inheritsFrom.
                    json = JNode.Obj();
                    break;
                default:
                    throw new NotSupportedException("不支持安装 " + LoaderInfo.Name(req.Loader));
            }
            // OptiFine.PrepareAsync gets the same json and returns its own step; it is chained
            // behind any Forge step, so the processors finish before it runs on the same
            // VersionInfo.
            if (req.OptiFineVersion != null)
            {
                var of = await OptiFine.PrepareAsync(req, name, json, task, from, to).ConfigureAwait(false);
                var first = after;
                after = first == null ? of : async v => { await first(v).ConfigureAwait(false); await of(v).ConfigureAwait(false); };
            }
            return (json, after);
        }

        // ---------------------------------------------------------------- Forge / NeoForge

        private static async Task<string> ForgeInstallerUrlAsync(InstallRequest req, System.Threading.CancellationToken ct)
        {
            string mc = req.McVersion, v = req.LoaderVersion;
            // NeoForge for base 1.20.1 is published under the forge artifact with an mc-prefixed
            // version; other base versions use the neoforge artifact with the loader version
            // alone.
            if (req.Loader == LoaderType.NeoForge)
                return mc == "1.20.1"
                    ? $"https://maven.neoforged.net/releases/net/neoforged/forge/1.20.1-{v}/forge-1.20.1-{v}-installer.jar"
                    : $"https://maven.neoforged.net/releases/net/neoforged/neoforge/{v}/neoforge-{v}-installer.jar";
            // Forge 的完整版本号个别带后缀（如 1.7.10-10.13.4.1614-1.7.10），以版本列表里的为准
            string full = mc + "-" + v;
            // A failed list lookup only logs a warning and keeps the default; cancellation is not
            // caught, so it still aborts the install.
            try
            {
                var e = (await VersionList.GetLoaderVersionsAsync(LoaderType.Forge, mc, ct).ConfigureAwait(false)).FirstOrDefault(x => x.Version == v);
                if (e?.FullVersion != null) full = e.FullVersion;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { Log.Warn("获取 Forge 版本列表失败，按 " + full + " 下载：" + ex.Message); }
            return $"https://maven.minecraftforge.net/net/minecraftforge/forge/{full}/forge-{full}-installer.jar";
        }

        /// <summary>
        /// 下载并读取 Forge / NeoForge 安装器。新式安装器（install_profile.json + version.json + maven/ + 处理器）
        /// 和旧式安装器（install_profile.json 里的 versionInfo + universal jar）都支持。
        /// 安装器里带的库先解压到 libraries；客户端处理器在原版文件补全之后运行。
        /// </summary>
        private static async Task<(JNode json, Func<VersionInfo, Task> after)> ForgeAsync(InstallRequest req, string name, LauncherTask task, double from, double to)
        {
            var ct = task?.Token ?? default;
            var repo = req.Repo;
            var url = await ForgeInstallerUrlAsync(req, ct).ConfigureAwait(false);
            // 放在新版本的文件夹里：安装中途失败时随文件夹一起删掉
            var installer = Path.Combine(repo.VersionDir(name), "installer-" + Guid.NewGuid().ToString("N") + ".jar");
            // No sha1 is passed, so the only check on the download is opening it as a zip and
            // reading its profile below.
            await Downloader.DownloadFileAsync(new DownloadItem(url, installer), task, from, to).ConfigureAwait(false);

            JNode profile, json;
            using (var zip = ZipFile.OpenRead(installer))
            {
                // A missing install_profile.json means the download is not an installer of the
                // requested kind; InstallAsync's catch then removes the folder.
                var text = Util.ReadZipText(zip, "install_profile.json") ?? throw new InvalidDataException("不是有效的 " + LoaderInfo.Name(req.Loader) + " 安装器（缺少 install_profile.json）");
                profile = JNode.Parse(text);
                // An object-valued versionInfo marks the old layout; the new layout keeps the
                // version JSON in a separate file named by profile.json.
                if (profile["versionInfo"].IsObj)
                {
                    // 旧式：版本 JSON 就是 versionInfo，Forge 本体是安装器里的 universal jar
                    json = profile["versionInfo"].Clone();
                    // install.path gives the Maven coordinate the jar must sit under, and
                    // install.filePath names the zip entry that holds it.
                    var lib = Maven.Parse(profile["install"]["path"].Str);
                    var entry = zip.GetEntry(profile["install"]["filePath"].Str ?? "");
                    if (lib == null || entry == null) throw new InvalidDataException("安装器里找不到 Forge 本体");
                    var target = lib.LocalPath(repo.Libraries);
                    Util.EnsureParent(target);
                    entry.ExtractToFile(Util.LongPath(target), true);
                    // The archive is closed first so the installer file is no longer held open
                    // when it is deleted. No after step is returned because this layout has no
                    // processors.
                    zip.Dispose();
                    Util.TryDelete(installer);
                    return (json, null);
                }
                // The named entry has its leading slash stripped and defaults to version.json at
                // the root of the archive.
                json = JNode.Parse(Util.ReadZipText(zip, profile["json"].StrOr("/version.json").TrimStart('/'))
                                   ?? throw new InvalidDataException("安装器里找不到 version.json"));
                // 安装器 maven/ 目录里带着的库（没有下载地址、或由安装器提供的）
                foreach (var l in profile["libraries"].Concat(json["libraries"]))
                {
                    // Libraries from both the profile and the version JSON are taken from the
                    // installer's maven/ folder; for example, artifact path a/b/c.jar is read from
                    // maven/a/b/c.jar.
                    var a = new Library(l).Artifact(repo.Libraries);
                    var rel = l["downloads"]["artifact"]["path"].Str ?? new Library(l).Maven?.RelPath;
                    var entry = rel == null ? null : zip.GetEntry("maven/" + rel);
                    // Skips a library with no artifact, no bundled entry, or a target that already
                    // passes IsValid, so a rerun does not rewrite good files.
                    if (a == null || entry == null || a.IsValid()) continue;
                    Util.EnsureParent(a.Path);
                    entry.ExtractToFile(Util.LongPath(a.Path), true);
                }
            }
            // The installer jar is kept because the processors need its embedded data files;
            // RunProcessorsAsync deletes it when done.
            return (json, info => RunProcessorsAsync(req, profile, installer, info, task));
        }

        /// <summary>运行安装器的客户端处理器（服务端的跳过），校验输出的哈希。</summary>
        private static async Task RunProcessorsAsync(InstallRequest req, JNode profile, string installer, VersionInfo info, LauncherTask task)
        {
            var repo = req.Repo;
            // A private temp folder for data files extracted from the installer; the finally block
            // removes it together with the installer.
            var tmp = Paths.Ensure(Path.Combine(Paths.Temp, "installer-" + Guid.NewGuid().ToString("N")));
            try
            {
                // A processor without a sides array runs for every side; one with a sides array
                // runs only if the array lists client.
                var procs = profile["processors"].Where(p => !p["sides"].IsArr || p["sides"].StrList().Contains("client")).ToList();
                // Returning early still passes through finally, so the installer jar is deleted
                // even when there is nothing to run.
                if (procs.Count == 0) return;

                task?.Report(-1, "下载安装器需要的库…");
                // Libraries with an empty url cannot be downloaded and are left to the copies
                // ForgeAsync extracted from maven/.
                var libs = profile["libraries"].Select(l => new Library(l).Artifact(repo.Libraries))
                    .Where(a => a != null && !string.IsNullOrEmpty(a.Url)).ToList();
                await Downloader.RunAsync(libs, task, task?.Progress ?? 0, task?.Progress ?? 0, "下载安装器需要的库").ConfigureAwait(false);

                // The built-in keys go in first; profile data entries are added afterwards, so an
                // entry with the same key replaces a built-in one.
                var data = new Dictionary<string, string>
                {
                    ["SIDE"] = "client",
                    ["MINECRAFT_JAR"] = repo.VersionJar(info.Id),
                    ["MINECRAFT_VERSION"] = req.McVersion,
                    ["ROOT"] = repo.Root,
                    ["INSTALLER"] = installer,
                    ["LIBRARY_DIR"] = repo.Libraries,
                };
                using (var zip = ZipFile.OpenRead(installer))
                {
                    foreach (var kv in profile["data"].Props)
                    {
                        // Only each entry's client value is used; entries without one are skipped.
                        var v = kv.Value["client"].Str;
                        if (v == null) continue;
                        // A leading slash names a file inside the installer, which is extracted
                        // into tmp, and the key maps to that local path even if the entry was
                        // missing. Other values go through Value, so they can refer to the
                        // built-in keys and to keys added earlier in this loop; a {KEY} defined
                        // later stays literal.
                        if (v.StartsWith("/"))
                        {
                            // 安装器里的文件：解压出来再交给处理器
                            var f = Path.Combine(tmp, Path.GetFileName(v));
                            zip.GetEntry(v.TrimStart('/'))?.ExtractToFile(f, true);
                            data[kv.Key] = f;
                        }
                        else data[kv.Key] = Value(v, data, repo);
                    }
                }

                // The Java used for the processors follows the version's Java requirement taken
                // from info.
                var java = await JavaManager.EnsureAsync(info.JavaMajor, info.JavaComponent, false, task, task?.Progress ?? 0, task?.Progress ?? 0).ConfigureAwait(false);
                for (int i = 0; i < procs.Count; i++)
                {
                    var p = procs[i];
                    // Each output file is paired with its expected sha1, and both are expanded
                    // through Value.
                    var outputs = p["outputs"].Props.Select(o => (file: Value(o.Key, data, repo), sha1: Value(o.Value.Str, data, repo))).ToList();
                    // A processor whose outputs all exist with matching sha1 is skipped, which
                    // makes reruns cheap; a processor with no outputs always runs.
                    if (outputs.Count > 0 && outputs.All(o => File.Exists(Util.LongPath(o.file)) && string.Equals(Util.Sha1File(o.file), o.sha1, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    task?.Report(-1, $"运行安装器处理器（{i + 1}/{procs.Count}）…");
                    // The main class comes from the processor jar's manifest; a jar without a
                    // Main-Class line fails the install.
                    var jar = Maven.Parse(p["jar"].Str).LocalPath(repo.Libraries);
                    string main;
                    using (var z = ZipFile.OpenRead(Util.LongPath(jar)))
                        main = (Util.ReadZipText(z, "META-INF/MANIFEST.MF") ?? "").Split('\n')
                            .Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Main-Class:"))?.Substring("Main-Class:".Length).Trim()
                            ?? throw new InvalidDataException("处理器 " + p["jar"].Str + " 没有 Main-Class");
                    // The classpath is the processor jar followed by its classpath coordinates
                    // resolved under libraries, joined with the Windows separator ';'.
                    var cp = string.Join(";", new[] { jar }.Concat(p["classpath"].StrList().Select(c => Maven.Parse(c).LocalPath(repo.Libraries))));
                    await RunJavaAsync(java, new[] { "-cp", cp, main }.Concat(p["args"].StrList().Select(a => Value(a, data, repo))),
                        "安装器处理器 " + p["jar"].Str, task?.Token ?? default).ConfigureAwait(false);
                    // After a run, every listed output must exist and match its sha1, otherwise
                    // the install fails.
                    foreach (var o in outputs)
                        if (!File.Exists(Util.LongPath(o.file)) || !string.Equals(Util.Sha1File(o.file), o.sha1, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("安装器处理器的输出校验失败：" + Path.GetFileName(o.file));
                }
            }
            finally
            {
                // Cleanup runs on success, failure and cancellation alike.
                Util.TryDeleteDir(tmp);
                Util.TryDelete(installer);
            }
        }

        /// <summary>处理器参数：[坐标] → 库文件路径，{键} → data 里的值，'字面量' → 字面量。</summary>
        private static string Value(string v, Dictionary<string, string> data, GameRepo repo)
        {
            // Null or empty input passes through. Examples: "[a:b:1]" becomes that coordinate's
            // library path, or stays as it is if it cannot be parsed; "'x'" becomes x; "{SIDE}/f"
            // becomes client/f; an unknown {KEY} is left untouched.
            if (string.IsNullOrEmpty(v)) return v;
            if (v.StartsWith("[") && v.EndsWith("]")) return Maven.Parse(v.Substring(1, v.Length - 2))?.LocalPath(repo.Libraries) ?? v;
            if (v.StartsWith("'") && v.EndsWith("'")) return v.Substring(1, v.Length - 2);
            return Regex.Replace(v, @"\{(\w+)\}", m => data.TryGetValue(m.Groups[1].Value, out var d) ? d : m.Value);
        }

        /// <summary>用 java 运行一个安装工具（Forge 处理器、OptiFine Patcher）；失败时带上输出的最后几行抛出。</summary>
        internal static async Task RunJavaAsync(JavaInfo java, IEnumerable<string> args, string what, System.Threading.CancellationToken ct)
        {
            // Arguments are added through ArgumentList, so each one is quoted separately; both
            // output streams are redirected so they can be collected.
            var psi = new ProcessStartInfo(java.JavaExePath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using (var proc = Process.Start(psi))
            {
                // stderr is read concurrently with stdout, so neither pipe fills up and blocks the
                // child process while the other is being awaited.
                var err = proc.StandardError.ReadToEndAsync();
                var output = await proc.StandardOutput.ReadToEndAsync().ConfigureAwait(false) + "\n" + await err.ConfigureAwait(false);
                // The token cancels only this wait; it is not used to stop the child process.
                await proc.WaitForExitAsync(ct).ConfigureAwait(false);
                if (proc.ExitCode == 0) return;
                var lines = output.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToList();
                throw new Exception(what + " 运行失败（退出码 " + proc.ExitCode + "）：" + string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 5))));
            }
        }
    }
}
