using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using OpenLauncher.Core;

namespace OpenLauncher.Game {
    public class JavaInfo {
        public string JavawPath;
        public string Home, Version, Arch, Vendor, Source;
        public int Major;
        public bool IsJdk;
        public bool Is64Bit { get { return Arch != "x86"; } }
        public string JavaExePath { get { var p = Home == null ? null : Path.Combine(Home, "bin", "java.exe"); return p != null && File.Exists(p) ? p : JavawPath; } }
        public string ArchText { get { switch (Arch) { case "x64": return "64 位"; case "x86": return "32 位"; case "arm64": return "ARM64"; default: return "未知架构"; } } }
        public string Display { get { return "Java " + Version + " (" + ArchText + ")" + (string.IsNullOrEmpty(Vendor) ? "" : " · " + Vendor); } }
        public override string ToString() { return Display; }

        internal JNode ToJson() { return JNode.Obj().Set("home", Home).Set("javaw", JavawPath).Set("version", Version).Set("major", Major).Set("arch", Arch).Set("vendor", Vendor).Set("jdk", IsJdk); }
        internal static JavaInfo FromJson(JNode n) {
            return new JavaInfo { Home = n["home"].Str, JavawPath = n["javaw"].Str, Version = n["version"].Str, Major = n["major"].Int,
                Arch = n["arch"].Str, Vendor = n["vendor"].Str, IsJdk = n["jdk"].Bool };
        }
        internal JavaInfo Copy() { return (JavaInfo)MemberwiseClone(); }
    }

    /// <summary>本机 Java 的查找、识别与下载。</summary>
    public static class JavaManager {
        public static List<JavaInfo> Known => throw new NotImplementedException("[java]");
        public static Task ScanAsync(bool force = false) => throw new NotImplementedException("[java]");
        public static JavaInfo Inspect(string path) => throw new NotImplementedException("[java]");
        public static JavaInfo AddManual(string path) => throw new NotImplementedException("[java]");
        public static Task<JavaInfo> EnsureAsync(int major, string component, bool needX86, LauncherTask task, double from, double to) => throw new NotImplementedException("[java]");
        public static Task<JavaInfo> DownloadAsync(int major, string component, LauncherTask task, double from, double to) => throw new NotImplementedException("[java]");
    }
}
