/*
 * Groups the ten LocalCounter metrics of model inference: request rates, batch size, error and
 * input-rejection rates, and four latency timings. CreateDefaultCounters builds the set without
 * dimensions. CreateCustomizedCounters builds a second set with the given dimensions, reusing the
 * default set's factory and percentile settings. Every counter comes from
 * LocalCounterFactory.GetOrCreateCounter, which creates a new counter and appends it to the
 * factory's shared list on each call, so each set built adds ten entries there. Latency values
 * reach their counters through SetLatencyCounterWithMultiplyByThousand.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context;
    using System.Collections.Generic;

    public class Counters
    {
        public LocalCounter totalInstanceCallsPerSecCounter;
        public LocalCounter overallQPSCounter;
        public LocalCounter inputBatchSizeCounter;
        public LocalCounter e2eLatencyCounter;
        public LocalCounter onnxLatencyCounter;
        public LocalCounter preprocessLatencyCounter;
        public LocalCounter postprocessLatencyCounter;
        public LocalCounter modelErrorCounter;
        public LocalCounter invalidInputCounter;
        public LocalCounter binaryInputCounter;
        /// <summary>
        /// Kept so CreateCustomizedCounters can create its counters in the same list as the default
        /// set.
        /// </summary>
        private LocalCounterFactory counterFactory;
        /// <summary>
        /// Settings given only to the four latency counters; the rate and batch-size counters get
        /// empty settings.
        /// </summary>
        private Dictionary<string, string> percentileCounterSettings;

        /// <summary>
        /// Only stores the factory and settings; the counter fields are filled by the object
        /// initializers of the two factory methods.
        /// </summary>
        private Counters(LocalCounterFactory counterFactory, Dictionary<string, string> percentileCounterSettings)
        {
            this.counterFactory = counterFactory;
            this.percentileCounterSettings = percentileCounterSettings;
        }

        public static Counters CreateDefaultCounters(LocalCounterFactory counterFactory, Dictionary<string, string> percentileCounterSettings = null)
        {
            // A null argument becomes an empty dictionary, so the percentile counters always
            // receive a non-null settings object.
            percentileCounterSettings = percentileCounterSettings ?? new Dictionary<string, string>();
            // Six counters use the short overload, which gives them empty settings and no
            // dimensions. The four latency counters get the percentile settings and an empty
            // dimension list.
            return new Counters(counterFactory, percentileCounterSettings)
            {
                totalInstanceCallsPerSecCounter = counterFactory.GetOrCreateCounter("TotalInstanceCallsPerSec", CounterFlag.Rate),
                overallQPSCounter = counterFactory.GetOrCreateCounter("OverallQPS", CounterFlag.Rate),
                inputBatchSizeCounter = counterFactory.GetOrCreateCounter("BatchSize", CounterFlag.Number),
                modelErrorCounter = counterFactory.GetOrCreateCounter("ModelError", CounterFlag.Rate),
                invalidInputCounter = counterFactory.GetOrCreateCounter("InvalidInput", CounterFlag.Rate),
                binaryInputCounter = counterFactory.GetOrCreateCounter("BinaryInput", CounterFlag.Rate),

                e2eLatencyCounter = counterFactory.GetOrCreateCounter("E2ELatency", CounterFlag.Number_Percentiles,
                percentileCounterSettings, new List<KeyValuePair<string, string>>()),
                onnxLatencyCounter = counterFactory.GetOrCreateCounter("OnnxLatency", CounterFlag.Number_Percentiles,
                percentileCounterSettings, new List<KeyValuePair<string, string>>()),
                preprocessLatencyCounter = counterFactory.GetOrCreateCounter("PreprocessLatency", CounterFlag.Number_Percentiles,
                percentileCounterSettings, new List<KeyValuePair<string, string>>()),
                postprocessLatencyCounter = counterFactory.GetOrCreateCounter("PostprocessLatency", CounterFlag.Number_Percentiles,
                percentileCounterSettings, new List<KeyValuePair<string, string>>()),
            };
        }

        /// <summary>
        /// Create a counters object with counter dimensions.
        /// </summary>
        /// <param name="counterDimensions">Pairs of counter dimensions.</param>
        public static Counters CreateCustomizedCounters(List<KeyValuePair<string, string>> counterDimensions, Counters defaultCounters)
        {
            // Null dimensions return the default object itself and create nothing; an empty list
            // still builds ten new counters.
            if (counterDimensions == null)
            {
                return defaultCounters;
            }

            // Names and flags repeat those of the default set; each new counter also carries the
            // given dimensions.
            return new Counters(defaultCounters.counterFactory, defaultCounters.percentileCounterSettings)
            {
                totalInstanceCallsPerSecCounter = defaultCounters.counterFactory.GetOrCreateCounter("TotalInstanceCallsPerSec", CounterFlag.Rate, new Dictionary<string, string>(), counterDimensions),
                overallQPSCounter = defaultCounters.counterFactory.GetOrCreateCounter("OverallQPS", CounterFlag.Rate, new Dictionary<string, string>(), counterDimensions),
                inputBatchSizeCounter = defaultCounters.counterFactory.GetOrCreateCounter("BatchSize", CounterFlag.Number, new Dictionary<string, string>(), counterDimensions),
                modelErrorCounter = defaultCounters.counterFactory.GetOrCreateCounter("ModelError", CounterFlag.Rate, new Dictionary<string, string>(), counterDimensions),
                invalidInputCounter = defaultCounters.counterFactory.GetOrCreateCounter("InvalidInput", CounterFlag.Rate, new Dictionary<string, string>(), counterDimensions),
                binaryInputCounter = defaultCounters.counterFactory.GetOrCreateCounter("BinaryInput", CounterFlag.Rate, new Dictionary<string, string>(), counterDimensions),

                e2eLatencyCounter = defaultCounters.counterFactory.GetOrCreateCounter("E2ELatency", CounterFlag.Number_Percentiles,
                defaultCounters.percentileCounterSettings, counterDimensions),
                onnxLatencyCounter = defaultCounters.counterFactory.GetOrCreateCounter("OnnxLatency", CounterFlag.Number_Percentiles,
                defaultCounters.percentileCounterSettings, counterDimensions),
                preprocessLatencyCounter = defaultCounters.counterFactory.GetOrCreateCounter("PreprocessLatency", CounterFlag.Number_Percentiles,
                defaultCounters.percentileCounterSettings, counterDimensions),
                postprocessLatencyCounter = defaultCounters.counterFactory.GetOrCreateCounter("PostprocessLatency", CounterFlag.Number_Percentiles,
                defaultCounters.percentileCounterSettings, counterDimensions),
            };
        }

        // For counter "Number_Percentiles", its value would be divided by 1000.
        // Thus, to log more presise value, target value would be multiplied by 1000.
        public void SetLatencyCounterWithMultiplyByThousand(LocalCounter counter, double valueInMiliseconds)
        {
            // The cast truncates toward zero: 12.3456 ms becomes 12345.6 and is stored as 12345.
            counter.Set((long)(valueInMiliseconds * 1000));
        }
    }
}
