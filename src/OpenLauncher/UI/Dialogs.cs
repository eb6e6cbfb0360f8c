/*
 * Builds in-app modal cards and hands them to MainWindow.Current, which hosts them; ShowAsync is
 * the core that every other helper wraps. ShowAsync returns a task that completes with the index
 * of the clicked button, or -1 when Escape is pressed, and it closes the card itself before
 * completing that task. Alert, Confirm, Prompt and Choose turn that index into their own results.
 * Long shows read-only text, and ShowUpdateAsync turns a confirmed update into a background task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OpenLauncher.UI
{
    /// <summary>应用内弹窗（Fluent 卡片风格）。</summary>
    public static class Dialogs
    {
        private static Style FindStyle(string key) { return (Style)Application.Current.FindResource(key); }
        private static System.Windows.Media.Brush FindBrush(string key) { return (System.Windows.Media.Brush)Application.Current.FindResource(key); }

        /// <summary>
        /// Buttons are laid out left to right in array order. Primary marks the default (Enter)
        /// button, danger wins over primary for styling when both name the same index, and -1 for
        /// either means none.
        /// </summary>
        public static Task<int> ShowAsync(string title, UIElement body, string[] buttons, int primary = 0, int danger = -1, double width = 440)
        {
            var tcs = new TaskCompletionSource<int>();
            var card = new Border
            {
                Background = FindBrush("Card"), CornerRadius = new CornerRadius(12), Padding = new Thickness(24, 20, 24, 18),
                Width = width, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 4, Opacity = 0.25 },
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = title, Style = FindStyle("H1"), Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap,
            });
            if (body != null) panel.Children.Add(body);
            var buttonsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copies the loop variable so each click handler reports its own index rather than
                // the final value of i.
                int idx = i;
                var b = new Button
                {
                    Content = buttons[i], Margin = new Thickness(8, 0, 0, 0), MinWidth = 76,
                    Style = i == danger ? FindStyle("DangerButton") : (i == primary ? FindStyle("Primary") : FindStyle("BaseButton")),
                    IsDefault = i == primary,
                };
                // TrySetResult ignores a second completion, so a click after Escape or a double
                // click cannot fault the task.
                b.Click += delegate { MainWindow.Current.CloseDialogContent(card); tcs.TrySetResult(idx); };
                buttonsPanel.Children.Add(b);
            }
            panel.Children.Add(buttonsPanel);
            card.Child = panel;
            card.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { MainWindow.Current.CloseDialogContent(card); tcs.TrySetResult(-1); }
            };
            MainWindow.Current.ShowDialogContent(card);
            // The card must be focusable, and focused once loaded, for its KeyDown handler to see
            // Escape.
            card.Focusable = true;
            card.Loaded += delegate { card.Focus(); };
            return tcs.Task;
        }

        public static TextBlock Text(string text) { return new TextBlock { Text = text, Style = FindStyle("Body"), TextWrapping = TextWrapping.Wrap }; }

        public static Task Alert(string title, string text) { return ShowAsync(title, Text(text), new[] { "知道了" }); }

        public static async Task<bool> Confirm(string title, string text, string ok = "确定", string cancel = "取消", bool danger = false)
        {
            // Cancel sits at index 0 and OK at index 1, and only index 1 gives true, so Escape
            // (-1) counts as cancel. With danger set, OK gets the danger style instead of primary
            // but stays the default button.
            return (await ShowAsync(title, Text(text), new[] { cancel, ok }, 1, danger ? 1 : -1)) == 1;
        }

        public static async Task<string> Prompt(string title, string label, string value = "", string placeholder = "")
        {
            var panel = new StackPanel();
            if (!string.IsNullOrEmpty(label)) panel.Children.Add(new TextBlock { Text = label, Style = FindStyle("Body"), Margin = new Thickness(0, 0, 0, 8) });
            // The placeholder goes into Tag only and is never returned.
            var box = new TextBox { Text = value, Tag = placeholder };
            panel.Children.Add(box);
            box.Loaded += delegate { box.Focus(); box.SelectAll(); };
            int r = await ShowAsync(title, panel, new[] { "取消", "确定" }, 1);
            // Returns null on cancel or Escape and the trimmed text otherwise, so an empty entry
            // comes back as an empty string rather than null.
            return r == 1 ? box.Text.Trim() : null;
        }

        public static async Task<int> Choose(string title, string text, IList<string> options)
        {
            var panel = new StackPanel();
            if (!string.IsNullOrEmpty(text)) panel.Children.Add(new TextBlock { Text = text, Style = FindStyle("Body"), Margin = new Thickness(0, 0, 0, 10) });
            var list = new ListBox { Style = FindStyle("CardList"), MaxHeight = 320 };
            foreach (var o in options) list.Items.Add(new TextBlock { Text = o, TextWrapping = TextWrapping.Wrap });
            // The first option is preselected, so confirming at once yields 0; with no options the
            // index stays -1 even on confirm.
            if (options.Count > 0) list.SelectedIndex = 0;
            panel.Children.Add(list);
            int r = await ShowAsync(title, panel, new[] { "取消", "确定" }, 1);
            return r == 1 ? list.SelectedIndex : -1;
        }

        /// <summary>长文本（日志）。</summary>
        public static Task<int> Long(string title, string text, string[] buttons = null, double width = 620)
        {
            var box = new TextBox
            {
                Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 320,
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Microsoft YaHei UI"), FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            // Defaults to a single close button at index 0.
            return ShowAsync(title, box, buttons ?? new[] { "关闭" }, 0, -1, width);
        }

        /// <summary>
        /// Does nothing when there is no main window.
        /// </summary>
        public static void Toast(string text, MainWindow.ToastKind kind = MainWindow.ToastKind.Info) { MainWindow.Current?.Toast(text, kind); }

        /// <summary>发现新版本时的弹窗，确认后在后台任务里下载并应用更新。</summary>
        public static async Task ShowUpdateAsync(Update.UpdateInfo info)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "当前 " + Core.AppInfo.VersionString + "  →  新版本 " + info.Version,
                Style = FindStyle("Body"), FontWeight = FontWeights.SemiBold,
            });
            panel.Children.Add(new TextBlock
            {
                Text = "签名者 " + info.Signer + " · 来源 " + new Uri(info.FoundAt).Host + " · " + Core.Util.FormatSize(info.Size),
                Style = FindStyle("Sub"), Margin = new Thickness(0, 4, 0, 10),
            });
            if (!string.IsNullOrWhiteSpace(info.Notes))
                panel.Children.Add(new TextBox
                {
                    Text = info.Notes, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalContentAlignment = VerticalAlignment.Top,
                });
            panel.Children.Add(new TextBlock
            {
                Text = "更新文件经过发布者签名校验，可以从任意镜像下载。",
                Style = FindStyle("Sub"), Margin = new Thickness(0, 10, 0, 0),
            });
            // Only the update button (index 1) continues; anything else, including Escape, leaves
            // the update for later.
            int act = await ShowAsync("发现新版本", panel, new[] { "以后再说", "立即更新" }, 1, -1, 520);
            if (act != 1) return;
            // The download and apply step runs as a named background task, and the task panel is
            // opened so its progress is visible.
            Core.TaskManager.Start("更新到 " + info.Version, t => Update.Updater.DownloadAndApplyAsync(info, t));
            MainWindow.Current.ToggleTasks(true);
        }
    }
}
