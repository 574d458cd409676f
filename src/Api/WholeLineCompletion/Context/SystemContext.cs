using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context
{
    /// <summary>
    /// This service generates system context. 
    /// </summary>
    public class SystemContext
    {
        /// <summary>
        /// Gets a collection of counters (aka operations) which contain info 
        /// which should be reported to the service's telemetry store
        /// </summary>
        [JsonProperty]
        public IList<Counter> Counters { get;  protected set; }

        /// <summary>
        /// Gets a collection of additional fields in telemetry packet
        /// </summary>
        [JsonProperty]
        public IDictionary<string, object> AdditionalFields { get;  protected set; }
    }
}
