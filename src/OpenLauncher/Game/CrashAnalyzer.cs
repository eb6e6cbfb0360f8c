/*
 * Works out why a game run failed by joining the process output with the crash report, JVM error
 * log and latest.log written in the game directory since the run started, then matching the
 * combined text against known failure patterns. Analyze fills a CrashResult through its Add and
 * Suspect methods, which collect reasons, suggestions and mod names without duplicates, and
 * ToString turns the result into a readable report. ExportReport reuses that result, reads the
 * files it points to again, and packs the report, environment details and logs into a zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OpenLauncher.Core;

namespace OpenLauncher.Game;

/// <summary>崩溃分析结果。</summary>
public class CrashResult
{
    /// <summary>
    /// Reasons, Suggestions and SuspectMods keep insertion order, so the report lists causes in the
    /// order Analyze checked them.
    /// </summary>
    public List<string> Reasons = new();
    public List<string> Suggestions = new();
    public List<string> SuspectMods = new();
    /// <summary>
    /// Filtered excerpt built by KeyLines; it is empty when no line matched.
    /// </summary>
    public string KeyLines;
    /// <summary>
    /// These paths stay null when no matching file was written after the run started, and ToString
    /// and ExportReport skip them then.
    /// </summary>
    public string CrashReportPath;
    public string HsErrPath;
    public bool IsUserTriggered;

    public string Summary => Reasons.Count > 0 ? string.Join("；", Reasons) : "没有识别出具体原因";

    /// <summary>
    /// An empty reason is dropped, so a call can add suggestions alone. Both lists ignore exact
    /// duplicates, which matters because the loops in Analyze call Add once per match with the same
    /// text.
    /// </summary>
    internal void Add(string reason, params string[] suggestions)
    {
        if (!string.IsNullOrEmpty(reason) && !Reasons.Contains(reason)) Reasons.Add(reason);
        foreach (var s in suggestions)
            if (!string.IsNullOrEmpty(s) && !Suggestions.Contains(s)) Suggestions.Add(s);
    }

    /// <summary>
    /// Unlike Add, names are trimmed and compared ignoring case, so 'Sodium' and 'sodium ' count
    /// once. A null or blank name, which the regex loops can pass, is ignored.
    /// </summary>
    internal void Suspect(string mod)
    {
        if (string.IsNullOrWhiteSpace(mod)) return;
        mod = mod.Trim();
        if (!SuspectMods.Any(m => string.Equals(m, mod, StringComparison.OrdinalIgnoreCase)))
            SuspectMods.Add(mod);
    }

    /// <summary>
    /// The reasons header is written even when there are no reasons; each other section appears
    /// only when it has content.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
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

/// <summary>
/// 游戏崩溃分析：读游戏输出，加上这次运行在游戏目录里留下的崩溃报告（crash-reports）、
/// JVM 崩溃日志（hs_err_pid*.log）和 logs/latest.log，按常见原因逐条识别。
/// </summary>
public static class CrashAnalyzer
{
    /// <summary>
    /// Only files last written at or after startTime are read, so files from earlier runs are left
    /// out. inst and java may be null: without a game directory only output is analysed, and
    /// without java the bitness and version checks are skipped.
    /// </summary>
    public static CrashResult Analyze(Instance inst, string output, int exitCode, DateTime startTime, JavaInfo java = null)
    {
        var r = new CrashResult();
        string gameDir = inst?.GameDir;
        string crash = null, hsErr = null, latest = null;
        if (gameDir != null)
        {
            r.CrashReportPath = Newest(Path.Combine(gameDir, "crash-reports"), "crash-*.txt", startTime);
            r.HsErrPath = Newest(gameDir, "hs_err_pid*.log", startTime);
            crash = Read(r.CrashReportPath);
            hsErr = Read(r.HsErrPath);
            latest = Read(Newest(Path.Combine(gameDir, "logs"), "latest.log", startTime));
        }
        // Empty sources are dropped before joining, so all can be empty; then no pattern matches
        // and only the exit-code fallback can apply.
        string all = string.Join("\n", new[] { output, crash, latest, hsErr }.Where(t => !string.IsNullOrEmpty(t)));
        r.KeyLines = KeyLines(all);

        // A deliberate debug crash returns at once so that other patterns in the same text don't
        // add misleading reasons.
        if (all.Contains("Manually triggered debug crash"))
        {
            r.IsUserTriggered = true;
            r.Add("手动触发的调试崩溃（按住 F3+C 触发），不是错误");
            return r;
        }

        // 内存
        if (Regex.IsMatch(all, @"java\.lang\.OutOfMemoryError|Could not reserve enough space|insufficient memory for the Java Runtime|Java heap space"))
        {
            // The 32-bit reason is added before the generic memory reason, so it is listed first.
            if (java != null && !java.Is64Bit)
                r.Add("使用了 32 位 Java，最多只能分配约 1 GB 内存", "安装 64 位 Java，并在版本设置里改用它");
            r.Add("游戏内存不足", "在版本设置里调高游戏内存（整合包一般需要 4~8 GB）", "关闭其他占用内存的程序");
        }
        else if (java != null && !java.Is64Bit && inst?.IsModded == true)
            r.Add("使用了 32 位 Java，装了 Mod 的版本很容易因为内存不足崩溃", "安装 64 位 Java，并在版本设置里改用它");

        // Java 版本
        var tooOld = Regex.Match(all, @"class file version (\d+)\.\d+\), this version of the Java Runtime only recognizes class file versions up to (\d+)");
        // need is 0 when the instance or its info is missing. That turns off the comparison below
        // and makes the too-new suggestion fall back to Java 8.
        int need = inst?.Info?.JavaMajor ?? 0;
        if (tooOld.Success)
        {
            // A class file major version is the Java version plus 44, so a message naming class
            // file version 61.0 gives Java 17.
            int major = int.Parse(tooOld.Groups[1].Value) - 44;
            r.Add("Java 版本太旧：需要 Java " + major + " 或更高", "在版本设置里改用 Java " + major + "，或把 Java 设为自动选择");
        }
        else if (java != null && need > 0 && java.Major < need)
            r.Add("Java 版本太旧：这个版本需要 Java " + need + "，当前是 Java " + java.Major, "在版本设置里改用 Java " + need + "，或把 Java 设为自动选择");
        // This check is independent of the too-old branch, so both reasons can appear when the
        // text holds both kinds of message.
        if (Regex.IsMatch(all, @"Unsupported class file major version \d+|cannot be cast to class java\.net\.URLClassLoader|module java\.base does not ""opens"))
            r.Add("Java 版本太新，这个版本（或它的 Mod 加载器）不支持", "改用 Java " + (need > 0 ? need : 8) + "，或把 Java 设为自动选择");

        // 缺少 / 不兼容的 Mod
        var missing = new List<string>();
        // Group 1 is the required mod, 2 the mod asking for it and 3 the version found.
        // '[MISSING]' marks an absent dependency and anything else a wrong version; in both cases
        // the requesting mod is suspected.
        foreach (Match m in Regex.Matches(all, @"Mod ID: '([^']+)', Requested by: '([^']+)', Expected range: '[^']*', Actual version: '([^']*)'"))
        {
            if (m.Groups[3].Value == "[MISSING]") missing.Add(m.Groups[1].Value);
            else r.Add("Mod " + m.Groups[2].Value + " 与 " + m.Groups[1].Value + " " + m.Groups[3].Value + " 版本不兼容", "把 " + m.Groups[1].Value + " 换成 " + m.Groups[2].Value + " 要求的版本");
            r.Suspect(m.Groups[2].Value);
        }
        // The dependency name comes from the quoted "of mod" form (group 2) or the bare "of id"
        // form (group 4), whichever alternative matched.
        foreach (Match m in Regex.Matches(all, @"Mod '([^']+)' \([^)]*\) \S+ requires .*?(?:of mod '([^']+)' \(([^)]*)\)|of ([\w\-.]+)), which is missing"))
        {
            missing.Add(m.Groups[2].Success && m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : m.Groups[4].Value);
            r.Suspect(m.Groups[1].Value);
        }
        // Missing names are gathered first so that all of them appear in one reason, with
        // duplicates removed by Distinct.
        if (missing.Count > 0)
            r.Add("缺少前置 Mod：" + string.Join("、", missing.Distinct()), "下载并安装缺少的前置 Mod（在 Mod 下载里搜索它们的名字）");
        foreach (Match m in Regex.Matches(all, @"Mod '([^']+)' \([^)]*\) \S+ (?:is incompatible with|breaks) .*?mod '([^']+)'"))
        {
            r.Add("Mod " + m.Groups[1].Value + " 与 " + m.Groups[2].Value + " 不兼容", "删除其中一个，或换成兼容的版本");
            r.Suspect(m.Groups[1].Value);
            r.Suspect(m.Groups[2].Value);
        }

        // 重复的 Mod
        var dup = Regex.Matches(all, @"Mod ID '([^']+)' (?:is )?present in multiple|Duplicate mods? (?:found|for modid|ID) *:? *'?([\w\-]+)|Found duplicate mods:?\s*(?:Mod ID: )?'?([\w\-]+)");
        // The exception name alone also counts, so a duplicate can be reported without any mod
        // being suspected.
        if (dup.Count > 0 || all.Contains("DuplicateModsFoundException"))
        {
            r.Add("装了重复的 Mod", "删除重复的 Mod，每个 Mod 只保留一个版本");
            // Each alternative fills only one of the three groups. The first non-empty group is
            // taken, and a null result is ignored by Suspect.
            foreach (Match m in dup) r.Suspect(m.Groups.Cast<Group>().Skip(1).FirstOrDefault(g => g.Success && g.Value.Length > 0)?.Value);
        }

        // Mixin 注入失败、Mod 加载失败
        foreach (Match m in Regex.Matches(all, @"Mixin apply for mod ([\w\-]+) failed|Mixin \[[^\]]+\] from mod ([\w\-]+) failed"))
        {
            // Add removes duplicate reasons, so several failed mixins give one reason while each
            // mod is still suspected.
            r.Add("Mod 的 Mixin 注入失败", "更新或删除下面列出的 Mod；它可能与游戏版本或其他 Mod 不兼容");
            r.Suspect(m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value);
        }
        foreach (Match m in Regex.Matches(all, @"Caught exception from ([^\n(]+?) \(([\w\-]+)\)|due to errors, provided by '([\w\-]+)'|ModLoadingException: ([^\n]+?) has failed to load correctly"))
        {
            r.Add("有 Mod 加载失败", "更新或删除下面列出的 Mod，再试一次");
            // Groups 1 and 2 can both match in the first alternative; First picks group 1, the
            // text before the parenthesis.
            r.Suspect(m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value);
        }

        // 显卡 / OpenGL
        if (Regex.IsMatch(all, @"Pixel format not accelerated|does not appear to support OpenGL|GLFW error 6554\d|OpenGL \d\.\d is required|No OpenGL context|(ig[0-9a-z]+icd(32|64)|atio6axx|atioglxx|nvoglv(32|64))\.dll", RegexOptions.IgnoreCase))
            r.Add("显卡驱动不支持或 OpenGL 出错", "更新显卡驱动（到显卡厂商官网下载）", "笔记本电脑请在显卡设置里让 Java 使用独立显卡");
        else if (!string.IsNullOrEmpty(hsErr) && hsErr.Contains("EXCEPTION_ACCESS_VIOLATION"))
            r.Add("Java 虚拟机崩溃（EXCEPTION_ACCESS_VIOLATION）", "更新显卡驱动", "换一个 Java 版本再试");

        // When nothing was recognised but the process failed, only a generic suggestion is added
        // and Summary keeps its fallback text. A zero exit code with no reasons returns an empty
        // result.
        if (r.Reasons.Count == 0 && exitCode != 0)
            r.Suggestions.Add("查看日志里的报错，或导出错误报告发给 Mod 作者/整合包作者");
        return r;
    }

    /// <summary>
    /// Returns the most recently written file that matches pattern and was written at or after
    /// since. It returns null when the directory is missing, no file qualifies or the listing
    /// throws.
    /// </summary>
    private static string Newest(string dir, string pattern, DateTime since)
    {
        try
        {
            if (!Directory.Exists(dir)) return null;
            return new DirectoryInfo(dir).GetFiles(pattern).Where(f => f.LastWriteTime >= since)
                .OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.FullName;
        }
        catch { return null; }
    }

    /// <summary>
    /// A null path or any read error gives null, which callers treat as no content.
    /// </summary>
    private static string Read(string path)
    {
        try { return path == null ? null : File.ReadAllText(path); }
        catch { return null; }
    }

    /// <summary>关键日志：崩溃描述、异常与报错行（最多 30 行）。</summary>
    private static string KeyLines(string all)
    {
        // A line is kept when it looks like a description, an exception or a loader message, and
        // stack-frame lines starting with "at " are dropped. Trimmed duplicates are removed and
        // the first 30 are kept in source order, so output lines come before those from the report
        // files.
        var lines = all.Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => Regex.IsMatch(l, @"^Description:|Exception|Error|\bFATAL\b|which is missing|Mixin apply|Mod ID: '|failed to load", RegexOptions.IgnoreCase)
                        && !l.TrimStart().StartsWith("at "))
            .Select(l => l.Trim()).Distinct().Take(30);
        return string.Join("\n", lines);
    }

    /// <summary>把分析结果、环境信息和找到的日志打包成一个 zip 放到桌面，返回它的路径。</summary>
    public static string ExportReport(Instance inst, string output, CrashResult result, JavaInfo java)
    {
        // Falls back to the launcher data directory when no desktop folder is available.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop)) desktop = Paths.DataDir;
        Directory.CreateDirectory(desktop);
        // The instance id and a timestamp to the second are passed through SafeFileName to form
        // the name, so two exports in the same second target the same path.
        var file = Path.Combine(desktop, Util.SafeFileName("OpenLauncher 错误报告 " + (inst?.Id ?? "") + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss")) + ".zip");

        var sb = new StringBuilder();
        sb.AppendLine("OpenLauncher " + AppInfo.VersionString + " 错误报告");
        sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("系统：" + Environment.OSVersion);
        sb.AppendLine("Java：" + (java == null ? "未知" : java.Display + "（" + java.JavawPath + "）"));
        if (inst != null)
        {
            sb.AppendLine("版本：" + inst.Id + "（" + inst.Description + "）");
            sb.AppendLine("游戏目录：" + inst.GameDir);
            var mods = Content.LocalMods.Scan(inst.ModsDir);
            if (mods.Count > 0) sb.AppendLine("Mod（" + mods.Count + "）：" + string.Join("、", mods.Select(m => m.FileName)));
        }
        sb.AppendLine();
        sb.Append(result?.ToString() ?? "");

        // ZipArchiveMode.Create needs the file not to exist, so any earlier file with this name is
        // deleted first.
        Util.TryDelete(file);
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            // Entries with null or empty text are skipped, so missing logs leave no empty files;
            // text is written as UTF-8 without a byte-order mark.
            void Add(string name, string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
            }
            Add("报告.txt", sb.ToString());
            Add("游戏输出.log", output);
            if (result?.CrashReportPath != null) Add("crash-reports/" + Path.GetFileName(result.CrashReportPath), Read(result.CrashReportPath));
            if (result?.HsErrPath != null) Add(Path.GetFileName(result.HsErrPath), Read(result.HsErrPath));
            // latest.log is read again here rather than taken from the analysed copy, so it
            // reflects the file at export time.
            if (inst != null) Add("latest.log", Read(Path.Combine(inst.GameDir, "logs", "latest.log")));
            Add("启动器日志.log", Log.RecentText());
        }
        Log.Info("错误报告已导出：" + file);
        return file;
    }
}
