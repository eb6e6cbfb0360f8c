/*
 * Hosts the download sub-views in one content area and switches between them with a set of nav
 * radio buttons. The game list and one search view per content type are each created on first use
 * and then reused, so a view keeps its state when the user switches away and back. Nav_Checked
 * does the switch: it puts the chosen view into Host and calls its OnShown. OpenContent lets other
 * pages jump to a content type, optionally binding it to an instance, and relies on that same
 * Checked path to switch.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    /// <summary>
    /// 下载页：在线游戏 / Mod / 整合包 / 资源包 / 光影 / 数据包。
    /// </summary>
    public partial class DownloadPage : UserControl, IPage
    {
        /// <summary>
        /// One search view per content type, filled lazily by View and never removed.
        /// </summary>
        private readonly Dictionary<ContentType, ContentSearchView> _views = new Dictionary<ContentType, ContentSearchView>();
        private GameListView _game;

        public DownloadPage()
        {
            InitializeComponent();
            // Setting this raises Checked unless the button is already checked, which makes the
            // game list the first view shown.
            NavGame.IsChecked = true;
        }

        public void OnShown() { (Host.Content as IPage)?.OnShown(); }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still building the XAML, before Host
            // exists.
            if (Host == null) return; // 初始化阶段
            if (sender == NavGame)
                Host.Content = _game ?? (_game = new GameListView());
            else
                Host.Content = View(TypeOf(sender));
            (Host.Content as IPage)?.OnShown();
        }

        /// <summary>
        /// Maps a nav button to its content type; any button not matched here, NavMod included,
        /// falls back to Mod.
        /// </summary>
        private ContentType TypeOf(object nav)
        {
            if (nav == NavPack) return ContentType.Modpack;
            if (nav == NavRes) return ContentType.ResourcePack;
            if (nav == NavShader) return ContentType.Shader;
            if (nav == NavData) return ContentType.DataPack;
            return ContentType.Mod;
        }

        private ContentSearchView View(ContentType t)
        {
            ContentSearchView v;
            // Created on the first request and stored, so later calls return the same instance
            // with its search state.
            if (!_views.TryGetValue(t, out v)) _views[t] = v = new ContentSearchView(t);
            return v;
        }

        /// <summary>从别处打开对应类型，并把目标装到这个实例。</summary>
        public void OpenContent(ContentType type, Instance target)
        {
            RadioButton nav;
            switch (type)
            {
                case ContentType.Modpack: nav = NavPack; break;
                case ContentType.ResourcePack: nav = NavRes; break;
                case ContentType.Shader: nav = NavShader; break;
                case ContentType.DataPack: nav = NavData; break;
                default: nav = NavMod; break;
            }
            var view = View(type);
            // A null target leaves whatever target the view already had.
            if (target != null) view.SetTarget(target);
            // Checking an already-checked radio button raises no Checked event, so the swap and
            // OnShown are done here by hand.
            if (nav.IsChecked == true) { Host.Content = view; view.OnShown(); }
            else nav.IsChecked = true;   // 触发 Checked → 切页 + OnShown
        }

        private async void ImportPack_Click(object sender, RoutedEventArgs e)
        {
            var path = Pickers.PickFile("选择整合包", "整合包 (*.mrpack;*.zip)|*.mrpack;*.zip|所有文件|*.*");
            // A null path skips the import; the import itself is done by
            // VersionsPage.ImportPackAsync.
            if (path != null) await VersionsPage.ImportPackAsync(path);
        }
    }
}
