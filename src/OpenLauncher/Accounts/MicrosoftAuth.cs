/*
 * Signs a Microsoft account into Minecraft using the OAuth device-code flow. StartAsync asks for a
 * short user code, and CompleteAsync polls the token endpoint until the user approves in a
 * browser. It then passes the Microsoft access token to LoginMinecraftAsync, which calls Xbox
 * Live, XSTS, the Minecraft login, entitlements and profile in turn, each step feeding the next,
 * and writes the result into an Account. RefreshAsync trades a stored refresh token for a new
 * access token and runs the same chain on a clone, copying fields back only after it succeeds.
 * Failures are turned into AuthException messages, with a true second argument where the user has
 * to sign in again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    /// <summary>
    /// 微软账户登录，实现的是 Mojang/微软文档里的官方流程：
    /// <para>
    /// 微软 OAuth（device code 只需要获取一次）→ Xbox Live 令牌 → XSTS 令牌 → Minecraft 令牌（login_with_xbox）
    /// → Minecraft 购买记录 → Minecraft 档案。
    /// </para>
    /// 使用的微软第三方客户端 ID 必须通过了 aka.ms/mce-reviewappid 申请表审核，登录才会成功。
    /// 本软件开源且去中心化，不内置任何人的客户端 ID，由用户在设置中填写自己的密钥。
    /// </summary>
    public static class MicrosoftAuth
    {
        /// <summary>
        /// The consumers tenant path accepts personal Microsoft accounts only, which is the account
        /// type the setup message asks for.
        /// </summary>
        private const string DeviceCodeUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";
        private const string TokenUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";
        /// <summary>
        /// offline_access is what makes the token endpoint return a refresh token, which
        /// CompleteAsync stores and RefreshAsync later spends.
        /// </summary>
        private const string Scope = "XboxLive.signin offline_access";
        private const string XblUrl = "https://user.auth.xboxlive.com/user/authenticate";
        private const string XstsUrl = "https://xsts.auth.xboxlive.com/xsts/authorize";
        private const string McLoginUrl = "https://api.minecraftservices.com/authentication/login_with_xbox";
        private const string EntitlementsUrl = "https://api.minecraftservices.com/entitlements/mcstore";
        private const string ProfileUrl = "https://api.minecraftservices.com/minecraft/profile";

        /// <summary>申请 Minecraft API 访问权限用的 Mojang 官方表单。</summary>
        public const string ReviewFormUrl = "https://aka.ms/mce-reviewappid";

        /// <summary>是否已经在设置中填写了 Client ID。</summary>
        public static bool HasClientId => !string.IsNullOrWhiteSpace(Settings.MicrosoftClientId);

        /// <summary>没有 Client ID 时屏幕上显示的说明（可直接用于错误提示）。</summary>
        public static string NoClientIdMessage =>
            "还没有配置微软登录用的 Client ID。\n" +
            "OpenLauncher 是去中心化的开源项目，不内置任何人的 Client ID，需要你自己申请一个：\n" +
            "1. 打开 Azure 门户（portal.azure.com）→“应用注册”→ 新注册，受支持的账户类型选“个人 Microsoft 账户”；\n" +
            "2. 在该应用的“身份验证”页面把“允许公共客户端流”设为“是”（公共客户端）；\n" +
            "3. 到 Mojang 的申请表（" + ReviewFormUrl + "）为这个应用申请 Minecraft API 访问权限，等待审核通过；\n" +
            "4. 把“应用程序(客户端) ID”粘贴到 设置 → 账户 里。\n" +
            "在此之前可以先使用离线账户或外置登录。";

        /// <summary>
        /// 第一步：向微软申请一个很短的代码。界面需要把代码显示出来，并引导用户去浏览器完成登录。
        /// </summary>
        public static async Task<DeviceCodeInfo> StartAsync(CancellationToken ct)
        {
            // Fails before any network call, so the user sees the setup instructions instead of an
            // OAuth error.
            if (!HasClientId)
                throw new AuthException(NoClientIdMessage);
            // The trimmed ID is stored in the returned info, so polling uses the same ID even if
            // the setting is edited in the meantime.
            var clientId = Settings.MicrosoftClientId.Trim();

            JNode json;
            try
            {
                json = await AccountUtil.RetryStale(() => Http.PostFormAsync(DeviceCodeUrl, new Dictionary<string, string>
                {
                    ["client_id"] = clientId,
                    ["scope"] = Scope
                }, ct)).ConfigureAwait(false);
            }
            catch (HttpStatusException ex)
            {
                // Any status here, including 5xx, goes through OAuthError, which maps the OAuth
                // error body to a readable message.
                throw OAuthError(ex);
            }
            catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
            {
                // False means the failure is a connectivity problem, so no re-login is needed.
                throw new AuthException("无法连接到微软登录服务器：" + AccountUtil.Short(ex), false, ex);
            }

            // Missing fields fall back to 5 s and 900 s, with floors of 1 s and 30 s. For example,
            // an interval of 0 becomes 1 and an expires_in of 10 becomes 30.
            var info = new DeviceCodeInfo
            {
                UserCode = json["user_code"].Str,
                VerificationUri = json["verification_uri"].Str ?? "https://www.microsoft.com/link",
                DeviceCode = json["device_code"].Str,
                Message = json["message"].Str,
                Interval = Math.Max(1, json["interval"].IntOr(5)),
                ExpiresIn = Math.Max(30, json["expires_in"].IntOr(900)),
                ClientId = clientId
            };
            // The absolute expiry is computed when the reply arrives and later becomes
            // CompleteAsync's polling deadline.
            info.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(info.ExpiresIn);
            // Both codes are required: the device code for polling and the user code for display.
            if (string.IsNullOrEmpty(info.DeviceCode) || string.IsNullOrEmpty(info.UserCode))
                throw new AuthException("微软登录服务器返回了无法识别的结果");

            Log.Info("微软登录：已获取设备代码，等待用户在浏览器中确认");
            return info;
        }

        /// <summary>
        /// 第二步：等待用户确认后，换取微软令牌并继续登录 Minecraft。请只调用一次。
        /// </summary>
        public static async Task<Account> CompleteAsync(DeviceCodeInfo info, CancellationToken ct)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            // Prefers the ID captured by StartAsync and falls back to the current setting only
            // when info was built without one.
            var clientId = info.ClientId ?? Settings.MicrosoftClientId?.Trim();
            var interval = Math.Max(1, info.Interval);
            // A default ExpiresAtUtc means the info did not come from StartAsync, so the deadline
            // is counted from now using ExpiresIn.
            var deadline = info.ExpiresAtUtc == default
                ? DateTime.UtcNow.AddSeconds(Math.Max(30, info.ExpiresIn))
                : info.ExpiresAtUtc;
            // Counts network failures across the whole polling loop. Pending replies do not reset
            // it, so the sixth failure ends the login.
            var netFailures = 0;

            JNode token = null;
            while (token == null)
            {
                // Waits before every request, including the first. Cancelling ct ends the wait
                // with an exception that leaves this method.
                await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);
                // The deadline is checked after the wait, so no request is sent with a code known
                // to be expired.
                if (DateTime.UtcNow > deadline) throw new AuthException("验证码已过期，请重新登录");

                try
                {
                    token = await AccountUtil.RetryStale(() => Http.PostFormAsync(TokenUrl, new Dictionary<string, string>
                    {
                        ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                        ["client_id"] = clientId,
                        ["device_code"] = info.DeviceCode
                    }, ct)).ConfigureAwait(false);
                    netFailures = 0;
                }
                catch (HttpStatusException ex) when (ex.Status >= 400 && ex.Status < 500)
                {
                    var error = ParseOAuthError(ex.Body, out var description);
                    switch (error)
                    {
                        case "authorization_pending":
                            // break leaves the switch only; token is still null, so the loop polls
                            // again.
                            break;
                        case "slow_down":
                            // The extra delay is permanent for this login: 5 s becomes 10 s, then
                            // 15 s after a second slow_down.
                            interval += 5;
                            break;
                        case "expired_token":
                        case "code_expired":
                            throw new AuthException("验证码已过期，请重新登录");
                        case "access_denied":
                        case "authorization_declined":
                            throw new AuthException("你在浏览器中拒绝了授权，登录已取消");
                        case "bad_verification_code":
                            throw new AuthException("设备代码无效，请重新登录");
                        default:
                            // Unrecognised error codes get the same mapping that StartAsync uses.
                            throw OAuthError(ex);
                    }
                }
                catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
                {
                    // 网络抖动时继续幂等轮询，不影响设备代码的有效期。
                    if (++netFailures >= 6)
                        throw new AuthException("与微软登录服务器的连接不稳定：" + AccountUtil.Short(ex), false, ex);
                    Log.Warn("微软登录轮询失败，稍后重试：" + AccountUtil.Short(ex));
                }
            }

            // A 2xx reply without an access token is treated as a failure rather than passed on to
            // Xbox Live.
            var msAccess = token["access_token"].Str;
            if (string.IsNullOrEmpty(msAccess)) throw new AuthException("微软登录服务器没有返回令牌");

            // Only the refresh token comes from this step; LoginMinecraftAsync fills in identity,
            // Minecraft token and expiry.
            var acc = new Account
            {
                Type = AccountType.Microsoft,
                RefreshToken = token["refresh_token"].Str
            };
            await LoginMinecraftAsync(acc, msAccess, ct).ConfigureAwait(false);
            Log.Info("微软登录成功：" + acc.Name);
            return acc;
        }

        /// <summary>
        /// 刷新一个已有的微软账户：用保存的刷新令牌换取新的访问令牌，并重新登录 Minecraft。
        /// 刷新令牌会轮换（微软每次都会返回一个新的），新令牌并入 <paramref name="acc"/>。
        /// <para>失效时抛出 <see cref="AuthException.NeedsRelogin"/> = true 的异常。</para>
        /// </summary>
        public static async Task RefreshAsync(Account acc, CancellationToken ct)
        {
            if (acc == null) throw new ArgumentNullException(nameof(acc));
            if (acc.Type != AccountType.Microsoft) throw new ArgumentException("不是微软账户");
            // True because nothing can be refreshed without a token; the user must sign in again.
            if (string.IsNullOrEmpty(acc.RefreshToken))
                throw new AuthException("微软账户的登录信息不完整，请重新登录", true);
            if (!HasClientId)
                throw new AuthException("刷新微软账户需要 Client ID，但当前没有配置。\n\n" + NoClientIdMessage, true);

            JNode token;
            try
            {
                // Uses the client ID currently in settings, and sends the scope again so the new
                // access token still carries Xbox Live sign-in.
                token = await AccountUtil.RetryStale(() => Http.PostFormAsync(TokenUrl, new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = Settings.MicrosoftClientId.Trim(),
                    ["refresh_token"] = acc.RefreshToken,
                    ["scope"] = Scope
                }, ct)).ConfigureAwait(false);
            }
            catch (HttpStatusException ex) when (ex.Status >= 400 && ex.Status < 500)
            {
                var error = ParseOAuthError(ex.Body, out var description);
                // These three errors mean the grant cannot be used any more, so they are flagged
                // for re-login. Other 4xx errors go through OAuthError, where invalid_grant is
                // flagged the same way.
                if (error == "invalid_grant" || error == "interaction_required" || error == "consent_required")
                    throw new AuthException("微软账户的登录已失效（可能修改过密码或撤销了授权），请重新登录", true, ex);
                throw OAuthError(ex);
            }
            catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
            {
                throw new AuthException("无法连接到微软登录服务器：" + AccountUtil.Short(ex), false, ex);
            }

            var msAccess = token["access_token"].Str;
            if (string.IsNullOrEmpty(msAccess)) throw new AuthException("微软登录服务器没有返回令牌");

            // The Minecraft chain writes into a copy, so a failure partway through leaves acc
            // exactly as it was.
            var tmp = acc.Clone();
            var newRefresh = token["refresh_token"].Str;
            // If no new refresh token is returned, the old one is kept.
            if (!string.IsNullOrEmpty(newRefresh)) tmp.RefreshToken = newRefresh;
            await LoginMinecraftAsync(tmp, msAccess, ct).ConfigureAwait(false);

            // The fields are copied back only after the whole chain has succeeded.
            acc.RefreshToken = tmp.RefreshToken;
            acc.AccessToken = tmp.AccessToken;
            acc.ExpiresAt = tmp.ExpiresAt;
            acc.Xuid = tmp.Xuid;
            acc.Name = tmp.Name;
            acc.Uuid = tmp.Uuid;
            acc.SkinUrl = tmp.SkinUrl;
            Log.Info("微软账户已刷新：" + acc.Name);
        }

        // ============================ Xbox Live / Minecraft ============================

        /// <summary>用微软访问令牌走完 Xbox Live → XSTS → Minecraft → 档案，把得到的账户信息写进 <paramref name="acc"/>。</summary>
        private static async Task LoginMinecraftAsync(Account acc, string msAccessToken, CancellationToken ct)
        {
            // 1) Xbox Live
            JNode xbl;
            try
            {
                // Exchanges the Microsoft access token, sent as an RPS ticket with a "d=" prefix,
                // for an Xbox Live token and user hash (uhs).
                xbl = await AccountUtil.RetryStale(() => Http.PostJsonAsync(XblUrl, JNode.Obj()
                    .Set("Properties", JNode.Obj()
                        .Set("AuthMethod", "RPS")
                        .Set("SiteName", "user.auth.xboxlive.com")
                        .Set("RpsTicket", "d=" + msAccessToken))
                    .Set("RelyingParty", "http://auth.xboxlive.com")
                    .Set("TokenType", "JWT"), null, ct)).ConfigureAwait(false);
            }
            catch (HttpStatusException ex)
            {
                throw new AuthException($"Xbox Live 登录失败（HTTP {ex.Status}）" + Detail(ex), false, ex);
            }
            catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
            {
                throw new AuthException("无法连接到 Xbox Live：" + AccountUtil.Short(ex), false, ex);
            }
            var xblToken = xbl["Token"].Str;
            // The user hash is read from the first xui claim; the token and the hash are both
            // needed for the XSTS step.
            var uhs = xbl["DisplayClaims"]["xui"][0]["uhs"].Str;
            if (string.IsNullOrEmpty(xblToken) || string.IsNullOrEmpty(uhs))
                throw new AuthException("Xbox Live 返回了无法识别的结果");

            // 2) XSTS
            JNode xsts;
            try
            {
                // The relying party is the Minecraft services one, so the resulting XSTS token is
                // accepted by login_with_xbox.
                xsts = await AccountUtil.RetryStale(() => Http.PostJsonAsync(XstsUrl, JNode.Obj()
                    .Set("Properties", JNode.Obj()
                        .Set("SandboxId", "RETAIL")
                        .Set("UserTokens", JNode.Arr().Add(xblToken)))
                    .Set("RelyingParty", "rp://api.minecraftservices.com/")
                    .Set("TokenType", "JWT"), null, ct)).ConfigureAwait(false);
            }
            catch (HttpStatusException ex) when (ex.Status == 401 || ex.Status == 403)
            {
                // 401 and 403 replies carry an XErr code explaining why the account was refused;
                // XstsError turns it into a message.
                throw XstsError(ex);
            }
            catch (HttpStatusException ex)
            {
                throw new AuthException($"XSTS 授权失败（HTTP {ex.Status}）" + Detail(ex), false, ex);
            }
            catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
            {
                throw new AuthException("无法连接到 Xbox Live：" + AccountUtil.Short(ex), false, ex);
            }
            var xstsToken = xsts["Token"].Str;
            if (string.IsNullOrEmpty(xstsToken)) throw new AuthException("XSTS 返回了无法识别的结果");
            var xstsUhs = xsts["DisplayClaims"]["xui"][0]["uhs"].Str ?? uhs;
            var xuid = xsts["DisplayClaims"]["xui"][0]["xid"].Str;

            // 3) Minecraft
            JNode mc;
            try
            {
                // The identity token has the form "XBL3.0 x=<uhs>;<xsts token>".
                mc = await AccountUtil.RetryStale(() => Http.PostJsonAsync(McLoginUrl, JNode.Obj()
                    .Set("identityToken", "XBL3.0 x=" + xstsUhs + ";" + xstsToken), null, ct)).ConfigureAwait(false);
            }
            catch (HttpStatusException ex)
            {
                var detail = AccountUtil.ErrorText(ex.Body) ?? "";
                // A 403 whose error text mentions "app registration" means this client ID has not
                // been approved for the Minecraft API.
                if (ex.Status == 403 && detail.IndexOf("app registration", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new AuthException(
                        "当前 Client ID 还没有获得 Mojang 的 Minecraft API 使用许可。请到 " + ReviewFormUrl + " 提交申请，审核通过后再登录。",
                        false, ex);
                if (ex.Status == 429)
                    throw new AuthException("登录请求过于频繁，请稍等几分钟再试", false, ex);
                throw new AuthException($"Minecraft 服务登录失败（HTTP {ex.Status}）" + Detail(ex), false, ex);
            }
            catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
            {
                throw new AuthException("无法连接到 Minecraft 服务：" + AccountUtil.Short(ex), false, ex);
            }
            var mcToken = mc["access_token"].Str;
            if (string.IsNullOrEmpty(mcToken)) throw new AuthException("Minecraft 服务没有返回令牌");
            // Falls back to 86400 s (one day) when the reply has no expiry.
            var expiresIn = mc["expires_in"].LongOr(86400);

            // 4) 购买记录 + 档案（档案的状态码是 404 时表示“没买 Java 版”）
            var auth = new Dictionary<string, string> { ["Authorization"] = "Bearer " + mcToken };
            // null means ownership is unknown; it stays null if the entitlements lookup fails.
            bool? owns = null;
            // The catch filter swallows every failure except a cancellation that ct itself
            // requested. A timeout surfacing as OperationCanceledException is logged, but user
            // cancellation still propagates.
            try
            {
                var ent = await AccountUtil.RetryStale(() => Http.GetJsonAsync(EntitlementsUrl, ct, auth)).ConfigureAwait(false);
                // A non-empty items array counts as owning the game.
                owns = ent["items"].Count > 0;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
            {
                // 购买记录只用来区分“没买 Java 版”和“买了但没做角色”。查询失败不应该把登录本身判为失败，
                // 因为后面的档案接口会给出结论。
                Log.Warn("查询 Minecraft 购买记录失败（不影响登录）：" + AccountUtil.Short(ex));
            }

            JNode profile;
            try
            {
                profile = await AccountUtil.RetryStale(() => Http.GetJsonAsync(ProfileUrl, ct, auth)).ConfigureAwait(false);
            }
            catch (HttpStatusException ex) when (ex.Status == 404)
            {
                // Only a confirmed true gives the "no profile yet" message; null or false falls
                // through to "not purchased".
                if (owns == true)
                    throw new AuthException("该账号已拥有 Minecraft，但还没有创建角色。请先在 minecraft.net 或官方启动器里设置角色名，然后再登录。", false, ex);
                throw new AuthException("该账号没有购买 Minecraft Java 版", false, ex);
            }
            catch (HttpStatusException ex)
            {
                throw new AuthException($"获取 Minecraft 档案失败（HTTP {ex.Status}）" + Detail(ex), false, ex);
            }
            catch (Exception ex) when (AccountUtil.IsNetworkError(ex))
            {
                throw new AuthException("无法连接到 Minecraft 服务：" + AccountUtil.Short(ex), false, ex);
            }

            // A profile without an id or name is treated as not owning Java Edition.
            var uuid = AccountUtil.NormalizeUuid(profile["id"].Str);
            var name = profile["name"].Str;
            if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(name))
                throw new AuthException("该账号没有购买 Minecraft Java 版");

            acc.Type = AccountType.Microsoft;
            acc.Uuid = uuid;
            acc.Name = name;
            acc.AccessToken = mcToken;
            // The expiry is at least 60 s from now: an expires_in of 30 is stored as 60.
            acc.ExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn));
            // The XSTS xid is used first, then the xuid claim inside the Minecraft token, then
            // whatever acc already held.
            acc.Xuid = string.IsNullOrEmpty(xuid) ? (JwtClaim(mcToken, "xuid") ?? acc.Xuid) : xuid;
            // If the profile lists no skin URL, the previous skin is kept.
            acc.SkinUrl = ActiveSkin(profile) ?? acc.SkinUrl;
        }

        /// <summary>档案里当前激活的皮肤贴图地址。</summary>
        internal static string ActiveSkin(JNode profile)
        {
            // Returns the first ACTIVE skin with a URL (state compared case-insensitively);
            // otherwise the first skin with any URL; null if there are none.
            string any = null;
            foreach (var s in profile["skins"])
            {
                var url = s["url"].Str;
                if (string.IsNullOrEmpty(url)) continue;
                if (string.Equals(s["state"].Str, "ACTIVE", StringComparison.OrdinalIgnoreCase)) return url;
                any = any ?? url;
            }
            return any;
        }

        /// <summary>读取 JWT 里的一个 claim（这里不验证签名，只用来拿 xuid）。</summary>
        private static string JwtClaim(string jwt, string claim)
        {
            try
            {
                // The claims are in the second dot-separated segment, which is base64url without
                // padding.
                var parts = jwt.Split('.');
                if (parts.Length < 2) return null;
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // The alphabet is converted and padding restored: a 10-character payload (10 % 4 =
                // 2) gets "==". A remainder of 1 is not valid base64, so decoding throws and the
                // catch returns null.
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }
                // Any failure, including a null jwt or invalid JSON, ends up in the catch and
                // yields null.
                var json = JNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                return json[claim].Str;
            }
            catch { return null; }
        }

        // ============================ 错误解读 ============================

        private static string ParseOAuthError(string body, out string description)
        {
            description = null;
            // A body that is not a JSON object returns null for both the error and the
            // description.
            if (!JNode.TryParse(body ?? "", out var j) || !j.IsObj) return null;
            description = j["error_description"].Str;
            return j["error"].Str;
        }

        private static AuthException OAuthError(HttpStatusException ex)
        {
            var error = ParseOAuthError(ex.Body, out var description);
            description = description ?? "";
            // Pulls the numeric AADSTS code out of the description for the checks below.
            var m = Regex.Match(description, @"AADSTS(\d+)");
            var code = m.Success ? m.Groups[1].Value : "";

            // The "not found" check must stay ahead of the general invalid_client case below, or
            // it would never be reached.
            if (code == "700016" || code == "700038" || (error == "invalid_client" && description.Contains("not found")))
                return new AuthException("Client ID 无效：在 Azure 里找不到这个应用，请检查 设置 → 账户 里填写的 Client ID", false, ex);
            if (code == "7000218" || code == "70002" || error == "unauthorized_client" || error == "invalid_client")
                return new AuthException("这个 Client ID 不允许设备代码登录：请在 Azure 应用的“身份验证”页面开启“允许公共客户端流”，并确认受支持的账户类型包含个人 Microsoft 账户", false, ex);
            if (error == "invalid_scope")
                return new AuthException("这个 Client ID 无法申请 Xbox Live 权限，请确认应用支持个人 Microsoft 账户", false, ex);
            // Marked true so callers know the user has to sign in again.
            if (error == "invalid_grant")
                return new AuthException("微软账户的登录已失效，请重新登录", true, ex);

            // Fallback message: the OAuth error name, or the HTTP status when there is none, plus
            // the first line of the description.
            var detail = FirstLine(description);
            return new AuthException($"微软登录失败（{error ?? "HTTP " + ex.Status}）" +
                                     (string.IsNullOrEmpty(detail) ? "" : "：" + detail), false, ex);
        }

        private static AuthException XstsError(HttpStatusException ex)
        {
            // XErr stays 0 when the body is not JSON; the default message then shows the HTTP
            // status instead.
            long xerr = 0;
            if (JNode.TryParse(ex.Body ?? "", out var j)) xerr = j["XErr"].Long;
            switch (xerr)
            {
                case 2148916233: return new AuthException("该微软账号没有 Xbox 账户，请先去 xbox.com 创建", false, ex);
                case 2148916235: return new AuthException("该账号所在的国家或地区不能使用 Xbox Live", false, ex);
                case 2148916236:
                case 2148916237: return new AuthException("该账号需要完成成人验证（韩国地区），请先在 xbox.com 完成验证", false, ex);
                case 2148916238: return new AuthException("这是未成年人账号，需要由家长将其加入 Microsoft 家庭组后才能登录", false, ex);
                case 2148916229: return new AuthException("该账号受家长控制限制，需要家长在 Xbox 家庭设置中允许多人游戏", false, ex);
                case 2148916227: return new AuthException("该账号已被 Xbox Live 封禁", false, ex);
                case 2148916234: return new AuthException("该账号还没有接受 Xbox 服务条款，请先登录 xbox.com 完成设置", false, ex);
                default:
                    return new AuthException(xerr != 0
                        ? $"Xbox Live 拒绝了授权（XErr {xerr}）"
                        : $"Xbox Live 拒绝了授权（HTTP {ex.Status}）", false, ex);
            }
        }

        private static string Detail(HttpStatusException ex)
        {
            // Returns "" or a colon-prefixed detail, so callers can append it without checking.
            var d = FirstLine(AccountUtil.ErrorText(ex.Body));
            return string.IsNullOrEmpty(d) ? "" : "：" + d;
        }

        private static string FirstLine(string s)
        {
            // Blank input gives null, which Detail and OAuthError treat as "no detail".
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // Keeps only the first line. After Trim, a line break cannot be at index 0, so i > 0
            // covers every case where one is found.
            var i = s.IndexOfAny(new[] { '\r', '\n' });
            if (i > 0) s = s.Substring(0, i);
            // A 250-character line becomes its first 200 characters followed by "…".
            return s.Length > 200 ? s.Substring(0, 200) + "…" : s;
        }
    }
}
