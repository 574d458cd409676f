namespace Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context
{
    /// <summary>
    /// Counter names for the performance counters
    /// </summary>
    public class CounterNames
    {
        /// <summary>
        /// Number of times main model is being asked to return result.
        /// </summary>
        public const string total_instancecalls_persecond_name = "TotalInstanceCallsPerSec";

        /// <summary>
        /// Overall QPS.
        /// </summary>
        public const string overall_qps_name = "OverallQPS";

        /// <summary>
        /// Batch size for each call to model inference.
        /// </summary>
        public const string batch_size_name = "BatchSize";

        /// <summary>
        /// End to end latency which calculated as request end time minus request start time.
        /// </summary>
        public const string e2e_latency_name = "E2ELatency";

        /// <summary>
        /// Onnx model inference latency. 
        /// </summary>
        public const string onnx_latency_name = "OnnxLatency";

        /// <summary>
        /// request preprocessing latency.
        /// </summary>
        public const string preprocess_latency_name = "PreprocessLatency";

        /// <summary>
        /// request postprocessing latency.
        /// </summary>
        public const string postprocess_latency_name = "PostprocessLatency";

        /// <summary>
        /// Counts errors related to onnx model.
        /// </summary>
        public const string model_error_name = "ModelError";

        /// <summary>
        /// Counts invalid input, such as input is out of range with respect to vocab size, empty contexts etc.
        /// </summary>
        public const string invalid_input_name = "InvalidInput";

        /// <summary>
        /// Counts non-empty but binary input.
        /// </summary>
        public const string binary_input_name = "BinaryInput";
    }
}
