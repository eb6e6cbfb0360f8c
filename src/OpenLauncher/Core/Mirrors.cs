/*
 * Turns one download URL into an ordered list of URLs to try, so download clients only ever hand
 * in their own URL and all source-priority choices are made here. Rules are built lazily from
 * custom settings, remote settings and the built-in table, then cached until Reload. Expand
 * matches a URL against the rules by prefix, orders the original and the rewritten URLs by the
 * configured source mode, then moves hosts that have failed too often to the end. ProbeAsync,
 * ReportFailure and ReportSuccess all write the shared per-host failure counts that this final
 * ordering reads.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace OpenLauncher.Core;

/// <summary>
/// URL 改写引擎。核心契约：`Downloader`、`WebClient` 这些客户端永远只认识「下载项自己带的 URL」，
/// 因此所有「哪个源优先」的决策都集中在这里，一处改动全局生效。
/// </summary>
public static class Mirrors
{
    // 改写规则列表只算一次并缓存，Reload 后下次读取时重建。
    private static List<MirrorRule> _rules;

    /// <summary>当前生效的全部改写规则：用户规则 → 远程规则 → 内置兜底，重复和已停用的被剔除。</summary>
    public static List<MirrorRule> Rules => _rules ??= Compute();

    /// <summary>设置变更或远程规则刷新时调用，下次读取即重建。</summary>
    public static void Reload() => _rules = null;

    /// <summary>当前规则里出现的全部镜像名（去重）。</summary>
    public static IEnumerable<string> MirrorNames => Rules.Select(r => r.Name).Distinct();

    /// <summary>
    /// Order sets priority, because the GroupBy below keeps only the first rule for each name and
    /// From pair. A custom rule with the same name and From as a built-in one therefore replaces
    /// it, and the remote list sits in between. The pair key is compared case-sensitively, but
    /// disabled names are matched ignoring case.
    /// </summary>
    private static List<MirrorRule> Compute()
    {
        var all = new List<MirrorRule>();
        foreach (var n in Settings.GetNode("mirror.custom"))
        {
            all.Add(MirrorRule.FromJson(n));
        }
        // 远程规则插在 custom 之后、内置 builtin 之前。
        foreach (var n in Settings.GetNode("mirror.remote"))
        {
            all.Add(MirrorRule.FromJson(n));
        }
        all.AddRange(Builtin);
        var disabled = new HashSet<string>(Settings.ExtraList("mirror.disabled"), System.StringComparer.OrdinalIgnoreCase);
        return all
            .Where(r => !string.IsNullOrEmpty(r.From) && !string.IsNullOrEmpty(r.To) && !disabled.Contains(r.Name))
            .GroupBy(r => r.Name + "|" + r.From)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>内置规则（用户可通过自定义规则覆盖或停用）。</summary>
    public static readonly MirrorRule[] Builtin =
    {
        // ===== 游戏资源 =====
        new("game", "BMCLAPI", "https://piston-meta.mojang.com/",            "https://bmclapi2.bangbang93.com/"),
        new("game", "BMCLAPI", "https://launchermeta.mojang.com/",           "https://bmclapi2.bangbang93.com/"),
        new("game", "BMCLAPI", "https://piston-data.mojang.com/",            "https://bmclapi2.bangbang93.com/"),
        new("game", "BMCLAPI", "https://launcher.mojang.com/",               "https://bmclapi2.bangbang93.com/"),
        new("game", "BMCLAPI", "https://resources.download.minecraft.net/",  "https://bmclapi2.bangbang93.com/assets/"),
        new("game", "BMCLAPI", "https://libraries.minecraft.net/",           "https://bmclapi2.bangbang93.com/maven/"),
        new("game", "BMCLAPI", "https://maven.minecraftforge.net/",          "https://bmclapi2.bangbang93.com/maven/"),
        new("game", "BMCLAPI", "https://files.minecraftforge.net/maven/",    "https://bmclapi2.bangbang93.com/maven/"),
        new("game", "BMCLAPI", "https://maven.neoforged.net/releases/",      "https://bmclapi2.bangbang93.com/maven/"),
        new("game", "BMCLAPI", "https://meta.fabricmc.net/",                 "https://bmclapi2.bangbang93.com/fabric-meta/"),
        new("game", "BMCLAPI", "https://maven.fabricmc.net/",                "https://bmclapi2.bangbang93.com/maven/"),
        new("game", "BMCLAPI", "https://maven.quiltmc.org/repository/release/", "https://bmclapi2.bangbang93.com/maven/"),
        new("game", "BMCLAPI", "https://authlib-injector.yushi.moe/",        "https://bmclapi2.bangbang93.com/mirrors/authlib-injector/"),
        // ===== Modrinth / CurseForge =====
        new("mod",  "MCIM",    "https://api.modrinth.com/",                  "https://mod.mcimirror.top/modrinth/"),
        new("mod",  "MCIM",    "https://cdn.modrinth.com/",                  "https://mod.mcimirror.top/"),
        new("mod",  "MCIM",    "https://api.curseforge.com/",                "https://mod.mcimirror.top/curseforge/"),
        new("mod",  "MCIM",    "https://edge.forgecdn.net/",                 "https://mod.mcimirror.top/"),
        new("mod",  "MCIM",    "https://mediafilez.forgecdn.net/",           "https://mod.mcimirror.top/"),
    };

    /// <summary>对一个下载 URL 产出按优先级排序的实际尝试列表（第一个等于原 URL 时即为官方优先）。</summary>
    public static List<string> Expand(string url)
    {
        var outList = new List<string>();
        if (string.IsNullOrEmpty(url))
        {
            return outList;
        }
        // Matches keep rule order, so the first match decides the group, and rewrites are tried in
        // the same order as the rules.
        var matches = Rules.Where(r => url.StartsWith(r.From, System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            outList.Add(url);
            return outList;
        }
        // A group of "mod" selects the mod source setting, and every other group uses the game
        // source setting.
        var mode = matches[0].Group == "mod" ? Settings.ModSource : Settings.GameSource;
        // Each match swaps its From prefix for its To and keeps the rest of the URL. For example,
        // if the URL is From plus "a/b.jar", the rewrite is To plus "a/b.jar". Distinct removes
        // the repeats that occur when several rules point to the same target.
        var rewrites = matches.Select(r => r.To + url.Substring(r.From.Length)).Distinct().ToList();
        switch (mode)
        {
            case SourceMode.OfficialFirst:
                outList.Add(url);
                outList.AddRange(rewrites);
                break;
            case SourceMode.OfficialOnly:
                outList.Add(url);
                break;
            // Any mode other than the two above puts the mirrors first and keeps the original URL
            // as the last fallback.
            default:
                outList.AddRange(rewrites);
                outList.Add(url);
                break;
        }
        // 失败次数达到阈值的 host 沉到下面，其余保留各自的相对顺序。
        return outList
            .Select((u, i) => (u, i))
            .OrderBy(t => Failures.TryGetValue(Host(t.u), out var f) && f >= FailureThreshold ? 1 : 0)
            .ThenBy(t => t.Item2)
            .Select(t => t.u)
            .ToList();
    }

    /// <summary>
    /// 启动时对每个镜像 host 做一次有界的 HEAD（6 秒超时），失败、超时或返回 5xx 的 host
    /// 直接登记到失败阈值，让本次会话的 URL 排序把它们沉到后面。
    /// 失败靠 ReportSuccess 清除。
    /// </summary>
    public static async Task ProbeAsync()
    {
        // Builds one probe target per lowercase host of the rule targets. A target that cannot be
        // parsed as a Uri is skipped instead of failing the whole probe.
        var targets = Rules
            .Select(r => { try { return new System.Uri(r.To); } catch { return null; } })
            .Where(u => u != null)
            .GroupBy(u => u.Host.ToLowerInvariant())
            .Select(g => g.First())
            .ToList();
        await Task.WhenAll(targets.Select(async uri =>
        {
            var host = uri.Host.ToLowerInvariant();
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(6));
                // HEAD goes to the root of the scheme and authority only, not to the rule path.
                // Reading headers only is enough to get the status code.
                using var res = await Http.Client.SendAsync(
                    new HttpRequestMessage(HttpMethod.Head, uri.GetLeftPart(System.UriPartial.Authority) + "/"),
                    HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // 4xx counts as reachable. Only 5xx is turned into an exception, so that it takes
                // the same failure path as timeouts and network errors.
                if ((int)res.StatusCode >= 500)
                {
                    throw new System.Exception("HTTP " + (int)res.StatusCode);
                }
            }
            catch (System.Exception e)
            {
                // 登记「已失败」到阈值，本次会话的排序会把该 host 的候选沉到后面。
                Failures[host] = FailureThreshold;
                Log.Info("镜像 " + host + " 暂时不可用（" + e.GetBaseException().Message + "），本次先优先用其他来源");
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Once a host reaches this many recorded failures, Expand moves its URLs below all others. For
    /// example, with [mirror, official] and 3 failures on the mirror host, the result is [official,
    /// mirror].
    /// </summary>
    private const int FailureThreshold = 3;

    // host 级失败计数
    private static readonly ConcurrentDictionary<string, int> Failures = new();

    /// <summary>
    /// Concurrent updates matter here because probes and downloads report failures in parallel.
    /// Each call adds one, starting at 1 for a new host.
    /// </summary>
    public static void ReportFailure(string url) => Failures.AddOrUpdate(Host(url), 1, (_, v) => v + 1);

    /// <summary>
    /// Any success clears the host entirely, so one good download brings a host back up to its
    /// normal position.
    /// </summary>
    public static void ReportSuccess(string url) => Failures.TryRemove(Host(url), out _);

    /// <summary>
    /// The key is the lowercase host, so every URL on the same server shares one counter. If the
    /// URL cannot be parsed, the raw string itself becomes the key.
    /// </summary>
    public static string Host(string url)
    {
        try
        {
            return new System.Uri(url).Host.ToLowerInvariant();
        }
        catch
        {
            return url;
        }
    }
}
