using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Orchestration.Models;

/// <summary>
/// Reports a task's state to whoever tracks progress; Task stays null when only a state is passed.
/// </summary>
internal class WorkProgress
{
	internal WorkProgress(WorkState progressState)
	{
		ProgressState=progressState;
	}

	internal WorkProgress(BaseTask progressTask,WorkState progressState)
	{
		Task=progressTask;
		ProgressState=progressState;
	}

	internal WorkProgress(BaseTask progressTask,WorkState progressState,int errorCountWhenFinished)
	{
		Task=progressTask;
		ProgressState=progressState;
		ErrorCountWhenFinished=errorCountWhenFinished;
	}

	internal BaseTask Task { get; set; }
	internal int ErrorCountWhenFinished { get; set; }
	internal WorkState ProgressState { get; set; }
}
