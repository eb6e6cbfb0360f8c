/*
 * Tests core services against a local server. The version manifest falls back to the next mirror
 * and to a cache, and the Fabric and Forge loader lists mark a recommended build. The downloader
 * uses alternate URLs, checks hashes and skips files already intact. Mirror order follows the
 * source mode and host failures. Settings and JSON round-trip through the config file. Settings
 * and Mirrors are static global state, so the mirror test restores its custom rules in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using OpenLauncher.Core;
using OpenLauncher.Game;
using Xunit;

namespace OpenLauncher.Tests;

public class CoreTests
{
    /// <summary>
    /// Lower-case hex SHA-1, used as the expected hash for download items.
    /// </summary>
    static string Sha1(byte[] b) => Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();

    [Fact]
    public async Task BrowseVersions_ReadsManifestAndFallsBackToCache()
    {
        using var srv = new LocalServer();
        srv.Mirror("https://piston-meta.mojang.com/", "bad");     // 返回错误页的镜像让给下一个
        srv.Mirror("https://piston-meta.mojang.com/", "meta");
        // An HTML page in place of JSON counts as a failed mirror, so the next rule for the same
        // host is tried.
        srv.Serve("/bad/mc/game/version_manifest_v2.json", "<html>维护中</html>");
        srv.Serve("/meta/mc/game/version_manifest_v2.json", JNode.Parse(@"{""latest"":{},""versions"":[
            {""id"":""1.21"",""type"":""release"",""url"":""u1"",""sha1"":""s1"",""releaseTime"":""2024-06-13T08:24:03+00:00""},
            {""id"":""24w14potato"",""type"":""snapshot"",""url"":""u2"",""releaseTime"":""2024-04-01T12:00:00+00:00""},
            {""id"":""24w14a"",""type"":""snapshot"",""url"":""u3"",""releaseTime"":""2024-04-02T12:00:00+00:00""},
            {""id"":""b1.7.3"",""type"":""old_beta"",""url"":""u4"",""releaseTime"":""2011-07-08T00:00:00+00:00""}]}"));

        // Manifest order is kept, and only the first of the two snapshots from the same week is
        // flagged by IsAprilFools.
        var list = await VersionList.GetMinecraftAsync(true);
        Assert.Equal(new[] { "1.21", "24w14potato", "24w14a", "b1.7.3" }, list.Select(v => v.Id));
        Assert.Equal("正式版", list[0].TypeText);
        Assert.True(list[1].IsAprilFools);
        Assert.False(list[2].IsAprilFools);
        Assert.Equal("远古 Beta", list[3].TypeText);

        // Once the working mirror returns 503, the list cached by the previous successful call is
        // returned: four entries.
        srv.Serve("/meta/mc/game/version_manifest_v2.json", "down", 503);
        var cached = await VersionList.GetMinecraftAsync(true);
        Assert.Equal(4, cached.Count);
    }

    [Fact]
    public async Task LoaderVersions_FabricAndForgeMarkRecommended()
    {
        using var srv = new LocalServer();
        srv.Mirror("https://meta.fabricmc.net/", "fabric");
        srv.Mirror("https://maven.minecraftforge.net/", "forge");
        srv.Mirror("https://files.minecraftforge.net/", "files");
        // Order is kept as served. The recommended build is the first stable one, 0.15.11 rather
        // than 0.15.10, and the unstable build gets the beta tag.
        srv.Serve("/fabric/v2/versions/loader/1.20.1", @"[
            {""loader"":{""version"":""0.16.0-beta.1"",""stable"":false}},
            {""loader"":{""version"":""0.15.11"",""stable"":true}},
            {""loader"":{""version"":""0.15.10"",""stable"":true}}]");
        // Only versions with the 1.20.1 prefix are kept and the prefix is stripped. They are
        // sorted numerically, so 47.10.1 comes before 47.3.0, which an ordinal sort would reverse.
        // Recommended comes from promotions, and FullVersion keeps the prefix.
        srv.Serve("/forge/net/minecraftforge/forge/maven-metadata.xml",
            "<metadata><versioning><versions><version>1.20.1-47.2.0</version><version>1.20.1-47.3.0</version>" +
            "<version>1.20.1-47.10.1</version><version>1.19.2-43.2.0</version></versions></versioning></metadata>");
        srv.Serve("/files/net/minecraftforge/forge/promotions_slim.json", @"{""promos"":{""1.20.1-recommended"":""47.3.0"",""1.20.1-latest"":""47.10.1""}}");

        var fabric = await VersionList.GetLoaderVersionsAsync(LoaderType.Fabric, "1.20.1");
        Assert.Equal(new[] { "0.16.0-beta.1", "0.15.11", "0.15.10" }, fabric.Select(f => f.Version));
        Assert.Equal("0.15.11", fabric.Single(f => f.Recommended).Version);
        Assert.Equal("测试版", fabric[0].Tag);

        var forge = await VersionList.GetLoaderVersionsAsync(LoaderType.Forge, "1.20.1");
        Assert.Equal(new[] { "47.10.1", "47.3.0", "47.2.0" }, forge.Select(f => f.Version));
        Assert.Equal("1.20.1-47.3.0", forge.Single(f => f.Recommended).FullVersion);
    }

    [Fact]
    public async Task Downloader_FallsBackSkipsValidAndNamesFailures()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        var good = Encoding.UTF8.GetBytes("real content");
        srv.Serve("/bad/a.bin", Encoding.UTF8.GetBytes("tampered!!!!"));   // 大小相同、哈希不同
        srv.Serve("/good/a.bin", good);
        srv.Serve("/good/b.bin", good);

        // Nothing is served at /broken and the first alternate has the wrong hash, so only the
        // second alternate succeeds. b goes into a subfolder that must be created.
        var a = new DownloadItem(srv.Url + "/broken/a.bin", Path.Combine(dir.Path, "a.bin"), Sha1(good), good.Length)
        { AltUrls = new() { srv.Url + "/bad/a.bin", srv.Url + "/good/a.bin" } };
        var b = new DownloadItem(srv.Url + "/good/b.bin", Path.Combine(dir.Path, "sub", "b.bin"), Sha1(good), good.Length);
        var task = new LauncherTask();
        await Downloader.RunAsync(new[] { a, b }, task, 0, 1, "测试");
        Assert.Equal(good, File.ReadAllBytes(a.Path));
        Assert.Equal(good, File.ReadAllBytes(b.Path));
        // The mismatching alternate is requested once, and progress ends at the top of the 0 to 1
        // range.
        Assert.Equal(1, srv.Count("/bad/a.bin"));
        Assert.Equal(1.0, task.Progress);

        await Downloader.RunAsync(new[] { a, b }, task, 0, 1, "测试");
        Assert.Equal(1, srv.Count("/good/b.bin"));      // 已经完好的文件不再下载

        // When every source fails, the exception names the file and no partial file is left
        // behind.
        var c = new DownloadItem(srv.Url + "/missing/c.bin", Path.Combine(dir.Path, "c.bin"), Sha1(good), good.Length)
        { AltUrls = new() { srv.Url + "/bad/a.bin" } };
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Downloader.RunAsync(new[] { c }, null, 0, 1, "测试"));
        Assert.Contains("c.bin", ex.Message);
        Assert.False(File.Exists(c.Path));
    }

    [Fact]
    public void Mirrors_OrderFollowsSourceModeAndFailingHostsSink()
    {
        const string url = "https://piston-data.mojang.com/v1/objects/x/client.jar";
        // Reload is needed after changing the custom rules so that Expand sees them.
        Settings.Set("mirror.custom", JNode.Arr().Add(new MirrorRule("game", "Mine", "https://piston-data.mojang.com/", "https://mine.example/").ToJson()));
        Mirrors.Reload();
        try
        {
            Settings.GameSource = SourceMode.OfficialFirst;
            // OfficialFirst gives official, custom, then built-in mirror. MirrorFirst gives
            // custom, built-in, then official. OfficialOnly drops the mirrors, and a URL with no
            // matching rule is returned unchanged.
            Assert.Equal(new[] { url, "https://mine.example/v1/objects/x/client.jar", "https://bmclapi2.bangbang93.com/v1/objects/x/client.jar" }, Mirrors.Expand(url));
            Settings.GameSource = SourceMode.MirrorFirst;
            Assert.Equal(new[] { "https://mine.example/v1/objects/x/client.jar", "https://bmclapi2.bangbang93.com/v1/objects/x/client.jar", url }, Mirrors.Expand(url));
            Settings.GameSource = SourceMode.OfficialOnly;
            Assert.Equal(new[] { url }, Mirrors.Expand(url));
            Assert.Equal(new[] { "https://example.org/a" }, Mirrors.Expand("https://example.org/a"));

            Settings.GameSource = SourceMode.MirrorFirst;
            // Three failures move the host to the end of the list, and one success brings it back
            // to the front.
            for (int i = 0; i < 3; i++) Mirrors.ReportFailure("https://mine.example/any");
            Assert.Equal("https://mine.example/v1/objects/x/client.jar", Mirrors.Expand(url).Last());
            Mirrors.ReportSuccess("https://mine.example/any");
            Assert.Equal("https://mine.example/v1/objects/x/client.jar", Mirrors.Expand(url).First());
        }
        finally
        {
            Settings.Set("mirror.custom", JNode.Arr());
            Mirrors.Reload();
        }
    }

    [Fact]
    public void Settings_RoundTripThroughConfigFile()
    {
        // Quote, backslash, newline, tab, a control character and an emoji must all survive
        // saving, and Load discards the unsaved change made just before it.
        var tricky = "引号\" 反斜杠\\ 换行\n制表\t控制\u0001 😀";
        Settings.Set("test.text", tricky);
        // 9007199254740993 is 2^53 + 1, which a double cannot hold exactly, so this checks that
        // integers round-trip as long.
        Settings.Set("test.big", 9007199254740993L);
        Settings.Set("test.nested", JNode.Obj().Set("list", JNode.Arr().Add(1.5).Add(true).Add((string)null)).Set("empty", JNode.Obj()));
        Settings.SpeedLimitKb = 512;
        Settings.SaveNow();
        Settings.Set("test.text", "changed");
        Settings.Load();

        Assert.Equal(tricky, Settings.Get("test.text"));
        Assert.Equal(9007199254740993L, Settings.GetNode("test.big").Long);
        Assert.Equal(512, Settings.SpeedLimitKb);
        var list = Settings.GetNode("test.nested")["list"];
        // The number 1.5 reads back as the string "1.5", and the null element reads back as
        // IsNull.
        Assert.Equal("1.5", list[0].Str);
        Assert.True(list[1].Bool);
        Assert.True(list[2].IsNull);
        Assert.True(Settings.GetNode("test.nested")["empty"].IsObj);
        // Indexing a missing key, then an index, then another key returns nodes whose Str is null
        // instead of throwing.
        Assert.Null(Settings.GetNode("test.nested")["missing"][3]["deeper"].Str);

        Assert.Throws<FormatException>(() => JNode.Parse("{\"a\": [1, 2,]}"));
        Assert.Throws<FormatException>(() => JNode.Parse("{\"a\": 1} x"));
        Assert.False(JNode.TryParse("\"unterminated", out _));
        Assert.Equal("é", JNode.Parse("\"\\u00e9\"").Str);
    }
}
