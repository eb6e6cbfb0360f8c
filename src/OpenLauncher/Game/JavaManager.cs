/*
 * Finds, identifies and downloads Java runtimes on Windows, and keeps the results as JavaInfo
 * records. ScanAsync turns the paths from Candidates into records through Inspect, then Remember
 * dedupes them, sorts them, caches them in memory and saves them to settings. Inspect reads the
 * release file first and falls back to running the executable and reading its PE header.
 * EnsureAsync picks a runtime for a requested major version from the global setting, then from the
 * known list, and downloads one as the last resort. Access to the shared cache is guarded by Lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using OpenLauncher.Core;

namespace OpenLauncher.Game {
    public class JavaInfo {
        public string JavawPath { get; set; }
        public string Home, Version, Arch, Vendor, Source;
        public int Major;
        public bool IsJdk;
        /// <summary>
        /// An Arch of null counts as 64-bit here, as do x64 and arm64; only an explicit "x86" is
        /// 32-bit.
        /// </summary>
        public bool Is64Bit { get { return Arch != "x86"; } }
        /// <summary>
        /// Uses java.exe next to javaw under Home when it exists, and otherwise falls back to
        /// JavawPath, which may itself be a java.exe.
        /// </summary>
        public string JavaExePath { get { var p = Home == null ? null : Path.Combine(Home, "bin", "java.exe"); return p != null && File.Exists(p) ? p : JavawPath; } }
        public string ArchText { get { switch (Arch) { case "x64": return "64 位"; case "x86": return "32 位"; case "arm64": return "ARM64"; default: return "未知架构"; } } }
        public string Display { get { return "Java " + Version + " (" + ArchText + ")" + (string.IsNullOrEmpty(Vendor) ? "" : " · " + Vendor); } }
        public override string ToString() { return Display; }

        /// <summary>
        /// Source is not written, so records reloaded through FromJson have a null Source until
        /// something sets it again.
        /// </summary>
        internal JNode ToJson() { return JNode.Obj().Set("home", Home).Set("javaw", JavawPath).Set("version", Version).Set("major", Major).Set("arch", Arch).Set("vendor", Vendor).Set("jdk", IsJdk); }
        internal static JavaInfo FromJson(JNode n) {
            return new JavaInfo { Home = n["home"].Str, JavawPath = n["javaw"].Str, Version = n["version"].Str, Major = n["major"].Int,
                Arch = n["arch"].Str, Vendor = n["vendor"].Str, IsJdk = n["jdk"].Bool };
        }
        /// <summary>
        /// This is a shallow member copy; every field is a string, int or bool.
        /// </summary>
        internal JavaInfo Copy() { return (JavaInfo)MemberwiseClone(); }
    }

    /// <summary>
    /// 本机 Java 的查找、识别与下载。找到的 Java 记在设置 java.known 里，下次启动不必重新扫描；
    /// 手动添加的记在 java.manual 里，每次扫描都会带上。
    /// </summary>
    public static class JavaManager {
        private const string RuntimeIndexUrl = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
        private static readonly object Lock = new object();
        /// <summary>
        /// Null until Known first loads it; Remember replaces the whole list rather than editing it
        /// in place.
        /// </summary>
        private static List<JavaInfo> _known;

        /// <summary>已知的 Java（扫描结果 + 手动添加）。</summary>
        public static List<JavaInfo> Known {
            // Loads once from settings and drops entries whose javaw path no longer exists.
            // Callers get a new list each time, but the JavaInfo objects in it are the cached
            // ones.
            get {
                lock (Lock) {
                    if (_known == null) {
                        _known = new List<JavaInfo>();
                        foreach (var n in Settings.GetNode("java.known")) {
                            var j = JavaInfo.FromJson(n);
                            if (j.JavawPath != null && File.Exists(j.JavawPath)) _known.Add(j);
                        }
                    }
                    return new List<JavaInfo>(_known);
                }
            }
        }

        /// <summary>
        /// Entries are grouped by full path, ignoring case, and the first in each group wins. So
        /// when AddManual or DownloadAsync appends to Known, an existing record for the same path
        /// is kept over the new one. The order is highest major first, then highest version. The
        /// settings write happens outside the lock.
        /// </summary>
        private static void Remember(IEnumerable<JavaInfo> list) {
            var sorted = list.GroupBy(j => Path.GetFullPath(j.JavawPath), StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .OrderByDescending(j => j.Major).ThenByDescending(j => j.Version, Comparer<string>.Create(Util.CompareVersion)).ToList();
            lock (Lock) _known = sorted;
            var arr = JNode.Arr();
            foreach (var j in sorted) arr.Add(j.ToJson());
            Settings.Set("java.known", arr);
        }

        /// <summary>扫描 Windows 上 Java 常在的位置：注册表、常见安装目录、官方启动器的运行时、
        /// 启动器自己下载的运行时、JAVA_HOME、PATH，以及手动添加的。</summary>
        public static Task ScanAsync(bool force = false) {
            // Calling Known here also triggers the lazy load from settings. A non-empty cache
            // skips scanning unless force is set.
            if (!force && Known.Count > 0) return Task.CompletedTask;
            return Task.Run(() => {
                var found = new List<JavaInfo>();
                // Distinct compares raw strings only, so one file reached through differently
                // spelled paths is inspected twice. Remember later collapses those duplicates by
                // full path.
                foreach (var exe in Candidates().Distinct(StringComparer.OrdinalIgnoreCase)) {
                    var j = Inspect(exe);
                    if (j != null) found.Add(j);
                }
                Remember(found);
                Log.Info("Java 扫描完成：找到 " + found.Count + " 个");
            });
        }

        /// <summary>
        /// This is a lazy iterator. The registry and install-folder lookups run when enumeration
        /// starts, and the recursive runtime searches run as enumeration reaches them. Yielded
        /// paths need not exist; Inspect rejects the ones that don't.
        /// </summary>
        private static IEnumerable<string> Candidates() {
            var homes = new List<string>();
            try {
                // Each key is read in both the 64-bit and 32-bit registry views, so one install
                // may be listed twice. A failure anywhere aborts the registry phase only, with a
                // warning, and the other sources still run.
                foreach (var key in new[] { @"SOFTWARE\JavaSoft\Java Runtime Environment", @"SOFTWARE\JavaSoft\Java Development Kit",
                                            @"SOFTWARE\JavaSoft\JRE", @"SOFTWARE\JavaSoft\JDK" })
                    foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        using (var k = root.OpenSubKey(key)) {
                            if (k == null) continue;
                            foreach (var sub in k.GetSubKeyNames())
                                using (var v = k.OpenSubKey(sub))
                                    if (v?.GetValue("JavaHome") is string h) homes.Add(h);
                        }
            } catch (Exception e) { Log.Warn("读取注册表里的 Java 失败：" + e.Message); }

            var programFiles = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath).Where(d => !string.IsNullOrEmpty(d));
            foreach (var p in programFiles)
                foreach (var vendor in new[] { "Java", "Eclipse Adoptium", "Eclipse Foundation", "AdoptOpenJDK", "Zulu", "Microsoft", "BellSoft", "Amazon Corretto", "Semeru" }) {
                    var dir = Path.Combine(p, vendor);
                    // Every subfolder of a vendor folder is treated as a possible Java home.
                    if (Directory.Exists(dir)) homes.AddRange(Directory.GetDirectories(dir));
                }
            var env = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(env)) homes.Add(env.Trim('"'));
            foreach (var h in homes) yield return Path.Combine(h, "bin", "javaw.exe");

            // 官方启动器与本启动器下载的运行时：目录层级深，递归找 javaw.exe
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var runtimes = new List<string> { Paths.JavaRuntimes };
            if (!string.IsNullOrEmpty(local)) runtimes.Add(Path.Combine(local, "Packages", "Microsoft.4297127D64EC6_8wekyb3d8bbwe", "LocalCache", "Local", "runtime"));
            if (!string.IsNullOrEmpty(roaming)) runtimes.Add(Path.Combine(roaming, ".minecraft", "runtime"));
            foreach (var p in programFiles) runtimes.Add(Path.Combine(p, "Minecraft Launcher", "runtime"));
            foreach (var r in runtimes.Where(Directory.Exists)) {
                string[] files;
                // An unreadable subtree makes the whole root be skipped, since GetFiles with
                // AllDirectories throws instead of returning a partial list.
                try { files = Directory.GetFiles(r, "javaw.exe", SearchOption.AllDirectories); } catch { continue; }
                foreach (var f in files) yield return f;
            }

            // A missing PATH becomes an empty string, which yields one empty entry that the length
            // check then skips.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir.Trim().Length > 0) yield return Path.Combine(dir.Trim().Trim('"'), "javaw.exe");

            // Manual entries may be files or folders; Inspect accepts both.
            foreach (var m in Settings.ExtraList("java.manual")) yield return m;
        }

        /// <summary>识别一个 javaw.exe / java.exe（或 Java 目录）；不是 Java 时返回 null。
        /// 版本、厂商、架构取自 Java 目录里的 release 文件，没有时运行一次 java -version。</summary>
        public static JavaInfo Inspect(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path)) return null;
                path = path.Trim().Trim('"');
                // A folder is taken to be a Java home, so it becomes home\bin\javaw.exe.
                if (Directory.Exists(path)) path = Path.Combine(path, "bin", "javaw.exe");
                var name = Path.GetFileName(path).ToLowerInvariant();
                if ((name != "javaw.exe" && name != "java.exe") || !File.Exists(path)) return null;
                // Home is the parent of bin, for example C:\jdk\bin\java.exe gives C:\jdk.
                var bin = Path.GetDirectoryName(Path.GetFullPath(path));
                var home = Path.GetDirectoryName(bin);
                var javaw = Path.Combine(bin, "javaw.exe");
                var j = new JavaInfo { Home = home, JavawPath = File.Exists(javaw) ? javaw : path, Source = "scan",
                                       IsJdk = File.Exists(Path.Combine(bin, "javac.exe")) };

                var release = Path.Combine(home, "release");
                if (File.Exists(release)) {
                    // Lines look like KEY="value". The key is trimmed, and the value is trimmed
                    // and stripped of quotes. Lines without '=' are ignored.
                    foreach (var line in File.ReadAllLines(release)) {
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var k = line.Substring(0, eq).Trim();
                        var v = line.Substring(eq + 1).Trim().Trim('"');
                        if (k == "JAVA_VERSION") j.Version = v;
                        else if (k == "IMPLEMENTOR") j.Vendor = v;
                        else if (k == "OS_ARCH") j.Arch = NormalizeArch(v);
                    }
                }
                // RunVersion may also set Vendor and Arch as side effects.
                if (j.Version == null) j.Version = RunVersion(j.JavaExePath, j);
                if (string.IsNullOrEmpty(j.Version)) return null;
                j.Major = MajorOf(j.Version);
                // Only used when neither the release file nor RunVersion gave an architecture, or
                // when OS_ARCH held a value that NormalizeArch does not know.
                if (j.Arch == null) j.Arch = PeArch(j.JavawPath);
                // A version whose first number can't be parsed, such as "abc", gives Major 0 and
                // the candidate is rejected.
                return j.Major > 0 ? j : null;
            } catch (Exception e) {
                Log.Warn("识别 Java 失败 " + path + "：" + e.Message);
                return null;
            }
        }

        /// <summary>"1.8.0_381" → 8，"17.0.8" → 17，"21" → 21。</summary>
        internal static int MajorOf(string version) {
            // A null version becomes "", so p[0] is "" and the result is 0. For example,
            // "11.0.2+9" splits into 11, 0, 2, 9 and gives 11. "1.7.0_80" starts with 1, so the
            // second part 7 is used.
            var p = (version ?? "").Split('.', '_', '-', '+');
            int.TryParse(p[0], out var major);
            if (major == 1 && p.Length > 1) int.TryParse(p[1], out major);
            return major;
        }

        private static string NormalizeArch(string a) {
            // Unknown values return null so that Inspect falls back to reading the PE header.
            switch ((a ?? "").ToLowerInvariant()) {
                case "amd64": case "x86_64": case "x64": return "x64";
                case "x86": case "i386": case "i486": case "i586": case "i686": return "x86";
                case "aarch64": case "arm64": return "arm64";
                default: return null;
            }
        }

        /// <summary>读 exe 的 PE 头判断架构。</summary>
        private static string PeArch(string exe) {
            try {
                using (var r = new BinaryReader(File.OpenRead(exe))) {
                    // Offset 0x3C in the DOS header holds the offset of the PE header. Skipping 4
                    // bytes past it passes the "PE\0\0" signature and lands on the 16-bit Machine
                    // field.
                    r.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                    r.BaseStream.Seek(r.ReadInt32() + 4, SeekOrigin.Begin);
                    switch (r.ReadUInt16()) {
                        case 0x8664: return "x64";
                        case 0x014C: return "x86";
                        case 0xAA64: return "arm64";
                    }
                }
            } catch { }
            return null;
        }

        /// <summary>没有 release 文件的 Java：运行 java -version 读版本（输出在 stderr）。</summary>
        private static string RunVersion(string exe, JavaInfo j) {
            // Output is redirected and only stderr is read; the version banner is written there.
            var psi = new ProcessStartInfo(exe, "-version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) {
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit(10000);
                var m = Regex.Match(err, "version \"([^\"]+)\"");
                // Only the "64-Bit" marker is checked. The PE header is still preferred, and x64
                // is assumed only if that read fails.
                if (err.Contains("64-Bit") && j.Arch == null) j.Arch = PeArch(exe) ?? "x64";
                // Takes the text before "Runtime Environment" or "OpenJDK Environment" on any
                // line. For example, "Java(TM) SE Runtime Environment (build …)" gives "Java(TM)
                // SE".
                var vendor = Regex.Match(err, "^(.*?) (?:Runtime|OpenJDK) Environment", RegexOptions.Multiline);
                if (vendor.Success) j.Vendor = vendor.Groups[1].Value.Trim();
                return m.Success ? m.Groups[1].Value : null;
            }
        }

        /// <summary>手动添加（设置页、版本设置里「浏览」）。</summary>
        public static JavaInfo AddManual(string path) {
            var j = Inspect(path);
            if (j == null) return null;
            j.Source = "manual";
            var manual = Settings.ExtraList("java.manual");
            // The resolved javaw path is stored rather than the path the user gave, so a folder or
            // a java.exe is saved as its javaw.exe when one exists.
            if (!manual.Contains(j.JavawPath, StringComparer.OrdinalIgnoreCase)) {
                manual.Add(j.JavawPath);
                Settings.SetList("java.manual", manual);
            }
            // If this path was already known, Remember keeps the older record. The returned
            // object, with Source "manual", is then not the one held in the cache.
            Remember(Known.Concat(new[] { j }));
            return j;
        }

        /// <summary>
        /// 给一个版本挑 Java：设置页选了全局 Java 就用它；否则用已知的、主版本相符的（needX86 时不用 ARM64 的）；
        /// 都没有就下载 Mojang 的运行时。
        /// </summary>
        public static async Task<JavaInfo> EnsureAsync(int major, string component, bool needX86, LauncherTask task, double from, double to) {
            // The global choice is used whatever its major version; only a path that Inspect
            // rejects falls through to automatic selection.
            var chosen = Settings.JavaPath;
            if (!string.IsNullOrEmpty(chosen)) {
                var j = Inspect(chosen);
                if (j != null) return j;
                Log.Warn("设置里选择的 Java 不可用：" + chosen + "，改为自动选择");
            }
            await ScanAsync().ConfigureAwait(false);
            // needX86 only rules out arm64 runtimes. Among matches, 64-bit ones (x64, arm64 or
            // unknown) come before x86, then the highest version wins.
            var pick = Known.Where(j => j.Major == major && (!needX86 || j.Arch != "arm64") && File.Exists(j.JavawPath))
                .OrderByDescending(j => j.Is64Bit)
                .ThenByDescending(j => j.Version, Comparer<string>.Create(Util.CompareVersion)).FirstOrDefault();
            if (pick != null) return pick;
            task?.Report(from, "没有找到 Java " + major + "，开始下载…");
            // Download progress fills the whole from..to range of the task.
            return await DownloadAsync(major, string.IsNullOrEmpty(component) ? DefaultComponent(major) : component, task, from, to).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps a major version to the highest band it fits. For example, 8 gives jre-legacy, 17
        /// gives java-runtime-gamma, and 22 or above gives java-runtime-epsilon.
        /// </summary>
        private static string DefaultComponent(int major) {
            if (major <= 8) return "jre-legacy";
            if (major <= 16) return "java-runtime-alpha";
            if (major <= 17) return "java-runtime-gamma";
            if (major <= 21) return "java-runtime-delta";
            return "java-runtime-epsilon";
        }

        /// <summary>下载 Mojang 的 Java 运行时（Windows、本机架构）到 <see cref="Paths.JavaRuntimes"/>，文件逐个校验哈希。</summary>
        public static async Task<JavaInfo> DownloadAsync(int major, string component, LauncherTask task, double from, double to) {
            // Without a task the token is the default, so the requests cannot be cancelled.
            var ct = task?.Token ?? default;
            task?.Report(from, "获取 Java 运行时列表…");
            var all = await Http.GetJsonAsync(RuntimeIndexUrl, ct).ConfigureAwait(false);
            var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "windows-arm64"
                     : RuntimeInformation.OSArchitecture == Architecture.X86 ? "windows-x86" : "windows-x64";
            // Takes the first entry listed for the platform and component. A missing one reads as
            // a null node rather than throwing, which the checks below rely on.
            var entry = all[arch][component][0];
            if (entry.IsNull && arch == "windows-arm64") entry = all["windows-x64"][component][0];   // ARM64 可以转译运行 x64
            var manifestUrl = entry["manifest"]["url"].Str;
            // Reached when the component is missing for both the chosen platform and the x64
            // fallback.
            if (manifestUrl == null) throw new Exception("Mojang 没有提供 " + component + "（Java " + major + "）的运行时");

            var manifest = await Http.GetJsonAsync(manifestUrl, ct).ConfigureAwait(false);
            // Each component installs to its own folder, so repeated downloads of one component
            // write to the same place.
            var dir = Path.Combine(Paths.JavaRuntimes, component);
            var items = new List<DownloadItem>();
            foreach (var f in manifest["files"].Props) {
                var target = Path.Combine(dir, f.Key);
                // Directory entries are created up front. Entries of any other type that is not
                // "file", and files without a raw URL, are skipped.
                if (f.Value["type"].Str == "directory") { Directory.CreateDirectory(target); continue; }
                var raw = f.Value["downloads"]["raw"];
                if (f.Value["type"].Str != "file" || raw["url"].Str == null) continue;
                items.Add(new DownloadItem(raw["url"].Str, target, raw["sha1"].Str, raw["size"].Long));
            }
            await Downloader.RunAsync(items, task, from, to, "下载 Java " + major).ConfigureAwait(false);

            // This relies on the manifest placing bin\javaw.exe at the component root.
            var java = Inspect(Path.Combine(dir, "bin", "javaw.exe"));
            if (java == null) throw new Exception("下载的 Java " + major + " 无法识别，请重试");
            // Set after Inspect, which marks every record as "scan".
            java.Source = "mojang";
            Remember(Known.Concat(new[] { java }));
            Log.Info("已下载 " + java.Display + " 到 " + dir);
            return java;
        }
    }
}
