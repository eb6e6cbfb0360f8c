/*
 * Serves a complete vanilla version, and optionally Fabric, from a LocalServer so that install
 * tests run without the network. Each payload is served at a local path, while the metadata that
 * refers to it carries the official URL plus the SHA-1 and size of those exact bytes. The launcher
 * therefore reaches the local copies only through the mirror rules, and its checksum checks run
 * against real data. Setup registers the mirrors first and ends by refreshing VersionList, so
 * later lookups see the fake manifest. SetupFabric uses the same mc and expects Setup to have run
 * for it, because its profile inherits from that version.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.Tests;

/// <summary>在本地服务上摆出一个原版版本（清单、版本 JSON、客户端、库、Windows 原生库、日志配置、资源），
/// 官方地址经镜像规则指到这里。</summary>
internal static class FakeMojang
{
    /// <summary>
    /// Lowercase hex SHA-1 (40 characters), the form written into every sha1 field.
    /// </summary>
    public static string Sha1(byte[] b) => Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// Encodes each text as UTF-8 and delegates to the byte overload.
    /// </summary>
    public static byte[] Zip(params (string name, string text)[] entries) =>
        Zip(entries.Select(e => (e.name, Encoding.UTF8.GetBytes(e.text))).ToArray());

    public static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives the archive's disposal. The archive
        // writes its central directory on dispose, so ToArray must run after this block or the
        // bytes would not form a complete zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>
    /// Serves data at the local path and returns a download node that points at the official URL.
    /// The optional path is set only for library artifacts.
    /// </summary>
    static JNode File(LocalServer srv, string official, string local, byte[] data, string path = null)
    {
        srv.Serve(local, data);
        var n = JNode.Obj().Set("url", official).Set("sha1", Sha1(data)).Set("size", data.Length);
        if (path != null) n.Set("path", path);
        return n;
    }

    public static void MirrorAll(LocalServer srv)
    {
        // Each official host prefix is mapped to a local prefix, so a libraries URL ending in
        // com/example/... resolves to /libs/com/example/..., which is where Lib serves the jars.
        srv.Mirror("https://piston-meta.mojang.com/", "meta");
        srv.Mirror("https://piston-data.mojang.com/", "data");
        srv.Mirror("https://libraries.minecraft.net/", "libs");
        srv.Mirror("https://resources.download.minecraft.net/", "res");
    }

    /// <summary>摆好版本 <paramref name="mc"/>，返回它的版本 JSON。</summary>
    public static JNode Setup(LocalServer srv, string mc, int javaMajor = 17)
    {
        MirrorAll(srv);
        var client = Zip(("net/minecraft/client/main/Main.class", "client " + mc));
        var lib = Zip(("com/example/Lib.class", "lib"));
        // The Windows natives jar carries a manifest entry next to the DLL, while the Linux one
        // holds only the .so file.
        var nativeWin = Zip(("lwjgl.dll", "dll"), ("META-INF/MANIFEST.MF", "x"));
        var nativeLinux = Zip(("liblwjgl.so", "so"));
        var logCfg = Encoding.UTF8.GetBytes("<Configuration/>");
        var asset = Encoding.UTF8.GetBytes("{\"language.name\":\"简体中文\"}");
        var assetHash = Sha1(asset);
        // Asset objects live under the first two hex characters of their hash. A hash beginning ab
        // is served at /res/ab/ followed by the full hash.
        srv.Serve($"/res/{assetHash[..2]}/{assetHash}", asset);
        // The index lists exactly one object with that hash and size, so a full install downloads
        // a single asset file.
        var index = Encoding.UTF8.GetBytes(JNode.Obj().Set("objects", JNode.Obj()
            .Set("minecraft/lang/zh_cn.json", JNode.Obj().Set("hash", assetHash).Set("size", asset.Length))).ToJson());

        // With os null the library has no rules. Otherwise it carries one allow rule for that OS,
        // so the Linux natives are filtered out wherever only the Windows rule matches.
        JNode Lib(string name, string rel, byte[] data, string os) =>
            JNode.Obj().Set("name", name)
                .Set("downloads", JNode.Obj().Set("artifact", File(srv, "https://libraries.minecraft.net/" + rel, "/libs/" + rel, data, rel)))
                .Set("rules", os == null ? JNode.Null : JNode.Arr().Add(JNode.Obj().Set("action", "allow").Set("os", JNode.Obj().Set("name", os))));

        // Uses the modern arguments form. The resolution flags apply only with
        // has_custom_resolution, and -XstartOnFirstThread applies only on osx.
        var json = JNode.Obj()
            .Set("id", mc).Set("type", "release").Set("mainClass", "net.minecraft.client.main.Main")
            .Set("releaseTime", "2023-06-12T13:25:51+00:00").Set("assets", "5")
            .Set("assetIndex", File(srv, "https://piston-meta.mojang.com/v1/packages/idx/5.json", "/meta/v1/packages/idx/5.json", index).Set("id", "5"))
            .Set("downloads", JNode.Obj().Set("client", File(srv, $"https://piston-data.mojang.com/v1/objects/c/{mc}.jar", $"/data/v1/objects/c/{mc}.jar", client)))
            .Set("javaVersion", JNode.Obj().Set("component", "java-runtime-gamma").Set("majorVersion", javaMajor))
            .Set("logging", JNode.Obj().Set("client", JNode.Obj().Set("argument", "-Dlog4j.configurationFile=${path}")
                .Set("file", File(srv, "https://piston-data.mojang.com/v1/objects/l/client-1.12.xml", "/data/v1/objects/l/client-1.12.xml", logCfg).Set("id", "client-1.12.xml"))))
            .Set("libraries", JNode.Arr()
                .Add(Lib("com.example:lib:1.0", "com/example/lib/1.0/lib-1.0.jar", lib, null))
                .Add(Lib("org.lwjgl:lwjgl:3.3.1:natives-windows", "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar", nativeWin, "windows"))
                .Add(Lib("org.lwjgl:lwjgl:3.3.1:natives-linux", "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-linux.jar", nativeLinux, "linux")))
            .Set("arguments", JNode.Obj()
                .Set("game", JNode.Arr().Add("--username").Add("${auth_player_name}").Add("--version").Add("${version_name}")
                    .Add("--gameDir").Add("${game_directory}").Add("--assetsDir").Add("${assets_root}")
                    .Add("--assetIndex").Add("${assets_index_name}").Add("--uuid").Add("${auth_uuid}")
                    .Add("--accessToken").Add("${auth_access_token}").Add("--userType").Add("${user_type}")
                    .Add(JNode.Obj().Set("rules", JNode.Arr().Add(JNode.Obj().Set("action", "allow").Set("features", JNode.Obj().Set("has_custom_resolution", true))))
                        .Set("value", JNode.Arr().Add("--width").Add("${resolution_width}").Add("--height").Add("${resolution_height}"))))
                .Set("jvm", JNode.Arr()
                    .Add(JNode.Obj().Set("rules", JNode.Arr().Add(JNode.Obj().Set("action", "allow").Set("os", JNode.Obj().Set("name", "osx"))))
                        .Set("value", JNode.Arr().Add("-XstartOnFirstThread")))
                    .Add("-Djava.library.path=${natives_directory}").Add("-cp").Add("${classpath}")));

        // The JSON is serialised once, and those same bytes are both served and hashed, so the
        // manifest's sha1 matches the served file exactly.
        var jsonBytes = Encoding.UTF8.GetBytes(json.ToJson(true));
        srv.Serve($"/meta/v1/packages/v/{mc}.json", jsonBytes);
        srv.Serve("/meta/mc/game/version_manifest_v2.json", JNode.Obj().Set("versions", JNode.Arr().Add(JNode.Obj()
            .Set("id", mc).Set("type", "release").Set("url", $"https://piston-meta.mojang.com/v1/packages/v/{mc}.json")
            .Set("sha1", Sha1(jsonBytes)).Set("releaseTime", "2023-06-12T13:25:51+00:00"))));
        // Blocks on a forced refresh of the version list so the launcher's cached manifest is the
        // one just served.
        VersionList.GetMinecraftAsync(true).GetAwaiter().GetResult();
        return json;
    }

    /// <summary>摆好 Fabric 的元数据（加载器 <paramref name="lv"/>）和它的 maven。</summary>
    public static void SetupFabric(LocalServer srv, string mc, string lv)
    {
        srv.Mirror("https://meta.fabricmc.net/", "fmeta");
        srv.Mirror("https://maven.fabricmc.net/", "fmaven");
        // The profile inherits from mc and lists its libraries by name and maven URL only, with no
        // sha1 or size. Their jar paths follow the maven layout served below.
        srv.Serve($"/fmeta/v2/versions/loader/{mc}/{lv}/profile/json", JNode.Obj()
            .Set("id", $"fabric-loader-{lv}-{mc}").Set("inheritsFrom", mc).Set("type", "release")
            .Set("mainClass", "net.fabricmc.loader.impl.launch.knot.KnotClient")
            .Set("arguments", JNode.Obj().Set("game", JNode.Arr()).Set("jvm", JNode.Arr().Add("-DFabricMcEmu= net.minecraft.client.main.Main ")))
            .Set("libraries", JNode.Arr()
                .Add(JNode.Obj().Set("name", $"net.fabricmc:fabric-loader:{lv}").Set("url", "https://maven.fabricmc.net/"))
                .Add(JNode.Obj().Set("name", $"net.fabricmc:intermediary:{mc}").Set("url", "https://maven.fabricmc.net/"))));
        // Served at group/artifact/version/artifact-version.jar, matching the two library names in
        // the profile.
        srv.Serve($"/fmaven/net/fabricmc/fabric-loader/{lv}/fabric-loader-{lv}.jar", Zip(("fabric.mod.json", "{}")));
        srv.Serve($"/fmaven/net/fabricmc/intermediary/{mc}/intermediary-{mc}.jar", Zip(("mappings/mappings.tiny", "")));
    }
}
