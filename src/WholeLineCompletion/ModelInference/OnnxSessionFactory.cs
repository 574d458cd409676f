namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Microsoft.ML.OnnxRuntime;

    /// <summary>
    /// A factory class that constructs inference sessions on CPU or GPU.
    /// </summary>
    public sealed class OnnxSessionFactory
    {
        /// <summary>
        /// Inference Session can be constructed on CPU or GPU, if the corresponding package ("Microsoft.ML.OnnxRuntime")
        /// or ("Microsoft.ML.OnnxRuntime.GPU") is installed.
        /// </summary>
        public enum ProcessorType
        {
            CPU = 0,
            GPU = 1,
        }

        /// <summary>
        /// Factory method to construct the inference session.
        /// </summary>
        /// <param name="modelFilePath">Path to the .onnx model file.</param>
        /// <param name="type">The processor architectures that the inference session will run on.</param>
        public static InferenceSession BuildInferenceSession(string modelFilePath, ProcessorType type)
        {
            SessionOptions option;
            // The GPU choice needs the CUDA build of ONNX Runtime present at run time; otherwise
            // creating the options throws.
            if (type == ProcessorType.GPU)
            {
                option = SessionOptions.MakeSessionOptionWithCudaProvider();
            }
            else
            {
                option = new SessionOptions();
            }

            option.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
            // Level 3 logs errors and more severe messages only.
            option.LogVerbosityLevel = 3;

            // Try to fix CPU bursting issue add this flag
            option.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");

            // The session keeps its own copy of the options, so they are released once it is built.
            using (option)
            {
                return new InferenceSession(modelFilePath, option);
            }
        }
    }
}
