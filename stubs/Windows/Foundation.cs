// Stand-in for Windows' own runtime (WinRT): Windows.Foundation async types and the .NET
// bridges (AsTask, GetAwaiter, AsBuffer) that the core calls. Async operations here are plain Tasks.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public interface IAsyncInfo
    {
        Task Completion { get; }
    }

    public interface IAsyncAction : IAsyncInfo { }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        Task<TResult> Result { get; }
    }

    /// <summary>A rectangle in pixels, origin top-left.</summary>
    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>A width and height (Windows.Data.Pdf gives page sizes in DIPs, 96 per inch).</summary>
    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    internal sealed class TaskAction : IAsyncAction
    {
        private readonly Task task;
        public TaskAction(Task task) => this.task = task;
        public Task Completion => task;
    }

    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;
        public TaskOperation(Task<TResult> task) => this.task = task;
        public Task Completion => task;
        public Task<TResult> Result => task;
    }

    internal static class AsyncInfo
    {
        public static IAsyncOperation<T> Run<T>(Func<T> work) => new TaskOperation<T>(Task.Run(work));
        public static IAsyncOperation<T> FromResult<T>(T value) => new TaskOperation<T>(Task.FromResult(value));
        public static IAsyncAction Done() => new TaskAction(Task.CompletedTask);
        public static IAsyncAction Run(Action work) => new TaskAction(Task.Run(work));
    }
}

namespace System
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) => source.Completion;
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.Result;
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            // The token is checked only once, before the operation is handed back; the real AsTask
            // also cancels the returned task when the token fires later.
            cancellationToken.ThrowIfCancellationRequested();
            return source.Result;
        }
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.Completion.GetAwaiter();
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.Result.GetAwaiter();
    }
}
