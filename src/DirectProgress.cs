namespace QUAVARIO;

/// <summary>Progress reporter that invokes its callback synchronously on the reporting thread.</summary>
internal sealed class DirectProgress<T> : IProgress<T>
{
    readonly Action<T> action;

    /// <summary>
    /// No synchronization context is captured, so the callback runs on the reporting thread, not on
    /// the UI thread.
    /// </summary>
    public DirectProgress(Action<T> action) => this.action = action;

    public void Report(T value) => action(value);
}
