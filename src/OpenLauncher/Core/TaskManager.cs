/*
 * Runs long operations in the background while exposing their progress to the UI. LauncherTask
 * holds observable per-task state and its own cancellation source. TaskManager.Start adds a task
 * to the top of the shared list on the UI thread, runs its body on the thread pool, turns the
 * outcome into Done, Canceled or Failed, and then raises Finished on the UI thread. Dispatcher
 * must be set before tasks are started from other threads, otherwise OnUi runs list changes on the
 * calling thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace OpenLauncher.Core;

public class LauncherTask : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, and dependent properties are raised
    /// by passing their name explicitly.
    /// </summary>
    private void On([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// Each task owns its own source. The body must watch Token for Cancel to have any effect.
    /// </summary>
    public CancellationTokenSource Cts { get; } = new();
    public CancellationToken Token => Cts.Token;
    public DateTime Started { get; } = DateTime.Now;

    private string _title;
    public string Title { get => _title; set { _title = value; On(); } }

    private string _detail;
    public string Detail { get => _detail; set { _detail = value; On(); } }

    private string _error;
    public string Error { get => _error; set { _error = value; On(); } }

    private double _progress;
    /// <summary>
    /// Clamped to the range -1 to 1, where any negative value means indeterminate. For example, 1.5
    /// is stored as 1, and 0.456 shows as "46%".
    /// </summary>
    public double Progress { get => _progress; set { _progress = Math.Max(-1, Math.Min(1, value)); On(); On(nameof(ProgressText)); On(nameof(Indeterminate)); } }

    private long _speed;
    public long Speed { get => _speed; set { _speed = value; On(); On(nameof(SpeedText)); } }

    private TaskState _state;
    /// <summary>
    /// Also raises IsActive and StateText, because both are derived from State.
    /// </summary>
    public TaskState State { get => _state; set { _state = value; On(); On(nameof(IsActive)); On(nameof(StateText)); } }

    public bool IsActive => State == TaskState.Running;
    public bool Indeterminate => _progress < 0;
    public string ProgressText => _progress < 0 ? "" : (_progress * 100).ToString("0") + "%";
    public string SpeedText => _speed <= 0 ? "" : Util.FormatSize(_speed) + "/s";
    /// <summary>
    /// Running and any other state without its own case show the in-progress text.
    /// </summary>
    public string StateText => State switch { TaskState.Done => "已完成", TaskState.Failed => "失败", TaskState.Canceled => "已取消", _ => "进行中" };

    /// <summary>
    /// A null detail keeps the previous text, so callers can update the percentage alone.
    /// </summary>
    public void Report(double progress, string? detail = null)
    {
        Progress = progress;
        if (detail != null)
        {
            Detail = detail;
        }
    }

    /// <summary>
    /// Any exception from Cancel is swallowed, so calling it is always harmless for the caller.
    /// </summary>
    public void Cancel()
    {
        try
        {
            Cts.Cancel();
        }
        catch
        {
        }
    }
}

/// <summary>
/// 任务管理器：UI 线程有一个 Dispatcher；任务体在后台线程执行，列表变更切回 UI 线程。
/// </summary>
public static class TaskManager
{
    public static ObservableCollection<LauncherTask> Tasks { get; } = new();

    public static Dispatcher Dispatcher { set; get; } = default!;

    /// <summary>任务结束（完成/失败/取消）回调。</summary>
    public static event Action<LauncherTask>? Finished;

    /// <summary>新任务入列回调。</summary>
    public static event Action<LauncherTask>? Added;

    public static LauncherTask Start(string title, Func<LauncherTask, Task> body)
    {
        // Starts as indeterminate with a placeholder detail until the body reports its first
        // progress.
        var t = new LauncherTask { Title = title, Progress = -1, Detail = "准备中…" };
        OnUi(() =>
        {
            Tasks.Insert(0, t);
            Added?.Invoke(t);
        });
        // Fire-and-forget: every outcome is handled inside, so no exception escapes the discarded
        // Task.
        _ = Task.Run(async () =>
        {
            try
            {
                await body(t).ConfigureAwait(false);
                t.Progress = 1;
                t.Detail = "完成";
                t.State = TaskState.Done;
                Log.Info("任务完成：" + title);
            }
            catch (OperationCanceledException)
            {
                t.State = TaskState.Canceled;
                t.Detail = "已取消";
            }
            catch (Exception ex)
            {
                var msg = Flatten(ex);
                t.Error = msg;
                t.Detail = msg;
                t.State = TaskState.Failed;
                Log.Error("任务失败：" + title, ex);
            }
            // Speed is cleared on every outcome so that a finished task shows no speed.
            t.Speed = 0;
            OnUi(() => Finished?.Invoke(t));
        });
        // Returns at once, before the body has run, so callers observe completion through State or
        // Finished.
        return t;
    }

    /// <summary>反射 Invoke 会把目标方法的异常包两层：AggregateException→TargetInvocationException→真实异常。
    /// Message 直接取就是「TargetInvocationException: Exception has been thrown by the target of an invocation.」，毫无信息量。
    /// 剥掉外壳取到真实原因（例如「用户取消了授权」）。</summary>
    public static string Flatten(Exception ex)
    {
        // Only the first inner exception of an aggregate is kept, and any others are dropped from
        // the message.
        if (ex is AggregateException aex && aex.InnerExceptions.Count > 0)
        {
            ex = aex.InnerExceptions[0];
        }
        while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
        {
            ex = ex.InnerException;
        }
        return ex.Message;
    }

    /// <summary>
    /// Runs the action on the spot when there is no dispatcher or when already on the UI thread.
    /// Otherwise it queues the action and returns without waiting.
    /// </summary>
    public static void OnUi(Action a)
    {
        if (Dispatcher == null || Dispatcher.CheckAccess())
        {
            a();
        }
        else
        {
            Dispatcher.BeginInvoke(a);
        }
    }

    public static void ClearFinished()
    {
        // Walking backward keeps the indexes still to be visited valid while items are removed.
        // Every task that is not Running is removed, whatever its final state.
        for (var i = Tasks.Count - 1; i >= 0; i--)
        {
            if (!Tasks[i].IsActive)
            {
                Tasks.RemoveAt(i);
            }
        }
    }
}
