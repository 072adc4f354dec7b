/*
 * Runs image-analysis requests on background worker threads, and each thread index has its own set
 * of inference networks. AddProcessRequest checks the input, filters the upstream detections,
 * queues a TaskInput under a generated id, and wakes or starts up to MaxParallelCopyNum threads.
 * DoProcess dequeues each item and chooses one of three actions: run the network, reuse a cached
 * result for the same video frame, or predict from recent per-video history. It then writes
 * results into the original input's extend data and raises NotifyProcessFinish.
 * InitializeInferNets stores the first network set and clones one per thread index. Dispose stops
 * the threads, finishes leftover requests without processing them and disposes the networks.
 */
using AI.Common.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AI.Common.Implements
{
    public abstract class Task : ITask, ITaskContainer, IDisposable
    {
        #region Properties

        public abstract string Name { get; }

        public ILabelGroup LabelGroup { get => _labelGroup; }
        
        /// <summary>
        /// Builds a new single-element list on every read, so callers never share or mutate the
        /// stored group.
        /// </summary>
        public virtual IReadOnlyList<ILabelGroup> LabelGroups 
        { 
            get => new List<ILabelGroup> { _labelGroup };
        }
        
        public bool Busying { get => _busying; }
        
        public bool EnablePredictFromHistory { get => _enablePredictFromHistory; set => _enablePredictFromHistory = value; }

        public bool EnableRestoreFromHistory { get => _enableRestoreFromHistory; set => _enableRestoreFromHistory = value; }

        /// <summary>
        /// Also sets how many worker threads AddProcessRequest may run and how many network copies
        /// exist, because a thread's index is the index of its network set in _inferNets.
        /// </summary>
        public int MaxParallelCopyNum 
        { 
            get => _maxThreadNum; 
            set 
            {
                // A value below 1 is logged and ignored, so the previous value stays in effect.
                if (value < 1)
                {
                    OnLogWrite(new LogEventArgs(EnumLogType.Debug, new string[] { "MaxParallelCopyNum should be no less than 1" }));
                    return;
                }

                _maxThreadNum = value;

                lock (_inferNetLocker)
                {
                    int copyCount = _inferNets.Count;
                    // Copies are only added when networks have already been initialized and the
                    // new limit is larger. For example, with one set and a new value of 3, clones
                    // of set 0 are appended at indices 1 and 2. Lowering the value does not remove
                    // sets here; threads whose index reaches the limit dispose their own set and
                    // exit inside DoProcess.
                    if (copyCount > 0 && copyCount < _maxThreadNum)
                    {
                        for (int i = copyCount; i < _maxThreadNum; ++i)
                        {
                            Dictionary<string, IInferenceNetwork> nets = _inferNets[0];

                            Dictionary<string, IInferenceNetwork> netsCopy = new();
                            foreach(string name in nets.Keys)
                            {
                                netsCopy.Add(name, nets[name].Clone());
                            }

                            _inferNets.Add(netsCopy);
                        }
                    }
                }
            }
        }

        public int MinimumProcessIntervalMilliseconds { get => _minimumProcessIntervalMilliseconds; set => _minimumProcessIntervalMilliseconds = value; }

        public int MinimumActualResultsCountForPredict { get => _minimumActualResultsCountForPredict; set => _minimumActualResultsCountForPredict = value; }

        public int MaximumTimeSpanInMillisecondsForPredict { get => _maximumTimeSpanInMillisecondsForPredict; set => _maximumTimeSpanInMillisecondsForPredict = value; }

        public int AverageTimeSpanCalcNum 
        { 
            get => _averageTimeSpanCalcNum; 
            set 
            {
                // Rejects values below 1 and keeps the old window size, since a zero-length window
                // would empty the timing queues.
                if (value < 1)
                {
                    OnLogWrite(new LogEventArgs(EnumLogType.Debug, new string[] { "AverageTimeSpanCalcNum should be no less than 1" }));
                    return;
                }
                _averageTimeSpanCalcNum = value; 
            }
        }

        public TimeSpan AverageProcessTime
        {
            get 
            {
                // Takes a snapshot so that worker threads enqueueing or trimming concurrently
                // cannot disturb the loop.
                TimeSpan[] processTimes = _processTimes.ToArray();
                int count = processTimes.Length;
                if (count <= 0) return TimeSpan.Zero;

                TimeSpan result = TimeSpan.Zero;
                foreach(TimeSpan time in processTimes) result += time;

                // Averages over at most AverageTimeSpanCalcNum recent samples: 10, 20 and 30 ms
                // give 60 / 3 = 20 ms. An empty window gives zero.
                return TimeSpan.FromMilliseconds(result.TotalMilliseconds / count);
            }
        }

        public TimeSpan AverageWaitTime
        {
            get 
            {
                // Same snapshot-and-average scheme as AverageProcessTime, but over the time each
                // request spent queued before a thread picked it up.
                TimeSpan[] waitTimes = _waitTimes.ToArray();
                int count = waitTimes.Length;
                if (count <= 0) return TimeSpan.Zero;

                TimeSpan result = TimeSpan.Zero;
                foreach (TimeSpan time in waitTimes) result += time;

                return TimeSpan.FromMilliseconds(result.TotalMilliseconds / count);
            }
        }

        /// <summary>
        /// Counts entries in _origDatas. Entries are removed only after their finish event, so
        /// requests being processed right now are included, not just queued ones.
        /// </summary>
        public int WaitingNum { get => _origDatas.Count; }

        /// <summary>
        /// Measured from the last finished request, or from construction if nothing has finished
        /// yet.
        /// </summary>
        public TimeSpan IdleTime { get => DateTime.Now - _processFinishTime; }

        public string TaskResultKey => _resultKey;
        public IReadOnlyDictionary<string, Dictionary<string, List<string>>> TaskPreResultKeyAndLabelNames => _preResultKeyAndLabelNames;

        /// <summary>
        /// A fresh one-entry dictionary is built on each read, mapping this task's result key to
        /// its label group.
        /// </summary>
        public IReadOnlyDictionary<string, ILabelGroup> ResultKeyAndLabelGroups
        {
            get
            {
                Dictionary<string, ILabelGroup> result = new();
                result.Add(_resultKey, _labelGroup);
                return result;
            }
        }
        #endregion


        #region Delegate and event

        /// <summary>
        /// Raised once per request, with the request id and the original input, whose extend data
        /// now carries this task's results.
        /// </summary>
        public event EventHandler<KeyValuePair<string, IInputData>> NotifyProcessFinish;

        public event EventHandler<LogEventArgs> NotifyLog;

        #endregion End Delegate and event
        
        
        
        #region Public functions

        /// <summary>
        /// Returns the request id to match against NotifyProcessFinish. The work itself runs later
        /// on a worker thread.
        /// </summary>
        public virtual string AddProcessRequest(IInputData input)
        {
            // An exact runtime type comparison, so subclasses of ImageInputData are rejected as
            // well.
            if(input.GetType() != typeof(ImageInputData))
            {
                throw new ArgumentException("the type of input should be 'ImageTaskInput' for this task.");
            }

            Dictionary<string, IDetectedObject[]> recognizedObjects = new();
            IUltrasoundImageRegion imageRegion = null;
            // Every key listed in _preResultKeyAndLabelNames must be present on the input,
            // otherwise the request is refused before anything is queued.
            foreach(string key in _preResultKeyAndLabelNames.Keys)
            {
                if (!input.ExtendDatas.ContainsKey(key))
                {
                    throw new ArgumentException("the input should have extend data which has a key of '" + key + "' for this task.");
                }

                // The image-region key is carried separately as the region argument for
                // ProcessOneImage and is not treated as a detection list.
                if(key == "UltrasoundImageRegion")
                {
                    imageRegion = (IUltrasoundImageRegion)input.GetExtendData(key);
                    continue;
                }

                IDetectedObject[] detectedObjects = (IDetectedObject[])input.GetExtendData(key);


                List<IDetectedObject> objects = new();
                foreach (IDetectedObject detectedObject in detectedObjects)
                {
                    // Keeps only detections whose label group is listed for this key and whose
                    // label name is among that group's allowed names; everything else from the
                    // upstream task is dropped.
                    if (_preResultKeyAndLabelNames[key].ContainsKey(detectedObject.Label.GroupName) && _preResultKeyAndLabelNames[key][detectedObject.Label.GroupName].Contains(detectedObject.Label.Name))
                    {
                        objects.Add(detectedObject);
                    }
                }

                recognizedObjects.Add(key, objects.ToArray());
            }

            // Prefixing with Name keeps ids of different tasks apart when several tasks report to
            // the same listener.
            string id = Name + "_" + Guid.NewGuid().ToString();
            // The original input is stored before queueing, because a worker can dequeue the
            // TaskInput at once and needs this entry to look it up.
            _origDatas.TryAdd(id, input);

            ImageInputData inputData = input as ImageInputData;

            TaskInput taskInput = new(inputData.Image, recognizedObjects, DateTime.Now, id, imageRegion, inputData.ContinuityExtraInfo, inputData.MeasuringScaleExtraInfo);
            _processingDatas.Enqueue(taskInput);

            // Wakes threads blocked in DoProcess. It is set before the thread checks below, so
            // existing threads start draining the queue immediately.
            _threadAwakeEvent.Set();

            // Threads are only ensured up to the smaller of the limit and the queue length. For
            // example, with a limit of 4 and 2 queued items, only threads 0 and 1 are created or
            // restarted.
            int threadCount = Math.Min(_maxThreadNum, _processingDatas.Count);
            for (int i = 0; i < threadCount; ++i)
            {
                lock (_processThreadLocker)
                {
                    // Threads are kept positionally, so slot i always holds the thread that uses
                    // network set i. A missing slot gets a new thread appended.
                    if (_processThreads.Count < i + 1)
                    {
                        var thread = new Thread(new ParameterizedThreadStart(DoProcess));
                        thread.IsBackground = true;
                        thread.Name = Name + "_" + i.ToString();
                        _processThreads.Add(thread);
                        // The index is passed as the thread argument, and DoProcess uses it as the
                        // network copy index.
                        thread.Start(i);
                    }
                    else
                    {
                        var thread = _processThreads[i];
                        // Threads that have exited, for example after a limit reduction, are
                        // replaced in the same slot.
                        if(thread == null || !thread.IsAlive) 
                        {
                            thread = new Thread(new ParameterizedThreadStart(DoProcess));
                            thread.IsBackground = true;
                            thread.Name = Name + "_" + i.ToString();
                            thread.Start(i);
                            _processThreads[i] = thread;                            
                        }
                    }
                }
            }

            return id;
        }

        public virtual void Dispose()
        {
            // Makes every worker loop stop after its current item, and the event set releases
            // threads blocked in WaitOne so they can see the flag.
            _disposing = true;
            _threadAwakeEvent.Set();

            //Wait All process thread to exit
            bool anyThreadAlive = true;
            // Polls every 10 ms until no tracked thread is alive, so network disposal below never
            // runs while a thread is still inferring.
            while (true)
            {
                anyThreadAlive = false;
                lock (_processThreadLocker)
                {
                    for(int i = 0; i < _processThreads.Count;++i)
                    {
                        Thread thread = _processThreads[i];
                        if (thread != null && thread.IsAlive) 
                        {
                            anyThreadAlive = true;
                            break;
                        }
                    }
                }
                if (!anyThreadAlive) break;

                Thread.Sleep(10);
            }

            //Process all left images
            while (_processingDatas.Count > 0)
            {
                // Only this thread still touches the queue at this point, so every dequeue here
                // returns an item.
                _processingDatas.TryDequeue(out var data);

                if (_origDatas.ContainsKey(data.RequestId))
                {
                    TimeSpan time = DateTime.Now.Subtract(data.EnqueueTime);
                    _waitTimes.Enqueue(time);
                    while (_waitTimes.Count > _averageTimeSpanCalcNum) _waitTimes.TryDequeue(out _);

                    // Leftover requests are reported as finished with their original input and
                    // without any result from this task, so callers waiting on an id still get an
                    // event.
                    OnProcessFinish(new KeyValuePair<string, IInputData>(data.RequestId, _origDatas[data.RequestId]));

                    _origDatas.TryRemove(data.RequestId, out _);
                }
            }

            //Dispose all inference nets
            lock (_inferNetLocker)
            {
                // Disposes every per-thread network copy, including set 0 passed to
                // InitializeInferNets, then empties the list.
                for (int i = 0; i < _inferNets.Count; ++i)
                {
                    var nets = _inferNets[i];
                    foreach (string key in nets.Keys)
                    {
                        nets[key].Dispose();
                    }
                }

                _inferNets.Clear();
            }

            // Clears the flag, so threads started by later requests enter their loop rather than
            // exiting at once.
            _disposing = false;
        }

        public virtual TaskDetail GetInfo()
        {
            return _detailInfo;
        }

        #endregion End Public functions



        #region protected functions

        protected void OnProcessFinish(KeyValuePair<string, IInputData> e)
        {
            NotifyProcessFinish?.Invoke(this, e);
        }

        protected void OnLogWrite(LogEventArgs e)
        {
            NotifyLog?.Invoke(this, e);
        }

        /// <summary>
        /// The given set becomes index 0, and one clone is added for each further allowed thread.
        /// With _maxThreadNum 3 there are three sets: the original plus two clones.
        /// </summary>
        protected virtual void InitializeInferNets(Dictionary<string, IInferenceNetwork> nets)
        {
            lock (_inferNetLocker)
            {
                _inferNets.Add(nets);
                if (_maxThreadNum > 1)
                {
                    for (int i = 1; i < _maxThreadNum; ++i)
                    {
                        Dictionary<string, IInferenceNetwork> netsCopy = new();
                        foreach (string name in nets.Keys)
                        {
                            netsCopy.Add(name, nets[name].Clone());
                        }

                        _inferNets.Add(netsCopy);
                    }
                }
            }
        }

        protected virtual void DoProcess(object netIndex)
        {
            // A null argument means there is no network index, so the thread ends without
            // processing anything.
            if (netIndex == null) return;

            while (!_disposing) 
            {
                int threadIndex = (int)netIndex;
                // A thread whose index is at or above the current limit is surplus. It disposes
                // the network set at its index, if there is one, and ends.
                if (threadIndex >= _maxThreadNum)
                {
                    lock (_inferNetLocker)
                    {
                        if (_inferNets.Count > threadIndex)
                        {
                            var nets = _inferNets[threadIndex];
                            foreach (string key in nets.Keys)
                            {
                                nets[key].Dispose();
                            }
                            _inferNets.RemoveAt(threadIndex);
                        }
                    }
                    break;
                }

                if (_processingDatas.Count > 0) 
                {
                    // Another thread may have taken the item between the count check and the
                    // dequeue; in that case the loop just tries again.
                    if (!_processingDatas.TryDequeue(out var data)) continue;
                    // The counter lets Busying stay true while any thread is mid-request, not just
                    // the last one to start.
                    lock (_busyingLocker) { _busyingNum++; _busying = true; }

                    string requestId = data.RequestId;
                    IInputData origData = _origDatas[requestId];

                    DateTime startTime = DateTime.Now;

                    IRawImage image = data.Image;
                    var imageRegion = data.UltrasoundImageRegion;
                    var continuityExtraInfo = data.ContinuityExtraInfo;
                    var measuringScaleExtraInfo = data.MeasuringScaleExtraInfo;
                    Dictionary<string, IDetectedObject[]> recognizedObjects = data.RecognizedObjects;

                    EnumProcessState state = EnumProcessState.Process;
                    Dictionary<double, IDetectedObject[]> historyResults = new();
                    IDetectedObject[] restoreResult = null;
                    // Continuity history is only used for video frames. Still images go straight
                    // to ProcessOneImage with no cache entry.
                    ResultsPerData resultsPerData = continuityExtraInfo != null && continuityExtraInfo.IsVideo ? new() : null;
                    if (continuityExtraInfo != null && continuityExtraInfo.IsVideo)
                    {
                        DataIdInfo dataIdInfo = new(continuityExtraInfo.CaseId, continuityExtraInfo.DataId);
                        if (_resultsPerData.TryGetValue(dataIdInfo, out var history))
                        {
                            // Restoring needs an actual network result stored under the exact same
                            // frame timestamp, and the restore switch must be on.
                            if (history.HasAvailableActualResultForRestore(continuityExtraInfo.FrameTimeStamp, out restoreResult) && _enableRestoreFromHistory)
                            {
                                state = EnumProcessState.RestoreFromHistory;
                            }
                            else
                            {
                                bool hasHistoryResult = history.HasAvailableActualResultsForPredict(_maximumTimeSpanInMillisecondsForPredict, _minimumActualResultsCountForPredict, out historyResults);

                                // Predicting needs three things: the last real network run for
                                // this video happened less than
                                // _minimumProcessIntervalMilliseconds ago in wall-clock time,
                                // enough recent actual results exist, and prediction is enabled.
                                // For example, with the 1000 ms default, a run 400 ms ago and one
                                // stored result, the frame is predicted.
                                if ((DateTime.Now - history.LastActualResultTime).TotalMilliseconds < _minimumProcessIntervalMilliseconds & hasHistoryResult && _enablePredictFromHistory) 
                                {
                                    state = EnumProcessState.Predict;
                                }
                            }

                            resultsPerData = history;
                        }
                        else
                        {
                            // The first frame of a video creates its history entry. It always
                            // takes the Process path, because there is nothing yet to restore or
                            // predict from.
                            _resultsPerData.TryAdd(dataIdInfo, resultsPerData);
                        }
                    }

                    if(_resultKey == "UltrasoundImageRegion")
                    {
                        // The region is computed only once per input. If an earlier task already
                        // supplied one, this task leaves it untouched.
                        if (!origData.ExtendDatas.ContainsKey(_resultKey))
                        {
                            IDetectedObject[] results = Array.Empty<IDetectedObject>();
                            try
                            {
                                if (state == EnumProcessState.RestoreFromHistory)
                                {
                                    results = RestoreFromHistory(restoreResult, ref recognizedObjects);
                                }
                                else if (state == EnumProcessState.Predict)
                                {
                                    results = ContinuityBasedPredict(historyResults, ref recognizedObjects, continuityExtraInfo.FrameTimeStamp);
                                    if (resultsPerData != null)
                                    {
                                        // Predicted results are kept apart from actual ones, so
                                        // later predictions always build on real network output.
                                        resultsPerData.UpdatePredictResult(continuityExtraInfo.FrameTimeStamp, results);
                                    }
                                }
                                else
                                {
                                    results = ProcessOneImage(image, imageRegion, continuityExtraInfo, measuringScaleExtraInfo, ref recognizedObjects, (int)netIndex);
                                    if (resultsPerData != null)
                                    {
                                        resultsPerData.UpdatActualResult(continuityExtraInfo.FrameTimeStamp, results);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                OnLogWrite(new LogEventArgs(EnumLogType.Debug, new string[] { Name + ".DoProcess.Failed", "RequestId = " + requestId }));
                            }
                            
                            // Fallback region built from the image dimensions, used when
                            // processing failed or found nothing.
                            IUltrasoundImageRegion region = new LinearArrayUltrasoundImageRegion(image.Height / 2, image.Height, image.Width / 2, image.Width, image.Width, 0);
                            if(results != null && results.Length > 0)
                            {
                                // Only the first detection is used, and its bounding geometry is
                                // cast to the region interface.
                                region = (IUltrasoundImageRegion)results[0].BoundingBox;
                            }
                            origData.RegistExtendDataKeyAndValueType(_resultKey, typeof(IUltrasoundImageRegion));
                            origData.AddExtendData(_resultKey, region);
                        }
                    }
                    else
                    {
                        // Stays empty if the chosen step throws, so a failed request still
                        // completes and reports, just without new detections.
                        IDetectedObject[] results = Array.Empty<IDetectedObject>();

                        try
                        {
                            if (state == EnumProcessState.RestoreFromHistory)
                            {
                                results = RestoreFromHistory(restoreResult, ref recognizedObjects);
                            }
                            else if (state == EnumProcessState.Predict)
                            {
                                results = ContinuityBasedPredict(historyResults, ref recognizedObjects, continuityExtraInfo.FrameTimeStamp);
                                if (resultsPerData != null)
                                {
                                    resultsPerData.UpdatePredictResult(continuityExtraInfo.FrameTimeStamp, results);
                                }
                            }
                            else
                            {
                                results = ProcessOneImage(image, imageRegion, continuityExtraInfo, measuringScaleExtraInfo, ref recognizedObjects, (int)netIndex);
                                if (resultsPerData != null)
                                {
                                    resultsPerData.UpdatActualResult(continuityExtraInfo.FrameTimeStamp, results);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            OnLogWrite(new LogEventArgs(EnumLogType.Debug, new string[] { Name + ".DoProcess.Failed", "RequestId = " + requestId, ex.Message }));
                        }

                        // With an empty result key, nothing is attached to the input, but timing
                        // and the finish event below still happen.
                        if (_resultKey != string.Empty)
                        {
                            // Another task may already have written detections under the same key,
                            // so the new results are appended after the existing ones instead of
                            // replacing them.
                            if (origData.ExtendDatas.ContainsKey(_resultKey))
                            {
                                IDetectedObject[] objects = (IDetectedObject[])origData.ExtendDatas[_resultKey];
                                List<IDetectedObject> allObjects = new();
                                allObjects.AddRange(objects);
                                allObjects.AddRange(results);
                                origData.AddExtendData(_resultKey, allObjects.ToArray());
                            }
                            else
                            {
                                origData.RegistExtendDataKeyAndValueType(_resultKey, typeof(IDetectedObject[]));
                                origData.AddExtendData(_resultKey, results);
                            }
                        }
                    }              


                    DateTime endTime = DateTime.Now;
                    TimeSpan spanTime = endTime - startTime;
                    TimeSpan waitTime = startTime - data.EnqueueTime;

                    // Timing is recorded before the event is raised, so handlers that read
                    // AverageProcessTime already see this request.
                    _processFinishTime = endTime;
                    _processTimes.Enqueue(spanTime);
                    _waitTimes.Enqueue(waitTime);
                    while (_processTimes.Count > _averageTimeSpanCalcNum) _processTimes.TryDequeue(out _);
                    while (_waitTimes.Count > _averageTimeSpanCalcNum) _waitTimes.TryDequeue(out _);
                    // Busying turns false only when the last active thread finishes.
                    lock (_busyingLocker) { _busying = --_busyingNum > 0; }

                    OnProcessFinish(new KeyValuePair<string, IInputData>(requestId, origData));

                    // Removed after the event, so WaitingNum still counts the request while
                    // handlers run.
                    _origDatas.TryRemove(requestId, out _);

                    //Clean expired result per data cache
                    foreach(var key in _resultsPerData.Keys)
                    {
                        // A video whose history has not been updated for longer than
                        // _maximumTimeSpanInMillisecondsForPredict is dropped. Its next frame then
                        // starts a fresh history and is processed.
                        if(_resultsPerData.TryGetValue(key, out var perData) && (DateTime.Now - perData.LastUpdateTime).TotalMilliseconds > _maximumTimeSpanInMillisecondsForPredict)
                        {
                            _resultsPerData.TryRemove(key, out _);
                        }
                    }
                }
                else 
                {
                    // Reset comes first and the queue count is checked again afterwards. An item
                    // enqueued between the emptiness check and the Reset is then caught by the
                    // recount, and one enqueued after it sets the event again, so WaitOne does not
                    // sleep while work is waiting.
                    _threadAwakeEvent.Reset();
                    if (_processingDatas.Count == 0 && !_disposing) _threadAwakeEvent.WaitOne();
                }
            }
        }


        /// <summary>
        /// index selects the network set for the calling thread, so the networks used here must be
        /// taken from _inferNets at that index.
        /// </summary>
        protected abstract IDetectedObject[] ProcessOneImage(IRawImage image, IUltrasoundImageRegion imageRegion, IImageContinuityExtraInfo continuityExtraInfo, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo, ref Dictionary<string, IDetectedObject[]> recognizedObjects, int index = 0);

        /// <summary>
        /// Splits the history into per-object tracks, asks for one prediction per track and drops
        /// tracks whose prediction is null. A null track list gives an empty result.
        /// </summary>
        protected virtual IDetectedObject[] ContinuityBasedPredict(Dictionary<double, IDetectedObject[]> detectedObjects, ref Dictionary<string, IDetectedObject[]> recognizedObjects, double timeStamp)
        {
            List<IDetectedObject> objects = new();

            List<Dictionary<double, IDetectedObject>> trackResults = TrackObjectsFromHistoryResults(detectedObjects);
            if (trackResults != null)
            {
                int trackCount = trackResults.Count;
                for (int i = 0; i < trackCount; ++i)
                {
                    IDetectedObject result = PredictWithTrackResult(trackResults[i], timeStamp);

                    if (result != null) 
                    { 
                        objects.Add(result); 
                    }
                }
            }
            
            return objects.ToArray();
        }

        protected abstract List<Dictionary<double, IDetectedObject>> TrackObjectsFromHistoryResults(Dictionary<double, IDetectedObject[]> detectedObjects);
        protected abstract IDetectedObject PredictWithTrackResult(Dictionary<double, IDetectedObject> trackResult, double timeStamp);

        /// <summary>
        /// Returns clones of the cached objects, so the arrays handed out are not the ones stored
        /// in the history. A null cache entry gives an empty array.
        /// </summary>
        protected virtual IDetectedObject[] RestoreFromHistory(IDetectedObject[] historyResult, ref Dictionary<string, IDetectedObject[]> recognizedObjects)
        {
            if(historyResult == null)
            {
                return Array.Empty<IDetectedObject>();
            }

            int count = historyResult.Length;

            IDetectedObject[] restoredResult = new IDetectedObject[count];
            for(int i = 0; i < count; ++i) 
            {
                restoredResult[i] = historyResult[i].Clone();
            }

            return restoredResult;
        }


        /// <summary>
        /// Links objects across frames, newest first. Each object in the newest frame seeds one
        /// track, and then each older frame contributes the unused same-label object with the
        /// highest bounding-box IoU, if it reaches the threshold.
        /// </summary>
        protected virtual List<Dictionary<double, IDetectedObject>> TrackLabelUniqueObjectsFromHistoryResults(Dictionary<double, IDetectedObject[]> detectedObjects, float iou = 0f)
        {
            List<Dictionary<double, IDetectedObject>> trackResults = new();
            List<double> timeStamps = detectedObjects.Keys.ToList();
            int frameCount = timeStamps.Count;
            if (frameCount <= 0) return trackResults;
            // Sorting then reversing puts the newest timestamp at index 0. That frame seeds the
            // tracks, and the older frames are searched in order of increasing age.
            timeStamps.Sort();
            timeStamps.Reverse();

            IDetectedObject[] object0 = detectedObjects[timeStamps[0]];
            if (object0 == null) return trackResults;

            int objectCount = object0.Length;
            Dictionary<double, List<IDetectedObject>> usedObjectsInOtherFrames = new();
            for (int i = 0; i < objectCount; ++i)
            {
                IDetectedObject currentObject = object0[i];
                // Objects without a contour cannot be compared by IoU, so they start no track.
                if (currentObject.BoundingBox == null || currentObject.BoundingBox.Contour == null)
                {
                    continue;
                }

                Dictionary<double, IDetectedObject> trackResult = new();
                trackResult.Add(timeStamps[0], currentObject);

                for (int j = 1; j < frameCount; ++j)
                {
                    double sampleTimeStamp = timeStamps[j];

                    List<IDetectedObject> tracedObjectsSameLabel = Array.FindAll(detectedObjects[sampleTimeStamp], (IDetectedObject a) => { return a.Label.Name == currentObject.Label.Name && a.Label.GroupName == currentObject.Label.GroupName; }).ToList();

                    // Objects already claimed by an earlier track in this frame are removed from
                    // the candidates, so no object ends up in two tracks.
                    if (usedObjectsInOtherFrames.ContainsKey(sampleTimeStamp))
                    {
                        foreach (IDetectedObject usedObject in usedObjectsInOtherFrames[sampleTimeStamp])
                        {
                            if (tracedObjectsSameLabel.Contains(usedObject))
                            {
                                tracedObjectsSameLabel.Remove(usedObject);
                            }
                        }
                    }


                    if (tracedObjectsSameLabel?.Count > 0)
                    {
                        int candidateCount = tracedObjectsSameLabel.Count;

                        Rect rect0 = currentObject.BoundingBox.Contour.BoundingBox();
                        // Starting below any real IoU means that, when every candidate lacks a
                        // contour, maxIou stays at that start value, which is below the default
                        // threshold of 0, so nothing is matched.
                        float maxIou = float.MinValue;
                        int maxIndex = 0;
                        for (int k = 0; k < candidateCount; ++k)
                        {
                            if (tracedObjectsSameLabel[k].BoundingBox == null || tracedObjectsSameLabel[k].BoundingBox.Contour == null)
                            {
                                continue;
                            }
                            Rect rect1 = tracedObjectsSameLabel[k].BoundingBox.Contour.BoundingBox();
                            float currentIou = Rect.CalcIOU(rect0, rect1);
                            if (currentIou > maxIou)
                            {
                                maxIou = currentIou;
                                maxIndex = k;
                            }
                        }

                        // For example, with iou 0.3 and candidates scoring 0.1 and 0.5, the 0.5
                        // candidate is added. Later frames are then compared against it rather
                        // than against the seed, so the track follows the object as it drifts.
                        if (maxIou >= iou)
                        {
                            trackResult.Add(sampleTimeStamp, tracedObjectsSameLabel[maxIndex]);
                            currentObject = tracedObjectsSameLabel[maxIndex];
                            if (!usedObjectsInOtherFrames.ContainsKey(sampleTimeStamp))
                            {
                                usedObjectsInOtherFrames.Add(sampleTimeStamp, new List<IDetectedObject>());
                            }

                            usedObjectsInOtherFrames[sampleTimeStamp].Add(currentObject);
                        }
                    }
                }
                // A track is kept even if no older frame matched; it then holds only the
                // newest-frame object.
                trackResults.Add(trackResult);

            }

            return trackResults;
        }

        /// <summary>
        /// Builds one single-entry track per object of the newest frame and ignores older frames,
        /// treating objects as staying where they were last seen.
        /// </summary>
        protected virtual List<Dictionary<double, IDetectedObject>> TrackUnmovableObjectsFromHistoryResults(Dictionary<double, IDetectedObject[]> detectedObjects)
        {
            List<Dictionary<double, IDetectedObject>> trackResults = new();
            List<double> timeStamps = detectedObjects.Keys.ToList();
            if (timeStamps.Count <= 0) return trackResults;
            timeStamps.Sort();
            timeStamps.Reverse();

            IDetectedObject[] object0 = detectedObjects[timeStamps[0]];
            if (object0 == null) return trackResults;

            int objectCount = object0.Length;
            for (int i = 0; i < objectCount; ++i)
            {
                Dictionary<double, IDetectedObject> trackResult = new();
                trackResult.Add(timeStamps[0], object0[i]);
                trackResults.Add(trackResult);
            }

            return trackResults;
        }

        /// <summary>
        /// Returns a clone of the track's newest object; the requested timestamp does not change
        /// the result.
        /// </summary>
        protected virtual IDetectedObject PredictPeriodicMoveObjectsWithTrackResults(Dictionary<double, IDetectedObject> trackResult, double timeStamp)
        {
            List<double> timeStamps = trackResult.Keys.ToList();
            if (timeStamps.Count <= 0) return null;
            timeStamps.Sort();
            timeStamps.Reverse();

            IDetectedObject detectedObject = trackResult[timeStamps[0]];
            if(detectedObject == null) return null;

            return detectedObject.Clone();
        }

        /// <summary>
        /// Like the periodic variant, this returns a clone of the newest tracked object regardless
        /// of timeStamp.
        /// </summary>
        protected virtual IDetectedObject PredictRandomMoveObjectsWithTrakResults(Dictionary<double, IDetectedObject> trackResult, double timeStamp)
        {
            List<double> timeStamps = trackResult.Keys.ToList();
            if (timeStamps.Count <= 0) return null;
            timeStamps.Sort();
            timeStamps.Reverse();

            IDetectedObject detectedObject = trackResult[timeStamps[0]];
            if (detectedObject == null) return null;

            detectedObject.Clone();
            return detectedObject.Clone();
        }

        /// <summary>
        /// Returns a clone of the newest object in the track, for objects expected to stay put.
        /// </summary>
        protected virtual IDetectedObject PredictUnmoveableObjectsFromHistoryResults(Dictionary<double, IDetectedObject> trackResult, double timeStamp)
        {
            List<double> timeStamps = trackResult.Keys.ToList();
            if (timeStamps.Count <= 0) return null;
            timeStamps.Sort();
            timeStamps.Reverse();

            IDetectedObject detectedObject = trackResult[timeStamps[0]];
            if (detectedObject == null) return null;

            return detectedObject.Clone();
        }

        /// <summary>
        /// Maps a contour from one bounding box onto another by scaling each point's offset from
        /// the old box's top-left corner. Returns null if any input is missing or either box has
        /// zero area, which also prevents division by zero.
        /// </summary>
        protected IContour TransformContourAccordingToBoundBox(IContour contourBef, IGeometry boundBoxBef, IGeometry boundBoxAft)
        {
            if (contourBef != null && contourBef.Contours?.Length > 0 && boundBoxBef != null && boundBoxBef.Contour?.BoundingBox().Area > 0 && boundBoxAft != null && boundBoxAft.Contour?.BoundingBox().Area > 0)
            {
                var area0 = boundBoxBef.Contour.BoundingBox();
                var area1 = boundBoxAft.Contour.BoundingBox();

                double widthCoeff = area1.Width / (double)area0.Width;
                double heightCoeff = area1.Height / (double)area0.Height;

                var contourAft = contourBef.Clone();
                for(int i = 0; i < contourAft.Contours.Length; ++i)
                {
                    Point2D[] points = contourAft.Contours[i].Points;
                    for(int j = 0; j < points.Length;++j)
                    {
                        // For example, with old box left 10 and width 20 and new box left 50 and
                        // width 40, the factor is 2, so X = 15 becomes (15 - 10) * 2 + 50 = 60.
                        // The result is truncated to int.
                        points[j].X = (int)((points[j].X - area0.Left) * widthCoeff + area1.Left);
                        points[j].Y = (int)((points[j].Y - area0.Top) * heightCoeff + area1.Top);
                    }

                    // resample
                    points = ContourHelper.ContourResample(points);
                    // After scaling, point spacing changes with the size ratio, so each contour is
                    // resampled through ContourHelper before being stored back.
                    contourAft.Contours[i] = new ContourPoints(points);
                }   
                
                return contourAft;
            }

            return null;
        }
        #endregion End protected functions


        #region Private or protected members

        /// <summary>
        /// Limit on worker threads and on the number of network sets; thread index i uses network
        /// set i.
        /// </summary>
        protected int _maxThreadNum = 1;

        protected volatile bool _busying = false;

        /// <summary>
        /// Number of threads currently inside a request. Guarded by _busyingLocker together with
        /// _busying.
        /// </summary>
        protected int _busyingNum = 0;

        protected readonly object _busyingLocker = new object();

        /// <summary>
        /// Checked on every iteration of the worker loop; Dispose sets it to stop the threads.
        /// </summary>
        protected volatile bool _disposing = false;

        /// <summary>
        /// Wall-clock gap after a real network run during which frames of the same video may be
        /// predicted instead of processed.
        /// </summary>
        protected int _minimumProcessIntervalMilliseconds = 1000;

        protected int _minimumActualResultsCountForPredict = 1;

        /// <summary>
        /// Used twice: as a window over frame timestamps, scaled by 0.001, and as a wall-clock
        /// expiry for idle video histories.
        /// </summary>
        protected int _maximumTimeSpanInMillisecondsForPredict = 30000;

        protected bool _enablePredictFromHistory = false;

        protected bool _enableRestoreFromHistory = false;

        protected readonly object _processThreadLocker = new object();

        protected List<Thread> _processThreads = new();

        protected readonly object _inferNetLocker = new object();

        /// <summary>
        /// One dictionary of named networks per thread index. Guarded by _inferNetLocker because
        /// the property setter and exiting threads change it concurrently.
        /// </summary>
        protected List<Dictionary<string, IInferenceNetwork>> _inferNets = new();

        /// <summary>
        /// Starts signalled so the first thread runs without waiting; worker threads reset it when
        /// the queue is empty.
        /// </summary>
        protected readonly ManualResetEvent _threadAwakeEvent = new ManualResetEvent(true);

        protected ConcurrentQueue<TimeSpan> _waitTimes = new();

        protected ConcurrentQueue<TimeSpan> _processTimes = new();

        protected DateTime _processFinishTime = DateTime.Now;

        protected int _averageTimeSpanCalcNum = 10;

        protected ILabelGroup _labelGroup;

        protected TaskDetail _detailInfo;

        /// <summary>
        /// Request id to the caller's input object. Results are written into this object, and it is
        /// the object returned through NotifyProcessFinish.
        /// </summary>
        protected ConcurrentDictionary<string, IInputData> _origDatas = new();

        protected ConcurrentQueue<ITaskInput> _processingDatas = new();

        /// <summary>
        /// Per-video result history, shared by all worker threads.
        /// </summary>
        protected ConcurrentDictionary<DataIdInfo, ResultsPerData> _resultsPerData = new();

        protected string _resultKey;
        /// <summary>
        /// Result key of an upstream task, mapped to label group names and then to the label names
        /// accepted from that task.
        /// </summary>
        protected Dictionary<string, Dictionary<string, List<string>>> _preResultKeyAndLabelNames = new();

        /// <summary>
        /// Dictionary key for one video. As a struct with no custom equality, two keys match when
        /// both their case id and data id are equal.
        /// </summary>
        protected struct DataIdInfo
        {
            private string _caseId;
            private string _dataId;

            public string CaseId => _caseId;
            public string DataId => _dataId;
            public DataIdInfo(string caseId, string dataId)
            {
                _caseId = caseId;
                _dataId = dataId;
            }
        }

        /// <summary>
        /// Frame-timestamped history for one video: actual network results, used for restore and
        /// prediction, and predicted results, kept separately.
        /// </summary>
        protected class ResultsPerData
        {
            private volatile ConcurrentDictionary<double, IDetectedObject[]> _actualResults;

            private ConcurrentDictionary<double, IDetectedObject[]> _predictResults;

            private DateTime _lastUpdateTime;

            private DateTime _lastActualResultTime;

            private double _lastActualResultTimeStamp;

            public DateTime LastUpdateTime => _lastUpdateTime;

            public DateTime LastActualResultTime => _lastActualResultTime;
            public ResultsPerData()
            {
                _actualResults = new();
                _predictResults = new();
                _lastUpdateTime = DateTime.Now;
                _lastActualResultTime = DateTime.Now;
                _lastActualResultTimeStamp = 0;
            }

            public void UpdatActualResult(double timeStamp, IDetectedObject[] detectedObjects)
            {
                _lastUpdateTime = DateTime.Now;
                _lastActualResultTime = DateTime.Now;
                _lastActualResultTimeStamp = timeStamp;
                // TryAdd keeps the first result stored for a timestamp, so a repeated frame
                // timestamp does not overwrite it.
                _actualResults.TryAdd(timeStamp, detectedObjects);
            }

            public void UpdatePredictResult(double timeStamp, IDetectedObject[] predictedObjects)
            {
                _lastUpdateTime = DateTime.Now;
                _predictResults.TryAdd(timeStamp, predictedObjects);
            }

            /// <summary>
            /// Collects the actual results whose timestamps lie within maximumTimeSpan × 0.001
            /// before the newest actual timestamp, and removes older ones from both dictionaries.
            /// For example, with 30000 the window is 30: given a newest timestamp of 100, entries
            /// at 75 and 100 are returned and an entry at 60 is deleted.
            /// </summary>
            public bool HasAvailableActualResultsForPredict(int maximumTimeSpan, int minimumActualResultsCountForPredict, out Dictionary<double, IDetectedObject[]> results)
            {
                results = new();

                foreach(double timeStamp in _actualResults.Keys)
                {
                    double timeSpan = _lastActualResultTimeStamp - timeStamp;
                    // Entries newer than the last actual timestamp have a negative span, so they
                    // are neither returned nor removed.
                    if(timeSpan >= 0 && timeSpan <= maximumTimeSpan * 0.001 && _actualResults.TryGetValue(timeStamp, out var actualResult))
                    {
                        results.Add(timeStamp, actualResult);
                    }
                    else if (timeSpan > maximumTimeSpan * 0.001)
                    {
                        _actualResults.TryRemove(timeStamp, out _);
                    }
                }

                foreach (double timeStamp in _predictResults.Keys)
                {
                    if (_lastActualResultTimeStamp - timeStamp > maximumTimeSpan * 0.001)
                    {
                        _predictResults.TryRemove(timeStamp, out _);
                    }
                }

                // True only if the window holds at least the required number of actual results.
                if (results.Count >= minimumActualResultsCountForPredict) return true;

                return false;
            }

            /// <summary>
            /// Needs an exact timestamp match among actual results. Predicted results are never
            /// restored.
            /// </summary>
            public bool HasAvailableActualResultForRestore(double timeStamp, out IDetectedObject[] result)
            {
                if (_actualResults.TryGetValue(timeStamp, out result))
                {
                    return true;
                }

                result = null;
                return false;
            }
        }

        /// <summary>
        /// Which step DoProcess uses for a request: run the network, predict from tracked history,
        /// or reuse a stored actual result.
        /// </summary>
        protected enum EnumProcessState
        {
            Process = 0,

            Predict = 1,

            RestoreFromHistory = 2
        }

        #endregion End Private or protected members
    }
}
