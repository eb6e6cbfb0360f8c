/*
 * Keeps a per-instance JSON map from each file name to the source, project id, file id, SHA-1 and
 * optional title it came from, stored as a hidden file in the instance folder. Load reads it,
 * falling back to an empty map on any error. Set and Remove edit the map in memory, and Save
 * merges the on-disk copy back in before writing, so several index objects for one folder can save
 * without dropping each other's entries. ProjectOf, ExistingFilesOf and PresentProjects answer
 * from the map plus file-existence checks only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>实例资源索引：一个小 JSON，记录每个文件来自哪个项目。
    /// 让"检查更新 / 查看内容"在不碰网络、不算哈希的情况下立即出结果。</summary>
    public class ContentIndex
    {
        public const string FileName = ".openlauncher-index.json";

        public string Dir { get; }
        private readonly JNode _files;
        /// <summary>
        /// Names removed through this object, compared case-insensitively; Save consults it so that
        /// merging the disk copy does not bring those entries back.
        /// </summary>
        private readonly HashSet<string> _removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Static, so one lock serializes every Load and Save across all instances and folders.
        /// </summary>
        static readonly object Lock = new object();
        private ContentIndex(string dir, JNode files) { Dir = dir; _files = files; }

        public static ContentIndex Load(string dir)
        {
            JNode files = null;
            try
            {
                var path = Path.Combine(dir, FileName);
                lock (Lock) if (File.Exists(path)) files = JNode.ParseFile(path)["files"];
            }
            catch (Exception ex) { Log.Warn("资源索引损坏，已忽略：" + ex.Message); }
            // A missing file, a missing or non-object "files" node, or a parse error all give an
            // empty map.
            return new ContentIndex(dir, files != null && files.IsObj ? files : JNode.Obj());
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var path = Path.Combine(Dir, FileName);
                lock (Lock)
                {
                    // If the disk copy can't be read, the merge is skipped and the current map is
                    // written over it.
                    try
                    {
                        if (File.Exists(path))
                            // 批量检查、一键更新会并发 Save：每次先把磁盘上的记录
                            // 并进来再写，避免先写的任务丢了后写任务的条目
                            foreach (var kv in JNode.ParseFile(path)["files"].Props)
                                if (!_files.Has(kv.Key) && !_removed.Contains(kv.Key)) _files.Set(kv.Key, kv.Value);
                    }
                    catch { }
                    // In-memory entries win over disk ones with the same name; e.g. memory {a, b},
                    // disk {a, c}, nothing removed → writes a (memory's version), b and c.
                    JNode.Obj().Set("version", 1).Set("files", _files).SaveFile(path, true);
                }
            }
            catch (Exception ex) { Log.Warn("保存资源索引失败：" + ex.Message); }
        }

        /// <summary>
        /// Anything other than CurseForge maps to the modrinth prefix, e.g. (CurseForge, "123") →
        /// "curseforge:123"; ProjectOf builds keys in the same form.
        /// </summary>
        public static string Key(ContentSource s, string projectId)
            => (s == ContentSource.CurseForge ? "curseforge:" : "modrinth:") + projectId;

        public void Set(string fileName, ContentFile f, string title = null)
        {
            var n = JNode.Obj().Set("source", f.Source == ContentSource.CurseForge ? "curseforge" : "modrinth")
                .Set("project", f.ProjectId).Set("file", f.FileId).Set("sha1", f.Sha1);
            if (title != null) n.Set("title", title);
            // The name is stored as given, while Remove and ProjectOf strip a trailing .disabled,
            // so entries are keyed by the active file name.
            _files.Set(fileName, n);
            _removed.Remove(fileName);
        }

        public void Remove(string fileName)
        {
            fileName = StripDisabled(fileName);
            _files.Remove(fileName);
            _removed.Add(fileName);
        }

        /// <summary>该文件对应的项目键（"source:projectId"），无记录返回 null。</summary>
        public string ProjectOf(string fileName)
        {
            var n = _files[StripDisabled(fileName)];
            // No entry or no project id gives null, so such files never match any key.
            if (n.IsNull || n["project"].Str == null) return null;
            var p = n["project"].Str;
            return (n["source"].Str == "curseforge" ? "curseforge:" : "modrinth:") + p;
        }

        /// <summary>实例里属于某项目的全部文件路径（活动的与 .disabled 的）。</summary>
        public List<string> ExistingFilesOf(ContentSource s, string projectId)
        {
            var key = Key(s, projectId);
            var outList = new List<string>();
            foreach (var kv in _files.Props)
            {
                if (ProjectOf(kv.Key) != key) continue;
                var p = Path.Combine(Dir, kv.Key);
                // Prefers the active file and falls back to its .disabled twin; entries with
                // neither on disk are left out.
                if (File.Exists(p)) outList.Add(p);
                else if (File.Exists(p + ".disabled")) outList.Add(p + ".disabled");
            }
            return outList;
        }

        /// <summary>实例里已记录的（且文件仍在）项目键集合 —— 用于在搜索结果里标"已安装"。</summary>
        public HashSet<string> PresentProjects()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _files.Props)
            {
                var p = Path.Combine(Dir, kv.Key);
                if (!File.Exists(p) && !File.Exists(p + ".disabled")) continue;
                var key = ProjectOf(kv.Key);
                if (key != null) set.Add(key);
            }
            return set;
        }

        /// <summary>
        /// 9 is the length of ".disabled"; e.g. "a.jar.disabled" → "a.jar".
        /// </summary>
        static string StripDisabled(string name) =>
            name != null && name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 9) : name;
    }
}
