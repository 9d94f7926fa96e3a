/*
 * Turns a call of the form `a.M(b)` into `b.N(a)`, swapping the receiver with one configured
 * argument and renaming the method. Rules are prefiltered by member name, then ConfigFor keeps the
 * single rule whose source matches. The swap works only when the name sits in a member access
 * directly invoked; otherwise it logs the expression and skips it.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	class MethodRetargeter : MemberReferenceReplacerBase<MethodRetargetConfig>
	{
		public MethodRetargeter(CSharpUpdaterContext context) : base(context)
		{
		}

		protected override void ApplyNonTrivialReplacement(SimpleNameSyntax nodeToReplace, SymbolInfo resolved, MethodRetargetConfig replacement)
		{
			var invocation = nodeToReplace.Parent.Parent as InvocationExpressionSyntax;
			if (invocation == null || !(invocation.Expression is MemberAccessExpressionSyntax))
			{
				LoggingService.LogInvalidExpressionInMethodRetargeting(UpdaterContext.Listener, nodeToReplace.Parent.ToString(), nodeToReplace.PathAndLocation(), replacement.ToString());
				return;
			}
			// The callee is a member access, as checked above (not a `?.` member binding); its
			// Expression is the receiver being swapped.
			var memberAccessToInstanceExpression = (MemberAccessExpressionSyntax)invocation.Expression;
			// ArgumentToReplace is a zero-based argument index; ElementAt throws if it is out of
			// range.
			var copyReference = invocation.ArgumentList.Arguments.ElementAt(replacement.ArgumentToReplace);

			// The two moves swap positions: with index 0, `src.Copy(dst)` becomes `dst.Copy(src)`
			// before renaming.
			var thisArg = memberAccessToInstanceExpression.Expression.GetLocation().GetLineSpan().AsSourceRange();
			UpdateCollector.Move(thisArg, copyReference.AsSourceRange().Start);
			UpdateCollector.Move(copyReference.AsSourceRange(), thisArg.Start);
			// Only the method name token is renamed, leaving the swapped receiver and arguments in
			// place.
			UpdateCollector.Replace(nodeToReplace.AsSourceRange(), replacement.Target.MemberName);
			RequiresAnotherPass |= replacement.ForceUpdateRound;
		}

		protected override MethodRetargetConfig ConfigFor(IEnumerable<MethodRetargetConfig> candidates, MemberReferenceSpec member)
		{
			// Returns null when no rule matches and throws if more than one does.
			return candidates.SingleOrDefault(candidate => candidate.Source.Matches(member));
		}

		protected override IEnumerable<MethodRetargetConfig> CandidateConfigurationsMatchingMemberName(string name)
		{
			return
				from mr in Configuration.MethodRetargets
				where  mr.Source.MemberName == name
				select mr;
		}
	}
}
