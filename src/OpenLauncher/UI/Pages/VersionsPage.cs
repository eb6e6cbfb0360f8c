/*
 * Shows game folders and their instances on a page where the user picks, launches, configures or
 * imports versions. OnShown fills the folder selector from Settings, and each folder change or
 * refresh reloads the instance list off the UI thread, keeping only the newest load's result. The
 * search box filters the loaded list in memory. Adding, renaming or removing a folder edits the
 * list read from Settings.GameFolders, writes it back and reloads through LoadFolders.
 * InstanceItem wraps an Instance with display text and a loader-coloured badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages;

public class InstanceItem
{
    public Instance Instance { get; set; }
    public string Id => Instance.Id;
    public string Desc { get; set; }
    public System.Windows.Media.Brush Badge { get; set; }
    public string BadgeText { get; set; }

    /// <summary>
    /// Invalid instances get a fixed warning badge whatever their loader. The brush is frozen so it
    /// can be built on the background thread in LoadVersionsAsync and then used by the UI.
    /// </summary>
    public static InstanceItem From(Instance i)
    {
        string color; string text;
        if (!i.IsValid)
        {
            color = "#E5484D"; text = "!";
        }
        else
        {
            (color, text) = BadgeFor(i.PrimaryLoader);
        }
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return new InstanceItem { Instance = i, Desc = i.Description, Badge = brush, BadgeText = text };
    }

    /// <summary>
    /// Any loader type not listed here falls through to the default badge.
    /// </summary>
    public static (string color, string text) BadgeFor(LoaderType t) => t switch
    {
        LoaderType.Forge     => ("#3D4A5C", "Fo"),
        LoaderType.NeoForge  => ("#D7742F", "Ne"),
        LoaderType.Fabric    => ("#B89A6B", "Fa"),
        LoaderType.Quilt     => ("#8B5CF6", "Q"),
        LoaderType.OptiFine  => ("#C0392B", "Op"),
        LoaderType.LiteLoader=> ("#2C82C9", "Li"),
        _                    => ("#4CAF50", "MC"),
    };
}

/// <summary>
/// 版本管理 —— 选择、启动、设置一个游戏实例。
/// </summary>
public partial class VersionsPage : UserControl, IPage
{
    /// <summary>
    /// Unfiltered result of the latest load; ApplyFilter derives the visible list from it.
    /// </summary>
    private List<InstanceItem> _all = new();
    /// <summary>
    /// Set while LoadFolders rebinds the folder list, so the SelectionChanged events this raises
    /// neither save a folder nor start a second load.
    /// </summary>
    private bool _loading;
    private int _loadGen;       // 每次加载加一：晚到的旧结果不覆盖新的

    public VersionsPage()
    {
        InitializeComponent();
    }

    public void OnShown() => LoadFolders();

    private void LoadFolders()
    {
        _loading = true;
        var folders = Settings.GameFolders;
        Folders.ItemsSource = folders;
        // The saved folder is matched ignoring case; if none matches, the first folder is used.
        Folders.SelectedItem = folders.FirstOrDefault(f =>
                                   string.Equals(f.Path, Settings.SelectedGameFolder, StringComparison.OrdinalIgnoreCase))
                               ?? folders[0];
        _loading = false;
        // The load is started without awaiting, so the page stays responsive.
        _ = LoadVersionsAsync();
    }

    private async Task LoadVersionsAsync()
    {
        var repo = GameRepo.Current;
        // gen holds this load's number. If another load starts before this one finishes, the check
        // after the await discards this result. For example, after a refresh (gen 3) and then a
        // folder switch (gen 4), only gen 4's list is shown, whichever load finishes first.
        int gen = ++_loadGen;
        // Valid instances sort first, then by newest directory write time. repo was taken before
        // Task.Run, so the list comes from the folder that was current when this call was made.
        var all = await Task.Run(() =>
            repo.ListInstances()
                .Select(InstanceItem.From)
                .OrderByDescending(i => i.Instance.IsValid)
                .ThenByDescending(i => SafeTime(i.Instance.Dir))
                .ToList());
        if (gen != _loadGen) return;
        _all = all;
        ApplyFilter();

        var sel = Settings.SelectedVersion;
        // Restores the saved selection; if the saved id is not in this folder, nothing is
        // selected.
        Versions.SelectedItem = _all.FirstOrDefault(i => i.Id == sel);
    }

    /// <summary>
    /// An unreadable directory returns the minimum date, so it sorts last.
    /// </summary>
    private static DateTime SafeTime(string d)
    {
        try { return System.IO.Directory.GetLastWriteTime(d); }
        catch { return DateTime.MinValue; }
    }

    private void ApplyFilter()
    {
        var q = Search.Text.Trim();
        var list = string.IsNullOrEmpty(q)
            ? _all
            : _all.Where(i => i.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                              || i.Desc.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        Versions.ItemsSource = list;
        // The placeholder depends on the whole list, not the filtered one, so a search with no
        // hits shows an empty list without it.
        Empty.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadVersionsAsync();

    private void Back_Click(object sender, RoutedEventArgs e) => MainWindow.Current.Back();

    private void GoDownload_Click(object sender, RoutedEventArgs e) =>
        MainWindow.Current.GoTab("download");

    // ---- 游戏目录 ----

    private void Folders_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while LoadFolders rebinds the list, and any selection that is not
        // a GameFolder.
        if (_loading || Folders.SelectedItem is not GameFolder f) return;
        Settings.SelectedGameFolder = f.Path;
        _ = LoadVersionsAsync();
    }

    // ---- 版本操作 ----

    private void Select(InstanceItem item)
    {
        if (item == null) return;
        Settings.SelectedVersion = item.Id;
        // The choice is saved first so the launch page reads the new version when it refreshes.
        MainWindow.Current.LaunchPage.RefreshVersion();
    }

    private void Versions_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Versions.SelectedItem is InstanceItem item) { Select(item); MainWindow.Current.Back(); }
    }

    private static InstanceItem ItemOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as InstanceItem;

    private void LaunchItem_Click(object sender, RoutedEventArgs e)
    {
        var item = ItemOf(sender);
        Select(item);
        MainWindow.Current.Back();
        // Selection and navigation happen before the launch starts, and the launch task is not
        // awaited.
        _ = MainWindow.Current.LaunchPage.LaunchAsync(item.Instance);
    }

    private void SettingsItem_Click(object sender, RoutedEventArgs e)
    {
        var item = ItemOf(sender);
        Select(item);
        MainWindow.Current.Push(new InstancePage(item.Instance));
    }

    private void FolderItem_Click(object sender, RoutedEventArgs e) =>
        Util.OpenFolder(ItemOf(sender).Instance.Dir);

    private async void ImportPack_Click(object sender, RoutedEventArgs e)
    {
        var file = Pickers.PickFile("选择整合包", "整合包 (*.mrpack;*.zip)|*.mrpack;*.zip|所有文件|*.*");
        if (file == null) return;
        await ImportPackAsync(file);
    }

    /// <summary>打开导入对话框，把整合包装进当前目录。</summary>
    public static async Task ImportPackAsync(string file)
    {
        // A null answer means the dialog was cancelled. A blank answer means the pack's own name
        // should be used, and it is passed to the importer as null.
        var name = await Dialogs.Prompt("导入整合包", "给这个整合包起个版本名（留空用整合包自己的名字）");
        if (name == null) return;
        // The repository is taken before the background task starts, so the import goes into the
        // folder that was current when the dialog closed.
        var repo = GameRepo.Current;
        TaskManager.Start($"导入整合包 {System.IO.Path.GetFileName(file)}", async t =>
        {
            // The id returned by the importer becomes the selected version. The launch page is
            // refreshed through OnUi because this code runs inside the task.
            Settings.SelectedVersion = await OpenLauncher.Content.ModpackImporter.ImportAsync(repo, file,
                string.IsNullOrWhiteSpace(name) ? null : name, t);
            TaskManager.OnUi(() => MainWindow.Current.LaunchPage.RefreshVersion());
        });
        // Opens the task panel so the import's progress is visible.
        MainWindow.Current.ToggleTasks(true);
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dir = Pickers.PickFolder("选择一个 .minecraft 文件夹");
        if (dir == null) return;
        // 如果选的是盘符或上层目录，往下找一级 .minecraft
        if (!System.IO.Directory.Exists(System.IO.Path.Combine(dir, "versions"))
            && System.IO.Directory.Exists(System.IO.Path.Combine(dir, ".minecraft")))
            dir = System.IO.Path.Combine(dir, ".minecraft");
        // The display name is the parent folder's name; for example C:\Games\.minecraft gives
        // Games. The fallback applies when there is no parent, as for a drive root.
        AddFolder(dir, System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(dir)) ?? "游戏目录");
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        var sel = Pickers.PickFolder("选择新游戏目录的位置（会在里面创建 .minecraft）");
        if (sel == null) return;
        var dir = System.IO.Path.Combine(sel, ".minecraft");
        // CreateDirectory does nothing if the folder already exists, so a location that already
        // has .minecraft reuses it.
        System.IO.Directory.CreateDirectory(dir);
        AddFolder(dir, "新游戏目录");
    }

    /// <summary>
    /// Paths are compared ignoring case so the same folder is not added twice; either way it
    /// becomes the selected folder and the page reloads.
    /// </summary>
    private void AddFolder(string path, string name)
    {
        var list = Settings.GameFolders;
        if (!list.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
            list.Add(new GameFolder { Name = name, Path = path });
        Settings.GameFolders = list;
        Settings.SelectedGameFolder = path;
        LoadFolders();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Folders.SelectedItem is GameFolder f) Util.OpenFolder(f.Path);
    }

    private async void RenameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Folders.SelectedItem is not GameFolder f) return;
        var name = await Dialogs.Prompt("重命名", "显示名称", f.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        var list = Settings.GameFolders;
        // Every entry with the same path, ignoring case, is renamed; a cancelled or blank prompt
        // returned earlier and left names unchanged.
        foreach (var x in list)
            if (string.Equals(x.Path, f.Path, StringComparison.OrdinalIgnoreCase)) x.Name = name;
        Settings.GameFolders = list;
        LoadFolders();
    }

    private void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Folders.SelectedItem is not GameFolder f) return;
        var list = Settings.GameFolders.Where(x => !string.Equals(x.Path, f.Path, StringComparison.OrdinalIgnoreCase)).ToList();
        // Removal is refused when it would leave no folder, which keeps the folders[0] fallback in
        // LoadFolders usable.
        if (list.Count == 0) { Dialogs.Toast("至少要保留一个游戏目录", MainWindow.ToastKind.Info); return; }
        Settings.GameFolders = list;
        // After a removal the first remaining folder becomes the selection.
        Settings.SelectedGameFolder = list[0].Path;
        LoadFolders();
    }
}
