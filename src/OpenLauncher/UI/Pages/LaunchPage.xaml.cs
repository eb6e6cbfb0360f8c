/*
 * Shows the selected account and game version, offers installs of the newest versions, and
 * launches the game. A launch runs as a TaskManager task that calls LaunchService.LaunchAsync. A
 * TaskCompletionSource hands the resulting GameSession back to LaunchAsync, while the task's
 * PropertyChanged events drive the progress bar. AttachSession then subscribes to the session's
 * events. Output lines collect in _pendingLog under a lock, and a 250 ms timer flushes them into
 * the log box. The exit event goes to OnGameExit, which decides whether to restore the window or
 * show a crash dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using OpenLauncher.Accounts;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    public partial class LaunchPage : UserControl, IPage
    {
        /// <summary>
        /// Task of the latest launch; its IsActive flag is what keeps a second launch from starting
        /// while one is still running.
        /// </summary>
        private LauncherTask? _launchTask;
        /// <summary>
        /// Session whose log and running card are on screen; cleared only when this same session
        /// exits.
        /// </summary>
        private GameSession? _session;
        private readonly DispatcherTimer _logTimer;
        /// <summary>
        /// Every access locks the builder itself, so appends from the session's Line handler and
        /// the drain in FlushLog never interleave.
        /// </summary>
        private readonly StringBuilder _pendingLog = new();
        /// <summary>
        /// Set only after the version list fetch succeeds, so a failed fetch is retried the next
        /// time the page is shown.
        /// </summary>
        private bool _latestLoaded;

        public LaunchPage()
        {
            InitializeComponent();
            // BeginInvoke moves the refresh onto the dispatcher thread, since the event may be
            // raised from any thread.
            AccountStore.Changed += () => Dispatcher.BeginInvoke(new Action(RefreshAccount));

            // Batching lines per tick means one TextBox append per 250 ms instead of one per
            // output line.
            _logTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _logTimer.Tick += (_, _) => FlushLog();

            // Hour bands: before 6, 6–11, 12–13, 14–17, and 18 onward; at 13:00 the third greeting
            // is picked.
            var h = DateTime.Now.Hour;
            Greeting.Text = h < 6 ? "夜深了，注意休息" : h < 12 ? "早上好" : h < 14 ? "中午好" : h < 18 ? "下午好" : "晚上好";
        }

        public void OnShown()
        {
            RefreshAccount();
            RefreshVersion();
            // Fire-and-forget is acceptable here because LoadLatestAsync catches and logs its own
            // exceptions.
            if (!_latestLoaded) _ = LoadLatestAsync();
        }

        // ---------------- 账号 ----------------

        public async void RefreshAccount()
        {
            var acc = AccountStore.Selected;
            if (acc == null)
            {
                PlayerName.Text = "未登录";
                AccountType.Text = "点击下方添加账号";
                Avatar.Source = null;
                AvatarFallback.Visibility = Visibility.Visible;
                return;
            }

            PlayerName.Text = acc.Name;
            AccountType.Text = acc.TypeText + "账号";
            // The old avatar is cleared before the await so a previous account's head never shows
            // beside the new name.
            Avatar.Source = null;
            AvatarFallback.Visibility = Visibility.Visible;

            try
            {
                var head = await Skins.GetHeadAsync(acc, 64);
                // If the selection changed while the head was loading, the late result is dropped
                // instead of overwriting the newer account.
                if (head != null && AccountStore.Selected == acc)
                {
                    Avatar.Source = head;
                    AvatarFallback.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception e) { Log.Warn("获取头像失败：" + e.Message); }
        }

        private void Accounts_Click(object sender, RoutedEventArgs e) => AccountDialogs.ManageAsync();

        // ---------------- 版本 ----------------

        public static Instance? SelectedInstance()
        {
            var repo = GameRepo.Current;
            var id = Settings.SelectedVersion;
            // The saved id is used only while the repo still contains that version.
            if (!string.IsNullOrEmpty(id) && repo.HasVersion(id)) return new Instance(repo, id);

            // 没选过或选的那个没了：挑最近修改的那个
            var pick = repo.ListInstances().Where(i => i.IsValid)
                           .OrderByDescending(i => LastWriteTime(i.Dir)).FirstOrDefault();
            // Persisting the fallback makes later calls take the fast path above and return the
            // same instance.
            if (pick != null) Settings.SelectedVersion = pick.Id;
            return pick;
        }

        private static DateTime LastWriteTime(string dir)
        {
            // An unreadable folder gets MinValue and so sorts last when picking the most recent
            // instance.
            try { return Directory.GetLastWriteTime(dir); } catch { return DateTime.MinValue; }
        }

        public void RefreshVersion()
        {
            var inst = SelectedInstance();
            if (inst == null)
            {
                LaunchSub.Text = "还没有安装任何版本";
                InstanceCard.Visibility = Visibility.Collapsed;
                return;
            }
            LaunchSub.Text = inst.Id;
            InstanceCard.Visibility = Visibility.Visible;
            InstanceDesc.Text = inst.Id + "\n" + inst.Description + "\n游戏目录：" + inst.GameDir +
                                (inst.Isolated ? "（已开启版本隔离）" : "");
        }

        private void Versions_Click(object sender, RoutedEventArgs e) => MainWindow.Current.Push(new VersionsPage());

        private void VersionSettings_Click(object sender, RoutedEventArgs e)
        {
            var inst = SelectedInstance();
            if (inst == null) { Dialogs.Toast("先选择或安装一个版本"); return; }
            MainWindow.Current.Push(new InstancePage(inst));
        }

        private void ManageMods_Click(object sender, RoutedEventArgs e)
        {
            var inst = SelectedInstance();
            if (inst != null) MainWindow.Current.Push(new InstancePage(inst, "mods"));
        }

        private void DownloadMods_Click(object sender, RoutedEventArgs e)
        {
            var inst = SelectedInstance();
            MainWindow.Current.GoTab("download");
            MainWindow.Current.DownloadPage.OpenContent(ContentType.Mod, inst);
        }

        private void OpenGameDir_Click(object sender, RoutedEventArgs e)
        {
            // The running game's instance wins, so the folder opened matches the game even if the
            // selection changed meanwhile.
            var inst = _session?.Instance ?? SelectedInstance();
            if (inst != null) Util.OpenFolder(inst.GameDir);
        }

        private void GoDownload_Click(object sender, RoutedEventArgs e) => MainWindow.Current.GoTab("download");

        private async Task LoadLatestAsync()
        {
            try
            {
                var all = await Task.Run(() => VersionList.GetMinecraftAsync());
                _latestLoaded = true;
                // Takes the first release and the first non-April-Fools snapshot in the order the
                // list is returned.
                var release = all.FirstOrDefault(v => v.Type == "release");
                var snap = all.FirstOrDefault(v => v.Type == "snapshot" && !v.IsAprilFools);
                var repo = GameRepo.Current;
                if (release != null)
                {
                    LatestRelease.Content = repo.HasVersion(release.Id) ? $"最新正式版 {release.Id}（已安装）" : $"安装最新正式版 {release.Id}";
                    LatestRelease.Tag = release.Id;
                    LatestRelease.IsEnabled = !repo.HasVersion(release.Id);
                    LatestRelease.Visibility = Visibility.Visible;
                }
                // The snapshot button appears only when the snapshot comes before the release in
                // that list; for [snapshot, release, …] the indexes are 0 < 1, so it is shown.
                if (snap != null && all.IndexOf(snap) < all.IndexOf(release!))
                {
                    LatestSnapshot.Content = $"最新快照 {snap.Id}";
                    LatestSnapshot.Tag = snap.Id;
                    LatestSnapshot.IsEnabled = !repo.HasVersion(snap.Id);
                    LatestSnapshot.Visibility = Visibility.Visible;
                }
            }
            catch (Exception e) { Log.Warn("获取最新版本失败：" + e.Message); }
        }

        private void InstallLatest_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the id stored by LoadLatestAsync; disabling the button stops a second
            // click from queuing a duplicate install.
            var id = (string)((Button)sender).Tag;
            ((Button)sender).IsEnabled = false;
            var repo = GameRepo.Current;
            TaskManager.Start("安装 " + id, async t =>
            {
                // The installed version's id becomes the selection, then the card is refreshed on
                // the UI thread via TaskManager.OnUi.
                Settings.SelectedVersion = await Installer.InstallAsync(new InstallRequest { Repo = repo, McVersion = id }, t);
                TaskManager.OnUi(RefreshVersion);
            });
            MainWindow.Current.ToggleTasks(true);
        }

        // ---------------- 启动 ----------------

        private void Launch_Click(object sender, RoutedEventArgs e) => _ = LaunchAsync();

        public async Task LaunchAsync(Instance? inst = null)
        {
            // Clicks during an active launch are ignored.
            if (_launchTask != null && _launchTask.IsActive) return;

            inst ??= SelectedInstance();
            if (inst == null)
            {
                var go = await Dialogs.Confirm("还没有版本", "当前游戏目录里没有可启动的版本。现在去下载一个？", "去下载", "取消");
                if (go) MainWindow.Current.GoTab("download");
                return;
            }

            var account = AccountStore.Selected;
            if (account == null)
            {
                // Opens account management and re-reads the selection; the launch stops quietly if
                // there is still no account.
                await AccountDialogs.ManageAsync();
                account = AccountStore.Selected;
                if (account == null) return;
            }

            LaunchButton.IsEnabled = false;
            LaunchProgressPanel.Visibility = Visibility.Visible;
            LaunchStep.Text = "准备启动…";
            LaunchBar.Value = 0;

            // The task body records the session or the error here and rethrows, so both this
            // method and TaskManager see a failure.
            var tcs = new TaskCompletionSource<GameSession>();
            _launchTask = TaskManager.Start("启动 " + inst.Id, async t =>
            {
                try { tcs.TrySetResult(await LaunchService.LaunchAsync(inst, account, t)); }
                catch (Exception e) { tcs.TrySetException(e); throw; }
            });

            // Progress changes are marshaled to the dispatcher; the bar is indeterminate or shows
            // Progress, never both.
            _launchTask.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_launchTask == null) return;
                LaunchStep.Text = _launchTask.Detail;
                LaunchBar.IsIndeterminate = _launchTask.Indeterminate;
                if (!_launchTask.Indeterminate) LaunchBar.Value = _launchTask.Progress;
            }));

            try
            {
                // A cancellation ends with a toast, any other error with a dialog, and the finally
                // block always restores the button and hides progress.
                var session = await tcs.Task;
                AttachSession(session);
            }
            catch (OperationCanceledException)
            {
                Dialogs.Toast("已取消启动", MainWindow.ToastKind.Info);
            }
            catch (Exception e)
            {
                await Dialogs.ShowAsync("启动失败", Dialogs.Text(TaskManager.Flatten(e)), new[] { "知道了" }, 0, -1, 440);
            }
            finally
            {
                LaunchButton.IsEnabled = true;
                LaunchProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Cancelling only signals the task; the UI cleanup happens in LaunchAsync's
        /// OperationCanceledException branch.
        /// </summary>
        private void CancelLaunch_Click(object sender, RoutedEventArgs e) => _launchTask?.Cancel();

        private void AttachSession(GameSession s)
        {
            _session = s;
            RunningCard.Visibility = Visibility.Visible;
            RunningTitle.Text = "游戏运行中：" + s.Instance.Id;
            // The log box and pending buffer are emptied before subscribing, so the new session
            // starts with a clean log.
            GameLog.Clear();
            lock (_pendingLog) _pendingLog.Clear();
            _logTimer.Start();

            s.Line += line => { lock (_pendingLog) _pendingLog.AppendLine(line); };
            // Output captured before the Line subscription is shown once as the starting text.
            var output = s.Output; if (!string.IsNullOrEmpty(output)) GameLog.Text = output + "\n";

            s.WindowAppeared += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                Dialogs.Toast("游戏窗口已打开，玩得开心！", MainWindow.ToastKind.Ok);
                // "minimize", "hide" and "close" (which shuts the launcher down) are handled; any
                // other value leaves the window as it is.
                switch (Settings.AfterLaunch)
                {
                    case "minimize": MainWindow.Current.WindowState = WindowState.Minimized; break;
                    case "hide": MainWindow.Current.Hide(); break;
                    case "close": System.Windows.Application.Current.Shutdown(); break;
                }
            }));

            // The session is captured so OnGameExit can tell which session exited.
            s.Exited += code => Dispatcher.BeginInvoke(new Action(() => OnGameExit(s, code)));
        }

        private void FlushLog()
        {
            string text;
            // The buffer is swapped out under the lock and appended outside it, keeping the lock
            // short.
            lock (_pendingLog) { if (_pendingLog.Length == 0) return; text = _pendingLog.ToString(); _pendingLog.Clear(); }
            GameLog.AppendText(text);
            // 日志太长就只保留末尾
            if (GameLog.Text.Length > 200_000) GameLog.Text = GameLog.Text.Substring(GameLog.Text.Length - 100_000);
            GameLog.ScrollToEnd();
        }

        private async void OnGameExit(GameSession s, int code)
        {
            // Flushing first makes the last output lines visible before the card may be hidden.
            FlushLog();
            if (_session == s)      // 先开的那个退出时，后开的还在运行：日志和运行卡片留给它
            {
                _logTimer.Stop();
                _session = null;
                RunningCard.Visibility = Visibility.Collapsed;
            }

            // Brings the window back if the "hide" setting hid it.
            if (!MainWindow.Current.IsVisible) MainWindow.Current.Show();
            if (MainWindow.Current.WindowState == WindowState.Minimized)
            {
                // A minimized window is restored only on a nonzero exit code or if the game window
                // never appeared.
                if (code != 0 || !s.WindowShown) MainWindow.Current.WindowState = WindowState.Normal;
            }

            // User kills get a toast, clean exits after the window appeared stay silent, and every
            // other exit opens the crash dialog.
            if (s.KilledByUser) { Dialogs.Toast("游戏已结束"); return; }
            if (code == 0 && s.WindowShown) return;
            await CrashDialog.ShowAsync(s, code);
        }

        private void KillGame_Click(object sender, RoutedEventArgs e) => _session?.Kill();
    }
}
