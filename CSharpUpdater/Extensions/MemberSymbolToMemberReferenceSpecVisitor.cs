/*
 * Turns a method, property, field or event symbol into a MemberReferenceSpec, from its original
 * definition, so a generic member is described by its type parameters. A reduced extension
 * method is described by its static declaration. Other symbols give null.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Extensions {
	class MemberSymbolToMemberReferenceSpecVisitor : SymbolVisitor<MemberReferenceSpec> {
		public static readonly MemberSymbolToMemberReferenceSpecVisitor Instance =
			new MemberSymbolToMemberReferenceSpecVisitor();

		public override MemberReferenceSpec VisitMethod(IMethodSymbol symbol) {
			var method = (symbol.ReducedFrom ?? symbol).OriginalDefinition;
			return new MemberReferenceSpec(method.ContainingType.AsTypeReferenceSpec(), method.Name, method.ReturnType.AsTypeReferenceSpec(), true, ParameterTypes(method.Parameters)) {
				GenericArguments = method.TypeParameters.Select(tp => tp.Name).ToList()
			};
		}

		public override MemberReferenceSpec VisitProperty(IPropertySymbol symbol) {
			var property = symbol.OriginalDefinition;
			return new MemberReferenceSpec(property.ContainingType.AsTypeReferenceSpec(), property.Name, property.Type.AsTypeReferenceSpec(), false, ParameterTypes(property.Parameters));
		}

		public override MemberReferenceSpec VisitField(IFieldSymbol symbol) {
			var field = symbol.OriginalDefinition;
			return new MemberReferenceSpec(field.ContainingType.AsTypeReferenceSpec(), field.Name, field.Type.AsTypeReferenceSpec(), false, new List<TypeReferenceSpec>());
		}

		public override MemberReferenceSpec VisitEvent(IEventSymbol symbol) {
			var evt = symbol.OriginalDefinition;
			return new MemberReferenceSpec(evt.ContainingType.AsTypeReferenceSpec(), evt.Name, evt.Type.AsTypeReferenceSpec(), false, new List<TypeReferenceSpec>());
		}

		static IList<TypeReferenceSpec> ParameterTypes(ImmutableArray<IParameterSymbol> parameters) {
			return parameters.Select(p => p.Type.AsTypeReferenceSpec()).ToList();
		}
	}
}
