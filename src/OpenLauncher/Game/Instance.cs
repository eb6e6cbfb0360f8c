/*
 * Wraps one version folder. It loads the version JSON through VersionInfo and a per-version
 * settings JSON, and derives display text, isolation and game directories from the two. The
 * constructor calls Reload, which catches load failures and leaves Info null with LoadError set,
 * so members that read Info fall back to defaults instead of throwing. After Reload, Settings is
 * always a JSON object, and SetSetting writes the file immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    /// <summary>
    /// 一个游戏版本（实例）：版本 JSON + 它自己的设置（存在 &lt;版本目录&gt;/OpenLauncher/settings.json）。
    /// JSON 损坏时不抛异常，而是得到一个 <see cref="IsValid"/> 为 false 的实例。
    /// </summary>
    public class Instance
    {
        public GameRepo Repo { get; }
        public string Id { get; }
        public string Dir => Repo.VersionDir(Id);
        public VersionInfo Info { get; private set; }
        public string LoadError { get; private set; }
        public bool IsValid => Info != null;
        public JNode Settings { get; private set; }

        private string SettingsFile => Path.Combine(Dir, "OpenLauncher", "settings.json");

        public Instance(GameRepo repo, string id)
        {
            Repo = repo;
            Id = id;
            Reload();
        }

        public void Reload()
        {
            try
            {
                Info = VersionInfo.Load(Repo, Id);
                LoadError = null;
            }
            catch (Exception ex)
            {
                Info = null;
                LoadError = ex.Message;
            }
            try
            {
                // A missing settings file gives an empty object.
                Settings = File.Exists(SettingsFile) ? JNode.ParseFile(SettingsFile) : JNode.Obj();
            }
            catch (Exception ex)
            {
                Log.Warn($"版本 {Id} 的设置文件损坏，已忽略：{ex.Message}");
                Settings = null;
            }
            // A corrupt file, or a root that is not an object such as a top-level array, is
            // replaced by an empty object so that indexing and Set work; the next save overwrites
            // the bad file.
            if (Settings == null || !Settings.IsObj) Settings = JNode.Obj();
        }

        /// <summary>
        /// These fall back when the JSON failed to load: no loaders, None, not modded, and a null
        /// version.
        /// </summary>
        public List<LoaderInfo> Loaders => Info?.Loaders ?? new List<LoaderInfo>();
        public LoaderType PrimaryLoader => Info?.PrimaryLoader ?? LoaderType.None;
        public bool IsModded => Info?.IsModded ?? false;
        public string McVersion => Info?.McVersion;

        /// <summary>列表里显示的描述：用户自己写的，否则「加载器 · 游戏版本」。</summary>
        public string Description
        {
            get
            {
                var d = GetSetting("description", "");
                if (!string.IsNullOrWhiteSpace(d)) return d;
                // An invalid version shows a fixed notice unless the user has written a
                // description.
                if (!IsValid) return "版本文件不完整";
                // Each loader is rendered by LoaderInfo.ToString and joined with " + ", followed
                // by " · " and the base version.
                var loaders = Loaders.Count == 0 ? "原版" : string.Join(" + ", Loaders);
                return loaders + " · " + McVersion;
            }
        }

        /// <summary>版本隔离：实例设置 on/off，留空时跟随全局设置（none / modded / all）。</summary>
        public bool Isolated
        {
            get
            {
                // Any instance value other than on or off, including empty, defers to the global
                // setting.
                switch (GetSetting("isolation", ""))
                {
                    case "on": return true;
                    case "off": return false;
                }
                switch (Core.Settings.Isolation)
                {
                    case "all": return true;
                    case "none": return false;
                    // Any other global value, modded included, isolates only modded versions.
                    default: return IsModded;
                }
            }
        }

        /// <summary>
        /// Isolated versions keep mods, saves and packs in their own folder; all others share the
        /// repository root.
        /// </summary>
        public string GameDir => Isolated ? Dir : Repo.Root;
        public string ModsDir => Path.Combine(GameDir, "mods");
        public string ResourcePacksDir => Path.Combine(GameDir, "resourcepacks");
        public string ShaderPacksDir => Path.Combine(GameDir, "shaderpacks");
        public string SavesDir => Path.Combine(GameDir, "saves");
        public string ScreenshotsDir => Path.Combine(GameDir, "screenshots");
        /// <summary>
        /// Natives always sit in the version folder, whatever the isolation setting.
        /// </summary>
        public string NativesDir => Path.Combine(Dir, Id + "-natives");

        /// <summary>
        /// Returns def when the key is absent or its Str is null.
        /// </summary>
        public string GetSetting(string key, string def) => Settings[key].Str ?? def;

        public void SetSetting(string key, JNode value)
        {
            Settings.Set(key, value);
            SaveSettings();
        }

        public void SaveSettings()
        {
            // Save failures are logged rather than thrown, so the change stays in memory but is
            // not on disk.
            try { Settings.SaveFile(SettingsFile, true); }
            catch (Exception ex) { Log.Error($"保存版本 {Id} 的设置失败", ex); }
        }

        public override string ToString() => Id;
    }
}
