/*
 * Replaces a call of a configured string-based method whose only argument is a string literal
 * naming a type, `x.AddComponent("Foo")`, by its generic form, `x.AddComponent<Foo>()`. The literal
 * is looked up as a metadata name first, then as a simple type name anywhere in the compilation.
 * A literal that names no type is reported and left; any other argument is left alone.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
	class StringBasedAddComponentReplacer : MemberReferenceReplacerBase<MemberReferenceSpec>
	{
		public StringBasedAddComponentReplacer(CSharpUpdaterContext context) : base(context)
		{
		}

		protected override IEnumerable<MemberReferenceSpec> CandidateConfigurationsMatchingMemberName(string name)
		{
			return Configuration.StringBasedMethodsToReplace.Where(method => method.MemberName == name);
		}

		protected override MemberReferenceSpec ConfigFor(IEnumerable<MemberReferenceSpec> candidates, MemberReferenceSpec member)
		{
			return candidates.FirstOrDefault(method => method.Matches(member));
		}

		protected override void ApplyNonTrivialReplacement(SimpleNameSyntax nodeToReplace, SymbolInfo resolved, MemberReferenceSpec replacement)
		{
			var invoked = nodeToReplace.Parent is MemberAccessExpressionSyntax access && access.Name == nodeToReplace ? access : (ExpressionSyntax) nodeToReplace;
			if (!(invoked.Parent is InvocationExpressionSyntax invocation) || invocation.ArgumentList.Arguments.Count != 1)
				return;

			var literal = invocation.ArgumentList.Arguments[0].Expression as LiteralExpressionSyntax;
			if (literal == null || !literal.IsKind(SyntaxKind.StringLiteralExpression))
				return;

			var typeName = literal.Token.ValueText;
			var type = UpdaterContext.Compilation.GetTypeByMetadataName(typeName) ?? FindType(UpdaterContext.Compilation.GlobalNamespace, typeName);
			if (type == null)
			{
				UpdaterContext.Listener.Log(LogLevel.Warning, "Type '{0}' passed to '{1}' in '{2}' could not be found; the call is left as it is.", typeName, nodeToReplace.Identifier.Text, invocation.PathAndLocation());
				return;
			}

			var typeArgument = SourceNameFor(type.AsTypeReferenceSpec(), nodeToReplace);
			var range = new SourceRange(nodeToReplace.AsSourceRange().Start, invocation.ArgumentList.AsSourceRange().End);
			UpdateCollector.Replace(range, $"{nodeToReplace.Identifier.Text}<{typeArgument}>()");
		}

		static INamedTypeSymbol FindType(INamespaceSymbol @namespace, string name)
		{
			return @namespace.GetTypeMembers(name).FirstOrDefault()
			       ?? @namespace.GetNamespaceMembers().Select(child => FindType(child, name)).FirstOrDefault(type => type != null);
		}
	}
}
