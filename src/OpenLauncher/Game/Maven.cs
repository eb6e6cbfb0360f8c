/*
 * Parses Maven coordinates of the form group:artifact:version[:classifier][@ext] and turns them
 * into repository-relative and local library paths.
 */
using System;
using System.IO;

namespace OpenLauncher.Game
{
    /// <summary>Maven 坐标：group:artifact:version[:classifier][@ext]</summary>
    public class Maven
    {
        public string Group, Artifact, Version, Classifier;
        public string Ext = "jar";

        public static Maven Parse(string name)
        {
            // Input that is null, empty, or has fewer than three colon-separated parts yields null
            // instead of an exception.
            if (string.IsNullOrEmpty(name)) return null;
            var m = new Maven();
            int at = name.IndexOf('@');
            // The extension is cut at the first '@' before splitting. Example:
            // "a.b:c:1.0:natives@zip" gives Ext "zip", Classifier "natives", FileName
            // "c-1.0-natives.zip".
            if (at >= 0) { m.Ext = name.Substring(at + 1); name = name.Substring(0, at); }
            var a = name.Split(':');
            if (a.Length < 3) return null;
            m.Group = a[0]; m.Artifact = a[1]; m.Version = a[2];
            if (a.Length > 3) m.Classifier = a[3];
            return m;
        }

        /// <summary>仓库目录结构</summary>
        public string RelPath => $"{Group.Replace('.', '/')}/{Artifact}/{Version}/{FileName}";
        public string FileName => Artifact + "-" + Version + (string.IsNullOrEmpty(Classifier) ? "" : "-" + Classifier) + "." + Ext;
        /// <summary>同一个库的唯一键</summary>
        public string Key => Group + ":" + Artifact + ":" + Classifier;
        /// <summary>
        /// Converts the forward-slash repository path to backslashes before joining it with the
        /// libraries directory.
        /// </summary>
        public string LocalPath(string librariesDir) => Path.Combine(librariesDir, RelPath.Replace('/', '\\'));
    }
}
