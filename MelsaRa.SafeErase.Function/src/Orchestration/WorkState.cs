using System;

namespace MelsaRa.SafeErase.Function.Orchestration
{
    /// <summary>
    /// Enum WorkState
    /// </summary>
    public enum WorkState
    {
        /// <summary>
        /// The none
        /// </summary>
        None,
        /// <summary>
        /// The work started
        /// </summary>
        WorkStarted,
        /// <summary>
        /// The work finished
        /// </summary>
        WorkFinished,
        /// <summary>
        /// The calculating objects
        /// </summary>
        CalculatingObjects,
        /// <summary>
        /// The calculating time started
        /// </summary>
        CalculatingTimeStarted,
        /// <summary>
        /// The calculating time
        /// </summary>
        CalculatingTime,
        /// <summary>
        /// The calculating time finished
        /// </summary>
        CalculatingTimeFinished,
        /// <summary>
        /// The new task
        /// </summary>
        NewTask,
        /// <summary>
        /// The task finished
        /// </summary>
        TaskFinished,
        /// <summary>
        /// The cancellation pending
        /// </summary>
        CancellationPending,
        /// <summary>
        /// The objects are missing
        /// </summary>
        ObjectsAreMissing
    };
    /// <summary>
    /// Delegate EngineProgressMessage
    /// </summary>
    public delegate void EngineProgressMessage(object sender, Controller.EngineProgressEventArgs e);
    /// <summary>
    /// Delegate EngineFinished
    /// </summary>
    public delegate void EngineFinished(object sender, Controller.EngineProgressEventArgs e);
}
