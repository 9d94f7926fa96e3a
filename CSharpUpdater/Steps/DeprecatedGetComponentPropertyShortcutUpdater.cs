/*
 * Replaces an access to a deprecated component property shortcut, such as `x.shortcut`, by the
 * component lookup on the same receiver, `x.GetComponent<T>()`, T being the rule's component type
 * qualified as the file's usings require.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	class DeprecatedGetComponentPropertyShortcutUpdater : MemberReferenceReplacerBase<PropertyReplacementConfig>
	{
		public DeprecatedGetComponentPropertyShortcutUpdater(CSharpUpdaterContext context) : base(context)
		{
		}

		protected override IEnumerable<PropertyReplacementConfig> CandidateConfigurationsMatchingMemberName(string name)
		{
			return Configuration.PropertiesToReplace.Where(config => config.Source.MemberName == name);
		}

		protected override PropertyReplacementConfig ConfigFor(IEnumerable<PropertyReplacementConfig> candidates, MemberReferenceSpec member)
		{
			return candidates.FirstOrDefault(config => config.Source.Matches(member));
		}

		protected override void ApplyNonTrivialReplacement(SimpleNameSyntax nodeToReplace, SymbolInfo resolved, PropertyReplacementConfig replacement)
		{
			UpdateCollector.Replace(nodeToReplace.AsSourceRange(), $"GetComponent<{SourceNameFor(replacement.Target, nodeToReplace)}>()");
		}
	}
}
