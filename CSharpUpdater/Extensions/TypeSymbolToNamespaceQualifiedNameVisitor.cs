/*
 * Builds a type's name prefixed with its full namespace path by visiting the symbol recursively.
 * Each namespace adds its name and a dot, and the global namespace adds nothing, so containing
 * types and type arguments are left out.
 */
using System;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Extensions {
	class TypeSymbolToNamespaceQualifiedNameVisitor : SymbolVisitor<string> {
		public static readonly TypeSymbolToNamespaceQualifiedNameVisitor Instance =
			new TypeSymbolToNamespaceQualifiedNameVisitor();

		public override string VisitPointerType(IPointerTypeSymbol symbol) {
			return symbol.PointedAtType.Accept(this) + " *";
		}

		public override string VisitArrayType(IArrayTypeSymbol symbol) {
			var elementTypeName = symbol.ElementType.Accept(this);
			var arrayDeclaration = "";
			// This writes one bracket pair per rank, so a two-dimensional int array becomes
			// System.Int32[][].
			for (var i = 0; i < symbol.Rank; i++)
				arrayDeclaration += "[]";
			return elementTypeName + arrayDeclaration;
		}

		public override string VisitNamedType(INamedTypeSymbol symbol) {
			return symbol.ContainingNamespace.Accept(this) + symbol.Name;
		}

		public override string VisitNamespace(INamespaceSymbol symbol) {
			if (symbol.IsGlobalNamespace)
				return String.Empty;

			var namespaceName = symbol.Name + ".";
			return symbol.ContainingNamespace.Accept(this) + namespaceName;
		}

		public override string VisitTypeParameter(ITypeParameterSymbol symbol) {
			return symbol.Name;
		}
	}
}
