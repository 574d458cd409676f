/*
 * Rewrites C# source into the normalized form the model reads. The text is parsed with Roslyn,
 * StringNormalizationSyntaxRewriter drops comments and replaces literals with placeholders, and
 * whitespace is rebuilt with four-space indents and "\n" line ends. Both constructors only set up
 * that rewriter from sets of frequent literals.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Newtonsoft.Json;
    using System;

    public class CsharpContextNormalizer
    {
        private static readonly string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private readonly StringNormalizationSyntaxRewriter stringNormalizationSyntaxRewriter;
        private const string EOL = "\n";

        public CsharpContextNormalizer(string topLiteralsFile)
        {
            // The JSON must hold "str", "num" and "char" lists; a missing key throws
            // KeyNotFoundException.
            var topLiterals = DeserializeJson<Dictionary<string, List<string>>>(File.ReadAllText(topLiteralsFile));
            stringNormalizationSyntaxRewriter = new StringNormalizationSyntaxRewriter(topLiterals["str"], topLiterals["num"], topLiterals["char"]);
        }

        public CsharpContextNormalizer(HashSet<string> topStrLit, HashSet<string> topNumLit, HashSet<string> topCharLit)
        {
            stringNormalizationSyntaxRewriter = new StringNormalizationSyntaxRewriter(topStrLit, topNumLit, topCharLit);
        }

        public string NormalizeText(string text)
        {
            var node = CodeToSyntaxNode(text);
            node = stringNormalizationSyntaxRewriter.Visit(node);
            // All original spacing and line breaks are replaced, so the output layout depends only
            // on the tokens.
            node = node.NormalizeWhitespace("    ", EOL);
            var normalizedContext = node.ToFullString();

            // Trailing spaces are ignored, so "x;\n   " still counts as ending in a newline. That
            // newline is added back if the rebuilt text lacks it.
            text = text.TrimEnd(' ');
            if (text.EndsWith("\n") && !normalizedContext.EndsWith("\n"))
            {
                normalizedContext = normalizedContext + "\n";
            }
            return normalizedContext;
        }

        public SyntaxToken NormalizeToken(SyntaxToken node)
        {
            // Only this token is rewritten, with no whitespace rebuild.
            return stringNormalizationSyntaxRewriter.VisitToken(node);
        }

        /// <summary>
        /// Converts a piece of code into Roslyn's syntax tree, ignoring any compiler-level errors
        /// Needed to be able to reconstruct approximate whitespace in tokens in label sequence
        /// </summary>
        /// <param name="text">The text to convert</param>
        /// <returns>The root of the syntax tree</returns>
        private static SyntaxNode CodeToSyntaxNode(string text)
        {
            return CSharpSyntaxTree.ParseText(text, new CSharpParseOptions(LanguageVersion.Latest)).GetRoot();
        }

        private static T DeserializeJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
