namespace Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion
{
    /// <summary>
    /// Code generation config.
    /// </summary>
    public class CodeGenerationConfig
    {
        /// <summary>
        /// Gets or sets outputSeqLength.
        /// </summary>
        public int OutputSeqLength { get; set; }

        /// <summary>
        /// Gets or sets EOD token id.
        /// </summary>
        public int EodToken { get; set; }

        /// <summary>
        /// Gets or sets beam size.
        /// </summary>
        public int BeamSize { get; set; }

        /// <summary>
        /// Gets or sets max sequence length.
        /// </summary>
        public int MaxSequenceLength { get; set; }

        /// <summary>
        /// Gets or sets max extended context sequence length.
        /// </summary>
        public int MaxExtendedContextSequenceLength { get; set; }

        /// <summary>
        /// Gets or sets number of results to return.
        /// </summary>
        public int NumberOfResults { get; set; }
    }
}
