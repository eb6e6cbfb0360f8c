/*
 * Loads remote images for the Url attached property on Image controls. Lookups go first to a
 * memory cache, then to a disk cache file named by a prefix of the URL's Util.Sha256, and finally
 * to downloads across mirror candidates, with at most 16 downloads running at once. Theme writes
 * accent colours and brushes into the application resources by mixing the chosen colour toward
 * white, black or a fixed violet, and decodes bitmaps that are frozen so they can be handed
 * between threads.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenLauncher.Core;
using Color = System.Windows.Media.Color;

namespace OpenLauncher.UI
{
    /// <summary>远程图片：异步拉取 → 磁盘/内存缓存 → 落回 Image.Source。</summary>
    public static class RemoteImage
    {
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.RegisterAttached("Url", typeof(string), typeof(RemoteImage),
                new PropertyMetadata(null, OnUrlChanged));
        public static string GetUrl(DependencyObject o) => (string)o.GetValue(UrlProperty);
        public static void SetUrl(DependencyObject o, string v) => o.SetValue(UrlProperty, v);

        /// <summary>
        /// Keyed by URL; only successful decodes are stored, and the shown code never removes
        /// entries.
        /// </summary>
        static readonly ConcurrentDictionary<string, ImageSource> Memory = new();
        /// <summary>
        /// Limits concurrent downloads to 16; memory and disk hits skip it.
        /// </summary>
        static readonly SemaphoreSlim Gate = new(16);

        /// <summary>
        /// The source is cleared first, so a reused Image does not keep showing the previous icon
        /// while loading.
        /// </summary>
        static async void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { if (d is not Image img) return;
          var url = e.NewValue as string;
          img.Source = null;
          if (string.IsNullOrEmpty(url)) return;
          var src = await LoadAsync(url, 96);
          // 只在下载期间没被挪到别处时才贴 —— 虚拟化会复用容器
          if (GetUrl(img) == url) img.Source = src; }

        /// <summary>
        /// Inputs shorter than 12 bytes are rejected, because the WebP check reads up to index 11.
        /// </summary>
        static bool LooksLikeImage(byte[] b)
        { if (b == null || b.Length < 12) return false;
          if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true;   // PNG
          if (b[0] == 0xFF && b[1] == 0xD8) return true;                                   // JPEG
          if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return true;                   // GIF
          if (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' &&
              b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return true;     // WebP
          if (b[0] == 0x42 && b[1] == 0x4D) return true;                                   // BMP
          if (b[0] == 0 && b[1] == 0 && b[2] == 1 && b[3] == 0) return true;               // ICO
          return false; }

        public static async Task<ImageSource> LoadAsync(string url, int decode = 96)
        { if (Memory.TryGetValue(url, out var m)) return m;
          var file = Path.Combine(Paths.Ensure(Path.Combine(Paths.Cache, "icons")),
                                  Util.Sha256(System.Text.Encoding.UTF8.GetBytes(url)).Substring(0, 24));
          try
          { byte[] data = null;
            // A cached file that fails the signature check is deleted and downloaded again.
            if (File.Exists(file))
            { data = File.ReadAllBytes(file);
              // 中断过的登录曾把缓存变成登录页 HTML 了 —— 检出来删掉重下
              if (!LooksLikeImage(data)) { data = null; Util.TryDelete(file); } }
            if (data == null)
            { await Gate.WaitAsync().ConfigureAwait(false);
              try
              { // mod 图标允许走镜像：境内 cdn.modrinth.com / media.forgecdn.net 常 0 速
                // Candidates are tried in order, and the first successful response that looks like
                // an image wins.
                var urls = Mirrors.Expand(url);
                data = null;
                foreach (var u in urls)
                    try
                    { using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                      using var resp = await Http.Client.GetAsync(u, cts.Token).ConfigureAwait(false);
                      if (!resp.IsSuccessStatusCode) continue;
                      var b = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                      // Only non-image bodies are reported to Mirrors; non-success status codes
                      // just skip to the next candidate.
                      if (!LooksLikeImage(b)) { Mirrors.ReportFailure(u); continue; }   // 中断过的登录曾把缓存变成登录页 HTML
                      data = b; break; }
                    catch {}
                // Nothing is cached on failure, so the next call retries; the finally block still
                // releases the gate.
                if (data == null) return null;
                // A failed disk write is ignored, and the image is still decoded and returned.
                try { File.WriteAllBytes(file, data); } catch { } }
              finally { Gate.Release(); } }
            var bi = Theme.LoadImage(data, decode);
            // Failed decodes are not cached.
            if (bi != null) Memory[url] = bi;
            return bi; }
          catch { return null; }
        }
    }

    /// <summary>换肤 + 读背景图等。</summary>
    public static class Theme
    {
        /// <summary>
        /// Invalid or null input yields the fallback instead of throwing.
        /// </summary>
        public static Color Parse(string hex, Color fallback)
        { try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return fallback; } }

        /// <summary>整站换主色 —— 动态资源会立刻生效（左侧栏、本页强调色都会跟着变）。</summary>
        public static void Apply(string hex)
        { var c = Parse(hex, Color.FromRgb(0x2F,0x7B,0xF5));
          var r = Application.Current.Resources;
          r["AccentColor"] = c;
          r["Accent"]         = Frozen(c);
          r["AccentHover"]    = Frozen(Mix(c, Colors.White, 0.14));
          r["AccentPressed"]  = Frozen(Mix(c, Colors.Black, 0.12));
          r["AccentSoft"]     = Frozen(Mix(c, Colors.White, 0.90));
          r["AccentSoft2"]    = Frozen(Mix(c, Colors.White, 0.78));
          // A horizontal gradient from the accent to the accent moved 22% toward a fixed violet.
          var g = new LinearGradientBrush(c, Mix(c, Color.FromRgb(0x7C,0x5C,0xFA), 0.22), new Point(0,0), new Point(1,0));
          g.Freeze(); r["TitleBrush"] = g; }

        static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        /// <summary>
        /// Interpolates each channel linearly, where t=0 gives a and t=1 gives b; the result is
        /// always opaque. Red 0x2F toward white at 0.14 gives 47 + 208 × 0.14 = 76.12, which rounds
        /// to 76.
        /// </summary>
        public static Color Mix(Color a, Color b, double t)
        { byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
          return Color.FromRgb(L(a.R,b.R), L(a.G,b.G), L(a.B,b.B)); }

        public static BitmapImage LoadImage(string path, int decodeWidth = 0)
        { try
          { if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;   // 立刻读完 —— 否则文件流关掉后界面就读不到了
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
            // EndInit runs inside the using block, because OnLoad reads the whole stream during
            // EndInit.
            using (var fs = File.OpenRead(path)) { bi.StreamSource = fs; bi.EndInit(); }
            // Freezing lets the bitmap be used from threads other than the one that decoded it.
            bi.Freeze();
            return bi; }
          catch { return null; } }

        /// <summary>从字节解码 —— 数据已经在内存里了。</summary>
        public static BitmapImage LoadImage(byte[] data, int decodeWidth = 0)
        { try
          { if (data == null || data.Length == 0) return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
            // With OnLoad, decoding happens in EndInit, so the bitmap does not depend on the
            // stream afterwards.
            bi.StreamSource = new System.IO.MemoryStream(data);
            bi.EndInit();
            bi.Freeze();
            return bi; }
          catch { return null; } }

        /// <summary>
        /// Name and hex pairs that can be passed to Apply.
        /// </summary>
        public static readonly (string Name, string Hex)[] Presets =
        {
            ("天空蓝", "#2F7BF5"), ("草方块绿", "#22A06B"), ("末影紫", "#7C5CFA"), ("岩浆橙", "#F08A24"),
            ("樱花粉", "#E5568B"), ("海晶青", "#0EA5B7"), ("红石红", "#D9483B"), ("黑曜石", "#3C4454"),
        };
    }
}
