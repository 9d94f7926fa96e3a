/*
 * Gives a method declared in a type that is, or derives from, a rule's declaring type, and that has
 * the rule's name and old parameter list, the rule's new parameter list.
 */
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	class MethodSignatureChanger : UpdaterASTVisitorBase
	{
		public MethodSignatureChanger(CSharpUpdaterContext context) : base(context)
		{
		}

		public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
		{
			var method = GetSemanticModel(node.SyntaxTree).GetDeclaredSymbol(node);
			var declared = method?.AsMemberReferenceSpec();
			if (declared == null)
				return;

			foreach (var change in Configuration.MethodSignatureChanges)
			{
				// The declaring type is compared along the base chain, the rest against the rule.
				declared.DeclaringType = change.Source.DeclaringType;
				if (method.ContainingType.IsSameOrSubTypeOf(change.Source.DeclaringType) && change.Source.Matches(declared))
				{
					UpdateCollector.Replace(node.ParameterList.AsSourceRange(), "(" + change.NewParameterList + ")");
					return;
				}
			}
		}
	}
}
