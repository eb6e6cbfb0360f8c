/*
 * Checks that CrashAnalyzer turns game output, the Java in use and the crash files on disk into
 * reasons, suggestions, suspect mods and key lines, and that ExportReport packs these into a zip.
 * Each test builds a throwaway game folder with one modded version through Modded. The start time
 * given to Analyze decides which crash-report and hs_err files count as belonging to this run. A
 * file last written before that time is ignored, even if it is the only one present.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using OpenLauncher.Core;
using OpenLauncher.Game;
using Xunit;

namespace OpenLauncher.Tests;

public class CrashTests
{
    /// <summary>
    /// Writes a version JSON that lists fabric-loader and asks for Java 17, so the instance counts
    /// as modded. The file must exist before the Instance is built from the repo.
    /// </summary>
    static Instance Modded(TempDir dir)
    {
        dir.File("versions/pack/pack.json", @"{""id"":""pack"",""mainClass"":""M"",""javaVersion"":{""majorVersion"":17},
            ""libraries"":[{""name"":""net.fabricmc:fabric-loader:0.15.0""}]}");
        return new Instance(new GameRepo(dir.Path), "pack");
    }

    /// <summary>
    /// Each row gives an output fragment, a substring that one reason must contain, and a mod
    /// expected among the suspects, or null when none is checked. In the geckolib row, the actual
    /// version 3.1.40 falls outside the expected range [4.2,), so an incompatibility is expected
    /// and the requester mowziesmobs is the suspect, not geckolib.
    /// </summary>
    [Theory]
    [InlineData("java.lang.OutOfMemoryError: Java heap space", "内存不足", null)]
    [InlineData("UnsupportedClassVersionError: x has been compiled by a more recent version of the Java Runtime (class file version 65.0), this version of the Java Runtime only recognizes class file versions up to 61.0", "需要 Java 21", null)]
    [InlineData("java.lang.IllegalArgumentException: Unsupported class file major version 65", "Java 版本太新", null)]
    [InlineData("Missing or unsupported mandatory dependencies:\n\tMod ID: 'architectury', Requested by: 'rei', Expected range: '[9,)', Actual version: '[MISSING]'", "缺少前置 Mod：architectury", "rei")]
    [InlineData(" - Mod 'Mod Menu' (modmenu) 7.2.2 requires any version of fabric-api, which is missing!", "缺少前置 Mod：fabric-api", "Mod Menu")]
    [InlineData("\tMod ID: 'geckolib', Requested by: 'mowziesmobs', Expected range: '[4.2,)', Actual version: '3.1.40'", "不兼容", "mowziesmobs")]
    [InlineData(" - Mod 'Sodium' (sodium) 0.5.8 is incompatible with any version of mod 'OptiFabric' (optifabric), but a matching version is present", "不兼容", "OptiFabric")]
    [InlineData("net.fabricmc.loader.impl.FormattedException: Mod ID 'sodium' present in multiple files", "重复的 Mod", "sodium")]
    [InlineData("org.spongepowered.asm.mixin.transformer.throwables.MixinTransformerError: Mixin apply for mod lithium failed lithium.mixins.json", "Mixin 注入失败", "lithium")]
    [InlineData("net.minecraftforge.fml.ModLoadingException: Caught exception from Create (create)", "Mod 加载失败", "Create")]
    [InlineData("GLFW error 65542: WGL: The driver does not appear to support OpenGL", "显卡驱动", null)]
    public void Analyze_RecognisesCause(string output, string reason, string suspect)
    {
        using var dir = new TempDir();
        // An ordinary INFO line is put in front of every sample so the last assertion can check
        // that plain log lines are not chosen as key lines. The exit code is 1 and the run started
        // a minute ago.
        var r = CrashAnalyzer.Analyze(Modded(dir), "[main/INFO]: Loading\n" + output, 1, DateTime.Now.AddMinutes(-1));
        Assert.Contains(r.Reasons, x => x.Contains(reason));
        Assert.NotEmpty(r.Suggestions);
        if (suspect != null) Assert.Contains(suspect, r.SuspectMods);
        Assert.False(r.IsUserTriggered);
        Assert.DoesNotContain("[main/INFO]", r.KeyLines);
    }

    [Fact]
    public void Analyze_JavaTooOldAndThirtyTwoBit()
    {
        using var dir = new TempDir();
        var java8 = new JavaInfo { Major = 8, Arch = "x86", Version = "1.8.0_381" };
        // A 32-bit Java 8 is paired with a version that wants Java 17, so two separate reasons are
        // expected: one for the 32-bit heap limit and one for the required Java. The requested
        // heap is 2097152 KB, which is 2 GB.
        var r = CrashAnalyzer.Analyze(Modded(dir), "Error occurred during initialization of VM\nCould not reserve enough space for 2097152KB object heap", 1, DateTime.Now, java8);
        Assert.Contains(r.Reasons, x => x.Contains("32 位"));
        Assert.Contains(r.Reasons, x => x.Contains("需要 Java 17"));
        // Empty output, exit code 0 and a matching 64-bit Java 17 must give no reasons at all,
        // which guards against false positives.
        Assert.Empty(CrashAnalyzer.Analyze(Modded(dir), "", 0, DateTime.Now, new JavaInfo { Major = 17, Arch = "x64" }).Reasons);
    }

    [Fact]
    public void Analyze_ReadsOnlyThisRunsFilesAndSpotsUserCrash()
    {
        using var dir = new TempDir();
        var inst = Modded(dir);
        // The run is treated as starting five minutes ago. Files last written after this point
        // belong to it.
        var start = DateTime.Now.AddMinutes(-5);
        var old = dir.File("versions/pack/crash-reports/crash-2020-01-01_00.00.00-client.txt", "Description: Manually triggered debug crash");
        // The manually triggered report is dated an hour before the start, so the first analysis
        // must skip it.
        File.SetLastWriteTime(old, start.AddHours(-1));
        var fresh = dir.File("versions/pack/crash-reports/crash-2024-01-01_00.00.00-client.txt",
            "---- Minecraft Crash Report ----\nDescription: Initializing game\njava.lang.OutOfMemoryError: Java heap space");
        // The hs_err file sits in the version folder and names a graphics driver DLL in an access
        // violation, which should produce the graphics-driver reason.
        var hs = dir.File("versions/pack/hs_err_pid1234.log", "# EXCEPTION_ACCESS_VIOLATION (0xc0000005)\n# Problematic frame: atio6axx.dll");

        // The game output is empty, so every reason checked below must come from the fresh crash
        // report and the hs_err file.
        var r = CrashAnalyzer.Analyze(inst, "", 1, start);
        Assert.Equal(Path.GetFullPath(fresh), r.CrashReportPath);
        Assert.Equal(Path.GetFullPath(hs), r.HsErrPath);
        Assert.False(r.IsUserTriggered);
        Assert.Contains(r.Reasons, x => x.Contains("内存不足"));
        Assert.Contains(r.Reasons, x => x.Contains("显卡驱动"));
        Assert.Contains("Description: Initializing game", r.KeyLines);

        // The timestamps are swapped so that the fresh report and the hs_err file now predate the
        // start and only the manually triggered report is current. The analysis must then flag the
        // crash as user triggered.
        File.SetLastWriteTime(fresh, start.AddHours(-1));
        File.SetLastWriteTime(hs, start.AddHours(-1));
        File.SetLastWriteTime(old, DateTime.Now);
        var user = CrashAnalyzer.Analyze(inst, "", 1, start);
        Assert.True(user.IsUserTriggered);

        // The export reuses the first result r, so the zip must hold the fresh report under
        // crash-reports/ and the hs_err file at its root, next to the report text and the raw game
        // output. The file is deleted in finally because ExportReport chooses where it is written.
        var file = CrashAnalyzer.ExportReport(inst, "game output line", r, new JavaInfo { Version = "17.0.8", Major = 17, Arch = "x64", JavawPath = "C:\\java\\bin\\javaw.exe" });
        try
        {
            using var zip = ZipFile.OpenRead(file);
            var report = Util.ReadZipText(zip, "报告.txt");
            Assert.Contains("pack", report);
            Assert.Contains("内存不足", report);
            Assert.Contains("Java 17.0.8", report);
            Assert.Equal("game output line", Util.ReadZipText(zip, "游戏输出.log"));
            Assert.Contains("Initializing game", Util.ReadZipText(zip, "crash-reports/" + Path.GetFileName(fresh)));
            Assert.Contains("atio6axx", Util.ReadZipText(zip, "hs_err_pid1234.log"));
        }
        finally { File.Delete(file); }
    }
}
