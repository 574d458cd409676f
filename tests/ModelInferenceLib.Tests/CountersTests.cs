/*
 * Checks how LocalSystemContext keeps counters for each set of request dimensions. Execute records
 * into the set chosen by CounterDimensions, apart from the undimensioned defaults, and only one
 * set is made for each distinct set of dimensions, even when several threads ask for it at once.
 * The last test checks a single counter's Increment under parallel calls.
 */
namespace ModelInferenceLib.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context;
    using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference;
    using Xunit;

    public class CountersTests
    {
        [Fact]
        public void DimensionedRequestsRecordIntoTheirOwnCounterSet()
        {
            var systemContext = new LocalSystemContext();
            var generator = StandInArchive.Initialize(systemContext);
            // A snapshot of the undimensioned values, compared again after Execute to show that a
            // dimensioned request leaves them unchanged.
            var defaults = systemContext.Counters.Where(c => c.Dimensions.Count == 0).ToDictionary(c => c.CounterName, c => c.Value);
            var request = StandInArchive.Request("System.Console.");
            request.CounterDimensions = new Dictionary<string, string> { { "Lang", "CSharp" }, { "Ide", "VS" } };

            generator.Execute(request, StandInArchive.Config(), CancellationToken.None);

            // Keys and values come back lowercased and ordered by key: Lang=CSharp, Ide=VS becomes
            // ide=vs, lang=csharp.
            var expected = new[] { new KeyValuePair<string, string>("ide", "vs"), new KeyValuePair<string, string>("lang", "csharp") };
            var dimensioned = systemContext.Counters.Where(c => c.Dimensions.Count > 0).ToDictionary(c => c.CounterName);
            Assert.All(dimensioned.Values, c => Assert.Equal(expected, c.Dimensions));
            Assert.Equal(1, dimensioned[CounterNames.total_instancecalls_persecond_name].Value);
            Assert.Equal(1, dimensioned[CounterNames.batch_size_name].Value);
            foreach (var latency in new[] { CounterNames.e2e_latency_name, CounterNames.onnx_latency_name, CounterNames.preprocess_latency_name, CounterNames.postprocess_latency_name })
            {
                Assert.True(dimensioned[latency].Value > 0, latency);
            }
            Assert.Equal(defaults, systemContext.Counters.Where(c => c.Dimensions.Count == 0).ToDictionary(c => c.CounterName, c => c.Value));

            // The same dimensions in other case and order map to the existing set. The count
            // therefore stays at 10 counters, and the Counter objects already held in dimensioned
            // show 2 calls.
            request.CounterDimensions = new Dictionary<string, string> { { "IDE", "vs" }, { "lang", "CSHARP" } };
            generator.Execute(request, StandInArchive.Config(), CancellationToken.None);

            Assert.Equal(10, systemContext.Counters.Count(c => c.Dimensions.Count > 0));
            Assert.Equal(2, dimensioned[CounterNames.total_instancecalls_persecond_name].Value);
        }

        [Fact]
        public void ConcurrentFirstUsesCreateOneCounterSet()
        {
            var systemContext = new LocalSystemContext();
            var generator = StandInArchive.Initialize(systemContext);
            var barrier = new Barrier(4);

            // Four threads meet at each new set of dimensions and ask for it at once.
            Task.WaitAll(Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(() =>
            {
                for (int user = 0; user < 50; user++)
                {
                    var request = StandInArchive.Request("x");
                    request.CounterDimensions = new Dictionary<string, string> { { "User", user.ToString() } };
                    barrier.SignalAndWait();
                    generator.Execute(request, StandInArchive.Config(), CancellationToken.None);
                }
            }, TaskCreationOptions.LongRunning)).ToArray());

            var calls = systemContext.Counters.Where(c => c.Dimensions.Count > 0 && c.CounterName == CounterNames.total_instancecalls_persecond_name).ToList();
            // 50 users give 50 sets, and each set's call counter holds all four calls. A duplicate
            // set would split those calls, giving more than 50 counters with values below 4.
            Assert.Equal(50, calls.Count);
            Assert.All(calls, c => Assert.Equal(4, c.Value));
        }

        [Fact]
        public void ParallelIncrementsLoseNoStep()
        {
            // A Rate counter from a factory over an empty list. All 200000 increments from the
            // thread pool must land, so Value equals the loop count.
            var counter = new LocalCounterFactory(new List<Counter>()).GetOrCreateCounter("Calls", CounterFlag.Rate);

            Parallel.For(0, 200000, _ => counter.Increment());

            Assert.Equal(200000, counter.Value);
        }
    }
}
