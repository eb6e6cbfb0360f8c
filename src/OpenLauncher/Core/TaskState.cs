namespace OpenLauncher.Core;

/// <summary>任务状态；新任务为 Running。</summary>
public enum TaskState { Running, Done, Failed, Canceled }
