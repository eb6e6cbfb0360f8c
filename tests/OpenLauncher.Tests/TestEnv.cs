/*
 * Runs once when the test assembly loads: deletes the launcher's cache, tools, Java runtime and
 * temp folders and its config file, then loads settings afresh.
 */
using System.IO;
using System.Runtime.CompilerServices;
using OpenLauncher.Core;

namespace OpenLauncher.Tests;

/// <summary>启动器把数据放在进程 exe 旁边（测试里是 dotnet 宿主旁边）：每次测试运行前清掉上次留下的缓存与设置。</summary>
internal static class TestEnv
{
    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var d in new[] { Paths.Cache, Paths.Tools, Paths.JavaRuntimes, Paths.Temp })
            try { Directory.Delete(d, true); } catch { }
        try { File.Delete(Paths.Config); } catch { }
        Settings.Load();
    }
}
