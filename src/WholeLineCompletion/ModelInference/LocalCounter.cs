/*
 * A Counter whose Value starts at 0 and changes in place: Increment adds a step and Set overwrites
 * it.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context;
    using System.Collections.Generic;

    public class LocalCounter : Counter
    {
        public LocalCounter(string counterName, CounterFlag flag, Dictionary<string, string> settings, List<KeyValuePair<string, string>> dimensions)
        {
            CounterName = counterName;
            Flag = flag;
            Settings = settings;
            Dimensions = dimensions;

            Value = 0;
        }

        public void Increment(long step = 1)
        {
            // The lock makes the read and write of one Increment a unit against other Increment
            // calls; Set itself takes no lock.
            lock (this)
            {
                Set(Value + step);
            }
        }

        public void Set(long value)
        {
            Value = value;
        }
    }
}
