/*
 * Maps a vanilla-layout game folder to absolute paths and turns a version's JSON into files on
 * disk. GameRepo fixes the root folder, builds the library, asset and version paths from it, and
 * lists the version folders that hold a matching JSON. GameFiles reads VersionInfo.Json and builds
 * DownloadItem lists for the client jar, libraries, the logging config and asset objects, then
 * hands them all to Downloader in a single pass. ExtractNatives and PrepareLegacyAssets only read
 * files already on disk and skip any that are absent, so CompleteAsync has to run before them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    /// <summary>
    /// The .minecraft directory — libraries, assets, versions (vanilla layout).
    /// </summary>
    public class GameRepo
    {
        public string Root { get; }
        public string Libraries => Path.Combine(Root, "libraries");
        public string Assets => Path.Combine(Root, "assets");
        public string Versions => Path.Combine(Root, "versions");

        /// <summary>
        /// GetFullPath makes Root absolute, so every derived path stays valid if the working
        /// directory changes later.
        /// </summary>
        public GameRepo(string root) => Root = Path.GetFullPath(root);

        /// <summary>
        /// Each access builds a new repo from the current setting, so a changed game folder is
        /// picked up on the next access; a cached instance would keep the old folder.
        /// </summary>
        public static GameRepo Current => new GameRepo(Settings.SelectedGameFolder);

        public string VersionDir(string id) => Path.Combine(Versions, id);
        public string VersionJson(string id) => Path.Combine(Versions, id, id + ".json");
        public string VersionJar(string id) => Path.Combine(Versions, id, id + ".jar");
        /// <summary>
        /// The ?. yields null instead of a path when Maven.Parse returns null for the name.
        /// </summary>
        public string LibraryPath(string mavenName) => Maven.Parse(mavenName)?.LocalPath(Libraries);

        public bool HasVersion(string id) => File.Exists(VersionJson(id));

        public List<string> ListVersionIds()
        {
            if (!Directory.Exists(Versions)) return new List<string>();
            // A folder counts as a version only if it contains a JSON named after the folder
            // itself, e.g. versions/1.20/1.20.json; other folders are ignored.
            return Directory.GetDirectories(Versions).Select(Path.GetFileName)
                .Where(id => File.Exists(VersionJson(id))).ToList();
        }

        public List<Instance> ListInstances()
        {
            var list = new List<Instance>();
            foreach (var id in ListVersionIds())
            {
                // A version whose Instance cannot be built is logged and skipped, so one broken
                // version does not hide the rest.
                try { list.Add(new Instance(this, id)); }
                catch (Exception ex) { Log.Warn($"版本 {id} 读取失败：{ex.Message}"); }
            }
            return list;
        }

        /// <summary>Creates launcher_profiles.json if it does not exist yet.</summary>
        public void EnsureLauncherProfiles()
        {
            Directory.CreateDirectory(Root);
            var p = Path.Combine(Root, "launcher_profiles.json");
            // An existing file is left untouched, so profiles that are already there survive.
            if (File.Exists(p)) return;
            // The client token is a fresh GUID in "N" format: 32 hex digits without hyphens.
            JNode.Obj()
                .Set("profiles", JNode.Obj())
                .Set("selectedProfile", JNode.Null)
                .Set("clientToken", Guid.NewGuid().ToString("N"))
                .Set("launcherVersion", JNode.Obj().Set("name", "OpenLauncher").Set("format", 21))
                .SaveFile(p, true);
        }

        public string UniqueName(string baseName)
        {
            // Sanitising comes first, so the free-name check runs against the name that will
            // actually become the folder.
            baseName = Util.SafeFileName(baseName);
            if (!Directory.Exists(VersionDir(baseName))) return baseName;
            // The loop has no upper bound and stops at the first free folder. If "Foo" and "Foo
            // (2)" exist, it returns "Foo (3)". Only the directory is checked, so a leftover
            // folder without a JSON still blocks its name.
            for (int i = 2; ; i++)
            {
                var n = $"{baseName} ({i})";
                if (!Directory.Exists(VersionDir(n))) return n;
            }
        }
    }

    /// <summary>
    /// Game files & natives.
    /// </summary>
    public static class GameFiles
    {
        public static DownloadItem ClientJar(GameRepo repo, VersionInfo v)
        {
            var dl = v.Json["downloads"]["client"];
            // A null result tells CompleteAsync that the jar must come from a version further down
            // the chain.
            if (dl.IsNull) return null;
            return new DownloadItem(dl["url"].Str, repo.VersionJar(v.Id), dl["sha1"].Str, dl["size"].Long);
        }

        public static List<DownloadItem> Libraries(GameRepo repo, VersionInfo v, string arch = null)
        {
            var list = new List<DownloadItem>();
            foreach (var l in v.Json["libraries"])
            {
                var lib = new Library(l);
                // Skips libraries whose name does not parse, whose rules disallow them, or that
                // are marked server-only.
                if (lib.Maven == null || !lib.Allowed || IsServerOnly(l)) continue;
                var a = lib.Artifact(repo.Libraries);
                // Artifacts with no URL are left out here; MissingGeneratedLibraries reports those
                // instead.
                if (a != null && !string.IsNullOrEmpty(a.Url)) list.Add(a);
                // Legacy native libraries add a second item, the platform native jar, alongside
                // the main artifact.
                if (lib.IsLegacyNative)
                {
                    var n = lib.NativeArtifact(repo.Libraries, arch);
                    if (n != null && !string.IsNullOrEmpty(n.Url)) list.Add(n);
                }
            }
            return list;
        }

        /// <summary>Libraries the game client does NOT link against (server-only deps).</summary>
        public static bool IsServerOnly(JNode lib) =>
            !lib["clientreq"].IsNull && !lib["clientreq"].Bool;

        /// <summary>
        /// Libraries that have no download url and no file on disk.
        /// </summary>
        public static List<string> MissingGeneratedLibraries(GameRepo repo, VersionInfo v)
        {
            var missing = new List<string>();
            foreach (var l in v.Json["libraries"])
            {
                var lib = new Library(l);
                if (lib.Maven == null || !lib.Allowed) continue;
                var a = lib.Artifact(repo.Libraries);
                // A library is reported only when its artifact has an empty URL and its file is
                // absent. Downloadable libraries are never listed, and the server-only filter is
                // not applied here.
                if (a != null && string.IsNullOrEmpty(a.Url) && !File.Exists(Util.LongPath(a.Path))) missing.Add(lib.Name);
            }
            return missing;
        }

        public static DownloadItem LoggingConfig(GameRepo repo, VersionInfo v)
        {
            var f = v.Json["logging"]["client"]["file"];
            // Without an id there is no file name to save under, so nothing is downloaded.
            if (f.IsNull || f["id"].Str == null) return null;
            return new DownloadItem(f["url"].Str, Path.Combine(repo.Assets, "log_configs", f["id"].Str), f["sha1"].Str, f["size"].Long);
        }

        public static string AssetIndexPath(GameRepo repo, VersionInfo v) =>
            Path.Combine(repo.Assets, "indexes", v.AssetsId + ".json");

        public static async Task<JNode> EnsureAssetIndexAsync(GameRepo repo, VersionInfo v, LauncherTask task)
        {
            var ai = v.Json["assetIndex"];
            var path = AssetIndexPath(repo, v);
            if (ai["url"].Str != null)
            {
                var item = new DownloadItem(ai["url"].Str, path, ai["sha1"].Str, ai["size"].Long);
                // Downloads only when the local file fails the check. Passing the current progress
                // as both start and end keeps the progress bar still during this single file, or
                // at 0 when there is no task.
                if (!item.IsValid(false)) await Downloader.DownloadFileAsync(item, task, task?.Progress ?? 0, task?.Progress ?? 0).ConfigureAwait(false);
            }
            // Returns null when there is no URL and no local file; Assets then yields an empty
            // list.
            return File.Exists(path) ? JNode.ParseFile(path) : null;
        }

        public static List<DownloadItem> Assets(GameRepo repo, JNode index)
        {
            var list = new List<DownloadItem>();
            if (index == null) return list;
            foreach (var p in index["objects"].Props)
            {
                var hash = p.Value["hash"].Str;
                // A hash needs at least two characters to form its prefix folder.
                if (hash == null || hash.Length < 2) continue;
                // Objects are stored by content: a hash starting with "ab" goes to
                // objects/ab/<hash> and is fetched from the same sub-path. The hash also serves as
                // the SHA-1 to verify.
                var sub = hash.Substring(0, 2);
                list.Add(new DownloadItem($"https://resources.download.minecraft.net/{sub}/{hash}",
                    Path.Combine(repo.Assets, "objects", sub, hash), hash, p.Value["size"].Long));
            }
            return list;
        }

        /// <summary>
        /// Download/verify everything the game instance needs: jar, libraries, assets.
        /// </summary>
        public static async Task CompleteAsync(GameRepo repo, VersionInfo v, LauncherTask task,
                                               double from, double to, bool includeAssets = true,
                                               bool quickCheck = false, string arch = null)
        {
            task?.Report(from, "读取资源索引…");
            var items = new List<DownloadItem>();
            var jar = ClientJar(repo, v);
            if (jar != null) items.Add(jar);
            items.AddRange(Libraries(repo, v, arch));
            var log = LoggingConfig(repo, v);
            if (log != null) items.Add(log);

            // The index must be present before the asset list can be built, so it is fetched ahead
            // of the main batch.
            if (includeAssets)
            {
                var index = await EnsureAssetIndexAsync(repo, v, task).ConfigureAwait(false);
                items.AddRange(Assets(repo, index));
            }

            // Jar, libraries, logging config and assets all go through one Downloader run spread
            // across the from..to progress range. quickCheck changes the label and is passed on to
            // Downloader.
            await Downloader.RunAsync(items, task, from, to, quickCheck ? "检查游戏文件" : "下载游戏文件", quickCheck).ConfigureAwait(false);

            // unified version: no jar of its own — use the base version's client jar
            if (jar == null && !File.Exists(repo.VersionJar(v.Id)))
            {
                // Skip(1) leaves out the version itself. Ancestors are tried in chain order and
                // the first jar found is copied; if none exists, nothing is copied and no error is
                // raised.
                foreach (var baseId in v.Chain.Skip(1))
                {
                    var src = repo.VersionJar(baseId);
                    if (File.Exists(src)) { File.Copy(src, repo.VersionJar(v.Id), true); break; }
                }
            }
        }

        /// <summary>Extract native .dll/.so files of the (flattened) library list into a natives directory.</summary>
        public static void ExtractNatives(GameRepo repo, VersionInfo v, string nativesDir, string arch = null)
        {
            Directory.CreateDirectory(nativesDir);
            arch = arch ?? Util.OsArch;
            // Any arch other than arm64 or x86 maps to plain natives-windows. The suffix only
            // matters for classifier-style native libraries.
            var suffix = arch == "arm64" ? "natives-windows-arm64" : (arch == "x86" ? "natives-windows-x86" : "natives-windows");
            foreach (var l in v.Json["libraries"])
            {
                var lib = new Library(l);
                if (lib.Maven == null || !lib.Allowed) continue;

                string nativePath = null;
                // Legacy natives come from NativeArtifact. Otherwise the library itself must be a
                // native classifier whose classifier matches the suffix, ignoring case.
                if (lib.IsLegacyNative) nativePath = lib.NativeArtifact(repo.Libraries, arch)?.Path;
                else if (lib.IsNativeClassifier && string.Equals(lib.Maven.Classifier, suffix, StringComparison.OrdinalIgnoreCase))
                    nativePath = lib.Artifact(repo.Libraries)?.Path;

                // Missing jars are skipped silently, so natives appear only after the download
                // step has run.
                if (nativePath == null || !File.Exists(Util.LongPath(nativePath))) continue;
                var exclude = l["extract"]["exclude"].StrList();
                // META-INF/ is always excluded in addition to any prefixes the library declares.
                exclude.Add("META-INF/");

                try
                {
                    using (var zip = ZipFile.OpenRead(Util.LongPath(nativePath)))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            // Backslashes become '/' so that the '/'-based exclude prefixes and
                            // the trailing-slash directory test work.
                            var name = entry.FullName.Replace('\\', '/');
                            if (name.EndsWith("/")) continue;
                            if (exclude.Any(x => name.StartsWith(x, StringComparison.OrdinalIgnoreCase))) continue;
                            var ext = Path.GetExtension(name).ToLowerInvariant();
                            if (ext != ".dll" && ext != ".so" && ext != ".dylib" && ext != ".jnilib") continue;
                            // Entries are flattened to their file name only. Same-named files from
                            // different jars collide, and a later one replaces an earlier one
                            // unless their lengths match.
                            var target = Path.Combine(nativesDir, Path.GetFileName(name));
                            // An equal length is taken as up to date; the contents are not
                            // compared.
                            if (File.Exists(target) && new FileInfo(target).Length == entry.Length) continue;
                            try { entry.ExtractToFile(target, true); }
                            catch (IOException) { /* in use: already loaded, keep */ }
                        }
                    }
                }
                catch (Exception ex) { Log.Warn($"解压原生库失败 {nativePath}：{ex.Message}"); }
            }
        }

        /// <summary>Legacy games load assets from assets/virtual or the game's resources/ folder.</summary>
        public static string PrepareLegacyAssets(GameRepo repo, VersionInfo v, string gameDir)
        {
            var indexPath = AssetIndexPath(repo, v);
            // A missing or unparsable index falls back to the normal assets root.
            if (!File.Exists(indexPath)) return repo.Assets;
            JNode index;
            try { index = JNode.ParseFile(indexPath); }
            catch { return repo.Assets; }
            bool virt = index["virtual"].Bool, res = index["map_to_resources"].Bool;
            if (!virt && !res) return repo.Assets;

            // map_to_resources takes precedence over virtual: its files go to the game's resources
            // folder instead of assets/virtual/<id>.
            string target = res ? Path.Combine(gameDir, "resources") : Path.Combine(repo.Assets, "virtual", v.AssetsId);
            foreach (var p in index["objects"].Props)
            {
                var hash = p.Value["hash"].Str; if (hash == null) continue;
                var src = Path.Combine(repo.Assets, "objects", hash.Substring(0, 2), hash);
                // Index keys use '/'; they are converted to '\' for Windows paths.
                var dst = Path.Combine(target, p.Key.Replace('/', '\\'));
                // Keys that resolve outside the target, such as ones containing "..", are dropped.
                if (!IsInside(target, dst)) continue;
                // Files already at the destination are never overwritten, and failed copies are
                // ignored.
                if (File.Exists(src) && !File.Exists(Util.LongPath(dst)))
                {
                    try { Util.EnsureParent(dst); File.Copy(src, Util.LongPath(dst)); }
                    catch { /* best effort */ }
                }
            }
            // The caller uses the returned folder as the game's assets directory.
            return target;
        }

        private static bool IsInside(string baseDir, string path)
        {
            // A separator is appended so that root "C:\g\resources" does not match the sibling
            // "C:\g\resources-old\x". The comparison ignores case.
            var root = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
