/*
 * Tells whether a member access chain may hold a type reference: its leftmost part is a name that
 * binds to a namespace or a type, or binds to nothing (as a moved type does). A chain that starts
 * from a local, a field, `this` or a call holds none.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Common {
	static class CandidateExpressionEvaluator {
		public static bool HasPotentialTypeReferenceToUpdate(MemberAccessExpressionSyntax node, SemanticModel model) {
			ExpressionSyntax leftmost = node;
			while (leftmost is MemberAccessExpressionSyntax access)
				leftmost = access.Expression;

			if (!(leftmost is SimpleNameSyntax))
				return false;

			var symbol = model.GetSymbolInfo(leftmost).Symbol;
			return symbol == null || symbol is INamespaceOrTypeSymbol;
		}
	}
}
