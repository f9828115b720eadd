namespace MelsaRa.SafeErase.Function.Orchestration
{
    /// <summary>
    /// One unit of work run on a pool worker thread; Start runs to completion there.
    /// </summary>
    public interface IWorkerItem
    {
        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();
    }
}
