/*
 * Tests Java discovery and launch-script export against throwaway Java folders built by LayJava.
 * Each folder holds placeholder executables and a release file, which JavaManager.Inspect reads
 * for version, architecture and vendor. The Ensure test walks the selection order: a configured
 * path, then manually added installs, then a runtime download served by a LocalServer that mirrors
 * the official manifest hosts. Tests that set Settings.JavaPath reset it to empty in finally,
 * because Settings is process-wide state seen by every later test.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OpenLauncher.Accounts;
using OpenLauncher.Core;
using OpenLauncher.Game;
using Xunit;

namespace OpenLauncher.Tests;

public class JavaTests
{
    /// <summary>摆一个 Java 目录：bin/javaw.exe、bin/java.exe 和 release 文件。</summary>
    internal static string LayJava(string home, string version, string arch = "amd64", bool jdk = false)
    {
        Directory.CreateDirectory(Path.Combine(home, "bin"));
        File.WriteAllText(Path.Combine(home, "bin", "javaw.exe"), "MZ");
        File.WriteAllText(Path.Combine(home, "bin", "java.exe"), "MZ");
        // javac.exe is written only when jdk is true; the jdk21 case below passes true and expects
        // IsJdk.
        if (jdk) File.WriteAllText(Path.Combine(home, "bin", "javac.exe"), "MZ");
        // The tests below read this file back: version "1.8.0_381" is expected as major 8, and
        // OS_ARCH "aarch64" is expected as Arch "arm64".
        File.WriteAllText(Path.Combine(home, "release"), $"IMPLEMENTOR=\"Eclipse Adoptium\"\nJAVA_VERSION=\"{version}\"\nOS_ARCH=\"{arch}\"\n");
        // Returns the javaw.exe path, not the home folder; a caller that wants the folder strips
        // two levels with GetDirectoryName.
        return Path.Combine(home, "bin", "javaw.exe");
    }

    [Fact]
    public void Inspect_ReadsJavaFolderAndRejectsOthers()
    {
        using var dir = new TempDir();
        var java8 = JavaManager.Inspect(LayJava(Path.Combine(dir.Path, "jre8"), "1.8.0_381", "x86"));
        Assert.Equal(8, java8.Major);
        Assert.Equal("x86", java8.Arch);
        // OS_ARCH x86 is expected to make Is64Bit false.
        Assert.False(java8.Is64Bit);
        // Passes the home folder instead of the executable; Inspect still has to find bin and
        // report a JavawPath ending in javaw.exe.
        var jdk = JavaManager.Inspect(Path.GetDirectoryName(Path.GetDirectoryName(LayJava(Path.Combine(dir.Path, "jdk21"), "21.0.3", "aarch64", true))));
        Assert.Equal(21, jdk.Major);
        Assert.Equal("arm64", jdk.Arch);
        Assert.True(jdk.IsJdk);
        Assert.Equal("Eclipse Adoptium", jdk.Vendor);
        Assert.EndsWith("javaw.exe", jdk.JavawPath);
        // Neither a file with no Java layout around it nor a path that does not exist makes
        // Inspect throw; both give null.
        Assert.Null(JavaManager.Inspect(dir.File("notjava.exe", "x")));
        Assert.Null(JavaManager.Inspect(Path.Combine(dir.Path, "missing", "bin", "javaw.exe")));
    }

    [Fact]
    public async Task Ensure_ConfiguredThenKnownThenDownloaded()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        var configured = LayJava(Path.Combine(dir.Path, "configured"), "17.0.2");
        var known17 = LayJava(Path.Combine(dir.Path, "known17"), "17.0.9");
        var arm17 = LayJava(Path.Combine(dir.Path, "arm17"), "17.0.10", "aarch64");
        try
        {
            Settings.JavaPath = configured;
            // A configured Java is returned even though it is 17 and 21 was asked for; the result
            // is compared after GetFullPath.
            Assert.Equal(Path.GetFullPath(configured), (await JavaManager.EnsureAsync(21, null, false, null, 0, 1)).JavawPath);

            // With the setting cleared, EnsureAsync falls through to the Known list that AddManual
            // fills.
            Settings.JavaPath = "";
            JavaManager.AddManual(known17);
            JavaManager.AddManual(arm17);
            // Both known installs are major 17; with the x86 flag false the result is the aarch64
            // one, 17.0.10.
            Assert.Equal("17.0.10", (await JavaManager.EnsureAsync(17, null, false, null, 0, 1)).Version);
            Assert.Equal("17.0.9", (await JavaManager.EnsureAsync(17, null, true, null, 0, 1)).Version);   // 需要 x86 兼容时不用 ARM64

            // 没有 Java 21：从（本地的）Mojang 运行时清单下载
            srv.Mirror("https://launchermeta.mojang.com/", "lm");
            // Both official hosts are rewritten to the local server, under /lm/ and /pd/.
            srv.Mirror("https://piston-data.mojang.com/", "pd");
            var javaw = Encoding.UTF8.GetBytes("MZ-javaw");
            var release = Encoding.UTF8.GetBytes("JAVA_VERSION=\"21.0.3\"\nOS_ARCH=\"amd64\"\n");
            // Raw serves the bytes under /pd/rt/name and returns a manifest file entry that points
            // at the official host, with the sha1 and size the downloaded file is checked against.
            JNode Raw(string name, byte[] b)
            {
                srv.Serve("/pd/rt/" + name, b);
                return JNode.Obj().Set("type", "file").Set("downloads", JNode.Obj().Set("raw", JNode.Obj()
                    .Set("url", "https://piston-data.mojang.com/rt/" + name).Set("sha1", FakeMojang.Sha1(b)).Set("size", b.Length)));
            }
            // The runtime manifest maps relative paths to entries; "bin" is a directory entry, and
            // the release file lets the downloaded runtime be inspected as major 21.
            srv.Serve("/pd/rt/manifest.json", JNode.Obj().Set("files", JNode.Obj()
                .Set("bin", JNode.Obj().Set("type", "directory"))
                .Set("bin/javaw.exe", Raw("javaw.exe", javaw))
                .Set("release", Raw("release", release))));
            var entry = JNode.Arr().Add(JNode.Obj().Set("manifest", JNode.Obj().Set("url", "https://piston-data.mojang.com/rt/manifest.json")));
            var comp = JNode.Obj().Set("java-runtime-delta", entry);
            // The same component is listed under all three Windows platform keys, each with its
            // own cloned node, so the lookup finds it whichever platform is chosen.
            srv.Serve("/lm/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json",
                JNode.Obj().Set("windows-x64", comp).Set("windows-arm64", comp.Clone()).Set("windows-x86", comp.Clone()));

            // No Java 21 is configured or known, so this call is expected to download into
            // Paths.JavaRuntimes and add the result to Known.
            var java21 = await JavaManager.EnsureAsync(21, "java-runtime-delta", false, new LauncherTask(), 0, 1);
            Assert.Equal(21, java21.Major);
            Assert.StartsWith(Paths.JavaRuntimes, java21.JavawPath);
            Assert.Equal(javaw, File.ReadAllBytes(java21.JavawPath));
            Assert.Contains(JavaManager.Known, j => j.Major == 21);
        }
        finally { Settings.JavaPath = ""; }
    }

    [Fact]
    public async Task ExportScript_OfflineAccount()
    {
        using var dir = new TempDir();
        var javaw = LayJava(Path.Combine(dir.Path, "jdk17"), "17.0.8");
        var repo = new GameRepo(Path.Combine(dir.Path, "mc"));
        dir.File("mc/versions/1.20.1/1.20.1.json", JNode.Obj().Set("id", "1.20.1").Set("mainClass", "net.minecraft.client.main.Main")
            .Set("assets", "5").Set("javaVersion", JNode.Obj().Set("majorVersion", 17))
            .Set("libraries", JNode.Arr().Add(JNode.Obj().Set("name", "com.example:lib:1.0")))
            .Set("arguments", JNode.Parse(@"{""game"":[""--username"",""${auth_player_name}"",""--uuid"",""${auth_uuid}"",""--version"",""${version_name}"",""--userType"",""${user_type}""],
                ""jvm"":[""-Djava.library.path=${natives_directory}"",""-cp"",""${classpath}""]}"))
            .Set("logging", JNode.Parse(@"{""client"":{""argument"":""-Dlog4j.configurationFile=${path}"",""file"":{""id"":""client-1.12.xml""}}}")).ToJson());
        // The log config goes under the repo's assets/log_configs, so the logging argument's
        // ${path} resolves to this file.
        var logConfig = dir.File(Path.Combine(repo.Assets, "log_configs", "client-1.12.xml"), "<Configuration/>");
        var inst = new Instance(repo, "1.20.1");
        // memoryMb 3072 should appear as -Xmx3072m, the first argument; the user's own -Xmx5G is
        // still passed, later in the list.
        inst.Settings.Set("memoryMode", "custom").Set("memoryMb", 3072).Set("jvmArgs", "-Xmx5G -Dmy.flag=1").Set("gameArgs", "--demo")
            .Set("java", LayJava(Path.Combine(dir.Path, "jre17"), "17.0.11"));   // 版本自己的 Java 优先于全局设置
        inst.SaveSettings();
        try
        {
            Settings.JavaPath = javaw;
            var acc = OfflineAuth.Create("Steve");
            var script = Path.Combine(dir.Path, "out", "start.bat");
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            // Export writes start.bat and a start.args file next to it.
            await LaunchService.ExportScriptAsync(inst, acc, script, new LauncherTask());

            var bat = File.ReadAllText(script);
            // The script runs java.exe of the instance's Java, not javaw.exe, and passes the
            // arguments as an @-file found through %~dp0, the script's own folder.
            Assert.Contains("\"" + Path.Combine(dir.Path, "jre17", "bin", "java.exe") + "\" @\"%~dp0start.args\"", bat);
            // Each line of the args file is one argument, possibly quoted with doubled
            // backslashes; trimming and replacing restores plain paths for comparison.
            var args = File.ReadAllLines(Path.ChangeExtension(script, ".args")).Select(a => a.Trim('"').Replace("\\\\", "\\")).ToList();
            Assert.Equal("-Xmx3072m", args[0]);
            Assert.True(args.IndexOf("-Xmx5G") > 0 && args.IndexOf("-Dmy.flag=1") > args.IndexOf("-Xmx5G"));   // 用户参数在内存参数之后
            // The single library is the whole classpath, so the value after -cp equals its path.
            Assert.Equal(repo.LibraryPath("com.example:lib:1.0"), args[args.IndexOf("-cp") + 1]);
            int main = args.IndexOf("net.minecraft.client.main.Main");
            Assert.True(main > args.IndexOf("-cp"));
            // The nine values after the main class are the four placeholder pairs filled from the
            // offline account and version, with userType legacy, then gameArgs --demo last.
            Assert.Equal(new[] { "--username", "Steve", "--uuid", Util.OfflineUuid("Steve"), "--version", "1.20.1", "--userType", "legacy", "--demo" },
                args.Skip(main + 1).Take(9));
            Assert.Contains("-Djava.library.path=" + inst.NativesDir, args);
            Assert.Contains("-Dlog4j.configurationFile=" + logConfig, args);
        }
        finally { Settings.JavaPath = ""; }
    }
}
