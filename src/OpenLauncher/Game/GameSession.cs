/*
 * Launches a game instance and tracks the running process. LaunchAsync reloads the instance, picks
 * a Java, optionally completes game files, prepares the account, extracts natives and writes a
 * default language file. BuildArguments then turns the version JSON's templates into JVM and game
 * argument lists, and Start spawns javaw with them. GameSession represents one run: it keeps a
 * bounded buffer of output lines and raises a window-appeared event at most once and an exit
 * event, replaying either to late subscribers. Sessions sit in the static Running list from just
 * before start until exit. ExportScriptAsync reuses ChooseJavaAsync and BuildArguments to write a
 * batch file instead of starting a process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OpenLauncher.Accounts;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    /// <summary>一次游戏运行</summary>
    public class GameSession
    {
        public Instance Instance { get; set; }
        public Process Process { get; set; }
        public JavaInfo Java { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Set by Kill before the process is killed, so exit handlers triggered by that kill can
        /// tell it was user-initiated.
        /// </summary>
        public bool KilledByUser { get; set; }
        /// <summary>
        /// Flipped only inside RaiseWindow under _evLock, which is why the setter is internal.
        /// </summary>
        public bool WindowShown { get; internal set; }        // 游戏窗口已实际出现
        public string CommandLine { get; set; }

        public event Action<string> Line;            // 输出行

        /// <summary>
        /// Backing delegates for the custom-accessor events below; they are only read or changed
        /// while _evLock is held.
        /// </summary>
        private Action _windowAppeared;              // 游戏窗口出现
        private Action<int> _exited;                 // 退出（退出码）

        /// <summary>
        /// Holds the most recent output lines, capped at 8000, and is also the lock object for
        /// reading and writing them.
        /// </summary>
        private readonly LinkedList<string> _lines = new LinkedList<string>();
        private readonly object _evLock = new object();
        public bool HasExited { get; private set; }
        public int ExitCode { get; private set; }
        /// <summary>启动用的参数文件，窗口出现或退出时删除</summary>
        internal string TempArgFile { get; set; }

        /// <summary>
        /// Fed by both the stdout and stderr callbacks, which can run on different threads. The
        /// Line event is raised outside the lock so a slow subscriber does not stall Output
        /// readers.
        /// </summary>
        internal void AddLine(string s)
        {
            lock (_lines)
            {
                _lines.AddLast(s);
                while (_lines.Count > 8000) _lines.RemoveFirst();
            }
            Line?.Invoke(s);
        }
        /// <summary>
        /// Takes a snapshot of the buffered lines joined with "\n"; at most the last 8000 lines are
        /// kept.
        /// </summary>
        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        // 事件永远在锁内赋值或摘除，只有“立即补发”放在锁外——判定已退出/已显示必须和赋值原子。
        /// <summary>订阅前可能已经出现了：立即补发</summary>
        public event Action WindowAppeared
        {
            // Subscribing and checking the flag happen in one locked step, so the handler runs
            // exactly once. If the subscriber takes the lock first, RaiseWindow later copies it
            // into h. If RaiseWindow goes first, the subscriber sees WindowShown true and calls
            // itself here.
            add { bool now; lock (_evLock) { _windowAppeared += value; now = WindowShown; } if (now) value(); }
            remove { lock (_evLock) _windowAppeared -= value; }
        }
        /// <summary>订阅前已经退出了：立即补发</summary>
        public event Action<int> Exited
        {
            // Same replay scheme as WindowAppeared, passing the stored ExitCode to a subscriber
            // that arrives after exit.
            add { bool now; lock (_evLock) { _exited += value; now = HasExited; } if (now) value(ExitCode); }
            remove { lock (_evLock) _exited -= value; }
        }

        /// <summary>
        /// Guarded by WindowShown so the handlers and the arg-file cleanup run only on the first
        /// call. The delegate is copied under the lock and invoked outside it, so handlers may
        /// subscribe or unsubscribe without deadlocking.
        /// </summary>
        internal void RaiseWindow()
        {
            Action h;
            lock (_evLock)
            {
                if (WindowShown) return;
                WindowShown = true;
                h = _windowAppeared;
            }
            DeleteTempArgFile();
            h?.Invoke();
        }
        /// <summary>
        /// Has no once-only guard; Start calls it a single time from the process Exited handler. It
        /// records the code before copying the handlers, so later subscribers replay the same
        /// value.
        /// </summary>
        internal void RaiseExit(int code)
        {
            Action<int> h;
            lock (_evLock)
            {
                HasExited = true;
                ExitCode = code;
                h = _exited;
            }
            DeleteTempArgFile();
            h?.Invoke(code);
        }
        /// <summary>
        /// Clears TempArgFile after deleting it, so whichever of RaiseWindow or RaiseExit runs
        /// second finds nothing to delete.
        /// </summary>
        private void DeleteTempArgFile() { if (TempArgFile != null) { Util.TryDelete(TempArgFile); TempArgFile = null; } }

        public void Kill()
        {
            KilledByUser = true;
            // Any exception is swallowed, for example if the process ends between the HasExited
            // check and Kill.
            try { if (!Process.HasExited) Process.Kill(); } catch { }
        }
    }

    /// <summary>启动服务：组装参数、拉起游戏</summary>
    public static class LaunchService
    {
        // 正在运行的游戏
        public static readonly List<GameSession> Running = new List<GameSession>();

        /// <summary>
        /// Used by the title poller in Start to rename the game window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hWnd, string text);

        // ====================== 内存分配 ======================
        /// <summary>智能内存：按整合包体量与系统内存给一个安全值</summary>
        public static int AutoMemory(Instance inst, JavaInfo java)
        {
            // Example: modded, 100 mod jars, Java 21, 16000 MB total and 6000 MB free. Target is
            // 2560+100×24+512=5472, under the 12288 cap. Upper is 6000+1600−512=7088, so the pick
            // is 5472, rounded down to 42×128=5376.
            var (totalMb, freeMb) = Util.Memory();
            int mods = 0;
            // If counting jars fails, mods stays 0 and the modded base of 2560 is used.
            try { if (inst.IsModded && Directory.Exists(inst.ModsDir)) mods = Directory.GetFiles(inst.ModsDir, "*.jar").Length; } catch { }

            double target = 2048;
            if (inst.IsModded) target = 2560 + mods * 24;            // 每个模组大约吃 24MB
            if (inst.IsValid && inst.Info.JavaMajor >= 21) target += 512;
            // Caps the target at 12 GB for modded instances and 6 GB otherwise.
            target = Math.Min(target, inst.IsModded ? 12 * 1024 : 6 * 1024);
            // The system-based ceiling never goes below 1024 MB, even when free memory is very
            // low.
            double upper = Math.Max(1024, freeMb + totalMb * 0.1 - 512);
            int mb = (int)Math.Min(target, upper);
            if (java != null && !java.Is64Bit) mb = Math.Min(mb, 1024);  // 32 位 Java 限到 1G
            // Rounds down to a multiple of 128 and never returns less than 1024. A 32-bit Java
            // therefore always ends up at exactly 1024.
            return Math.Max(1024, mb / 128 * 128);
        }

        /// <summary>
        /// Order of precedence: instance "custom" with a positive memoryMb, then instance "auto",
        /// then the global auto flag, then the global fixed size. A "custom" mode with memoryMb 0
        /// falls through to the global settings.
        /// </summary>
        public static int MemoryFor(Instance inst, JavaInfo java)
        {
            var s = inst.Settings;
            var mode = s["memoryMode"].Str;
            if (mode == "custom" && s["memoryMb"].Int > 0) return s["memoryMb"].Int;
            if (mode == "auto") return AutoMemory(inst, java);
            // 「应用设置」：设置页的自动/固定内存
            if (Settings.MemoryAuto) return AutoMemory(inst, java);
            return Settings.MemoryMb;
        }

        // ====================== 启动 ======================
        public static async Task<GameSession> LaunchAsync(Instance inst, Account account, LauncherTask task)
        {
            var ct = task.Token;
            if (account == null) throw new Exception("还没有添加账号，先去添加一个吧（离线账号也行）");

            task.Report(0.02, "检查版本…");
            // Reloads first so the version info, repository and settings read below reflect the
            // files on disk.
            inst.Reload();
            var info = inst.Info;
            var repo = inst.Repo;

            // 缺少安装器生成的文件时游戏无法启动
            var missing = GameFiles.MissingGeneratedLibraries(repo, info);
            // Fails before any download or Java work if installer-produced libraries are absent,
            // naming the first one and the total count.
            if (missing.Count > 0)
                throw new Exception($"这个版本缺少由安装器生成的文件（{missing[0]} 等 {missing.Count} 个），"
                                   + "请删除后重新安装这个版本的加载器");

            // Java
            task.Report(0.05, "选择 Java…");
            // Java selection, including any download, reports progress in the 5%–30% band.
            JavaInfo java = await ChooseJavaAsync(inst, task, 0.05, 0.30).ConfigureAwait(false);
            if (java == null) throw new Exception($"找不到合适的 Java {info.JavaMajor}");
            Log.Info("使用 Java：" + java.Display + "（" + java.JavawPath + "）");

            // 文件
            task.Report(0.3, "补全游戏文件…");
            // The skipFileCheck setting bypasses file completion entirely. Otherwise files for the
            // chosen Java's architecture are fetched within the 30%–75% band.
            if (!inst.Settings["skipFileCheck"].Bool)
                await GameFiles.CompleteAsync(repo, info, task, 0.30, 0.75, includeAssets: true,
                    quickCheck: false, arch: java.Arch).ConfigureAwait(false);

            // 账号
            task.Report(0.75, "登录账号…");
            // Runs after files are in place. The returned LaunchAuth supplies the player name,
            // UUID, token and any extra JVM arguments.
            LaunchAuth auth = await AccountService.PrepareAsync(account, task, ct).ConfigureAwait(false);

            // 原生库
            task.Report(0.85, "解压原生库…");
            string natives = inst.NativesDir;
            // Natives are extracted for the architecture of the chosen Java, not the host's.
            GameFiles.ExtractNatives(repo, info, natives, java.Arch);
            Directory.CreateDirectory(inst.GameDir);
            // 旧版本的资源文件准备
            string assetsRoot = GameFiles.PrepareLegacyAssets(repo, info, inst.GameDir);

            // 默认语言
            EnsureDefaultLanguage(inst, info);

            // 参数
            task.Report(0.90, "生成启动参数…");
            var (jvm, main, game) = BuildArguments(inst, info, java, auth, natives, assetsRoot);

            // Last cancellation point; once Start spawns the process, the token no longer stops
            // anything here.
            ct.ThrowIfCancellationRequested();
            task.Report(0.95, "启动游戏…");
            return Start(inst, java, jvm, main, game);
        }

        /// <summary>启动和导出脚本共用：实例/整合包指定的 Java 优先，否则按版本要求找一个（没有就下载）。</summary>
        private static async Task<JavaInfo> ChooseJavaAsync(Instance inst, LauncherTask task, double from, double to)
        {
            var info = inst.Info;
            // Forge on a game version below 1.17 sets the needX86 flag passed to EnsureAsync.
            bool needX86 = inst.Loaders.Any(l => l.Type == LoaderType.Forge) && Util.CompareVersion(info.McVersion, "1.17") < 0;
            JavaInfo java = null;
            string setting = inst.GetSetting("java", "");
            // An explicit Java path from the instance or pack is inspected first. If Inspect
            // yields null, the version-based lookup runs instead.
            if (!string.IsNullOrEmpty(setting)) java = JavaManager.Inspect(setting);   // 实例/整合包指定的 Java
            if (java == null)
                java = await JavaManager.EnsureAsync(info.JavaMajor, info.JavaComponent, needX86, task, from, to).ConfigureAwait(false);
            return java;
        }

        // ====================== 默认语言 ======================
        /// <summary>没有 options.txt 就写一份，把游戏语言设成简体中文</summary>
        private static void EnsureDefaultLanguage(Instance inst, VersionInfo info)
        {
            // Governed by a global setting that defaults to on; an existing options.txt is never
            // touched.
            if (!Settings.GetBool("launch.defaultChinese", true)) return;
            string opt = Path.Combine(inst.GameDir, "options.txt");
            if (File.Exists(opt)) return;
            try
            {
                // 较新的版本区域代码是小写 _cn
                bool legacy = info.ReleaseTime != DateTime.MinValue && info.ReleaseTime < new DateTime(2016, 11, 14);
                // Written as UTF-8 without a BOM.
                File.WriteAllText(opt, "lang:" + (legacy ? "zh_CN" : "zh_cn") + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Warn("写入默认语言失败：" + ex.Message); }
        }

        /// <summary>
        /// 拼启动参数。
        /// 参数模板里的 ${变量} 逐个替换；带规则的参数段按 features 判定是否生效。
        /// </summary>
        private static (List<string> jvm, string main, List<string> game) BuildArguments(
            Instance inst, VersionInfo info, JavaInfo java, LaunchAuth auth, string natives, string assetsRoot)
        {
            var repo = inst.Repo;
            var set = inst.Settings;
            // Instance width, height and fullscreen override the global defaults only when set.
            int w = set["width"].IntOr(Settings.WindowWidth);
            int h = set["height"].IntOr(Settings.WindowHeight);
            bool fullscreen = set["fullscreen"].BoolOr(Settings.Fullscreen);
            string serverAddr = set["server"].Str;
            // These flags drive rule evaluation in ExpandArgs. Custom resolution applies only when
            // not fullscreen, and quick-play multiplayer only when a server address is set.
            var features = new Dictionary<string, bool>
            {
                ["has_custom_resolution"] = !fullscreen,
                ["is_demo_user"] = false,
                ["has_quick_plays_support"] = false,
                ["is_quick_play_multiplayer"] = !string.IsNullOrEmpty(serverAddr),
                ["is_quick_play_singleplayer"] = false,
                ["is_quick_play_realms"] = false
            };

            // ---------------- classpath ----------------
            var cp = new List<string>();
            // Keys are paths compared case-insensitively, so a library listed twice appears once,
            // in its first position.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in info.Json["libraries"])
            {
                var lib = new Library(item);
                // Skips entries without coordinates, entries whose rules disallow them, and
                // server-only entries.
                if (lib.Maven == null || !lib.Allowed) continue;
                if (GameFiles.IsServerOnly(item)) continue;
                if (lib.IsLegacyNative && item["downloads"]["artifact"].IsNull) continue;  // 旧式 natives 库没有主 jar
                var art = lib.Artifact(repo.Libraries);
                if (art != null && added.Add(art.Path)) cp.Add(art.Path);
            }
            // The version's own jar goes last on the classpath, and only if it exists on disk.
            string jar = repo.VersionJar(inst.Id);
            if (File.Exists(jar) && added.Add(jar)) cp.Add(jar);

            // ---------------- 参数替换变量 ----------------
            var vars = new Dictionary<string, string>
            {
                ["auth_player_name"] = auth.PlayerName,
                ["version_name"] = inst.Id,
                ["game_directory"] = inst.GameDir,
                ["assets_root"] = assetsRoot,
                ["game_assets"] = assetsRoot,
                ["assets_index_name"] = info.AssetsId,
                ["auth_uuid"] = auth.Uuid,
                ["auth_access_token"] = auth.AccessToken,
                ["auth_session"] = auth.AccessToken,
                ["clientid"] = auth.ClientId ?? "",
                ["auth_xuid"] = auth.Xuid ?? "",
                ["user_type"] = auth.UserType,
                ["user_properties"] = auth.UserProperties ?? "{}",
                ["version_type"] = set["versionType"].Str ?? "OpenLauncher",
                ["natives_directory"] = natives,
                ["launcher_name"] = "OpenLauncher",
                ["launcher_version"] = AppInfo.VersionString,
                ["classpath"] = string.Join(";", cp),
                ["classpath_separator"] = ";",
                ["library_directory"] = repo.Libraries,
                ["resolution_width"] = w.ToString(),
                ["resolution_height"] = h.ToString(),
                ["quickPlayMultiplayer"] = serverAddr ?? "",
                ["quickPlayPath"] = Path.Combine(inst.GameDir, "quickPlay", "log.json"),
                ["quickPlaySingleplayer"] = "",
                ["quickPlayRealms"] = ""
            };

            // ${变量} 替换，未知的变量原样保留
            string Substitute(string s) =>
                Regex.Replace(s, @"\$\{([^}]+)\}", m => vars.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

            // 展开参数列表：字符串直接用，带规则的对象按 features 判定
            IEnumerable<string> ExpandArgs(JNode list)
            {
                // Template entries are either plain strings or objects with "rules" and a "value"
                // that is a string or an array of strings.
                foreach (JNode node in list)
                {
                    if (node.IsStr) yield return node.Str;
                    else if (Rules.Allowed(node["rules"], features))
                    {
                        JNode value = node["value"];
                        if (value.IsStr) yield return value.Str;
                        else foreach (string arg in value.StrList()) yield return arg;
                    }
                }
            }

            // ---------------- JVM 参数 ----------------
            var jvm = new List<string>();

            // 内存
            int mb = MemoryFor(inst, java);
            // Example: MemoryFor returns 5376, giving -Xmx5376m and -Xms1024m; a 1024 result gives
            // 1024 for both.
            jvm.Add($"-Xmx{mb}m");
            jvm.Add($"-Xms{Math.Min(mb, 1024)}m");

            // GC 参数：用户没有自己指定 GC 时才加
            string extraJvm = set["jvmArgs"].Str;
            // A blank instance jvmArgs falls back to the global JVM arguments.
            if (string.IsNullOrWhiteSpace(extraJvm)) extraJvm = Settings.JvmArgs;
            // Any flag matching -XX:+Use…GC, such as -XX:+UseZGC, counts as a user-chosen
            // collector and suppresses all default GC arguments below.
            bool userGc = !string.IsNullOrWhiteSpace(extraJvm) && Regex.IsMatch(extraJvm, @"-XX:\+Use\w+GC");
            var defaultJvm = info.Json["arguments"]["default-user-jvm"];
            if (!userGc)
            {
                if (!defaultJvm.IsNull)
                {
                    // Heap size and pre-touch flags from the version defaults are dropped so the
                    // memory values above stay in charge.
                    foreach (string a in ExpandArgs(defaultJvm))
                        if (!a.StartsWith("-Xmx") && !a.StartsWith("-Xms") && a != "-XX:+AlwaysPreTouch")
                            jvm.Add(a);
                }
                else
                {
                    // json 没有默认 JVM 参数时用一份 G1GC 预设
                    jvm.Add("-XX:+UseG1GC");
                    // Fallback preset used only when the version JSON has no default-user-jvm
                    // list.
                    jvm.Add("-XX:-UseAdaptiveSizePolicy");
                    jvm.Add("-XX:-OmitStackTraceInFastThrow");
                }
            }

            // 所有版本都加的修正参数
            jvm.Add("-Dlog4j2.formatMsgNoLookups=true");
            // 版本自带的 log4j 配置（Mojang 修补过的），1.7 ~ 1.16.5 只有它能防 Log4Shell
            var logConfig = GameFiles.LoggingConfig(repo, info);
            string logArg = info.Json["logging"]["client"]["argument"].Str;
            // The logging argument is added only when both the config entry and its file exist.
            // Its ${path} is replaced directly rather than through Substitute.
            if (logConfig != null && logArg != null && File.Exists(logConfig.Path)) jvm.Add(logArg.Replace("${path}", logConfig.Path));
            jvm.Add("-Dfml.ignoreInvalidMinecraftCertificates=true");
            jvm.Add("-Dfml.ignorePatchDiscrepancies=true");
            jvm.Add("-Djdk.lang.Process.allowAmbiguousCommands=true");
            jvm.Add("-Dsun.stdout.encoding=UTF-8");
            jvm.Add("-Dsun.stderr.encoding=UTF-8");
            // Java 19 and later read these properties for console encoding. They match the UTF-8
            // decoding of the redirected streams in Start.
            if (java.Major >= 19)
            {
                jvm.Add("-Dstdout.encoding=UTF-8");
                jvm.Add("-Dstderr.encoding=UTF-8");
            }

            // 账号附带的 JVM 参数
            jvm.AddRange(auth.ExtraJvmArgs ?? new List<string>());
            // 用户自定义的 JVM 参数（应用设置 / 实例/整合包单独的）——放在内存参数之后，
            // 这样用户写的 -Xmx 等以最后出现的为准
            if (!string.IsNullOrWhiteSpace(extraJvm)) jvm.AddRange(Util.SplitArgs(extraJvm));

            // Template JVM arguments come after the user's arguments and carry the natives path
            // and classpath through ${…} variables.
            if (info.Json["arguments"]["jvm"].IsArr)
                jvm.AddRange(ExpandArgs(info.Json["arguments"]["jvm"]).Select(Substitute));
            else
            {
                // 没有参数模板的旧版本用固定的几行
                jvm.Add("-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump");
                // Legacy versions get the natives path and launcher identity from these fixed
                // lines instead of a template.
                jvm.Add(Substitute("-Djava.library.path=${natives_directory}"));
                jvm.Add(Substitute("-Dminecraft.launcher.brand=${launcher_name}"));
                jvm.Add(Substitute("-Dminecraft.launcher.version=${launcher_version}"));
                // "-cp" and the classpath are separate entries. Start looks for this pair when it
                // moves the classpath into an environment variable.
                jvm.Add("-cp");
                jvm.Add(vars["classpath"]);
            }

            // ---------------- 游戏参数 ----------------
            var game = new List<string>();
            // Newer versions supply an argument array with rules; older ones supply one
            // minecraftArguments string that is split and substituted.
            if (info.Json["arguments"]["game"].IsArr)
                game.AddRange(ExpandArgs(info.Json["arguments"]["game"]).Select(Substitute));
            else
                game.AddRange(Util.SplitArgs(info.Json["minecraftArguments"].Str ?? "").Select(Substitute));

            if (info.IsLegacyArguments)
            {
                // 旧式参数模板不带分辨率和服务器参数
                if (fullscreen) game.Add("--fullscreen");
                else if (!game.Contains("--width")) { game.Add("--width"); game.Add(w.ToString()); game.Add("--height"); game.Add(h.ToString()); }
                if (!string.IsNullOrEmpty(serverAddr))
                {
                    var sp = serverAddr.Split(':');
                    // Example: "host:25570" gives --server host --port 25570; an address without a
                    // colon uses port 25565.
                    game.Add("--server"); game.Add(sp[0]); game.Add("--port"); game.Add(sp.Length > 1 ? sp[1] : "25565");
                }
            }
            else
            {
                if (fullscreen) game.Add("--fullscreen");
                // Checks the serialized game template for the quickPlayMultiplayer placeholder.
                // When it is present, the server address reaches the game through that variable
                // and its feature flag instead.
                bool quickOk = info.Json["arguments"]["game"].ToJson(false).Contains("quickPlayMultiplayer");
                if (!string.IsNullOrEmpty(serverAddr) && !quickOk)
                {
                    // 模板里没有 quickPlay 时用 --server/--port
                    var sp = serverAddr.Split(':');
                    game.Add("--server"); game.Add(sp[0]); game.Add("--port"); game.Add(sp.Length > 1 ? sp[1] : "25565");
                }
            }

            // 用户 Minecraft 参数（「应用设置」/ 实例单独的）——追加在模板参数之后
            string extraGame = set["gameArgs"].Str;
            if (string.IsNullOrWhiteSpace(extraGame)) extraGame = Settings.GameArgs;
            // User game arguments come last, after all template and server arguments.
            if (!string.IsNullOrWhiteSpace(extraGame)) game.AddRange(Util.SplitArgs(extraGame));

            // The main class comes from the version info and sits between the JVM and game lists
            // when the command is assembled.
            return (jvm, info.MainClass, game);
        }

        private static GameSession Start(Instance inst, JavaInfo java, List<string> jvm, string mainClass, List<string> game)
        {
            // Final order is JVM arguments, main class, then game arguments.
            var all = new List<string>(jvm) { mainClass };
            all.AddRange(game);
            string cmdline = string.Join(" ", all.Select(Util.QuoteArg));

            // javaw 直接启动，不套 cmd
            var psi = new ProcessStartInfo
            {
                FileName = java.JavawPath,
                WorkingDirectory = inst.GameDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // 命令行太长会启动失败：改用参数文件或环境变量
            string tempArgFile = null;
            // Windows caps a process command line near 32767 characters, so past 30000 the
            // arguments move elsewhere.
            if (cmdline.Length > 30000)
            {
                if (java.Major >= 9) // Java 9+ 支持参数文件
                {
                    // A unique file name under Paths.Temp. The session deletes it when the window
                    // appears or the process exits.
                    tempArgFile = Path.Combine(Paths.Temp, $"launch-{Guid.NewGuid():N}.txt");
                    // One quoted argument per line; the quoting comes from ArgFileQuote.
                    File.WriteAllText(tempArgFile, string.Join("\n", all.Select(ArgFileQuote)), Encoding.Default);
                    cmdline = "@" + Util.QuoteArg(tempArgFile);
                }
                else // 不识参数文件的 Java 8 及以前：改用环境变量
                {
                    // The classpath can be moved out only when the JVM list holds "-cp" followed
                    // by a value. Otherwise the long command line is kept as is.
                    int i = jvm.IndexOf("-cp");
                    if (i >= 0 && i + 1 < jvm.Count)
                    {
                        psi.EnvironmentVariables["CLASSPATH"] = jvm[i + 1];
                        var jvmWithoutCp = new List<string>(jvm);
                        // Removes both the "-cp" flag and its value before rebuilding the command
                        // line.
                        jvmWithoutCp.RemoveRange(i, 2);
                        var allWithoutCp = new List<string>(jvmWithoutCp) { mainClass };
                        allWithoutCp.AddRange(game);
                        cmdline = string.Join(" ", allWithoutCp.Select(Util.QuoteArg));
                    }
                }
            }

            psi.Arguments = cmdline;
            // 去掉会干扰的环境变量
            psi.EnvironmentVariables.Remove("JAVA_TOOL_OPTIONS");
            psi.EnvironmentVariables.Remove("_JAVA_OPTIONS");
            psi.EnvironmentVariables.Remove("JDK_JAVA_OPTIONS");

            // CommandLine stores the masked form, so the logged and exposed command hides the
            // access token.
            var session = new GameSession
            {
                Instance = inst,
                Java = java,
                StartTime = DateTime.Now,
                CommandLine = MaskToken(java.JavawPath + " " + cmdline),
                TempArgFile = tempArgFile
            };
            Log.Info("启动命令：" + session.CommandLine);

            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Both streams feed the same buffer; null data marks the end of a stream and is
            // skipped.
            proc.OutputDataReceived += (o, e) => { if (e.Data != null) session.AddLine(e.Data); };
            proc.ErrorDataReceived += (o, e) => { if (e.Data != null) session.AddLine(e.Data); };
            proc.Exited += (o, e) =>
            {
                // 先等重定向的流读完，ExitCode/Output 才完整
                int code = 0;
                try { proc.WaitForExit(); code = proc.ExitCode; } catch { }
                // The session leaves Running before exit handlers run, so handlers see it already
                // removed.
                lock (Running) Running.Remove(session);
                Log.Info($"游戏退出，退出码 {code}");
                session.RaiseExit(code);
            };
            session.Process = proc;

            // Added before Start so a process that exits at once still finds itself in the list.
            // On a failed start it is removed and the arg file deleted before rethrowing.
            lock (Running) Running.Add(session);
            try { if (!proc.Start()) throw new Exception("Java 进程启动失败"); }
            catch { lock (Running) Running.Remove(session); Util.TryDelete(tempArgFile); throw; }
            // Asynchronous reading can only begin after the process has started.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // 自定义窗口标题：等窗口出现后设置
            var title = inst.Settings["title"].Str;
            if (string.IsNullOrEmpty(title)) title = Settings.WindowTitle;
            // Background poller: checks every 300 ms until a main window handle appears, raises
            // WindowAppeared, then reapplies the title every second while the game runs. It stops
            // when there is no title, when the process exits, or after 10 minutes without a
            // window.
            Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                while (!proc.HasExited)
                {
                    try
                    {
                        proc.Refresh();
                        nint handle = proc.MainWindowHandle;
                        if (handle != IntPtr.Zero)
                        {
                            if (!session.WindowShown) session.RaiseWindow();    // 先 RaiseWindow 再设标题
                            if (string.IsNullOrEmpty(title)) break;
                            // Both the {version} and {name} placeholders are replaced with the
                            // instance id.
                            SetWindowText(handle, title.Replace("{version}", inst.Id).Replace("{name}", inst.Id));
                        }
                    }
                    catch { }
                    // Waits longer between checks once the window exists, since only the title is
                    // still being reapplied.
                    await Task.Delay(session.WindowShown ? 1000 : 300).ConfigureAwait(false);
                    if (!session.WindowShown && sw.Elapsed.TotalMinutes > 10) break;    // 窗口一直没出现
                }
            });

            return session;
        }

        private static string ArgFileQuote(string a)
        {
            return "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string MaskToken(string cmd)
        {
            // Example: "--accessToken abc123" becomes "--accessToken ********"; the same applies
            // to a value after --session.
            return Regex.Replace(cmd, @"(--(?:accessToken|session)\s+)(\S+)", m => m.Groups[1].Value + "********");
        }

        /// <summary>导出启动脚本（包含账号令牌）</summary>
        public static async Task<string> ExportScriptAsync(Instance inst, Account account, string path, LauncherTask task)
        {
            // Unlike LaunchAsync, this skips the missing-library check and file completion, but
            // still extracts natives and prepares legacy assets so the script can run.
            var info = inst.Info;
            var java = await ChooseJavaAsync(inst, task, 0, 0.5).ConfigureAwait(false);
            var auth = await AccountService.PrepareAsync(account, task, task.Token).ConfigureAwait(false);
            GameFiles.ExtractNatives(inst.Repo, info, inst.NativesDir, java.Arch);
            string assetsRoot = GameFiles.PrepareLegacyAssets(inst.Repo, info, inst.GameDir);
            var (jvm, main, game) = BuildArguments(inst, info, java, auth, inst.NativesDir, assetsRoot);
            var parts = new List<string>(jvm) { main };
            parts.AddRange(game);

            // Uses java.exe so the batch window shows console output.
            string javaExe = java.JavawPath.Replace("javaw.exe", "java.exe");
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Switches the console to the UTF-8 code page, matching the BOM-less UTF-8 the script
            // is saved in.
            sb.AppendLine("chcp 65001 >nul");
            sb.AppendLine("rem 由 OpenLauncher 导出：" + inst.Id + "（包含账号令牌，不要发给别人）");
            sb.AppendLine("cd /d \"" + inst.GameDir + "\"");
            // Java 9+ 用参数文件（命令行过长会启动失败）
            if (java.Major >= 9)
            {
                // The argument file sits next to the script, with the same name and an .args
                // extension.
                string argFile = Path.ChangeExtension(path, ".args");
                File.WriteAllText(argFile, string.Join("\n", parts.Select(ArgFileQuote)), Encoding.Default);
                // Turns @"file.args" into @"%~dp0file.args", so the file is found in the script's
                // own folder after the cd into the game directory.
                sb.AppendLine(("\"" + javaExe + "\" @\"" + Path.GetFileName(argFile) + "\"").Replace("@\"", "@\"%~dp0"));
            }
            else
            {
                // Each % is doubled so cmd does not treat it as a variable reference.
                sb.AppendLine("\"" + javaExe + "\" " + string.Join(" ", parts.Select(a => Util.QuoteArg(a).Replace("%", "%%"))));
            }
            sb.AppendLine("pause");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }
    }
}
