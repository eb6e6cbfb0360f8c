/*
 * Wraps the Win32 open, save and folder dialogs, each owned by MainWindow.Current. Each returns
 * the chosen path, or null when ShowDialog gives anything but true.
 */
using Microsoft.Win32;

namespace OpenLauncher.UI
{
    /// <summary>系统的打开/保存/选文件夹对话框；取消时返回 null。</summary>
    public static class Pickers
    {
        public static string PickFile(string title, string filter)
        {
            // The dialog rejects typed names of files that do not exist.
            var d = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
            return d.ShowDialog(MainWindow.Current) == true ? d.FileName : null;
        }

        public static string SaveFile(string title, string filter, string defaultName)
        {
            // The user is asked before an existing file is replaced.
            var d = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultName, OverwritePrompt = true };
            return d.ShowDialog(MainWindow.Current) == true ? d.FileName : null;
        }

        public static string PickFolder(string title)
        {
            var d = new OpenFolderDialog { Title = title };
            return d.ShowDialog(MainWindow.Current) == true ? d.FolderName : null;
        }
    }
}
