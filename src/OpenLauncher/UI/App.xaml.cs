/*
 * Starts in one of two modes. If the first argument is a command word, it generates a key pair or
 * signs a manifest, then exits with 0 or 1 without opening a window. Otherwise it loads settings,
 * wires the exception handlers, applies the theme and shows MainWindow. Mirror probing and the
 * optional update check then start without being awaited, and a failed update check only logs a
 * warning.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OpenLauncher.Core;
using OpenLauncher.Update;

namespace OpenLauncher.UI
{
    /// <summary>
    /// 程序入口：读配置、接上任务管理器的 UI 线程、换肤、打开主窗口，随后在后台探测镜像、检查更新。
    /// 命令行：<c>updatekeygen [目录]</c> 生成发布密钥对；<c>sign 清单.json 私钥.xml [输出]</c> 给更新清单签名。
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Only the first argument selects command mode. If RunCommand throws, the message goes
            // to the log and stderr and the exit code becomes 1.
            if (e.Args.Length > 0 && (e.Args[0] == "updatekeygen" || e.Args[0] == "sign"))
            {
                int code = 0;
                try { RunCommand(e.Args); }
                catch (Exception ex) { Log.Error("命令执行失败", ex); Console.Error.WriteLine(ex.Message); code = 1; }
                Shutdown(code);
                return;
            }

            Settings.Load();
            // The handler is attached right after Load, so pending settings are saved on any
            // normal shutdown.
            Exit += delegate { Settings.SaveNow(); };   // 防抖计时器活不过进程：退出前把没写完的设置写掉
            // This is set before MainWindow is built, because its constructor binds
            // TaskManager.Tasks and subscribes to Finished.
            TaskManager.Dispatcher = Dispatcher;
            // UI-thread exceptions are logged, shown as an error toast and marked handled, so the
            // app keeps running.
            DispatcherUnhandledException += (s, ev) =>
            {
                Log.Error("未处理的异常", ev.Exception);
                Dialogs.Toast("出错了：" + ev.Exception.Message, OpenLauncher.UI.MainWindow.ToastKind.Error);
                ev.Handled = true;
            };
            // Exceptions from other threads only reach the log before the runtime ends the
            // process.
            AppDomain.CurrentDomain.UnhandledException += (s, ev) => Log.Error("未处理的异常", ev.ExceptionObject as Exception);
            // Marking the exception observed stops it from being escalated further.
            TaskScheduler.UnobservedTaskException += (s, ev) => { Log.Error("未观察到的任务异常", ev.Exception); ev.SetObserved(); };
            Theme.Apply(Settings.ThemeColor);
            // Unlike the command words, --updated is matched anywhere in the argument list.
            if (e.Args.Contains("--updated")) Updater.CleanupOld();
            Log.Info("OpenLauncher " + AppInfo.VersionString + " 启动");

            new MainWindow().Show();
            _ = Mirrors.ProbeAsync();
            if (Settings.AutoCheckUpdate) _ = CheckUpdateAsync();
        }

        private static async Task CheckUpdateAsync()
        {
            try
            {
                var info = await Updater.CheckAsync();
                // A null result or a version that is not newer shows nothing.
                if (info != null && info.IsNewer) await Dialogs.ShowUpdateAsync(info);
            }
            catch (Exception ex) { Log.Warn("自动检查更新失败：" + ex.Message); }
        }

        private static void RunCommand(string[] args)
        {
            if (args[0] == "updatekeygen")
            {
                // Keys go to the given directory or the current one. Existing key files there are
                // overwritten.
                var dir = args.Length > 1 ? args[1] : Environment.CurrentDirectory;
                Directory.CreateDirectory(dir);
                var (priv, pub) = UpdateCrypto.GenerateKey();
                File.WriteAllText(Path.Combine(dir, "update-private.xml"), priv);
                File.WriteAllText(Path.Combine(dir, "update-public.xml"), pub);
                Console.WriteLine("已生成密钥对（指纹 " + UpdateCrypto.Fingerprint(pub) + "）：" + dir
                    + "\n私钥 update-private.xml 自己保管好；公钥 update-public.xml 填进 Branding.TrustedKeys 或设置里。");
                return;
            }
            // sign 清单.json 私钥.xml [输出]
            if (args.Length < 3) throw new ArgumentException("用法：OpenLauncher sign 清单.json 私钥.xml [输出文件]");
            var payload = JNode.ParseFile(args[1]);
            var privateXml = File.ReadAllText(args[2]);
            string publicXml;
            // The public key is derived from the private key, exporting only public parameters,
            // and the RSA object is disposed immediately.
            using (var rsa = UpdateCrypto.LoadKey(privateXml)) publicXml = rsa.ToXmlString(false);
            // ChangeExtension replaces only the last extension, so manifest.json becomes
            // manifest.signed.json.
            var outFile = args.Length > 3 ? args[3] : Path.ChangeExtension(args[1], ".signed.json");
            UpdateCrypto.MakeEnvelope(payload, privateXml, publicXml).SaveFile(outFile, true);
            Console.WriteLine("已签名：" + outFile);
        }
    }
}
