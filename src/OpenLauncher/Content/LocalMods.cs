using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>
    /// 实例 mods 目录的管理：读取每个 jar 的元数据（fabric.mod.json、quilt.mod.json、
    /// META-INF/mods.toml、META-INF/neoforge.mods.toml、mcmod.info），启用/禁用（.disabled 改名），
    /// 删除，按 SHA-1 到 Modrinth 检查更新并更新。
    /// </summary>
    public static class LocalMods
    {
        /// <summary>
        /// A missing directory gives an empty list. Only .jar and .jar.disabled files count, and
        /// the suffix match ignores case. Unreadable jars are still listed with LoadError set. The
        /// result is sorted by DisplayName, ignoring case.
        /// </summary>
        public static List<LocalMod> Scan(string dir)
        {
            var list = new List<LocalMod>();
            if (!Directory.Exists(dir)) return list;
            foreach (var f in Directory.GetFiles(dir))
            {
                var lower = f.ToLowerInvariant();
                if (!lower.EndsWith(".jar") && !lower.EndsWith(".jar.disabled")) continue;
                list.Add(Read(f));
            }
            return list.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Never throws for bad archive contents: any failure lands in LoadError and the file-level
        /// fields stay filled. Manifests are probed in a fixed order (fabric, quilt, NeoForge/Forge
        /// TOML, mcmod.info) and the first one present wins, so a jar carrying several reports the
        /// earliest.
        /// </summary>
        private static LocalMod Read(string path)
        {
            var fi = new FileInfo(path);
            var m = new LocalMod
            {
                FilePath = path, Size = fi.Length, Modified = fi.LastWriteTime,
                Enabled = !path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase),
            };
            try
            {
                using (var zip = ZipFile.OpenRead(Util.LongPath(path)))
                {
                    string icon = null;
                    string text;
                    if ((text = Util.ReadZipText(zip, "fabric.mod.json")) != null)
                    {
                        var j = ParseLenient(text) ?? throw new InvalidDataException("fabric.mod.json 格式错误");
                        m.Loader = "fabric";
                        m.ModId = j["id"].Str; m.Name = j["name"].Str; m.Version = j["version"].Str; m.Description = j["description"].Str;
                        // Authors may be plain strings or objects with a "name" field; entries
                        // that are neither are dropped.
                        m.Authors = string.Join(", ", j["authors"].Select(a => a.Str ?? a["name"].Str).Where(a => a != null));
                        // "icon" is either a path string or an object of several paths; the last
                        // property's path is taken.
                        icon = j["icon"].Str ?? j["icon"].Props.Select(p => p.Value.Str).LastOrDefault();
                    }
                    else if ((text = Util.ReadZipText(zip, "quilt.mod.json")) != null)
                    {
                        var q = (ParseLenient(text) ?? throw new InvalidDataException("quilt.mod.json 格式错误"))["quilt_loader"];
                        var meta = q["metadata"];
                        m.Loader = "quilt";
                        m.ModId = q["id"].Str; m.Version = q["version"].Str; m.Name = meta["name"].Str; m.Description = meta["description"].Str;
                        m.Authors = string.Join(", ", meta["contributors"].Props.Select(p => p.Key));
                        icon = meta["icon"].Str ?? meta["icon"].Props.Select(p => p.Value.Str).LastOrDefault();
                    }
                    else if ((text = Util.ReadZipText(zip, "META-INF/neoforge.mods.toml") ?? Util.ReadZipText(zip, "META-INF/mods.toml")) != null)
                    {
                        var tables = MiniToml.Parse(text);
                        // Uses the [[mods]] array table when present, else the first table. An
                        // empty parse makes tables[0] throw, which ends up in LoadError.
                        var mod = tables.FirstOrDefault(t => t.IsArray && t.Name == "mods") ?? tables[0];
                        string V(MiniToml.Table t, string k) => t.Values.TryGetValue(k, out var v) ? v : null;
                        // A plain mods.toml still counts as NeoForge when its text contains the
                        // quoted token "neoforge", e.g. a dependency entry.
                        m.Loader = zip.GetEntry("META-INF/neoforge.mods.toml") != null || text.Contains("\"neoforge\"") ? "neoforge" : "forge";
                        m.ModId = V(mod, "modId"); m.Name = V(mod, "displayName"); m.Description = V(mod, "description")?.Trim();
                        m.Authors = V(mod, "authors") ?? V(tables[0], "authors");
                        m.Version = V(mod, "version");
                        // The placeholder is filled from the jar manifest. If the manifest has no
                        // Implementation-Version, the raw placeholder string is kept.
                        if (m.Version != null && m.Version.Contains("${file.jarVersion}"))
                            m.Version = ManifestValue(Util.ReadZipText(zip, "META-INF/MANIFEST.MF"), "Implementation-Version") ?? m.Version;
                        icon = V(mod, "logoFile") ?? V(tables[0], "logoFile");
                    }
                    else if ((text = Util.ReadZipText(zip, "mcmod.info")) != null)
                    {
                        var j = ParseLenient(text) ?? throw new InvalidDataException("mcmod.info 格式错误");
                        // mcmod.info is either a bare array or an object with a modList array; the
                        // first entry is used.
                        var info = j.IsArr ? j[0] : j["modList"][0];
                        m.Loader = "forge";
                        m.ModId = info["modid"].Str; m.Name = info["name"].Str; m.Version = info["version"].Str; m.Description = info["description"].Str;
                        m.Authors = string.Join(", ", info["authorList"].StrList());
                        icon = info["logoFile"].Str;
                    }
                    // Zip entry names have no leading slash, so a path written as "/icon.png" is
                    // trimmed before lookup.
                    if (!string.IsNullOrEmpty(icon)) m.IconBytes = Util.ReadZipBytes(zip, icon.TrimStart('/'));
                }
            }
            catch (Exception ex)
            {
                m.LoadError = ex.Message;
            }
            return m;
        }

        /// <summary>
        /// A null manifest yields null. Keys match ignoring case. Trim drops the trailing \r left
        /// by splitting CRLF lines on \n.
        /// </summary>
        private static string ManifestValue(string manifest, string key)
        {
            foreach (var line in (manifest ?? "").Split('\n'))
                if (line.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase)) return line.Substring(key.Length + 1).Trim();
            return null;
        }

        /// <summary>
        /// 宽松 JSON：mod 作者手写的清单常带注释、尾随逗号、字符串里的原始换行。
        /// 先整理成标准 JSON 再解析；仍然解析不了时返回 null。
        /// </summary>
        public static JNode ParseLenient(string text)
        {
            if (text == null) return null;
            var sb = new StringBuilder(text.Length);
            bool str = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (str)
                {
                    // The escape pair is copied whole, so an escaped quote does not end the
                    // string.
                    if (c == '\\' && i + 1 < text.Length) { sb.Append(c).Append(text[++i]); continue; }
                    if (c == '"') str = false;
                    // Raw control characters inside strings are re-escaped, since strict JSON
                    // rejects them.
                    if (c == '\n') sb.Append("\\n");
                    else if (c == '\r') sb.Append("\\r");
                    else if (c == '\t') sb.Append("\\t");
                    else sb.Append(c);
                    continue;
                }
                if (c == '"') { str = true; sb.Append(c); continue; }
                // Skips to the end of the line; the loop's i++ then steps past the newline.
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    // An unterminated block comment drops the rest of the text. Otherwise i lands
                    // on the closing '/', and the loop's i++ moves past it.
                    i = end < 0 ? text.Length : end + 1;
                    continue;
                }
                if (c == ',')
                {
                    int k = i + 1;
                    while (k < text.Length && char.IsWhiteSpace(text[k])) k++;
                    // The comma is dropped only when the next non-whitespace character closes an
                    // object or array.
                    if (k < text.Length && (text[k] == '}' || text[k] == ']')) continue;   // 尾随逗号
                }
                sb.Append(c);
            }
            // Returns null rather than throwing when the cleaned text still fails to parse.
            return JNode.TryParse(sb.ToString().Trim(), out var node) ? node : null;
        }

        /// <summary>按 SHA-1 到 Modrinth 查实例环境（加载器、游戏版本）下的最新版本，填写 Update 与 ProjectId。</summary>
        public static async Task CheckUpdatesAsync(List<LocalMod> mods, string mc, string loader, CancellationToken ct)
        {
            // Mods without a hash are left untouched and not sent.
            var withHash = mods.Select(m => (mod: m, sha1: m.Sha1)).Where(x => x.sha1 != null).ToList();
            if (withHash.Count == 0) return;
            var found = await ModrinthProvider.LookupUpdatesAsync(withHash.Select(x => x.sha1),
                ModrinthProvider.LoaderFilter(loader), string.IsNullOrEmpty(mc) ? null : new[] { mc }, ct).ConfigureAwait(false);
            foreach (var (mod, sha1) in withHash)
            {
                // A mod with no match on the platform has any earlier Update cleared.
                if (!found.TryGetValue(sha1, out var v)) { mod.Update = null; continue; }
                var latest = ModrinthProvider.ParseVersion(v);
                // If the version cannot be parsed, the previous Update value is left as it was.
                if (latest == null) continue;
                mod.ProjectId = latest.ProjectId;
                // A matching hash means the installed file is already the latest.
                mod.Update = string.Equals(latest.Sha1, sha1, StringComparison.OrdinalIgnoreCase) ? null : latest;
            }
        }

        /// <summary>装上新版本（经 ContentService，旧版本随之移除），保持原来的启用状态。</summary>
        public static async Task UpdateAsync(LocalMod mod, LauncherTask task)
        {
            var update = mod.Update;
            if (update == null) return;
            // Captured before installing, because the new file is always written enabled.
            bool enabled = mod.Enabled;
            var dir = Path.GetDirectoryName(mod.FilePath);
            var installed = await ContentService.InstallAsync(update, dir, false, null, null, task).ConfigureAwait(false);
            // Only the first path returned by the install is tracked.
            mod.FilePath = installed[0];
            mod.Enabled = true;
            mod.Update = null;
            if (!enabled)
            {
                RecycleBin.Delete(mod.FilePath + ".disabled");   // 同名的旧版本（InstallAsync 留着的禁用副本）
                // The old copy above is removed first, so this rename does not collide with an
                // existing file.
                SetEnabled(mod, false);
            }
            mod.RaiseAll();
        }

        public static void SetEnabled(LocalMod mod, bool enabled)
        {
            if (mod.Enabled == enabled) return;
            // A disabled mod's path always ends in ".disabled", so enabling just strips that
            // suffix.
            var target = enabled
                ? mod.FilePath.Substring(0, mod.FilePath.Length - ".disabled".Length)
                : mod.FilePath + ".disabled";
            // File.Move throws if the target name already exists; the mod's state is updated only
            // after the move succeeds.
            File.Move(mod.FilePath, target);
            mod.FilePath = target;
            mod.Enabled = enabled;
        }

        /// <summary>移到回收站，并从资源索引里去掉记录。</summary>
        public static void Delete(LocalMod mod)
        {
            RecycleBin.Delete(mod.FilePath);
            var index = ContentIndex.Load(Path.GetDirectoryName(mod.FilePath));
            // Index entries are keyed by bare file name within the directory.
            index.Remove(mod.FileName);
            index.Save();
        }
    }
}
