using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    /// <summary>
    /// 外置登录（authlib-injector 规范的 Yggdrasil 服务器）：
    /// 解析服务器地址（API 地址指示头 X-Authlib-Injector-API-Location）→ authenticate → 选择角色（refresh 带 selectedProfile）
    /// → 启动前 validate，失效再 refresh。服务器明确拒绝时抛出 NeedsRelogin 的 <see cref="AuthException"/>；
    /// 连不上时抛出的 <see cref="AuthException"/> 带着网络异常，供 <see cref="AccountService.IsTransient"/> 判断。
    /// </summary>
    public static class YggdrasilAuth
    {
        private const string ApiLocationHeader = "X-Authlib-Injector-API-Location";

        /// <summary>把用户填的地址（完整 URL、皮肤站首页、或只有主机名）解析成 API 根地址。</summary>
        public static async Task<string> ResolveApiAsync(string input, CancellationToken ct)
        {
            input = (input ?? "").Trim();
            if (input.Length == 0) throw new AuthException("请填写认证服务器地址");
            // Input without a scheme tries https, then http. Input with a scheme is used as is.
            var tries = input.Contains("://") ? new[] { input } : new[] { "https://" + input, "http://" + input };
            Exception last = null;
            foreach (var url in tries)
            {
                // Only caller cancellation aborts. A timeout or other error moves on to the next
                // candidate.
                try
                {
                    string api = url;
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // 15 s limit for the probe, still linked to ct.
                        cts.CancelAfter(TimeSpan.FromSeconds(15));
                        // Reads headers only, so the landing page body is never downloaded.
                        using (var res = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                        {
                            if (res.Headers.TryGetValues(ApiLocationHeader, out var loc))
                                api = new Uri(res.RequestMessage.RequestUri, loc.First()).ToString();
                        }
                    }
                    api = api.TrimEnd('/');
                    var meta = await GetMetadataAsync(api, ct).ConfigureAwait(false);
                    // Counts as a server only if it is a JSON object with "meta" or "skinDomains".
                    if (!meta.IsObj || (meta["meta"].IsNull && meta["skinDomains"].IsNull))
                        throw new AuthException("这个地址不是外置登录（Yggdrasil）服务器：" + api);
                    Log.Info("外置登录服务器：" + input + " → " + api);
                    return api;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { last = ex; }
            }
            // Rethrows the last candidate's AuthException as is, for example "not a Yggdrasil
            // server".
            if (last is AuthException) throw last;
            throw new AuthException("无法连接认证服务器：" + AccountUtil.Short(last), false, last);
        }

        /// <summary>服务器元数据（API 根地址的 GET）。</summary>
        public static Task<JNode> GetMetadataAsync(string api, CancellationToken ct) =>
            Http.GetJsonAsync(api.TrimEnd('/'), ct, null, false, 15);

        /// <summary>用户名密码登录；每个可用角色一个账户。服务器没有替某个角色绑定令牌时，账户标记为待选角色。</summary>
        public static async Task<List<Account>> LoginAsync(string api, string user, string password, CancellationToken ct)
        {
            api = api.TrimEnd('/');
            // A new clientToken per login. If the server returns a different one, that one is
            // stored.
            string clientToken = Guid.NewGuid().ToString("N");
            var res = await PostAsync(api, "/authserver/authenticate", JNode.Obj()
                .Set("agent", JNode.Obj().Set("name", "Minecraft").Set("version", 1))
                .Set("username", user).Set("password", password)
                .Set("clientToken", clientToken).Set("requestUser", true), "", ct).ConfigureAwait(false);

            string serverName = null;
            // The server name is optional. Any failure except cancellation is only logged.
            try { serverName = (await GetMetadataAsync(api, ct).ConfigureAwait(false))["meta"]["serverName"].Str; }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { Log.Warn("读取外置登录服务器名称失败：" + AccountUtil.Short(ex)); }

            string selected = AccountUtil.NormalizeUuid(res["selectedProfile"]["id"].Str);
            var list = new List<Account>();
            foreach (var p in res["availableProfiles"])
            {
                string uuid = AccountUtil.NormalizeUuid(p["id"].Str);
                if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(p["name"].Str)) continue;
                // All accounts share one accessToken. Only the selected profile is bound to it;
                // the others are pending until SelectProfileAsync runs.
                list.Add(new Account
                {
                    Type = AccountType.Yggdrasil,
                    Name = p["name"].Str,
                    Uuid = uuid,
                    AccessToken = res["accessToken"].Str,
                    ClientToken = res["clientToken"].StrOr(clientToken),
                    ServerUrl = api,
                    ServerName = serverName,
                    LoginName = user,
                    ProfilePending = uuid != selected,
                });
            }
            Log.Info("外置登录成功：" + user + "，" + list.Count + " 个角色");
            return list;
        }

        /// <summary>把令牌绑定到指定角色（refresh 带 selectedProfile），返回更新后的账户。</summary>
        public static async Task<Account> SelectProfileAsync(Account acc, string uuid, string name, CancellationToken ct)
        {
            var body = JNode.Obj().Set("accessToken", acc.AccessToken).Set("clientToken", acc.ClientToken).Set("requestUser", true)
                .Set("selectedProfile", JNode.Obj().Set("id", AccountUtil.NormalizeUuid(uuid)).Set("name", name));
            var res = await PostAsync(acc.ServerUrl, "/authserver/refresh", body, "选择角色", ct).ConfigureAwait(false);
            Apply(acc, res);
            // Pending is cleared only after Apply succeeded.
            acc.ProfilePending = false;
            return acc;
        }

        /// <summary>令牌是否仍然有效。服务器拒绝返回 false；连不上时抛出。</summary>
        public static async Task<bool> ValidateAsync(Account acc, CancellationToken ct)
        {
            // Any non-error reply means valid. Only rejections become false; network failures
            // propagate as non-relogin AuthException.
            try
            {
                await PostAsync(acc.ServerUrl, "/authserver/validate",
                    JNode.Obj().Set("accessToken", acc.AccessToken).Set("clientToken", acc.ClientToken), "验证", ct).ConfigureAwait(false);
                return true;
            }
            catch (AuthException ex) when (ex.NeedsRelogin) { return false; }
        }

        /// <summary>刷新令牌；令牌已作废时抛出 NeedsRelogin。</summary>
        public static async Task RefreshAsync(Account acc, CancellationToken ct)
        {
            var res = await PostAsync(acc.ServerUrl, "/authserver/refresh", JNode.Obj()
                .Set("accessToken", acc.AccessToken).Set("clientToken", acc.ClientToken).Set("requestUser", true), "刷新", ct).ConfigureAwait(false);
            Apply(acc, res);
        }

        private static void Apply(Account acc, JNode res)
        {
            var token = res["accessToken"].Str;
            // Thrown without an inner exception, so IsTransient treats it as not transient.
            if (string.IsNullOrEmpty(token)) throw new AuthException("认证服务器返回了无法识别的结果");
            acc.AccessToken = token;
            // clientToken and profile fields are overwritten only when present in the reply.
            if (res["clientToken"].Str != null) acc.ClientToken = res["clientToken"].Str;
            var p = res["selectedProfile"];
            if (p["id"].Str != null) acc.Uuid = AccountUtil.NormalizeUuid(p["id"].Str);
            if (p["name"].Str != null) acc.Name = p["name"].Str;
        }

        private static async Task<JNode> PostAsync(string api, string path, JNode body, string what, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(api)) throw new AuthException("外置登录账户缺少认证服务器地址，请删除后重新添加");
            // 400, 401 and 403 all count as rejection that needs a new login.
            try
            {
                return await AccountUtil.RetryStale(() => Http.PostJsonAsync(api.TrimEnd('/') + path, body, null, ct, false, 20)).ConfigureAwait(false);
            }
            catch (HttpStatusException ex) when (ex.Status == 401 || ex.Status == 403 || ex.Status == 400)
            {
                var detail = AccountUtil.ErrorText(ex.Body);
                throw new AuthException("外置登录" + what + "失败：" + (detail ?? "登录信息已失效") + "，请重新登录", true, ex);
            }
            catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
            {
                throw new AuthException("无法连接认证服务器：" + AccountUtil.Short(ex), false, ex);
            }
        }
    }
}
