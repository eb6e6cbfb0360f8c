/*
 * Turns the selected account into the LaunchAuth used to start the game, first doing whatever
 * network work its login kind needs. Offline accounts are answered locally. Microsoft and
 * Yggdrasil accounts pass through a per-account SemaphoreSlim keyed by Id, which the manual
 * RefreshAsync also uses, so two refreshes of one account never overlap. During a launch, failures
 * that IsTransient classes as network problems are logged and the cached token is used instead,
 * while other errors propagate. The successful paths call Touch, which stamps LastUsed and writes
 * the account back if the store holds its Id.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    /// <summary>
    /// 启动流程里账户这一段的入口，负责：
    ///
    /// 1. 外置登录（authlib-injector）的校验、刷新与启动参数。
    /// 2. 网络请求的容错：只要手上还有能用的 accessToken，校验/刷新因网络问题失败时
    ///    就按 accessToken 继续启动；服务器明确拒绝时错误照常抛出。
    /// </summary>
    public static class AccountService
    {
        /// <summary>刷新提前量：离过期还有这么久就先刷新。</summary>
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(10);

        /// <summary>
        /// One gate per account Id, created on first use and never removed; a null Id shares the
        /// gate keyed by the empty string.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>一次启动用到的账户。离线账户不用联网，外置登录和微软账户都先校验/刷新。</summary>
        public static async Task<LaunchAuth> PrepareAsync(Account acc, LauncherTask task, CancellationToken ct)
        {
            if (acc == null)
                throw new AuthException("还没有选择账户，请先在“账户”页面添加一个账户");
            if (string.IsNullOrEmpty(acc.Name))
                throw new AuthException("账户信息不完整，请删除后重新添加");

            if (acc.Type == AccountType.Offline)
            {
                string uuid = AccountUtil.NormalizeUuid(acc.Uuid);
                // A stored uuid that is not 32 hex characters after normalising, including null,
                // is replaced by Util.OfflineUuid computed from the player name.
                if (!AccountUtil.IsHex32(uuid)) uuid = Util.OfflineUuid(acc.Name);
                Touch(acc);
                // The access token is random for each launch and xuid and clientid are "0",
                // because nothing here contacts a server.
                return new LaunchAuth
                {
                    PlayerName = acc.Name,
                    Uuid = uuid,
                    AccessToken = AccountUtil.RandomHex32(),
                    UserType = "legacy",
                    Xuid = "0",
                    ClientId = "0",
                };
            }

            // 按账户串行化刷新；拿到游戏会话之后马上放开，别占着锁。
            var gate = Gates.GetOrAdd(acc.Id ?? "", _ => new SemaphoreSlim(1, 1));
            // If cancellation happens while waiting, the semaphore was never taken and the
            // try/finally below is never entered, so nothing is released.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return acc.Type == AccountType.Microsoft
                    ? await PrepareMicrosoftAsync(acc, task, ct).ConfigureAwait(false)
                    : await PrepareYggdrasilAsync(acc, task, ct).ConfigureAwait(false);
            }
            finally { gate.Release(); }
        }

        private static async Task<LaunchAuth> PrepareMicrosoftAsync(Account acc, LauncherTask task, CancellationToken ct)
        {
            // A refresh happens when there is no token or when expiry is within ten minutes; e.g.
            // a token expiring at 12:05 UTC is refreshed from 11:55 onward. An unset ExpiresAt
            // (the default DateTime) always triggers a refresh.
            bool needRefresh = string.IsNullOrEmpty(acc.AccessToken) || DateTime.UtcNow + RefreshMargin >= acc.ExpiresAt;
            if (needRefresh)
            {
                SetDetail(task, "正在刷新微软账户登录…");
                try
                {
                    // RefreshAsync updates acc in place, and the cached skin is then invalidated.
                    // A failure is swallowed only when it is transient and an old token still
                    // exists; otherwise it propagates and stops the launch.
                    await MicrosoftAuth.RefreshAsync(acc, ct).ConfigureAwait(false);
                    Skins.Invalidate(acc);
                }
                catch (Exception ex) when (IsTransient(ex) && !string.IsNullOrEmpty(acc.AccessToken))
                {
                    Log.Warn("刷新微软账户失败（网络问题），使用缓存的登录信息启动：" + AccountUtil.Short(ex));
                    SetDetail(task, "无法连接微软服务器，使用缓存的登录信息");
                }
            }
            Touch(acc);
            // Xuid and ClientId fall back to "0" when they are unset.
            return new LaunchAuth
            {
                PlayerName = acc.Name,
                Uuid = AccountUtil.NormalizeUuid(acc.Uuid),
                AccessToken = acc.AccessToken,
                UserType = "msa",
                Xuid = string.IsNullOrEmpty(acc.Xuid) ? "0" : acc.Xuid,
                ClientId = string.IsNullOrWhiteSpace(Settings.MicrosoftClientId) ? "0" : Settings.MicrosoftClientId.Trim(),
            };
        }

        private static async Task<LaunchAuth> PrepareYggdrasilAsync(Account acc, LauncherTask task, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(acc.ServerUrl))
                throw new AuthException("外置登录账户缺少认证服务器地址，请删除后重新添加");

            // A pending profile skips validation: selecting the profile by the stored uuid and
            // name is the only network step, and its errors are not caught here.
            if (acc.ProfilePending)
            {
                SetDetail(task, "正在选择外置登录角色…");
                await YggdrasilAuth.SelectProfileAsync(acc, acc.Uuid, acc.Name, ct).ConfigureAwait(false);
            }
            else
            {
                SetDetail(task, "正在验证外置登录…");
                bool valid;
                try
                {
                    // An unreachable server counts as valid, so the launch goes on with the cached
                    // token and no refresh is attempted.
                    valid = await YggdrasilAuth.ValidateAsync(acc, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransient(ex))
                {
                    // 与微软账户保持一致：网络问题时先用缓存的登录信息启动。
                    Log.Warn("验证外置登录失败（网络问题），使用缓存的登录信息启动：" + AccountUtil.Short(ex));
                    SetDetail(task, "无法连接认证服务器，使用缓存的登录信息");
                    valid = true; // 拿不到结论：按可用处理
                }
                if (!valid)
                {
                    SetDetail(task, "正在刷新外置登录…");
                    // Only transient refresh failures are swallowed; a rejection, such as one
                    // flagged NeedsRelogin, propagates out of PrepareAsync.
                    try { await YggdrasilAuth.RefreshAsync(acc, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (IsTransient(ex))
                    {
                        Log.Warn("刷新外置登录失败（网络问题），使用缓存的登录信息启动：" + AccountUtil.Short(ex));
                    }
                }
            }

            SetDetail(task, "正在准备 authlib-injector…");
            // The injector arguments are fetched on every Yggdrasil launch, outside any transient
            // catch, so a failure here stops the launch.
            var jvmArgs = await AuthlibInjector.JvmArgsAsync(acc.ServerUrl, task, ct).ConfigureAwait(false);
            Touch(acc);

            return new LaunchAuth
            {
                PlayerName = acc.Name,
                Uuid = AccountUtil.NormalizeUuid(acc.Uuid),
                AccessToken = acc.AccessToken,
                UserType = "mojang",
                Xuid = "0",
                ClientId = "0",
                ExtraJvmArgs = jvmArgs,
            };
        }

        /// <summary>账户页手动按钮用：总是真的去刷新一次，失败直接告诉用户。</summary>
        public static async Task RefreshAsync(Account acc, CancellationToken ct)
        {
            // Null and offline accounts have nothing to refresh and return without error.
            if (acc == null || acc.Type == AccountType.Offline) return;
            var gate = Gates.GetOrAdd(acc.Id ?? "", _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (acc.Type == AccountType.Microsoft)
                    await MicrosoftAuth.RefreshAsync(acc, ct).ConfigureAwait(false);
                else
                    await YggdrasilAuth.RefreshAsync(acc, ct).ConfigureAwait(false);
            }
            catch (AuthException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // AuthException and cancellation pass through unchanged; anything else is wrapped
                // as an AuthException with NeedsRelogin false, keeping the original as the inner
                // exception.
                throw new AuthException("刷新登录失败：" + AccountUtil.Short(ex), false, ex);
            }
            finally { gate.Release(); }
            // Reached only after a successful refresh, once the gate has been released; the
            // account is written back only while the store still holds its Id, so an account
            // deleted in the meantime is not added again.
            Skins.Invalidate(acc);
            if (AccountStore.Find(acc.Id) != null) AccountStore.AddOrUpdate(acc);
        }

        /// <summary>网络/服务器临时问题（启动时可以拿旧 token 凑合）。</summary>
        public static bool IsTransient(Exception ex)
        {
            var auth = ex as AuthException;
            // An AuthException counts as transient only if it does not demand relogin and wraps a
            // network error; e.g. one wrapping an HTTP 503 status is transient, while one with no
            // inner exception is not.
            if (auth != null) return !auth.NeedsRelogin && auth.InnerException != null && AccountUtil.IsNetworkError(auth.InnerException);
            return AccountUtil.IsNetworkError(ex);
        }

        private static void Touch(Account acc)
        {
            acc.LastUsed = DateTime.UtcNow;
            // The write-back goes through AddOrUpdate, which saves the whole list; it is skipped
            // for accounts the store does not hold.
            try { if (AccountStore.Find(acc.Id) != null) AccountStore.AddOrUpdate(acc); }
            catch (Exception) { }       // 已记在日志里：账户文件写不进去不挡启动
        }

        private static void SetDetail(LauncherTask task, string text)
        {
            if (task != null) task.Detail = text;
        }
    }
}
