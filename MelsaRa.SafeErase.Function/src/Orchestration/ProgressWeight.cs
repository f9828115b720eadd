using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>
/// Holds an explicit progress weight for one task so that a main progress
/// bar can show real progress while several tasks are in play at once.
/// The weight is worked out once up front from the targets belonging to
/// that task rather than discovered while the tasks are actually running.
/// </summary>
public class ProgressWeight
{
	/// <summary>
	/// Default weight if we can't determine a proper one for a task.
	/// </summary>
	public const double DefaultInstantWeight=1.0;

	/// <summary>
	/// Weight of a single sub-step of an erase task that runs per target.
	/// </summary>
	public const double ErasePassWeightMultiplier=1.0;

	/// <summary>
	/// Lower boundary on the weight of a single sub-step.
	/// </summary>
	public const double MinimumTaskWeight=0.1;

	public Guid TaskId { get; }
	public double TotalWeight { get; private set; }
	public int SubStepCount { get; }
	public double WeightPerSubStep { get; }
	public double CurrentProgress { get; set; }
	public string TaskName { get; }

	/// <summary>
	/// Sub-steps are at least 1 and each weighs at least 0.1, so TotalWeight is always at least 0.1
	/// and positive.
	/// </summary>
	public ProgressWeight(BaseTask task,int subStepCount,double weightPerSubStep=DefaultInstantWeight)
	{
		TaskId=task.Id;
		TaskName=task.Name??"Unknown Task";
		SubStepCount=Math.Max(1,subStepCount);
		WeightPerSubStep=Math.Max(MinimumTaskWeight,weightPerSubStep);
		TotalWeight=SubStepCount*WeightPerSubStep;
		CurrentProgress=0;
	}

	/// <summary>
	/// Calculates weights for all tasks up front, so the total weight is known before any task runs.
	/// </summary>
	public static Dictionary<Guid,ProgressWeight> CalculateWeights(IEnumerable<BaseTask> tasks)
	{
		var weights=new Dictionary<Guid,ProgressWeight>();

		foreach(var task in tasks)
		{
			var weight=CalculateTaskWeight(task);
			weights[task.Id]=weight;
		}

		return weights;
	}

	/// <summary>
	/// Determines the weight for a single task upfront, before it runs.
	/// </summary>
	public static ProgressWeight CalculateTaskWeight(BaseTask task)
	{
		int subStepCount;
		double weightPerSubStep;

		switch(task)
		{
			case DiskEraseTask:
			case DeleteFilesFoldersTask:
				// One sub-step per target.
				subStepCount=Math.Max(1,task.GetAllTargets().Count());
				weightPerSubStep=ErasePassWeightMultiplier;
				break;
			// For example, 2 targets with cluster tips and free space selected give 2 * 2 = 4
			// sub-steps of weight 10, so 40 in total.
			case FreeSpaceWipingTask:
				// One sub-step per target and selected wiping option, each weighted higher.
				int wipingTargets=task.GetAllTargets().Count();
				int parameterCount=0;
				if(FreeSpaceWipingTask.Parameter.EraseClusterTips)
					parameterCount++;
				if(FreeSpaceWipingTask.Parameter.EraseMFTRecords)
					parameterCount++;
				if(FreeSpaceWipingTask.Parameter.EraseFreeSpace)
					parameterCount++;
				// At least one sub-step per target even if no option is set.
				subStepCount=Math.Max(1,wipingTargets*Math.Max(1,parameterCount));
				weightPerSubStep=10.0;
				break;
			case DeleteInternetFilesTask:
			case DeleteWindowsAndAppFilesTask:
				// The sub-steps are the targets of every child task added up, at least one per child task.
				if(task.ChildTasks!=null&&task.ChildTasks.Any())
				{
					subStepCount=0;
					foreach(var childTask in task.ChildTasks)
					{
						int childTargets=childTask.GetAllTargets().Count();
						subStepCount+=Math.Max(1,childTargets);
					}
					subStepCount=Math.Max(1,subStepCount);
				}
				else
				{
					subStepCount=Math.Max(1,task.GetAllTargets().Count());
				}
				weightPerSubStep=ErasePassWeightMultiplier;
				break;
			default:
				// Unknown task, fallback to 1 substep with default weight
				subStepCount=1;
				weightPerSubStep=DefaultInstantWeight;
				break;
		}

		return new ProgressWeight(task,subStepCount,weightPerSubStep);
	}

	/// <summary>
	/// Calculates the total weight from all task weights.
	/// </summary>
	public static double CalculateTotalWeight(Dictionary<Guid,ProgressWeight> weights)
	{
		return weights.Values.Sum(w => w.TotalWeight);
	}

	/// <summary>
	/// Calculates the overall percentage from all task weights and the progress
	/// of the currently running task. Returns a value between 0 and 100.
	/// </summary>
	public static double CalculateOverallProgress(Dictionary<Guid,ProgressWeight> weights,Guid currentTaskId,double currentTaskProgress)
	{
		double totalWeight=CalculateTotalWeight(weights);

		if(totalWeight<=0)
			return 0;

		double completedWeight=0;

		foreach(var weight in weights.Values)
		{
			if(weight.TaskId==currentTaskId)
			{
				completedWeight+=weight.TotalWeight*(currentTaskProgress/100.0);
			}
			else if(weight.CurrentProgress>=100)
			{
				completedWeight+=weight.TotalWeight;
			}
			else
			{
				completedWeight+=weight.TotalWeight*(weight.CurrentProgress/100.0);
			}
		}

		// Capped at 100, since stored progress above 100 would otherwise push the result past it.
		return Math.Min(100,(completedWeight/totalWeight)*100);
	}

	/// <summary>
	/// Marks this task as completed and updates progress.
	/// </summary>
	public void MarkCompleted()
	{
		CurrentProgress=100;
	}

	public override string ToString()
	{
		return $"{TaskName}: {SubStepCount} sub-steps, {TotalWeight:F2} total weight, {CurrentProgress:F1}% complete";
	}
}
