// Stand-in for the trained model, which can't be had here. It writes a model archive with the
// five files that CodeGenerator.ExtractModel names, holding a bigram language model learned from
// the C# files of a folder, in the ONNX graph layout that CodeGenerator feeds and reads.
// Usage: dotnet run --project stubs/StandInModel -- <folder of .cs files> <archive.zip> [confidence threshold]
namespace StandInModel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference;
    using Newtonsoft.Json;
    using Onnx;

    public static class StandInModelWriter
    {
        private const int TopLiteralCount = 20;
        private const int WordCount = 500;
        private const int BeamSize = 4;
        private const int Layers = 8;

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <folder of .cs files> <archive.zip> [confidence threshold]");
                Environment.Exit(2);
            }

            Write(args[0], args[1], args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 0.01);
            Console.WriteLine($"wrote {args[1]}");
        }

        public static void Write(string sourceFolder, string archivePath, double confidenceThreshold)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var sources = Directory.GetFiles(sourceFolder, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();

            // Top literals, keyed as StringNormalizationSyntaxRewriter looks them up.
            var literalTokens = sources.SelectMany(s => CSharpSyntaxTree.ParseText(s).GetRoot().DescendantTokens()).ToList();
            var topLiterals = new Dictionary<string, List<string>>
            {
                ["str"] = MostFrequent(literalTokens.Where(t => t.IsKind(SyntaxKind.StringLiteralToken) && !t.Text.StartsWith("@")).Select(t => t.Text.Trim('"')), TopLiteralCount),
                ["num"] = MostFrequent(literalTokens.Where(t => t.IsKind(SyntaxKind.NumericLiteralToken)).Select(t => t.Text), TopLiteralCount),
                ["char"] = MostFrequent(literalTokens.Where(t => t.IsKind(SyntaxKind.CharacterLiteralToken)).Select(t => t.Text.Replace(" ", "U+0020").Trim('\'')), TopLiteralCount),
            };
            var topLiteralsPath = Path.Combine(folder, "TopLiterals.json");
            File.WriteAllText(topLiteralsPath, JsonConvert.SerializeObject(topLiterals));

            // The corpus is normalized as callers normalize a context.
            var normalizer = new CsharpContextNormalizer(topLiteralsPath);
            var corpus = sources.Select(normalizer.NormalizeText).ToList();

            // Vocabulary: <unk>, the end-of-line token, each character, then the most frequent
            // words and symbol runs, a leading space kept on a word.
            var text = string.Join("\n", corpus);
            var characters = text.Where(c => c != '\n' && c != '\r' && c != '\t').Distinct().OrderBy(c => c).Select(c => c.ToString());
            var words = MostFrequent(Regex.Matches(text, @" ?('?<\w+(:[^>\s]*)?>'?|\w+|[^\w\s]+)| +").Select(m => m.Value).Where(w => w.Length > 1 && !w.Contains('\t') && !w.Contains('\r')), WordCount);
            var vocab = new[] { "<unk>", "<EOL>" }.Concat(characters).Concat(words).Distinct().ToList();
            var vocabPath = Path.Combine(folder, "vocab.txt");
            var bpePath = Path.Combine(folder, "bpe.bin");
            File.WriteAllLines(vocabPath, vocab.Select((token, id) => $"{token.Replace(" ", "▁")}\t{-id}"));
            File.Copy(vocabPath, bpePath);

            // Bigram counts with add-one smoothing give log P(next | previous).
            int v = vocab.Count;
            var counts = new long[v, v];
            using (var tokenizer = new BlingFireTokenizer(bpePath, vocabPath))
            {
                foreach (var ids in corpus.Select(tokenizer.EncodeMultipleLines))
                {
                    for (int i = 1; i < ids.Length; i++)
                    {
                        counts[ids[i - 1], ids[i]]++;
                    }
                }
            }

            var logProbs = new float[v * v];
            for (int previous = 0; previous < v; previous++)
            {
                long total = Enumerable.Range(0, v).Sum(next => counts[previous, next]);
                for (int next = 0; next < v; next++)
                {
                    logProbs[previous * v + next] = (float)Math.Log((counts[previous, next] + 1.0) / (total + v));
                }
            }

            BuildGraph(v, logProbs).WriteToFile(Path.Combine(folder, "composeModelQuantized.onnx"));
            var metaData = new OnnxModelMetaData { ModelName = "StandInBigram", Version = "1.0", ConfidenceThreshold = confidenceThreshold };
            File.WriteAllText(Path.Combine(folder, "metadata.json"), JsonConvert.SerializeObject(metaData));

            File.Delete(archivePath);
            ZipFile.CreateFromDirectory(folder, archivePath);
            Directory.Delete(folder, true);
        }

        private static List<string> MostFrequent(IEnumerable<string> values, int count)
        {
            return values.GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Take(count).Select(g => g.Key).ToList();
        }

        /// <summary>
        /// One beam-search step: the last token of each row picks its row of log P(next | last), a
        /// finished row may only add the end-of-line token at log prob 0, the row's cumulative log
        /// prob is added, and each batch item keeps its BeamSize best candidates.
        /// </summary>
        private static ModelProto BuildGraph(int vocabSize, float[] logProbs)
        {
            var graph = new GraphProto { Name = "stand_in_bigram" };
            void Input(string name, TensorProto.Types.DataType type, params string[] dims) => graph.Input.Add(Value(name, type, dims));
            void Output(string name, TensorProto.Types.DataType type) => graph.Output.Add(Value(name, type));
            NodeProto Node(string op, string output, string[] inputs, long? axis = null)
            {
                var node = new NodeProto { OpType = op, Name = output };
                node.Input.AddRange(inputs);
                node.Output.Add(output);
                if (axis.HasValue)
                {
                    node.Attribute.Add(new AttributeProto { Name = "axis", Type = AttributeProto.Types.AttributeType.Int, I = axis.Value });
                }
                graph.Node.Add(node);
                return node;
            }
            string Int64s(string name, long[] dims, params long[] values)
            {
                var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Int64 };
                tensor.Dims.AddRange(dims);
                tensor.Int64Data.AddRange(values);
                graph.Initializer.Add(tensor);
                return name;
            }
            string Floats(string name, long[] dims, float[] values)
            {
                var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
                tensor.Dims.AddRange(dims);
                tensor.FloatData.AddRange(values);
                graph.Initializer.Add(tensor);
                return name;
            }

            var int64 = TensorProto.Types.DataType.Int64;
            var float32 = TensorProto.Types.DataType.Float;
            var boolean = TensorProto.Types.DataType.Bool;
            Input("input_ids", int64, "n", "t");
            Input("attention_mask", float32, "n", "m");
            Input("position_ids", int64, "n", "t");
            Input("beam_select_idx", int64, "1", "n");
            Input("input_log_probs", float32, "b", "k");
            Input("input_unfinished_sents", boolean, "b", "k");
            Input("prev_step_results", int64, "n", "r");
            Input("prev_step_scores", float32, "n", "s");
            for (int i = 0; i < Layers; i++)
            {
                Input($"past_{i}", float32, "2", "n", "8", "p", "64");
            }

            var onlyEndOfLine = Enumerable.Repeat(-1e9f, vocabSize).ToArray();
            onlyEndOfLine[BlingFireTokenizer.EndOfLineTokenId] = 0;
            Floats("bigram", new long[] { vocabSize, vocabSize }, logProbs);
            Floats("only_end_of_line", new long[] { vocabSize }, onlyEndOfLine);
            Int64s("vocab_size", new long[] { 1 }, vocabSize);
            Int64s("zero", Array.Empty<long>(), 0);
            Int64s("one", Array.Empty<long>(), 1);
            Int64s("last", Array.Empty<long>(), -1);
            Int64s("end_of_line", Array.Empty<long>(), BlingFireTokenizer.EndOfLineTokenId);
            Int64s("beam_size", new long[] { 1 }, BeamSize);
            Int64s("axis_1", new long[] { 1 }, 1);
            Int64s("axis_2", new long[] { 1 }, 2);
            Int64s("flat", new long[] { 1 }, -1);
            Int64s("keep_rows", new long[] { 2 }, 0, -1);
            Int64s("pad_one_left", new long[] { 4 }, 0, 1, 0, 0);

            // Scores of every candidate, [b, k * V].
            Node("Shape", "shape_bk", new[] { "input_log_probs" });
            Node("Concat", "shape_bkv", new[] { "shape_bk", "vocab_size" }, 0);
            // An empty context reads as the start of a line: each row gets a leading end-of-line token.
            Node("Pad", "padded_ids", new[] { "input_ids", "pad_one_left", "end_of_line" });
            Node("Gather", "last_ids", new[] { "padded_ids", "last" }, 1);
            Node("Gather", "next_log_probs", new[] { "bigram", "last_ids" }, 0);
            Node("Reshape", "next_log_probs_bkv", new[] { "next_log_probs", "shape_bkv" });
            Node("Unsqueeze", "unfinished_bk1", new[] { "input_unfinished_sents", "axis_2" });
            Node("Where", "step_log_probs", new[] { "unfinished_bk1", "next_log_probs_bkv", "only_end_of_line" });
            Node("Unsqueeze", "cumulative_bk1", new[] { "input_log_probs", "axis_2" });
            Node("Add", "candidate_scores", new[] { "step_log_probs", "cumulative_bk1" });
            Node("Reshape", "candidate_scores_flat", new[] { "candidate_scores", "keep_rows" });
            Node("TopK", "output_log_probs", new[] { "candidate_scores_flat", "beam_size" }, 1).Output.Add("top_k_indices");

            // The token is the candidate mod V; the source row is candidate div V plus the item's first row.
            Node("Mod", "output_ids_bk", new[] { "top_k_indices", "vocab_size" });
            Node("Reshape", "output_ids", new[] { "output_ids_bk", "flat" });
            Node("Div", "source_beam", new[] { "top_k_indices", "vocab_size" });
            Node("Gather", "batch", new[] { "shape_bk", "zero" }, 0);
            Node("Gather", "sequences", new[] { "shape_bk", "one" }, 0);
            Node("Range", "batch_range", new[] { "zero", "batch", "one" });
            Node("Mul", "first_rows", new[] { "batch_range", "sequences" });
            Node("Unsqueeze", "first_rows_b1", new[] { "first_rows", "axis_1" });
            Node("Add", "source_rows", new[] { "source_beam", "first_rows_b1" });
            Node("Reshape", "output_beam_select_idx", new[] { "source_rows", "flat" });
            for (int i = 0; i < Layers; i++)
            {
                Node("Gather", $"present_{i}", new[] { $"past_{i}", "output_beam_select_idx" }, 1);
            }

            Node("Reshape", "unfinished_flat", new[] { "input_unfinished_sents", "flat" });
            Node("Gather", "source_unfinished", new[] { "unfinished_flat", "output_beam_select_idx" }, 0);
            Node("Equal", "is_end_of_line", new[] { "output_ids", "end_of_line" });
            Node("Not", "not_end_of_line", new[] { "is_end_of_line" });
            Node("And", "output_unfinished_sents", new[] { "source_unfinished", "not_end_of_line" });
            Node("Gather", "source_results", new[] { "prev_step_results", "output_beam_select_idx" }, 0);
            Node("Unsqueeze", "output_ids_column", new[] { "output_ids", "axis_1" });
            Node("Concat", "current_step_results", new[] { "source_results", "output_ids_column" }, 1);
            Node("Gather", "source_scores", new[] { "prev_step_scores", "output_beam_select_idx" }, 0);
            Node("Reshape", "output_log_probs_flat", new[] { "output_log_probs", "flat" });
            Node("Unsqueeze", "output_log_probs_column", new[] { "output_log_probs_flat", "axis_1" });
            Node("Concat", "current_step_scores", new[] { "source_scores", "output_log_probs_column" }, 1);

            // CodeGenerator reads the outputs by position.
            Output("output_ids", int64);
            for (int i = 0; i < Layers; i++)
            {
                Output($"present_{i}", float32);
            }
            Output("output_beam_select_idx", int64);
            Output("output_log_probs", float32);
            Output("output_unfinished_sents", boolean);
            Output("current_step_results", int64);
            Output("current_step_scores", float32);

            var model = new ModelProto { IrVersion = 8, ProducerName = "StandInModel", Graph = graph };
            model.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 17 });
            return model;
        }

        private static ValueInfoProto Value(string name, TensorProto.Types.DataType type, params string[] dims)
        {
            var tensorType = new TypeProto.Types.Tensor { ElemType = (int)type };
            if (dims.Length > 0)
            {
                tensorType.Shape = new TensorShapeProto();
                foreach (var dim in dims)
                {
                    tensorType.Shape.Dim.Add(long.TryParse(dim, out var size)
                        ? new TensorShapeProto.Types.Dimension { DimValue = size }
                        : new TensorShapeProto.Types.Dimension { DimParam = dim });
                }
            }

            return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensorType } };
        }
    }
}
