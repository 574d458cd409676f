// Completes the rest of a line: dotnet run --project examples/WholeLineCompletion -- <archive.zip> <context> [extended context]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion;
using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference;

// Keeps the counters that Execute records, so they can be printed after the run.
var systemContext = new LocalSystemContext();
var generator = new CodeGenerator(systemContext);
// Initialize takes the archive and, as its second argument, the archive's full path with the
// extension removed (model.zip gives .../model). The file path it returns feeds the normalizer, so
// both contexts are normalized the same way before generation.
var topLiteralsFile = generator.Initialize(args[0], Path.ChangeExtension(Path.GetFullPath(args[0]), null), CancellationToken.None);
var normalizer = new CsharpContextNormalizer(topLiteralsFile);

// Each list holds one entry, which makes a batch of one; that is why every result below is read at
// index 0.
var request = new WholeLineRequest
{
    Contexts = new List<string> { normalizer.NormalizeText(args[1]) },
    ExtendedContexts = new List<string> { args.Length > 2 ? normalizer.NormalizeText(args[2]) : "" },
    DebugConfig = new Dictionary<string, string> { { "EnableLatencyLogs", "true" } },
};
var config = new CodeGenerationConfig
{
    OutputSeqLength = 10,
    EodToken = BlingFireTokenizer.EndOfLineTokenId,
    BeamSize = 4,
    MaxSequenceLength = 256,
    MaxExtendedContextSequenceLength = 384,
    NumberOfResults = 4,
};
var response = generator.Execute(request, config, CancellationToken.None);

for (int i = 0; i < response.Generations[0].Count; i++)
{
    var logProbs = response.LogProbs[0][i];
    // The printed score is exp(last log prob / number of log probs). For example, a last value of
    // -2.0 over 4 tokens prints 0.607.
    Console.WriteLine($"{Math.Exp(logProbs.Last() / logProbs.Length):0.000}  {request.Contexts[0]}{string.Concat(response.Generations[0][i])}");
}
// The latency entries come from the EnableLatencyLogs setting in the request's DebugConfig.
Console.WriteLine(string.Join(", ", response.DebugInfo.Select(d => $"{d.Key}={d.Value}")));
foreach (var counter in systemContext.Counters)
{
    Console.WriteLine($"{counter.CounterName}[{string.Join(",", counter.Dimensions.Select(d => $"{d.Key}={d.Value}"))}] = {counter.Value}");
}
