/*
 * Runs crash analysis for a finished game session off the UI thread and shows its reasons,
 * suggestions and suspect mods in one dialog. A failing analysis becomes a result with a single
 * reason, so the dialog still appears, while a user-triggered debug crash only raises a toast. The
 * dialog's buttons lead on to a log viewer, or to exporting a report file that is then selected in
 * Explorer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI
{
    /// <summary>崩溃分析 + 建议弹窗。</summary>
    public static class CrashDialog
    {
        public static async System.Threading.Tasks.Task ShowAsync(GameSession s, int code)
        {
            CrashResult result;
            try
            {
                // Task.Run keeps the analysis, which receives the full game output, off the UI
                // thread.
                result = await System.Threading.Tasks.Task.Run(() => CrashAnalyzer.Analyze(s.Instance, s.Output, code, s.StartTime, s.Java));
            }
            catch (Exception ex)
            {
                Log.Error("崩溃分析失败", ex);
                result = new CrashResult();
                result.Reasons.Add("崩溃分析本身出错了：" + ex.Message);
            }
            // A debug crash triggered on purpose is not treated as an error, so no dialog is
            // shown.
            if (result.IsUserTriggered)
            {
                Dialogs.Toast("检测到手动触发的调试崩溃（F3+C），不是错误", MainWindow.ToastKind.Info);
                return;
            }
            var panel = new StackPanel();
            // The headline separates a crash after the game window appeared from a failure before
            // it, and includes the exit code.
            panel.Children.Add(new TextBlock
            {
                Text = (s.WindowShown ? "游戏运行中崩溃了" : "游戏没能启动起来") + "（退出码 " + code + "）",
                Style = (Style)Application.Current.FindResource("Sub"),
                Margin = new Thickness(0, 0, 0, 10),
            });
            // The sections appear in this order, and each one is skipped entirely when it has no
            // non-blank entries.
            AddSection(panel, "可能的原因", result.Reasons, (System.Windows.Media.Brush)Application.Current.FindResource("Danger"));
            AddSection(panel, "建议这样做", result.Suggestions, (System.Windows.Media.Brush)Application.Current.FindResource("Accent"));
            AddSection(panel, "可疑的 Mod", result.SuspectMods, (System.Windows.Media.Brush)Application.Current.FindResource("Warn"));

            // Button 2 (export) is primary; Escape returns -1 and, like close, does nothing
            // further.
            int act = await Dialogs.ShowAsync("游戏崩溃了", new ScrollViewer
            {
                Content = panel, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            }, new[] { "关闭", "查看日志", "导出错误报告" }, 2, -1, 560);

            if (act == 1)
            {
                // Key lines come first, followed by the full output. The text is then cut to its
                // last 150000 characters: a 200000-character log is shown from index 50000, so the
                // end of the output is kept.
                string log = string.IsNullOrWhiteSpace(result.KeyLines) ? s.Output : result.KeyLines + "\n\n========== 完整输出 ==========\n" + s.Output;
                await Dialogs.Long("游戏日志", log.Length > 150000 ? log.Substring(log.Length - 150000) : log);
            }
            else if (act == 2)
            {
                try
                {
                    string file = CrashAnalyzer.ExportReport(s.Instance, s.Output, result, s.Java);
                    Dialogs.Toast("错误报告已保存到桌面", MainWindow.ToastKind.Ok);
                    // The /select switch opens Explorer with the exported file highlighted; a
                    // failure in exporting or launching shows an alert.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\"");
                }
                catch (Exception ex) { await Dialogs.Alert("导出失败", ex.Message); }
            }
        }

        /// <summary>
        /// A null input or a list of only blank strings adds nothing, not even the title.
        /// </summary>
        private static void AddSection(StackPanel panel, string title, System.Collections.Generic.IEnumerable<string> items, System.Windows.Media.Brush color)
        {
            var list = items == null ? null : items.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (list == null || list.Count == 0) return;
            panel.Children.Add(new TextBlock
            {
                Text = title, FontWeight = FontWeights.SemiBold, Foreground = color,
                Margin = new Thickness(0, 6, 0, 4),
            });
            foreach (var it in list)
                panel.Children.Add(new TextBlock
                {
                    Text = "• " + it, Style = (Style)Application.Current.FindResource("Body"),
                    Margin = new Thickness(4, 0, 0, 2),
                });
        }
    }
}
