using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// A process groups many data pushes. Each push becomes a task request in _tasks, and its
    /// result arrives through OnTaskProcessFinish.
    /// </summary>
    public abstract class ModuleBase : IModule, IDisposable
    {
        #region Property

        public event EventHandler<LogEventArgs> NotifyLog;

        public virtual ModuleDetail GetInfo()
        {
            return _detailInfo;
        }
        
        public virtual string ModuleName
        {
            get => _moduleName;
        }

        public virtual IReadOnlyList<ILabelGroup> LabelGroups
        {
            get => _labelGroup;
        }

        public int MaxParallelCopyNumPerTask
        {
            get => _maxParallelCopyNumPerTask;
            set => _maxParallelCopyNumPerTask = value;
        }

        public int TimeOutMillisecondsForOneData
        {
            get => _timeOutMillisecondsForOneData;
            set => _timeOutMillisecondsForOneData = value;
        }

        public int TimeOutMillisecondsForOneProcess
        {
            get => _timeOutMillisecondsForOneProcess;
            set => _timeOutMillisecondsForOneProcess = value;
        }

        public int MinimumProcessIntervalMilliseconds
        {
            get => _minimumProcessIntervalMilliseconds;
            set => _minimumProcessIntervalMilliseconds = value;
        }

        public int WaitingNum
        {
            get => _processingRequests.Count;
        }

        #endregion

        #region Method

        /// <summary>
        /// Creating a process also sweeps out processes that were idle too long.
        /// </summary>
        public virtual string StartProcess(Dictionary<string, object> extraInfo = null)
        {
            var processId = Guid.NewGuid().ToString();
            ProcessRequestInfo processRequest = new ProcessRequestInfo(processId, extraInfo);
            _processingRequests.TryAdd(processId, processRequest);

            List<string> pids = new List<string>();
            foreach (var r in _processingRequests.Values)
            {
                var timeSpan = DateTime.Now - r.LastUpdateTime;
                // The idle limit is the larger of 300000 ms (5 min) and the process time out,
                // which is 50 min by default. Idle time counts from creation or from the last
                // stored result.
                if (timeSpan.TotalMilliseconds > Math.Max(5 * 60 * 1000, _timeOutMillisecondsForOneProcess))
                {
                    pids.Add(r.ProcessId);
                }
            }
            foreach (var pid in pids)
            {
                _processingRequests.TryRemove(pid, out _);
            }


            return processId;
        }

        /// <summary>
        /// Blocks for up to TimeOutMillisecondsForOneData. After a time out it returns whatever is
        /// stored, which is null while the task is still pending.
        /// </summary>
        public virtual IDetectedObject[] PushOnePieceOfData(string processId, IInputData inputData)
        {
            if (!_processingRequests.ContainsKey(processId))
            {
                throw new ArgumentException("Unexpected processId : " + processId + " .");
            }

            string taskRequestId = _tasks.AddProcessRequest(inputData);

            LogHelper.InfoLog("AIModule.PushOnePieceOfData:", "ProcessId:" + processId, "TaskRequestId:" + taskRequestId);

            // The task is already queued, so its finish handler can run before these entries
            // exist. The handler waits for them instead of failing.
            _processingRequests[processId].AddNewTaskRequestId(taskRequestId, inputData.DataId, false);

            _taskRequestIdAndProcessIds.TryAdd(taskRequestId, processId);

            ManualResetEventSlim waitingProcessFinishEvent = new ManualResetEventSlim(false); // holds no wait handle, so nothing is left to release
            // The finish handler spins until this event exists for a non-async request, so its Set
            // cannot come before the event is added.
            _waitingProcessFinishEvents.TryAdd(taskRequestId, waitingProcessFinishEvent);
            
            if(waitingProcessFinishEvent.Wait(TimeOutMillisecondsForOneData) == false)
            {
                LogHelper.WarnLog(ModuleName + ".ProcessTimeOut", "TaskRequestId:" + taskRequestId);
                NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Warning, "Process time out: taskRequestId = '" + taskRequestId + "', wait time = " + TimeOutMillisecondsForOneData + " ms"));
            }

            var result = _processingRequests[processId].GetProcessResult(taskRequestId);
            
            // OnTaskProcessFinish removes the waiting event, also when it comes after a time out

            return result;
        }

        /// <summary>
        /// No event is registered. The results are collected by GetProcessResults.
        /// </summary>
        public virtual void PushOnePieceOfDataAsync(string processId, IInputData inputData)
        {
            if (!_processingRequests.ContainsKey(processId))
            {
                throw new ArgumentException("Unexpected processId : " + processId + " .");
            }

            string taskRequestId = _tasks.AddProcessRequest(inputData);

            _processingRequests[processId].AddNewTaskRequestId(taskRequestId, inputData.DataId, true);
            
            _taskRequestIdAndProcessIds.TryAdd(taskRequestId, processId); 
        }
        
        /// <summary>
        /// Later finishes for this process still clear their mappings, but their results are
        /// discarded.
        /// </summary>
        public virtual void EndProcess(string processId)
        {
            _processingRequests.TryRemove(processId, out _);
        }

        public virtual IReadOnlyDictionary<string, IDetectedObject[]> GetProcessResults(string processId)
        {
            if (!_processingRequests.ContainsKey(processId))
            {
                throw new ArgumentException("Unexpected processId : " + processId + " .");
            }

            // This is keyed by processId in the same dictionary as the per-task events.
            ManualResetEventSlim waitingProcessFinishEvent = new ManualResetEventSlim(false); // holds no wait handle, so nothing is left to release
            _waitingProcessFinishEvents.TryAdd(processId, waitingProcessFinishEvent);

            int inputRequestNum = _processingRequests[processId].InputInferRequests.Count;
            // Example: 3 inputs at the default 5 min give 15 min, which is less than 50 min, so
            // the wait is 50 min.
            int waitingTime = Math.Max(TimeOutMillisecondsForOneData * inputRequestNum, TimeOutMillisecondsForOneProcess);
            // An already finished process, including one with no inputs, skips the wait.
            if (!_processingRequests[processId].ProcessFinished() && waitingProcessFinishEvent.Wait(waitingTime) == false)
            {
                LogHelper.WarnLog(ModuleName + ".ProcessTimeOut", "ProcessId:" + processId);
                NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Warning, "Process time out: ProcessId = '" + processId + "', wait time = " + waitingTime + " ms"));
            }

            var inputRequestIds = _processingRequests[processId].InputInferRequests;

            Dictionary<string, IDetectedObject[]> results = new Dictionary<string, IDetectedObject[]>();
            foreach (var taskRequestId in inputRequestIds)
            {
                var result = _processingRequests[processId].GetProcessResult(taskRequestId);

                var dataId = _processingRequests[processId].GetDataId(taskRequestId);

                // Results are keyed by dataId, so two inputs with the same DataId make Add throw.
                results.Add(dataId, result);
            }

            
            _waitingProcessFinishEvents.TryRemove(processId, out _);

            return results;
        }
        public virtual void Dispose()
        {
            (_tasks as IDisposable)?.Dispose();
        }

        /// <summary>
        /// The model runs before the process lookup. A synchronous caller stays blocked until this
        /// handler sets its event.
        /// </summary>
        protected virtual void OnTaskProcessFinish(object sender, KeyValuePair<string, IInputData> e)
        {
            string taskRequestId = e.Key;

            var processResult = GetModelResults(e.Value);

            string processId;
            // Spins until the push has recorded which process owns this task.
            while (!_taskRequestIdAndProcessIds.TryRemove(taskRequestId, out processId))
            {
                Thread.Sleep(1);
            }

            _processingRequests.TryGetValue(processId, out var processRequest); // null once the process has ended
            processRequest?.UpdateProcessResult(taskRequestId, true, processResult);

            LogHelper.InfoLog("AIModule.OnTaskProcessFinish:", "ProcessId:" + processId, "TaskRequestId:" + taskRequestId);

            if (processRequest?.IsAsync(taskRequestId) == false)
            {
                // Waits for the synchronous caller to register its event, so the wake-up is not
                // lost.
                while (!_waitingProcessFinishEvents.ContainsKey(taskRequestId))
                {
                    Thread.Sleep(1);
                }
            }

            if (_waitingProcessFinishEvents.TryRemove(taskRequestId, out var waitingEvent))
            {
                waitingEvent.Set();
            }

            // Wakes a GetProcessResults call once every task of the process has a successful
            // result.
            if (processRequest?.ProcessFinished() == true && _waitingProcessFinishEvents.TryGetValue(processId, out var processFinishEvent))
            {
                processFinishEvent.Set();
            }
        }

        protected abstract IDetectedObject[] GetModelResults(IInputData e);

        protected virtual void OnLogWrite(object sender, LogEventArgs e)
        {
            NotifyLog?.Invoke(sender, e);
        }

        #endregion

        #region Field 
        protected int _maxParallelCopyNumPerTask = 1;

        protected int _timeOutMillisecondsForOneProcess = 50 * 60 * 1000;

        protected int _timeOutMillisecondsForOneData = 5 * 60 * 1000;

        protected ITaskContainer _tasks;

        internal ConcurrentDictionary<string, ProcessRequestInfo> _processingRequests = new ConcurrentDictionary<string, ProcessRequestInfo>();

        internal ConcurrentDictionary<string, string> _taskRequestIdAndProcessIds = new ConcurrentDictionary<string, string>();
        internal ConcurrentDictionary<string, ManualResetEventSlim> _waitingProcessFinishEvents = new ConcurrentDictionary<string, ManualResetEventSlim>();

        protected volatile bool _disposing = false;

        protected int _minimumProcessIntervalMilliseconds = 0;

        protected ModuleDetail _detailInfo;

        protected string _moduleName;

        protected List<ILabelGroup> _labelGroup;
        #endregion
    }
}
