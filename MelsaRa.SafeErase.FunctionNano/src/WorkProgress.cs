/*
 * Holds one task's progress: the task, its WorkState and its error count at finish. Constructors
 * that omit a value leave Task null and ErrorCountWhenFinished at 0.
 */
namespace MelsaRa.SafeErase.FunctionNano
{
    internal class WorkProgress
    {
        internal WorkProgress(WorkState progressState)
        {
            ProgressState = progressState;
        }

        internal WorkProgress()
        {
            // Without arguments the state starts at WorkState.None.
            ProgressState = WorkState.None;
        }

        internal WorkProgress(BaseTask progressTask, WorkState progressState)
        {
            Task = progressTask;
            ProgressState = progressState;
        }

        internal WorkProgress(BaseTask progressTask, WorkState progressState, int errorCountWhenFinished)
        {
            Task = progressTask;
            ProgressState = progressState;
            ErrorCountWhenFinished = errorCountWhenFinished;
        }

        internal BaseTask Task { get; set; }

        internal int ErrorCountWhenFinished { get; set; }

        internal WorkState ProgressState { get; set; }
    }
}
