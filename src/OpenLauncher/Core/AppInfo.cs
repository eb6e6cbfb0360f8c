/*
 * Exposes build-time constants: the assembly version as a three-part string (0.0.0 when the
 * assembly has no version), plus the built-in trusted release keys and default update sources.
 */
using System.Collections.Generic;
using System.Reflection;

namespace OpenLauncher.Core;

public static class AppInfo
{
    /// <summary>程序集版本（x.y.z）。</summary>
    public static string VersionString { get; } =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>发布时填写的内置信息。含 "@@" 的占位值会被更新模块跳过。</summary>
public static class Branding
{
    /// <summary>内置信任的发布公钥（RSA XML）。发布时把 @@ 占位替换为真实公钥。</summary>
    public static readonly IReadOnlyList<string> TrustedKeys = new[] { "@@RELEASE_PUBLIC_KEY@@" };

    /// <summary>内置更新源（签名清单地址）。发布者在这里填写自己的地址；留空时用户可在设置里添加。</summary>
    public static readonly IReadOnlyList<string> DefaultUpdateSources = new string[0];
}
