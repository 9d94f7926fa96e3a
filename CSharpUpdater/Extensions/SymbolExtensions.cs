/*
 * Converts Roslyn symbols into the configuration framework's reference specs so they can be
 * matched against configured types and members. Array and pointer types convert their inner type
 * and set a flag on it. Nested types record a declaring type instead of a namespace.
 * IsSameOrSubTypeOf converts each class on the base chain and asks the candidate spec to match it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Extensions {
	static class SymbolExtensions {
		/// <summary>
		/// SingleOrDefault throws when more than one method satisfies the predicate, so the
		/// predicate must single out one overload; it gives null when none does.
		/// </summary>
		public static IMethodSymbol FindMethod(this ITypeSymbol type, Func<IMethodSymbol, bool> predicate) {
			return type.GetMembers()
			           .Where(member => member.Kind == SymbolKind.Method)
			           .Cast<IMethodSymbol>()
			           .SingleOrDefault(predicate);
		}

		public static bool IsSameOrSubTypeOf(this ITypeSymbol type, TypeReferenceSpec candidateBaseType) {
			while (type != null) {
				if (candidateBaseType.Matches(type.AsTypeReferenceSpec()))
					return true;

				// Only base classes are walked, so implemented interfaces are never compared; the
				// loop ends once BaseType is null.
				type = type.BaseType;
			}

			return false;
		}

		public static MemberReferenceSpec AsMemberReferenceSpec(this ISymbol self) {
			return self.Accept(MemberSymbolToMemberReferenceSpecVisitor.Instance);
		}

		public static TypeReferenceSpec AsTypeReferenceSpec(this ISymbol self) {
			var typeSymbol = self as ITypeSymbol;
			return typeSymbol != null ? typeSymbol.AsTypeReferenceSpec() : null;
		}

		public static TypeReferenceSpec AsTypeReferenceSpec(this ITypeSymbol self) {
			if (self is IArrayTypeSymbol arrayType) {
				var spec = arrayType.ElementType.AsTypeReferenceSpec();
				// The flag goes on the element type's spec and the rank is not kept, so int[] and
				// a two-dimensional int array give the same spec.
				spec.IsArray = true;
				return spec;
			}

			if (self is IPointerTypeSymbol pointerType) {
				var spec = pointerType.PointedAtType.AsTypeReferenceSpec();
				spec.IsPointer = true;
				return spec;
			}

			// Only top-level types carry a namespace here; a nested type gets null and reaches its
			// namespace through DeclaringType.
			var result = new TypeReferenceSpec(null,
				                  self.ContainingType == null ? self.ContainingNamespace.NamespaceNameOrNull() : null, self.Name) {
				                  GenericArguments = GenericArgumentsFor(self)
			                  };

			if (self.Kind != SymbolKind.TypeParameter && self.ContainingType != null)
				result.DeclaringType = self.ContainingType.AsTypeReferenceSpec();
			return result;
		}

		public static string NamespaceNameOrNull(this INamespaceSymbol ns) {
			return ns == null
				? null
				: ns.IsGlobalNamespace ? null : ns.ToDisplayString();
		}

		/// <summary>
		/// A type parameter gives null, and a non-generic named type gives an empty list.
		/// </summary>
		private static IList<string> GenericArgumentsFor(ITypeSymbol type) {
			return !(type is INamedTypeSymbol namedType)
				? null
				: namedType.TypeArguments.Select(ta => ta.AsTypeReferenceSpec().QualifiedName).ToList();
		}
	}
}
