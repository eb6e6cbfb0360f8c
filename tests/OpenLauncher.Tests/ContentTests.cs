/*
 * Tests content search, installation, local mod scanning and updates against a LocalServer that
 * mirror rules substitute for the Modrinth and CurseForge hosts. MrVersion serves a file under
 * /cdn/ and returns version JSON that points at the real CDN host, so downloads reach the local
 * server only through MirrorModrinth's rules. FabricMod builds a minimal mod jar used as both
 * install payload and scan input. The tests check outgoing query strings and bodies as well as the
 * results and files left on disk.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OpenLauncher.Content;
using OpenLauncher.Core;
using Xunit;

namespace OpenLauncher.Tests;

public class ContentTests
{
    /// <summary>一个 Modrinth 版本（单个文件，服务在 /cdn/ 下）。</summary>
    internal static JNode MrVersion(LocalServer srv, string project, string id, string fileName, byte[] data, string deps = "[]", string mc = "1.20.1")
    {
        srv.Serve($"/cdn/data/{project}/versions/{id}/{fileName}", data);
        return JNode.Parse($@"{{""id"":""{id}"",""project_id"":""{project}"",""name"":""{fileName}"",""version_number"":""{id}"",""version_type"":""release"",
            ""date_published"":""2024-01-01T00:00:00Z"",""loaders"":[""fabric""],""game_versions"":[""{mc}""],""dependencies"":{deps},
            ""files"":[{{""url"":""https://cdn.modrinth.com/data/{project}/versions/{id}/{fileName}"",""filename"":""{fileName}"",""primary"":true,
            ""size"":{data.Length},""hashes"":{{""sha1"":""{FakeMojang.Sha1(data)}""}}}}]}}");
    }

    internal static void MirrorModrinth(LocalServer srv)
    {
        // Maps the API host onto the /mr prefix and the CDN host onto /cdn.
        srv.Mirror("https://api.modrinth.com/", "mr", "mod");
        srv.Mirror("https://cdn.modrinth.com/", "cdn", "mod");
    }

    /// <summary>
    /// The authors list mixes a plain string and an object with a name, so scanning must read both
    /// forms to produce "A, B". The icon entry's bytes are the text "PNG".
    /// </summary>
    internal static byte[] FabricMod(string id, string version) =>
        FakeMojang.Zip(("fabric.mod.json", $"{{\"id\":\"{id}\",\"name\":\"{id} mod\",\"version\":\"{version}\",\"authors\":[\"A\",{{\"name\":\"B\"}}],\"icon\":\"icon.png\"}}"), ("icon.png", "PNG"));

    [Fact]
    public async Task Search_TranslatesChineseOnBothSources()
    {
        using var srv = new LocalServer();
        MirrorModrinth(srv);
        srv.Mirror("https://api.curseforge.com/", "cf", "mod");
        // With an empty key the CurseForge request must go out without an x-api-key header.
        Settings.CurseForgeApiKey = "";
        srv.Serve("/mr/v2/search", @"{""total_hits"":1,""hits"":[{""project_id"":""P1"",""slug"":""complementary"",""title"":""Complementary"",
            ""author"":""EminGT"",""downloads"":12345,""categories"":[""iris"",""realistic""],""versions"":[""1.20.1"",""1.21""]}]}");
        srv.Serve("/cf/v1/mods/search", @"{""data"":[{""id"":238222,""name"":""Just Enough Items"",""slug"":""jei"",""classId"":6,
            ""authors"":[{""name"":""mezz""}],""downloadCount"":999,""latestFilesIndexes"":[{""gameVersion"":""1.20.1"",""modLoader"":1}]}],""pagination"":{""totalCount"":1}}");

        // The Chinese text is translated before sending, and EffectiveText reports the word
        // actually used. The type and game version go out as facets.
        var mr = await ContentService.SearchAsync(ContentSource.Modrinth, new SearchQuery { Text = "光影", Type = ContentType.Shader, GameVersion = "1.20.1" }, default);
        Assert.Equal("shader", mr.EffectiveText);
        var p = mr.Items.Single();
        Assert.Equal(("P1", "Complementary", ContentType.Shader), (p.Id, p.Title, p.Type));
        // Only "iris" becomes a loader, so "realistic" from the same categories is dropped. The
        // version listed last comes first in GameVersions.
        Assert.Equal(new[] { "iris" }, p.Loaders);
        Assert.Equal("1.21", p.GameVersions[0]);
        // The query is URL-decoded first, so the quoted facet strings can be matched literally.
        var q = System.Uri.UnescapeDataString(srv.Requests.Single(r => r.Path == "/mr/v2/search").Query);
        Assert.Contains("query=shader", q);
        Assert.Contains("\"project_type:shader\"", q);
        Assert.Contains("\"versions:1.20.1\"", q);

        // The loader "forge" is sent as modLoaderType=1, and modLoader 1 in latestFilesIndexes is
        // read back as "forge".
        var cf = await ContentService.SearchAsync(ContentSource.CurseForge, new SearchQuery { Text = "不用安装的物品列表", Type = ContentType.Mod, Loader = "forge" }, default);
        Assert.Equal("jei", cf.EffectiveText);
        Assert.Equal(("238222", "mezz", "forge"), (cf.Items[0].Id, cf.Items[0].Author, cf.Items[0].Loaders.Single()));
        var cfReq = srv.Requests.Single(r => r.Path == "/cf/v1/mods/search");
        Assert.Contains("searchFilter=jei", cfReq.Query);
        Assert.Contains("classId=6", cfReq.Query);
        Assert.Contains("modLoaderType=1", cfReq.Query);
        Assert.False(cfReq.Headers.ContainsKey("x-api-key"));     // 没填 Key：只走免 Key 的镜像
    }

    [Fact]
    public void ZhNames_RemoteListMergedUserWins()
    {
        // User entries override the remote list, remote entries add new words, and the built-in
        // table still answers. The finally block clears both settings and reloads, so this global
        // state does not leak into other tests.
        try
        {
            Settings.Set("content.remoteZhNames", JNode.Obj().Set("光影", "remote-shader").Set("新词", "newword"));
            Settings.Set("content.zhNames", JNode.Obj().Set("光影", "mine"));
            ZhNames.Reload();
            Assert.Equal("mine", ZhNames.Translate("光影"));
            Assert.Equal("newword", ZhNames.Translate("新词"));
            Assert.Equal("minimap", ZhNames.Translate("小地图"));       // 内置词表
        }
        finally
        {
            Settings.Set("content.remoteZhNames", JNode.Null);
            Settings.Set("content.zhNames", JNode.Null);
            ZhNames.Reload();
        }
    }

    [Fact]
    public async Task Install_WithRequiredDependencyOnly()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        MirrorModrinth(srv);
        var main = FabricMod("mainmod", "1.0");
        var dep = FabricMod("deplib", "2.0");
        // The main version declares one required and one optional dependency. Only the required
        // one is installed, and the optional project is never even requested.
        srv.Serve("/mr/v2/version/vMain", MrVersion(srv, "MAIN", "vMain", "mainmod-1.0.jar", main,
            @"[{""project_id"":""DEP"",""dependency_type"":""required""},{""project_id"":""OPT"",""dependency_type"":""optional""}]"));
        srv.Serve("/mr/v2/project/DEP", @"{""id"":""DEP"",""slug"":""dep-lib"",""title"":""Dep Lib"",""project_type"":""mod""}");
        srv.Serve("/mr/v2/project/DEP/version", JNode.Arr().Add(MrVersion(srv, "DEP", "vDep", "deplib-2.0.jar", dep)));
        var mods = Path.Combine(dir.Path, "mods");

        var file = await ContentService.Modrinth.GetFileAsync("MAIN", "vMain", default);
        // Installed lists the main file first, then the dependency. The content index maps each
        // file name to "source:project".
        var report = await ContentService.InstallWithReportAsync(file, mods, true, "1.20.1", "fabric", new LauncherTask());
        Assert.Equal(2, report.Installed.Count);
        Assert.Equal(main, File.ReadAllBytes(report.Installed[0]));
        Assert.Equal(dep, File.ReadAllBytes(report.Installed[1]));
        var index = ContentIndex.Load(mods);
        Assert.Equal("modrinth:MAIN", index.ProjectOf(Path.GetFileName(report.Installed[0])));
        Assert.Equal("modrinth:DEP", index.ProjectOf(Path.GetFileName(report.Installed[1])));
        Assert.Equal(0, srv.Count("/mr/v2/project/OPT"));
        Assert.Empty(report.Missing);
        // The decoded filter is ["1.20.1"], so dependency versions are requested for the target
        // game version only.
        Assert.Contains("game_versions=%5B%221.20.1%22%5D", srv.Requests.First(r => r.Path == "/mr/v2/project/DEP/version").Query);
    }

    [Fact]
    public void Scan_ReadsEveryMetadataFormat()
    {
        using var dir = new TempDir();
        void Jar(string name, byte[] data) => File.WriteAllBytes(Path.Combine(dir.Path, name), data);
        Jar("fabric.jar", FabricMod("sodium", "0.5.8"));
        Jar("quilt.jar", FakeMojang.Zip(("quilt.mod.json", @"{""quilt_loader"":{""id"":""qsl"",""version"":""7.0"",""metadata"":{""name"":""QSL"",""contributors"":{""QuiltMC"":""Owner""}}}}")));
        // The ".disabled" suffix still gets scanned but marks the mod disabled. The
        // ${file.jarVersion} placeholder is replaced by the manifest's Implementation-Version.
        Jar("forge.jar.disabled", FakeMojang.Zip(("META-INF/mods.toml", "modLoader=\"javafml\"\nauthors=\"mezz\"\n[[mods]]\nmodId=\"jei\"\nversion=\"${file.jarVersion}\"\ndisplayName=\"JEI\"\n"),
            ("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\nImplementation-Version: 15.2.0\n")));
        Jar("neo.jar", FakeMojang.Zip(("META-INF/neoforge.mods.toml", "[[mods]]\nmodId=\"create\"\nversion=\"6.0\"\ndisplayName=\"Create\"\n")));
        // Comments and trailing commas in mcmod.info must be tolerated by the lenient parser.
        Jar("old.jar", FakeMojang.Zip(("mcmod.info", "[{\n \"modid\": \"ic2\", // 注释\n \"name\": \"IC2\", \"version\": \"2.8\",\n \"authorList\": [\"Player\",],\n}]")));
        // A jar that is not a zip still appears, with LoadError set, and readme.txt is ignored:
        // six entries in all.
        Jar("broken.jar", System.Text.Encoding.UTF8.GetBytes("not a zip"));
        File.WriteAllText(Path.Combine(dir.Path, "readme.txt"), "x");

        var mods = LocalMods.Scan(dir.Path).ToDictionary(m => m.FileName);
        Assert.Equal(6, mods.Count);
        Assert.Equal(("sodium", "0.5.8", "fabric", "A, B"), (mods["fabric.jar"].ModId, mods["fabric.jar"].Version, mods["fabric.jar"].Loader, mods["fabric.jar"].Authors));
        Assert.Equal("PNG", System.Text.Encoding.UTF8.GetString(mods["fabric.jar"].IconBytes));
        Assert.Equal(("qsl", "QSL", "quilt"), (mods["quilt.jar"].ModId, mods["quilt.jar"].Name, mods["quilt.jar"].Loader));
        Assert.Equal(("jei", "15.2.0", "forge", "mezz"), (mods["forge.jar.disabled"].ModId, mods["forge.jar.disabled"].Version, mods["forge.jar.disabled"].Loader, mods["forge.jar.disabled"].Authors));
        Assert.False(mods["forge.jar.disabled"].Enabled);
        Assert.Equal(("create", "neoforge"), (mods["neo.jar"].ModId, mods["neo.jar"].Loader));
        Assert.Equal(("ic2", "2.8", "Player"), (mods["old.jar"].ModId, mods["old.jar"].Version, mods["old.jar"].Authors));
        Assert.NotNull(mods["broken.jar"].LoadError);
        // Input that cannot be recovered gives null rather than an exception.
        Assert.Null(LocalMods.ParseLenient("{ definitely not json"));

        var m = mods["fabric.jar"];
        // Disabling adds ".disabled" to the file name and enabling removes it, updating the same
        // object's state.
        LocalMods.SetEnabled(m, false);
        Assert.True(File.Exists(Path.Combine(dir.Path, "fabric.jar.disabled")));
        Assert.False(LocalMods.Scan(dir.Path).Single(x => x.ModId == "sodium").Enabled);
        LocalMods.SetEnabled(m, true);
        Assert.True(File.Exists(Path.Combine(dir.Path, "fabric.jar")) && m.Enabled);
    }

    [Fact]
    public async Task CheckUpdatesThenUpdate_ReplacesModKeepingDisabledState()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        MirrorModrinth(srv);
        var oldJar = FabricMod("sodium", "0.5.0");
        var newJar = FabricMod("sodium", "0.5.8");
        var same = FabricMod("lithium", "1.0");
        // The outdated mod starts out disabled, to check that updating keeps that state; lithium
        // is already at its latest version.
        File.WriteAllBytes(Path.Combine(dir.Path, "sodium-0.5.0.jar.disabled"), oldJar);
        File.WriteAllBytes(Path.Combine(dir.Path, "lithium.jar"), same);
        var latest = MrVersion(srv, "AANobbMI", "v058", "sodium-0.5.8.jar", newJar);
        // The handler asserts that the body carries the loader and game version filters, then maps
        // each known hash to a version. For lithium, the version's file has the same hash as the
        // local one, so it must not count as an update.
        srv.Handle("/mr/v2/version_files/update", r =>
        {
            var b = JNode.Parse(r.Body);
            Assert.Equal(new[] { "fabric" }, b["loaders"].StrList());
            Assert.Equal(new[] { "1.20.1" }, b["game_versions"].StrList());
            var res = JNode.Obj();
            foreach (var h in b["hashes"].StrList())
                if (h == FakeMojang.Sha1(oldJar)) res.Set(h, latest);
                else if (h == FakeMojang.Sha1(same)) res.Set(h, MrVersion(srv, "gvQqBUqZ", "l1", "lithium.jar", same));
            return (200, res.ToJson());
        });

        var mods = LocalMods.Scan(dir.Path);
        // CheckUpdatesAsync fills HasUpdate and ProjectId on the scanned objects in place.
        await LocalMods.CheckUpdatesAsync(mods, "1.20.1", "fabric", default);
        var sodium = mods.Single(m => m.ModId == "sodium");
        Assert.True(sodium.HasUpdate);
        Assert.Equal("AANobbMI", sodium.ProjectId);
        Assert.False(mods.Single(m => m.ModId == "lithium").HasUpdate);

        // The new file takes the version's file name plus the ".disabled" suffix, and HasUpdate is
        // cleared afterwards.
        await LocalMods.UpdateAsync(sodium, new LauncherTask());
        Assert.False(sodium.Enabled);
        Assert.EndsWith("sodium-0.5.8.jar.disabled", sodium.FilePath);
        Assert.Equal(newJar, File.ReadAllBytes(sodium.FilePath));
        Assert.False(sodium.HasUpdate);
    }
}
