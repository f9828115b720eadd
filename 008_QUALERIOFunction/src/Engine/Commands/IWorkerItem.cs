namespace QUALERIO.Function.Engine.Commands
{
    /// <summary>
    /// One unit of work run on a pool worker thread; Start runs to completion there.
    /// </summary>
    internal interface IWorkerItem
    {
        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();
    }
}
