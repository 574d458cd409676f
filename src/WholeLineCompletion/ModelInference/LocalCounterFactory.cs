/*
 * Builds LocalCounters and appends each to the list given at construction, which
 * LocalSystemContext also exposes as its Counters.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context;
    using System.Collections.Generic;

    public class LocalCounterFactory
    {
        public LocalCounterFactory(IList<Counter> destination)
        {
            this.Counters = destination;
        }

        public IList<Counter> Counters { get; }

        public LocalCounter GetOrCreateCounter(
            string counterName, CounterFlag flag)
        {
            // Defaults to empty settings and no dimensions.
            return GetOrCreateCounter(counterName, flag, new Dictionary<string, string>(), new List<KeyValuePair<string, string>>());
        }

        public LocalCounter GetOrCreateCounter(string counterName,
            CounterFlag flag,
            Dictionary<string, string> settings,
            List<KeyValuePair<string, string>> dimensions)
        {
            // No lookup is made: each call creates and appends a new counter, even for a name
            // already in the list.
            LocalCounter counter = new LocalCounter(counterName, flag, settings, dimensions);
            Counters.Add(counter);

            return counter;
        }
    }
}
