/*
 * Redirects references to configured old members onto a new member, written with its declaring
 * type qualified as needed. CandidateConfigurationsMatchingMemberName narrows the configured rules
 * by member name and ConfigFor picks the rule matching the resolved member.
 * ApplyNonTrivialReplacement then computes the source range to overwrite and the qualified target
 * text, records the edit in UpdateCollector, and may request another update round.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	class MemberReferenceReplacer : MemberReferenceReplacerBase<MemberReferenceReplacementConfig>
	{
		public MemberReferenceReplacer(CSharpUpdaterContext context) : base(context)
		{
		}

		protected override MemberReferenceReplacementConfig ConfigFor(IEnumerable<MemberReferenceReplacementConfig> candidates, MemberReferenceSpec member)
		{
			return candidates.FindMatch(member);
		}

		protected override IEnumerable<MemberReferenceReplacementConfig> CandidateConfigurationsMatchingMemberName(string name)
		{
			return
				from mrr in Configuration.MemberReferencesToReplace
				where mrr.Source.MemberName == name
				select mrr;
		}

		protected override void ApplyNonTrivialReplacement(SimpleNameSyntax node, SymbolInfo resolved, MemberReferenceReplacementConfig config)
		{
			SourceRange replacementRange = ReplacementRangeFor(resolved.Symbol, node, config);
			SemanticModel semanticModel = GetSemanticModel(node.SyntaxTree);
			string fullyQualifiedName = ReplacementFullyQualifiedNameFor(resolved.Symbol, config, semanticModel);
			UpdateCollector.Replace(replacementRange, fullyQualifiedName);
			// Lets a rule ask for another update round after this edit.
			RequiresAnotherPass |= config.ForceUpdateRound;
		}

		static SourceRange ReplacementRangeFor(ISymbol resolved, SimpleNameSyntax nodeToReplace, MemberReferenceReplacementConfig replacement)
		{
			// When a method is replaced by a non-method target, the whole nearest enclosing
			// invocation, argument list included, is overwritten.
			if (resolved.Kind == SymbolKind.Method && !replacement.Target.IsMethod)
			{
				return nodeToReplace
					.Ancestors()
					.OfType<InvocationExpressionSyntax>()
					.First()
					.AsSourceRange();
			}

			// For generic names only the identifier's end is used, so `Old.Api.Get<int>` has
			// `Old.Api.Get` replaced and keeps `<int>`.
			FileLinePositionSpan lineSpan = nodeToReplace is GenericNameSyntax
				? nodeToReplace.Identifier.GetLocation().GetLineSpan()
				: nodeToReplace.GetLocation().GetLineSpan();
			// Starting at the parent, such as a member access, takes in the qualifier too, so
			// `Old.Api.Get` is replaced as a whole.
			var start = nodeToReplace.Parent.GetLocation().GetLineSpan().StartLinePosition.AsSourcePosition();
			var end = lineSpan.EndLinePosition.AsSourcePositionOffsetedByOne();

			return new SourceRange(start, end);
		}

		string ReplacementFullyQualifiedNameFor(ISymbol resolved, MemberReferenceReplacementConfig replacement, SemanticModel semanticModel)
		{
			// A wildcard target name keeps the resolved member's own name.
			string memberName = replacement.Target.MemberName.NonWildcardOrDefault(resolved.Name);

			// The declaring type's IL name is turned into source form and qualified as the current
			// usings require, then joined to the member name with a dot.
			return replacement.Target.DeclaringType.TypeQualifiedName.ILToSourceCodeName()
				   .QualifyAsRequired(replacement.Target.DeclaringType.DeclaredNamespace, Usings, semanticModel) + "." + memberName;
		}
	}
}
