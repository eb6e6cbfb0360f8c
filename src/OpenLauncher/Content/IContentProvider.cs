using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OpenLauncher.Content
{
    public enum ModpackFormat { Modrinth, CurseForge }

    /// <summary>内容平台（Modrinth / CurseForge）的共同接口。</summary>
    public interface IContentProvider
    {
        /// <summary>
        /// Each implementation serves one platform. Source reports which one, so results from
        /// different providers can be told apart.
        /// </summary>
        ContentSource Source { get; }
        Task<SearchResult> SearchAsync(SearchQuery q, CancellationToken ct);
        Task<List<ContentFile>> GetFilesAsync(string projectId, string gameVersion, string loader, CancellationToken ct);
        Task<ContentFile> GetFileAsync(string projectId, string fileId, CancellationToken ct);
    }
}
