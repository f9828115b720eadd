/*
 * Runs work items on BackgroundWorker threads, with at most maxWorkers running at once.
 * StartExecution fills a shared queue, then polls every 500 ms and starts at most one new worker
 * per round while items remain and the limit allows. Each worker takes one item from the queue,
 * runs it and ends; its completion handler logs the outcome and removes it from Workers. The loop
 * returns once the queue is empty and no worker remains. Both collections are static and shared by
 * every call.
 */
using MelsaRa.SafeErase.FunctionNative.Logging;
using MelsaRa.SafeErase.FunctionNano.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace MelsaRa.SafeErase.FunctionNano
{
    internal class Workermanager
    {
        /// <summary>
        /// Holds only running workers: each is added before it starts and removed on completion, so
        /// the count is the number in flight.
        /// </summary>
        private static readonly List<BackgroundWorker> Workers = new List<BackgroundWorker>();
        /// <summary>
        /// Replaced with a new queue on each StartExecution call and locked whenever workers
        /// dequeue from it.
        /// </summary>
        private static Queue<IWorkerItem> WorkItems;

        private static void AddWorker()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker.WorkerSupportsCancellation = true;

            lock (Workers)
            {
                // Added before RunWorkerAsync so WorkerCount already counts the worker and its
                // completion handler finds it in the list to remove.
                Workers.Add(worker);
            }
            worker.RunWorkerAsync();
        }

        private static void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ServiceInterface.WriteToLog("Worker finished");
            if (e.Cancelled)
            {
                ServiceInterface.WriteToLog("It was cancelled.");
            }

            if (e.Error != null)
            {
                ServiceInterface.WriteToLog("An exception occurred.");
                // e.Error holds an exception rethrown from Worker_DoWork; it is written to the
                // error report, and the worker is still removed below.
                ErrorReport.Write(e.Error, "Workermanager", false, true);
            }

            // Workers removes completed workers here while StartExecution reads its count; the
            // list is locked for every access.
            lock (Workers)
            {
                Workers.Remove((BackgroundWorker)sender);
            }
        }

        private static int WorkerCount()
        {
            lock (Workers)
            {
                return Workers.Count;
            }
        }

        internal static void StartExecution(int maxWorkers, IEnumerable<IWorkerItem> workToDo)
        {
            ServiceInterface.WriteToLog("Queueing WorkItems...");
            WorkItems = new Queue<IWorkerItem>();
            foreach (IWorkerItem item in workToDo)
            {
                WorkItems.Enqueue(item);
            }

            while (true)
            {
                // A non-immediate stop empties the queue so no new items start while running ones
                // finish; an immediate stop leaves the queue as it is here.
                if (MessageChannel.StopProcessingRequested)
                {
                    if (!MessageChannel.ImmediateStopRequested)
                    {
                        lock (WorkItems)
                        {
                            WorkItems.Clear();
                        }
                    }
                }

                // One worker is added per round, so with maxWorkers 4 and 10 items it takes four
                // rounds (about 2 seconds) to reach four workers. Each worker runs a single item,
                // so later items wait for workers started in later rounds.
                if (WorkItems.Count > 0 && WorkerCount() < maxWorkers)
                {
                    AddWorker();
                }

                // Both checks are needed, because workers can still be running their last items
                // after the queue is empty.
                if (WorkItems.Count == 0)
                {
                    if (WorkerCount() == 0)
                    {
                        break;
                    }
                }

                Thread.Sleep(500);
            }

            ServiceInterface.WriteToLog("All items done!");
        }

        private static void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            IWorkerItem item = null;
            // Null only before the first StartExecution call.
            if (WorkItems != null)
            {
                lock (WorkItems)
                {
                    // A worker started just after another took the last item finds the queue empty
                    // and ends with no work.
                    if (WorkItems.Count > 0)
                    {
                        item = WorkItems.Dequeue();
                        ServiceInterface.WriteToLog("Dequeued work item: " + item);
                    }

                    if (WorkItems.Count == 0)
                    {
                        ServiceInterface.WriteToLog("No more work available, wait.");
                    }
                }
            }

            if (item != null)
            {
                ServiceInterface.WriteToLog("Starting work.");
                try
                {
                    item.Start();
                }
                catch (Exception exception)
                {
                    ServiceInterface.WriteToLog(exception.Message);
                    // Rethrown so the BackgroundWorker passes it to Worker_RunWorkerCompleted as
                    // e.Error, where it is reported.
                    throw;
                }
            }
        }
    }
}
