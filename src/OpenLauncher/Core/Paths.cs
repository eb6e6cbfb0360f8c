/*
 * Decides where the launcher keeps its data. The folder next to the executable is used when a test
 * write there succeeds, and AppData is used otherwise. All other data paths are built under the
 * chosen DataDir, and the subfolder accessors create their folder on each access.
 */
using System;
using System.IO;

namespace OpenLauncher.Core;

/// <summary>
/// 启动器自身的数据目录。
/// 与绝大多数启动器不同：exe 放在哪就把 <c>.minecraft</c> 建在哪，能写就不写 AppData，
/// 方便拿着整个文件夹整体搬迁。
///
/// 数据落盘位置按「是否可写」分两档：
///   1. exe 同级目录（便携模式）——能写就用这里
///   2. AppData——上一档不可写（只读介质等）时
/// </summary>
public static class Paths
{
    /// <summary>
    /// Taken from the running process's main module, so it is the actual executable path regardless
    /// of the working directory.
    /// </summary>
    public static readonly string ExePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
    public static readonly string ExeDir = Path.GetDirectoryName(ExePath);

    /// <summary>
    /// Resolved once during type initialization, so the write probe and the folder creation happen
    /// on the first use of Paths.
    /// </summary>
    public static readonly string DataDir = ResolveDataDir();

    private static string ResolveDataDir()
    {
        // exe 同级能写就便携存放；不可写（只读介质等）才退回 AppData。
        var dir = CanWrite(ExeDir)
            ? Path.Combine(ExeDir, "OpenLauncher")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OpenLauncher");
        // Creating a folder that already exists does nothing, so this is safe to repeat on every
        // start.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Config => Path.Combine(DataDir, "config.json");
    public static string Accounts => Path.Combine(DataDir, "accounts.dat");
    /// <summary>
    /// Each access calls Ensure, so callers can write into these folders straight away even if
    /// someone deleted them while the launcher was running.
    /// </summary>
    public static string Cache => Ensure(Path.Combine(DataDir, "cache"));
    public static string Logs => Ensure(Path.Combine(DataDir, "logs"));
    public static string Temp => Ensure(Path.Combine(DataDir, "temp"));
    public static string JavaRuntimes => Ensure(Path.Combine(DataDir, "java"));
    public static string Tools => Ensure(Path.Combine(DataDir, "tools"));

    /// <summary>默认游戏目录 = <c>./.minecraft</c>（贴近原版习惯，且整组可搬迁）。</summary>
    public static string DefaultGameDir => Path.Combine(ExeDir, ".minecraft");
    /// <summary>
    /// Lies under AppData whatever mode is active. Settings adds it as a second game folder only if
    /// it exists and differs from the default one.
    /// </summary>
    public static string OfficialGameDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");

    public static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Tests writability by actually creating and deleting a probe file instead of reading
    /// permissions. Any exception, including one thrown by the delete after a successful write,
    /// returns false.
    /// </summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, ".ol_write_test");
            File.WriteAllText(probe, "1");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
