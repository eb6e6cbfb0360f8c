using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    /// <summary>
    /// 启动页的玩家头像：取皮肤贴图的脸（8,8）叠上帽子层（40,8），按最近邻放大。
    /// 贴图缓存在 <c>Paths.Cache/skins/&lt;uuid&gt;.png</c>（「更多」页清理缓存时一并删除），一天内不重新下载。
    /// 离线账户没有皮肤，返回 null。
    /// </summary>
    public static class Skins
    {
        /// <summary>
        /// The file name is the raw acc.Uuid, and Paths.Ensure creates the folder.
        /// </summary>
        private static string CacheFile(Account acc) => Path.Combine(Paths.Ensure(Path.Combine(Paths.Cache, "skins")), acc.Uuid + ".png");

        public static async Task<ImageSource> GetHeadAsync(Account acc, int size)
        {
            if (acc == null || acc.Type == AccountType.Offline || string.IsNullOrEmpty(acc.Uuid)) return null;
            string file = CacheFile(acc);
            // Downloads again when the file is missing or was written more than a day ago.
            if (!File.Exists(file) || DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(1))
            {
                // Yggdrasil accounts try the session server first and fall back to the stored
                // SkinUrl.
                string url = acc.Type == AccountType.Yggdrasil ? await YggdrasilSkinUrlAsync(acc).ConfigureAwait(false) ?? acc.SkinUrl : acc.SkinUrl;
                if (string.IsNullOrEmpty(url)) return null;
                // Download and write errors are not caught here; they reach the caller.
                var bytes = await Http.Client.GetByteArrayAsync(url).ConfigureAwait(false);
                File.WriteAllBytes(file, bytes);
            }
            return Render(File.ReadAllBytes(file), size);
        }

        /// <summary>外置登录：从会话服务器的角色属性里取皮肤地址。</summary>
        private static async Task<string> YggdrasilSkinUrlAsync(Account acc)
        {
            try
            {
                var profile = await Http.GetJsonAsync(acc.ServerUrl.TrimEnd('/') + "/sessionserver/session/minecraft/profile/" + acc.Uuid,
                    default, null, false, 15).ConfigureAwait(false);
                foreach (var p in profile["properties"])
                    if (p["name"].Str == "textures")
                        return JNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p["value"].Str)))["textures"]["SKIN"]["url"].Str;
            }
            catch (Exception ex) { Log.Warn("获取外置登录皮肤失败：" + ex.Message); }
            return null;
        }

        private static ImageSource Render(byte[] png, int size)
        {
            var frame = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var src = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            // scale is width over 64, at least 1. A 64 px skin gives 1; a 128 px skin gives 2.
            int w = src.PixelWidth, h = src.PixelHeight, scale = Math.Max(1, w / 64);
            var pixels = new byte[w * h * 4];
            src.CopyPixels(pixels, w * 4, 0);

            var outPx = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Maps the output onto the 8×8 face. With size 32 and scale 1, x = 31 gives
                    // 31*8/32 = 7.
                    int sx = x * 8 * scale / size, sy = y * 8 * scale / size;
                    int face = ((8 * scale + sy) * w + 8 * scale + sx) * 4;
                    int hat = ((8 * scale + sy) * w + 40 * scale + sx) * 4;
                    // The hat is used only when the texture is tall enough and that hat pixel is
                    // not fully transparent.
                    bool useHat = h >= 16 * scale && pixels[hat + 3] > 0;
                    Array.Copy(pixels, useHat ? hat : face, outPx, (y * size + x) * 4, 4);
                    // Alpha is forced opaque so the head renders solid.
                    outPx[(y * size + x) * 4 + 3] = 255;
                }
            var bmp = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, outPx, size * 4);
            // Frozen so a bitmap built off the UI thread can be used there.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>换了皮肤或重新登录后丢掉缓存。</summary>
        public static void Invalidate(Account acc)
        {
            if (acc == null || string.IsNullOrEmpty(acc.Uuid)) return;
            // Same file name as CacheFile. Deleting a missing file is left to TryDelete.
            Util.TryDelete(Path.Combine(Paths.Cache, "skins", acc.Uuid + ".png"));
        }
    }
}
