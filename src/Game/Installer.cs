using System;
using System.IO;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Game
{
    public class InstallRequest
    {
        public GameRepo Repo { get; set; }
        public string McVersion { get; set; }
        public LoaderType Loader { get; set; }
        public string LoaderVersion { get; set; }
        public string OptiFineVersion { get; set; }
        /// <summary>新版本的名字（版本文件夹名）；留空用 <see cref="Installer.DefaultName"/>。</summary>
        public string Name { get; set; }
    }

    /// <summary>安装原版与加载器：新版本总是一个新的版本文件夹，失败时不留下半个文件夹。</summary>
    public static class Installer
    {
        public static string DefaultName(string mc, LoaderType loader, string loaderVersion)
        {
            if (loader == LoaderType.None) return mc;
            return mc + "-" + LoaderInfo.Name(loader) + (string.IsNullOrEmpty(loaderVersion) ? "" : "_" + loaderVersion);
        }

        /// <summary>安装并返回新版本的 id。</summary>
        public static async Task<string> InstallAsync(InstallRequest req, LauncherTask task, double from = 0, double to = 1)
        {
            var repo = req.Repo;
            var ct = task?.Token ?? default;
            var name = Util.SafeFileName(string.IsNullOrWhiteSpace(req.Name) ? DefaultName(req.McVersion, req.Loader, req.LoaderVersion) : req.Name);
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("版本名不能为空");
            string dir = repo.VersionDir(name);
            if (Directory.Exists(dir)) throw new Exception("已经有叫 " + name + " 的版本了");
            if (req.Loader != LoaderType.None && string.IsNullOrEmpty(req.LoaderVersion))
                throw new ArgumentException("没有选择 " + LoaderInfo.Name(req.Loader) + " 版本");

            double at(double f) => from + (to - from) * f;
            try
            {
                // 1. 原版 JSON（sha1 校验）
                task?.Report(at(0), "获取 " + req.McVersion + " 的版本信息…");
                var entry = await VersionList.FindAsync(req.McVersion, ct).ConfigureAwait(false);
                var vanilla = new DownloadItem(entry.Url, repo.VersionJson(req.McVersion), entry.Sha1);
                if (!vanilla.IsValid()) await Downloader.DownloadFileAsync(vanilla, task, at(0), at(0.05)).ConfigureAwait(false);

                // 2. 新版本的 JSON：继承原版，加载器的内容写在上面
                if (name != req.McVersion || req.Loader != LoaderType.None || req.OptiFineVersion != null)
                {
                    task?.Report(at(0.05), "生成版本文件…");
                    JNode json = await LoaderProfileAsync(req, name, task, at(0.05), at(0.2)).ConfigureAwait(false);
                    json.Set("id", name);
                    if (json["inheritsFrom"].IsNull) json.Set("inheritsFrom", req.McVersion);
                    var loaders = JNode.Arr();
                    if (req.Loader != LoaderType.None)
                        loaders.Add(JNode.Obj().Set("type", req.Loader.ToString()).Set("version", req.LoaderVersion));
                    if (req.OptiFineVersion != null)
                        loaders.Add(JNode.Obj().Set("type", nameof(LoaderType.OptiFine)).Set("version", req.OptiFineVersion));
                    json.Set("openlauncher", JNode.Obj().Set("mc", req.McVersion).Set("loaders", loaders));
                    json.SaveFile(repo.VersionJson(name), true);
                }

                // 3. 游戏文件：客户端、库、资源
                var info = VersionInfo.Load(repo, name);
                await GameFiles.CompleteAsync(repo, info, task, at(0.2), to).ConfigureAwait(false);
                repo.EnsureLauncherProfiles();
                Log.Info("安装完成：" + name);
                return name;
            }
            catch
            {
                Util.TryDeleteDir(dir);
                throw;
            }
        }

        /// <summary>加载器的版本 JSON（继承原版）。原版改名安装时只有一个 inheritsFrom。</summary>
        private static async Task<JNode> LoaderProfileAsync(InstallRequest req, string name, LauncherTask task, double from, double to)
        {
            var ct = task?.Token ?? default;
            string mc = Uri.EscapeDataString(req.McVersion), lv = Uri.EscapeDataString(req.LoaderVersion ?? "");
            switch (req.Loader)
            {
                case LoaderType.Fabric:
                    return await Http.GetJsonAsync($"https://meta.fabricmc.net/v2/versions/loader/{mc}/{lv}/profile/json", ct).ConfigureAwait(false);
                case LoaderType.Quilt:
                    return await Http.GetJsonAsync($"https://meta.quiltmc.org/v3/versions/loader/{mc}/{lv}/profile/json", ct).ConfigureAwait(false);
                case LoaderType.None:
                    if (req.OptiFineVersion != null) throw new NotImplementedException("[forge]");
                    return JNode.Obj();
                default:
                    throw new NotImplementedException("[forge]");
            }
        }
    }
}
