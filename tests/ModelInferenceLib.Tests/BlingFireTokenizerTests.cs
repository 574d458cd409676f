/*
 * Builds a tokenizer from a small vocabulary file, passing that one file as both arguments. It
 * checks that lines are encoded with an end-of-line id between them and decoded back to token
 * text, and that a missing second file throws.
 */
namespace ModelInferenceLib.Tests
{
    using System.IO;
    using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference;
    using Xunit;

    public class BlingFireTokenizerTests
    {
        [Fact]
        public void EncodesLinesAndDecodesTokens()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var vocab = Path.Combine(folder, "vocab.txt");
            File.WriteAllLines(vocab, new[] { "<unk>\t0", "<eol>\t0", "int\t-1", "▁x\t-2", "x\t-3", ";\t-4", "i\t-5", "n\t-6", "t\t-7" });
            using var tokenizer = new BlingFireTokenizer(vocab, vocab);

            var ids = tokenizer.EncodeMultipleLines("int x;\nx");

            // Ids are vocabulary line numbers, and the longest token wins: int gives 2, not i, n,
            // t (6, 7, 8).
            Assert.Equal(new[] { 2, 3, 5, BlingFireTokenizer.EndOfLineTokenId, 4 }, ids);
            Assert.Equal(new[] { "int", " x", ";", "<eol>", "x" }, tokenizer.Decode(ids));
            Assert.Throws<FileNotFoundException>(() => new BlingFireTokenizer(vocab, Path.Combine(folder, "missing.txt")));
        }
    }
}
