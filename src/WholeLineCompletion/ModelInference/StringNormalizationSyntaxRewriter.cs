/*
 * Roslyn rewriter that deletes comment trivia and replaces string, numeric and character literals
 * with placeholders such as <STR_LIT>, <NUM_LIT> and '<CHAR_LIT>'. A literal whose text is in the
 * matching set of frequent values keeps that value inside the placeholder. All other tokens pass
 * to the base rewriter, which is where their trivia reaches VisitTrivia.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using System.Collections.Generic;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using System.Linq;

    internal class StringNormalizationSyntaxRewriter : CSharpSyntaxRewriter
    {
        private readonly HashSet<string> _topStrLit;
        private readonly HashSet<string> _topNumLit;
        private readonly HashSet<string> _topCharLit;

        /// <summary>
        /// Null sequences become empty sets, so every literal then gets the plain placeholder.
        /// </summary>
        public StringNormalizationSyntaxRewriter(IEnumerable<string> topStrLit = null, IEnumerable<string> topNumLit = null, IEnumerable<string> topCharLit = null, bool visitIntoStructuredTrivia = false)
            : this(new HashSet<string>(topStrLit ?? Enumerable.Empty<string>()), new HashSet<string>(topNumLit ?? Enumerable.Empty<string>()), new HashSet<string>(topCharLit ?? Enumerable.Empty<string>()), visitIntoStructuredTrivia)
        {
        }

        public StringNormalizationSyntaxRewriter(HashSet<string> topStrLit, HashSet<string> topNumLit, HashSet<string> topCharLit, bool visitIntoStructuredTrivia = false) : base(visitIntoStructuredTrivia)
        {
            _topStrLit = topStrLit;
            _topNumLit = topNumLit;
            _topCharLit = topCharLit;
        }

        public override SyntaxTrivia VisitTrivia(SyntaxTrivia trivia)
        {
            if (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia)                     // // COMMENT
                || trivia.IsKind(SyntaxKind.MultiLineCommentTrivia)                   // /* COMMENT */
                || trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia)     // /// COMMENT
                || trivia.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia))     // /** COMMENT */
            {
                // Returning default trivia drops only the comment; whitespace and line breaks
                // around it remain.
                return default;
            }

            return base.VisitTrivia(trivia);
        }

        public override SyntaxToken VisitToken(SyntaxToken token)
        {
            // Keep the delimiters of interpolated strings as they are
            if (token.IsKind(SyntaxKind.InterpolatedStringEndToken) || token.IsKind(SyntaxKind.InterpolatedStringStartToken))
            {
                return token;
            }

            // Process STR and INTERPOLATION_STRING tokens
            if (token.IsKind(SyntaxKind.StringLiteralToken) || token.IsKind(SyntaxKind.InterpolatedStringTextToken))
            {
                var normalizedToken = "<STR_LIT>";
                // Verbatim strings, whose text starts with @, always get the plain <STR_LIT>.
                if (token.Text.Length == 0 || token.Text[0] != '@') // don't mess with string literal string values
                {
                    // check for local values
                    var strVal = token.Text.Trim('\"');
                    if (_topStrLit.Contains(strVal))
                    {
                        // Spaces are written as U+0020: "hello world" becomes
                        // <STR_LIT:helloU+0020world>.
                        normalizedToken = "<STR_LIT:" + strVal.Replace(" ", "U+0020") + ">";
                    }
                }

                // Here and in the numeric and character cases the original trivia is copied
                // without being visited, so VisitTrivia does not run on it.
                return SyntaxFactory.Token(token.LeadingTrivia, token.Kind(), normalizedToken, normalizedToken, token.TrailingTrivia);
            }

            // Process NUM tokens
            if (token.IsKind(SyntaxKind.NumericLiteralToken))
            {
                var normalizedToken = "<NUM_LIT>";
                // The lookup uses the literal's exact text, so 10 and 0xA are different entries;
                // 42 in the set gives <NUM_LIT:42>.
                if (_topNumLit.Contains(token.Text))
                {
                    normalizedToken = "<NUM_LIT:" + token.Text + ">";
                }
                return SyntaxFactory.Literal(token.LeadingTrivia, normalizedToken, 0, token.TrailingTrivia);
            }

            // Process Char tokens
            if (token.IsKind(SyntaxKind.CharacterLiteralToken))
            {
                var normalizedToken = "\'<CHAR_LIT>\'";
                // Spaces become U+0020 before the quotes are trimmed, so ' ' is looked up as
                // U+0020 and 'a' as a.
                var charVal = token.Text.Replace(" ", "U+0020").Trim('\'');
                if (_topCharLit.Contains(charVal))
                {
                    normalizedToken = "\'<CHAR_LIT:" + charVal + ">\'";
                }

                return SyntaxFactory.Literal(token.LeadingTrivia, normalizedToken, ' ', token.TrailingTrivia);
            }

            // Here the base rewriter visits the token's trivia, so comments attached to
            // non-literal tokens reach VisitTrivia.
            return base.VisitToken(token);
        }
    }
}
