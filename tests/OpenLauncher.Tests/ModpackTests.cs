/*
 * Tests modpack import and export against a LocalServer that stands in for the game, loader and
 * content hosts. World sets up those services and a sodium mod that the Modrinth hash lookup
 * recognises. Mrpack builds a .mrpack zip whose index lists that mod and a server-only file, plus
 * overrides, client-overrides and two entries aimed at launcher-owned files. Files are checked
 * through PathGuard because the importer writes Windows-style paths. The export test round-trips:
 * it exports an instance, checks which files became index entries and which went into overrides,
 * then imports the result again.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;
using Xunit;

namespace OpenLauncher.Tests;

public class ModpackTests
{
    /// <summary>
    /// Shared by World, Mrpack and the asserts, so imported loader and game versions are compared
    /// against these values.
    /// </summary>
    const string Mc = "1.20.3", Fabric = "0.15.11";

    static byte[] T(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>本地的 Mojang、Fabric 和 Modrinth；sodium 在 Modrinth 上（哈希可查），返回它的内容。</summary>
    static byte[] World(LocalServer srv)
    {
        FakeMojang.Setup(srv, Mc);
        FakeMojang.SetupFabric(srv, Mc, Fabric);
        ContentTests.MirrorModrinth(srv);
        var sodium = ContentTests.FabricMod("sodium", "0.5.8");
        // The version node returned here is what the hash lookup below hands back for sodium's
        // SHA-1.
        var version = ContentTests.MrVersion(srv, "AANobbMI", "v1", "sodium.jar", sodium, mc: Mc);
        // Parses "hashes" from the request body and answers only for sodium's SHA-1; any other
        // hash, such as custom.jar's in the export test, is left out of the reply.
        srv.Handle("/mr/v2/version_files", r =>
        {
            var res = JNode.Obj();
            foreach (var h in JNode.Parse(r.Body)["hashes"].StrList()) if (h == FakeMojang.Sha1(sodium)) res.Set(h, version);
            return (200, res.ToJson());
        });
        return sodium;
    }

    /// <summary>
    /// The path parameter lets a test put an escaping path on the sodium entry.
    /// </summary>
    static byte[] Mrpack(byte[] sodium, string path = "mods/sodium.jar") => FakeMojang.Zip(
        ("modrinth.index.json", T(JNode.Obj().Set("formatVersion", 1).Set("game", "minecraft").Set("versionId", "1.0").Set("name", "Test Pack")
            .Set("dependencies", JNode.Obj().Set("minecraft", Mc).Set("fabric-loader", Fabric))
            .Set("files", JNode.Arr()
                .Add(JNode.Obj().Set("path", path).Set("hashes", JNode.Obj().Set("sha1", FakeMojang.Sha1(sodium)))
                    .Set("downloads", JNode.Arr().Add("https://cdn.modrinth.com/data/AANobbMI/versions/v1/sodium.jar")).Set("fileSize", sodium.Length))
                .Add(JNode.Obj().Set("path", "mods/server-only.jar").Set("env", JNode.Obj().Set("client", "unsupported"))
                    .Set("downloads", JNode.Arr().Add("https://cdn.modrinth.com/data/X/versions/x/server-only.jar")))).ToJson())),
        ("overrides/config/a.txt", T("from overrides")),
        ("client-overrides/options.txt", T("lang:zh_cn")),
        ("overrides/Pack.json", T("{\"id\":\"hijacked\"}")),
        ("overrides/OpenLauncher/settings.json", T("{}")));

    [Fact]
    public async Task ImportMrpack_InstallsLoaderFilesAndOverrides()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        var sodium = World(srv);
        var repo = new GameRepo(Path.Combine(dir.Path, "mc"));
        var file = Path.Combine(dir.Path, "pack.mrpack");
        File.WriteAllBytes(file, Mrpack(sodium));

        // The explicit name "Pack" becomes the instance id.
        var id = await ModpackImporter.ImportAsync(repo, file, "Pack", new LauncherTask());
        Assert.Equal("Pack", id);
        var inst = new Instance(repo, id);
        Assert.Equal(LoaderType.Fabric, inst.PrimaryLoader);
        Assert.Equal(Fabric, inst.Loaders.Single().Version);
        // An imported pack is expected to get an isolated game folder.
        Assert.True(inst.Isolated);
        Assert.Equal("Test Pack", inst.Settings["modpack"]["name"].Str);          // 版本自己的设置没被 overrides 覆盖
        string In(string rel) => PathGuard.Resolve(inst.GameDir, rel);            // PathGuard 拼的是 Windows 路径
        Assert.Equal(sodium, File.ReadAllBytes(In("mods/sodium.jar")));
        Assert.Equal("from overrides", File.ReadAllText(In("config/a.txt")));
        Assert.Equal("lang:zh_cn", File.ReadAllText(In("options.txt")));
        Assert.False(File.Exists(In("mods/server-only.jar")));
        Assert.Equal(id, JNode.ParseFile(repo.VersionJson(id))["id"].Str);         // 版本 JSON 受保护
        var sodiumPath = In("mods/sodium.jar");
        // The mods folder's ContentIndex is expected to link sodium.jar to modrinth:AANobbMI,
        // found through the hash lookup.
        Assert.Equal("modrinth:AANobbMI", ContentIndex.Load(Path.GetDirectoryName(sodiumPath)).ProjectOf(Path.GetFileName(sodiumPath)));

        // 逃逸的路径：整个整合包被拒绝，不留下版本文件夹
        File.WriteAllBytes(file, Mrpack(sodium, "../../evil.jar"));
        // The import throws ContentException, and no version folder named Evil is left behind.
        await Assert.ThrowsAsync<ContentException>(() => ModpackImporter.ImportAsync(repo, file, "Evil", new LauncherTask()));
        Assert.False(Directory.Exists(repo.VersionDir("Evil")));
    }

    [Fact]
    public async Task ImportCurseForge_ResolvesFilesAndPlacesByProjectType()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        // World's return value is not needed here; only its game and loader services are.
        World(srv);
        srv.Mirror("https://api.curseforge.com/", "cf", "mod");
        srv.Mirror("https://edge.forgecdn.net/", "edge", "mod");
        // The key is set to empty; files are still resolved through the mirrored /cf/ routes.
        Settings.CurseForgeApiKey = "";
        var jei = ContentTests.FabricMod("jei", "15.0");
        var faithful = T("resource pack zip");
        srv.Serve("/edge/files/222/jei.jar", jei);
        srv.Serve("/edge/files/444/faithful.zip", faithful);
        // CfFile builds one file record: algo 1 carries the SHA-1, and the download URL is on the
        // edge host, which is mirrored to /edge/.
        JNode CfFile(int id, int mod, string name, byte[] data) => JNode.Obj().Set("id", id).Set("modId", mod).Set("fileName", name)
            .Set("downloadUrl", $"https://edge.forgecdn.net/files/{id}/{name}").Set("fileLength", data.Length)
            .Set("hashes", JNode.Arr().Add(JNode.Obj().Set("algo", 1).Set("value", FakeMojang.Sha1(data))));
        srv.Serve("/cf/v1/mods/files", JNode.Obj().Set("data", JNode.Arr().Add(CfFile(222, 111, "jei.jar", jei)).Add(CfFile(444, 333, "faithful.zip", faithful))));
        // Project class decides the folder: classId 6 (jei) is expected in mods and 12 (faithful)
        // in resourcepacks.
        srv.Serve("/cf/v1/mods", JNode.Obj().Set("data", JNode.Arr().Add(JNode.Obj().Set("id", 111).Set("classId", 6)).Add(JNode.Obj().Set("id", 333).Set("classId", 12))));
        var manifest = JNode.Obj().Set("manifestType", "minecraftModpack").Set("name", "CF Pack").Set("version", "2.0").Set("overrides", "overrides")
            .Set("minecraft", JNode.Obj().Set("version", Mc).Set("modLoaders", JNode.Arr().Add(JNode.Obj().Set("id", "fabric-" + Fabric).Set("primary", true))))
            .Set("files", JNode.Arr()
                .Add(JNode.Obj().Set("projectID", 111).Set("fileID", 222).Set("required", true))
                .Add(JNode.Obj().Set("projectID", 333).Set("fileID", 444).Set("required", true))
                .Add(JNode.Obj().Set("projectID", 555).Set("fileID", 666).Set("required", false)));
        var file = Path.Combine(dir.Path, "cf.zip");
        File.WriteAllBytes(file, FakeMojang.Zip(("manifest.json", T(manifest.ToJson())), ("overrides/config/b.txt", T("cf override"))));
        var repo = new GameRepo(Path.Combine(dir.Path, "mc"));

        // With a null name, the id comes from the manifest name "CF Pack".
        var id = await ModpackImporter.ImportAsync(repo, file, null, new LauncherTask());
        Assert.Equal("CF Pack", id);
        var inst = new Instance(repo, id);
        Assert.Equal(jei, File.ReadAllBytes(PathGuard.FileIn(Path.Combine(inst.GameDir, "mods"), "jei.jar")));
        Assert.Equal(faithful, File.ReadAllBytes(PathGuard.FileIn(Path.Combine(inst.GameDir, "resourcepacks"), "faithful.zip")));
        Assert.Equal("cf override", File.ReadAllText(PathGuard.Resolve(inst.GameDir, "config/b.txt")));
        // Single also requires that exactly one /cf/v1/mods/files request was made.
        Assert.DoesNotContain("666", srv.Requests.Single(r => r.Path == "/cf/v1/mods/files").Body);
        Assert.Equal("curseforge", inst.Settings["modpack"]["format"].Str);
    }

    [Fact]
    public async Task InstallFromContentFile_RecordsSource()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        var sodium = World(srv);
        var pack = Mrpack(sodium);
        // The pack file is served locally so the ContentFile's cdn URL reaches it through the
        // mirror that World set up.
        srv.Serve("/cdn/data/PACK/versions/pv1/pack.mrpack", pack);
        var cf = new ContentFile { Source = ContentSource.Modrinth, ProjectId = "PACK", FileId = "pv1", FileName = "pack.mrpack",
            Url = "https://cdn.modrinth.com/data/PACK/versions/pv1/pack.mrpack", Sha1 = FakeMojang.Sha1(pack), Size = pack.Length };
        var repo = new GameRepo(Path.Combine(dir.Path, "mc"));

        // The download is expected to match the given Sha1 and Size before import; the source,
        // project and file ids are then kept in the instance's modpack settings.
        var id = await ModpackImporter.InstallFromFileAsync(repo, cf, "From Search", new LauncherTask());
        var meta = new Instance(repo, id).Settings["modpack"];
        Assert.Equal(("modrinth", "PACK", "pv1"), (meta["source"].Str, meta["projectId"].Str, meta["fileId"].Str));
        Assert.True(File.Exists(PathGuard.Resolve(new Instance(repo, id).GameDir, "mods/sodium.jar")));
    }

    [Fact]
    public async Task ExportMrpack_ThenImportAgain()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        var sodium = World(srv);
        var repo = new GameRepo(Path.Combine(dir.Path, "mc"));
        var vdir = repo.VersionDir("exp");
        Directory.CreateDirectory(vdir);
        // The instance is built by hand; the openlauncher block supplies the game version and
        // loader that the exporter writes as index dependencies.
        JNode.Obj().Set("id", "exp").Set("mainClass", "M")
            .Set("libraries", JNode.Arr().Add(JNode.Obj().Set("name", "net.fabricmc:fabric-loader:" + Fabric)))
            .Set("openlauncher", JNode.Obj().Set("mc", Mc).Set("loaders", JNode.Arr().Add(JNode.Obj().Set("type", "Fabric").Set("version", Fabric))))
            .SaveFile(repo.VersionJson("exp"));
        var inst = new Instance(repo, "exp");
        // 导出器按 Windows 路径（反斜杠）读文件、按目录遍历收集：这里两种形式各写一份
        void Put(string rel, byte[] data)
        {
            // Each file is written once with '/' and once with '\\'.
            foreach (var p in new[] { Path.Combine(inst.GameDir, rel), Path.Combine(inst.GameDir, rel.Replace('/', '\\')) })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, data);
            }
        }
        Put("mods/sodium.jar", sodium);
        Put("mods/custom.jar", T("my own mod"));
        Put("config/x.txt", T("cfg"));
        Put("saves/world/level.dat", T("level"));
        Put("logs/latest.log", T("log"));
        Put("config/locked.txt", T("in use"));

        var outFile = Path.Combine(dir.Path, "out", "exp.mrpack");
        // 游戏正占着的文件：跳过它，不在包里留一个空文件
        using (new FileStream(Path.Combine(inst.GameDir, "config\\locked.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            await ModpackExporter.ExportMrpackAsync(inst, outFile, "Exported", "2.0", false, new LauncherTask());
        using (var zip = ZipFile.OpenRead(outFile))
        {
            var index = JNode.Parse(Util.ReadZipText(zip, "modrinth.index.json"));
            Assert.Equal(("Exported", "2.0", Mc, Fabric), (index["name"].Str, index["versionId"].Str, index["dependencies"]["minecraft"].Str, index["dependencies"]["fabric-loader"].Str));
            // Only sodium becomes an index entry, because it is the only hash the lookup knows;
            // custom.jar is expected in overrides instead.
            Assert.Equal("mods/sodium.jar", index["files"].Single()["path"].Str);
            Assert.Equal("https://cdn.modrinth.com/data/AANobbMI/versions/v1/sodium.jar", index["files"][0]["downloads"][0].Str);
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("overrides/mods/custom.jar", names);
            Assert.Contains("overrides/config/x.txt", names);
            // （反斜杠形式的副本是上面在 Linux 上摆出来的，不看）
            Assert.DoesNotContain(names, n => n == "overrides/config/locked.txt" || n.StartsWith("overrides/saves/") || n.StartsWith("overrides/logs/") || n == "overrides/mods/sodium.jar" || n.Contains("exp.json"));
        }
        // Overwrites the same outFile, this time with saves included.
        await ModpackExporter.ExportMrpackAsync(inst, outFile, "Exported", "2.0", true, new LauncherTask());
        using (var zip = ZipFile.OpenRead(outFile)) Assert.Contains("overrides/saves/world/level.dat", zip.Entries.Select(e => e.FullName));

        // With a null name, the id comes from the index name "Exported".
        var again = await ModpackImporter.ImportAsync(repo, outFile, null, new LauncherTask());
        var imported = new Instance(repo, again);
        Assert.Equal("Exported", again);
        Assert.Equal(LoaderType.Fabric, imported.PrimaryLoader);
        Assert.Equal(sodium, File.ReadAllBytes(PathGuard.Resolve(imported.GameDir, "mods/sodium.jar")));
        Assert.Equal("my own mod", File.ReadAllText(PathGuard.Resolve(imported.GameDir, "mods/custom.jar")));
        Assert.Equal("level", File.ReadAllText(PathGuard.Resolve(imported.GameDir, "saves/world/level.dat")));
    }
}
