/*
 * Plain data types shared by both content sources: projects, single downloadable files with their
 * dependencies, search queries and result pages. Alongside them are the error type, the JSON and
 * UI-thread helpers, and the report that an install fills in. The *Text properties only format
 * stored values for display and hold no state of their own.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>
    /// Keys and index JSON written by ContentIndex treat any value other than CurseForge as
    /// Modrinth.
    /// </summary>
    public enum ContentSource { Modrinth, CurseForge }

    /// <summary>内容类型。</summary>
    public enum ContentType { Mod, Modpack, ResourcePack, Shader, DataPack }

    /// <summary>项目（搜索/详情通用）。</summary>
    public class ContentProject
    {
        public ContentSource Source { get; set; }
        public string Id { get; set; }           // Modrinth: project_id；CurseForge: 数值 ID
        public string Slug { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string IconUrl { get; set; }
        public string WebUrl { get; set; }
        public long Downloads { get; set; }
        public DateTime Updated { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
        public List<string> Loaders { get; set; } = new List<string>();
        public List<string> GameVersions { get; set; } = new List<string>();
        public ContentType Type { get; set; }

        public string SourceText => ContentService.SourceName(Source);
        public string DownloadsText => Util.FormatCount(Downloads);
        /// <summary>
        /// DateTime.MinValue, which ContentJson.Date returns for missing or unparsable dates, shows
        /// as an empty string.
        /// </summary>
        public string UpdatedText => Updated == DateTime.MinValue ? "" : Updated.ToString("yyyy-MM-dd");
        /// <summary>
        /// Each loader id goes through LoaderDisplayName, and the results are joined with " / ".
        /// </summary>
        public string LoadersText => string.Join(" / ", Loaders.ConvertAll(ContentService.LoaderDisplayName));
        public override string ToString() => Title + " (" + SourceText + ":" + Id + ")";
    }

    /// <summary>项目依赖。</summary>
    public class ContentDependency
    {
        public string ProjectId { get; set; }    // 来源平台的项目 ID
        public string FileId { get; set; }       // 依赖指定的具体版本文件
        public bool Required { get; set; }       // 必需
        public string FileName { get; set; }
    }

    /// <summary>单个文件版本（下载/安装的最小单位）。</summary>
    public class ContentFile
    {
        public ContentSource Source { get; set; }
        public string ProjectId { get; set; }
        public string FileId { get; set; }       // Modrinth: version id；CurseForge: file id
        public string DisplayName { get; set; }  // 版本名（用于展示）
        public string VersionNumber { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }          // 主下载地址
        public List<string> AltUrls { get; set; } = new List<string>(); // 备用下载地址
        public string Sha1 { get; set; }
        public string Sha512 { get; set; }
        public long Size { get; set; }
        public DateTime Published { get; set; }
        public List<string> GameVersions { get; set; } = new List<string>();
        public List<string> Loaders { get; set; } = new List<string>();
        /// <summary>release / beta / alpha。</summary>
        public string ReleaseType { get; set; } = "release";
        public List<ContentDependency> Dependencies { get; set; } = new List<ContentDependency>();

        public string ReleaseTypeText
        {
            // Any value other than beta or alpha, including null, is shown with the release label.
            get { return ReleaseType == "beta" ? "测试版" : ReleaseType == "alpha" ? "早期版" : "正式版"; }
        }
        /// <summary>
        /// Zero or negative sizes show as empty.
        /// </summary>
        public string SizeText => Size <= 0 ? "" : Util.FormatSize(Size);
        public string PublishedText => Published == DateTime.MinValue ? "" : Published.ToString("yyyy-MM-dd");
        public string GameVersionsText => ContentService.CompactVersions(GameVersions);
        public string LoadersText => string.Join(" / ", Loaders.ConvertAll(ContentService.LoaderDisplayName));
        /// <summary>
        /// True only for the exact string "release", so a null ReleaseType is not a release here
        /// even though ReleaseTypeText labels it as one.
        /// </summary>
        public bool IsRelease => ReleaseType == "release";
        public override string ToString() => DisplayName + " [" + FileName + "]";
    }

    /// <summary>搜索条件。</summary>
    public class SearchQuery
    {
        public string Text { get; set; }
        public ContentType Type { get; set; }
        public string GameVersion { get; set; }  // null = 不限
        public string Loader { get; set; }       // 加载器名或 null
        public string Sort { get; set; } = "relevance"; // 排序方式
        public int Offset { get; set; }
        public int Limit { get; set; } = 20;
        /// <summary>
        /// Shallow copy; every member is a string or a value type, so changing the copy leaves the
        /// original untouched.
        /// </summary>
        public SearchQuery Clone() => (SearchQuery)MemberwiseClone();
    }

    /// <summary>一页搜索结果。</summary>
    public class SearchResult
    {
        public List<ContentProject> Items { get; set; } = new List<ContentProject>();
        public int Total { get; set; }
        public string EffectiveText { get; set; }
    }

    public class ContentException : Exception
    {
        public int Status { get; }
        /// <summary>
        /// Status is 0 when none is given; IsNotFound is true only for 404.
        /// </summary>
        public ContentException(string message, Exception inner = null, int status = 0) : base(message, inner) { Status = status; }
        public bool IsNotFound => Status == 404;
    }

    /// <summary>两端共用的 JSON 辅助与 UI 调度。</summary>
    internal static class ContentJson
    {
        public static DateTime Date(JNode n)
        {
            var s = n.Str;
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTimeOffset o;
            // Strings without an offset are taken as UTC, and the result is converted to local
            // time; empty or unparsable input gives DateTime.MinValue.
            return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out o) ? o.LocalDateTime : DateTime.MinValue;
        }

        public static Task OnUiAsync(Action a)
        {
            var d = TaskManager.Dispatcher;
            // With no dispatcher, or when already on its thread, the action runs inline and a
            // completed task is returned, so its exceptions surface synchronously from this call;
            // otherwise it is queued and the returned task completes once it has run.
            if (d == null || d.CheckAccess()) { a(); return Task.CompletedTask; }
            return d.InvokeAsync(a).Task;
        }

        /// <summary>
        /// Builds a JSON array of the strings in enumeration order.
        /// </summary>
        public static JNode StrArr(IEnumerable<string> items)
        {
            var n = JNode.Arr();
            foreach (var s in items) n.Add(s);
            return n;
        }
    }

    /// <summary>一次安装的结果（供调用方写日志/提示）。</summary>
    public class InstallReport
    {
        /// <summary>
        /// Get-only lists: callers append to them, and the collections themselves are never
        /// replaced.
        /// </summary>
        public List<string> Installed { get; } = new List<string>();
        public List<string> Skipped { get; } = new List<string>();
        public List<string> Missing { get; } = new List<string>();
        public List<string> Replaced { get; } = new List<string>();
    }

}
