/*
 * Each call stamps a message with the local time and a level. Under one lock, it splits the
 * message into lines for a bounded in-memory history and appends the whole message to a per-day
 * file under Paths.Logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpenLauncher.Core;

/// <summary>启动器日志：按天写入 <see cref="Paths.Logs"/>，内存里留最近 500 行给「更多」页查看。</summary>
public static class Log
{
    private const int Keep = 500;
    /// <summary>
    /// Holds display lines, oldest first.
    /// </summary>
    private static readonly Queue<string> Recent = new();
    private static readonly object Lock = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    /// <summary>
    /// Concatenating the exception uses its ToString, so the type, message and stack trace all land
    /// in the log.
    /// </summary>
    public static void Error(string message, Exception e = null) => Write("ERROR", e == null ? message : message + "：" + e);

    /// <summary>最近 500 行。</summary>
    public static string RecentText()
    {
        lock (Lock) return string.Join(Environment.NewLine, Recent);
    }

    private static void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
        lock (Lock)
        {
            // Multi-line messages, such as exception text, are split so the 500 cap counts display
            // lines. For example, with 499 lines held, a 3-line message leaves 500 after the 2
            // oldest are dropped.
            foreach (var l in line.Split('\n'))
            {
                Recent.Enqueue(l.TrimEnd('\r'));
                while (Recent.Count > Keep) Recent.Dequeue();
            }
            // The file append stays inside the lock so concurrent writers never interleave within
            // one file line. Any I/O failure is swallowed.
            try
            {
                File.AppendAllText(Path.Combine(Paths.Logs, $"launcher-{DateTime.Now:yyyy-MM-dd}.log"),
                    line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // 写不了日志不影响功能
            }
        }
    }
}
