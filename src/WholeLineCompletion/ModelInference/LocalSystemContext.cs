/*
 * A SystemContext whose Counters list is the one handed to its CounterFactory, so every counter
 * the factory creates shows up in Counters.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    public class LocalSystemContext : SystemContext
    {
        public LocalSystemContext() :
            base()
        {
            Counters = new List<Counter>();
            CounterFactory = new LocalCounterFactory(Counters);
            AdditionalFields = new ConcurrentDictionary<string, object>();
        }

        public LocalCounterFactory CounterFactory { get; }
    }
}
