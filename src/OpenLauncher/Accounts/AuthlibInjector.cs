/*
 * Finds or downloads the authlib-injector Java agent jar and builds the JVM arguments that attach
 * it to an external authentication server. EnsureJarAsync runs under a single semaphore and reuses
 * a path kept in static fields for up to 12 hours. Otherwise it reads remote version metadata,
 * reuses a verified local file, or downloads the jar, trying the mirror first and then the
 * official source, and finally falls back to the newest local jar. JvmArgsAsync calls it, then
 * adds server metadata fetched in advance when that fetch succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    /// <summary>管理 authlib-injector（外置登录必需的 Java Agent）。</summary>
    public static class AuthlibInjector
    {
        private const string LatestUrl = "https://authlib-injector.yushi.moe/artifact/latest.json";
        private const string FilePrefix = "authlib-injector";
        /// <summary>
        /// A count of 1 makes concurrent callers wait, so only one check or download runs at a time
        /// and _cachedJar and _cachedAt are only written while it is held.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static string _cachedJar;
        private static DateTime _cachedAt;
        /// <summary>
        /// Group 1 captures everything between "authlib-injector-" and ".jar" as the version string
        /// that FindLocal sorts on.
        /// </summary>
        private static readonly Regex VersionRe = new Regex(@"^authlib-injector-(.+)\.jar$", RegexOptions.IgnoreCase);

        /// <summary>确保本机有可用的 authlib-injector.jar，返回其绝对路径。</summary>
        public static async Task<string> EnsureJarAsync(LauncherTask task, CancellationToken ct)
        {
            // Waiting honours ct, and a cancelled wait throws before the try block, so Release is
            // never called for a slot that was not taken.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // 12 小时内直接复用内存里的结果
                if (_cachedJar != null && File.Exists(_cachedJar)
                    && (DateTime.UtcNow - _cachedAt) < TimeSpan.FromHours(12))
                {
                    return _cachedJar;
                }

                JNode latest = null;
                Exception metaError = null;
                try
                {
                    SetDetail(task, "检查 authlib-injector 版本…");
                    latest = await Http.GetJsonAsync(LatestUrl, ct, null, true, 15).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                {
                    // Any failure other than cancellation requested through ct is recorded instead
                    // of thrown, so the local fallback below still runs; an
                    // OperationCanceledException while ct is not cancelled counts as a failure.
                    metaError = ex;
                    Log.Warn("获取 authlib-injector 版本信息失败：" + AccountUtil.Short(ex));
                }

                // When latest is null, each of these chains yields null; a null or empty sha256
                // makes Matches check only the ZIP header.
                string version = latest?["version"].Str;
                string url = latest?["download_url"].Str;
                string sha256 = latest?["checksums"]["sha256"].Str;

                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url))
                {
                    // 拿不到远程版本信息时，用本地已有的
                    string localJar = FindLocal();
                    // FindLocal returns the highest-versioned non-empty ZIP-like jar in
                    // Paths.Tools, or null.
                    if (localJar != null)
                    {
                        Log.Info("使用本地已有的 authlib-injector：" + Path.GetFileName(localJar));
                        return Remember(localJar);
                    }
                    string why = metaError != null ? AccountUtil.Short(metaError) : "版本信息不完整";
                    throw new AuthException("无法获取 authlib-injector（外置登录必需）：" + why, false, metaError);
                }

                // The version goes through Util.SafeFileName into the name: version 1.2.5 gives
                // authlib-injector-1.2.5.jar, which VersionRe later parses back.
                string target = Path.Combine(Paths.Tools,
                    FilePrefix + "-" + Util.SafeFileName(version) + ".jar");

                // 本地已有且校验通过
                if (File.Exists(target) && Matches(target, sha256))
                {
                    return Remember(target);
                }
                // A file that exists but fails verification is removed so the download writes a
                // fresh copy.
                Util.TryDelete(target);

                // 先镜像优先，再官方源
                foreach (bool mirror in new[] { true, false })
                {
                    try
                    {
                        DownloadItem item = new DownloadItem(url, target, null, 0) { UseMirror = mirror };
                        // The task's current progress is passed as both progress bounds, or -1
                        // with a detached task when none was given.
                        double progress = task != null ? task.Progress : -1;
                        await Downloader.RunAsync(new DownloadItem[] { item },
                            task ?? Detached(ct), progress, progress, "下载 authlib-injector", false).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                    {
                        Log.Warn("下载 authlib-injector 失败（" + (mirror ? "镜像优先" : "官方源") + "）：" + AccountUtil.Short(ex));
                        Util.TryDelete(target);
                        continue;
                    }

                    if (Matches(target, sha256))
                    {
                        Log.Info("authlib-injector " + version + " 已就绪");
                        // Other authlib-injector jars are deleted only after a verified download.
                        CleanupOld(target);
                        return Remember(target);
                    }
                    Log.Warn("authlib-injector 校验失败，" + (mirror ? "改用官方源重新下载" : "放弃"));
                    Util.TryDelete(target);
                }

                // 下载都失败时退而求其次用本地旧版
                string local = FindLocal();
                if (local != null)
                {
                    Log.Warn("下载新版 authlib-injector 失败，继续使用本地旧版：" + Path.GetFileName(local));
                    return Remember(local);
                }
                throw new AuthException("下载 authlib-injector 失败，请检查网络后重试（外置登录必需）", false, null);
            }
            finally { Gate.Release(); }
        }

        /// <summary>外置登录的 JVM 参数：javaagent + 拉取元数据的开关。</summary>
        public static async Task<List<string>> JvmArgsAsync(string api, LauncherTask task, CancellationToken ct)
        {
            // Null becomes empty and is rejected; trailing slashes are removed, so an address
            // ending in "/" or "//" yields the same agent argument as one without.
            api = (api ?? "").TrimEnd('/');
            if (string.IsNullOrEmpty(api))
            {
                throw new AuthException("外置登录账户缺少认证服务器地址，请删除后重新添加", false, null);
            }
            string jar = await EnsureJarAsync(task, ct).ConfigureAwait(false);
            List<string> args = new List<string>();
            // The agent option is the jar path, then "=", then the API root.
            args.Add("-javaagent:" + jar + "=" + api);
            args.Add("-Dauthlibinjector.side=client");
            // 预先拉好元数据，省去游戏启动时再请求一次；失败则由 agent 自己拉取
            try
            {
                JNode meta = await YggdrasilAuth.GetMetadataAsync(api, ct).ConfigureAwait(false);
                // The metadata is serialized compactly and Base64-encoded from UTF-8 so it fits in
                // a single system property value.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(meta.ToJson(false)));
                args.Add("-Dauthlibinjector.yggdrasil.prefetched=" + b64);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                // A failure here only loses the prefetched metadata; the agent and side arguments
                // are still returned.
                Log.Warn("预取外置登录服务器元数据失败，将由 authlib-injector 自行获取：" + AccountUtil.Short(ex));
            }
            return args;
        }

        /// <summary>
        /// Records the path and the current UTC time, which the 12-hour reuse check in
        /// EnsureJarAsync reads.
        /// </summary>
        private static string Remember(string path)
        {
            _cachedJar = path;
            _cachedAt = DateTime.UtcNow;
            return path;
        }

        /// <summary>
        /// With a checksum, the output of Util.Sha256File is compared to the trimmed value ignoring
        /// case; without one, only the ZIP header is checked. Missing or empty files and any
        /// exception give false.
        /// </summary>
        private static bool Matches(string path, string sha256)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
                return string.IsNullOrEmpty(sha256)
                    ? LooksLikeJar(path)
                    : string.Equals(Util.Sha256File(path), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool LooksLikeJar(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                // Files of four bytes or less are rejected before the first two bytes are read.
                return fs.Length > 4 && fs.ReadByte() == 0x50 && fs.ReadByte() == 0x4B; // ZIP
            }
        }

        private static string FindLocal()
        {
            try
            {
                // Names that VersionRe does not match sort as version "0", and files with equal
                // versions are ordered by newest write time. Any exception, such as a missing
                // Tools directory or an unreadable file, returns null.
                return Directory.GetFiles(Paths.Tools, "authlib-injector*.jar")
                    .Where(f => new FileInfo(f).Length > 0 && LooksLikeJar(f))
                    .OrderByDescending(f =>
                    {
                        Match m = VersionRe.Match(Path.GetFileName(f));
                        return m.Success ? m.Groups[1].Value : "0";
                    }, Comparer<string>.Create(Util.CompareVersion))
                    .ThenByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        private static void CleanupOld(string keep)
        {
            try
            {
                foreach (string f in Directory.GetFiles(Paths.Tools, "authlib-injector*.jar"))
                {
                    // Full paths are compared ignoring case so the kept jar survives even when
                    // written with different casing or a relative form.
                    if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                        Util.TryDelete(f);
                }
            }
            catch { }
        }

        private static void SetDetail(LauncherTask task, string text)
        {
            if (task != null) task.Detail = text;
        }

        /// <summary>
        /// Builds a LauncherTask titled with FilePrefix for callers that passed none, and links it
        /// to ct so the download still observes cancellation.
        /// </summary>
        private static LauncherTask Detached(CancellationToken ct)
        {
            LauncherTask t = new LauncherTask { Title = FilePrefix };
            if (ct.CanBeCanceled) ct.Register(t.Cancel);
            return t;
        }
    }
}
