/*
 * Equality for qualified names by their text, and for type symbols by symbol identity.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Common {
	/// <summary>
	/// Names are compared by their text, so the same written name from different nodes or files
	/// counts as one key.
	/// </summary>
	class IdentifierComparer : IEqualityComparer<QualifiedNameSyntax> {
		public static readonly IdentifierComparer Instance = new IdentifierComparer();

		public bool Equals(QualifiedNameSyntax x, QualifiedNameSyntax y) {
			// Two null names are equal, while a null and a non-null name are not.
			return x?.ToString() == y?.ToString();
		}

		/// <summary>
		/// The hash comes from the same text as Equals, so names that are equal hash alike.
		/// </summary>
		public int GetHashCode(QualifiedNameSyntax node) {
			return node.ToString().GetHashCode();
		}
	}

	/// <summary>
	/// Compares through SymbolEqualityComparer.Default, so two symbol objects for one type are
	/// equal.
	/// </summary>
	class TypeSymbolComparer : IEqualityComparer<ITypeSymbol> {
		public bool Equals(ITypeSymbol x, ITypeSymbol y) {
			return SymbolEqualityComparer.Default.Equals(x, y);
		}

		public int GetHashCode(ITypeSymbol type) {
			return SymbolEqualityComparer.Default.GetHashCode(type);
		}
	}
}
