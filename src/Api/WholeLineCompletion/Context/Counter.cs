using System.Collections;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context
{
    using Newtonsoft.Json;

    /// <summary>
    /// A single counter (stat) which should be included in telemetry reported to 
    /// the service IntelliCode Suite Repository
    /// </summary>
    public class Counter
    {
        /// <summary>
        ///  Gets the counter name.  Naming convention is MethodOperation, 
        ///  where method is API method name and operation is the timed operation 
        ///  e.g., GetRecommendations.E2ELatency is Reserved for what is provided in the Mixa doc
        /// </summary>
        [JsonProperty]
        public string CounterName { get;  protected set; } 

        /// <summary>
        /// Gets type of operation needed to find the info for this counter
        /// </summary>
        [JsonProperty]
        public CounterFlag Flag { get;  protected set; } 

        /// <summary>
        /// Gets key, value pairs that apply to this counter.  These should be stable, not per-request
        /// </summary>
        [JsonProperty]
        public IDictionary<string, string> Settings { get;  protected set; }

        /// <summary>
        /// Gets key, value pairs for per-request info
        /// to be reported along with the counter.  
        /// </summary>
        [JsonProperty]
        public IList<KeyValuePair<string, string>> Dimensions { get;  protected set; }

        /// <summary>
        /// Gets the discrete counter value.
        /// </summary>
        [JsonProperty]
        public long Value { get;  protected set; }
    }
}
