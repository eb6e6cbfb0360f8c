/*
 * Static helpers for hashing files and bytes to lowercase hex, deriving the offline-mode UUID, and
 * adding a long-path prefix that several file helpers apply before touching disk. Others extract
 * and read zip entries, clean up file names, and format sizes and counts. The rest quote and split
 * Windows command-line arguments and query physical memory, processor architecture and OS version
 * through kernel32 and the registry. The methods are independent and keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace OpenLauncher.Core
{
    /// <summary>杂项工具：哈希、路径、进程启动、参数、格式化。</summary>
    public static class Util
    {
        public static string Sha1File(string path) => HashFile(path, SHA1.Create());
        public static string Sha256File(string path) => HashFile(path, SHA256.Create());
        public static string Sha512File(string path) => HashFile(path, SHA512.Create());

        static string HashFile(string path, HashAlgorithm algo)
        {
            // Disposes the algorithm passed in; FileShare.ReadWrite lets a file that is still open
            // for writing elsewhere be hashed, read with a 64 KiB buffer.
            using (algo)
            using (var fs = new FileStream(LongPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
                return Hex(algo.ComputeHash(fs));
        }

        public static string Sha256(byte[] data)
        {
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(data));
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, with no separators.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>离线模式 UUID：与 Java UUID.nameUUIDFromBytes("OfflinePlayer:" + name) 一致（含 variant 位）。</summary>
        public static string OfflineUuid(string name)
        {
            byte[] h;
            using (var md5 = MD5.Create())
                h = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
            // Sets the version nibble to 3 (name-based MD5) and the top two bits of byte 8 to 10,
            // the standard variant; the result is 32 hex characters without dashes.
            h[6] = (byte)((h[6] & 0x0F) | 0x30);
            h[8] = (byte)((h[8] & 0x3F) | 0x80);
            return Hex(h);
        }

        /// <summary>长路径前缀：Minecraft 原版库路径可超过 MAX_PATH(260)。</summary>
        public static string LongPath(string path)
        {
            // Paths shorter than 240 characters, which leaves headroom under the 260 limit, or
            // that already carry the prefix, come back unchanged.
            if (string.IsNullOrEmpty(path) || path.Length < 240 || path.StartsWith(@"\\?\")) return path;
            var full = Path.GetFullPath(path);
            if (!full.StartsWith(@"\\"))
                return @"\\?\" + full;
            // e.g. \\server\share\x becomes \\?\UNC\server\share\x.
            return @"\\?\UNC\" + full.Substring(2); // UNC 路径必须走 \\?\UNC\ 形式
        }

        public static void EnsureParent(string path)
        {
            var dir = Path.GetDirectoryName(LongPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        public static void TryDelete(string path)
        {
            // Missing files and delete errors are both ignored.
            try { if (File.Exists(LongPath(path))) File.Delete(LongPath(path)); } catch { }
        }

        public static void TryDeleteDir(string path)
        {
            // Recursive; any failure, such as a locked file, is ignored and may leave the tree
            // partly deleted.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        /// <summary>
        /// Recursive copy; existing target files are replaced when overwrite is true, and otherwise
        /// File.Copy throws on them.
        /// </summary>
        public static void CopyDir(string src, string dst, bool overwrite = true)
        {
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite);
            foreach (var d in Directory.GetDirectories(src))
                CopyDir(d, Path.Combine(dst, Path.GetFileName(d)), overwrite);
        }

        public static void OpenFolder(string path)
        {
            try
            {
                // Created first so the shell opens an existing folder; the path is quoted so
                // spaces survive.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("打开文件夹失败: " + ex.Message); }
        }

        public static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the system's default handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("打开网址失败: " + ex.Message); }
        }

        /// <summary>解压 zip 中以 prefix 开头的条目到目录（带路径穿越防护）。返回解压文件数。</summary>
        public static int ExtractPrefix(ZipArchive zip, string prefix, string dest)
        {
            int n = 0;
            // The trailing separator makes the containment check below exact on a directory
            // boundary.
            string root = Path.GetFullPath(dest).TrimEnd('\\') + "\\";
            foreach (var e in zip.Entries)
            {
                var full = e.FullName.Replace('\\', '/');
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // The prefix is matched against forward-slash entry names; e.g. prefix "overrides"
                // and entry "overrides/config/a.cfg" give rel "config/a.cfg" and target
                // dest\config\a.cfg.
                var rel = full.Substring(prefix.Length).TrimStart('/');
                if (rel.Length == 0) continue;
                var target = Path.GetFullPath(Path.Combine(dest, rel.Replace('/', '\\')));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // 阻止 ..\ 逃逸
                // Directory entries are created but not counted; entries that would land outside
                // dest were already skipped without counting.
                if (full.EndsWith("/"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                EnsureParent(target);
                e.ExtractToFile(LongPath(target), true);
                n++;
            }
            return n;
        }

        public static string ReadZipText(ZipArchive zip, string entry)
        {
            // Exact-name lookup first, then a case-insensitive scan; null when neither finds the
            // entry.
            var e = zip.GetEntry(entry) ?? zip.Entries.FirstOrDefault(x =>
                string.Equals(x.FullName, entry, StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
            using (var sr = new StreamReader(e.Open(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        public static byte[] ReadZipBytes(ZipArchive zip, string entry)
        {
            // Exact-name lookup only, unlike ReadZipText.
            var e = zip.GetEntry(entry);
            if (e == null) return null;
            using (var s = e.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>去掉文件名中非法字符。</summary>
        public static string SafeFileName(string name)
        {
            // Each invalid character becomes '_', then surrounding whitespace and trailing dots
            // are removed, e.g. "a:b. " → "a_b".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim().TrimEnd('.');
        }

        public static string FormatSize(double bytes)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            // Divides by 1024 until the value is under 1024 or the unit is TB; e.g. 1536 → "1.5
            // KB", and 500 → "500 B" with no decimals for bytes.
            while (bytes >= 1024 && i < u.Length - 1) { bytes /= 1024; i++; }
            return i == 0 ? $"{bytes:0} {u[i]}" : $"{bytes:0.##} {u[i]}";
        }

        public static string FormatCount(long n)
        {
            // Uses units of 10^8 and 10^4; e.g. 123456 → "12.3 万", while 9999 stays "9999".
            if (n >= 100000000L) return (n / 1e8).ToString("0.#") + " 亿";
            if (n >= 10000L) return (n / 10000.0).ToString("0.#") + " 万";
            return n.ToString();
        }

        // ---- Windows 命令行参数转义 ----
        public static string QuoteArg(string a)
        {
            // Empty input becomes a pair of quotes so it still counts as one argument; text
            // without a space, tab or quote is returned as is.
            if (string.IsNullOrEmpty(a)) return "\"\"";
            if (a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char ch in a)
            {
                // Backslashes are held back until the next character decides their form: before a
                // quote they are doubled plus one to escape it, and before anything else they stay
                // as they are.
                if (ch == '\\') bs++;
                else if (ch == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); bs = 0; }
                else { sb.Append('\\', bs); bs = 0; sb.Append(ch); }
            }
            // Trailing backslashes are doubled so the closing quote is not escaped; e.g. a b\
            // becomes "a b\\", and say "hi" becomes "say \"hi\"".
            sb.Append('\\', bs * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>拆分用户输入的 JVM 参数串（支持双引号）。</summary>
        public static List<string> SplitArgs(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            var cur = new StringBuilder();
            bool inQ = false, started = false;
            foreach (char ch in s)
            {
                // Quotes toggle quoting and are dropped; started records that a quote was seen, so
                // an empty "" still yields an empty argument, e.g. -Dx="a b" "" gives -Dx=a b and
                // an empty string. Backslashes have no escaping role here.
                if (ch == '"') { inQ = !inQ; started = true; continue; }
                if (!inQ && char.IsWhiteSpace(ch))
                {
                    if (started || cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); started = false; }
                    continue;
                }
                cur.Append(ch);
            }
            if (started || cur.Length > 0) list.Add(cur.ToString());
            return list;
        }

        public static (long totalMiB, long freeMiB) Memory()
        {
            var ms = new MEMORYSTATUSEX();
            // If the call fails, fixed fallbacks of 8192 MiB total and 4096 MiB free are returned.
            if (!GlobalMemoryStatusEx(ms)) return (8192, 4096);

            // Converts bytes to MiB by integer division by 1048576 (1024 × 1024).
            return ((long)(ms.ullTotalPhys / 1048576), (long)(ms.ullAvailPhys / 1048576));
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(
            [In, Out] MEMORYSTATUSEX lpBuffer
        );

        [DllImport("kernel32.dll")]
        private static extern void GetNativeSystemInfo(out SYSTEM_INFO info);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

        /// <summary>
        /// A class so it is passed by reference; dwLength must hold the structure's size before the
        /// call, and the field order must follow the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Field order follows the native structure and must not change.
        /// </summary>
        private struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        public static string OsArch
        {
            get
            {
                try
                {
                    // IsWow64Process2 reports the native machine type, and the three codes checked
                    // map to the names returned.
                    if (
                        IsWow64Process2(
                            Process.GetCurrentProcess().Handle,
                            out var _,
                            out var nc
                        )
                    )
                    {
                        if (nc == 0xAA64)
                            return "arm64";
                        if (nc == 0x8664)
                            return "x64";
                        if (nc == 0x014C)
                            return "x86";
                    }
                }
                catch { }
                // Reached when the call above throws (caught), returns false or reports another
                // code; architecture 9 maps to x64, 12 to arm64 and everything else to x86.
                GetNativeSystemInfo(out var info);
                return info.wProcessorArchitecture == 9 ? "x64"
                    : info.wProcessorArchitecture == 12 ? "arm64" : "x86";
            }
        }

        public static Version OsVersion
        {
            get
            {
                try
                {
                    // Builds the version from registry values; a missing minor value counts as 0,
                    // and a missing major or build value or any error falls back to
                    // Environment.OSVersion.
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        var major = k?.GetValue("CurrentMajorVersionNumber");
                        var build = k?.GetValue("CurrentBuildNumber") as string;
                        if (major != null && build != null)
                            return new Version(Convert.ToInt32(major),
                                Convert.ToInt32(k.GetValue("CurrentMinorVersionNumber") ?? 0), int.Parse(build));
                    }
                }
                catch { }
                return Environment.OSVersion.Version;
            }
        }

        /// <summary>逐段数字比较"x.y.z"，用于系统规则与 Java 版本判断</summary>
        public static int CompareVersion(string a, string b)
        {
            // Splits on . - + and _, with missing parts treated as "0".
            var pa = (a ?? "").Split('.', '-', '+', '_');
            var pb = (b ?? "").Split('.', '-', '+', '_');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                string x = i < pa.Length ? pa[i] : "0", y = i < pb.Length ? pb[i] : "0";
                bool nx = long.TryParse(x, out var lx), ny = long.TryParse(y, out var ly);
                // Two numbers compare numerically, a number beats a non-number, and two
                // non-numbers compare ordinally; e.g. "1.20" > "1.8", and "1.0-pre1" < "1.0"
                // because "pre1" meets "0".
                int c = nx && ny ? lx.CompareTo(ly) : nx ? 1 : ny ? -1 : string.CompareOrdinal(x, y);
                if (c != 0) return c;
            }
            return 0;
        }
    }
}
