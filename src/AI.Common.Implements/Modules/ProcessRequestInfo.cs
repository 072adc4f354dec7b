/*
 * Tracks one process made up of several task requests, each keyed by a taskRequestId. Three
 * concurrent dictionaries share those keys and hold the async flag, the input data id and the
 * result of each request. AddNewTaskRequestId must register an id before UpdateProcessResult,
 * GetProcessResult, GetDataId or IsAsync will accept it; those methods throw ArgumentException for
 * unknown ids. ProcessFinished reports whether every registered request has a successful result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// for save infomation about one request of the number of the module provides
    /// </summary>
    internal class ProcessRequestInfo
    {
        #region properties
        public string ProcessId => _processId;
       
        /// <summary>
        /// Returns the dictionary passed to the constructor itself, so changes made through either
        /// reference are shared.
        /// </summary>
        public Dictionary<string, object> ExtraInfo => _extraInfo;

        public DateTime StartTime => _startTime;

        public DateTime LastUpdateTime => _lastUpdateTime;

        /// <summary>
        /// Builds a new list of the registered ids on each call; changing the list does not affect
        /// the tracked requests.
        /// </summary>
        public List<string> InputInferRequests => _inputInferRequests.Keys.ToList();

        #endregion
        
        #region Function

        public ProcessRequestInfo(string processId, Dictionary<string, object> extraInfo)
        {
            _processId = processId;
            _extraInfo = extraInfo;
            _startTime = DateTime.Now;
            _lastUpdateTime = DateTime.Now;
            _inputInferRequests = new ConcurrentDictionary<string, bool>();
            _results = new ConcurrentDictionary<string, ResultDataInfo>();
            _inputDataIds = new ConcurrentDictionary<string, string>();
        }

        /// <summary>
        /// A duplicate id throws. The result slot starts as null, which ProcessFinished counts as
        /// not finished.
        /// </summary>
        public void AddNewTaskRequestId(string taskRequestId, string dataId, bool async)
        { 
            if(_inputInferRequests.ContainsKey(taskRequestId))
            {
                throw new ArgumentException("Repeated taskRequestId.");
            }

            _inputInferRequests.TryAdd(taskRequestId, async);
            _results.TryAdd(taskRequestId, null);
            _inputDataIds.TryAdd(taskRequestId, dataId);
        }

        /// <summary>
        /// Overwrites any earlier result for the id, so a failed request can later be reported as
        /// successful. Only this method moves LastUpdateTime forward.
        /// </summary>
        public void UpdateProcessResult(string taskRequestId, bool succeed, IDetectedObject[] processResult)
        {
            if (!_results.ContainsKey(taskRequestId))
            {
                throw new ArgumentException("Unexpected taskRequestId.");
            }
            
            _results[taskRequestId] = new ResultDataInfo(succeed, processResult);
            _lastUpdateTime = DateTime.Now;
        }

        public IDetectedObject[] GetProcessResult(string taskRequestId)
        {
            if (!_results.ContainsKey(taskRequestId))
            {
                throw new ArgumentException("Unexpected taskRequestId.");
            }

            // Returns null both while no result has arrived and when the stored result array is
            // itself null.
            return _results[taskRequestId]?.Results;
        }
        
        public string GetDataId(string taskRequestId)
        {
            if (!_inputDataIds.ContainsKey(taskRequestId))
            {
                throw new ArgumentException("Unexpected taskRequestId.");
            }

            return _inputDataIds[taskRequestId];
        }

        public bool IsAsync(string taskRequestId)
        {
            if (!_inputInferRequests.ContainsKey(taskRequestId))
            {
                throw new ArgumentException("Unexpected taskRequestId.");
            }

            return _inputInferRequests[taskRequestId];
        }

        /// <summary>
        /// Any missing or failed result makes this false. With no registered requests the loop does
        /// not run, and it returns true.
        /// </summary>
        public bool ProcessFinished()
        {
            foreach(var r in _results.Values)
            {
                if (r == null || r.Succeed == false)
                {
                    return false;
                }
            }

            return true;
        }

        #endregion
        
        #region Field
        private string _processId;
        private Dictionary<string, object> _extraInfo;
        private DateTime _startTime;
        private DateTime _lastUpdateTime;
        private ConcurrentDictionary<string, bool> _inputInferRequests; // key:taskRequestId， value：async or not
        private ConcurrentDictionary<string, ResultDataInfo> _results; // key:taskRequestId， value：result or null
        private ConcurrentDictionary<string, string> _inputDataIds;  // key:taskRequestId， value：dataId
        #endregion
    }

    /// <summary>
    /// for save infomation about one taskRequest of one module provide number request
    /// </summary>
    internal class ResultDataInfo
    {
        #region properties

        public bool Succeed => _succeed;

        public IDetectedObject[] Results => _results;

        #endregion
        #region Function

        /// <summary>
        /// Holds the flag and the array as given and has no setters, so ProcessRequestInfo replaces
        /// the whole object on each update.
        /// </summary>
        public ResultDataInfo(bool succeed, IDetectedObject[] results)
        {
            _succeed = succeed;
            _results = results;
        }

        #endregion
        #region Field
        private bool _succeed;
        private IDetectedObject[] _results;
        #endregion
    }
}
