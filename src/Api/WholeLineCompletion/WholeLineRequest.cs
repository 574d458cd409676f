/*
 * Holds the input of a whole-line completion request: context strings, extended context strings,
 * and string maps for debug settings and counter dimensions.
 */
using System.Collections.Generic;

namespace Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion
{
    public class WholeLineRequest
    {
        public List<string> Contexts { get; set; }

        public List<string> ExtendedContexts { get; set; }

        public Dictionary<string, string> DebugConfig { get; set; }

        public Dictionary<string, string> CounterDimensions { get; set; }
    }
}
