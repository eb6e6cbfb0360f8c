namespace OpenLauncher.UI.Pages
{
    /// <summary>文件列表项。</summary>
    public sealed class FileEntry { public string Path { get; set; } public string Name { get; set; } public string Info { get; set; } }
}
