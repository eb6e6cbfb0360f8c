/*
 * A WPF page for one game instance. It shows the instance's details and lets the user rename it,
 * edit its description, complete its game files, delete it, export a launch script, edit
 * per-instance launch settings, manage mods, browse resource packs, shaders, saves and
 * screenshots, and export a modpack. The tab toggle buttons all route to Tab_Checked, which
 * switches the visible panel and loads that panel's data only when it is opened. OnShown reloads
 * the instance and refreshes the header along with whichever of the settings or mods tabs is
 * checked. The settings controls share the _loading flag, so filling them from stored values never
 * writes back to the instance. Long jobs go to TaskManager with the instance copied into a local,
 * and the mod or file list is re-read after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Accounts;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    public partial class InstancePage : UserControl, IPage
    {
        /// <summary>
        /// The instance being shown. A rename replaces it with a new Instance, so task lambdas copy
        /// it into a local and keep working on the one they started with.
        /// </summary>
        Instance _inst;
        /// <summary>
        /// True while controls are being filled from stored settings. Every change handler returns
        /// early while it is set, so programmatic selection or slider moves are not saved back.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Result of the last full scan of the mods folder. Search filtering, the enabled count and
        /// the update count are all computed from this list, not from what the list view shows.
        /// </summary>
        List<LocalMod> _mods = new List<LocalMod>();

        /// <summary>
        /// Passing "mods" preselects the mods tab. Any other value, including null, opens the
        /// overview tab.
        /// </summary>
        public InstancePage(Instance inst, string tab = null)
        {
            InitializeComponent();
            _inst = inst;
            // Prefills the export pack name with the instance id, which Export_Click falls back to
            // when the box is blank.
            PackName.Text = inst.Id;
            if (tab == "mods") TabMods.IsChecked = true;
            else TabOverview.IsChecked = true;
        }

        public void OnShown()
        {
            // Reloads first so validity, loaders and description match the disk, for example after
            // a rename or a description edit.
            _inst.Reload();
            Title.Text = _inst.Id;
            SubTitle.Text = _inst.IsValid ? _inst.Description : "版本文件不完整";
            InfoText.Text = BuildInfo();
            TabMods.Visibility = _inst.IsModded ? Visibility.Visible : Visibility.Collapsed;
            // Only the checked tab is refreshed here. Other tabs load their data when Tab_Checked
            // fires for them.
            if (TabSettings.IsChecked == true) LoadSettings();
            if (TabMods.IsChecked == true) LoadModsAsync();
        }

        string BuildInfo()
        {
            // An invalid instance shows only its load error, so the Info fields below are never
            // read for it.
            if (!_inst.IsValid) return "读取失败：" + _inst.LoadError;
            var info = _inst.Info;
            // Builds five lines: game version with its type ("release" is translated, any other
            // type is shown raw), the loaders joined or a vanilla note, the required Java major
            // version, the version folder, and the game directory with an isolation marker when
            // isolated.
            return "Minecraft " + info.McVersion + "（" + (info.Type == "release" ? "正式版" : info.Type) + "）\n"
                + "加载器：" + (_inst.Loaders.Count == 0 ? "无（原版）" : string.Join("，", _inst.Loaders)) + "\n"
                + string.Format("需要 Java {0}\n", info.JavaMajor)
                + "版本文件夹：" + _inst.Dir + "\n"
                + "游戏目录：" + _inst.GameDir + (_inst.Isolated ? "（版本隔离）" : "");
        }

        void Back_Click(object sender, RoutedEventArgs e) { MainWindow.Current.Back(); }

        void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events can be raised during InitializeComponent, before the named panels are
            // assigned. This null check skips them.
            if (PanelOverview == null) return;
            PanelOverview.Visibility = TabOverview.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelSettings.Visibility = TabSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelMods.Visibility = TabMods.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelExport.Visibility = TabExport.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Resource packs, shaders, saves and screenshots all share one panel. LoadFiles points
            // that panel at a different folder for each tab.
            bool files = TabResource.IsChecked == true || TabShader.IsChecked == true || TabSaves.IsChecked == true || TabShots.IsChecked == true;
            PanelFiles.Visibility = files ? Visibility.Visible : Visibility.Collapsed;
            // Loading is chosen by sender, so calling this with a tab as sender, as
            // DeleteFile_Click does, reloads that tab's content.
            if (sender == TabSettings) LoadSettings();
            else if (sender == TabMods) LoadModsAsync();
            else if (sender == TabResource) LoadFiles(_inst.ResourcePacksDir, ContentType.ResourcePack, "资源包：把 .zip 拖进来就能安装");
            else if (sender == TabShader) LoadFiles(_inst.ShaderPacksDir, ContentType.Shader, "光影包：需要 Iris / OptiFine 等光影加载 Mod");
            else if (sender == TabSaves) LoadFiles(_inst.SavesDir, ContentType.DataPack, "存档");
            else if (sender == TabShots) LoadFiles(_inst.ScreenshotsDir, ContentType.Mod, "游戏截图（F2 截图）");
        }

        void OpenDir_Click(object sender, RoutedEventArgs e) { Util.OpenFolder(_inst.Dir); }
        void OpenGameDir_Click(object sender, RoutedEventArgs e) { Util.OpenFolder(_inst.GameDir); }

        void Complete_Click(object sender, RoutedEventArgs e)
        {
            // Captured so the background task keeps using this instance even if _inst is later
            // replaced.
            var inst = _inst;
            TaskManager.Start("补全 " + inst.Id, async t =>
            {
                // Reloads inside the task so Info reflects the version json as it is when
                // completion actually runs.
                inst.Reload();
                await GameFiles.CompleteAsync(inst.Repo, inst.Info, t, 0, 1);
            });
            MainWindow.Current.ToggleTasks(true);
        }

        async void ExportScript_Click(object sender, RoutedEventArgs e)
        {
            // A selected account is required. Without one the user is told and no file dialog
            // opens.
            var acc = AccountStore.Selected;
            if (acc == null) { await Dialogs.Alert("需要账号", "先添加一个账号再导出启动脚本。"); return; }
            var path = Pickers.SaveFile("导出启动脚本", "批处理文件 (*.bat)|*.bat", _inst.Id + ".bat");
            if (path == null) return;
            // The script embeds the account's access token, so the user must confirm before
            // anything is written.
            if (!await Dialogs.Confirm("注意", "启动脚本里会包含账号的访问令牌，不要发给别人。继续导出？", "确定", "取消")) return;
            var inst = _inst;
            TaskManager.Start("导出启动脚本", async t => await LaunchService.ExportScriptAsync(inst, acc, path, t));
        }

        async void Rename_Click(object sender, RoutedEventArgs e)
        {
            var name = await Dialogs.Prompt("重命名版本", "新的版本名（会同时重命名文件夹和里面的 json / jar）", _inst.Id, "");
            // A cancelled prompt returns null. A null, blank or unchanged name ends here before
            // any disk change.
            if (string.IsNullOrWhiteSpace(name) || name == _inst.Id) return;
            name = Util.SafeFileName(name);
            try
            {
                var repo = _inst.Repo;
                // Refuses when the repository already knows the name or its folder exists, so
                // Directory.Move never targets an existing folder.
                if (repo.HasVersion(name) || Directory.Exists(repo.VersionDir(name))) throw new Exception("已经有同名版本了");
                // Old id, folder and game version are read now, because after the move _inst still
                // describes the old folder.
                string old = _inst.Id, oldDir = _inst.Dir, newDir = repo.VersionDir(name), mc = _inst.McVersion;
                // The folder is moved first and its files are renamed at the new path. If a later
                // step throws, the folder stays moved and the catch only shows an alert.
                Directory.Move(oldDir, newDir);
                // 里面的 json 和 jar 也要改名，否则下次读取会找不到
                void RenameFile(string ext)
                {
                    // For example, with old id "1.20.1", newDir/1.20.1.json becomes
                    // newDir/<name>.json. A missing file is skipped.
                    var f = Path.Combine(newDir, old + ext);
                    if (File.Exists(f)) File.Move(f, Path.Combine(newDir, name + ext));
                }
                RenameFile(".json");
                RenameFile(".jar");
                // VersionJson(name) resolves the renamed json, so this must come after RenameFile.
                var json = repo.VersionJson(name);
                var j = JNode.ParseFile(json);
                j.Set("id", name);
                // Only written when absent, so an existing clientVersion value is kept.
                if (j["clientVersion"].IsNull) j.Set("clientVersion", mc);   // 原版改了 id 就认不出游戏版本了
                j.SaveFile(json, true);
                // natives 目录名带版本号，直接删掉让它下次重新解压
                Util.TryDeleteDir(Path.Combine(newDir, old + "-natives"));
                // Keeps the launcher's selected version pointing at this instance under its new
                // name.
                if (Settings.SelectedVersion == old) Settings.SelectedVersion = name;
                // A fresh Instance for the new name. OnShown then reloads it and redraws the page
                // from it.
                _inst = new Instance(repo, name);
                OnShown();
                MainWindow.Current.LaunchPage.RefreshVersion();
                Dialogs.Toast("已重命名", MainWindow.ToastKind.Ok);
            }
            catch (Exception ex) { await Dialogs.Alert("重命名失败", ex.Message + "\n（游戏正在运行时不能重命名）"); }
        }

        async void Describe_Click(object sender, RoutedEventArgs e)
        {
            var d = await Dialogs.Prompt("修改描述", "显示在版本列表里的描述", _inst.GetSetting("description", ""), "");
            // Null means the prompt was cancelled. An empty string is accepted and stored, which
            // clears the description.
            if (d == null) return;
            _inst.SetSetting("description", d);
            OnShown();
        }

        async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // For isolated instances the message adds a warning, because their saves and mods live
            // inside the folder being deleted.
            var ok = await Dialogs.Confirm("删除版本", "确定把 " + _inst.Id + " 放进回收站？" + (_inst.Isolated ? "\n这个版本开启了版本隔离，里面的存档和 Mod 也会一起删除！" : ""), "删除", "取消", true);
            if (!ok) return;
            try
            {
                // The selection is cleared only after the move to the recycle bin succeeds, so a
                // failure leaves settings untouched.
                RecycleBin.Delete(_inst.Dir);
                if (Settings.SelectedVersion == _inst.Id) Settings.SelectedVersion = null;
                MainWindow.Current.LaunchPage.RefreshVersion();
                Dialogs.Toast("已删除", MainWindow.ToastKind.Ok);
                // Navigates away, since the instance behind this page no longer exists.
                MainWindow.Current.Back();
            }
            catch (Exception ex) { await Dialogs.Alert("删除失败", ex.Message); }
        }

        // ====== 实例设置 ======
        void LoadSettings()
        {
            _loading = true;
            var s = _inst.Settings;
            // Missing values become "". Select then picks the item tagged "" or falls back to the
            // first item.
            Select(Isolation, s["isolation"].Str ?? "");
            Select(MemMode, s["memoryMode"].Str ?? "");
            // Rounds total memory down to whole GiB when totalMiB is an integer, with a floor of
            // 4096. For example, 16300 MiB gives 15 × 1024 = 15360, and 3000 MiB gives 4096.
            MemSlider.Maximum = Math.Max(4096, Util.Memory().totalMiB / 1024 * 1024);
            // Defaults to 4096 when unset. Setting Value raises ValueChanged, which updates the
            // text but skips saving because _loading is true.
            MemSlider.Value = s["memoryMb"].IntOr(4096);
            MemText.Text = string.Format("{0:0.##} GB", MemSlider.Value / 1024.0);
            MemCustomRow.Visibility = s["memoryMode"].Str == "custom" ? Visibility.Visible : Visibility.Collapsed;
            TitleBox.Text = s["title"].Str ?? "";
            ServerBox.Text = s["server"].Str ?? "";
            VersionTypeBox.Text = s["versionType"].Str ?? "";
            JvmBox.Text = s["jvmArgs"].Str ?? "";
            GameArgsBox.Text = s["gameArgs"].Str ?? "";
            SkipCheck.IsChecked = s["skipFileCheck"].Bool;
            // Filled last because it may add an extra item for a Java path that is not among the
            // known installs.
            LoadJavaBox(s["java"].Str);
            _loading = false;
        }

        void LoadJavaBox(string selected)
        {
            JavaBox.Items.Clear();
            // The first item, tagged "", means automatic selection and is also Select's fallback
            // when nothing matches.
            JavaBox.Items.Add(new ComboBoxItem { Content = "自动选择（推荐）", Tag = "" });
            foreach (var j in JavaManager.Known)
                JavaBox.Items.Add(new ComboBoxItem { Content = j.Display, Tag = j.JavawPath, ToolTip = j.JavawPath });
            // A saved path not among the known installs gets its own item so the selection
            // survives. The comparison ignores case, as Windows paths do.
            if (!string.IsNullOrEmpty(selected) && !JavaManager.Known.Any(j => string.Equals(j.JavawPath, selected, StringComparison.OrdinalIgnoreCase)))
                JavaBox.Items.Add(new ComboBoxItem { Content = selected, Tag = selected });
            Select(JavaBox, selected ?? "");
            // With no known Java, scans on a background thread and then rebuilds the box on the UI
            // thread from the stored java setting. _loading wraps the rebuild so the resulting
            // selection change is not saved.
            if (JavaManager.Known.Count == 0)
                Task.Run(() => JavaManager.ScanAsync()).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() => { _loading = true; LoadJavaBox(_inst.Settings["java"].Str); _loading = false; })));
        }

        static void Select(ComboBox box, string tag)
        {
            // Matches items by Tag, ignoring case, and falls back to the first item. This relies
            // on every item being a ComboBoxItem, as this page builds them.
            var it = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, tag, StringComparison.OrdinalIgnoreCase));
            box.SelectedItem = it ?? box.Items[0];
        }

        static string TagOf(ComboBox box)
        {
            var it = box.SelectedItem as ComboBoxItem;
            // Returns "" when nothing is selected or the Tag is not a string.
            return it == null ? "" : (it.Tag as string ?? "");
        }

        void Setting_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            var s = _inst.Settings;
            // Writes every combo and checkbox setting together, whichever control changed, then
            // saves once.
            s.Set("isolation", TagOf(Isolation));
            s.Set("memoryMode", TagOf(MemMode));
            s.Set("java", TagOf(JavaBox));
            s.Set("skipFileCheck", SkipCheck.IsChecked == true);
            MemCustomRow.Visibility = TagOf(MemMode) == "custom" ? Visibility.Visible : Visibility.Collapsed;
            _inst.SaveSettings();
            // Rebuilt after saving so the overview text reflects the new settings.
            InfoText.Text = BuildInfo();
        }

        void MemSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire during InitializeComponent before MemText exists.
            if (MemText == null) return;
            // For example, 6144 shows "6 GB" and 3000 shows "2.93 GB".
            MemText.Text = string.Format("{0:0.##} GB", MemSlider.Value / 1024.0);
            // The label updates even while loading. Only the save is skipped.
            if (_loading) return;
            // The slider value is truncated to whole MiB.
            _inst.SetSetting("memoryMb", (int)MemSlider.Value);
        }

        void Text_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            var s = _inst.Settings;
            s.Set("title", TitleBox.Text.Trim());
            s.Set("server", ServerBox.Text.Trim());
            // A blank version type is stored as null. The other text fields are stored trimmed,
            // even when empty.
            s.Set("versionType", string.IsNullOrWhiteSpace(VersionTypeBox.Text) ? null : VersionTypeBox.Text.Trim());
            s.Set("jvmArgs", JvmBox.Text.Trim());
            s.Set("gameArgs", GameArgsBox.Text.Trim());
            _inst.SaveSettings();
        }

        void BrowseJava_Click(object sender, RoutedEventArgs e)
        {
            // The filter accepts either javaw.exe or java.exe.
            var path = Pickers.PickFile("选择 javaw.exe", "javaw.exe|javaw.exe;java.exe");
            if (path == null) return;
            // Inspect returns null for an unusable file. The stored path is the inspected
            // JavawPath, which need not be the file picked.
            var j = JavaManager.Inspect(path);
            if (j == null) { Dialogs.Toast("这不是一个可用的 Java", MainWindow.ToastKind.Error); return; }
            JavaManager.AddManual(j.JavawPath);
            _inst.SetSetting("java", j.JavawPath);
            // Rebuilds the box with the new path selected under _loading, so the value already
            // saved is not written again.
            _loading = true;
            LoadJavaBox(j.JavawPath);
            _loading = false;
        }

        // ====== Mod 管理 ======
        async Task LoadModsAsync()
        {
            // The folder is read before the await, so the scan uses this instance's folder.
            var dir = _inst.ModsDir;
            ModStats.Text = "读取中…";
            List<LocalMod> mods;
            // Scans on the thread pool. On failure the error goes into the stats text, and the
            // previous _mods and list stay as they were.
            try { mods = await Task.Run(() => LocalMods.Scan(dir)); }
            catch (Exception ex) { ModStats.Text = "读取 Mod 失败：" + ex.Message; return; }
            _mods = mods;
            ApplyModFilter();
        }

        void ApplyModFilter()
        {
            var q = ModSearch.Text.Trim();
            // An empty query shows the whole list. Otherwise it keeps mods whose name, file name
            // or mod id contains the query, ignoring case, with nulls treated as empty.
            var show = string.IsNullOrEmpty(q) ? _mods : _mods.Where(m =>
                (m.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (m.FileName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (m.ModId ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            ModList.ItemsSource = show;
            // Counts come from the full _mods list, so the stats do not change while searching.
            int enabled = _mods.Count(m => m.Enabled), upd = _mods.Count(m => m.HasUpdate);
            ModStats.Text = _mods.Count == 0 ? "还没有 Mod，点右上角下载，或把 .jar 拖进下面"
                : string.Format("共 {0} 个，已启用 {1} 个", _mods.Count, enabled) + (upd > 0 ? string.Format("，{0} 个可更新", upd) : "");
            // The update-all button appears only when at least one mod has an update.
            UpdateAllBtn.Visibility = upd > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void ModSearch_TextChanged(object sender, TextChangedEventArgs e) { ApplyModFilter(); }

        void OpenMods_Click(object sender, RoutedEventArgs e) { Util.OpenFolder(_inst.ModsDir); }

        void DownloadMods_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current.GoTab("download");
            MainWindow.Current.DownloadPage.OpenContent(ContentType.Mod, _inst);
        }

        async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdatesBtn.IsEnabled = false;
            CheckUpdatesBtn.Content = "检查中…";
            try
            {
                // Passes the primary loader's slug and the game version to the check. The filter
                // and count below then reread HasUpdate from _mods.
                var slug = LoaderInfo.Slug(_inst.PrimaryLoader);
                await LocalMods.CheckUpdatesAsync(_mods, _inst.McVersion, slug, System.Threading.CancellationToken.None);
                ApplyModFilter();
                int n = _mods.Count(m => m.HasUpdate);
                Dialogs.Toast(n == 0 ? "所有 Mod 都是最新的（只能检查 Modrinth 上有的 Mod）" : string.Format("{0} 个 Mod 可以更新", n), MainWindow.ToastKind.Ok);
            }
            catch (Exception ex) { await Dialogs.Alert("检查更新失败", ex.Message); }
            finally { CheckUpdatesBtn.IsEnabled = true; CheckUpdatesBtn.Content = "检查更新"; }
        }

        void UpdateAll_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot taken before the task starts, so later rescans do not change what the
            // loop iterates.
            var list = _mods.Where(m => m.HasUpdate).ToList();
            TaskManager.Start(string.Format("更新 {0} 个 Mod", list.Count), async t =>
            {
                for (int i = 0; i < list.Count; i++)
                {
                    // Reports progress before each mod. With 3 mods it reports 0, 0.33 and 0.67,
                    // labelled 1/3 to 3/3.
                    t.Report((double)i / list.Count, string.Format("更新 {0}（{1}/{2}）", list[i].Name, i + 1, list.Count));
                    await LocalMods.UpdateAsync(list[i], t);
                }
                // The rescan is sent to the UI thread because it updates controls.
                TaskManager.OnUi(() => LoadModsAsync());
            });
            MainWindow.Current.ToggleTasks(true);
        }

        void UpdateMod_Click(object sender, RoutedEventArgs e)
        {
            // The mod comes from the DataContext of the clicked row's button.
            var m = (sender as FrameworkElement)?.DataContext as LocalMod;
            if (m == null) return;
            TaskManager.Start("更新 " + m.Name, async t =>
            {
                await LocalMods.UpdateAsync(m, t);
                TaskManager.OnUi(() => LoadModsAsync());
            });
        }

        void ToggleMod_Click(object sender, RoutedEventArgs e)
        {
            var m = (sender as FrameworkElement)?.DataContext as LocalMod;
            if (m == null) return;
            // On failure a toast is shown, and the list is still refreshed.
            try { LocalMods.SetEnabled(m, !m.Enabled); }
            catch (Exception ex) { Dialogs.Toast("操作失败：" + ex.Message, MainWindow.ToastKind.Error); }
            ApplyModFilter();
            // Forces the rows to redraw, because the mod objects changed in place and
            // ApplyModFilter may reassign the same list instance.
            ModList.Items.Refresh();
        }

        async void DeleteMod_Click(object sender, RoutedEventArgs e)
        {
            var m = (sender as FrameworkElement)?.DataContext as LocalMod;
            if (m == null) return;
            if (!await Dialogs.Confirm("删除 Mod", "把 " + m.Name + "（" + m.FileName + "）放进回收站？", "删除", "取消", true)) return;
            // Removed from _mods only after the delete succeeds, which updates the view without a
            // rescan.
            try { LocalMods.Delete(m); _mods.Remove(m); ApplyModFilter(); }
            catch (Exception ex) { await Dialogs.Alert("删除失败", ex.Message); }
        }

        void ModList_Drop(object sender, DragEventArgs e)
        {
            // Drops that carry no file list give null and are ignored.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;
            Directory.CreateDirectory(_inst.ModsDir);
            int n = 0;
            // Only .jar files are copied, overwriting same-named files. Files that fail to copy
            // are skipped and not counted.
            foreach (var f in files.Where(x => x.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
            {
                try { File.Copy(f, Path.Combine(_inst.ModsDir, Path.GetFileName(f)), true); n++; }
                catch { }
            }
            Dialogs.Toast(string.Format("已添加 {0} 个 Mod", n), MainWindow.ToastKind.Ok);
            LoadModsAsync();
        }

        // ====== 资源包 / 光影 / 存档 / 截图 ======
        string _filesDir;
        /// <summary>
        /// Together with _filesDir, records which folder and content type the shared files panel
        /// shows, for the open, download and drop handlers.
        /// </summary>
        ContentType _filesType;

        void LoadFiles(string dir, ContentType type, string hint)
        {
            _filesDir = dir; _filesType = type;
            FilesHint.Text = hint;
            // The download button is hidden for saves and screenshots.
            FilesDownload.Visibility = TabSaves.IsChecked == true || TabShots.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
            var list = new List<FileEntry>();
            try
            {
                if (Directory.Exists(dir))
                {
                    // Folders show a label and their modified time; files show size and modified
                    // time. An error is logged, and whatever was listed so far is kept.
                    foreach (var d in Directory.GetDirectories(dir))
                        list.Add(new FileEntry { Path = d, Name = Path.GetFileName(d), Info = "文件夹 · " + Directory.GetLastWriteTime(d).ToString("yyyy-MM-dd HH:mm") });
                    foreach (var f in Directory.GetFiles(dir))
                    {
                        var fi = new FileInfo(f);
                        list.Add(new FileEntry { Path = f, Name = fi.Name, Info = Util.FormatSize(fi.Length) + " · " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm") });
                    }
                }
            }
            catch (Exception ex) { Log.Warn("读取文件夹失败：" + ex.Message); }
            // Folders and files together are sorted newest first.
            FileList.ItemsSource = list.OrderByDescending(x => File.GetLastWriteTime(x.Path)).ToList();
        }

        void OpenFiles_Click(object sender, RoutedEventArgs e) { Util.OpenFolder(_filesDir); }

        void FilesDownload_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current.GoTab("download");
            MainWindow.Current.DownloadPage.OpenContent(_filesType, _inst);
        }

        async void DeleteFile_Click(object sender, RoutedEventArgs e)
        {
            var f = (sender as FrameworkElement)?.DataContext as FileEntry;
            if (f == null) return;
            if (!await Dialogs.Confirm("删除", "把 " + f.Name + " 放进回收站？", "删除", "取消", true)) return;
            try { RecycleBin.Delete(f.Path); }
            catch (Exception ex) { await Dialogs.Alert("删除失败", ex.Message); }
            // Re-runs Tab_Checked with whichever file tab is checked to reload the listing. This
            // happens whether or not the delete succeeded.
            Tab_Checked(TabResource.IsChecked == true ? TabResource : TabShader.IsChecked == true ? TabShader : TabSaves.IsChecked == true ? TabSaves : TabShots, null);
        }

        void FileList_Drop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // _filesDir stays null until a file tab has been opened.
            if (files == null || _filesDir == null) return;
            Directory.CreateDirectory(_filesDir);
            string failed = null;
            foreach (var f in files)
            {
                try
                {
                    // Both files and whole folders are copied, overwriting existing ones. Only the
                    // last failure is reported.
                    if (File.Exists(f)) File.Copy(f, Path.Combine(_filesDir, Path.GetFileName(f)), true);
                    else if (Directory.Exists(f)) Util.CopyDir(f, Path.Combine(_filesDir, Path.GetFileName(f)), true);
                }
                catch (Exception ex) { failed = Path.GetFileName(f) + "：" + ex.Message; }
            }
            if (failed != null) Dialogs.Toast("没能添加 " + failed, MainWindow.ToastKind.Error);
            // Reloads the same folder, keeping the current hint.
            LoadFiles(_filesDir, _filesType, FilesHint.Text);
        }

        // ====== 整合包导出 ======
        void Export_Click(object sender, RoutedEventArgs e)
        {
            // Uses the pack name box, or the instance id when it is blank. Only the file name is
            // sanitized; the pack name is passed on as typed.
            var name = string.IsNullOrWhiteSpace(PackName.Text) ? _inst.Id : PackName.Text.Trim();
            var path = Pickers.SaveFile("导出整合包", "Modrinth 整合包 (*.mrpack)|*.mrpack", Util.SafeFileName(name) + ".mrpack");
            if (path == null) return;
            var inst = _inst;
            // The version, name and saves option are read on the UI thread before the task starts.
            var ver = PackVersion.Text.Trim();
            var saves = PackSaves.IsChecked == true;
            TaskManager.Start("导出整合包 " + name, t => ModpackExporter.ExportMrpackAsync(inst, path, name, ver, saves, t));
            MainWindow.Current.ToggleTasks(true);
        }
    }
}
