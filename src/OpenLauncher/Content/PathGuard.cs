/*
 * Turns paths and file names taken from remote data into locations inside a given directory.
 * Resolve rejects anything rooted, containing a colon, or having a .. or whitespace-only segment,
 * and then rechecks the normalized full path against the base. FileIn cuts a name down to its last
 * segment before resolving it, and throws instead of returning null. IsEscaping is a separate
 * yes/no test on a raw path.
 */
using System;
using System.IO;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>远端可控路径的防护：整合包 overrides、CurseForge 文件名、
    /// Modrinth downloads[].path，任何一个漏了都能把文件写出实例目录。</summary>
    public static class PathGuard
    {
        /// <summary>把相对路径解析为 baseDir 之下的绝对路径；逃逸一律返回 null。</summary>
        public static string Resolve(string baseDir, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) return null;
            try
            {
                var rel = relative.Replace('/', '\\').TrimStart('\\');
                if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.Contains(":")) return null;
                // 分量里不能有 .. 或纯空白（逐段判，避免 "a/../b" 通过）
                foreach (var seg in rel.Split('\\'))
                    if (seg == ".." || (seg.Trim().Length == 0 && seg.Length > 0)) return null;
                // Empty segments, as in "a//b", pass the check above and are collapsed by
                // Path.GetFullPath; the trailing separator stops C:\inst from matching C:\inst2.
                var root = Path.GetFullPath(baseDir).TrimEnd('\\') + "\\";
                var full = Path.GetFullPath(Path.Combine(root, rel));
                // Rejects anything outside the base or resolving to the base directory itself.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length) return null;
                return full;
            }
            catch { return null; }
        }

        /// <summary>文件名去掉路径成分后再净化；不允许它是目录名。</summary>
        public static string SafeName(string fileName)
        {
            var f = (fileName ?? "").Replace('/', '\\');
            var slash = f.LastIndexOf('\\');
            return Util.SafeFileName(slash >= 0 ? f.Substring(slash + 1) : f);
        }

        /// <summary>清单路径里是否藏着逃逸片段（用于统计被拦截的数量）。</summary>
        public static bool IsEscaping(string relative)
        {
            if (string.IsNullOrEmpty(relative)) return false;
            var r = relative.Replace('\\', '/');
            if (r.StartsWith("/") || r.Contains(":")) return true;
            // A segment made only of dots, at least two of them, counts as escaping, e.g. ".." or
            // "...".
            foreach (var seg in r.Split('/'))
                if (seg.Contains("..") && seg.Trim().Trim('.').Length == 0) return true;
            return false;
        }

        public static string FileIn(string dir, string fileName)
        {
            var n = SafeName(fileName);
            if (n.Length == 0 || n == "." || n == "..") throw new InvalidDataException("文件名无效：" + fileName);
            return Resolve(dir, n) ?? throw new InvalidDataException("文件名无效：" + fileName);
        }
    }
}
