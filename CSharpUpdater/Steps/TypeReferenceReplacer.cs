/*
 * Replaces each reference to a type that a TypesToReplace rule names by the rule's target type,
 * qualified as the file's usings require. Simple, qualified, generic and member-access names are
 * matched by the type they bind to; attribute names bind to a constructor, whose type is used.
 * A generic name keeps its type arguments, which are walked in turn.
 */
using System.Linq;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	class TypeReferenceReplacer : UpdaterASTVisitorBase
	{
		public TypeReferenceReplacer(CSharpUpdaterContext context) : base(context)
		{
		}

		/// <summary>
		/// `var` binds to the type it infers, but names none, so it is kept.
		/// </summary>
		public override void VisitIdentifierName(IdentifierNameSyntax node)
		{
			if (!node.IsVar)
				ReplaceIfConfigured(node, node);
		}

		public override void VisitGenericName(GenericNameSyntax node)
		{
			if (!ReplaceIfConfigured(node, node))
				base.VisitGenericName(node);
		}

		public override void VisitQualifiedName(QualifiedNameSyntax node)
		{
			if (!ReplaceIfConfigured(node, node.Right))
				base.VisitQualifiedName(node);
		}

		public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
		{
			if (!ReplaceIfConfigured(node, node.Name))
				base.VisitMemberAccessExpression(node);
		}

		/// <summary>
		/// Overwrites the whole name, qualifier included, up to the end of its last identifier.
		/// Returns true when the name was replaced, so its parts are not visited again.
		/// </summary>
		bool ReplaceIfConfigured(ExpressionSyntax node, SimpleNameSyntax lastName)
		{
			var resolved = TypeSymbolInfoFor(node);
			var symbol = resolved.Symbol ?? resolved.CandidateSymbols.FirstOrDefault();
			if (symbol is IMethodSymbol constructor && constructor.MethodKind == MethodKind.Constructor && node.Parent is AttributeSyntax)
				symbol = constructor.ContainingType;

			if (!(symbol is INamedTypeSymbol type))
				return false;

			var source = type.OriginalDefinition.AsTypeReferenceSpec();
			var config = Configuration.TypesToReplace.FirstOrDefault(candidate => candidate.Source.Matches(source));
			if (config == null)
				return false;

			UpdateCollector.Replace(node.AsSourceRangeWithExplicitEndLocation(lastName.Identifier), SourceNameFor(config.Target, node));

			if (lastName is GenericNameSyntax generic)
				Visit(generic.TypeArgumentList);
			return true;
		}
	}
}
