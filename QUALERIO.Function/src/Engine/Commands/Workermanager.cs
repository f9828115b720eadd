using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace QUALERIO.Function.Engine.Commands
{
    /// <summary>
    /// Class Workermanager.
    /// </summary>
    internal class Workermanager
    {
        /// <summary>
        /// The workers
        /// </summary>
        private static readonly List<BackgroundWorker> Workers = new List<BackgroundWorker>();
        /// <summary>
        /// The work items
        /// </summary>
        private static Queue<IWorkerItem> WorkItems;

        /// <summary>
        /// Adds a worker and starts it.
        /// </summary>
        private static void AddWorker()
        {
            var worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker.WorkerSupportsCancellation = true;
            lock (Workers) { Workers.Add(worker); }
            // Each worker takes at most one item and then completes; the loop in StartExecution
            // starts new ones.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Workers the run worker completed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs" /> instance containing the event data.</param>
        private static void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FunctionCore.ServiceInterface.WriteToLog("Worker finished");
            if (e.Cancelled)
            {
                FunctionCore.ServiceInterface.WriteToLog("It was cancelled.");
            }
            if (e.Error != null)
            {
                FunctionCore.ServiceInterface.WriteToLog("An exception occurred.");
            }
            // We're done with this worker...
            lock (Workers) { Workers.Remove((BackgroundWorker)sender); }
        }

        /// <summary>
        /// Starts the execution.
        /// </summary>
        /// <param name="maxWorkers">The max workers.</param>
        /// <param name="workToDo">The work to do.</param>
        internal static void StartExecution(int maxWorkers, List<IWorkerItem> workToDo)
        {
            FunctionCore.ServiceInterface.WriteToLog("Queueing WorkItems...");
            // A new queue object is made per run, so workers lock this instance; a concurrent run
            // would use a different lock.
            WorkItems = new Queue<IWorkerItem>();
            foreach (var wrk in workToDo)
            {
                WorkItems.Enqueue(wrk);
            }
            while (true)
            {
                // A normal stop drops the items not yet started and lets running ones finish; an
                // immediate stop leaves the queue as it is.
                if (MessageChannel.StopProcessingRequested && !MessageChannel.ImmediateStopRequested)
                {
                    lock (WorkItems) { WorkItems.Clear(); }
                }
                lock (Workers)
                {
                    // At most one worker is added per pass, so the pool grows by one every 500 ms.
                    if (WorkItems.Count > 0 && Workers.Count < maxWorkers)
                    {
                        // there is still work to do, and there are not enough workers
                        AddWorker();
                    }
                    // Also returns at once when workToDo is empty.
                    if (WorkItems.Count == 0 && Workers.Count == 0)
                    {
                        // all items started and all workers are idle
                        break;
                    }
                }
                Thread.Sleep(500);
            }
            FunctionCore.ServiceInterface.WriteToLog("All items done!");
        }

        /// <summary>
        /// Worker_DoWorks the specified sender.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DoWorkEventArgs" /> instance containing the event data.</param>
        private static void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            IWorkerItem work = null;
            // The dequeue and the Clear in StartExecution must not overlap; StartExecution clears
            // while holding this lock.
            lock (WorkItems)
            {
                // lock all access to Queue, specifically on queue access -
                // not just on the if, because it can also be emptied in
                // the other place where the queue is accessed.
                if (WorkItems.Count > 0)
                {
                    // there is work to do in the queue
                    work = WorkItems.Dequeue();
                    FunctionCore.ServiceInterface.WriteToLog("Dequeued work item: " + work);
                }
                if (WorkItems.Count == 0)
                {
                    // no more work available, wait for next signal
                    FunctionCore.ServiceInterface.WriteToLog("No more work available, wait.");
                }
            }
            // A worker can start after the queue has been emptied, so it may find no item.
            if (work != null)
            {
                FunctionCore.ServiceInterface.WriteToLog("Starting work.");
                try
                {
                    // do the work here
                    work.Start();
                }
                catch (Exception ex)
                {
                    FunctionCore.ServiceInterface.WriteToLog(ex.Message);
                    // Rethrowing ends up in e.Error of the completed event, where it is logged.
                    throw;
                }
            }
        }
    }
}
