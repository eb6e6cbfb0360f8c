/*
 * Shows the Minecraft version list with type filters and a text search, and opens an install page
 * for the chosen version. The full list is fetched on first show or on refresh and kept in _all.
 * Apply rebuilds the displayed list from _all whenever a filter or the search text changes,
 * without fetching again. _loading stops OnShown from starting a second load while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    /// <summary>下载 → 在线游戏：Mojang 的版本清单，挑版本新装一个（与加载器分开）。</summary>
    public partial class GameListView : UserControl, IPage
    {
        private List<McVersionEntry> _all;
        private bool _loading;

        public GameListView() { InitializeComponent(); }

        public void OnShown()
        {
            // Loads only when nothing is loaded yet and no load is already running.
            if (_all == null && !_loading) LoadAsync(false);
        }

        private async Task LoadAsync(bool force)
        {
            _loading = true;
            Loading.Visibility = Visibility.Visible;
            LoadingText.Text = "正在从官方获取版本列表…";
            // The old rows are cleared while the fetch runs.
            List.ItemsSource = null;
            try
            {
                _all = await Task.Run(() => VersionList.GetMinecraftAsync(force));
                Loading.Visibility = Visibility.Collapsed;
                Apply();
            }
            catch (Exception ex)
            {
                // _all is assigned only on success, and the loading panel stays up showing the
                // error; Refresh retries.
                LoadingText.Text = "获取失败：" + ex.Message + "\n检查网络，或在 设置 → 下载 里换下载源后点刷新";
            }
            finally { _loading = false; }
        }

        private void Apply()
        {
            // Filter events can fire during InitializeComponent, before List exists or before any
            // data is loaded.
            if (_all == null || List == null) return;
            IEnumerable<McVersionEntry> src = _all;
            // The type filters are exclusive and checked in this order; with none checked every
            // version is shown. The snapshot filter leaves out April Fools versions, which have
            // their own filter.
            if (FRelease.IsChecked == true) src = src.Where(v => v.Type == "release");
            else if (FSnapshot.IsChecked == true) src = src.Where(v => v.Type == "snapshot" && !v.IsAprilFools);
            else if (FOld.IsChecked == true) src = src.Where(v => v.Type == "old_beta" || v.Type == "old_alpha");
            else if (FFools.IsChecked == true) src = src.Where(v => v.IsAprilFools);
            var q = Search.Text.Trim();
            if (q.Length > 0)
                src = src.Where(v => v.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            List.ItemsSource = src.ToList();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e) { Apply(); }
        /// <summary>
        /// force is passed to VersionList.GetMinecraftAsync; this path does not check _loading.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) { LoadAsync(true); }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // The row's install button carries the row's version entry as its DataContext.
            var v = (sender as FrameworkElement)?.DataContext as McVersionEntry;
            if (v != null) MainWindow.Current.Push(new GameInstallPage(v));
        }

        private void List_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var v = List.SelectedItem as McVersionEntry;
            if (v != null) MainWindow.Current.Push(new GameInstallPage(v));
        }
    }
}
