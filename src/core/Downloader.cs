using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace OpenLauncher.Core
{
    public class DownloadItem
    {
        public string Url { get; set; }
        public List<string> AltUrls { get; set; }
        public string Path { get; set; }
        public string Sha1 { get; set; }
        public string Sha512 { get; set; }
        public long Size { get; set; }
        public bool UseMirror { get; set; } = true;
        public string Name => System.IO.Path.GetFileName(Path);
        public DownloadItem() { }
        public DownloadItem(string url, string path, string sha1 = null, long size = 0)
        {
            Url = url; Path = path; Sha1 = sha1; Size = size;
        }

        /// <summary>按优先顺序展开本文件尝试下载的所有 URL。UseMirror 为 false 时仅用原址。</summary>
        public List<string> Candidates()
        {
            var list = new List<string>();
            void add(string u)
            {
                if (string.IsNullOrEmpty(u)) return;
                var exp = UseMirror ? Mirrors.Expand(u) : new List<string> { u };
                foreach (var x in exp) if (!list.Contains(x)) list.Add(x);
            }
            add(Url);
            if (AltUrls != null) foreach (var a in AltUrls) add(a);
            return list;
        }

        public bool IsValid(bool quick = false)
        {
            string p = Util.LP(Path);
            if (!File.Exists(p)) return false;
            long sz = new FileInfo(p).Length;
            if (Size > 0 && sz != Size) return false;
            if (sz == 0 && Size != 0) return false;
            if (quick) return true;
            if (!string.IsNullOrEmpty(Sha1)) return string.Equals(Util.Sha1File(Path), Sha1, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(Sha512)) return string.Equals(Util.Sha512File(Path), Sha512, StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }
}
