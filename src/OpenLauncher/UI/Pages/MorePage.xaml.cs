/*
 * Handles the about section and a set of maintenance tools. These are a crash analyzer for a
 * chosen log file, a viewer for the launcher's recent log, a cleaner for temporary and cache
 * folders, and a timed reachability test of the download sources. Each click handler stands alone,
 * relying on shared helpers for dialogs, paths and HTTP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    public partial class MorePage : UserControl, IPage
    {
        public MorePage()
        {
            InitializeComponent();
            AboutTitle.Text = "OpenLauncher";
            AboutSub.Text = $"版本 {AppInfo.VersionString} · 去中心化 Minecraft 启动器 · 数据目录 {Paths.DataDir}";
        }

        public void OnShown() { }

        private void Repo_Click(object sender, RoutedEventArgs e) => Util.OpenUrl("https://launcher-home.example/openlauncher/");
        private void DataDir_Click(object sender, RoutedEventArgs e) => Util.OpenFolder(Paths.DataDir);
        private void Update_Click(object sender, RoutedEventArgs e) { MainWindow.Current.GoTab("settings"); MainWindow.Current.SettingsPage.ScrollTo("update"); }

        // ---------------- 崩溃分析 ----------------

        private async void Analyze_Click(object sender, RoutedEventArgs e)
        {
            // A null path means the picker was cancelled.
            var path = Pickers.PickFile("选择日志或崩溃报告", "日志|*.log;*.txt|所有文件|*.*");
            if (path == null) return;
            // Uses the same selection logic as the launch page, which may also persist a fallback
            // version.
            var inst = LaunchPage.SelectedInstance();
            if (inst == null) { await Dialogs.Alert("需要一个版本", "崩溃分析需要知道是哪个版本（用来查看 Mod 列表），先选一个版本。"); return; }

            string text;
            // The file is decoded as UTF-8.
            try { text = File.ReadAllText(path, System.Text.Encoding.UTF8); }
            catch (Exception ex) { await Dialogs.Alert("读取失败", ex.Message); return; }

            // Analysis runs off the UI thread; reasons are always listed, while suggestions,
            // suspect mods and key lines appear only when non-empty.
            var result = await Task.Run(() => CrashAnalyzer.Analyze(inst, text, 1, DateTime.MinValue));
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("可能的原因：");
            foreach (var r in result.Reasons) sb.AppendLine("  • " + r);
            if (result.Suggestions.Count > 0) { sb.AppendLine("\n建议："); foreach (var s in result.Suggestions) sb.AppendLine("  • " + s); }
            if (result.SuspectMods.Count > 0) { sb.AppendLine("\n可疑的 Mod："); foreach (var m in result.SuspectMods) sb.AppendLine("  • " + m); }
            if (!string.IsNullOrWhiteSpace(result.KeyLines)) { sb.AppendLine("\n关键日志："); sb.AppendLine(result.KeyLines); }
            await Dialogs.Long("分析结果：" + Path.GetFileName(path), sb.ToString());
        }

        // ---------------- 日志 ----------------

        private async void LauncherLog_Click(object sender, RoutedEventArgs e)
        {
            // The returned value is the clicked button's index, so 1 is the second button, which
            // opens the log folder.
            var act = await Dialogs.Long("启动器日志（最近 500 行）", Log.RecentText(), new[] { "关闭", "打开日志文件夹" });
            if (act == 1) Util.OpenFolder(Paths.Logs);
        }

        private async void Clean_Click(object sender, RoutedEventArgs e)
        {
            long size = 0;
            // The size estimate sums every file recursively; a folder that throws while being read
            // adds nothing, so the figure can be lower than what is deleted.
            foreach (var d in new[] { Paths.Temp, Path.Combine(Paths.Cache, "icons"), Path.Combine(Paths.Cache, "skins") })
            {
                try { if (Directory.Exists(d)) size += new DirectoryInfo(d).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); } catch { }
            }
            if (!await Dialogs.Confirm("清理", $"将删除临时文件和图标缓存，约 {Util.FormatSize(size)}。游戏文件不受影响。", "清理", "取消")) return;
            // The same three folders that were measured are removed.
            foreach (var d in new[] { Paths.Temp, Path.Combine(Paths.Cache, "icons"), Path.Combine(Paths.Cache, "skins") })
                Util.TryDeleteDir(d);
            Dialogs.Toast("已清理", MainWindow.ToastKind.Ok);
        }

        // ---------------- 连通性测试 ----------------

        private async void Ping_Click(object sender, RoutedEventArgs e)
        {
            var targets = new List<(string name, string url)>
            {
                ("Mojang 官方", "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"),
            };
            // Grouping by name tests each mirror once, using the target of its first rule.
            foreach (var grp in Mirrors.Rules.GroupBy(r => r.Name))
                targets.Add((grp.Key, grp.First().To));
            targets.Add(("Modrinth 官方", "https://api.modrinth.com/v2/tag/loader"));
            targets.Add(("CurseForge 官方", "https://api.curseforge.com/"));
            targets.Add(("Fabric 官方", "https://meta.fabricmc.net/v2/versions/loader"));
            targets.Add(("NeoForge 官方", "https://maven.neoforged.net/api/maven/versions/releases/net/neoforged/neoforge"));

            Dialogs.Toast("正在测试，请稍候…");
            // All targets are requested in parallel, each with its own 10-second timeout.
            var lines = await Task.WhenAll(targets.Select(async t =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                    // ResponseHeadersRead completes once headers arrive, so the time measured
                    // excludes the body download.
                    using var resp = await Http.Client.GetAsync(t.url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    // The name is left-aligned in a 16-character column so the results line up.
                    return $"{t.name,-16} {(int)resp.StatusCode}  {sw.ElapsedMilliseconds} ms";
                }
                catch (Exception ex) { return $"{t.name,-16} 失败  {ex.GetBaseException().Message}"; }
            }));
            // Task.WhenAll keeps the input order, so results are listed in the order the targets
            // were added.
            await Dialogs.Long("下载源连通性", string.Join("\n", lines) + "\n\n（能返回状态码就说明连得上；4xx 对首页地址是正常的）");
        }
    }
}
