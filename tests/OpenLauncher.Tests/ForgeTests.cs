/*
 * Exercises Installer.InstallAsync for Forge with both installer formats and for OptiFine. Each
 * test starts from a vanilla version served by FakeMojang and adds mirrors for the Forge maven and
 * the OptiFine host. It then serves an installer jar whose zip holds the install profile, and
 * sometimes a version JSON or embedded jars. After installing, it checks the resulting instance,
 * the bytes of each library on disk, and which files were deliberately not fetched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OpenLauncher.Accounts;
using OpenLauncher.Core;
using OpenLauncher.Game;
using Xunit;

namespace OpenLauncher.Tests;

public class ForgeTests
{
    /// <summary>
    /// Short helper that returns the UTF-8 bytes of a string.
    /// </summary>
    static byte[] T(string s) => Encoding.UTF8.GetBytes(s);
    /// <summary>
    /// Builds a library artifact node whose sha1 and size describe the given bytes, so downloaded
    /// or extracted files can be verified.
    /// </summary>
    static JNode Art(string rel, byte[] data, string url) =>
        JNode.Obj().Set("path", rel).Set("url", url).Set("sha1", FakeMojang.Sha1(data)).Set("size", data.Length);

    [Fact]
    public async Task CurrentInstaller_VersionJsonLibrariesAndOptiFineAsMod()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        FakeMojang.Setup(srv, "1.20.1");
        srv.Mirror("https://maven.minecraftforge.net/", "forge");
        srv.Mirror("https://bmclapi2.bangbang93.com/", "bmcl");
        // The universal jar is not served anywhere. It exists only under maven/ inside the
        // installer and its artifact URL is empty, so the install must take it from the installer.
        // fmlloader, by contrast, is served from the Forge maven mirror.
        var universal = T("forge universal");
        var fmlloader = T("fmlloader");
        const string uRel = "net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-universal.jar";
        const string fRel = "net/minecraftforge/fmlloader/1.20.1-47.2.0/fmlloader-1.20.1-47.2.0.jar";
        srv.Serve("/forge/" + fRel, fmlloader);
        var version = JNode.Obj().Set("id", "1.20.1-forge-47.2.0").Set("inheritsFrom", "1.20.1")
            .Set("mainClass", "cpw.mods.bootstraplauncher.BootstrapLauncher")
            .Set("arguments", JNode.Obj().Set("game", JNode.Arr().Add("--launchTarget").Add("forgeclient")))
            .Set("libraries", JNode.Arr()
                .Add(JNode.Obj().Set("name", "net.minecraftforge:forge:1.20.1-47.2.0:universal").Set("downloads", JNode.Obj().Set("artifact", Art(uRel, universal, ""))))
                .Add(JNode.Obj().Set("name", "net.minecraftforge:fmlloader:1.20.1-47.2.0").Set("downloads", JNode.Obj().Set("artifact", Art(fRel, fmlloader, "https://maven.minecraftforge.net/" + fRel)))));
        // A spec 1 profile whose json entry points at /version.json inside the installer. Its only
        // processor is limited to the server side, so the client install must neither run it nor
        // download its installertools library.
        var profile = JNode.Obj().Set("spec", 1).Set("version", "1.20.1-forge-47.2.0").Set("json", "/version.json").Set("minecraft", "1.20.1")
            .Set("data", JNode.Obj().Set("SIDE", JNode.Obj().Set("client", "'client'").Set("server", "'server'")))
            .Set("processors", JNode.Arr().Add(JNode.Obj().Set("sides", JNode.Arr().Add("server"))
                .Set("jar", "net.minecraftforge:installertools:1.3.0").Set("args", JNode.Arr().Add("--task").Add("EXTRACT_FILES"))))
            .Set("libraries", JNode.Arr().Add(JNode.Obj().Set("name", "net.minecraftforge:installertools:1.3.0")
                .Set("downloads", JNode.Obj().Set("artifact", Art("net/minecraftforge/installertools/1.3.0/installertools-1.3.0.jar", T("tools"),
                    "https://maven.minecraftforge.net/net/minecraftforge/installertools/1.3.0/installertools-1.3.0.jar")))));
        srv.Serve("/forge/net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-installer.jar",
            FakeMojang.Zip(("install_profile.json", T(profile.ToJson())), ("version.json", T(version.ToJson())), ("maven/" + uRel, universal)));
        var optifine = FakeMojang.Zip(("optifine/OptiFineTweaker.class", "x"));
        // The OptiFine jar is served at optifine/mc/type/patch, so the requested HD_U_I6
        // corresponds to type HD_U and patch I6.
        srv.Serve("/bmcl/optifine/1.20.1/HD_U/I6", optifine);
        var repo = new GameRepo(dir.Path);

        // Forge and OptiFine are requested together. In that case OptiFine is expected to land in
        // the mods folder as OptiFine_1.20.1_HD_U_I6.jar rather than as a library.
        var id = await Installer.InstallAsync(new InstallRequest { Repo = repo, McVersion = "1.20.1", Loader = LoaderType.Forge, LoaderVersion = "47.2.0", OptiFineVersion = "HD_U_I6", Name = "forge" }, new LauncherTask());
        var inst = new Instance(repo, id);
        Assert.Equal(LoaderType.Forge, inst.PrimaryLoader);
        Assert.Equal("47.2.0", inst.Loaders.Single(l => l.Type == LoaderType.Forge).Version);
        Assert.Equal("cpw.mods.bootstraplauncher.BootstrapLauncher", inst.Info.MainClass);
        Assert.Equal(universal, File.ReadAllBytes(repo.LibraryPath("net.minecraftforge:forge:1.20.1-47.2.0:universal")));   // 来自安装器的 maven/
        Assert.Equal(fmlloader, File.ReadAllBytes(repo.LibraryPath("net.minecraftforge:fmlloader:1.20.1-47.2.0")));         // 来自 maven
        Assert.False(File.Exists(repo.LibraryPath("net.minecraftforge:installertools:1.3.0")));                             // 只有服务端处理器：不用下载
        Assert.Empty(GameFiles.MissingGeneratedLibraries(repo, inst.Info));
        Assert.Equal(optifine, File.ReadAllBytes(Path.Combine(inst.ModsDir, "OptiFine_1.20.1_HD_U_I6.jar")));                // 与 Forge 同装：作为 Mod

        // 处理器没跑出来的文件缺失时，启动直接拦下
        File.Delete(repo.LibraryPath("net.minecraftforge:forge:1.20.1-47.2.0:universal"));
        // Once the universal jar is gone, LaunchAsync must fail before starting, with a message
        // that mentions the files the installer generated.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => LaunchService.LaunchAsync(inst, OfflineAuth.Create("Steve"), new LauncherTask()));
        Assert.Contains("安装器生成的文件", ex.Message);
    }

    [Fact]
    public async Task OldInstaller_VersionInfoAndUniversalJar()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        // 1.12.2 is served with Java 8 as its required major version.
        FakeMojang.Setup(srv, "1.12.2", 8);
        srv.Mirror("https://maven.minecraftforge.net/", "forge");
        var universal = T("old universal");
        var launchwrapper = T("launchwrapper");
        srv.Serve("/libs/net/minecraft/launchwrapper/1.12/launchwrapper-1.12.jar", launchwrapper);
        // Old format: install.path names the Forge artifact, install.filePath names the universal
        // jar at the installer root, and versionInfo is the version JSON itself, with a single
        // minecraftArguments string. launchwrapper (serverreq true) is expected to be installed
        // from the libraries mirror, while lzma (clientreq false) must be skipped.
        var profile = JNode.Obj()
            .Set("install", JNode.Obj().Set("path", "net.minecraftforge:forge:1.12.2-14.23.5.2860").Set("filePath", "forge-1.12.2-14.23.5.2860-universal.jar").Set("minecraft", "1.12.2"))
            .Set("versionInfo", JNode.Obj().Set("id", "1.12.2-forge1.12.2-14.23.5.2860").Set("mainClass", "net.minecraft.launchwrapper.Launch")
                .Set("minecraftArguments", "--username ${auth_player_name} --tweakClass net.minecraftforge.fml.common.launcher.FMLTweaker")
                .Set("libraries", JNode.Arr()
                    .Add(JNode.Obj().Set("name", "net.minecraftforge:forge:1.12.2-14.23.5.2860"))
                    .Add(JNode.Obj().Set("name", "net.minecraft:launchwrapper:1.12").Set("serverreq", true))
                    .Add(JNode.Obj().Set("name", "lzma:lzma:0.0.1").Set("clientreq", false))));
        srv.Serve("/forge/net/minecraftforge/forge/1.12.2-14.23.5.2860/forge-1.12.2-14.23.5.2860-installer.jar",
            FakeMojang.Zip(("install_profile.json", T(profile.ToJson())), ("forge-1.12.2-14.23.5.2860-universal.jar", universal)));
        var repo = new GameRepo(dir.Path);

        var id = await Installer.InstallAsync(new InstallRequest { Repo = repo, McVersion = "1.12.2", Loader = LoaderType.Forge, LoaderVersion = "14.23.5.2860" }, new LauncherTask());
        var inst = new Instance(repo, id);
        // The chain runs from the installed id to its parent, the vanilla version.
        Assert.Equal(new[] { id, "1.12.2" }, inst.Info.Chain);
        Assert.Equal("14.23.5.2860", inst.Loaders.Single().Version);
        Assert.Equal(universal, File.ReadAllBytes(repo.LibraryPath("net.minecraftforge:forge:1.12.2-14.23.5.2860")));
        Assert.Equal(launchwrapper, File.ReadAllBytes(repo.LibraryPath("net.minecraft:launchwrapper:1.12")));
        Assert.False(File.Exists(repo.LibraryPath("lzma:lzma:0.0.1")));     // 服务端专用的库不装
        Assert.Contains("FMLTweaker", inst.Info.Json["minecraftArguments"].Str);
    }

    [Fact]
    public async Task OptiFine_ListAndInstallAlone()
    {
        using var srv = new LocalServer();
        using var dir = new TempDir();
        FakeMojang.Setup(srv, "1.20.4");
        srv.Mirror("https://bmclapi2.bangbang93.com/", "bmcl");
        // Three list entries: two for 1.20.4 and one for 1.19.2, which ListAsync must leave out.
        srv.Serve("/bmcl/optifine/versionList", @"[
            {""mcversion"":""1.20.4"",""type"":""HD_U"",""patch"":""I7"",""filename"":""OptiFine_1.20.4_HD_U_I7.jar"",""forge"":""Forge 49.0.19""},
            {""mcversion"":""1.20.4"",""type"":""HD_U"",""patch"":""I8_pre1"",""filename"":""preview_OptiFine_1.20.4_HD_U_I8_pre1.jar"",""forge"":""Forge N/A""},
            {""mcversion"":""1.19.2"",""type"":""HD_U"",""patch"":""I2"",""filename"":""OptiFine_1.19.2_HD_U_I2.jar"",""forge"":""Forge 43.2.0""}]");
        var list = await OptiFine.ListAsync("1.20.4");
        // Names are type plus patch. The pre-release I8_pre1 is expected first and marked as a
        // preview. "Forge N/A" becomes null, and "Forge 49.0.19" becomes "49.0.19".
        Assert.Equal(new[] { "HD_U_I8_pre1", "HD_U_I7" }, list.Select(e => e.Name));
        Assert.True(list[0].Preview);
        Assert.Null(list[0].Forge);
        Assert.False(list[1].Preview);
        Assert.Equal("49.0.19", list[1].Forge);

        var lw = T("launchwrapper-of");
        // Besides the tweaker class, the jar holds launchwrapper-of.txt with version 2.3 and a
        // matching launchwrapper-of-2.3.jar. The install is expected to extract that jar as the
        // library optifine:launchwrapper-of:2.3.
        var jar = FakeMojang.Zip(("optifine/OptiFineTweaker.class", T("x")), ("launchwrapper-of.txt", T("2.3")), ("launchwrapper-of-2.3.jar", lw));
        srv.Serve("/bmcl/optifine/1.20.4/HD_U/I7", jar);
        var repo = new GameRepo(dir.Path);
        // Installed without any loader, OptiFine runs through launchwrapper's Launch class, with
        // its tweaker added to the game arguments.
        var id = await Installer.InstallAsync(new InstallRequest { Repo = repo, McVersion = "1.20.4", OptiFineVersion = "HD_U_I7", Name = "1.20.4-OptiFine_HD_U_I7" }, new LauncherTask());
        var inst = new Instance(repo, id);
        Assert.Equal("HD_U_I7", inst.Loaders.Single(l => l.Type == LoaderType.OptiFine).Version);
        Assert.Equal("net.minecraft.launchwrapper.Launch", inst.Info.MainClass);
        Assert.Contains("optifine.OptiFineTweaker", inst.Info.Json["arguments"]["game"].StrList());
        Assert.Equal(jar, File.ReadAllBytes(repo.LibraryPath("optifine:OptiFine:1.20.4_HD_U_I7")));   // 不需要打补丁：原样作为库
        Assert.Equal(lw, File.ReadAllBytes(repo.LibraryPath("optifine:launchwrapper-of:2.3")));
        Assert.Empty(GameFiles.MissingGeneratedLibraries(repo, inst.Info));
    }
}
