/*
 * Drives navigation and overlays for the main window. Switching tabs clears the page stack and
 * shows that tab's page. Push saves the current page and Back restores it, and each shown page
 * gets OnShown if it implements IPage. Dialogs form an ordered list whose last entry is displayed,
 * and the layer hides when the list empties. TaskManager's collection changes and Finished event
 * keep the task button count current and raise a toast for failures.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OpenLauncher.Core;
using OpenLauncher.UI.Pages;

namespace OpenLauncher.UI
{
    /// <summary>主窗口：四个标签页（启动、下载、设置、更多）、压在标签页上的页面栈、弹窗层、提示条和任务列表。</summary>
    public partial class MainWindow : Window
    {
        public enum ToastKind { Info, Ok, Error }

        /// <summary>
        /// Set in the constructor, so it refers to the most recently built window. Pickers uses it
        /// as the dialog owner.
        /// </summary>
        public static MainWindow Current { get; private set; }

        /// <summary>
        /// Each tab page is created once and reused, so its state survives tab switches and stack
        /// pops.
        /// </summary>
        public LaunchPage LaunchPage { get; } = new LaunchPage();
        public DownloadPage DownloadPage { get; } = new DownloadPage();
        public SettingsPage SettingsPage { get; } = new SettingsPage();
        public MorePage MorePage { get; } = new MorePage();

        /// <summary>
        /// Holds the pages beneath the visible one; the visible page lives only in
        /// PageHost.Content.
        /// </summary>
        private readonly Stack<FrameworkElement> _stack = new Stack<FrameworkElement>();
        /// <summary>
        /// Kept in display order; the last entry is the one on screen.
        /// </summary>
        private readonly List<FrameworkElement> _dialogs = new List<FrameworkElement>();

        public MainWindow()
        {
            Current = this;
            InitializeComponent();
            TaskList.ItemsSource = TaskManager.Tasks;
            TaskManager.Tasks.CollectionChanged += (s, e) => UpdateTaskCount();
            // A failed task raises an error toast with its error text; other finished states only
            // refresh the count.
            TaskManager.Finished += t =>
            {
                UpdateTaskCount();
                if (t.State == TaskState.Failed) Toast(t.Title + " 失败：" + t.Error, ToastKind.Error);
            };
            ApplyBackground();
            TabLaunch.IsChecked = true;
        }

        // ---------------- 标签页与页面栈 ----------------

        private FrameworkElement TabPage(string name)
        {
            // An unknown or null tag falls back to the launch page.
            switch (name)
            {
                case "download": return DownloadPage;
                case "settings": return SettingsPage;
                case "more": return MorePage;
                default: return LaunchPage;
            }
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Returns early when PageHost is not set yet, so a Checked event raised before the
            // named parts exist does nothing.
            if (PageHost == null) return;
            // Pushed pages are discarded on a tab switch, so Back does nothing until another Push.
            _stack.Clear();
            Show(TabPage((string)((FrameworkElement)sender).Tag));
        }

        /// <summary>切到标签页（launch / download / settings / more）；设置页可带上要滚动到的小节。</summary>
        public void GoTab(string name, object arg = null)
        {
            var tab = name == "download" ? TabDownload : name == "settings" ? TabSettings : name == "more" ? TabMore : TabLaunch;
            // Setting IsChecked on an already checked tab raises no Checked event, so this branch
            // clears and reshows the page itself. For example, GoTab("settings") while a page is
            // pushed over settings returns to settings.
            if (tab.IsChecked == true)
            {
                _stack.Clear();
                Show(TabPage(name));
            }
            else tab.IsChecked = true;
            // Scrolling runs after the page is shown. The argument is ignored for other tabs or
            // when it is not a string.
            if (name == "settings" && arg is string section) SettingsPage.ScrollTo(section);
        }

        /// <summary>把一个页面压到当前页面之上（版本管理、实例、安装、项目详情…）。</summary>
        public void Push(FrameworkElement page)
        {
            // If the host is empty nothing is stacked, so Back never restores an empty host.
            if (PageHost.Content is FrameworkElement cur) _stack.Push(cur);
            Show(page);
        }

        public void Back()
        {
            // With an empty stack, Back is a no-op.
            if (_stack.Count > 0) Show(_stack.Pop());
        }

        private void Show(FrameworkElement page)
        {
            PageHost.Content = page;
            (page as IPage)?.OnShown();
        }

        // ---------------- 弹窗 ----------------

        public void ShowDialogContent(FrameworkElement content)
        {
            // Removing first moves an already open dialog to the top instead of listing it twice.
            _dialogs.Remove(content);
            _dialogs.Add(content);
            DialogHost.Content = content;
            DialogLayer.Visibility = Visibility.Visible;
        }

        public void CloseDialogContent(FrameworkElement content)
        {
            _dialogs.Remove(content);
            // Closing a lower dialog leaves the top one shown; closing the top reveals the one
            // below it.
            if (_dialogs.Count > 0)
            {
                DialogHost.Content = _dialogs[_dialogs.Count - 1];
                return;
            }
            DialogHost.Content = null;
            DialogLayer.Visibility = Visibility.Collapsed;
        }

        // ---------------- 提示条 ----------------

        public void Toast(string text, ToastKind kind)
        {
            // The work goes through TaskManager.OnUi because it creates WPF elements and reads
            // resources, which must happen on the window's thread.
            TaskManager.OnUi(() =>
            {
                // Error uses the Danger resource, Ok a fixed green and Info the Accent resource.
                // FindResource throws if a key is absent.
                var color = kind == ToastKind.Error ? (Brush)FindResource("Danger") : kind == ToastKind.Ok ? Brushes.SeaGreen : (Brush)FindResource("Accent");
                var toast = new Border
                {
                    Background = color, CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 6, 0, 0),
                    MaxWidth = 640, Child = new TextBlock { Text = text, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
                };
                ToastHost.Children.Add(toast);
                // Errors stay 6 seconds and other kinds 3. Each toast has its own one-shot timer,
                // so several can stack in ToastHost at once.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3) };
                timer.Tick += (s, e) => { timer.Stop(); ToastHost.Children.Remove(toast); };
                timer.Start();
            });
        }

        // ---------------- 任务列表 ----------------

        public void ToggleTasks(bool show)
        {
            TaskPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateTaskCount()
        {
            int active = 0;
            // The label counts only active tasks, while the empty hint depends on the whole list.
            // For example, 2 active of 5 listed shows 任务（2） and hides the hint.
            foreach (var t in TaskManager.Tasks) if (t.IsActive) active++;
            TasksButton.Content = active > 0 ? "任务（" + active + "）" : "任务";
            NoTasks.Visibility = TaskManager.Tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Tasks_Click(object sender, RoutedEventArgs e) => ToggleTasks(TaskPanel.Visibility != Visibility.Visible);
        private void CloseTasks_Click(object sender, RoutedEventArgs e) => ToggleTasks(false);
        /// <summary>
        /// The count is refreshed directly after clearing as well.
        /// </summary>
        private void ClearTasks_Click(object sender, RoutedEventArgs e) { TaskManager.ClearFinished(); UpdateTaskCount(); }
        /// <summary>
        /// The clicked element's DataContext is the task row; a missing or different context is
        /// skipped by the null checks.
        /// </summary>
        private void CancelTask_Click(object sender, RoutedEventArgs e) => ((sender as FrameworkElement)?.DataContext as LauncherTask)?.Cancel();

        // ---------------- 背景 ----------------

        public void ApplyBackground()
        {
            // The image path is read from Settings on every call.
            BackgroundImage.Source = Theme.LoadImage(Settings.BackgroundImage);
        }
    }
}
