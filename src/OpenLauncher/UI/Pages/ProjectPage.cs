/*
 * Shows one content project's details and its downloadable files, and starts installing the file
 * the user picks. The constructor fills the header and turns an empty version or loader into null.
 * OnShown runs the icon and file-list load once, and LoadFilesAsync stores the full list in
 * _files. Apply filters _files into FileRow items and runs again whenever the match checkbox is
 * clicked. Download_Click installs a modpack as a new version, or downloads other content into the
 * target instance in a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    /// <summary>
    /// View model for one row in the file list; every property reads File, so File must be set
    /// before the row is bound.
    /// </summary>
    public class FileRow
    {
        public ContentFile File { get; set; }
        /// <summary>
        /// Falls back to FileName when DisplayName is null or empty.
        /// </summary>
        public string DisplayName => !string.IsNullOrEmpty(File.DisplayName) ? File.DisplayName : File.FileName;
        public string ReleaseTypeText => File.ReleaseTypeText;
        public DateTime Published => File.Published;
        public string GameVersionsText
        {
            get
            {
                var v = File.GameVersions ?? new List<string>();
                if (v.Count == 0) return "未标注版本";
                // More than four versions collapse to first, last and count, e.g. seven entries
                // show the first, the last and 7; it uses list order and does not sort.
                if (v.Count > 4) return $"{v.First()} ~ {v.Last()}（{v.Count} 个版本）";
                return string.Join(", ", v);
            }
        }
        /// <summary>
        /// A file that lists no loaders is shown as universal.
        /// </summary>
        public string LoadersText => File.Loaders == null || File.Loaders.Count == 0 ? "通用" : string.Join(" / ", File.Loaders);
        /// <summary>
        /// A size of zero or less shows as empty text.
        /// </summary>
        public string SizeText => File.Size > 0 ? Util.FormatSize(File.Size) : "";
    }

    public partial class ProjectPage : UserControl, IPage
    {
        readonly ContentProject _project;
        readonly ContentType _type;
        readonly Instance _target;
        /// <summary>
        /// Null means no filter value; the checkbox is hidden when both are null.
        /// </summary>
        readonly string _mc, _loader;
        List<ContentFile> _files;
        /// <summary>
        /// Makes OnShown load only on the first display of the page.
        /// </summary>
        bool _loaded;

        public ProjectPage(ContentProject p, ContentType type, Instance target, string mc, string loader)
        {
            InitializeComponent();
            _project = p;
            _type = type;
            _target = target;
            _mc = string.IsNullOrEmpty(mc) ? null : mc;
            _loader = string.IsNullOrEmpty(loader) ? null : loader;

            PTitle.Text = p.Title;
            PMeta.Text = $"{p.Author} · {p.SourceText} · 下载 {p.DownloadsText} · 更新于 {p.Updated:yyyy-MM-dd}" + (p.Categories?.Count > 0 ? " · " + string.Join(" ", p.Categories.Take(6)) : "");
            PDesc.Text = p.Description;
            TargetInfo.Text = type == ContentType.Modpack ? "整合包会安装成一个新版本" : (target != null ? "安装到 " + target.Id : "未选择目标版本");
            OnlyMatch.Visibility = _mc == null && _loader == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public async void OnShown()
        {
            if (_loaded) return;
            _loaded = true;
            // A null icon URL is passed on as an empty string.
            Icon.Source = await RemoteImage.LoadAsync(_project.IconUrl ?? "", 128);
            await LoadFilesAsync();
        }

        async System.Threading.Tasks.Task LoadFilesAsync()
        {
            StatusPanel.Visibility = Visibility.Visible;
            StatusText.Text = "加载文件列表…";
            StatusBar.Visibility = Visibility.Visible;
            try
            {
                var provider = ContentService.Get(_project.Source);
                // Version and loader are passed as null so the full list comes back and Apply
                // filters it locally; Task.Run keeps the provider's synchronous part off the UI
                // thread.
                _files = await System.Threading.Tasks.Task.Run(() => provider.GetFilesAsync(_project.Id, null, null, System.Threading.CancellationToken.None));
                Apply();
            }
            catch (Exception ex)
            {
                // On failure _files is left unchanged, so Apply does nothing on later checkbox
                // clicks until a load succeeds.
                StatusText.Text = "加载失败：" + ex.Message;
                StatusBar.Visibility = Visibility.Collapsed;
            }
        }

        void Apply()
        {
            if (_files == null) return;
            IEnumerable<ContentFile> list = _files;
            // Filters apply only while the checkbox is both checked and visible.
            if (OnlyMatch.IsChecked == true && OnlyMatch.Visibility == Visibility.Visible)
            {
                // Files that list no game versions count as matching; otherwise the version must
                // match exactly.
                if (_mc != null) list = list.Where(f => f.GameVersions == null || f.GameVersions.Count == 0 || f.GameVersions.Contains(_mc));
                // The loader filter applies only to mods and modpacks, and it ignores case.
                if (_loader != null && (_type == ContentType.Mod || _type == ContentType.Modpack))
                    list = list.Where(f => f.Loaders == null || f.Loaders.Count == 0 || f.Loaders.Any(l => string.Equals(l, _loader, StringComparison.OrdinalIgnoreCase)));
            }
            var rows = list.Select(f => new FileRow { File = f }).ToList();
            Files.ItemsSource = rows;
            FilesTitle.Text = $"选择要下载的文件（{rows.Count}）";
            if (rows.Count == 0)
            {
                StatusPanel.Visibility = Visibility.Visible;
                StatusBar.Visibility = Visibility.Collapsed;
                // Tells apart a project with no files from one whose files were all filtered out.
                StatusText.Text = _files.Count == 0 ? "这个项目没有可下载的文件" : $"没有适配 {_mc} {_loader} 的文件，关掉右上角的筛选看看全部文件";
            }
            else StatusPanel.Visibility = Visibility.Collapsed;
        }

        void OnlyMatch_Click(object sender, RoutedEventArgs e) => Apply();
        void Back_Click(object sender, RoutedEventArgs e) => MainWindow.Current.Back();
        void Web_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrEmpty(_project.WebUrl)) Util.OpenUrl(_project.WebUrl); }

        async void Download_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the FileRow of its list item.
            var row = (sender as FrameworkElement)?.DataContext as FileRow;
            if (row == null) return;
            var file = row.File;

            if (_type == ContentType.Modpack)
            {
                string name = await Dialogs.Prompt("安装整合包", "版本名", Util.SafeFileName(_project.Title), "");
                if (string.IsNullOrWhiteSpace(name)) return;
                var repo = GameRepo.Current;
                TaskManager.Start("安装整合包 " + _project.Title, async t =>
                {
                    // Selects the newly installed version, then refreshes the launch page on the
                    // UI thread.
                    Settings.SelectedVersion = await ModpackImporter.InstallFromFileAsync(repo, file, name, t);
                    TaskManager.OnUi(() => MainWindow.Current.LaunchPage.RefreshVersion());
                });
                MainWindow.Current.ToggleTasks(true);
                return;
            }
            // Every type other than modpack needs a target instance.
            if (_target == null) { await Dialogs.Alert("没有目标版本", "先在上一页的“安装到”里选一个版本（没有的话先去装一个）。"); return; }

            string dir;
            if (_type == ContentType.DataPack)
            {
                // Save names are the folder names under SavesDir; the index Choose returns points
                // into this list, and a negative index means the user cancelled.
                var saves = System.IO.Directory.Exists(_target.SavesDir) ? System.IO.Directory.GetDirectories(_target.SavesDir).Select(System.IO.Path.GetFileName).ToList() : new List<string>();
                if (saves.Count == 0) { await Dialogs.Alert("没有存档", "数据包要装进某个存档里。先进游戏创建一个世界吧。"); return; }
                int i = await Dialogs.Choose("装到哪个存档", "数据包只对选中的世界生效：", saves);
                if (i < 0) return;
                dir = System.IO.Path.Combine(_target.SavesDir, saves[i], "datapacks");
            }
            else dir = ContentService.TargetDir(_target, _type);

            // Warns only when the mod lists loaders and the instance has one; the user can still
            // go ahead.
            if (_type == ContentType.Mod && file.Loaders != null && file.Loaders.Count > 0 && _target.PrimaryLoader != LoaderType.None)
            {
                string slug = LoaderInfo.Slug(_target.PrimaryLoader);
                if (!file.Loaders.Any(l => string.Equals(l, slug, StringComparison.OrdinalIgnoreCase)))
                    if (!await Dialogs.Confirm("加载器不匹配", $"这个文件是给 {string.Join("/", file.Loaders)} 的，而 {_target.Id} 用的是 {LoaderInfo.Name(_target.PrimaryLoader)}，装了大概率不能用。仍然下载？", "确定", "取消", false)) return;
            }

            // Copies the values before starting the task so the lambda does not read page state.
            string mc = _target.McVersion, loader = LoaderInfo.Slug(_target.PrimaryLoader);
            bool deps = _type == ContentType.Mod;
            string title = _project.Title;
            TaskManager.Start("下载 " + title, async t =>
            {
                // The target folder, such as a save's datapacks folder, may not exist yet.
                System.IO.Directory.CreateDirectory(dir);
                var installed = await ContentService.InstallAsync(file, dir, deps, mc, loader, t);
                // More than one installed file means dependencies were installed too.
                if (installed != null && installed.Count > 1) t.Detail = $"已安装 {installed.Count} 个文件（含前置）";
            });
            Dialogs.Toast("开始下载 " + title + (deps ? "（会自动补齐前置 Mod）" : ""), MainWindow.ToastKind.Info);
        }
    }
}
