/*
 * Turns source text into BlingFire token ids and back. The constructor loads a tokenizer model and
 * a vocabulary whose line order gives each id its string. Encode converts one line's UTF-8 bytes
 * to ids, EncodeMultipleLines joins the per-line results with EndOfLineTokenId, and Decode maps
 * ids back through the vocabulary. The native model handle is held from construction until Dispose
 * frees it.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using BlingFire;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class BlingFireTokenizer : IDisposable
    {
        private ulong modelHandle;
        private string[] vocabs;
        /// <summary>
        /// Directory of the executing assembly, used as the second place to look for relative model
        /// and vocabulary paths.
        /// </summary>
        private string assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        public const int EndOfLineTokenId = 1;

        public BlingFireTokenizer(string modelFile = @"models\bpe.bin", string vocabFile = @"models\vocab.txt", string analyzerName = "")
        {
            // A path that does not exist as given is retried under the assembly directory; the
            // model path is not checked again before loading.
            if (!File.Exists(modelFile))
            {
                modelFile = Path.Combine(assemblyPath, modelFile);
            }
            modelHandle = BlingFireUtils.LoadModel(modelFile);

            if (!File.Exists(vocabFile))
            {
                vocabFile = Path.Combine(assemblyPath, vocabFile);
                if (!File.Exists(vocabFile))
                {
                    if (analyzerName == "intellisense-members-lstm2")
                    {
                        // For this analyzer a missing vocabulary is accepted: construction ends
                        // with the model loaded and vocabs left unset.
                        return;
                    }
                    // The handle is freed before throwing, so a failed constructor does not keep
                    // the native model.
                    BlingFireUtils.FreeModel(modelHandle);
                    throw new FileNotFoundException("vocab.txt is not found! Please make sure that vocab.txt exists in model file.");
                }
            }
            // Line n of the file decodes id n. Only the text before the first tab is kept and each
            // "▁" becomes a space; a line without a tab makes Substring throw.
            vocabs = File.ReadAllLines(vocabFile).Select(s => s.Substring(0, s.IndexOf('\t')).Replace("▁", " ")).ToArray();
        }

        public int[] EncodeMultipleLines(string context)
        {
            if (string.IsNullOrEmpty(context))
            {
                return Array.Empty<int>();
            }

            // Split context by "\n", tokenize each one, concatenate them by putting {EndOfLineTokenId} between.
            if (context.Contains('\n'))
            {
                // Blank lines are skipped, so "ab\n\ncd\n" gives Encode("ab"), 1, Encode("cd"), 1.
                var contextLines = context.Split('\n');
                var ids = new List<int>();
                foreach (var contextLine in contextLines)
                {
                    if (!string.IsNullOrEmpty(contextLine))
                    {
                        ids.AddRange(Encode(contextLine));
                        ids.Add(EndOfLineTokenId);
                    }
                }

                // Remove duplicated {EndOfLineTokenId} when required.
                if (!context.EndsWith("\n"))
                {
                    // A context such as "ab\ncd" ends with a non-empty segment, so the list holds
                    // at least that segment's separator. Dropping it leaves Encode("ab"), 1,
                    // Encode("cd").
                    ids.RemoveAt(ids.Count - 1);
                }

                return ids.ToArray();
            }

            return Encode(context);
        }

        public int[] Encode(string context)
        {
            if (string.IsNullOrEmpty(context))
            {
                return Array.Empty<int>();
            }

            byte[] buff = Encoding.UTF8.GetBytes(context);

            // The output buffer has one slot per UTF-8 byte, and the returned count trims it.
            int[] ids = new int[buff.Length];
            int idsLen = BlingFireUtils.TextToIds(modelHandle, buff, buff.Length, ids, ids.Length, 0);

            // A negative length signals failure.
            if (idsLen < 0)
            {
                throw new InvalidOperationException("The tokenizer failed to encode the context.");
            }
            Array.Resize(ref ids, idsLen);

            return ids;
        }

        public string Decode(int id)
        {
            // An id outside the vocabulary throws IndexOutOfRangeException.
            return vocabs[id];
        }

        public string[] Decode(int[] ids)
        {
            var tokens = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                tokens[i] = Decode(ids[i]);
            }

            return tokens;
        }

        public string[] Decode(IEnumerable<int> ids)
        {
            return Decode(ids.ToArray());
        }

        public void Dispose()
        {
            BlingFireUtils.FreeModel(modelHandle);
        }
    }
}
