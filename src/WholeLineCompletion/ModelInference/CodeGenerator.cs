/*
 * Runs whole-line code completion against an ONNX model. Initialize extracts a zip archive, loads
 * metadata, builds a CPU inference session and a tokenizer, then runs one warm-up request through
 * Execute. A request flows from Execute to ExecuteRequest, then to Preprocess, which tokenizes and
 * trims each context into token, position and mask arrays, and then to
 * BeamAutoregressiveGeneration. That method repeatedly feeds UpdateOnnxInputs into the session,
 * carrying past-layer tensors and beam state from one run to the next, then trims each beam and
 * keeps those above the metadata confidence threshold. Performance counters, chosen per request
 * from its dimensions and cached, record latencies, call counts and errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.VisualStudio.IntelliCode.Api.WholeLineCompletion;
using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference.Extensions;
using Newtonsoft.Json;

namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    /// <summary>
    /// Class that handles loading the model into memory
    /// </summary>
    public class CodeGenerator
    {
        /// <summary>
        /// Passed to BeamAutoregressiveGeneration as the exponent applied to a prediction's token
        /// count before its score is divided by it; a value just under 1 makes the divisor slightly
        /// smaller than the count.
        /// </summary>
        private const float DecodingLengthPenalty = 0.999f;

        /// <summary>
        /// Can be used for testing the Execute API that is available in <see cref="CodeGenerator"/>
        /// </summary>
        private static readonly WholeLineRequest SampleRequest = new WholeLineRequest()
        {
            ExtendedContexts = new List<string>()
                    {
                       ""
                    },
            Contexts = new List<string>()
                    {
                        "System.Console."
                    }
        };


        /// <summary>
        /// Can be used for testing the Execute API that is available in <see cref="CodeGenerator"/>
        /// </summary>
        private static readonly WholeLineResponse SampleOutput = new WholeLineResponse
        {
            Generations = new List<List<string[]>>()
            {
                new List<string[]>()
                {
                    new string[] { "WriteLine", "(\"", "<STR_LIT>", "\");" }
                }
            },
            LogProbs = new List<List<float[]>>()
            {
                new List<float[]>()
                {
                    new float[]{ -1.369749f, -1.916545f, -1.932362f, -2.663697f}
                }
            }, 
            DebugInfo = new Dictionary<string,string>
            {
                {"PreProcessingLatency", "200"},
                {"OnnxLatency", "57180"},
                {"PostProcessingLatency", "50"},
                {"E2ELatency", "57698"}
            }
        };

        /// <summary>
        /// Set only after Initialize finishes, so a second Initialize call throws instead of
        /// extracting and loading the model again.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// Number of times Warmup sends the sample request through Execute.
        /// </summary>
        private const int WarmupCount = 1;

        /// <summary>
        /// Counters with no extra dimensions, used when a request has none and as the fallback if
        /// choosing customized counters throws.
        /// </summary>
        private Counters defaultCounters;

        /// <summary>
        /// Number of past-layer tensors sent as inputs past_0 to past_{n-1} and read back from
        /// outputs 1 to n; the output indexes after them are offset by this value.
        /// </summary>
        private int n_layers = 8;

        private InferenceSession? inferenceSession;

        /// <summary>
        /// Cache of counter sets keyed by the lower-cased, sorted dimension string built in
        /// GetCustomizedCounters.
        /// </summary>
        private ConcurrentDictionary<string, Counters> customizedCounters = new ConcurrentDictionary<string, Counters>();

        /// <summary>
        /// Debug-config key whose value must be "true", in any case, for latency figures to be
        /// added to the response.
        /// </summary>
        private const string LatencyLogDebugInput = "EnableLatencyLogs";

        private BlingFireTokenizer tokenizer;


        /// <summary>
        /// Read from metadata.json during Initialize; Preprocess uses MaxInputSize and generation
        /// uses ConfidenceThreshold, so neither works before Initialize.
        /// </summary>
        public OnnxModelMetaData ModelMetaData { get; private set; }

        /// <summary>
        /// This function prepares the input of the ONNX model
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public (long[][], long[][], float[][], Tensor<float>[], long[], float[], bool[], float[]) Preprocess(WholeLineRequest request, CodeGenerationConfig config)
        {
            // One row per context, so ExtendedContexts must have at least as many entries as
            // Contexts.
            var batchSize = request.Contexts.Count;
            var batchedInputIds = Enumerable.Repeat(Array.Empty<long>(), request.Contexts.Count).ToArray();
            // Each iteration writes only its own slot of batchedInputIds, so the rows can be
            // filled in parallel.
            Parallel.For(0, batchSize, batchIdx => {
                // below are not expecting multibatching yet 
                if (request.ExtendedContexts[batchIdx] == null || request.ExtendedContexts[batchIdx].Equals(string.Empty))
                {
                    var inputIds = tokenizer.EncodeMultipleLines(request.Contexts[batchIdx]??"");
                    // Keeps only the last MaxSequenceLength tokens, the ones nearest the cursor;
                    // with a 300-token context and a limit of 256, the first 44 are skipped.
                    batchedInputIds[batchIdx] = inputIds.Skip(Math.Max(0, inputIds.Length - config.MaxSequenceLength)).Select(x => (long)x).ToArray();
                } else
                {
                    var extendedInputIds = tokenizer.EncodeMultipleLines(request.ExtendedContexts[batchIdx]??"");
                    var inputIds = tokenizer.EncodeMultipleLines(request.Contexts[batchIdx]??"");
                    var maxSequenceLength = config.MaxSequenceLength;
                    var extendedSequenceLength = config.MaxExtendedContextSequenceLength;
                    // The part of the total extended budget left for the extended context after
                    // the main context's share.
                    var leftoverExtendedSequenceLength = extendedSequenceLength - maxSequenceLength;
                    // The combined context plus the OutputSeqLength generated tokens must fit in
                    // the model's MaxInputSize.
                    if (extendedSequenceLength > ModelMetaData.MaxInputSize - config.OutputSeqLength + 1)
                    {
                        throw new IndexOutOfRangeException($"Total context budget can't be more than {ModelMetaData.MaxInputSize - config.OutputSeqLength + 1}");
                    }
                    // Unused budget moves to the other side. With MaxSequenceLength 200 and
                    // MaxExtendedContextSequenceLength 512, the extended side gets 312; a
                    // 300-token context with a 100-token extended context gives the extended side
                    // 100 and the main context 412, so all 400 tokens are kept.
                    if (inputIds.Length >= maxSequenceLength && extendedInputIds.Length < leftoverExtendedSequenceLength)
                    {
                        leftoverExtendedSequenceLength = extendedInputIds.Length;
                        maxSequenceLength = extendedSequenceLength - leftoverExtendedSequenceLength;
                    } else if (inputIds.Length < maxSequenceLength && extendedInputIds.Length >= leftoverExtendedSequenceLength)
                    {
                        maxSequenceLength = inputIds.Length;
                        leftoverExtendedSequenceLength = extendedSequenceLength - maxSequenceLength;
                    }


                    
                    batchedInputIds[batchIdx] = inputIds.Skip(Math.Max(0, inputIds.Length - maxSequenceLength)).Select(x => (long)x).ToArray();
                    var extendedcontextTokenIds = extendedInputIds.Skip(Math.Max(0, extendedInputIds.Length - leftoverExtendedSequenceLength)).Select(x => (long)x).ToArray();
                    // The extended context tokens come first and the trimmed context follows, so
                    // the row ends with the text nearest the cursor.
                    batchedInputIds[batchIdx] = extendedcontextTokenIds.Concat(batchedInputIds[batchIdx]).ToArray();

                }
            });
            // The longest row sets the padded width of every attention mask; this needs at least
            // one context, since Max over an empty sequence throws.
            var maxInputLength = batchedInputIds.Max(arr => arr.Count());

            var positionIds = Enumerable.ToArray(Enumerable.Repeat(new long[0], batchSize));
            var tokenIds = Enumerable.ToArray(Enumerable.Repeat(new long[0], batchSize));

            // Shared range 0..maxInputLength-1; each row takes as many of these positions as it
            // has tokens.
            var positionIdRange = Enumerable.Range(0, maxInputLength).Select(i => (long)i).ToArray();

            var attentionMask = Enumerable.ToArray(Enumerable.Repeat(new float[0], batchSize));
            Parallel.For(0, batchSize, batchIdx =>
            {
                var length = batchedInputIds[batchIdx].Count();
                tokenIds[batchIdx] = batchedInputIds[batchIdx].ToArray();
                positionIds[batchIdx] = positionIdRange.Take(length).ToArray();
                // Padding sits on the left: a 3-token row with maxInputLength 5 gets the mask
                // [0,0,1,1,1], while its token and position arrays keep only their own 3 values.
                attentionMask[batchIdx] = Enumerable.Repeat(0f, maxInputLength - length).Concat(Enumerable.Repeat(1f, length)).ToArray();
            });
            // Starting beam state for the first run: no beam reordering, zero cumulative log
            // probability and every sequence still unfinished.
            var beamSelectIdx = Enumerable.ToArray(Enumerable.Repeat(0L, batchSize));
            var logProbs = Enumerable.ToArray(Enumerable.Repeat(0f, batchSize));
            var unfinishedSents = Enumerable.ToArray(Enumerable.Repeat(true, batchSize));


            var pastLogProbs = Enumerable.ToArray(Enumerable.Repeat(0f, batchSize));
            // Each starting past layer has a zero-length dimension, so the first run sees no
            // cached state; the same empty tensor instance fills every layer slot.
            var pastLayers = Enumerable.ToArray(Enumerable.Repeat(new DenseTensor<float>(new Memory<float>(new float[0]), new ReadOnlySpan<int>(new int[] { 2, batchSize, 8, 0, 64 })), n_layers));
            return (tokenIds, positionIds, attentionMask, pastLayers, beamSelectIdx, logProbs, unfinishedSents, pastLogProbs);
        }

        /// <summary>
        /// Function to update the input and output of ONNX model
        /// </summary>
        /// <param name="tokensIds">1D array containing the token ids in all batches and all beams</param>
        /// <param name="attentionMasks">2D Array containing the attention masks for each token</param>
        /// <param name="positionIds">1D array containing the position ids of tokens to be predicted</param>
        /// <param name="pastLayers">3D list containing the past layers as a tensor</param>
        /// <param name="beamSelectIdx">1d input representing how predictions moves across beams</param>
        /// <param name="logProbs">1d output representing the cumulative log probabilities </param>
        /// <param name="unfinishedSents">input and output specifies whether a beam prediction has reached an EOS token in the past</param>
        /// <param name="pastStepsResults">2D input specifies the past tokens that were selected as top predictions in each step for each beam search</param>
        /// <param name="pastLogProbs">1D input specifies the log probabilities corresponding to the ids in pastStepsResults</param>
        /// <param name="contextLengths">Length of input sequences</param>
        /// <param name="batchSize"></param>
        /// <param name="contextLength">Maximum length of context for generating ONNX input</param>
        /// <param name="maxContextLength">Maximum length of context amongst the input sequences</param>
        /// <param name="beamSize">Number of targets per instance</param>
        /// <param name="step">Step number of the autoregressive prediction</param>
        /// <returns>ONNX Input Container with updated values</returns>
        public ONNXInputContainer UpdateOnnxInputs(long[] tokensIds, float[][] attentionMasks, long[] positionIds, Tensor<float>[] pastLayers, long[] beamSelectIdx, float[] logProbs, bool[] unfinishedSents, long[] pastStepsResults, float[] pastLogProbs, int[] contextLengths, int batchSize, int contextLength, int maxContextLength, int beamSize, int step)
        {

            var container = new ONNXInputContainer();
            //Update attentionMask and increment position id values as a part of beam search
            for (int i = 0; i < batchSize * beamSize; i++)
            {
                // Row i belongs to batch i / beamSize. The mask is left padding, ones over the
                // context, then ones for the step-1 tokens generated so far; with maxContextLength
                // 5, context length 3 and step 3, it is [0,0,1,1,1,1,1].
                attentionMasks[i] = Enumerable.Repeat(0f, maxContextLength - contextLengths[i / beamSize]).Concat(Enumerable.Repeat(1f, contextLengths[i / beamSize])).Concat(Enumerable.Repeat(1f, step - 1)).ToArray();
                if (step > 1)
                {
                    // From step 2 on, each sequence gets a single position, the one right after
                    // its last token: a 3-token context at step 2 gets position 3, and at step 3
                    // gets 4. At step 1 the flattened context positions are sent unchanged.
                    positionIds[i] = contextLengths[i / beamSize] - 1 + step - 1;
                }
            }
            // On step 1 the caller passes a beam size of 1 and the full context length, so the
            // model sees each context once; afterwards it is beamSize rows of one token each.
            container.InputContainer.Add(NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(new Memory<long>(tokensIds), new ReadOnlySpan<int>(new int[] { batchSize * beamSize, contextLength }))));
            container.AddInput("attention_mask", attentionMasks);
            container.InputContainer.Add(NamedOnnxValue.CreateFromTensor("position_ids", new DenseTensor<long>(new Memory<long>(positionIds), new ReadOnlySpan<int>(new int[] { batchSize * beamSize, contextLength }))));
            container.InputContainer.Add(NamedOnnxValue.CreateFromTensor("beam_select_idx", new DenseTensor<long>(new Memory<long>(beamSelectIdx), new ReadOnlySpan<int>(new int[] { 1, batchSize * beamSize }))));
            container.InputContainer.Add(NamedOnnxValue.CreateFromTensor("input_log_probs", new DenseTensor<float>(new Memory<float>(logProbs), new ReadOnlySpan<int>(new int[] { batchSize, beamSize }))));
            container.InputContainer.Add(NamedOnnxValue.CreateFromTensor("input_unfinished_sents", new DenseTensor<bool>(new Memory<bool>(unfinishedSents), new ReadOnlySpan<int>(new int[] { batchSize, beamSize }))));
            // Previous results cover the context plus the step-1 generated tokens, sized from the
            // first batch entry's context length.
            container.InputContainer.Add(NamedOnnxValue.CreateFromTensor("prev_step_results", new DenseTensor<long>(new Memory<long>(pastStepsResults), new ReadOnlySpan<int>(new int[] { batchSize * beamSize, contextLengths[0] + step - 1 }))));
            container.InputContainer.Add(NamedOnnxValue.CreateFromTensor("prev_step_scores", new DenseTensor<float>(new Memory<float>(pastLogProbs), new ReadOnlySpan<int>(new int[] { batchSize * beamSize, step }))));
            for (int i = 0; i < n_layers; i++)
            {
                // Past layers are added in order so that input past_i matches the layer read back
                // from output i+1 of the previous run.
                container.InputContainer.Add(NamedOnnxValue.CreateFromTensor($"past_{i}", pastLayers[i]));
            }
            return container;
        }


        /// <summary>
        /// Function to run the beam search code generation
        /// </summary>
        /// <param name="timer"></param>
        /// <param name="counters"></param>
        /// <param name="tokenIds"></param>
        /// <param name="positionIds"></param>
        /// <param name="attentionMasks"></param>
        /// <param name="pastLayers"></param>
        /// <param name="beamSelectIdx"></param>
        /// <param name="logProbs"></param>
        /// <param name="unfinishedSents"></param>
        /// <param name="pastLogProbs"></param>
        /// <param name="config"></param>
        /// <param name="length_penalty"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="onnxLatency">Milliseconds spent in the ONNX runs</param>
        /// <param name="postprocessingLatency">Milliseconds spent building the response</param>
        /// <returns></returns>
        public WholeLineResponse BeamAutoregressiveGeneration(Stopwatch timer, Counters counters, long[][] tokenIds, long[][] positionIds, float[][] attentionMasks, Tensor<float>[] pastLayers, long[] beamSelectIdx, float[] logProbs, bool[] unfinishedSents, List<float> pastLogProbs, CodeGenerationConfig config, double length_penalty, CancellationToken cancellationToken, out double onnxLatency, out double postprocessingLatency)
        {
            postprocessingLatency = 0; onnxLatency = 0;
            // preprocessingLatency starts near zero here and then collects only the time spent
            // building ONNX inputs on each step.
            double startTime = timer.Elapsed.TotalMilliseconds, preprocessingLatency = timer.Elapsed.TotalMilliseconds - startTime;
            // Each row's context length is its last position id plus one, which equals its token
            // count because Preprocess numbers positions from 0; an empty row counts as 0.
            var contextLengths = positionIds.Select(arr => {
                if ( arr.Length == 0) return 0;
                else return (int)Enumerable.Last(arr) + 1; 
            }).ToArray();
            // Rows are flattened one after another to become the first step's input_ids buffer.
            var batchIdTokenIds = Enumerable.ToList(tokenIds.SelectMany(x => x));
            var positionIds1d = Enumerable.ToArray(positionIds.SelectMany(x => x));

            // On the first step the context ids themselves are sent as the previous step results.
            var currentDecodedTokenIds = batchIdTokenIds;
            var sequenceLength = config.OutputSeqLength;
            var beamSize = config.BeamSize;
            // NumberOfResults is used only when it is between 1 and BeamSize; with BeamSize 4, a
            // value of 0 or 6 returns up to 4 results per context.
            var numberOfResults = (config.NumberOfResults > 0 && config.NumberOfResults <= beamSize) ? config.NumberOfResults : beamSize;
            var eodToken = config.EodToken;
            // GetLength(0) on the jagged array is its row count, which is the batch size.
            var batchSize = tokenIds.GetLength(0);
            int maxContextLength = contextLengths.Max();

            var predictions = new List<List<List<string>>>();
            var subtokenScores = new List<List<List<float>>>();
            for (int batchIdx = 0; batchIdx < batchSize; batchIdx++)
            {
                predictions.Add(new List<List<string>>());
                subtokenScores.Add(new List<List<float>>());
            }           
            // The first run takes whole contexts; later runs take one token per beam.
            int contextLength = maxContextLength;
            var step = 1;
            var doneProcessing = false;
            var numberOfSequences = 1;

            while (!doneProcessing)
            {
                cancellationToken.ThrowIfCancellationRequested();
                startTime = timer.Elapsed.TotalMilliseconds;
                var onnxInput = UpdateOnnxInputs(Enumerable.ToArray(batchIdTokenIds), attentionMasks, positionIds1d, pastLayers, beamSelectIdx, logProbs, unfinishedSents, Enumerable.ToArray(currentDecodedTokenIds), Enumerable.ToArray(pastLogProbs), contextLengths, batchSize, contextLength, maxContextLength, numberOfSequences, step);
                preprocessingLatency += timer.Elapsed.TotalMilliseconds - startTime;
                startTime = timer.Elapsed.TotalMilliseconds;
                // The results hold native memory; everything read from them is copied, so they
                // are released at the end of each step.
                using var onnxRunResults = inferenceSession!.Run(onnxInput);
                var onnxresults = Enumerable.ToArray(onnxRunResults);

                // The chosen next token for every beam, shaped as one column so it becomes the
                // next step's input_ids.
                batchIdTokenIds = Enumerable.ToList(onnxresults[0].AsTensor<long>().Reshape(new ReadOnlySpan<int>(new int[] { batchSize * beamSize, 1 })));
                // Output layout read below: 0 is the next tokens, 1..n_layers the updated past
                // layers, then beam selection, cumulative log probabilities, unfinished flags, all
                // decoded ids and per-step scores.
                beamSelectIdx = Enumerable.ToArray(onnxresults[n_layers + 1].AsTensor<long>());
                positionIds1d = new long[batchSize * beamSize];
                attentionMasks = new float[batchSize * beamSize][];
                logProbs = Enumerable.ToArray(onnxresults[n_layers + 2].AsTensor<float>());
                unfinishedSents = Enumerable.ToArray(onnxresults[n_layers + 3].AsTensor<bool>());
                currentDecodedTokenIds = Enumerable.ToList(onnxresults[n_layers + 4].AsTensor<long>());
                pastLogProbs = Enumerable.ToList(onnxresults[n_layers + 5].AsTensor<float>());
                
                pastLayers = Enumerable.ToArray(Enumerable.Repeat(new DenseTensor<float>(0), n_layers));
                for (int i = 1; i <= n_layers; i++)
                {
                    // Output layer i becomes input past_{i-1} on the next run; the clone keeps the
                    // data after the run results are released.
                    pastLayers[i - 1] = onnxresults[i].AsTensor<float>().Clone();
                }
                contextLength = 1;
                // After the first step every batch entry is expanded to beamSize sequences.
                numberOfSequences = beamSize;
                onnxLatency += timer.Elapsed.TotalMilliseconds - startTime;
                // Generation stops once every beam has finished or OutputSeqLength steps have run.
                // Since step is increased after this check, step-1 afterwards equals the number of
                // tokens generated.
                doneProcessing = !Enumerable.Contains(unfinishedSents, true) || step == sequenceLength;
                step++;
            }

            for (int batchIdx = 0; batchIdx < batchSize; batchIdx++)
            {
                for (int beamIdx = 0; beamIdx < beamSize; beamIdx++)
                {
                    // predictions starts with no beam lists, so each beam's list is created on
                    // first visit; every list is still empty when checked below.
                    if (predictions[batchIdx].Count < beamIdx + 1)
                    {
                        predictions[batchIdx].Add(new List<string>());
                        subtokenScores[batchIdx].Add(new List<float>());
                    }
                    if (predictions[batchIdx][beamIdx].Count == 0)
                    {
                        var currentPreds = currentDecodedTokenIds.GetRange((batchIdx + beamIdx + 1) * contextLengths[batchIdx] + (batchIdx + beamIdx) * (step - 1), step - 1);
                        // Trims the beam's generated tokens to end at the first end-of-line token,
                        // or keeps them all when none appears.
                        var eodIndex = GetIndexOfFirstEndOfLine(currentPreds, config.EodToken);
                        currentPreds = currentPreds.GetRange(0, eodIndex + 1);
                        // Scores are trimmed to the same length as the tokens, so score and token
                        // indexes match.
                        var currentProbs = pastLogProbs.GetRange(batchIdx + beamIdx + 1 + (batchIdx + beamIdx) * (step - 1), step - 1).GetRange(0, eodIndex + 1);
                        var currentPredsStringArr = tokenizer.Decode(Enumerable.ToArray(currentPreds.Select(val => (int)val)));
                        var predictionIndex = eodIndex;
                        // When the beam never produced end-of-line, it is cut after the last
                        // decoded piece ending in punctuation, or after the first piece if none
                        // does.
                        if (currentPreds[eodIndex] != config.EodToken)
                        {
                            predictionIndex = GetLastPunctuationCharIndex(currentPredsStringArr);
                        }
                        // The score at the cut is divided by (count)^length_penalty and
                        // exponentiated. With score -2.0, predictionIndex 3 and penalty 0.999,
                        // 4^0.999 is about 3.994, giving about -0.501 and exp of about 0.606,
                        // which is kept only if above ConfidenceThreshold. Beams that fail keep an
                        // empty list.
                        if (Math.Exp(currentProbs[predictionIndex] / Math.Pow(predictionIndex + 1, length_penalty)) > ModelMetaData.ConfidenceThreshold)
                        {
                            predictions[batchIdx][beamIdx] = Enumerable.ToList(currentPredsStringArr).GetRange(0, predictionIndex + 1);
                            subtokenScores[batchIdx][beamIdx] = currentProbs.GetRange(0, predictionIndex + 1);
                        }
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            startTime = timer.Elapsed.TotalMilliseconds;            

            var response = new WholeLineResponse
            {
                ContextTokensLength = maxContextLength,
                Generations = new List<List<string[]>>(),
                LogProbs = new List<List<float[]>>()
            };
            for (int batchIdx = 0; batchIdx < batchSize; batchIdx++)
            {
                response.Generations.Add(new List<string[]>());
                response.LogProbs.Add(new List<float[]>());
            }
            // Each batch entry only adds to its own lists, which were created beforehand, so
            // entries can be filled in parallel.
            Parallel.For(0, batchSize, batchIdx => {
                int updatedIndex = 0;
                for (int beamSizeIdx = 0; beamSizeIdx < predictions[batchIdx].Count(); beamSizeIdx++)
                {
                    // Empty beams are those rejected by the confidence check; they are skipped and
                    // do not count toward numberOfResults.
                    if (predictions[batchIdx][beamSizeIdx].Count > 0)
                    {
                        response.Generations[batchIdx].Add(predictions[batchIdx][beamSizeIdx].ToArray());
                        response.LogProbs[batchIdx].Add(subtokenScores[batchIdx][beamSizeIdx].ToArray());
                        updatedIndex++;
                        if (updatedIndex == numberOfResults)
                        {
                            break;
                        }
                    }
                }
            });

            postprocessingLatency += timer.Elapsed.TotalMilliseconds - startTime;

            // The three phase latencies are in milliseconds when passed to the counters.
            counters.SetLatencyCounterWithMultiplyByThousand(counters.preprocessLatencyCounter, preprocessingLatency);

            counters.SetLatencyCounterWithMultiplyByThousand(counters.onnxLatencyCounter, onnxLatency);

            counters.SetLatencyCounterWithMultiplyByThousand(counters.postprocessLatencyCounter, postprocessingLatency);

            return response;
        }


        private int GetLastPunctuationCharIndex(string[] inputs)
        {
            // Scans from the last decoded piece backwards and checks only the final character of
            // each piece.
            for(int i = inputs.Length - 1; i >= 0; i--)
            {
                if (Char.IsPunctuation(inputs[i][inputs[i].Length - 1]))
                {
                    return i;
                }
            }
            // Returns 0 when no piece ends in punctuation, so the prediction is cut to its first
            // piece.
            return 0;
        }

        private int GetIndexOfFirstEndOfLine(List<long> currentPreds, int eodToken)
        {
            for (int eodIndex = 0; eodIndex < currentPreds.Count; eodIndex++)
            {
                if (currentPreds[eodIndex] == eodToken)
                {
                    return eodIndex;
                }
            }
            // With no end-of-line token, the last index is returned so the whole sequence is kept;
            // an empty list gives -1.
            return currentPreds.Count - 1;
        }

        private WholeLineResponse ExecuteRequest(WholeLineRequest request, CodeGenerationConfig config, Stopwatch timer, Counters counters, CancellationToken cancellationToken)
        {
            var noOfReq = request.Contexts.Count;
            // Batch size and query counts are recorded per context, not per call.
            counters.inputBatchSizeCounter.Set(noOfReq);
            counters.overallQPSCounter.Increment(noOfReq);
            var startTime = timer.Elapsed.TotalMilliseconds;
            var (tokenIds, positionIds, attentionMasks, pastLayers, beamSelectIdx, logProbs, unfinishedSents, pastLogProbs) = Preprocess(request, config);
            cancellationToken.ThrowIfCancellationRequested();
            // This measures Preprocess alone; it is what the debug info reports, while the counter
            // receives the time BeamAutoregressiveGeneration spends building inputs.
            var preprocessingLatency = timer.Elapsed.TotalMilliseconds - startTime;
            var sentenceResults = BeamAutoregressiveGeneration(timer, counters, tokenIds, positionIds, attentionMasks, pastLayers, beamSelectIdx, logProbs, unfinishedSents, Enumerable.ToList(pastLogProbs), config, DecodingLengthPenalty, cancellationToken, out var onnxLatency, out var postprocessingLatency);

            if (CheckBoolDebugConfig(request.DebugConfig, LatencyLogDebugInput))
            {
                // The dictionary is created only when latency logs are requested; Execute adds its
                // E2E entry to it under the same condition.
                sentenceResults.DebugInfo = new Dictionary<string,string> {
                        { "PreprocessingLatency", preprocessingLatency.ToString() },
                        { "OnnxLatency", onnxLatency.ToString() },
                        { "PostprocessingLatency", postprocessingLatency.ToString() }
                };
            }
            return sentenceResults;
        }

        public CodeGenerator(LocalSystemContext systemContext)
        {
            // Default counters are created with no extra dimensions.
            var dimensions = new Dictionary<string, string>();
            defaultCounters = Counters.CreateDefaultCounters(systemContext.CounterFactory, dimensions);
        }

        /// <summary>
        /// Initialize the model
        /// </summary>
        /// <param name="modelArchivePath"></param>
        /// <param name="modelExtractionPath"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        public string Initialize(string modelArchivePath, string modelExtractionPath, CancellationToken cancellationToken)
        {
            if (isInitialized)
            {
                throw new ApplicationException("Model already initialized. Cannot call initialize multiple times!");
            }

            if (!File.Exists(modelArchivePath))
                throw new ApplicationException("Model archive not found.");

            cancellationToken.ThrowIfCancellationRequested();


            (var modelPath, var bpeFilePath, var topLiteralFilePath, var vocabFilePath, var modelMetaDataPath) = ExtractModel(modelArchivePath, modelExtractionPath);

            // ModelMetaData and the tokenizer are set before Warmup because Preprocess and
            // generation read them.
            ModelMetaData = LoadModelMetaData(modelMetaDataPath);
            inferenceSession = OnnxSessionFactory.BuildInferenceSession(modelPath, OnnxSessionFactory.ProcessorType.CPU);

            tokenizer = new BlingFireTokenizer(bpeFilePath, vocabFilePath, "");

            // A cancellation during warm-up is caught, so the model is still marked initialized;
            // any other failure propagates and leaves isInitialized false.
            try
            {
                // JIT the routine first
                Warmup(cancellationToken);
            }
            catch(OperationCanceledException)
            {
                // Do nothing
            }
            isInitialized = true;
            // The literal file path is only returned to the caller; this class does not read it.
            return topLiteralFilePath;
        }

        /// <summary>
        /// Extracts the model
        /// </summary>
        /// <param name="modelPath"></param>
        /// <param name="modelExtractionPath"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationException"></exception>
        internal static (string, string, string, string, string) ExtractModel(string modelPath, string modelExtractionPath)
        {
            // The folder is created if missing and the archive is extracted into it, overwriting
            // files of the same names.
            using (ZipArchive archive = ZipFile.OpenRead(modelPath))
            {
                if (!Directory.Exists(modelExtractionPath))
                {
                    Directory.CreateDirectory(modelExtractionPath);
                }
                archive.ExtractZipWithOverwrite(modelExtractionPath);

                // Paths are built from fixed file names in the extraction folder; the files'
                // existence is not checked here.
                var onnxModelPath = Path.Combine(modelExtractionPath, "composeModelQuantized.onnx");
                var bpeFilePath = Path.Combine(modelExtractionPath, "bpe.bin");
                var topLiteralFilePath = Path.Combine(modelExtractionPath, "TopLiterals.json");
                var vocabFilePath = Path.Combine(modelExtractionPath, "vocab.txt");            
                var modelMetaDataPath = Path.Combine(modelExtractionPath, "metadata.json");
                return (onnxModelPath, bpeFilePath, topLiteralFilePath, vocabFilePath, modelMetaDataPath);
            }
        }

        private static OnnxModelMetaData LoadModelMetaData(string modelMetaDataPath)
        {
            // The metadata file is read as JSON into an OnnxModelMetaData.
            return JsonConvert.DeserializeObject<OnnxModelMetaData>(File.ReadAllText(modelMetaDataPath));
        }

        /// <summary>
        /// Executes the code completion task
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public WholeLineResponse Execute(WholeLineRequest input, CodeGenerationConfig config, CancellationToken cancellationToken)
        {
            var timer = Stopwatch.StartNew();
            // Defaults are in place before the try, so an exception from GetCustomizedCounters is
            // still counted, on the default set.
            var counters = defaultCounters;

            try
            {
                counters = GetCustomizedCounters(input.CounterDimensions);

                counters.totalInstanceCallsPerSecCounter.Increment(1);

                var response = ExecuteRequest(input, config, timer, counters, cancellationToken);

                var e2eMilliseconds = timer.Elapsed.TotalMilliseconds;

                // End-to-end latency covers the whole request from the start of the stopwatch,
                // preprocessing, ONNX runs and postprocessing together.
                counters.SetLatencyCounterWithMultiplyByThousand(counters.e2eLatencyCounter, e2eMilliseconds);

                if (CheckBoolDebugConfig(input.DebugConfig, LatencyLogDebugInput))
                {
                    // The indexer adds this key to the dictionary that ExecuteRequest created
                    // under the same debug condition.
                    response.DebugInfo["E2ELatency"] =  e2eMilliseconds.ToString();
                }

                return response;
            }
            catch
            {
                // Every failure, cancellation included, is counted as a model error and then
                // rethrown unchanged.
                counters.modelErrorCounter.Increment(1);
                throw;
            }
        }

        /// <summary>
        /// Warmup
        /// </summary>
        /// <param name="cancellationToken"></param>
        private void Warmup( CancellationToken cancellationToken)
        {
            for (var i = 0; i < WarmupCount; i++)
            {
                // The sample request has an empty extended context, so Preprocess takes its
                // main-context-only branch; this run also sends the first request through the
                // session.
                Execute(SampleRequest, new CodeGenerationConfig() { OutputSeqLength = 10, EodToken = BlingFireTokenizer.EndOfLineTokenId, BeamSize = 4, MaxSequenceLength = 256, MaxExtendedContextSequenceLength = 128}, cancellationToken);
            }
        }

        private Counters GetCustomizedCounters(Dictionary<string, string> counterDimensions)
        {
            // A null or empty dimension map uses the default counters without touching the cache.
            if (counterDimensions == null || counterDimensions.Keys.Count == 0)
            {
                return defaultCounters;
            }

            // Keys and values are lower-cased and sorted by key, so the same dimensions in any
            // order or case share one counter set.
            var orderedDimensions = counterDimensions.OrderBy(p => p.Key.ToLower()).Select(d => new KeyValuePair<string, string>(d.Key.ToLower(), d.Value.ToLower())).ToList();

            // For example, {Region: West, App: X} becomes the key "app=x,region=west".
            var key = string.Join(",", orderedDimensions.Select(x => $"{x.Key}={x.Value}").ToArray());

            // Locked so that concurrent first uses create one set, and the factory's list is
            // never added to by two threads at once.
            lock (customizedCounters)
            {
                if (!customizedCounters.TryGetValue(key, out var cachedCounter))
                {
                    cachedCounter = Counters.CreateCustomizedCounters(orderedDimensions, defaultCounters);
                    customizedCounters.TryAdd(key, cachedCounter);
                }

                return cachedCounter;
            }
        }

        private bool CheckBoolDebugConfig(Dictionary<string, string> debugConfig, string key)
        {
            // debug infos not present in response
            if (debugConfig != null)
            {
                // Returns true only when the key is present and its value lower-cases to "true"; a
                // null map gives false.
                if (debugConfig.ContainsKey(key ?? "") && String.Equals(debugConfig[key].ToLower(), "true"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
