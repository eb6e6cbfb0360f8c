/*
 * Represents one jar in an instance's mods folder as a bindable list row. Only FilePath, Enabled
 * and Update raise change notifications, each also notifying the property derived from it. The
 * metadata setters are silent, and RaiseAll refreshes the whole row at once. The icon is decoded
 * lazily from IconBytes, and the file's SHA1 is cached and recomputed only when its last write
 * time changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenLauncher.Core;

namespace OpenLauncher.Content
{
    /// <summary>实例 mods 目录里的一个 jar。</summary>
    public class LocalMod : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills p with the calling property's name. The empty string that
        /// RaiseAll passes tells bindings that every property changed.
        /// </summary>
        private void On([System.Runtime.CompilerServices.CallerMemberName] string p = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(p));
        }

        private string _filePath;
        public string FilePath
        {
            get { return _filePath; }
            // FileName is derived from the path, so it is notified too.
            set { _filePath = value; On(); On("FileName"); }
        }
        public string FileName { get { return Path.GetFileName(_filePath); } }

        // 元数据（拆 jar 后填写）
        public string ModId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string Authors { get; set; }
        public string Loader { get; set; }        // forge / fabric / quilt / neoforge
        public long Size { get; set; }
        public DateTime Modified { get; set; }
        public string LoadError { get; set; }     // 拆不出元数据时给出原因

        private bool _enabled;
        public bool Enabled { get { return _enabled; } set { _enabled = value; On(); } }

        // 图标懒加载：首次取用时才解码
        public byte[] IconBytes { get; set; }
        private ImageSource _icon;
        private bool _iconTried;
        public ImageSource Icon
        {
            get
            {
                // Decoding runs once, and a null result is remembered as well. A bad icon is not
                // retried until CopyMetaFrom resets the flags, and assigning IconBytes alone does
                // not trigger a new decode.
                if (!_iconTried) { _iconTried = true; _icon = DecodeIcon(IconBytes); }
                return _icon;
            }
        }

        // 更新比对结果
        private ContentFile _update;
        /// <summary>
        /// HasUpdate is computed from Update, so both are notified.
        /// </summary>
        public ContentFile Update { get { return _update; } set { _update = value; On(); On("HasUpdate"); } }
        public bool HasUpdate { get { return _update != null; } }
        public string ProjectId { get; set; }          // 在线来源里对应的工程

        private string _sha1;
        private DateTime _sha1Stamp;
        public string Sha1
        {
            get
            {
                try
                {
                    DateTime stamp = File.GetLastWriteTimeUtc(_filePath);
                    // The hash is recomputed when none is cached or the file's last write time
                    // differs from the one it was computed at. Any failure, such as a missing
                    // file, yields null, so the next read tries again.
                    if (_sha1 == null || stamp != _sha1Stamp) { _sha1 = Util.Sha1File(_filePath); _sha1Stamp = stamp; }
                }
                catch { _sha1 = null; }
                return _sha1;
            }
        }

        /// <summary>
        /// Falls back to the file name without extension when no Name was read.
        /// </summary>
        public string DisplayName { get { return string.IsNullOrEmpty(Name) ? Path.GetFileNameWithoutExtension(FileName ?? "") : Name; } }
        public string SizeText { get { return Util.FormatSize(Size); } }

        /// <summary>重新通知界面刷新整行（刷新更新结果时用）。</summary>
        internal void RaiseAll() { On(string.Empty); }

        /// <summary>从另一个 LocalMod 复制元数据但保留 Enabled 状态。</summary>
        internal void CopyMetaFrom(LocalMod o)
        {
            // FilePath, Enabled, Update, ProjectId and the cached hash are left untouched.
            ModId = o.ModId; Name = o.Name; Version = o.Version; Description = o.Description;
            Authors = o.Authors; Loader = o.Loader; Size = o.Size; Modified = o.Modified;
            LoadError = o.LoadError; IconBytes = o.IconBytes;
            // Resetting the lazy flags makes Icon decode the copied bytes on next access. No
            // change notification is raised here.
            _iconTried = false; _icon = null;
        }

        private static ImageSource DecodeIcon(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                // read-only and usable from other threads. Any decode error returns null, so the
                // row shows no icon.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bi.DecodePixelWidth = 64;               // 列表里的图标，不必按原图解码
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit(); bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        public override string ToString() { return DisplayName + " " + Version + " (" + FileName + ")"; }
    }
}
