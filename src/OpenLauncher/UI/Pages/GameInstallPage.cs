/*
 * Collects the install options for one Minecraft version (loader, loader version, optional
 * OptiFine, optional API mod and the version name) and queues the install as a background task.
 * Loader_Checked fetches loader versions off the UI thread under a token that is replaced on every
 * switch, so a list that arrives late for a loader no longer chosen is dropped. The install button
 * stays disabled until a usable list arrives. UpdateName rebuilds the default name from the
 * current picks until the user types in the name box. Install_Click checks the name, builds an
 * InstallRequest, hands it to TaskManager and returns to the previous page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    /// <summary>
    /// 安装游戏：选加载器 → 选版本 → 起名字 → 装。
    /// 装成一个独立的版本；Fabric 可顺带装 Fabric API。
    /// </summary>
    public partial class GameInstallPage : UserControl, IPage
    {
        private readonly McVersionEntry _mc;
        private LoaderType _loader = LoaderType.None;
        /// <summary>
        /// Token source of the loader-version fetch in flight; cancelled and replaced on each
        /// loader switch.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set once the user types a name; from then on UpdateName stops overwriting it.
        /// </summary>
        private bool _nameEdited;

        public GameInstallPage(McVersionEntry mc)
        {
            InitializeComponent();
            _mc = mc;
            Header.Text = "安装 Minecraft " + mc.Id;
            NameBox.Text = mc.Id;
            // Only changes made while the box has keyboard focus count as user edits, so text set
            // by UpdateName from code does not lock the name.
            NameBox.TextChanged += (s, e) => { if (NameBox.IsKeyboardFocused) _nameEdited = true; };
        }

        public void OnShown()
        {
            TargetText.Text = "安装到：" + Settings.SelectedGameFolder;
        }

        private void Back_Click(object sender, RoutedEventArgs e) { MainWindow.Current.Back(); }

        private async void Loader_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire during InitializeComponent, before LoaderRow exists.
            if (LoaderRow == null) return;
            _loader = sender == LFabric ? LoaderType.Fabric
                    : sender == LForge ? LoaderType.Forge
                    : sender == LNeo ? LoaderType.NeoForge
                    : sender == LQuilt ? LoaderType.Quilt
                    : LoaderType.None;

            // The API option applies only to Fabric and Quilt; OptiFine is offered only with no
            // loader or with Forge.
            WithApi.Visibility = _loader == LoaderType.Fabric || _loader == LoaderType.Quilt ? Visibility.Visible : Visibility.Collapsed;
            OptiFineRow.Visibility = _loader == LoaderType.None || _loader == LoaderType.Forge ? Visibility.Visible : Visibility.Collapsed;
            // Clearing the check keeps a hidden OptiFine choice out of the name built by
            // UpdateName.
            if (OptiFineRow.Visibility != Visibility.Visible) WithOptiFine.IsChecked = false;
            WithApi.Content = _loader == LoaderType.Quilt
                ? "同时安装 Quilted Fabric API（QFAPI）" : "同时安装 Fabric API（绝大多数 Fabric Mod 都需要它）";

            _cts?.Cancel();     // 切走了（包括切到不装加载器）：还没回来的版本列表作废
            LoaderVersions.ItemsSource = null;
            if (_loader == LoaderType.None)
            {
                LoaderRow.Visibility = Visibility.Collapsed;
                InstallButton.IsEnabled = true;
                UpdateName();
                return;
            }

            LoaderRow.Visibility = Visibility.Visible;
            LoaderLabel.Text = LoaderInfo.Name(_loader) + " 版本";
            LoaderStatus.Text = "获取中…";
            InstallButton.IsEnabled = false;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Copied so that the request and its messages stay tied to this loader even if _loader
            // changes during the await.
            var loader = _loader;
            try
            {
                var list = await Task.Run(() => VersionList.GetLoaderVersionsAsync(loader, _mc.Id, ct));
                // A switch during the await cancels this token; the result then belongs to an old
                // loader and is dropped without touching the UI.
                if (ct.IsCancellationRequested) return;
                // An empty list means the loader has no build for this version; the install button
                // stays disabled.
                if (list.Count == 0)
                {
                    LoaderStatus.Text = LoaderInfo.Name(loader) + " 还不支持 " + _mc.Id;
                    return;
                }
                LoaderStatus.Text = string.Format("共 {0} 个", list.Count);
                LoaderVersions.ItemsSource = list;
                // Prefers the recommended build, else the first; setting the selection raises
                // SelectionChanged, which calls UpdateName.
                LoaderVersions.SelectedItem = list.FirstOrDefault(v => v.Recommended) ?? list[0];
                InstallButton.IsEnabled = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { LoaderStatus.Text = "获取失败：" + ex.Message; }
        }

        private void LoaderVersions_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateName(); }

        private void UpdateName()
        {
            // Also called during initialisation, before NameBox exists.
            if (_nameEdited || NameBox == null) return;
            var lv = LoaderVersions.SelectedItem as LoaderVersionEntry;
            var name = Installer.DefaultName(_mc.Id, _loader, lv?.Version);
            if (WithOptiFine.IsChecked == true)
            {
                var opt = OptiFineVersions.SelectedItem as OptiFineEntry;
                // The OptiFine suffix is appended to the default name, e.g. a default of X with
                // entry Name Y gives "X-OptiFine_Y".
                if (opt != null) name += "-OptiFine_" + opt.Name;
            }
            NameBox.Text = name;
        }

        /// <summary>
        /// Fetched on the first check and kept for this page; a failed fetch leaves it null, so the
        /// next check retries.
        /// </summary>
        private List<OptiFineEntry> _optifine;

        private async void WithOptiFine_Click(object sender, RoutedEventArgs e)
        {
            var on = WithOptiFine.IsChecked == true;
            OptiFineVersions.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) { OptiFineStatus.Text = ""; UpdateName(); return; }

            if (_optifine == null)
            {
                OptiFineStatus.Text = "获取中…";
                try { _optifine = await Task.Run(() => OptiFine.ListAsync(_mc.Id)); }
                catch (Exception ex) { OptiFineStatus.Text = "获取失败：" + ex.Message; return; }
            }
            if (_optifine.Count == 0)
            {
                OptiFineStatus.Text = "OptiFine 没有 " + _mc.Id + " 的版本";
                OptiFineVersions.Visibility = Visibility.Collapsed;
                return;
            }
            OptiFineStatus.Text = "";
            OptiFineVersions.ItemsSource = _optifine;
            // Prefers the first non-preview build, else the first entry.
            OptiFineVersions.SelectedItem = _optifine.FirstOrDefault(x => !x.Preview) ?? _optifine[0];
            UpdateName();
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            var repo = GameRepo.Current;
            // The name is trimmed and passed through Util.SafeFileName before the empty and
            // duplicate checks.
            var name = Util.SafeFileName(NameBox.Text.Trim());
            if (string.IsNullOrEmpty(name)) { Dialogs.Toast("版本名不能为空", MainWindow.ToastKind.Info); return; }
            if (repo.HasVersion(name)) { Dialogs.Toast("已经有叫 " + name + " 的版本了，换个名字", MainWindow.ToastKind.Info); return; }

            // LoaderVersion is null when no loader is chosen, since the list was cleared; OptiFine
            // counts only when checked and its row is visible.
            var req = new InstallRequest
            {
                Repo = repo,
                McVersion = _mc.Id,
                Loader = _loader,
                LoaderVersion = (LoaderVersions.SelectedItem as LoaderVersionEntry)?.Version,
                OptiFineVersion = WithOptiFine.IsChecked == true && OptiFineRow.Visibility == Visibility.Visible
                                  ? (OptiFineVersions.SelectedItem as OptiFineEntry)?.Name : null,
                Name = name,
            };
            // Only a warning: the install still goes ahead.
            if (req.Loader == LoaderType.Forge && req.OptiFineVersion != null)
            {
                var of = OptiFineVersions.SelectedItem as OptiFineEntry;
                if (of != null && of.Forge == null)
                    Dialogs.Toast("提示：这个 OptiFine 版本没有标注兼容的 Forge 版本，可能无法一起使用", MainWindow.ToastKind.Info);
            }
            // Based on visibility, so a box left checked but hidden after a loader switch is
            // ignored.
            var api = WithApi.Visibility == Visibility.Visible && WithApi.IsChecked == true;

            TaskManager.Start("安装 " + name, async t =>
            {
                // With the API step the installer reports over 0 to 0.92, leaving 0.93 to 1.0 for
                // the API mod; without it the installer uses the whole range.
                var id = await Installer.InstallAsync(req, t, 0, api ? 0.92 : 1.0);
                if (api)
                {
                    t.Report(0.93, "安装 Fabric API…");
                    // An API failure is logged and shown on the task, but the game version still
                    // counts as installed and is selected below.
                    try { await InstallApiAsync(repo, id, req, t); }
                    catch (Exception ex) { Log.Warn("Fabric API 安装失败：" + ex.Message); t.Detail = "游戏装好了，但 Fabric API 下载失败，可以稍后在 Mod 下载里装"; }
                }
                // The new version becomes the selected one, and the launch page refresh is passed
                // through TaskManager.OnUi.
                Settings.SelectedVersion = id;
                TaskManager.OnUi(() => MainWindow.Current.LaunchPage.RefreshVersion());
            });
            // Shows the task panel and leaves the page right away; the install continues as a
            // task.
            MainWindow.Current.ToggleTasks(true);
            MainWindow.Current.Back();
        }

        /// <summary>把加载器对应的 API Mod（QFAPI / Fabric API）装进新版本的 mods。</summary>
        private static async Task InstallApiAsync(GameRepo repo, string id, InstallRequest req, LauncherTask t)
        {
            var inst = new Instance(repo, id);
            // Quilt uses the "qsl" project and all other loaders use "fabric-api".
            var slug = req.Loader == LoaderType.Quilt ? "qsl" : "fabric-api";
            var loader = LoaderInfo.Slug(req.Loader);
            var files = await ContentService.Modrinth.GetFilesAsync(slug, req.McVersion, loader, t.Token);
            // Takes the first file of type "release", else the first file; with no files nothing
            // is installed and no error is raised.
            var pick = files.FirstOrDefault(f => f.ReleaseType == "release") ?? files.FirstOrDefault();
            if (pick == null) return;
            // Creates the mods folder if the new version has none yet.
            Directory.CreateDirectory(inst.ModsDir);
            await ContentService.InstallAsync(pick, inst.ModsDir, true, req.McVersion, loader, t);
        }
    }
}
