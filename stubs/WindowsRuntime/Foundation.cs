// Stands in for the Windows Runtime on machines without it: Windows.Foundation's async operations,
// backed by tasks, and where the stand-in finds its two files.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncAction { AsyncStatus Status { get; } void GetResults(); void Cancel(); void Close(); }

    public interface IAsyncOperation<TResult> { AsyncStatus Status { get; } TResult GetResults(); void Cancel(); void Close(); }

    /// <summary>Runs the work on the thread pool; Cancel signals the token the work was handed.</summary>
    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly Task<TResult> task;
        public TaskOperation(Func<CancellationToken, Task<TResult>> work) { task = Task.Run(() => work(cancel.Token), cancel.Token); }
        public AsyncStatus Status => !task.IsCompleted ? AsyncStatus.Started : task.IsCanceled ? AsyncStatus.Canceled : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
        /// <summary>Gives the result, or throws the failure the work ended with.</summary>
        public TResult GetResults() => task.GetAwaiter().GetResult();
        void IAsyncAction.GetResults() => GetResults();
        public void Cancel() => cancel.Cancel();
        public void Close() { if (task.IsCompleted) cancel.Dispose(); }
    }

    internal static class AsyncInfo
    {
        public static IAsyncOperation<T> Run<T>(Func<CancellationToken, Task<T>> work) => new TaskOperation<T>(work);
        public static IAsyncOperation<T> Run<T>(Func<T> work) => new TaskOperation<T>(_ => Task.FromResult(work()));
        public static IAsyncAction Run(Func<CancellationToken, Task> work) => new TaskOperation<bool>(async token => { await work(token); return true; });
    }

    /// <summary>
    /// The folder of phones.json (the paired phones) and media.json (the players running on the
    /// PC): the environment variable WINRT_STUB_DIR, by default the program's own folder.
    /// </summary>
    internal static class StubFiles
    {
        public static string Path(string name) => System.IO.Path.Combine(Environment.GetEnvironmentVariable("WINRT_STUB_DIR") is { Length: > 0 } dir ? dir : AppDomain.CurrentDomain.BaseDirectory, name);
    }
}
