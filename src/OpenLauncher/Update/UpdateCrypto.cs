/*
 * Signs and verifies update manifests with RSA-SHA256 inside a JSON envelope, and builds the
 * trusted publisher key set from built-in anchors, user keys and recorded rotations, minus revoked
 * fingerprints. CheckAsync fetches every source in parallel and opens each envelope against a
 * TrustedKeys snapshot taken before any fetch. It then persists revocations found in any verified
 * manifest, drops manifests whose signer is revoked, and picks the highest version. The winner's
 * remote config and key rotations go into Settings, so new rotated keys count only on a later
 * TrustedKeys read. DownloadAndApplyAsync swaps the executable through .new and .old files and
 * restarts, and CleanupOld removes the leftover .old file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OpenLauncher.Core;

namespace OpenLauncher.Update
{
    /// <summary>
    /// 更新清单的签名与**信任链**（解决"私钥丢了，所有用户永远收不到更新"）。
    ///
    /// 信任模型：客户端内置一组"锚"公钥；随时可以在签名清单里**轮换**新公钥 ——
    /// 用旧钥匙签发的清单可以包含 `keys.add`（要信任的新公钥）和 `keys.revoke`（要废止的旧公钥），
    /// 客户端执行轮换且验签成功后，把新钥亦并入"已解信任"集合；吊销列表永远优先。
    /// 所以：要换钥匙 = 用旧钥发一版清单；钥匙泄露/丢失前 = 发一版"加新钥+撤旧钥"的清单。
    ///
    /// 签名包格式（JSON）：
    /// {
    ///   "format": 1,
    ///   "payload": "<base64 of UTF8 JSON payload>",
    ///   "signatures": [ { "key": "<pubkey-fingerprint>", "sig": "<base64 of RSA-SHA256(payload)>" } ]
    /// }
    /// </summary>
    public static class UpdateCrypto
    {
        /// <summary>
        /// Parses a key in .NET XML key format after trimming surrounding whitespace; the caller
        /// owns and disposes the returned key, and malformed XML throws, which Verify, Open and the
        /// TrustedKeys helper each catch.
        /// </summary>
        public static RSA LoadKey(string xml) { var r = new RSACng(); r.FromXmlString(xml.Trim()); return r; }

        /// <summary>公钥指纹：对 .NET 的 RSAParameters(Modulus‖Exponent) 取 SHA-256 前 8 字节。
        /// 不能对 RSAParameters 直接结构相等比较 —— byte[] 是引用类型，永远不相等。</summary>
        public static string Fingerprint(string publicXml)
        {
            using var rsa = LoadKey(publicXml);
            var p = rsa.ExportParameters(false);
            var buf = new byte[p.Modulus.Length + p.Exponent.Length];
            Buffer.BlockCopy(p.Modulus, 0, buf, 0, p.Modulus.Length);
            Buffer.BlockCopy(p.Exponent, 0, buf, p.Modulus.Length, p.Exponent.Length);
            // Keeps the first 16 characters of the hash string as the fingerprint, so two XML
            // strings with the same modulus and exponent always map to the same fingerprint
            // regardless of formatting.
            return Util.Sha256(buf).Substring(0, 16);
        }
        public static string Sign(byte[] payload, string privateXml)
        {
            using var rsa = LoadKey(privateXml);
            // PKCS#1 v1.5 padding with SHA-256; Verify must use exactly these parameters or every
            // signature fails.
            return Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        public static bool Verify(byte[] payload, string sigBase64, string publicXml)
        {
            // Any failure, such as a null or non-base64 signature or an unparsable key, becomes
            // false, so one bad signature entry cannot abort the loop in Open.
            try { using var rsa = LoadKey(publicXml); return rsa.VerifyData(payload, Convert.FromBase64String(sigBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
            catch { return false; }
        }
        public static JNode MakeEnvelope(JNode payload, string privateXml, string publicXml)
        {
            var bytes = Encoding.UTF8.GetBytes(payload.ToJson(pretty: true));   // 用规范化后的字节签名，验签端用同一字节
            // The envelope carries exactly one signature entry, keyed by the fingerprint of the
            // public half passed in.
            return JNode.Obj()
                .Set("format", 1)
                .Set("payload", Convert.ToBase64String(bytes))
                .Set("signatures", JNode.Arr()
                    .Add(JNode.Obj()
                        .Set("key", Fingerprint(publicXml))
                        .Set("sig", Sign(bytes, privateXml))));
        }

        /// <returns>验签通过返回 (payload, 签名者指纹)；无效返回 null</returns>
        public static (JNode payload, string signer)? Open(JNode envelope, IEnumerable<string> trustedPublicXmls)
        {
            // An envelope whose payload has no string value is rejected before any key is tried.
            var b64 = envelope["payload"].Str;
            if (b64 == null) return null;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(b64); } catch { return null; }
            // Trusted keys form the outer loop, so when several keys could verify, the signer
            // reported is the first matching key in TrustedKeys order.
            foreach (var xml in trustedPublicXmls)
            {
                string fp;
                try { fp = Fingerprint(xml); } catch { continue; }
                foreach (var s in envelope["signatures"])
                {
                    // A signature with no key field is tried against every trusted key; one naming
                    // a different fingerprint is skipped without running RSA.
                    if (s["key"].Str != null && s["key"].Str != fp) continue;
                    // The payload is parsed only after verification, and from the exact signed
                    // bytes.
                    if (Verify(bytes, s["sig"].Str, xml)) return (JNode.Parse(Encoding.UTF8.GetString(bytes)), fp);
                }
            }
            return null;
        }

        /// <summary>生成一对密钥（命令行 updatekeygen 用）</summary>
        public static (string privateXml, string publicXml) GenerateKey(int bits = 3072)
        {
            // Default size is 3072 bits; the first XML includes private parameters, the second
            // only modulus and exponent.
            using var rsa = new RSACng(bits);
            return (rsa.ToXmlString(true), rsa.ToXmlString(false));
        }
    }

    public class UpdateInfo
    {
        public string Version { get; set; }
        public string Notes { get; set; }
        public string Published { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public List<string> Urls { get; set; } = new List<string>();
        public string Signer { get; set; }
        public string FoundAt { get; set; }
        /// <summary>
        /// True only when the manifest version compares strictly greater than the running version.
        /// </summary>
        public bool IsNewer => Util.CompareVersion(Version, AppInfo.VersionString) > 0;
    }

    public static class Updater
    {
        /// <summary>所有更新源：签名清单里的额外源 + 设置里的源 + 内置源（可任意托管：GitHub、镜像站、局域网……）</summary>
        public static List<string> Sources
        {
            get
            {
                var list = new List<string>();
                list.AddRange(Settings.ExtraList("update.sources"));      // 兼容旧字段
                list.AddRange(Settings.ExtraList("update.remoteSources")); // 签名清单下发的源
                list.AddRange(Branding.DefaultUpdateSources);
                // Blank entries are dropped and duplicates removed case-insensitively, keeping the
                // first occurrence, so settings sources come before built-in ones.
                return list.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>已吊销的发布密钥指纹（来自签名清单的 keys.revoke，**永远优先于信任**）</summary>
        public static HashSet<string> Revoked => new HashSet<string>(
            Settings.ExtraList("update.revoked"), StringComparer.OrdinalIgnoreCase);

        /// <summary>当前信任的发布公钥 = 编译内置锚 + 用户配置 + 已接受的轮换钥匙，扣除吊销集合</summary>
        public static List<string> TrustedKeys
        {
            get
            {
                // Revocations are read once, so every add below checks the same snapshot.
                var rev = Revoked;
                // fp -> xml；按指纹去重，且吊销优先（即便被轮换加进来的钥匙也会被挡）
                var trusted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool add(string xml)
                {
                    // Rejects blank strings and any containing "@@"; returns true only when a new,
                    // unrevoked fingerprint is stored, and the rotation loop uses that return to
                    // detect progress.
                    if (string.IsNullOrWhiteSpace(xml) || xml.Contains("@@")) return false;
                    try
                    {
                        var fp = UpdateCrypto.Fingerprint(xml);
                        if (rev.Contains(fp) || trusted.ContainsKey(fp)) return false;
                        trusted[fp] = xml; return true;
                    }
                    catch { return false; }
                }
                foreach (var k in Branding.TrustedKeys) add(k);                 // 编译内置锚
                foreach (var k in Settings.ExtraList("update.userKeys")) add(k); // 用户配置
                // 应用已接受的轮换（update.rotated：[{key 指纹, issuer 签发者指纹}]）反复并入直到不再变化
                var rotated = Settings.GetNode("update.rotated");
                // Repeats until a pass adds nothing, so chained rotations resolve in any stored
                // order. Example: with anchor A, entries [C issued by B, B issued by A], pass one
                // skips C and adds B, pass two adds C, and pass three changes nothing. It ends
                // because each change adds a key from a finite list.
                bool changed = true;
                while (changed)
                {
                    changed = false;
                    foreach (var r in rotated)
                        if (r["issuer"].Str != null && trusted.ContainsKey(r["issuer"].Str) && add(r["key"].Str)) changed = true;
                }
                return trusted.Values.ToList();
            }
        }

        public static string LastCheckMessage { get; private set; }

        /// <summary>检查更新：并行查询所有源，取首个"验签通过"且版本最高的清单。</summary>
        public static async System.Threading.Tasks.Task<UpdateInfo> CheckAsync(System.Threading.CancellationToken ct = default)
        {
            var keys = TrustedKeys;
            // With no trusted keys nothing could verify, so it stops before any network request.
            if (keys.Count == 0) { LastCheckMessage = "这个版本没有内置发布公钥，无法验证更新。请在 设置 → 更新 里添加你信任的发布者公钥。"; return null; }
            var sources = Sources;
            var results = (await System.Threading.Tasks.Task.WhenAll(sources.Select(async src =>
            {
                try
                {
                    // 清单 URL 追加"UTC 1 分钟分桶"的版本参数：既破 CDN 缓存（GitHub raw 等边缘缓存
                    // 会滞后数分钟才更新清单），又让同一分钟内的请求保持相同 URL。
                    var url = src + (src.Contains("?") ? "&" : "?") + "t=" + (DateTime.UtcNow.Ticks / (60L * 10000000)).ToString();
                    var text = await Http.GetStringAsync(url, ct).ConfigureAwait(false);
                    var signed = UpdateCrypto.Open(JNode.Parse(text), keys);
                    // An unverifiable manifest is logged and returned as null, which drops it
                    // without failing the other sources.
                    if (signed == null) { Log.Warn("更新源 " + src + " 的清单签名无效，已忽略"); return ((JNode p, string s, string u)?)null; }
                    return (p: signed.Value.payload, s: signed.Value.signer, u: src);
                }
                catch (Exception ex) { Log.Warn("更新源 " + src + " 不可用：" + ex.Message); return ((JNode p, string s, string u)?)null; }
            }).ToList())).Where(r => r != null).Select(r => r.Value).ToList();
            // Reached when every source failed, timed out or returned an unverifiable manifest.
            if (results.Count == 0) { LastCheckMessage = $"{sources.Count} 个更新源都没拿到有效清单（网络问题，或还没有发布过版本）"; return null; }

            // 先吸收各清单携带的吊销（keys.revoke）：被废止的钥匙即便签了清单也会被忽略 ——
            // 发一版"旧钥匙签的、带 revoke"的清单，就能让所有用户无声地抛弃一把已泄露的钥匙
            var revs = results.SelectMany(r => r.p["keys"]["revoke"].StrList()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Revocations from every verified manifest are merged before any signer filtering,
            // including those from manifests discarded below.
            if (revs.Count > 0)
            {
                var revokedList = Settings.ExtraList("update.revoked");
                // Only entries not already stored, compared case-insensitively, are appended.
                revokedList.AddRange(revs.Where(r2 => !revokedList.Contains(r2, StringComparer.OrdinalIgnoreCase)));
                Settings.SetList("update.revoked", revokedList);
            }
            var revoked = Revoked;
            // A manifest is discarded when its signer is revoked, including by a revocation
            // carried in another manifest from this same check.
            results = results.Where(r => !revoked.Contains(r.s)).ToList();
            if (results.Count == 0) { LastCheckMessage = "拿到的更新清单都由已吊销的钥匙签名，已全部忽略"; return null; }

            // Manifests naming another app are excluded; sorting by version descending puts the
            // highest first, and equal versions keep source order.
            var best = results.Where(r => r.p["app"].Str == null || r.p["app"].Str == "OpenLauncher")
                              .OrderByDescending(r => r.p["version"].Str, Comparer<string>.Create(Util.CompareVersion))
                              .FirstOrDefault();
            // If no manifest matches the app filter, best is the default tuple with a null
            // payload; LastCheckMessage keeps its previous value.
            if (best.p == null) return null;
            // Only the winning manifest's config is applied, and its key additions are attributed
            // to its signer.
            ApplyRemoteConfig(best.p, best.s);

            var file = best.p["file"];
            var info = new UpdateInfo
            {
                Version = best.p["version"].Str,
                Notes = best.p["notes"].Str,
                Published = best.p["published"].Str,
                FileName = file["name"].StrOr("OpenLauncher.exe"),
                Size = file["size"].Long,
                Sha256 = file["sha256"].Str,
                Urls = file["urls"].StrList(),
                Signer = best.s,
                FoundAt = best.u,
            };
            LastCheckMessage = info.IsNewer ? "发现新版本 " + info.Version : "已是最新版本（" + AppInfo.VersionString + "）";
            return info;
        }

        /// <summary>应用清单里下发的远程配置（**必须在清单验签通过之后调用** —— 没有验签的
        /// 远程配置一旦生效就是持续做坏所有用户的远控通道）。
        /// mirrors（换源）/ updateSources（换更新源）/ zhNames（中文名字典）/
        /// keys.add（轮换信任密钥，进入信任链而不是直接生效）。</summary>
        private static void ApplyRemoteConfig(JNode payload, string signer)
        {
            try
            {
                // Each section applies only when present with the expected JSON type, so a
                // manifest that omits one leaves the stored setting unchanged.
                var cfg = payload["config"];
                if (cfg["mirrors"].IsArr) { Settings.Set("mirror.remote", cfg["mirrors"].Clone()); Mirrors.Reload(); }
                if (cfg["updateSources"].IsArr) Settings.SetList("update.remoteSources", cfg["updateSources"].StrList());
                if (cfg["zhNames"].IsObj) { Settings.Set("content.remoteZhNames", cfg["zhNames"].Clone()); Content.ZhNames.Reload(); }
                var addKeys = payload["keys"]["add"].StrList();
                if (addKeys.Count > 0)
                {
                    // 记录轮换关系（新钥 + 签发者指纹），TrustedKeys 据此把新钥并入信任链（吊销优先）
                    var rot = Settings.GetNode("update.rotated").IsArr ? Settings.GetNode("update.rotated").Clone() : JNode.Arr();
                    foreach (var k in addKeys) if (!rot.Any(r => r["key"].Str == k))
                        rot.Add(JNode.Obj().Set("key", k).Set("issuer", signer));
                    Settings.Set("update.rotated", rot);
                }
            }
            catch (Exception ex) { Log.Warn("应用远程配置失败：" + ex.Message); }
        }

        /// <summary>下载新版本（SHA-256 校验）→ 替换当前 exe → 启动新进程 → 退出。失败自动回滚。</summary>
        public static async System.Threading.Tasks.Task DownloadAndApplyAsync(UpdateInfo info, LauncherTask task)
        {
            // Both checks run before anything is written to disk.
            if (info.Urls.Count == 0) throw new Exception("清单里没有下载地址");
            if (string.IsNullOrEmpty(info.Sha256))
                throw new Exception("清单缺少 SHA-256，拒绝更新");
            var newPath = Paths.ExePath + ".new";
            // Removes any stale .new file so the download starts from nothing.
            Util.TryDelete(newPath);
            await Downloader.DownloadFileAsync(new DownloadItem
            {
                Url = info.Urls[0], AltUrls = info.Urls.Skip(1).ToList(), Path = newPath, Size = info.Size, UseMirror = false,
            }, task, 0, 0.95).ConfigureAwait(false);
            // Compared case-insensitively against the manifest hash; on mismatch the file is
            // deleted and the current exe is left untouched.
            var got = Util.Sha256File(newPath);
            if (!string.Equals(got, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Util.TryDelete(newPath);
                throw new Exception("下载的文件 SHA-256 与签名清单不一致，已删除（可能被篡改或下载损坏）");
            }
            task.Report(0.97, "替换程序文件…");
            var oldPath = Paths.ExePath + ".old";
            Util.TryDelete(oldPath);
            // The running exe is moved aside first; if placing the new file fails, the old one is
            // moved back and the error rethrown.
            File.Move(Paths.ExePath, oldPath);
            try { File.Move(newPath, Paths.ExePath); }
            catch { File.Move(oldPath, Paths.ExePath); throw; }
            Log.Info("已更新到 " + info.Version + "，准备重启");
            // Saves settings, including any revocations and rotations from this check, before the
            // new process starts.
            Settings.SaveNow();
            try
            {
                // The new instance receives "--updated" followed by the version being replaced.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Paths.ExePath, "--updated " + AppInfo.VersionString) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                // 被 Win11 智能应用控制（Smart App Control）或杀毒软件拦截 = 新 exe 启动失败。
                // 回滚到旧版本（"OpenLauncher.exe.blocked" 同目录存着，被拦截的文件名作线索留着）
                Log.Error("新版本无法启动，回滚到旧版本", ex);
                try
                {
                    string block = Paths.ExePath + ".blocked"; Util.TryDelete(block);
                    // The exe that failed to start is kept as .blocked and the .old file is
                    // restored to the exe path.
                    File.Move(Paths.ExePath, block); File.Move(oldPath, Paths.ExePath);
                }
                catch (Exception e2) { Log.Error("回滚失败", e2); }
                throw new Exception("新版本被系统拦截无法启动（可能是 Windows 智能应用控制或杀毒软件），已恢复为旧版本。" + ex.Message);
            }
            // Shutdown runs only after the new process started and is marshalled to the UI thread;
            // Application.Current may be null.
            TaskManager.OnUi(() => System.Windows.Application.Current?.Shutdown());
        }

        public static void CleanupOld()
        {
            var old = Paths.ExePath + ".old";
            // Tries up to five times, sleeping 300 ms after each failed delete, because deletion
            // can fail while the file is still in use.
            for (int i = 0; i < 5 && File.Exists(old); i++)
            {
                try { File.Delete(old); }
                catch { System.Threading.Thread.Sleep(300); }
            }
        }
    }
}
