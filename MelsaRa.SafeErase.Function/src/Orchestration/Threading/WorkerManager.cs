using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Orchestration.Threading;

internal class WorkerManager
{
	/// <summary>
	/// Static state: only one execution can run at a time, since each StartExecution replaces the
	/// queue.
	/// </summary>
	private static readonly List<BackgroundWorker> Workers=new List<BackgroundWorker>();

	private static Queue<IWorkerItem> WorkItems;

	/// <summary>
	/// Adds worker.
	/// </summary>
	private static void AddWorker()
	{
		var bw=new BackgroundWorker { WorkerSupportsCancellation=true };
		bw.DoWork+=Worker_DoWork;
		bw.RunWorkerCompleted+=Worker_RunWorkerCompleted;
		lock(Workers)
			Workers.Add(bw);
		bw.RunWorkerAsync();
	}

	/// <summary>
	/// Handles the RunWorkerCompleted event of the WorkerDelete control.
	/// </summary>
	/// <param name="sender">The source of the event.</param>
	/// <param name="e">The <see cref="RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
	private static void Worker_RunWorkerCompleted(object sender,RunWorkerCompletedEventArgs e)
	{
		var bw=sender as BackgroundWorker;
		if(bw!=null)
		{
			lock(Workers)
				Workers.Remove(bw);
		}
	}

	/// <summary>
	/// Starts the execution.
	/// </summary>
	/// <param name="maxWorkers">The max workers.</param>
	/// <param name="workToDo">The filelist.</param>
	/// <param name="cancellationToken">Token to observe for external cancellation; once set, no further workers are started.</param>
	internal static void StartExecution(int maxWorkers, IEnumerable<IWorkerItem> workToDo, CancellationToken cancellationToken=default)
	{
		WorkItems=new Queue<IWorkerItem>();

		foreach(IWorkerItem pathTarget in workToDo)
		{
			WorkItems.Enqueue(pathTarget);
		}

		// Polls every 500 ms and starts at most one worker per pass, so reaching maxWorkers takes
		// one pass per worker.
		while(true)
		{
			// Cancellation requested from outside, stops creating any further workers. Workers already running
			// still finish on their own.
			if(cancellationToken.IsCancellationRequested)
			{
				return;
			}

			if(WorkItems.Count>0&&Workers.Count<maxWorkers)
			{
				AddWorker();
			}

			// Only ends when the queue is empty and every worker has reported completion.
			if(WorkItems.Count==0&&Workers.Count==0)
			{
				break;
			}

			Thread.Sleep(500);
		}
	}

	/// <summary>
	/// Handles the DoWork event of the WorkerDelete control.
	/// </summary>
	/// <param name="sender">The source of the event.</param>
	/// <param name="e">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
	private static void Worker_DoWork(object sender,DoWorkEventArgs e)
	{
		// Each worker takes one item and then ends; the loop in StartExecution starts new workers
		// for whatever is left.
		IWorkerItem currentItem=null;

		if(WorkItems!=null)
		{
			lock(WorkItems)
			{
				if(WorkItems.Count>0)
				{
					currentItem=WorkItems.Dequeue();
				}
			}
		}

		if(currentItem!=null)
		{
			try
			{
				currentItem.Start();
			}
			catch(System.Exception)
			{
			}
		}
	}
}
