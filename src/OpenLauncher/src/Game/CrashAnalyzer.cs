using System;
using System.Collections.Generic;
using System.Linq;
using OpenLauncher.Core;

namespace OpenLauncher.Game;

/// <summary>崩溃分析结果。</summary>
public class CrashResult
{
    public List<string> Reasons = new();
    public List<string> Suggestions = new();
    public List<string> SuspectMods = new();
    public string KeyLines;
    public string CrashReportPath;
    public string HsErrPath;
    public bool IsUserTriggered;

    public string Summary => Reasons.Count > 0 ? string.Join("；", Reasons) : "没有识别出具体原因";

    internal void Add(string reason, params string[] suggestions)
    {
        if (!string.IsNullOrEmpty(reason) && !Reasons.Contains(reason)) Reasons.Add(reason);
        foreach (var s in suggestions)
            if (!string.IsNullOrEmpty(s) && !Suggestions.Contains(s)) Suggestions.Add(s);
    }

    internal void Suspect(string mod)
    {
        if (string.IsNullOrWhiteSpace(mod)) return;
        mod = mod.Trim();
        if (!SuspectMods.Any(m => string.Equals(m, mod, StringComparison.OrdinalIgnoreCase)))
            SuspectMods.Add(mod);
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("原因：");
        foreach (var r in Reasons) sb.AppendLine("  · " + r);
        if (Suggestions.Count > 0)
        {
            sb.AppendLine("建议：");
            foreach (var s in Suggestions) sb.AppendLine("  · " + s);
        }
        if (SuspectMods.Count > 0)
            sb.AppendLine("可疑的 Mod：" + string.Join("、", SuspectMods));
        if (IsUserTriggered) sb.AppendLine("（手动触发的崩溃）");
        if (!string.IsNullOrEmpty(CrashReportPath)) sb.AppendLine("崩溃报告：" + CrashReportPath);
        if (!string.IsNullOrEmpty(HsErrPath)) sb.AppendLine("JVM 崩溃日志：" + HsErrPath);
        if (!string.IsNullOrEmpty(KeyLines))
        {
            sb.AppendLine();
            sb.AppendLine("关键日志：");
            sb.AppendLine(KeyLines);
        }
        return sb.ToString();
    }
}

/// <summary>游戏崩溃分析。</summary>
public static class CrashAnalyzer
{
    public static CrashResult Analyze(Instance inst, string output, int exitCode, DateTime startTime, JavaInfo java = null) => throw new NotImplementedException("[crash]");
    public static string ExportReport(Instance inst, string output, CrashResult result, JavaInfo java) => throw new NotImplementedException("[crash]");
}
