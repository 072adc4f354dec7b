using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AI.Common.Interface;
using AI.Common.Interface.Calculator;
using AI.Common.Interface.InferenceNetwork;

namespace AI.Common.Implements
{
    /// <summary>
    /// Parallel task container
    /// </summary>
    public class ParallelTaskContainer : TaskContainerBase
    {

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tasks">Task Container list for ParallelTaskContainer</param>
        public ParallelTaskContainer(List<ITaskContainer> tasks)
        {

            // The list is kept by reference, so changes the caller makes to it later change which
            // tasks are fanned out to.
            _tasks = tasks;

            //register task processed events
            foreach (var t in tasks)
            {
                // One set of finished sub-request ids per task name. TryAdd keeps the first set,
                // so two tasks with the same name would share one set.
                _finishedRequestIds.TryAdd(t.Name, new ConcurrentDictionary<string, byte>());
                t.NotifyLog += OnTaskLogWrite;
                t.NotifyProcessFinish += OnTaskProcessFinish;
                // When two tasks publish the same result key, the label group of the first task in
                // the list is kept.
                foreach (var k in t.ResultKeyAndLabelGroups.Keys)
                {
                    if (!_resultKeyAndLabelGroups.ContainsKey(k))
                    {
                        _resultKeyAndLabelGroups.Add(k, t.ResultKeyAndLabelGroups[k]);
                    }
                }

            }
        }

        /// <summary>
        /// Process method
        /// </summary>
        protected override void DoProcess()
        {
            // A single loop fans each request out to every task. It waits until all of them report
            // finished, then raises one finish event for the whole request.
            while (!_closing)
            {
                if (_origDatas.Count > 0)
                {
                    if (_origDatas.TryDequeue(out TaskContainerInput container))
                    {
                        _busying = true;
                        DateTime processStartTime = DateTime.Now;
                        var data = container.InputData; // get process data and request id
                        var requestId = container.RequestId;

                        // process different subrequests of different Task Containers and record their request ids.
                        Dictionary<string, string> subRequestIds = new Dictionary<string, string>();
                        // All sub-requests are queued before any waiting starts, so the tasks run
                        // at the same time. Every task receives the same data object and writes
                        // its results into it under its own result key.
                        foreach (var t in _tasks)
                        {
                            var subRequestId = t.AddProcessRequest(data);
                            // Add throws if two tasks share a name.
                            subRequestIds.Add(t.Name, subRequestId);
                        }
                        // waiting for all subrequests process finished
                        while (true)
                        {
                            // Polls every 10 ms and has no timeout. A sub-request that never
                            // reports finished blocks this loop and every request queued after it.
                            bool finished = true;
                            foreach (var k in subRequestIds.Keys)
                            {
                                if (!_finishedRequestIds[k].ContainsKey(subRequestIds[k]))
                                {
                                    finished = false;
                                    break;
                                }
                            }
                            if (finished)
                            {
                                break;
                            }
                            Thread.Sleep(10);
                        }
                        // clear processed flag.
                        foreach (var k in subRequestIds.Keys)
                        {
                            // Ids are removed once seen, so the finished sets do not grow with
                            // every request.
                            _finishedRequestIds[k].TryRemove(subRequestIds[k], out _);
                        }

                        var processFinishTime = DateTime.Now;
                        var processTime = processFinishTime - processStartTime; // Process time
                        var waitTime = processStartTime - container.EnqueueTime; // Wait time
                        _processFinishTime = processFinishTime;

                        _processTimes.Enqueue(processTime);
                        _waitTimes.Enqueue(waitTime);
                        RemoveTimeSpansOutOfAverage();
                        _busying = false;

                        //call process finished event
                        OnProcessFinish(new KeyValuePair<string, IInputData>(requestId, data));
                    }
                }
                else
                {
                    // Reset comes before the count is checked again. A Set from a request that
                    // arrives in between is therefore not lost, and WaitOne returns at once.
                    _threadAwakeEvent.Reset();
                    if (_origDatas.Count == 0 && !_closing) _threadAwakeEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// Occured when sub task process finish
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Process request Id and process output data</param>
        protected void OnTaskProcessFinish(object sender, KeyValuePair<string, IInputData> e)
        {
            var task = sender as ITaskContainer;
            string requestId = e.Key;//sub task request id
            // Runs on the sub-task's worker thread and only records the id; the wait loop in
            // DoProcess does the rest. The sender must be one of the tasks registered in the
            // constructor, otherwise task is null or its name has no entry.
            _finishedRequestIds[task.Name].TryAdd(requestId, 0);
        }

        /// <summary>
        /// Occured when sub task log
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Log message</param>
        protected void OnTaskLogWrite(object sender, LogEventArgs e)
        {
            OnLogWrite(e);
        }
    }
}
