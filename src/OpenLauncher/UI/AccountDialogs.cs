/*
 * Account management dialogs built on the in-app dialog helpers. ManageAsync shows a card list of
 * stored accounts with per-row refresh and delete buttons, and writes the list selection back to
 * AccountStore.Selected. Its three add buttons dispatch to AddOfflineAsync, AddMicrosoftAsync or
 * AddYggdrasilAsync, then it loops to rebuild the list. Each add path ends the same way:
 * AccountStore.AddOrUpdate, then making the new account selected, then a success toast, and
 * failures surface as alert dialogs instead of propagating. The Microsoft path races its waiting
 * dialog against the device-code login and uses CloseTop to dismiss that dialog when login wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Accounts;
using OpenLauncher.Core;

namespace OpenLauncher.UI
{
    public static class AccountDialogs
    {
        /// <summary>
        /// Resolves a named Style from application resources; FindResource throws when the key is
        /// missing, so every style key used in this class must exist in the app resources.
        /// </summary>
        private static Style FindStyle(string k) { return (Style)Application.Current.FindResource(k); }

        /// <summary>
        /// Loops until the user closes the dialog with the done button or Escape; each pass
        /// rebuilds the list from AccountStore.All, so accounts added in the previous pass appear.
        /// </summary>
        public static async System.Threading.Tasks.Task ManageAsync()
        {
            while (true)
            {
                var panel = new StackPanel();
                var list = new ListBox { Style = FindStyle("CardList"), MaxHeight = 260 };
                foreach (var a in AccountStore.All)
                {
                    // The row's Tag holds its Account; the delete handler and the SelectionChanged
                    // handler both map a row back to its account through this Tag.
                    var g = new Grid { Tag = a };
                    g.ColumnDefinitions.Add(new ColumnDefinition());
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var sp = new StackPanel();
                    sp.Children.Add(new TextBlock { Text = a.Name, FontWeight = FontWeights.SemiBold, FontSize = 14 });
                    sp.Children.Add(new TextBlock
                    {
                        Text = a.TypeText + (a.Type == AccountType.Yggdrasil ? " · " + a.LoginName : ""),
                        Style = FindStyle("Sub"),
                    });
                    g.Children.Add(sp);
                    var del = new Button { Style = FindStyle("Ghost"), ToolTip = "删除这个账号", Content = new TextBlock { Text = "\uE74D", Style = FindStyle("Icon") } };
                    del.Click += async delegate (object s, RoutedEventArgs e)
                    {
                        // Marks the click handled so it does not bubble further up through the row
                        // and the list.
                        e.Handled = true;
                        if (await Dialogs.Confirm("删除账号", "确定删除账号 " + a.Name + "（" + a.TypeText + "）？", "删除", "取消", true))
                        {
                            AccountStore.Remove(a);
                            // Finds the row whose Tag is this exact account instance, so the open
                            // dialog drops the deleted account without being rebuilt.
                            list.Items.Remove(list.Items.Cast<object>().FirstOrDefault(x => (x as Grid)?.Tag == a));
                        }
                    };
                    var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                    // Offline accounts get no refresh button; other types get one placed before
                    // the delete button.
                    if (a.Type != AccountType.Offline)
                    {
                        var refresh = new Button { Style = FindStyle("Ghost"), ToolTip = "刷新登录", Content = new TextBlock { Text = "\uE72C", Style = FindStyle("Icon") } };
                        refresh.Click += async delegate (object s, RoutedEventArgs e)
                        {
                            e.Handled = true;
                            try
                            {
                                // A refresh failure is shown in an alert rather than escaping the
                                // async event handler.
                                await AccountService.RefreshAsync(a, System.Threading.CancellationToken.None);
                                Dialogs.Toast("已刷新 " + a.Name + " 的登录", MainWindow.ToastKind.Ok);
                            }
                            catch (Exception ex) { await Dialogs.Alert("刷新登录失败", ex.Message); }
                        };
                        buttons.Children.Add(refresh);
                    }
                    buttons.Children.Add(del);
                    Grid.SetColumn(buttons, 1);
                    g.Children.Add(buttons);
                    list.Items.Add(g);
                    // Preselects the current account; this runs before the SelectionChanged
                    // handler is attached below, so building the list does not write back to
                    // AccountStore.Selected.
                    if (a == AccountStore.Selected) list.SelectedItem = g;
                }
                // With no accounts, a hint text takes the place of the list.
                if (AccountStore.All.Count == 0)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = "还没有账号。离线账号可以玩单人和离线服务器；正版需要微软账号；也支持 LittleSkin 等外置登录。",
                        Style = FindStyle("Body"),
                        Margin = new Thickness(0, 0, 0, 10),
                    });
                }
                else panel.Children.Add(list);
                list.SelectionChanged += delegate
                {
                    var sel = (list.SelectedItem as Grid)?.Tag as Account;
                    // Picking a row changes the stored selected account at once, with no confirm
                    // step.
                    if (sel != null) AccountStore.Selected = sel;
                };

                panel.Children.Add(new TextBlock
                {
                    Text = "添加账号",
                    Style = FindStyle("Sub"),
                    Margin = new Thickness(0, 12, 0, 6),
                });

                // Button indices are 0 done, 1 offline, 2 Microsoft and 3 external; done is
                // primary, nothing is danger-styled, and the width is 500. Escape yields -1,
                // which, like 0, falls to default and ends the loop.
                int act = await Dialogs.ShowAsync("账号", panel,
                    new[] { "完成", "离线", "微软正版", "外置登录" }, 0, -1, 500);
                switch (act)
                {
                    case 1: await AddOfflineAsync(); break;
                    case 2: await AddMicrosoftAsync(); break;
                    case 3: await AddYggdrasilAsync(); break;
                    default: return;
                }
            }
        }

        private static async System.Threading.Tasks.Task AddOfflineAsync()
        {
            // Prompt returns null on cancel or Escape and a trimmed string otherwise, so the blank
            // check below covers both cancelling and empty input.
            string name = await Dialogs.Prompt("添加离线账号",
                "玩家名（3~16 个英文字母、数字或下划线）", "", "Steve");
            if (string.IsNullOrWhiteSpace(name)) return;
            string warn;
            // Validation has two levels: a false result blocks the name and shows warn, while a
            // true result with a non-empty warn only asks for confirmation.
            if (!OfflineAuth.IsValidName(name, out warn))
            {
                await Dialogs.Alert("名字不行", warn);
                return;
            }
            if (!string.IsNullOrEmpty(warn) &&
                !await Dialogs.Confirm("名字可能有问题", warn + "\n\n仍然使用这个名字？", "确定", "取消", false)) return;
            var acc = OfflineAuth.Create(name, null);
            try { AccountStore.AddOrUpdate(acc); }
            catch (Exception ex) { await Dialogs.Alert("添加离线账号失败", ex.Message); return; }
            // The selection changes only after the store has accepted the account.
            AccountStore.Selected = acc;
            Dialogs.Toast("已添加离线账号 " + name, MainWindow.ToastKind.Ok);
        }

        private static async System.Threading.Tasks.Task AddMicrosoftAsync()
        {
            // Without a configured client id the login cannot start; the explanation dialog's
            // second button (index 1) opens the settings tab and scrolls to the account section.
            if (!MicrosoftAuth.HasClientId)
            {
                int act = await Dialogs.ShowAsync("需要先配置微软登录",
                    Dialogs.Text("微软正版登录需要一个“Azure 应用 Client ID”，并且要向 Mojang 申请 Minecraft API 权限。\n\n" +
                        "去中心化的启动器不能共用一个会被封的 ID，所以由发布者或你自己申请：\n" +
                        "1. 在 Azure 门户注册应用（个人 Microsoft 账户，允许公共客户端流）\n" +
                        "2. 在 Mojang 的申请表提交 Client ID，等待审核通过\n" +
                        "3. 把 Client ID 填到 设置 → 账户\n\n详细步骤见项目文档 docs/微软登录.md。"),
                    new[] { "取消", "去设置" }, 1, -1, 520);
                if (act == 1) { MainWindow.Current.GoTab("settings", null); MainWindow.Current.SettingsPage.ScrollTo("account"); }
                return;
            }
            var cts = new System.Threading.CancellationTokenSource();
            DeviceCodeInfo info;
            // StartAsync yields the device-code data: a user code to type and a verification URL
            // to open.
            try { info = await MicrosoftAuth.StartAsync(cts.Token); }
            catch (Exception ex) { await Dialogs.Alert("微软登录失败", ex.Message); return; }
            // Clipboard access can throw when another process holds the clipboard; copying is only
            // a convenience, so any failure is ignored.
            try { Clipboard.SetText(info.UserCode); } catch { }
            Util.OpenUrl(info.VerificationUri);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "浏览器已经打开微软登录页，输入下面的代码（已复制到剪贴板）：", Style = FindStyle("Body") });
            panel.Children.Add(new TextBox
            {
                Text = info.UserCode, IsReadOnly = true, FontSize = 28, FontWeight = FontWeights.Bold,
                HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 8),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            });
            var status = new TextBlock { Text = "等待你在浏览器里完成登录…", Style = FindStyle("Sub") };
            panel.Children.Add(status);
            var reopen = new Button { Content = "没打开？点这里", Style = FindStyle("Ghost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-8, 6, 0, 0) };
            reopen.Click += delegate { Util.OpenUrl(info.VerificationUri); };
            panel.Children.Add(reopen);

            // Neither task is awaited yet. The dialog task completes only when the user presses
            // cancel or Escape, and the login task completes when the login finishes or fails.
            var dialog = Dialogs.ShowAsync("微软登录", panel, new[] { "取消" }, 0, -1, 440);
            var login = MicrosoftAuth.CompleteAsync(info, cts.Token);
            var first = await System.Threading.Tasks.Task.WhenAny(dialog, login);
            // If the dialog finished first, the user gave up: the token cancels the pending login
            // and the method returns without awaiting it.
            if (first == dialog) { cts.Cancel(); return; }
            // 登录完成了，关掉等待弹窗
            CloseTop();
            try
            {
                // Awaiting the finished login task rethrows its failure; a cancellation is
                // swallowed silently, and other errors are shown.
                var acc = await login;
                AccountStore.AddOrUpdate(acc);
                AccountStore.Selected = acc;
                Dialogs.Toast("已登录 " + acc.Name, MainWindow.ToastKind.Ok);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { await Dialogs.Alert("微软登录失败", ex.Message); }
        }

        private static async System.Threading.Tasks.Task AddYggdrasilAsync()
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "认证服务器（皮肤站）地址", Style = FindStyle("Sub") });
            // Prefills the last used server address from settings.
            var server = new TextBox { Text = Settings.Get("account.lastYggdrasil", "littleskin.cn"), Margin = new Thickness(0, 4, 0, 10) };
            panel.Children.Add(server);
            panel.Children.Add(new TextBlock { Text = "邮箱 / 用户名", Style = FindStyle("Sub") });
            var user = new TextBox { Margin = new Thickness(0, 4, 0, 10) };
            panel.Children.Add(user);
            panel.Children.Add(new TextBlock { Text = "密码", Style = FindStyle("Sub") });
            var pass = new PasswordBox { Margin = new Thickness(0, 4, 0, 0) };
            panel.Children.Add(pass);
            panel.Children.Add(new TextBlock
            {
                Text = "使用 authlib-injector，支持 LittleSkin、Blessing Skin 等 Yggdrasil 皮肤站。密码只发给你填的服务器，不会保存。",
                Style = FindStyle("Sub"), Margin = new Thickness(0, 10, 0, 0),
            });
            // Focus moves to the user name field once it has loaded and can take focus.
            user.Loaded += delegate { user.Focus(); };
            // Only the login button (index 1) proceeds; cancel (0) and Escape (-1) return.
            if (await Dialogs.ShowAsync("外置登录", panel, new[] { "取消", "登录" }, 1, -1, 460) != 1) return;
            try
            {
                // The address is saved only after it resolved to an API root, so an address that
                // fails to resolve is not remembered.
                string api = await YggdrasilAuth.ResolveApiAsync(server.Text.Trim(), System.Threading.CancellationToken.None);
                Settings.Set("account.lastYggdrasil", server.Text.Trim());
                // The password is read straight from the PasswordBox and passed on; nothing here
                // writes it to settings.
                var profiles = await YggdrasilAuth.LoginAsync(api, user.Text.Trim(), pass.Password, System.Threading.CancellationToken.None);
                if (profiles.Count == 0)
                {
                    await Dialogs.Alert("登录失败", "这个账号下没有角色，先去皮肤站创建一个角色吧。");
                    return;
                }
                // A single profile is used as returned. With several, the user picks one, and that
                // profile goes through SelectProfileAsync before being stored. Choose returns -1
                // on cancel or Escape, which aborts without storing anything.
                Account chosen = profiles[0];
                if (profiles.Count > 1)
                {
                    int idx = await Dialogs.Choose("选择角色", "这个账号有多个角色：",
                        profiles.Select(p => p.Name).ToList());
                    if (idx < 0) return;
                    chosen = profiles[idx];
                    if (string.IsNullOrEmpty(chosen.AccessToken) || profiles.Count > 1)
                        chosen = await YggdrasilAuth.SelectProfileAsync(chosen, chosen.Uuid, chosen.Name, System.Threading.CancellationToken.None);
                }
                AccountStore.AddOrUpdate(chosen);
                AccountStore.Selected = chosen;
                Dialogs.Toast("已登录 " + chosen.Name + "（" + chosen.TypeText + "）", MainWindow.ToastKind.Ok);
            }
            catch (Exception ex) { await Dialogs.Alert("外置登录失败", ex.Message); }
        }

        /// <summary>
        /// Closes whatever element is currently the dialog host's content; AddMicrosoftAsync relies
        /// on that being its waiting dialog when the login completes.
        /// </summary>
        private static void CloseTop()
        {
            var host = MainWindow.Current.DialogHost.Content as FrameworkElement;
            if (host != null) MainWindow.Current.CloseDialogContent(host);
        }
    }
}
