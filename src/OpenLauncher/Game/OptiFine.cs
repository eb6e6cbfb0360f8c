/*
 * Fetches the OptiFine build list for one Minecraft version from a BMCLAPI endpoint and installs a
 * chosen build. ListAsync filters the remote list and turns each entry into a type_patch name with
 * preview and Forge-compatibility details. PrepareAsync downloads the jar to the temp folder. For
 * a Forge install it leaves the version JSON alone. Otherwise it rewrites the passed JSON to
 * launch through launchwrapper with the OptiFine tweaker. Either way it returns a callback that
 * the caller runs once the vanilla files are complete; the callback places the real file and
 * deletes the temporary jar.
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
    public class OptiFineEntry
    {
        /// <summary>类型 + 补丁号，如 HD_U_I6。</summary>
        public string Name { get; set; }
        /// <summary>
        /// True when the remote file name starts with "preview" in any letter case, or when the
        /// patch contains "pre".
        /// </summary>
        public bool Preview { get; set; }
        /// <summary>兼容的 Forge 版本（如 47.1.0）；没有标注时为 null。</summary>
        public string Forge { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// OptiFine：版本列表与下载来自 BMCLAPI（OptiFine 官网没有可用的接口）。
    /// 单独安装时作为 launchwrapper 的 tweaker 写进版本 JSON（需要时先用 OptiFine 自带的 Patcher 打补丁）；
    /// 与 Forge 一起安装时作为 Mod 放进版本的 mods 文件夹。
    /// </summary>
    public static class OptiFine
    {
        /// <summary>
        /// Base address ending in a slash: ListAsync appends "versionList", and PrepareAsync
        /// appends "mc/type/patch" for the download.
        /// </summary>
        private const string Api = "https://bmclapi2.bangbang93.com/optifine/";

        /// <summary>
        /// Keeps only entries whose mcversion equals mc exactly and that have both type and patch.
        /// The result is sorted by name, descending and ordinal, so "HD_U_I6" comes before
        /// "HD_U_H9" because 'I' sorts after 'H'.
        /// </summary>
        public static async Task<List<OptiFineEntry>> ListAsync(string mc)
        {
            var all = await Http.GetJsonAsync(Api + "versionList").ConfigureAwait(false);
            return all.Where(e => e["mcversion"].Str == mc && e["type"].Str != null && e["patch"].Str != null)
                .Select(e =>
                {
                    // Strips the word "Forge" and surrounding spaces: "Forge 47.1.0" becomes "
                    // 47.1.0", then "47.1.0". An empty result, or one containing "N/A", is stored
                    // as null below.
                    var forge = (e["forge"].Str ?? "").Replace("Forge", "").Trim();
                    return new OptiFineEntry
                    {
                        Name = e["type"].Str + "_" + e["patch"].Str,
                        Preview = (e["filename"].Str ?? "").StartsWith("preview", StringComparison.OrdinalIgnoreCase) || e["patch"].Str.Contains("pre"),
                        Forge = forge.Length == 0 || forge.Contains("N/A") ? null : forge,
                    };
                })
                .OrderByDescending(e => e.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>下载 OptiFine，改好版本 JSON（单独安装时），返回原版文件补全后要做的事。</summary>
        internal static async Task<Func<VersionInfo, Task>> PrepareAsync(InstallRequest req, string name, JNode json, LauncherTask task, double from, double to)
        {
            var repo = req.Repo;
            // Type is the first two underscore parts when there are more than two, otherwise the
            // first part. For "HD_U_I6_pre1", type is "HD_U" and patch is "I6_pre1". Math.Min
            // keeps Substring in range for a value with no underscore: "X" gives type "X" and
            // patch "".
            var parts = req.OptiFineVersion.Split('_');
            string type = parts.Length > 2 ? parts[0] + "_" + parts[1] : parts[0];
            string patch = req.OptiFineVersion.Substring(Math.Min(req.OptiFineVersion.Length, type.Length + 1));
            // Used in the temp file name, the mods file name and the Maven coordinate, e.g.
            // "1.20.1_HD_U_I6".
            string full = req.McVersion + "_" + req.OptiFineVersion;
            var jar = Path.Combine(Paths.Temp, "OptiFine_" + full + ".jar");
            await Downloader.DownloadFileAsync(new DownloadItem($"{Api}{req.McVersion}/{type}/{patch}", jar), task, from, to).ConfigureAwait(false);

            // The Forge path defers the copy to the callback, because the instance's mods folder
            // depends on info.Id. An existing file with the same name is overwritten.
            if (req.Loader == LoaderType.Forge)
            {
                // 与 Forge 一起：OptiFine 作为 Mod 加载
                return info =>
                {
                    var mods = new Instance(repo, info.Id).ModsDir;
                    Directory.CreateDirectory(mods);
                    File.Copy(jar, Path.Combine(mods, "OptiFine_" + full + ".jar"), true);
                    Util.TryDelete(jar);
                    return Task.CompletedTask;
                };
            }

            // The library's local path is where the callback later puts the plain jar or the
            // patched output.
            var lib = Maven.Parse("optifine:OptiFine:" + full);
            var libs = JNode.Arr().Add(Generated(lib));
            bool patcher;
            using (var zip = ZipFile.OpenRead(jar))
            {
                // Whether the jar ships optifine/Patcher decides, in the callback, between running
                // the patcher and copying the jar as is.
                patcher = zip.GetEntry("optifine/Patcher.class") != null;
                // If launchwrapper-of.txt names a version and the matching
                // launchwrapper-of-<version>.jar entry exists, that jar is extracted into the
                // libraries folder now and added as a generated library. Otherwise the standard
                // launchwrapper 1.12 is listed by name only.
                var lw = Util.ReadZipText(zip, "launchwrapper-of.txt")?.Trim();
                var lwEntry = lw == null ? null : zip.GetEntry("launchwrapper-of-" + lw + ".jar");
                if (lwEntry != null)
                {
                    var lwLib = Maven.Parse("optifine:launchwrapper-of:" + lw);
                    var path = lwLib.LocalPath(repo.Libraries);
                    Util.EnsureParent(path);
                    lwEntry.ExtractToFile(Util.LongPath(path), true);
                    libs.Add(Generated(lwLib));
                }
                else libs.Add(JNode.Obj().Set("name", "net.minecraft:launchwrapper:1.12"));
            }
            // Replaces any existing libraries array in json with the list built above.
            json.Set("mainClass", "net.minecraft.launchwrapper.Launch").Set("libraries", libs);
            var vanilla = JNode.ParseFile(repo.VersionJson(req.McVersion));
            // The base version's JSON decides the argument style. Without "arguments", the vanilla
            // minecraftArguments string is copied with the tweak option appended. Otherwise only
            // the two tweak game arguments are written, in list form.
            if (vanilla["arguments"].IsNull)
                json.Set("minecraftArguments", vanilla["minecraftArguments"].StrOr("") + " --tweakClass optifine.OptiFineTweaker");
            else
                json.Set("arguments", JNode.Obj().Set("game", JNode.Arr().Add("--tweakClass").Add("optifine.OptiFineTweaker")));

            return async info =>
            {
                var target = lib.LocalPath(repo.Libraries);
                Util.EnsureParent(target);
                // Without a patcher, the downloaded jar itself is the library file.
                if (!patcher) File.Copy(jar, Util.LongPath(target), true);
                else
                {
                    // 新版 OptiFine 需要对照原版客户端打补丁，生成真正的库文件
                    var java = await JavaManager.EnsureAsync(info.JavaMajor, info.JavaComponent, false, task, to, to).ConfigureAwait(false);
                    // Ensures a Java runtime for the installed version, with progress pinned at
                    // "to". It then runs optifine.Patcher from the downloaded jar with the vanilla
                    // client jar, the OptiFine jar and the target path, cancellable through the
                    // task's token when a task is given.
                    await Installer.RunJavaAsync(java, new[] { "-cp", jar, "optifine.Patcher", repo.VersionJar(info.Id), jar, target },
                        "OptiFine 补丁程序", task?.Token ?? default).ConfigureAwait(false);
                    // A missing output file is reported as failure. Because the throw comes before
                    // TryDelete, the temp jar remains.
                    if (!File.Exists(Util.LongPath(target))) throw new Exception("OptiFine 打补丁失败：没有生成 " + Path.GetFileName(target));
                }
                Util.TryDelete(jar);
            };
        }

        /// <summary>本地生成的库：下载地址为空（缺失时由 MissingGeneratedLibraries 拦下启动）。</summary>
        private static JNode Generated(Maven m) => JNode.Obj().Set("name", m.Group + ":" + m.Artifact + ":" + m.Version)
            .Set("downloads", JNode.Obj().Set("artifact", JNode.Obj().Set("path", m.RelPath).Set("url", "")));
    }
}
