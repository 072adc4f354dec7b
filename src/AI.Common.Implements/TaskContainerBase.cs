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
    /// Abstract class of task container
    /// </summary>
    public abstract class TaskContainerBase : ITaskContainer, IDisposable
    {


        #region fields and properties

        /// <summary>
        /// Volatile because Busying reads this flag from threads other than the process thread.
        /// </summary>
        protected volatile bool _busying = false; // Is the worker busying
        protected DateTime _processFinishTime = DateTime.Now; // Latest process finish time
        protected ConcurrentQueue<TaskContainerInput> _origDatas = new ConcurrentQueue<TaskContainerInput>(); // Unprocessed inputs of container
        protected ConcurrentQueue<TimeSpan> _waitTimes = new ConcurrentQueue<TimeSpan>(); // Wait time of inputs
        protected ConcurrentQueue<TimeSpan> _processTimes = new ConcurrentQueue<TimeSpan>(); // Process time of inputs
        protected int _averageTimeSpanCalcNum = 10; // The number of data instances that is used in calculating AverageProcessTime and AverageWaitTime properties
        protected List<ITaskContainer> _tasks = new List<ITaskContainer>(); // Task Container list for SequenceTaskContainer and ParallelTaskContainer
        /// <summary>
        /// Starts signalled, so a worker that waits on it before any Set call is not blocked.
        /// </summary>
        protected readonly ManualResetEvent _threadAwakeEvent = new ManualResetEvent(true); // Thread waiting and awaking control
        protected volatile bool _closing = false; // Flag of closing
        protected readonly string _taskContainerName = Guid.NewGuid().ToString(); // Task container name
        /// <summary>
        /// Each inner dictionary serves as a concurrent set of request Ids; only its keys are used.
        /// </summary>
        protected ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _finishedRequestIds = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(); // Process finished request Id set, filled on the sub tasks' threads
        protected Dictionary<string, ILabelGroup> _resultKeyAndLabelGroups = new Dictionary<string, ILabelGroup>(); // Result key to label group list
        protected Thread _processThread; // Process thread
        protected readonly object _processThreadLocker = new object(); // Lets one caller at a time check and start the process thread

        /// <summary>
        /// Is the worker busying
        /// </summary>
        public bool Busying {
            get => _busying;
        }
        /// <summary>
        /// The number of data instances that is used in calculating AverageProcessTime and AverageWaitTime properties
        /// </summary>
        public int AverageTimeSpanCalcNum {
            get => _averageTimeSpanCalcNum;
            set {
                // Values below 1 are logged and ignored, so the previous count stays in force and
                // nothing is thrown.
                if (value < 1)
                {
                    NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Error, "AverageTimeSpanCalcNum should be no less than 1"));
                    return;
                }
                _averageTimeSpanCalcNum = value;
            }
        }

        /// <summary>
        /// Average process time of the last AverageTimeSpanCalcNum process instances.
        /// </summary>
        public TimeSpan AverageProcessTime {
            get {
                // Works on a snapshot so that the count and the sum come from the same items while
                // other threads enqueue or trim. For example, 10, 20 and 30 ms give 20 ms.
                var times = _processTimes.ToArray();
                int timeNum = times.Length;
                // An empty queue returns zero rather than dividing by zero.
                if (timeNum <= 0)
                {
                    return TimeSpan.Zero;
                }
                TimeSpan allTime = TimeSpan.Zero;
                foreach (var t in times)
                {
                    allTime += t;
                }
                return TimeSpan.FromMilliseconds(allTime.TotalMilliseconds / timeNum);
            }
        }
        /// <summary>
        /// Average wait time of thelast AverageTimeSpanCalcNum process instances.
        /// </summary>
        public TimeSpan AverageWaitTime {
            get {
                // Snapshot for the same reason as AverageProcessTime. Empty gives zero.
                var times = _waitTimes.ToArray();
                int timeNum = times.Length;
                if (timeNum <= 0)
                {
                    return TimeSpan.Zero;
                }
                TimeSpan allTime = TimeSpan.Zero;
                foreach (var t in times)
                {
                    allTime += t;
                }
                return TimeSpan.FromMilliseconds(allTime.TotalMilliseconds / timeNum);
            }
        }
        /// <summary>
        /// The number of unprocessed input instances
        /// </summary>
        public int WaitingNum {
            get => _origDatas.Count;
        }

        /// <summary>
        /// The time of last process finished
        /// </summary>
        public TimeSpan IdleTime {
            // Until the first process finishes, this counts from construction of the container.
            get => DateTime.Now - _processFinishTime;
        }

        /// <summary>
        /// The name of the process
        /// </summary>
        public string Name {
            get => _taskContainerName;
        }
        /// <summary>
        /// The result key and its group
        /// </summary>
        public IReadOnlyDictionary<string, ILabelGroup> ResultKeyAndLabelGroups {
            // Exposes the live dictionary, so callers see later changes but cannot add through
            // this interface.
            get => _resultKeyAndLabelGroups;
        }
        #endregion

        #region events
        /// <summary>
        /// Occured when process finished
        /// </summary>
        public event EventHandler<KeyValuePair<string, IInputData>> NotifyProcessFinish;

        /// <summary>
        /// Occured when need to log
        /// </summary>
        public event EventHandler<LogEventArgs> NotifyLog;
        #endregion

        /// <summary>
        /// Abstract method to process data
        /// </summary>
        protected abstract void DoProcess();

        /// <summary>
        /// Add process request and return its request Id
        /// </summary>
        /// <param name="input">Input instance</param>
        /// <returns>Process request Id</returns>
        public virtual string AddProcessRequest(IInputData input)
        {
            //generate process request Id
            string requestId = Guid.NewGuid().ToString();

            //add process data
            _origDatas.Enqueue(new TaskContainerInput(DateTime.Now, requestId, input));

            //set awake event
            _threadAwakeEvent.Set();

            //start thread
            lock (_processThreadLocker)
            {
                // The lock stops two racing callers from each starting a thread. A thread that has
                // already exited is replaced, so a request that arrives after the worker returned
                // still gets processed. The input is enqueued and the event set before this check,
                // so a new or running worker finds it.
                if (_processThread == null || !_processThread.IsAlive)
                {
                    _processThread = new Thread(DoProcess);
                    // Background, so the process thread does not keep the application alive at
                    // exit.
                    _processThread.IsBackground = true;
                    _processThread.Start();
                }
            }
            return requestId;
        }

        /// <summary>
        /// Release resources
        /// </summary>
        public virtual void Dispose()
        {
            // Repeated calls return at once.
            if (_closing) return; // released already
            _closing = true;
            // Wakes the process thread so it can see _closing instead of staying blocked on the
            // event.
            _threadAwakeEvent?.Set();
            // Blocks the caller, polling every 10 ms, until the process thread has ended.
            while (_processThread != null && _processThread.IsAlive)
            {
                Thread.Sleep(10);
            }
            // Inputs left in the queue are handed back unprocessed, with their own input data, so
            // every request Id still receives a finish notification.
            while (_origDatas.Count > 0)
            {
                _origDatas.TryDequeue(out TaskContainerInput container);
                OnProcessFinish(new KeyValuePair<string, IInputData>(container.RequestId, container.InputData));
            }
            // Disposed only after the process thread has stopped, because that thread may still
            // use the event.
            _threadAwakeEvent.Dispose();
        }

        /// <summary>
        /// Keep only the last AverageTimeSpanCalcNum process times and wait times
        /// </summary>
        protected void RemoveTimeSpansOutOfAverage()
        {
            // Drops the oldest entries first. With a count of 10 and 12 entries, the first 2 go.
            // Lowering AverageTimeSpanCalcNum takes effect on the next call.
            while (_processTimes.Count > _averageTimeSpanCalcNum)
            {
                _processTimes.TryDequeue(out _);
            }
            while (_waitTimes.Count > _averageTimeSpanCalcNum)
            {
                _waitTimes.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Call the process finished event
        /// </summary>
        /// <param name="e">Process request Id and process output data pair</param>
        protected void OnProcessFinish(KeyValuePair<string, IInputData> e)
        {
            // Handlers run on the calling thread, which is the process thread or the caller of
            // Dispose.
            NotifyProcessFinish?.Invoke(this, e);
        }

        /// <summary>
        /// Call the log event
        /// </summary>
        /// <param name="e">The log message</param>
        protected void OnLogWrite(LogEventArgs e)
        {
            NotifyLog?.Invoke(this, e);
        }
    }
}
