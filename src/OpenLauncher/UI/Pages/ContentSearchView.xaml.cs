/*
 * Drives a content search page. The constructor fixes the content type and primes the filter
 * controls. The first OnShown fills the game-version and instance lists and runs the first search,
 * and every later filter change funnels into SearchAsync. A _suppress flag keeps selection changes
 * made in code from starting searches while controls are being filled. Results arrive 20 at a time
 * into an observable collection bound to the list: a reset replaces them, and scrolling near the
 * bottom appends. Each search cancels the previous token, so stale responses are dropped.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    /// <summary>资源搜索页 —— 模组 / 整合包 / 资源包 / 光影包 / 数据包。</summary>
    public partial class ContentSearchView : UserControl, IPage
    {
        readonly ContentType _type;
        readonly ObservableCollection<ContentProject> _items = new();
        CancellationTokenSource _cts;
        /// <summary>
        /// Number of results received so far, sent as the next page's offset.
        /// </summary>
        int _offset;
        /// <summary>
        /// Server-reported total, used to stop paging once every result is loaded.
        /// </summary>
        int _total;
        /// <summary>
        /// Blocks overlapping append loads; it does not block a reset search.
        /// </summary>
        bool _busy;
        bool _init;
        /// <summary>
        /// While true, Source_Checked and the filter and target handlers ignore events, so filling
        /// controls in code triggers no search.
        /// </summary>
        bool _suppress;
        Instance _target;

        public ContentSearchView(ContentType type)
        { InitializeComponent();
          _type = type;
          Header.Text = type switch { ContentType.Modpack => "整合包", ContentType.ResourcePack => "资源包",
                                      ContentType.Shader => "光影包", ContentType.DataPack => "数据包", _ => "Mod" };
          Results.ItemsSource = _items;
          LoaderPanel.Visibility = (type == ContentType.Mod || type == ContentType.Modpack)
              ? Visibility.Visible : Visibility.Collapsed;
          // 整合包有自己的版本/加载器体系，不按实例过滤
          TargetPanel.Visibility = type == ContentType.Modpack ? Visibility.Collapsed : Visibility.Visible;
          // Setting SelectedIndex and IsChecked raises the change handlers, and Source_Checked
          // would otherwise save the preference and search before the page is shown.
          _suppress = true;
          Sort.SelectedIndex = 0; Loader.SelectedIndex = 0;
          (Settings.PreferredContentSource == "curseforge" ? SrcCurse : SrcModrinth).IsChecked = true;
          _suppress = false; }

        /// <summary>
        /// Anything other than CurseForge being checked counts as Modrinth.
        /// </summary>
        ContentSource Source => SrcCurse.IsChecked == true ? ContentSource.CurseForge : ContentSource.Modrinth;

        /// <summary>从实例详情上下文打开 —— 过滤项跟随该实例。</summary>
        public void SetTarget(Instance inst) { _target = inst; if (_init) ApplyTargetDefaults(); }

        /// <summary>
        /// Only the first show builds the filters and searches; later shows just rebuild the
        /// instance list.
        /// </summary>
        public async void OnShown()
        { if (_init) { RefreshTargets(); return; }
          _init = true;
          _suppress = true;
          // The empty tag means no version filter, because SearchAsync turns an empty version into
          // null.
          GameVersion.Items.Add(new ComboBoxItem { Content = "全部", Tag = "" });
          GameVersion.SelectedIndex = 0;
          RefreshTargets();
          ApplyTargetDefaults();
          // Suppression is lifted before the download, so filter changes made while versions load
          // still start searches.
          _suppress = false;
          try
          { var vers = await Task.Run(() => VersionList.GetMinecraftAsync());
            _suppress = true;
            // Remembers the selection that ApplyTargetDefaults may have made, so adding the
            // release list does not lose it.
            var keep = TagOf(GameVersion);
            foreach (var v in vers.Where(v => v.Type == "release"))
                GameVersion.Items.Add(new ComboBoxItem { Content = v.Id, Tag = v.Id });
            SelectTag(GameVersion, keep);
            _suppress = false; }
          catch { _suppress = false; }
          SearchAsync(true); }

        void RefreshTargets()
        { var keep = _target?.Id ?? (Target.SelectedItem as ComboBoxItem)?.Tag as string ?? Settings.SelectedVersion;
          // The caller's flag is saved and restored, because this method runs both inside and
          // outside suppressed sections.
          bool s = _suppress; _suppress = true;
          Target.Items.Clear();
          foreach (var inst in GameRepo.Current.ListInstances().Where(i => i.IsValid))
              Target.Items.Add(new ComboBoxItem { Content = inst.Id, Tag = inst.Id, DataContext = inst,
                                                  ToolTip = inst.Description });
          Target.SelectedItem = Target.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == keep)
                                ?? (Target.Items.Count > 0 ? Target.Items[0] : null);
          // The target is re-derived from the selection, so it may change to another instance or
          // become null if none are valid.
          _target = (Target.SelectedItem as ComboBoxItem)?.DataContext as Instance;
          _suppress = s; }

        void ApplyTargetDefaults()
        { if (_target == null || _type == ContentType.Modpack) return;
          bool s = _suppress; _suppress = true;
          var mc = _target.McVersion;
          // A version missing from the release list is inserted at index 1, right after the "all"
          // entry.
          if (!GameVersion.Items.Cast<ComboBoxItem>().Any(i => (string)i.Tag == mc))
              GameVersion.Items.Insert(1, new ComboBoxItem { Content = mc, Tag = mc });
          SelectTag(GameVersion, mc);
          // A null slug becomes an empty tag, and SelectTag then falls back to the first loader
          // item.
          SelectTag(Loader, LoaderInfo.Slug(_target.PrimaryLoader) ?? "");
          Target.SelectedItem = Target.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == _target.Id) ?? Target.SelectedItem;
          _suppress = s;
          // A search starts only when the caller was not suppressing; OnShown calls this under
          // suppression and searches itself.
          if (!s) SearchAsync(true); }

        static string TagOf(ComboBox b) => (b.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        static void SelectTag(ComboBox b, string tag)
            => b.SelectedItem = b.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag) ?? b.Items[0];

        void Source_Checked(object sender, RoutedEventArgs e)
        { if (_suppress) return;
          Settings.PreferredContentSource = Source == ContentSource.CurseForge ? "curseforge" : "modrinth";
          SearchAsync(true); }

        void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (!_suppress && _init) SearchAsync(true); }

        void Target_Changed(object sender, SelectionChangedEventArgs e)
        { if (_suppress) return;
          _target = (Target.SelectedItem as ComboBoxItem)?.DataContext as Instance;
          ApplyTargetDefaults(); }

        void Query_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) SearchAsync(true); }
        void Search_Click(object sender, RoutedEventArgs e) => SearchAsync(true);

        async Task SearchAsync(bool reset)
        { if (!reset && (_busy || _items.Count >= _total)) return;
          _cts?.Cancel(); _cts = new CancellationTokenSource();
          var ct = _cts.Token;
          if (reset) { _offset = 0; _total = 0; _items.Clear(); }
          _busy = true;
          // The loading status is shown only for an empty list; appends show nothing.
          if (_items.Count == 0) ShowStatus("搜索中…", true);
          var q = new SearchQuery
          { Text = Query.Text.Trim(), Type = _type,
            GameVersion = TagOf(GameVersion), Loader = LoaderPanel.Visibility == Visibility.Visible ? TagOf(Loader) : null,
            Sort = TagOf(Sort), Offset = _offset, Limit = 20 };
          if (string.IsNullOrEmpty(q.GameVersion)) q.GameVersion = null;
          if (string.IsNullOrEmpty(q.Loader)) q.Loader = null;
          // Read on the UI thread before Task.Run, because it reads a radio button.
          var src = Source;
          try
          { var r = await Task.Run(() => ContentService.SearchAsync(src, q, ct), ct);
            // A search superseded during the await adds nothing.
            if (ct.IsCancellationRequested) return;
            foreach (var it in r.Items) _items.Add(it);
            _offset += r.Items.Count; _total = r.Total;
            if (_items.Count == 0) ShowStatus("没有找到结果，换个关键词试试"
                + (ZhNames.ContainsCjk(q.Text) ? "（中文名不在词表里时，试试英文名）" : ""), false);
            else StatusPanel.Visibility = Visibility.Collapsed; }
          catch (OperationCanceledException) {}
          catch (Exception ex)
          { if (_items.Count == 0) ShowStatus("搜索失败：" + ex.Message
                    + "\n\n可以切换到另一个来源，或在 设置 → 下载 里调整 Mod 下载源", false);
            else Dialogs.Toast("加载更多失败：" + ex.Message, MainWindow.ToastKind.Error); }
          finally { _busy = false; } }

        void ShowStatus(string text, bool loading)
        { StatusPanel.Visibility = Visibility.Visible;
          StatusText.Text = text;
          StatusBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed; }

        /// <summary>
        /// Loads more when the user is within 80 px of the bottom. With an extent of 1000, a
        /// viewport of 400 and an offset of 520, 920 ≥ 920 triggers an append.
        /// </summary>
        void Results_ScrollChanged(object sender, ScrollChangedEventArgs e)
        { if (e.VerticalOffset > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 80)
              SearchAsync(false); }

        /// <summary>
        /// Clearing the selection lets the same card be clicked again; modpacks get no target
        /// instance.
        /// </summary>
        void Results_MouseUp(object sender, MouseButtonEventArgs e)
        { if (Results.SelectedItem is ContentProject p)
          { Results.SelectedItem = null;
            MainWindow.Current.Push(new ProjectPage(p, _type,
                _type == ContentType.Modpack ? null : _target,
                TagOf(GameVersion), LoaderPanel.Visibility == Visibility.Visible ? TagOf(Loader) : null)); } }
    }
}
