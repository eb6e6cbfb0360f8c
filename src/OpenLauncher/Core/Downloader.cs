/*
 * Checks and downloads batches of files concurrently. RunCoreAsync can first drop entries that
 * already pass DownloadItem.IsValid, then hands each remaining item to DownloadOneAsync under a
 * semaphore sized by Settings.DownloadThreads. That method walks the item's candidate URLs,
 * streams into a .download temp file, verifies it against the item's size and hash, and moves it
 * into place. Every chunk feeds a shared progress callback that maps bytes onto the task's
 * from..to range and recomputes speed about once a second, while ThrottleAsync applies one
 * process-wide byte budget per one-second window. Per-file errors are collected and raised
 * together after all items finish; cancellation is rethrown instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace OpenLauncher.Core
{
    /// <summary>
    /// Describes one file to fetch: its target path, primary and alternate sources, and the
    /// optional size and hashes that decide whether a local copy is already good.
    /// </summary>
    public class DownloadItem
    {
        public string Url { get; set; }
        public List<string> AltUrls { get; set; }
        public string Path { get; set; }
        public string Sha1 { get; set; }
        public string Sha512 { get; set; }
        /// <summary>
        /// A Size of 0 or below means unknown: IsValid then skips the length comparison, and the
        /// overall byte total counts it as 0.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// When false, Candidates uses each URL exactly as given instead of passing it through
        /// Mirrors.Expand.
        /// </summary>
        public bool UseMirror { get; set; } = true;
        public string Name => System.IO.Path.GetFileName(Path);
        public DownloadItem() { }
        public DownloadItem(string url, string path, string sha1 = null, long size = 0)
        {
            Url = url; Path = path; Sha1 = sha1; Size = size;
        }

        /// <summary>按优先顺序展开本文件尝试下载的所有 URL。UseMirror 为 false 时仅用原址。</summary>
        public List<string> Candidates()
        {
            var list = new List<string>();
            void add(string u)
            {
                if (string.IsNullOrEmpty(u)) return;
                var exp = UseMirror ? Mirrors.Expand(u) : new List<string> { u };
                // Expansions of Url and AltUrls may overlap, so only the first occurrence of each
                // URL is kept, which preserves priority order.
                foreach (var x in exp) if (!list.Contains(x)) list.Add(x);
            }
            add(Url);
            if (AltUrls != null) foreach (var a in AltUrls) add(a);
            return list;
        }

        /// <summary>
        /// A missing file, a length that differs from a known Size, or an empty file while Size is
        /// nonzero all fail; with quick set, only these checks run. Otherwise Sha1 is compared
        /// case-insensitively if present, else Sha512; with neither hash the size checks alone
        /// decide.
        /// </summary>
        public bool IsValid(bool quick = false)
        {
            string p = Util.LongPath(Path);
            if (!File.Exists(p)) return false;
            long sz = new FileInfo(p).Length;
            if (Size > 0 && sz != Size) return false;
            if (sz == 0 && Size != 0) return false;
            if (quick) return true;
            if (!string.IsNullOrEmpty(Sha1)) return string.Equals(Util.Sha1File(Path), Sha1, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(Sha512)) return string.Equals(Util.Sha512File(Path), Sha512, StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }

    /// <summary>
    /// 并发下载器：已经完好的文件跳过，其余按 <see cref="DownloadItem.Candidates"/> 的顺序逐个地址尝试，
    /// 校验大小与哈希，向 <see cref="Mirrors"/> 报告每个地址的成败。全部结束后仍有失败的文件就抛出，消息里列出文件名。
    /// </summary>
    public static class Downloader
    {
        /// <summary>
        /// Start tick and byte count of the current one-second throttle window, shared by every
        /// download in the process and only touched under LimitLock.
        /// </summary>
        static long _limitWindowStart, _limitWindowBytes;
        static readonly object LimitLock = new object();

        public static Task RunAsync(IEnumerable<DownloadItem> items, LauncherTask task, double from, double to,
                                    string label, bool quickCheck = false)
            => RunCoreAsync(items, task, from, to, label, quickCheck, true);

        /// <summary>下载单个文件（不先检查本地已有的文件）。</summary>
        public static Task DownloadFileAsync(DownloadItem item, LauncherTask task, double from, double to)
            => RunCoreAsync(new[] { item }, task, from, to, "下载 " + item.Name, false, false);

        static async Task RunCoreAsync(IEnumerable<DownloadItem> items, LauncherTask task, double from, double to,
                                       string label, bool quickCheck, bool skipValid)
        {
            var ct = task?.Token ?? CancellationToken.None;
            // Items that are null, have no Path, or resolve to the same full path (compared
            // case-insensitively) collapse to the first one, so two entries never write the same
            // file at once.
            var all = items.Where(i => i != null && !string.IsNullOrEmpty(i.Path))
                .GroupBy(i => System.IO.Path.GetFullPath(i.Path), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            task?.Report(from, label + "：检查文件…");
            // Validation may hash many files, so it runs in parallel on the thread pool and
            // honours cancellation.
            var todo = skipValid
                ? await Task.Run(() => all.AsParallel().WithCancellation(ct).Where(i => !i.IsValid(quickCheck)).ToList(), ct).ConfigureAwait(false)
                : all;
            if (todo.Count == 0) { task?.Report(to, label + "：文件完好"); return; }

            long totalBytes = todo.Sum(i => Math.Max(0, i.Size)), doneBytes = 0, speedBytes = 0;
            int done = 0;
            var failed = new List<(DownloadItem item, Exception error)>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastTick = 0;
            // Called from several download tasks at once with a byte delta, which is negative when
            // a failed attempt is rolled back, so the counters use Interlocked.
            void progress(long bytes)
            {
                long got = Interlocked.Add(ref doneBytes, bytes);
                Interlocked.Add(ref speedBytes, bytes);
                if (task == null) return;
                long now = sw.ElapsedMilliseconds, last = Interlocked.Read(ref lastTick);
                // The compare-exchange lets only one caller per elapsed second publish bytes per
                // second; e.g. 3,000,000 bytes over 1,200 ms gives 2,500,000.
                if (now - last >= 1000 && Interlocked.CompareExchange(ref lastTick, now, last) == last)
                    task.Speed = Interlocked.Exchange(ref speedBytes, 0) * 1000 / Math.Max(1, now - last);
                // The fraction comes from bytes when any size is known, otherwise from the
                // completed file count. Example: from 0.2, to 0.6, 1 MB of 4 MB done reports 0.3.
                double f = totalBytes > 0 ? Math.Min(1, (double)got / totalBytes) : (double)Volatile.Read(ref done) / todo.Count;
                task.Report(from + (to - from) * f, $"{label}（{Volatile.Read(ref done)}/{todo.Count}）");
            }

            // All tasks are created immediately, but each waits here for a slot, which caps how
            // many files download at once.
            using (var gate = new SemaphoreSlim(Settings.DownloadThreads))
            {
                await Task.WhenAll(todo.Select(async item =>
                {
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        await DownloadOneAsync(item, progress, ct).ConfigureAwait(false);
                        Interlocked.Increment(ref done);
                        // A zero-byte call refreshes the report so the done count shows even when
                        // no byte total is known.
                        progress(0);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception e)
                    {
                        // Other errors are recorded per item so the remaining files still
                        // download; the list is locked because tasks add to it concurrently.
                        lock (failed) failed.Add((item, e));
                    }
                    finally { gate.Release(); }
                })).ConfigureAwait(false);
            }
            if (task != null) task.Speed = 0;
            // Cancellation is raised before any failure summary, so a cancelled run is not
            // reported as failed downloads.
            ct.ThrowIfCancellationRequested();
            if (failed.Count > 0)
            {
                foreach (var f in failed) Log.Warn("下载失败 " + f.item.Path + "：" + f.error.Message);
                var names = string.Join("、", failed.Take(5).Select(f => f.item.Name));
                // The message names at most five files and adds a trailing marker when there are
                // more, e.g. seven failures list five names; the first error becomes the inner
                // exception.
                throw new Exception($"{failed.Count} 个文件下载失败：{names}{(failed.Count > 5 ? " 等" : "")}（{failed[0].error.Message}）", failed[0].error);
            }
            task?.Report(to, label + "：完成");
        }

        static async Task DownloadOneAsync(DownloadItem item, Action<long> progress, CancellationToken ct)
        {
            var candidates = item.Candidates();
            if (candidates.Count == 0) throw new Exception("没有下载地址");
            Exception last = null;
            // Data goes to a sibling .download file and is moved over the real path only after
            // verification, so a partial download never replaces a good file.
            string path = Util.LongPath(item.Path), tmp = path + ".download";
            foreach (var url in candidates)
            {
                ct.ThrowIfCancellationRequested();
                long got = 0;
                try
                {
                    Util.EnsureParent(item.Path);
                    // The linked source fires on either the caller's token or the inactivity
                    // timer, so one stalled URL can be abandoned without cancelling the whole run.
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        idle.CancelAfter(TimeSpan.FromSeconds(30));
                        try
                        {
                            // Completing on headers lets the body stream in 64 KiB chunks instead
                            // of being buffered in memory.
                            using (var res = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false))
                            {
                                if (!res.IsSuccessStatusCode) throw new HttpStatusException(url, (int)res.StatusCode);
                                using (var src = await res.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false))
                                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
                                {
                                    var buf = new byte[1 << 16];
                                    int n;
                                    while ((n = await src.ReadAsync(buf, 0, buf.Length, idle.Token).ConfigureAwait(false)) > 0)
                                    {
                                        await dst.WriteAsync(buf, 0, n, idle.Token).ConfigureAwait(false);
                                        got += n;
                                        progress(n);
                                        idle.CancelAfter(TimeSpan.FromSeconds(30));   // 30 秒没有数据算超时
                                        // Throttling waits on the outer token, so its delay is cut
                                        // short only by real cancellation.
                                        await ThrottleAsync(n, ct).ConfigureAwait(false);
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // Only the inactivity timer fired, so it becomes a TimeoutException
                            // that lets the loop move on to the next URL.
                            throw new TimeoutException("下载超时：" + url);
                        }
                    }
                    // A throwaway item reuses IsValid's size and hash rules on the temp file.
                    var check = new DownloadItem { Path = tmp, Size = item.Size, Sha1 = item.Sha1, Sha512 = item.Sha512 };
                    if (!check.IsValid(false))
                        throw new InvalidDataException("文件校验失败（大小或哈希不符）：" + url);
                    File.Move(tmp, path, true);
                    Mirrors.ReportSuccess(url);
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // On real cancellation the temp file is removed and the exception propagates
                    // without trying further URLs.
                    Util.TryDelete(tmp);
                    throw;
                }
                catch (Exception e)
                {
                    last = e;
                    // Undo this attempt's bytes so the overall progress does not count data that
                    // was discarded.
                    progress(-got);
                    Util.TryDelete(tmp);
                    Mirrors.ReportFailure(url);
                }
            }
            // Every candidate failed; the caller sees the error from the last one.
            throw last;
        }

        /// <summary>全局限速：按 1 秒窗口统计，超出 <see cref="Settings.SpeedLimitKb"/> 就等到下一个窗口。</summary>
        static async Task ThrottleAsync(int bytes, CancellationToken ct)
        {
            // SpeedLimitKb is in KiB per second; zero or negative disables throttling.
            long limit = Settings.SpeedLimitKb * 1024L;
            if (limit <= 0) return;
            int wait;
            lock (LimitLock)
            {
                long now = Environment.TickCount64;
                // A window older than a second is restarted; bytes over the limit make the caller
                // sleep until the window ends. Example: limit 524,288, and 600,000 bytes counted
                // 300 ms in gives a 700 ms wait.
                if (now - _limitWindowStart >= 1000) { _limitWindowStart = now; _limitWindowBytes = 0; }
                _limitWindowBytes += bytes;
                wait = _limitWindowBytes > limit ? (int)(1000 - (now - _limitWindowStart)) : 0;
            }
            if (wait > 0) await Task.Delay(wait, ct).ConfigureAwait(false);
        }
    }
}
