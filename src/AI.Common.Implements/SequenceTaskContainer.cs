/*
 * Runs each queued input through the sub containers one after another, in list order, on a worker
 * thread that the base class starts in AddProcessRequest. Each sub container reports completion
 * through its NotifyProcessFinish event, which records the sub request id in _finishedRequestIds
 * under the sub container's Name. The worker polls that set before moving on to the next sub
 * container. Once all are done, it records timings and raises its own finish event with the outer
 * request id and the same input object.
 */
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
    /// Sequence task container
    /// </summary>
    public class SequenceTaskContainer : TaskContainerBase
    {

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tasks">Task Container list for SequenceTaskContainer</param>
        public SequenceTaskContainer(List<ITaskContainer> tasks)
        {

            _tasks = tasks;

            //register task processed events
            foreach (var t in tasks)
            {
                // The per-name set must exist before any sub request is sent, because both the
                // worker loop and OnTaskProcessFinish index it directly.
                _finishedRequestIds.TryAdd(t.Name, new ConcurrentDictionary<string, byte>());
                t.NotifyLog += OnTaskLogWrite;
                t.NotifyProcessFinish += OnTaskProcessFinish;

                // When two sub containers expose the same result key, the first one in the list
                // keeps it and later ones are ignored.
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
            while (!_closing)
            {
                // Check the count first so an empty queue falls through to the wait branch instead
                // of spinning on TryDequeue.
                if (_origDatas.Count > 0)
                {
                    if (_origDatas.TryDequeue(out TaskContainerInput container))
                    {
                        _busying = true;
                        DateTime processStartTime = DateTime.Now;

                        //get process data and request id
                        var data = container.InputData;
                        var requestId = container.RequestId;

                        // process request list
                        foreach (var t in _tasks)
                        {
                            var subRequestId = t.AddProcessRequest(data);
                            // Blocks this worker until the sub container's finish event has marked
                            // this id, checking every 10 ms.
                            while (!_finishedRequestIds[t.Name].ContainsKey(subRequestId))
                            {
                                Thread.Sleep(10);
                            }
                            // Removes the mark so the set does not grow across requests.
                            _finishedRequestIds[t.Name].TryRemove(subRequestId, out _);
                        }

                        var processFinishTime = DateTime.Now;
                        var processTime = processFinishTime - processStartTime; // Process time
                        // Wait time runs from AddProcessRequest enqueueing the input to this
                        // dequeue.
                        var waitTime = processStartTime - container.EnqueueTime; // Wait time
                        _processFinishTime = processFinishTime;

                        _processTimes.Enqueue(processTime);
                        _waitTimes.Enqueue(waitTime);
                        // With AverageTimeSpanCalcNum at 10, the eleventh sample drops the oldest.
                        RemoveTimeSpansOutOfAverage();
                        _busying = false;

                        //call process finished event
                        OnProcessFinish(new KeyValuePair<string, IInputData>(requestId, data));
                    }
                }
                else
                {
                    // Reset before re-checking the count, so an input enqueued in between is
                    // either seen by the check or its Set wakes the wait.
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
            // Called on the sub container's thread, and this is the mark the worker polls for.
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
