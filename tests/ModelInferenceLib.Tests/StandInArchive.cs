namespace ModelInferenceLib.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion;
    using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference;
    using StandInModel;

    /// <summary>
    /// The stand-in model archive, made once from the project's own src/, and a caller's part.
    /// </summary>
    public static class StandInArchive
    {
        private static readonly Lazy<string> archive = new Lazy<string>(() => Make(0.01));

        public static string Default => archive.Value;

        public static string Make(double confidenceThreshold)
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries until a folder holds src/ModelInferenceLib.csproj,
            // so the tests must run from below the repository root.
            while (!File.Exists(Path.Combine(folder.FullName, "src", "ModelInferenceLib.csproj")))
            {
                folder = folder.Parent;
            }

            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "model.zip");
            StandInModelWriter.Write(Path.Combine(folder.FullName, "src"), path, confidenceThreshold);
            return path;
        }

        public static CodeGenerator Initialize(LocalSystemContext systemContext, string path = null)
        {
            var generator = new CodeGenerator(systemContext);
            // Each generator gets its own new temporary folder as the second argument of
            // Initialize.
            generator.Initialize(path ?? Default, Directory.CreateTempSubdirectory().FullName, CancellationToken.None);
            return generator;
        }

        /// <summary>
        /// NumberOfResults is 2 here, against 4 in the example program; the other values match it.
        /// </summary>
        public static CodeGenerationConfig Config(int maxSequenceLength = 256, int maxExtendedContextSequenceLength = 384) => new CodeGenerationConfig
        {
            OutputSeqLength = 10,
            EodToken = BlingFireTokenizer.EndOfLineTokenId,
            BeamSize = 4,
            MaxSequenceLength = maxSequenceLength,
            MaxExtendedContextSequenceLength = maxExtendedContextSequenceLength,
            NumberOfResults = 2,
        };

        public static WholeLineRequest Request(string context, string extendedContext = "") => new WholeLineRequest
        {
            Contexts = new List<string> { context },
            ExtendedContexts = new List<string> { extendedContext },
            DebugConfig = new Dictionary<string, string> { { "EnableLatencyLogs", "True" } },
        };
    }
}
