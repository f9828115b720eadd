namespace MelsaRa.SafeErase.Function.Progress
{
    /// <summary>
    /// Receives the progress of one operation; ShouldCancel tells the operation to stop.
    /// </summary>
    public interface IProgressReporter<T>
        where T : struct
    {
        void Report(T data);

        bool ShouldCancel();
    }
}
