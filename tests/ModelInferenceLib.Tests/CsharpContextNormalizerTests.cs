/*
 * Checks CsharpContextNormalizer on each literal kind: top literals keep their text inside the
 * tag, other literals get a bare tag, and comments and extra spaces are dropped. The second test
 * checks that building another normalizer leaves the first one's top-literal sets unchanged.
 */
namespace ModelInferenceLib.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference;
    using Xunit;

    public class CsharpContextNormalizerTests
    {
        [Fact]
        public void ReplacesLiteralsByTagsAndDropsComments()
        {
            var topLiterals = Path.Combine(Directory.CreateTempSubdirectory().FullName, "TopLiterals.json");
            File.WriteAllText(topLiterals, "{\"str\": [\"a b\"], \"num\": [\"1\"], \"char\": [\"x\"]}");
            var normalizer = new CsharpContextNormalizer(topLiterals);

            var text = normalizer.NormalizeText("var s = \"a b\" + \"zz\"+@\"a b\"; // note\nint  n = 1 + 2;\nchar c = 'x', d = 'y';\n");

            // "a b" is a top string, so it keeps its text, with the space written as U+0020. The
            // verbatim @"a b" still gets a bare tag, as do "zz", 2 and 'y'.
            Assert.Equal("var s = <STR_LIT:aU+0020b> + <STR_LIT> + <STR_LIT>;\nint n = <NUM_LIT:1> + <NUM_LIT>;\nchar c = '<CHAR_LIT:x>', d = '<CHAR_LIT>';\n", text);
            Assert.Equal("<NUM_LIT:1>", normalizer.NormalizeToken(SyntaxFactory.ParseToken("1")).Text);
        }

        [Fact]
        public void EachNormalizerKeepsItsOwnTopLiterals()
        {
            var first = new CsharpContextNormalizer(new HashSet<string> { "hi" }, new HashSet<string>(), new HashSet<string>());
            new CsharpContextNormalizer(new HashSet<string>(), new HashSet<string>(), new HashSet<string>());

            Assert.Equal("var s = <STR_LIT:hi>;", first.NormalizeText("var s = \"hi\";"));
        }
    }
}
