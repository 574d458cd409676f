using System.Collections.Generic;

namespace Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion
{
    /// <summary>
    /// We are predicting tokens not chars. we can't identify ngrams as they can overlap between symbols(words)
    /// Each sequence is a sequence of tokens.
    /// </summary>
    public class WholeLineResponse
    {
        public int ContextTokensLength { get; set; }

        /// <summary>
        /// Innermost arrays hold token strings, not characters, so joining them need not fall on
        /// word boundaries.
        /// </summary>
        public List<List<string[]>> Generations { get; set; } // [num_return_seq, num_beams]

        /// <summary>
        /// Nested the same way as Generations, with float arrays instead of token arrays.
        /// </summary>
        public List<List<float[]>> LogProbs { get; set; } // Log Probability

        public Dictionary<string, string> DebugInfo { get; set; }
    }
}
