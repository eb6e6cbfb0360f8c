/*
 * Code-behind for the launcher's settings page. The constructor builds the theme colour swatches,
 * and `Load` copies stored `Settings` values into the controls while `_loading` is set. Each
 * change handler writes straight back to `Settings`, but only when `_loading` is clear. The Java,
 * mirror and update-key sections each rebuild their list from shared state (`JavaManager.Known`,
 * `Mirrors`, `Settings` lists and nodes) after any change, so the list always shows what is
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Core;
using OpenLauncher.Game;
using OpenLauncher.Update;

namespace OpenLauncher.UI.Pages
{
    public partial class SettingsPage : UserControl, IPage
    {
        public SettingsPage()
        {
            InitializeComponent();
            // Each preset is a (name, hex) pair. The hex string is parsed into the swatch colour
            // here, so a preset that `ColorConverter` cannot parse would throw while the page is
            // being built.
            foreach (var (name, hex) in Theme.Presets)
            {
                var b = new Button
                {
                    Style = (Style)FindResource("Ghost"), ToolTip = name, Padding = new Thickness(3),
                    Margin = new Thickness(0, 0, 6, 6), Tag = hex,
                    Content = new System.Windows.Shapes.Ellipse
                    {
                        Width = 26, Height = 26,
                        Fill = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex))
                    }
                };
                // One handler serves every swatch. It reads the hex back from the clicked button's
                // `Tag`, not from a captured loop variable.
                b.Click += (s, e) => SetTheme((string)((FrameworkElement)s).Tag);
                ThemePresets.Children.Add(b);
            }
        }

        /// <summary>
        /// Set while controls are filled from stored values, so the `ValueChanged` and
        /// `Any_Changed` handlers do not save a half-loaded form back into `Settings`.
        /// </summary>
        bool _loading;

        /// <summary>
        /// The page reloads every time it is shown, so values changed elsewhere since the last
        /// visit appear.
        /// </summary>
        public void OnShown() => Load();

        public void ScrollTo(string section)
        {
            // Queued at `Loaded` priority so layout has run and section positions are real before
            // the offset is measured.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Any unrecognised or null section name falls through to the launch section.
                var target = section switch
                {
                    "java" => SecJava,
                    "download" => SecDownload,
                    "account" => SecAccount,
                    "ui" => SecUi,
                    "update" => SecUpdate,
                    _ => (FrameworkElement)SecLaunch,
                };
                // The section's top-left corner measured in `Body` coordinates. Its Y is used
                // directly as the scroll offset, which assumes `Body` is the scroller's content.
                var p = target.TransformToAncestor(Body).Transform(new Point(0, 0));
                Scroller.ScrollToVerticalOffset(p.Y);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        void Jump_Checked(object sender, RoutedEventArgs e)
        {
            // `Checked` can fire while the XAML is still being applied, before the page has layout
            // to scroll.
            if (!IsLoaded) return;
            ScrollTo((string)((RadioButton)sender).CommandParameter);
        }

        static void Select(ComboBox box, string tag)
        {
            // Matches the item whose string `Tag` equals the stored value. A stored value with no
            // match selects the first item instead.
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag) ?? box.Items[0];
        }

        /// <summary>
        /// Yields an empty string when nothing is selected or the tag is not a string.
        /// </summary>
        static string TagOf(ComboBox box)
            => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        void Load()
        {
            _loading = true;
            Select(Isolation, Settings.Isolation);
            Select(AfterLaunch, Settings.AfterLaunch);
            MemAuto.IsChecked = Settings.MemoryAuto;
            var (total, _) = Util.Memory();
            // The total is rounded down to a whole multiple of 1024 with a floor of 4096. Example:
            // a total of 16300 gives 15 × 1024 = 15360, and 3000 gives 2048, so the maximum
            // becomes 4096.
            MemSlider.Maximum = Math.Max(4096, total / 1024 * 1024);
            // The maximum is set first so that a stored value above the old maximum is not clamped
            // by the slider.
            MemSlider.Value = Settings.MemoryMb;
            UpdateMemText();
            WinW.Text = Settings.WindowWidth.ToString();
            WinH.Text = Settings.WindowHeight.ToString();
            Fullscreen.IsChecked = Settings.Fullscreen;
            WinTitle.Text = Settings.WindowTitle;
            JvmArgs.Text = Settings.JvmArgs;
            GameArgs.Text = Settings.GameArgs;

            // Source combo items carry the enum's integer value as a string tag, which
            // `Any_Changed` parses back with `int.Parse`.
            Select(GameSource, ((int)Settings.GameSource).ToString());
            Select(ModSource, ((int)Settings.ModSource).ToString());
            Threads.Value = Settings.DownloadThreads;
            ThreadsText.Text = Settings.DownloadThreads.ToString();
            SpeedLimit.Text = Settings.SpeedLimitKb.ToString();
            LoadMirrors();

            MsClientId.Text = Settings.MicrosoftClientId;
            CfKey.Text = Settings.CurseForgeApiKey;

            ThemeHex.Text = Settings.ThemeColor;

            AutoUpdate.IsChecked = Settings.AutoCheckUpdate;
            // Stored as a list; shown one source per line for editing.
            UpdateSources.Text = string.Join(Environment.NewLine, Settings.ExtraList("update.sources"));
            // The message from an earlier update check in this session, if there was one, is
            // appended after the version.
            UpdateStatus.Text = $"当前版本 {AppInfo.VersionString}"
                + (Updater.LastCheckMessage != null ? "，" + Updater.LastCheckMessage : "");
            LoadKeys();

            // May start a background scan. That scan sets and clears `_loading` on its own when it
            // finishes.
            LoadJava();
            _loading = false;
        }

        // ---------------------------------------------------------------- memory

        void UpdateMemText()
        {
            var (total, free) = Util.Memory();
            // `Hidden` rather than `Collapsed` keeps the slider's space, so the row does not jump
            // when auto memory is toggled.
            MemRow.Visibility = Visibility.Visible;
            MemSlider.Visibility = MemAuto.IsChecked == true ? Visibility.Hidden : Visibility.Visible;
            // Auto mode shows free and total memory. Manual mode shows the chosen amount. Both
            // divide MB by 1024 to show GB, e.g. 6144 → "6 GB".
            MemText.Text = MemAuto.IsChecked == true
                ? $"自动 · 空闲 {free / 1024.0:0.#} / {total / 1024.0:0.#} GB"
                : $"{MemSlider.Value / 1024.0:0.##} GB · 空闲 {free / 1024.0:0.#} GB";
        }

        void MemSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise `ValueChanged` during `InitializeComponent`, before later named
            // elements such as `MemText` exist.
            if (MemText == null) return;
            UpdateMemText();
            // The slider's double value is truncated to whole MB before saving.
            if (!_loading) Settings.MemoryMb = (int)MemSlider.Value;
        }

        void Threads_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same early-event guard as the memory slider.
            if (ThreadsText == null) return;
            ThreadsText.Text = ((int)Threads.Value).ToString();
            if (!_loading) Settings.DownloadThreads = (int)Threads.Value;
        }

        /// <summary>
        /// Shared by many controls. It rewrites every general field from the current control state,
        /// whichever control changed.
        /// </summary>
        void Any_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            Settings.Isolation = TagOf(Isolation);
            Settings.AfterLaunch = TagOf(AfterLaunch);
            Settings.MemoryAuto = MemAuto.IsChecked == true;
            UpdateMemText();
            // Non-numeric entries and widths below 320 (or heights below 240) are ignored and keep
            // the previous stored value. For example, "200" or "abc" saves nothing.
            if (int.TryParse(WinW.Text, out var w) && w >= 320) Settings.WindowWidth = w;
            if (int.TryParse(WinH.Text, out var h) && h >= 240) Settings.WindowHeight = h;
            Settings.Fullscreen = Fullscreen.IsChecked == true;
            Settings.WindowTitle = WinTitle.Text.Trim();
            Settings.JvmArgs = JvmArgs.Text.Trim();
            Settings.GameArgs = GameArgs.Text.Trim();

            Settings.GameSource = (SourceMode)int.Parse(TagOf(GameSource));
            Settings.ModSource = (SourceMode)int.Parse(TagOf(ModSource));
            // Zero is accepted; negative or non-numeric input leaves the stored limit unchanged.
            if (int.TryParse(SpeedLimit.Text, out var kb) && kb >= 0) Settings.SpeedLimitKb = kb;

            Settings.MicrosoftClientId = MsClientId.Text.Trim();
            Settings.CurseForgeApiKey = CfKey.Text.Trim();

            Settings.AutoCheckUpdate = AutoUpdate.IsChecked == true;
            Settings.SetList("update.sources",
                UpdateSources.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.StartsWith("http")));

            // An empty tag is the "choose by version" entry, so it stores an empty path.
            Settings.JavaPath = TagOf(JavaGlobal);
        }

        // ------------------------------------------------------------------ java

        void LoadJava()
        {
            var list = JavaManager.Known;
            JavaList.ItemsSource = list;

            JavaGlobal.Items.Clear();
            // The automatic entry is always first, so `Select` falls back to it when the stored
            // path is no longer in the list.
            JavaGlobal.Items.Add(new ComboBoxItem { Content = "按版本自动选择（推荐）", Tag = "" });
            foreach (var j in list)
                JavaGlobal.Items.Add(new ComboBoxItem { Content = j.Display, Tag = j.JavawPath, ToolTip = j.JavawPath });
            Select(JavaGlobal, Settings.JavaPath);

            // Scans only when nothing is known yet, without forcing and without awaiting.
            // `ScanJavaAsync` refreshes the list when the scan ends.
            if (list.Count == 0) _ = ScanJavaAsync(false);
        }

        async Task ScanJavaAsync(bool force)
        {
            // The scan runs on the thread pool. The await returns to the UI context, so the
            // controls can be rebuilt afterwards.
            await Task.Run(() => JavaManager.ScanAsync(force));
            // Reselecting `JavaGlobal` during the rebuild must not be saved as a user choice.
            _loading = true;
            LoadJavaListOnly();
            _loading = false;
        }

        /// <summary>
        /// Repeats `LoadJava`'s list building but never starts a scan, so the scan paths can call
        /// it without looping.
        /// </summary>
        void LoadJavaListOnly()
        {
            var list = JavaManager.Known;
            // Clearing first makes the list refresh even when `Known` is the same collection
            // instance as before.
            JavaList.ItemsSource = null;
            JavaList.ItemsSource = list;

            JavaGlobal.Items.Clear();
            JavaGlobal.Items.Add(new ComboBoxItem { Content = "按版本自动选择（推荐）", Tag = "" });
            foreach (var j in list)
                JavaGlobal.Items.Add(new ComboBoxItem { Content = j.Display, Tag = j.JavawPath, ToolTip = j.JavawPath });
            Select(JavaGlobal, Settings.JavaPath);
        }

        async void ScanJava_Click(object sender, RoutedEventArgs e)
        {
            await ScanJavaAsync(true);
            // Reports the count after a forced rescan has finished.
            Dialogs.Toast($"找到 {JavaManager.Known.Count} 个 Java", MainWindow.ToastKind.Ok);
        }

        void AddJava_Click(object sender, RoutedEventArgs e)
        {
            var path = Pickers.PickFile("选择 javaw.exe", "javaw.exe|javaw.exe;java.exe");
            if (path == null) return;
            // A null result from `Inspect` means the picked file is not a usable Java, so it is
            // not added.
            if (JavaManager.Inspect(path) == null)
            {
                Dialogs.Toast("这不是一个可用的 Java", MainWindow.ToastKind.Error);
                return;
            }
            JavaManager.AddManual(path);
            _ = ScanJavaAsync(false);
        }

        async void DownloadJava_Click(object sender, RoutedEventArgs e)
        {
            var labels = new List<string>
            {
                "Java 25（Minecraft 26.x）",
                "Java 21（1.20.5 ~ 1.21.x）",
                "Java 17（1.18 ~ 1.20.4）",
                "Java 8（1.16.5 及更早）",
            };
            // `labels`, `majors` and `components` are parallel arrays indexed by the chosen
            // position, so their orders must stay aligned.
            var majors = new[] { 25, 21, 17, 8 };
            var components = new[] { "java-runtime-epsilon", "java-runtime-delta", "java-runtime-gamma", "jre-legacy" };
            var idx = await Dialogs.Choose("下载 Java", "从 Mojang 官方下载对应的 Java 运行时：", labels);
            // A negative index means the chooser was dismissed.
            if (idx < 0) return;

            // Download, then a forced rescan, then the list rebuild, which is marshalled back to
            // the UI thread through `OnUi`.
            TaskManager.Start($"下载 Java {majors[idx]}", async t =>
            {
                await JavaManager.DownloadAsync(majors[idx], components[idx], t, 0, 1);
                await JavaManager.ScanAsync(true);
                TaskManager.OnUi(() =>
                {
                    _loading = true;
                    LoadJavaListOnly();
                    _loading = false;
                });
            });
            // Opens the task panel so the download progress is visible.
            MainWindow.Current.ToggleTasks(true);
        }

        // -------------------------------------------------------------- mirrors

        void LoadMirrors()
        {
            // Disabled names are compared case-insensitively here.
            var disabled = new HashSet<string>(Settings.ExtraList("mirror.disabled"), StringComparer.OrdinalIgnoreCase);
            var all = Mirrors.Builtin
                .Concat(Settings.GetNode("mirror.custom").Select(MirrorRule.FromJson))
                .Concat(Settings.GetNode("mirror.remote").Select(MirrorRule.FromJson));
            // Rules from the built-in set, the custom node and the remote node are merged by
            // `Name`, so all rules sharing a name form one row and are toggled together. Example:
            // two rules named "X" show as "2 条映射". The category and sample hosts come from the
            // first rule in the group.
            MirrorList.ItemsSource = all.GroupBy(r => r.Name).Select(g => new MirrorRow
            {
                Name = g.Key,
                Title = g.Key + (g.First().Group == "mod" ? "（Mod 资源）" : "（游戏文件）"),
                Detail = $"{g.Count()} 条映射，例如 {Mirrors.Host(g.First().From)} → {Mirrors.Host(g.First().To)}",
                Enabled = !disabled.Contains(g.Key),
            }).ToList();
        }

        void MirrorToggle_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not MirrorRow row) return;
            var disabled = Settings.ExtraList("mirror.disabled");
            // Checking removes every entry with that name; unchecking adds the name only if it is
            // absent, so the list holds no duplicates.
            if (((CheckBox)sender).IsChecked == true) disabled.RemoveAll(n => n == row.Name);
            else if (!disabled.Contains(row.Name)) disabled.Add(row.Name);
            Settings.SetList("mirror.disabled", disabled);
            // Reloading `Mirrors` applies the change to the rules in use; `LoadMirrors` then
            // redraws the rows.
            Mirrors.Reload();
            LoadMirrors();
        }

        async void AddMirror_Click(object sender, RoutedEventArgs e)
        {
            var panel = new StackPanel();
            // Appends a label and a text box to the panel. The box's `Tag` carries the example
            // text.
            TextBox Field(string label, string ph)
            {
                panel.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("Sub") });
                var t = new TextBox { Tag = ph, Margin = new Thickness(0, 4, 0, 10) };
                panel.Children.Add(t);
                return t;
            }
            var name = Field("镜像名称", "我的镜像");
            var from = Field("官方地址前缀", "https://piston-data.mojang.com/");
            var to = Field("镜像地址前缀", "https://mirror.example.com/");
            var isMod = new CheckBox { Style = (Style)FindResource("Switch"), Content = "这是 Mod 资源（Modrinth / CurseForge）的镜像" };
            panel.Children.Add(isMod);

            // The result is the index of the pressed button; only 1 ("添加") continues.
            if (await Dialogs.ShowAsync("添加自定义镜像", panel, new[] { "取消", "添加" }, 1, -1, 480) != 1) return;
            // The only check on the two prefixes; a blank name falls back to "自定义".
            if (!from.Text.StartsWith("http") || !to.Text.StartsWith("http"))
            {
                Dialogs.Toast("地址要以 http 开头", MainWindow.ToastKind.Error);
                return;
            }
            // Takes the stored array, or a new one when the node is not an array, appends the new
            // rule and stores the whole array back with `Set`.
            var custom = Settings.GetNode("mirror.custom").IsArr ? Settings.GetNode("mirror.custom").Clone() : JNode.Arr();
            custom.Add(new MirrorRule(isMod.IsChecked == true ? "mod" : "game",
                string.IsNullOrWhiteSpace(name.Text) ? "自定义" : name.Text.Trim(),
                from.Text.Trim(), to.Text.Trim()).ToJson());
            Settings.Set("mirror.custom", custom);
            Mirrors.Reload();
            LoadMirrors();
        }

        // ----------------------------------------------------------- appearance

        void SetTheme(string hex)
        {
            Settings.ThemeColor = hex;
            ThemeHex.Text = hex;
            // Saves the colour, updates the hex box and applies the theme, so swatch clicks and
            // typed values behave the same.
            Theme.Apply(hex);
        }

        void ThemeHex_LostFocus(object sender, RoutedEventArgs e)
        {
            var v = ThemeHex.Text.Trim();
            // A missing "#" is added, e.g. "3A7BD5" becomes "#3A7BD5".
            if (!v.StartsWith("#")) v = "#" + v;
            try
            {
                // Used only to validate the text. If it throws, the box reverts to the saved
                // colour and nothing is applied.
                System.Windows.Media.ColorConverter.ConvertFromString(v);
                SetTheme(v);
            }
            catch
            {
                ThemeHex.Text = Settings.ThemeColor;
            }
        }

        void PickBg_Click(object sender, RoutedEventArgs e)
        {
            var path = Pickers.PickFile("选择背景图片", "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif");
            if (path == null) return;
            // The chosen path is stored as is, and the main window is asked to redraw its
            // background.
            Settings.BackgroundImage = path;
            MainWindow.Current.ApplyBackground();
        }

        void ClearBg_Click(object sender, RoutedEventArgs e)
        {
            // An empty path clears the background image.
            Settings.BackgroundImage = "";
            MainWindow.Current.ApplyBackground();
        }

        // -------------------------------------------------------------- update

        async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole check so clicks cannot start overlapping checks; `finally`
            // re-enables it even if the check throws.
            CheckUpdateBtn.IsEnabled = false;
            UpdateStatus.Text = "正在从各个更新源拉取签名清单…";
            try
            {
                // The check runs off the UI thread. Afterwards the status shows whatever message
                // the updater recorded.
                var info = await Task.Run(() => Updater.CheckAsync());
                UpdateStatus.Text = Updater.LastCheckMessage;
                // The update dialog opens only when a result exists and reports a newer version.
                if (info != null && info.IsNewer) await Dialogs.ShowUpdateAsync(info);
                LoadKeys();
            }
            catch (Exception ex)
            {
                UpdateStatus.Text = "检查失败：" + ex.Message;
            }
            finally
            {
                CheckUpdateBtn.IsEnabled = true;
            }
        }

        void LoadKeys()
        {
            var rows = new List<KeyRow>();
            // Revoked keys stay in the list and are only labelled, matched by fingerprint.
            var revoked = new HashSet<string>(Settings.ExtraList("update.revoked"));
            void Add(IEnumerable<string> keys, string origin, bool removable)
            {
                // Blank keys and keys containing "@@" are skipped.
                foreach (var k in keys.Where(k => !string.IsNullOrWhiteSpace(k) && !k.Contains("@@")))
                {
                    string fp;
                    // A key that cannot be fingerprinted gets a placeholder. Because rows are
                    // deduplicated by fingerprint, any number of invalid keys collapse into one
                    // row.
                    try { fp = UpdateCrypto.Fingerprint(k); } catch { fp = "（无效公钥）"; }
                    // Sources are added built-in first, then user keys, then rotated keys. A key
                    // in several sources keeps its first origin, so a built-in key stays
                    // non-removable.
                    if (rows.Any(r => r.Fingerprint == fp)) continue;
                    rows.Add(new KeyRow { Xml = k, Fingerprint = fp, Origin = origin, Removable = removable });
                }
            }
            Add(Branding.TrustedKeys, "内置", false);
            Add(Settings.ExtraList("update.userKeys"), "你手动添加的", true);
            // Rotated entries are objects whose "key" field holds the XML; entries without it are
            // dropped.
            Add(Settings.GetNode("update.rotated").Select(r => r["key"].Str).Where(k => k != null),
                "由已信任的发布者签名轮换", true);
            foreach (var r in rows.Where(r => revoked.Contains(r.Fingerprint))) r.Origin += "（已吊销）";
            KeyList.ItemsSource = rows;
        }

        async void AddKey_Click(object sender, RoutedEventArgs e)
        {
            var box = new TextBox
            {
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120,
                VerticalContentAlignment = VerticalAlignment.Top, Tag = "<RSAKeyValue>…</RSAKeyValue>",
            };
            var panel = new StackPanel();
            panel.Children.Add(Dialogs.Text("粘贴发布者的公钥（public-key.xml 的内容）。只添加你确实信任的人：被信任的公钥可以给你推送任何程序更新。"));
            panel.Children.Add(new Border { Height = 10 });
            panel.Children.Add(box);
            if (await Dialogs.ShowAsync("添加信任的发布者", panel, new[] { "取消", "添加" }, 1, -1, 520) != 1) return;

            // The trimmed text is what gets fingerprinted and stored.
            var xml = box.Text.Trim();
            string fp;
            try { fp = UpdateCrypto.Fingerprint(xml); }
            catch { await Dialogs.Alert("公钥无效", "格式不对，应该是 <RSAKeyValue> 开头的 XML。"); return; }

            // Nothing is stored unless the user confirms the displayed fingerprint.
            if (!await Dialogs.Confirm("确认指纹",
                "公钥指纹：" + fp + "\n\n" + "请和发布者公布的指纹核对一致后再添加。", "信任", "取消", false)) return;

            var mine = Settings.ExtraList("update.userKeys");
            // Deduplication uses exact text here, so the same key with different inner whitespace
            // could be stored twice, though `LoadKeys` shows it as one row.
            if (!mine.Contains(xml)) mine.Add(xml);
            Settings.SetList("update.userKeys", mine);
            LoadKeys();
        }

        void RemoveKey_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not KeyRow row) return;
            // Removes the row's exact XML from the user list.
            Settings.SetList("update.userKeys",
                Settings.ExtraList("update.userKeys").Where(k => k != row.Xml));
            // The rotated array is rebuilt with clones of every entry whose key differs, so a key
            // present in both lists is removed from both.
            var kept = JNode.Arr();
            foreach (var r in Settings.GetNode("update.rotated"))
                if (r["key"].Str != row.Xml) kept.Add(r.Clone());
            Settings.Set("update.rotated", kept);
            // Rebuilds the rows, so a key still present elsewhere, such as built-in, reappears
            // with that origin.
            LoadKeys();
        }
    }
}
