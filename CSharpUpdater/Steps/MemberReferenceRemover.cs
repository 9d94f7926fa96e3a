/*
 * Removes each statement whose expression calls, or assigns to, a member that a
 * MemberReferencesToRemove rule names. A removed statement that is not inside a block, such as the
 * body of an if, is left as an empty statement so the code still parses.
 */
using System.Linq;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	class MemberReferenceRemover : UpdaterASTVisitorBase
	{
		public MemberReferenceRemover(CSharpUpdaterContext context) : base(context)
		{
		}

		public override void VisitExpressionStatement(ExpressionStatementSyntax node)
		{
			var used = node.Expression is AssignmentExpressionSyntax assignment ? assignment.Left : node.Expression;
			var member = SymbolInfoFor(used).Symbol?.AsMemberReferenceSpec();
			if (member == null || !Configuration.MemberReferencesToRemove.Any(removed => removed.Matches(member)))
			{
				base.VisitExpressionStatement(node);
				return;
			}

			if (node.Parent is BlockSyntax)
				UpdateCollector.Remove(node.AsSourceRange());
			else
				UpdateCollector.Replace(node.AsSourceRange(), ";");
		}
	}
}
