using System;
using AI.Common.Interface;
using AI.Common.Interface.Calculator;
using AI.Common.Interface.InferenceNetwork;

namespace AI.Common.Implements
{
    /// <summary>
    /// Process input instance
    /// </summary>
    public class TaskContainerInput
    {

        #region fields and properties

        /// <summary>
        /// These are assigned only in the constructor and exposed read-only, so a queued request
        /// keeps its id, time and data reference. The IInputData object is referenced, not copied.
        /// </summary>
        private string _requestId; // Request Id
        private DateTime _enqueueTime; // Enqueue time
        private IInputData _inputData; // Input data

        /// <summary>
        /// Process request Id
        /// </summary>
        public string RequestId {
            get => _requestId;
        }

        /// <summary>
        /// Request enqueue time
        /// </summary>
        public DateTime EnqueueTime {
            get => _enqueueTime;
        }

        /// <summary>
        /// The input data of the process
        /// </summary>
        public IInputData InputData {
            get => _inputData;
        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="enqueueTime">Enqueue time</param>
        /// <param name="requestId">Process request Id</param>
        /// <param name="inputData">Process input data</param>
        public TaskContainerInput(DateTime enqueueTime, string requestId, IInputData inputData)
        {

            // Arguments are stored as given, with no null check and the DateTime Kind left
            // unchanged. Callers should pass one consistent Kind.
            _enqueueTime = enqueueTime;
            _requestId = requestId;
            _inputData = inputData;

        }

    }
}
