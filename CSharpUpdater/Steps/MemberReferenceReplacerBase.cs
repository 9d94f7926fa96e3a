/*
 * The base of the steps that rewrite references to configured members. Each simple name with
 * candidate rules by name is resolved, its symbol turned into a MemberReferenceSpec, and the rule
 * that ConfigFor picks is handed to ApplyNonTrivialReplacement with the name and its symbol.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	abstract class MemberReferenceReplacerBase<T> : UpdaterASTVisitorBase where T : class
	{
		protected MemberReferenceReplacerBase(CSharpUpdaterContext context) : base(context)
		{
		}

		protected abstract IEnumerable<T> CandidateConfigurationsMatchingMemberName(string name);

		protected abstract T ConfigFor(IEnumerable<T> candidates, MemberReferenceSpec member);

		protected abstract void ApplyNonTrivialReplacement(SimpleNameSyntax nodeToReplace, SymbolInfo resolved, T replacement);

		public override void VisitIdentifierName(IdentifierNameSyntax node)
		{
			ReplaceIfConfigured(node);
		}

		public override void VisitGenericName(GenericNameSyntax node)
		{
			ReplaceIfConfigured(node);
			base.VisitGenericName(node);
		}

		void ReplaceIfConfigured(SimpleNameSyntax node)
		{
			var candidates = CandidateConfigurationsMatchingMemberName(node.Identifier.ValueText).ToList();
			if (candidates.Count == 0)
				return;

			// Only a name bound to a member is replaced; types, locals and unbound names give no spec.
			var resolved = SymbolInfoFor(node);
			var member = resolved.Symbol?.AsMemberReferenceSpec();
			if (member == null)
				return;

			var config = ConfigFor(candidates, member);
			if (config != null)
				ApplyNonTrivialReplacement(node, resolved, config);
		}
	}
}
