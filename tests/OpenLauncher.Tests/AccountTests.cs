/*
 * Tests account handling against a fake authentication server running in-process. FakeYggdrasil
 * registers handlers on a LocalServer and keeps an in-memory table keyed by access token; each
 * entry holds the client token, the bound profile and a validity flag. Expire and Revoke let a
 * test change token state between calls. The tests cover offline names and UUIDs; login, profile
 * choice, validation and refresh at launch; the agent download through a mirrored local source;
 * the Microsoft path with no client ID; and which errors count as transient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using OpenLauncher.Accounts;
using OpenLauncher.Core;
using Xunit;

namespace OpenLauncher.Tests;

/// <summary>最小的 Yggdrasil 服务：自己签发令牌、校验令牌，按 authlib-injector 规范应答。</summary>
internal sealed class FakeYggdrasil
{
    /// <summary>
    /// The profile stays null until a refresh binds one. When valid is false, validate answers 403
    /// but refresh still succeeds.
    /// </summary>
    readonly Dictionary<string, (string client, string profile, bool valid)> _tokens = new();
    /// <summary>
    /// Every successful login lists these two profiles in this order, and refresh looks profiles up
    /// here by id.
    /// </summary>
    readonly (string id, string name)[] _profiles = { ("0123456789abcdef0123456789abcdef", "Steve"), ("fedcba9876543210fedcba9876543210", "Alex") };
    public string Api { get; }

    public FakeYggdrasil(LocalServer srv)
    {
        Api = srv.Url + "/api/yggdrasil";
        srv.Serve("/", "<html>皮肤站首页</html>");
        // The header on the site root points to the API path. ResolveApiAsync, given only a host,
        // reaches the API through this header.
        srv.Header("/", "X-Authlib-Injector-API-Location", "/api/yggdrasil/");
        // serverName here is what the tests later expect as TypeText and inside the prefetched JVM
        // argument.
        srv.Serve("/api/yggdrasil", JNode.Obj().Set("meta", JNode.Obj().Set("serverName", "测试皮肤站")).Set("skinDomains", JNode.Arr()));
        // Only this one username and password pair is accepted; anything else gets a 403 error
        // body. On success the token is issued with no profile bound, and both profiles are
        // listed.
        srv.Handle("/api/yggdrasil/authserver/authenticate", r =>
        {
            var b = JNode.Parse(r.Body);
            if (b["username"].Str != "player@example.com" || b["password"].Str != "secret")
                return (403, "{\"error\":\"ForbiddenOperationException\",\"errorMessage\":\"Invalid credentials.\"}");
            var token = Issue(b["clientToken"].Str, null);
            var profiles = JNode.Arr();
            foreach (var p in _profiles) profiles.Add(JNode.Obj().Set("id", p.id).Set("name", p.name));
            return (200, JNode.Obj().Set("accessToken", token).Set("clientToken", b["clientToken"].Str).Set("availableProfiles", profiles).ToJson());
        });
        // Needs a known access token whose client token matches, otherwise 403. The profile is the
        // requested one or the token's current binding, and a token already bound to another
        // profile gets 400. The old token is removed and a new one issued, so every refresh
        // rotates it. Example: login gives T0 with no profile, and refresh with Alex's id gives T1
        // bound to Alex.
        srv.Handle("/api/yggdrasil/authserver/refresh", r =>
        {
            var b = JNode.Parse(r.Body);
            if (!_tokens.TryGetValue(b["accessToken"].Str ?? "", out var t) || t.client != b["clientToken"].Str)
                return (403, "{\"error\":\"ForbiddenOperationException\",\"errorMessage\":\"Invalid token.\"}");
            var wanted = b["selectedProfile"]["id"].Str ?? t.profile;
            if (t.profile != null && wanted != t.profile) return (400, "{\"errorMessage\":\"Access token already has a profile assigned.\"}");
            _tokens.Remove(b["accessToken"].Str);
            var token = Issue(t.client, wanted);
            var p = _profiles.First(x => x.id == wanted);
            return (200, JNode.Obj().Set("accessToken", token).Set("clientToken", t.client)
                .Set("selectedProfile", JNode.Obj().Set("id", p.id).Set("name", p.name)).ToJson());
        });
        // Answers 204 with an empty body only for a known, valid token with a matching client
        // token; otherwise 403. Unlike refresh, validation never rotates the token.
        srv.Handle("/api/yggdrasil/authserver/validate", r =>
        {
            var b = JNode.Parse(r.Body);
            return _tokens.TryGetValue(b["accessToken"].Str ?? "", out var t) && t.valid && t.client == b["clientToken"].Str
                ? (204, "") : (403, "{\"error\":\"ForbiddenOperationException\",\"errorMessage\":\"Invalid token.\"}");
        });
    }

    /// <summary>
    /// Tokens are new GUIDs in "N" format (32 hex digits) and start out valid.
    /// </summary>
    string Issue(string client, string profile)
    {
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = (client, profile, true);
        return token;
    }

    /// <summary>令牌暂时失效（validate 不过，但还能 refresh）。</summary>
    public void Expire(string token) => _tokens[token] = _tokens[token] with { valid = false };
    /// <summary>
    /// Removes the token, so validate and refresh both answer 403 afterwards.
    /// </summary>
    public void Revoke(string token) => _tokens.Remove(token);
}

public class AccountTests
{
    [Fact]
    public async Task Offline_NameRulesUuidAndLaunchValues()
    {
        // Create rejects an empty name, a name longer than 16 characters, a name with a space, and
        // a malformed explicit UUID.
        Assert.Throws<ArgumentException>(() => OfflineAuth.Create(""));
        Assert.Throws<ArgumentException>(() => OfflineAuth.Create("a_name_longer_than16"));
        Assert.Throws<ArgumentException>(() => OfflineAuth.Create("two words"));
        Assert.Throws<ArgumentException>(() => OfflineAuth.Create("Steve", "not-a-uuid"));
        // Non-ASCII and very short names are accepted with a warning; letters, digits and an
        // underscore pass with no warning.
        Assert.True(OfflineAuth.IsValidName("史蒂夫", out var warn) && warn != null);
        Assert.True(OfflineAuth.IsValidName("ab", out warn) && warn != null);
        Assert.True(OfflineAuth.IsValidName("Notch_1", out warn) && warn == null);

        // Create trims surrounding whitespace before storing the name.
        var acc = OfflineAuth.Create(" Notch ");
        Assert.Equal("Notch", acc.Name);
        Assert.Equal("b50ad385-829d-3141-a216-7e7d7539ba7f", acc.UuidDashed);   // 与 Java UUID.nameUUIDFromBytes 一致
        // An explicit dashed, upper-case UUID is stored as 32 lower-case hex digits without
        // dashes.
        Assert.Equal("0123456789abcdef0123456789abcdef", OfflineAuth.Create("Steve", "01234567-89AB-CDEF-0123-456789ABCDEF").Uuid);

        // An offline account needs no task. It yields user type "legacy", a 32-character access
        // token and no extra JVM arguments. A null account throws AuthException.
        var auth = await AccountService.PrepareAsync(acc, null, default);
        Assert.Equal("Notch", auth.PlayerName);
        Assert.Equal(acc.Uuid, auth.Uuid);
        Assert.Equal("legacy", auth.UserType);
        Assert.Equal(32, auth.AccessToken.Length);
        Assert.Empty(auth.ExtraJvmArgs);
        await Assert.ThrowsAsync<AuthException>(() => AccountService.PrepareAsync(null, null, default));
    }

    [Fact]
    public async Task External_ResolveLoginChooseProfileValidateRefreshAndAgent()
    {
        using var srv = new LocalServer();
        var ygg = new FakeYggdrasil(srv);

        var api = await YggdrasilAuth.ResolveApiAsync(srv.Url.Replace("http://", ""), default);   // 只填主机名，经 API 地址指示头找到 API
        Assert.Equal(ygg.Api, api);
        // The 403 from a wrong password surfaces as an AuthException that needs relogin and
        // carries the server's errorMessage.
        var bad = await Assert.ThrowsAsync<AuthException>(() => YggdrasilAuth.LoginAsync(api, "player@example.com", "wrong", default));
        Assert.True(bad.NeedsRelogin);
        Assert.Contains("Invalid credentials", bad.Message);

        var profiles = await YggdrasilAuth.LoginAsync(api, "player@example.com", "secret", default);
        Assert.Equal(new[] { "Steve", "Alex" }, profiles.Select(p => p.Name));
        Assert.All(profiles, p => Assert.True(p.ProfilePending));
        Assert.Equal("测试皮肤站", profiles[1].TypeText);

        // Selection goes through refresh, so the token changes and the account is no longer
        // pending.
        var alex = await YggdrasilAuth.SelectProfileAsync(profiles[1], profiles[1].Uuid, profiles[1].Name, default);
        Assert.False(alex.ProfilePending);
        Assert.NotEqual(profiles[0].AccessToken, alex.AccessToken);
        Assert.True(await YggdrasilAuth.ValidateAsync(alex, default));

        // 启动：令牌失效 → 刷新；authlib-injector 从（本地的）镜像下载
        var jar = FakeMojang.Zip(("META-INF/MANIFEST.MF", "Premain-Class: moe.yushi.authlibinjector.Premain"));
        srv.Mirror("https://authlib-injector.yushi.moe/", "ali");
        srv.Serve("/ali/artifact/latest.json", JNode.Obj().Set("version", "1.2.5")
            .Set("download_url", "https://authlib-injector.yushi.moe/artifact/53/authlib-injector-1.2.5.jar")
            .Set("checksums", JNode.Obj().Set("sha256", Convert.ToHexString(SHA256.HashData(jar)).ToLowerInvariant())));
        srv.Serve("/ali/artifact/53/authlib-injector-1.2.5.jar", jar);
        var old = alex.AccessToken;
        // Expiring the token makes validation fail, so PrepareAsync must refresh. The new token is
        // written back into the same account object.
        ygg.Expire(old);
        var auth = await AccountService.PrepareAsync(alex, new LauncherTask(), default);
        Assert.NotEqual(old, alex.AccessToken);
        Assert.Equal(alex.AccessToken, auth.AccessToken);
        Assert.Equal("Alex", auth.PlayerName);
        Assert.Equal("mojang", auth.UserType);
        // Three JVM arguments: index 0 is the javaagent path with "=" plus the API address
        // appended, and index 2 is the base64 server metadata.
        Assert.Equal(3, auth.ExtraJvmArgs.Count);
        Assert.StartsWith("-javaagent:", auth.ExtraJvmArgs[0]);
        Assert.EndsWith("authlib-injector-1.2.5.jar=" + api, auth.ExtraJvmArgs[0]);
        // The range drops the "-javaagent:" prefix and, via ^(api.Length + 1), the "=" and the API
        // address, leaving the local jar path. The file there must equal the served bytes.
        Assert.Equal(jar, System.IO.File.ReadAllBytes(auth.ExtraJvmArgs[0]["-javaagent:".Length..^(api.Length + 1)]));
        var prefetched = auth.ExtraJvmArgs[2]["-Dauthlibinjector.yggdrasil.prefetched=".Length..];
        Assert.Equal("测试皮肤站", JNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(prefetched)))["meta"]["serverName"].Str);

        // 待选角色的账户在启动时先选角色
        var steve = (await YggdrasilAuth.LoginAsync(api, "player@example.com", "secret", default))[0];
        // The first login profile is still pending, so PrepareAsync selects it before building the
        // launch values.
        var steveAuth = await AccountService.PrepareAsync(steve, null, default);
        Assert.False(steve.ProfilePending);
        Assert.Equal("Steve", steveAuth.PlayerName);

        // 令牌被吊销：刷新要求重新登录，不按网络问题处理
        ygg.Revoke(alex.AccessToken);
        // After revocation the refresh gets a 403. That becomes NeedsRelogin and is not transient,
        // so it is not treated as a network error.
        var relogin = await Assert.ThrowsAsync<AuthException>(() => AccountService.PrepareAsync(alex, null, default));
        Assert.True(relogin.NeedsRelogin);
        Assert.False(AccountService.IsTransient(relogin));
    }

    [Fact]
    public async Task Microsoft_WithoutClientIdExplains()
    {
        // Settings is static, so clearing the client id here affects later tests too. Starting a
        // login then fails with the fixed message, and refreshing demands a relogin.
        Settings.MicrosoftClientId = "";
        var ex = await Assert.ThrowsAsync<AuthException>(() => MicrosoftAuth.StartAsync(default));
        Assert.Equal(MicrosoftAuth.NoClientIdMessage, ex.Message);
        var acc = new Account { Type = AccountType.Microsoft, Name = "Steve", RefreshToken = "r" };
        var refresh = await Assert.ThrowsAsync<AuthException>(() => MicrosoftAuth.RefreshAsync(acc, default));
        Assert.True(refresh.NeedsRelogin);
    }

    [Fact]
    public void IsTransient_ByErrorKind()
    {
        // Network errors, timeouts, 503 and 429 are transient; 404 is not. An AuthException is
        // transient only when it does not need relogin and wraps a transient inner error.
        Assert.True(AccountService.IsTransient(new HttpRequestException("down")));
        Assert.True(AccountService.IsTransient(new TimeoutException()));
        Assert.True(AccountService.IsTransient(new HttpStatusException("u", 503)));
        Assert.True(AccountService.IsTransient(new HttpStatusException("u", 429)));
        Assert.False(AccountService.IsTransient(new HttpStatusException("u", 404)));
        Assert.True(AccountService.IsTransient(new AuthException("x", false, new HttpRequestException("down"))));
        Assert.False(AccountService.IsTransient(new AuthException("x", true, new HttpRequestException("down"))));
        Assert.False(AccountService.IsTransient(new AuthException("x")));
    }
}
