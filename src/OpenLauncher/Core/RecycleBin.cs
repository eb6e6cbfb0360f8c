/*
 * Sends a file or folder to the system recycle bin through the VisualBasic file-system helpers. A
 * path that is neither an existing file nor an existing folder is left alone without error.
 */
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace OpenLauncher.Core;

/// <summary>
/// 删除到回收站（替代直接 Delete/RemoveAt）。
/// 删掉的内容可从回收站找回，防止误删模组/存档。
/// </summary>
public static class RecycleBin
{
    public static void Delete(string path)
    {
        if (File.Exists(path))
        {
            // Only error dialogs are shown. ThrowException makes a user cancel in such a dialog
            // surface as an exception for the caller.
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
        }
        else if (Directory.Exists(path))
        {
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
        }
    }
}
