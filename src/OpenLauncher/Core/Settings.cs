/*
 * Holds the whole configuration as one in-memory JNode tree, loaded from Paths.Config by Load and
 * written back as a whole file. Set changes the tree under Lock and then arms a single timer, so
 * bursts of changes end in one save. Changed fires on every Set. The typed properties wrap fixed
 * keys and defaults, and a few of them derive values such as clamps or fallbacks instead of
 * returning what is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace OpenLauncher.Core;

/// <summary>
/// 全局配置。单 JSON 文件、带防抖的异步写入、读写走锁（原版的致命问题：每次改一个值都同步写一遍全树，
/// 且无锁，多任务并发会丢数据）。.NET 4.8 有 System.Text.Json？没有。这里自写一份极小的 JSON 读写 <see cref="JNode"/>。
/// </summary>
public static class Settings
{
    /// <summary>
    /// Load replaces the whole tree, so a JNode taken from an earlier GetNode call may no longer be
    /// part of the live configuration.
    /// </summary>
    private static JNode _root = JNode.Obj();
    private static readonly object Lock = new();
    private static Timer? _saveTimer;

    public static event Action? Changed;

    /// <summary>
    /// A missing file keeps the current root, and a file that parses to something other than an
    /// object is replaced by an empty object. A parse or read error copies the bad file to
    /// ".broken", overwriting any older copy, and then starts from an empty object.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(Paths.Config))
            {
                _root = JNode.ParseFile(Paths.Config);
            }
            if (!_root.IsObj)
            {
                _root = JNode.Obj();
            }
        }
        catch (Exception e)
        {
            Log.Error("配置文件损坏，已备份并重置", e);
            try
            {
                File.Copy(Paths.Config, Paths.Config + ".broken", true);
            }
            catch
            {
            }
            _root = JNode.Obj();
        }
    }

    /// <summary>
    /// Save errors are only logged, so a failed write leaves the in-memory tree unchanged and it is
    /// written again on the next save.
    /// </summary>
    public static void SaveNow()
    {
        lock (Lock)
        {
            try
            {
                _root.SaveFile(Paths.Config, true);
            }
            catch (Exception e)
            {
                Log.Error("保存配置失败", e);
            }
        }
    }

    /// <summary>
    /// Debounce: each call throws away the pending timer and starts a new one. For example, three
    /// Sets 100 ms apart produce one save about 400 ms after the last Set.
    /// </summary>
    private static void ScheduleSave()
    {
        lock (Lock)
        {
            _saveTimer?.Dispose();
            // Due time 400 ms with an infinite period, so the timer fires only once.
            _saveTimer = new Timer(_ => SaveNow(), null, 400, Timeout.Infinite);
        }
        // Raised outside the lock, on the thread that called Set, for every change, even though
        // saves are batched.
        Changed?.Invoke();
    }

    // —— 读写接口 ——
    public static string Get(string key, string def = "") => _root[key].Str ?? def;
    /// <summary>
    /// Only a null node falls back to the default. Any other node is read through JNode.Int.
    /// </summary>
    public static int GetInt(string key, int def) => _root[key].IsNull ? def : _root[key].Int;
    public static bool GetBool(string key, bool def) => _root[key].BoolOr(def);
    public static JNode GetNode(string key) => _root[key];

    public static void Set(string key, JNode value)
    {
        lock (Lock)
        {
            _root.Set(key, value);
        }
        ScheduleSave();
    }

    // —— 常用设置（强类型包装，代码里不要到处书写字符串键） ——
    public static SourceMode GameSource { get => (SourceMode)GetInt("download.gameSource", (int)SourceMode.OfficialFirst); set => Set("download.gameSource", (int)value); }
    public static SourceMode ModSource { get => (SourceMode)GetInt("download.modSource", (int)SourceMode.OfficialFirst); set => Set("download.modSource", (int)value); }
    /// <summary>
    /// Clamped on read but stored raw. For example, a stored 500 reads as 128 and a stored 0 reads
    /// as 1.
    /// </summary>
    public static int DownloadThreads { get => Math.Max(1, Math.Min(128, GetInt("download.threads", 32))); set => Set("download.threads", value); }
    public static int SpeedLimitKb { get => GetInt("download.speedLimitKb", 0); set => Set("download.speedLimitKb", value); }

    public static string PreferredContentSource { get => Get("content.source", "modrinth"); set => Set("content.source", value); }
    public static string CurseForgeApiKey { get => Get("content.cfApiKey"); set => Set("content.cfApiKey", value); }

    public static string MicrosoftClientId { get => Get("account.msClientId"); set => Set("account.msClientId", value); }
    public static string SelectedAccount { get => Get("account.selected"); set => Set("account.selected", value); }

    public static string JavaPath { get => Get("launch.java"); set => Set("launch.java", value); }
    public static bool MemoryAuto { get => GetBool("launch.memoryAuto", true); set => Set("launch.memoryAuto", value); }
    public static int MemoryMb { get => GetInt("launch.memoryMb", 4096); set => Set("launch.memoryMb", value); }
    public static string JvmArgs { get => Get("launch.jvmArgs"); set => Set("launch.jvmArgs", value); }
    public static string GameArgs { get => Get("launch.gameArgs"); set => Set("launch.gameArgs", value); }
    public static int WindowWidth { get => GetInt("launch.width", 854); set => Set("launch.width", value); }
    public static int WindowHeight { get => GetInt("launch.height", 480); set => Set("launch.height", value); }
    public static bool Fullscreen { get => GetBool("launch.fullscreen", false); set => Set("launch.fullscreen", value); }
    public static string AfterLaunch { get => Get("launch.after", "minimize"); set => Set("launch.after", value); }
    public static string Isolation { get => Get("launch.isolation", "modded"); set => Set("launch.isolation", value); }
    public static string WindowTitle { get => Get("launch.title"); set => Set("launch.title", value); }

    public static string ThemeColor { get => Get("ui.theme", "#2F7BF5"); set => Set("ui.theme", value); }
    public static string BackgroundImage { get => Get("ui.background"); set => Set("ui.background", value); }
    public static bool AutoCheckUpdate { get => GetBool("update.auto", true); set => Set("update.auto", value); }

    /// <summary>
    /// Entries without a string path are skipped, and a missing name defaults to a generic label.
    /// When nothing valid is stored, the fallback list is built fresh on each read and is not
    /// saved.
    /// </summary>
    public static List<GameFolder> GameFolders
    {
        get
        {
            var list = new List<GameFolder>();
            foreach (var n in _root["game.folders"])
            {
                if (n["path"].Str is { } p)
                {
                    list.Add(new GameFolder { Name = n["name"].StrOr("游戏目录"), Path = p });
                }
            }
            if (list.Count == 0)
            {
                list.Add(new GameFolder { Name = "当前目录", Path = Paths.DefaultGameDir });
                // The path comparison ignores case, so the official folder is not listed twice
                // when it is the same as the default folder.
                if (Directory.Exists(Paths.OfficialGameDir)
                    && !string.Equals(Paths.OfficialGameDir, Paths.DefaultGameDir, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(new GameFolder { Name = "官方启动器目录", Path = Paths.OfficialGameDir });
                }
            }
            return list;
        }
        set
        {
            var arr = JNode.Arr();
            foreach (var f in value)
            {
                arr.Add(JNode.Obj().Set("name", f.Name).Set("path", f.Path));
            }
            Set("game.folders", arr);
        }
    }

    /// <summary>
    /// Because GameFolders always returns at least one entry, the GameFolders[0] fallback cannot be
    /// out of range.
    /// </summary>
    public static string SelectedGameFolder
    {
        get
        {
            var folder = Get("game.folder");
            return !string.IsNullOrEmpty(folder) ? folder : GameFolders[0].Path;
        }
        set => Set("game.folder", value);
    }

    /// <summary>
    /// Versions are kept per folder in a map keyed by the lowercase folder path, so paths that
    /// differ only in case share one selection.
    /// </summary>
    public static string? SelectedVersion
    {
        get => _root["game.selectedVersion"][SelectedGameFolder.ToLowerInvariant()].Str;
        set
        {
            lock (Lock)
            {
                var node = _root["game.selectedVersion"];
                // Creates the map the first time a version is chosen, or replaces a stored value
                // that is not an object.
                if (!node.IsObj)
                {
                    node = JNode.Obj();
                    _root.Set("game.selectedVersion", node);
                }
                node.Set(SelectedGameFolder.ToLowerInvariant(), value);
            }
            ScheduleSave();
        }
    }

    /// <summary>
    /// Returns the key's value as a list of strings. Mirrors uses it to read the names of disabled
    /// mirrors.
    /// </summary>
    public static List<string> ExtraList(string key) => _root[key].StrList();

    public static void SetList(string key, IEnumerable<string> items)
    {
        var arr = JNode.Arr();
        foreach (var s in items)
        {
            arr.Add(s);
        }
        Set(key, arr);
    }
}

/// <summary>
/// Name and path of a game folder as held in the folder list. ToString shows the name followed by
/// the path in parentheses.
/// </summary>
public class GameFolder
{
    public string Name { get; set; }
    public string Path { get; set; }
    public override string ToString() => Name + "  (" + Path + ")";
}
