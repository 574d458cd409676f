// Stand-in for the BlingFire tokenizer (package BlingFireNuget), which is not served here.
// It holds only the members that BlingFireTokenizer calls. Its model file is a vocabulary list
// in vocab.txt's layout: one token a line, the token being the text before the tab, with "▁"
// standing for a space; a token's id is its line number. Text is cut greedily into the longest
// tokens that the model holds.
namespace BlingFire
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;

    public static class BlingFireUtils
    {
        private static readonly ConcurrentDictionary<ulong, Model> models = new ConcurrentDictionary<ulong, Model>();
        private static long lastHandle;

        private sealed class Model
        {
            public readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
            public int MaxTokenLength;
        }

        public static ulong LoadModel(string modelFile)
        {
            var model = new Model();
            var lines = File.ReadAllLines(modelFile);
            for (int id = 0; id < lines.Length; id++)
            {
                var tab = lines[id].IndexOf('\t');
                var token = (tab < 0 ? lines[id] : lines[id].Substring(0, tab)).Replace("▁", " ");
                if (token.Length > 0 && model.Ids.TryAdd(token, id))
                {
                    model.MaxTokenLength = Math.Max(model.MaxTokenLength, token.Length);
                }
            }

            var handle = (ulong)Interlocked.Increment(ref lastHandle);
            models[handle] = model;
            return handle;
        }

        public static int TextToIds(ulong modelHandle, byte[] text, int textLength, int[] ids, int maxIdsLength, int unkId)
        {
            var model = models[modelHandle];
            var input = Encoding.UTF8.GetString(text, 0, textLength);
            int count = 0;
            for (int start = 0; start < input.Length && count < maxIdsLength;)
            {
                int length = Math.Min(model.MaxTokenLength, input.Length - start);
                while (length > 0 && !model.Ids.ContainsKey(input.Substring(start, length)))
                {
                    length--;
                }

                ids[count++] = length > 0 ? model.Ids[input.Substring(start, length)] : unkId;
                start += Math.Max(length, 1);
            }

            return count;
        }

        public static void FreeModel(ulong modelHandle)
        {
            models.TryRemove(modelHandle, out _);
        }
    }
}
