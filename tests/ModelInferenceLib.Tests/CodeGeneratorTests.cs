namespace ModelInferenceLib.Tests
{
    using System;
    using System.Linq;
    using System.Threading;
    using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion.Context;
    using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference;
    using Xunit;

    public class CodeGeneratorTests
    {
        private static readonly string ExtendedContext = "namespace Demo\n{\n    using System;\n    public class Program\n    {\n        public int Count { get; set; }\n    }\n}\n";

        [Fact]
        public void ExecuteCompletesTheLine()
        {
            var generator = StandInArchive.Initialize(new LocalSystemContext());

            var response = generator.Execute(StandInArchive.Request("System.Console."), StandInArchive.Config(), CancellationToken.None);

            var generations = Assert.Single(response.Generations);
            // Config asks for 2 results, each capped at OutputSeqLength 10 and carrying one log
            // prob per token.
            Assert.InRange(generations.Count, 1, 2);
            for (int i = 0; i < generations.Count; i++)
            {
                Assert.InRange(generations[i].Length, 1, 10);
                Assert.Equal(generations[i].Length, response.LogProbs[0][i].Length);
            }
            // These keys come from the EnableLatencyLogs entry in the request's DebugConfig.
            foreach (var latency in new[] { "PreprocessingLatency", "OnnxLatency", "PostprocessingLatency", "E2ELatency" })
            {
                Assert.True(double.Parse(response.DebugInfo[latency]) > 0, latency);
            }
        }

        [Fact]
        public void ExtendedContextSharesTheBudgetWithTheContext()
        {
            var generator = StandInArchive.Initialize(new LocalSystemContext());

            // Both over their shares: the split stays 4 + 2.
            var bothLong = generator.Execute(StandInArchive.Request("var total = Count + Count + Count;", ExtendedContext), StandInArchive.Config(4, 6), CancellationToken.None);
            // A short context leaves the rest of the budget to the extended context.
            var shortContext = generator.Execute(StandInArchive.Request("x", ExtendedContext), StandInArchive.Config(4, 20), CancellationToken.None);

            // ContextTokensLength counts both parts together, so in each case it equals the
            // MaxExtendedContextSequenceLength passed to Config (6, then 20).
            Assert.Equal(6, bothLong.ContextTokensLength);
            Assert.Equal(20, shortContext.ContextTokensLength);
            Assert.NotEmpty(shortContext.Generations[0]);
        }

        [Fact]
        public void BudgetBeyondMaxInputSizeIsCountedAsModelError()
        {
            var systemContext = new LocalSystemContext();
            var generator = StandInArchive.Initialize(systemContext);

            // With a 600-token total budget, Execute fails with an AggregateException holding one
            // IndexOutOfRangeException, and the model-error counter records the failure once.
            var error = Assert.Throws<AggregateException>(() => generator.Execute(StandInArchive.Request("x", ExtendedContext), StandInArchive.Config(256, 600), CancellationToken.None));

            Assert.IsType<IndexOutOfRangeException>(Assert.Single(error.InnerExceptions));
            Assert.Equal(1, systemContext.Counters.Single(c => c.CounterName == CounterNames.model_error_name).Value);
        }

        [Fact]
        public void InitializeFailsTwiceAndWithoutArchive()
        {
            var generator = StandInArchive.Initialize(new LocalSystemContext());

            // Initializing a generator a second time and initializing from an archive that does
            // not exist both give ApplicationException.
            Assert.Throws<ApplicationException>(() => generator.Initialize(StandInArchive.Default, "unused", CancellationToken.None));
            Assert.Throws<ApplicationException>(() => new CodeGenerator(new LocalSystemContext()).Initialize("missing.zip", "unused", CancellationToken.None));
        }

        [Fact]
        public void ConfidenceThresholdOfOneDropsEveryBeam()
        {
            // Make(1) writes a separate archive whose metadata sets the confidence threshold to 1.
            // No beam passes that threshold, so the context gets an empty list of generations.
            var generator = StandInArchive.Initialize(new LocalSystemContext(), StandInArchive.Make(1));

            var response = generator.Execute(StandInArchive.Request("System.Console."), StandInArchive.Config(), CancellationToken.None);

            Assert.Empty(response.Generations[0]);
        }
    }
}
