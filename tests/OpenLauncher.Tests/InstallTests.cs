/*
 * Runs installs end to end against FakeMojang's local server and checks what ends up on disk. The
 * vanilla test checks downloads, rule filtering, repair of a damaged library, and refusal of a
 * duplicate name. The Fabric test checks inheritance, isolation, installing Fabric API through the
 * Modrinth mirror, cleanup after a failed loader install, and rejection of a name equal to the
 * vanilla version. Two offline tests cover rule evaluation and instance settings that survive a
 * reload from disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;
using Xunit;

namespace OpenLauncher.Tests;

public class InstallTests
{
    [Fact]
    public async Task InstallVanilla_DownloadsEverythingChecked()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        FakeMojang.Setup(srv, "1.20.1");
        var repo = new GameRepo(dir.Path);

        // Without a Name, a vanilla install is named after its Minecraft version.
        var id = await Installer.InstallAsync(new InstallRequest { Repo = repo, McVersion = "1.20.1" }, new LauncherTask());
        Assert.Equal("1.20.1", id);
        var inst = repo.ListInstances().Single();
        Assert.True(inst.IsValid);
        Assert.Equal(LoaderType.None, inst.PrimaryLoader);
        Assert.Empty(inst.Loaders);
        Assert.Equal("1.20.1", inst.McVersion);
        Assert.Equal(repo.Root, inst.GameDir);     // 原版默认不隔离
        Assert.True(File.Exists(repo.VersionJar(id)));
        var libs = GameFiles.Libraries(repo, inst.Info);
        Assert.Equal(2, libs.Count);                // 通用库 + Windows 原生库；Linux 原生库被规则排除
        Assert.All(libs, l => Assert.True(l.IsValid()));
        Assert.Contains(libs, l => l.Path.Contains("natives-windows"));
        Assert.True(File.Exists(Path.Combine(repo.Assets, "log_configs", "client-1.12.xml")));
        Assert.True(File.Exists(GameFiles.AssetIndexPath(repo, inst.Info)));
        // The fake asset index lists one object, so exactly one file must exist under objects.
        Assert.Single(Directory.GetFiles(Path.Combine(repo.Assets, "objects"), "*", SearchOption.AllDirectories));
        Assert.True(File.Exists(Path.Combine(repo.Root, "launcher_profiles.json")));

        // 损坏的库在补全时重新下载
        var lib = libs.First(l => !l.Path.Contains("natives"));
        // Overwriting the jar changes its SHA-1, so IsValid fails until CompleteAsync downloads
        // the jar again.
        File.WriteAllText(lib.Path, "broken");
        await GameFiles.CompleteAsync(repo, inst.Info, new LauncherTask(), 0, 1);
        Assert.True(lib.IsValid());

        // 同名安装被拒绝，且不会删掉已有的版本
        await Assert.ThrowsAnyAsync<System.Exception>(() => Installer.InstallAsync(new InstallRequest { Repo = repo, McVersion = "1.20.1" }, null));
        Assert.True(repo.HasVersion("1.20.1"));
    }

    [Fact]
    public async Task InstallFabric_InheritsVanillaAndAddsFabricApi()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        FakeMojang.Setup(srv, "1.20.2");
        FakeMojang.SetupFabric(srv, "1.20.2", "0.15.11");
        srv.Mirror("https://api.modrinth.com/", "mr", "mod");
        srv.Mirror("https://cdn.modrinth.com/", "cdn", "mod");
        var api = FakeMojang.Zip(("fabric.mod.json", "{\"id\":\"fabric-api\"}"));
        // The Fabric API listing holds one version for 1.20.2, served from the Modrinth mirror.
        srv.Serve("/mr/v2/project/fabric-api/version", JNode.Arr().Add(ContentTests.MrVersion(srv, "P7dR8mSH", "v1", "fabric-api-0.90.0.jar", api, mc: "1.20.2")));
        var repo = new GameRepo(dir.Path);

        var req = new InstallRequest { Repo = repo, McVersion = "1.20.2", Loader = LoaderType.Fabric, LoaderVersion = "0.15.11" };
        var id = await Installer.InstallAsync(req, new LauncherTask());
        // With no Name given, the id must equal DefaultName for this Minecraft version, loader and
        // loader version.
        Assert.Equal(Installer.DefaultName("1.20.2", LoaderType.Fabric, "0.15.11"), id);
        var inst = new Instance(repo, id);
        Assert.True(inst.IsValid);
        Assert.Equal(new[] { id, "1.20.2" }, inst.Info.Chain);
        Assert.Equal(LoaderType.Fabric, inst.PrimaryLoader);
        Assert.Equal("0.15.11", inst.Loaders.Single().Version);
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", inst.Info.MainClass);
        // A Fabric instance is isolated by default, so its game folder is its own version folder
        // rather than the repo root.
        Assert.True(inst.Isolated);
        Assert.Equal(inst.Dir, inst.GameDir);
        Assert.True(File.Exists(repo.LibraryPath("net.fabricmc:fabric-loader:0.15.11")));
        Assert.True(File.Exists(repo.LibraryPath("com.example:lib:1.0")));

        // 安装页随后装 Fabric API（GameInstallPage.InstallApiAsync 的调用）
        var files = await ContentService.Modrinth.GetFilesAsync("fabric-api", req.McVersion, LoaderInfo.Slug(req.Loader), default);
        var got = await ContentService.InstallAsync(files.First(), inst.ModsDir, true, req.McVersion, "fabric", new LauncherTask());
        Assert.Equal(PathGuard.FileIn(inst.ModsDir, "fabric-api-0.90.0.jar"), got.Single());   // PathGuard 拼的是 Windows 路径
        Assert.Equal(api, File.ReadAllBytes(got[0]));
        Assert.Equal("modrinth:P7dR8mSH", ContentIndex.Load(inst.ModsDir).ProjectOf(Path.GetFileName(got[0])));
        // The files request must filter by loader. The query carries ["fabric"] in URL-encoded
        // form.
        Assert.Contains("loaders=%5B%22fabric%22%5D", srv.Requests.First(r => r.Path == "/mr/v2/project/fabric-api/version").Query);

        // 加载器失败时不留下半个版本文件夹
        var bad = new InstallRequest { Repo = repo, McVersion = "1.20.2", Loader = LoaderType.Fabric, LoaderVersion = "9.9.9", Name = "broken" };
        await Assert.ThrowsAnyAsync<System.Exception>(() => Installer.InstallAsync(bad, new LauncherTask()));
        Assert.False(Directory.Exists(repo.VersionDir("broken")));

        // 与原版同名：新版本会盖掉原版的 JSON、自己继承自己
        var fresh = new GameRepo(Path.Combine(dir.Path, "fresh"));
        var same = new InstallRequest { Repo = fresh, McVersion = "1.20.2", Loader = LoaderType.Fabric, LoaderVersion = "0.15.11", Name = "1.20.2" };
        await Assert.ThrowsAsync<System.ArgumentException>(() => Installer.InstallAsync(same, new LauncherTask()));
    }

    [Fact]
    public void Rules_AllowDisallowByOsAndFeatures()
    {
        JNode R(string json) => JNode.Parse(json);
        // Rules are evaluated in order and the last match wins. No rules means allowed. A trailing
        // disallow for windows blocks, and a lone allow for linux does not match. Taken together,
        // these expectations assume the tests run on Windows.
        Assert.True(Rules.Allowed(JNode.Null, null));
        Assert.True(Rules.Allowed(R(@"[{""action"":""allow""},{""action"":""disallow"",""os"":{""name"":""osx""}}]"), null));
        Assert.False(Rules.Allowed(R(@"[{""action"":""allow""},{""action"":""disallow"",""os"":{""name"":""windows""}}]"), null));
        Assert.False(Rules.Allowed(R(@"[{""action"":""allow"",""os"":{""name"":""linux""}}]"), null));
        // A feature rule matches only when the feature is present and true. A null feature map
        // counts as not having the feature.
        var feat = R(@"[{""action"":""allow"",""features"":{""has_custom_resolution"":true}}]");
        Assert.True(Rules.Allowed(feat, new Dictionary<string, bool> { ["has_custom_resolution"] = true }));
        Assert.False(Rules.Allowed(feat, new Dictionary<string, bool> { ["has_custom_resolution"] = false }));
        Assert.False(Rules.Allowed(feat, null));
    }

    [Fact]
    public void InstanceSettingsAndIsolation_SurviveReload()
    {
        using var dir = new TempDir();
        var repo = new GameRepo(dir.Path);
        // v1 lists fabric-loader, so it counts as modded, while broken.json is not valid JSON.
        dir.File("versions/v1/v1.json", @"{""id"":""v1"",""mainClass"":""M"",""libraries"":[{""name"":""net.fabricmc:fabric-loader:0.15.0""}]}");
        dir.File("versions/broken/broken.json", "{ not json");

        var all = repo.ListInstances();
        Assert.False(all.Single(i => i.Id == "broken").IsValid);     // 损坏的版本不抛异常，显示为无效
        var inst = all.Single(i => i.Id == "v1");
        Assert.True(inst.Isolated);                                   // 全局 modded：装了加载器就隔离
        inst.SetSetting("isolation", "off");
        inst.SetSetting("description", "我的版本");
        // Memory mode custom with memoryMb 3072 should make MemoryFor return 3072 after the
        // reload.
        inst.Settings.Set("memoryMode", "custom").Set("memoryMb", 3072);
        inst.SaveSettings();

        // A new Instance reads everything back from disk. The settings live in
        // OpenLauncher/settings.json inside the version folder, and the natives folder is the id
        // followed by -natives inside that same folder.
        var again = new Instance(repo, "v1");
        Assert.False(again.Isolated);
        Assert.Equal(repo.Root, again.GameDir);
        Assert.Equal("我的版本", again.Description);
        Assert.Equal(3072, LaunchService.MemoryFor(again, null));
        Assert.Equal(Path.Combine(again.Dir, "v1-natives"), again.NativesDir);
        Assert.True(File.Exists(Path.Combine(again.Dir, "OpenLauncher", "settings.json")));
    }
}
