/*
 * Reads one library entry from a version JSON and turns it into download items: one for its main
 * jar and, for older native entries, one for the native jar of a given architecture. Paths follow
 * the library's Maven coordinate under the libraries folder unless the entry gives an explicit
 * path. URLs come from the downloads section, or else from the entry's own repo base. Rules
 * evaluates allow/disallow lists for Windows, the current architecture and OS version, and an
 * optional feature map.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    /// <summary>版本 JSON 里的一个库。</summary>
    public class Library
    {
        public const string DefaultRepo = "https://libraries.minecraft.net/";

        private readonly JNode _json;
        public string Name { get; }
        public Maven Maven { get; }

        public Library(JNode json)
        {
            _json = json;
            Name = json["name"].Str;
            // Maven is null when the name is not a parsable coordinate, and both artifact methods
            // then return null.
            Maven = Maven.Parse(Name);
        }

        /// <summary>
        /// Rules are evaluated with no features, so a rule that requires a feature to be true never
        /// matches.
        /// </summary>
        public bool Allowed => Rules.Allowed(_json["rules"], null);

        /// <summary>旧式原生库：natives 字段给出各系统的 classifier，文件在 downloads.classifiers 里。</summary>
        public bool IsLegacyNative => _json["natives"]["windows"].Str != null;

        /// <summary>新式原生库：classifier 本身就是 natives-xxx。</summary>
        public bool IsNativeClassifier => Maven?.Classifier != null && Maven.Classifier.StartsWith("natives-", StringComparison.OrdinalIgnoreCase);

        /// <summary>主文件。安装器生成的库 url 为空字符串；只有原生文件的旧式原生库返回 null。</summary>
        public DownloadItem Artifact(string librariesDir)
        {
            if (Maven == null) return null;
            var dl = _json["downloads"];
            // With a downloads object, its artifact entry decides; without one, the URL is the
            // repo base plus the Maven path, and sha1 and size come from top-level fields.
            if (dl.IsObj)
            {
                var a = dl["artifact"];
                if (a.IsNull) return null;
                return Item(a, librariesDir, Maven);
            }
            return new DownloadItem(RepoUrl() + Maven.RelPath, Maven.LocalPath(librariesDir),
                _json["sha1"].Str, _json["size"].Long);
        }

        /// <summary>旧式原生库按架构取 classifier 对应的文件。</summary>
        public DownloadItem NativeArtifact(string librariesDir, string arch)
        {
            if (Maven == null || !IsLegacyNative) return null;
            arch = arch ?? Util.OsArch;
            // The ${arch} placeholder becomes 32 on x86 and 64 otherwise; for example,
            // natives-windows-${arch} on x64 gives natives-windows-64.
            var classifier = _json["natives"]["windows"].Str.Replace("${arch}", arch == "x86" ? "32" : "64");
            // The classifier is appended to the coordinate so that the native jar gets its own
            // path.
            var m = Maven.Parse(Maven.Group + ":" + Maven.Artifact + ":" + Maven.Version + ":" + classifier);
            var c = _json["downloads"]["classifiers"][classifier];
            if (c.IsObj) return Item(c, librariesDir, m);
            // Without a matching classifiers entry, the file is fetched from the repo base with no
            // sha1 or size.
            return new DownloadItem(RepoUrl() + m.RelPath, m.LocalPath(librariesDir));
        }

        private string RepoUrl()
        {
            var u = _json["url"].StrOr(DefaultRepo);
            // A trailing slash is ensured so that the relative Maven path appends cleanly.
            return u.EndsWith("/") ? u : u + "/";
        }

        private static DownloadItem Item(JNode a, string librariesDir, Maven m)
        {
            var rel = a["path"].Str;
            // An explicit path is converted to backslashes under the libraries folder; an empty or
            // missing one falls back to the Maven layout.
            var path = string.IsNullOrEmpty(rel) ? m.LocalPath(librariesDir) : System.IO.Path.Combine(librariesDir, rel.Replace('/', '\\'));
            // url defaults to an empty string, which is how Artifact marks a library with nothing
            // to download.
            return new DownloadItem(a["url"].StrOr(""), path, a["sha1"].Str, a["size"].Long);
        }
    }

    /// <summary>Mojang 版本 JSON 的 allow/disallow 规则（按 Windows 判定）。</summary>
    public static class Rules
    {
        public static bool Allowed(JNode rules, Dictionary<string, bool> features)
        {
            // Missing or empty rules allow the library.
            if (!rules.IsArr || rules.Count == 0) return true;
            bool allowed = false;
            foreach (var r in rules)
                if (Matches(r, features)) allowed = r["action"].Str == "allow";
            return allowed;
        }

        private static bool Matches(JNode rule, Dictionary<string, bool> features)
        {
            var os = rule["os"];
            // A rule naming any other OS never matches here.
            if (os["name"].Str != null && os["name"].Str != "windows") return false;
            if (os["arch"].Str != null && os["arch"].Str != Util.OsArch) return false;
            // os.version is treated as a regex and tested against the current OS version string.
            if (os["version"].Str != null && !Regex.IsMatch(Util.OsVersion.ToString(), os["version"].Str)) return false;
            foreach (var f in rule["features"].Props)
            {
                // A feature counts as present only if the map holds it as true, and every feature
                // the rule lists must equal the rule's expected value.
                bool have = features != null && features.TryGetValue(f.Key, out var v) && v;
                if (have != f.Value.Bool) return false;
            }
            return true;
        }
    }
}
