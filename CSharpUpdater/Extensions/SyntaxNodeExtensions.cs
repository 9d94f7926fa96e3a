/*
 * Converts Roslyn locations into the framework's source positions and ranges. Roslyn counts lines
 * and columns from 0 and ends a span just past its last character; a SourcePosition counts both
 * from 1, and a SourceRange ends on its last character. A range covers exactly the node's or
 * token's text, without trivia.
 */
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Extensions {
	static class SyntaxNodeExtensions {
		public static SourceRange AsSourceRange(this SyntaxNode node) {
			return node.GetLocation().GetLineSpan().AsSourceRange();
		}

		public static SourceRange AsSourceRange(this SyntaxToken token) {
			return token.GetLocation().GetLineSpan().AsSourceRange();
		}

		public static SourceRange AsSourceRange(this FileLinePositionSpan span) {
			return new SourceRange(span.StartLinePosition.AsSourcePosition(), span.EndLinePosition.AsSourcePositionOffsetedByOne());
		}

		/// <summary>
		/// From the node's start to the end of the given token, such as a generic name's identifier.
		/// </summary>
		public static SourceRange AsSourceRangeWithExplicitEndLocation(this SyntaxNode node, SyntaxToken end) {
			return new SourceRange(node.AsSourceRange().Start, end.AsSourceRange().End);
		}

		public static SourcePosition AsSourcePosition(this LinePosition position) {
			return new SourcePosition(position.Line + 1, position.Character + 1);
		}

		/// <summary>
		/// For a span's end, which Roslyn places just past the last character: only the line is
		/// offset by one, so the column lands on the last character.
		/// </summary>
		public static SourcePosition AsSourcePositionOffsetedByOne(this LinePosition position) {
			return new SourcePosition(position.Line + 1, position.Character);
		}

		public static string PathAndLocation(this SyntaxNode node) {
			var span = node.GetLocation().GetLineSpan();
			return $"{span.Path}({span.StartLinePosition.Line + 1},{span.StartLinePosition.Character + 1})";
		}
	}
}
