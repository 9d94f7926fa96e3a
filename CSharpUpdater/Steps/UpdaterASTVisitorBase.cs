/*
 * The base of every rewrite step: a syntax walker over one file that reaches the shared
 * compilation's semantic model, the configuration and the file's edit collector. Usings holds the
 * namespaces in scope in the file being walked: those its using directives import and those its
 * namespace declarations (and their parents) open.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps {
	public abstract class UpdaterASTVisitorBase : CSharpSyntaxWalker {
		SemanticModel semanticModel;

		protected UpdaterASTVisitorBase(CSharpUpdaterContext updaterContext) {
			UpdaterContext = updaterContext;
		}

		protected CSharpUpdaterContext UpdaterContext { get; }

		protected ConfigurationProvider Configuration => UpdaterContext.Configuration;

		protected ReplacementCollector UpdateCollector => UpdaterContext.Collector;

		/// <summary>
		/// Set by a step whose applied rule asks for another update round.
		/// </summary>
		public bool RequiresAnotherPass { get; protected set; }

		protected ISet<string> Usings { get; private set; } = new HashSet<string>();

		public override void Visit(SyntaxNode node) {
			if (node is CompilationUnitSyntax unit)
				Usings = NamespacesInScope(unit);
			base.Visit(node);
		}

		protected SemanticModel GetSemanticModel(SyntaxTree tree) {
			if (semanticModel?.SyntaxTree != tree)
				semanticModel = UpdaterContext.Compilation.GetSemanticModel(tree);
			return semanticModel;
		}

		protected SymbolInfo SymbolInfoFor(SyntaxNode node) {
			return GetSemanticModel(node.SyntaxTree).GetSymbolInfo(node);
		}

		/// <summary>
		/// The symbol a type reference binds to; it is looked up like any other name.
		/// </summary>
		protected SymbolInfo TypeSymbolInfoFor(SyntaxNode node) {
			return SymbolInfoFor(node);
		}

		/// <summary>
		/// The type's name as written in C#, qualified as the usings of the file holding node require.
		/// </summary>
		protected string SourceNameFor(TypeReferenceSpec type, SyntaxNode node) {
			return type.TypeQualifiedName.ILToSourceCodeName().QualifyAsRequired(type.DeclaredNamespace, Usings, GetSemanticModel(node.SyntaxTree));
		}

		static ISet<string> NamespacesInScope(CompilationUnitSyntax unit) {
			var namespaces = new HashSet<string>(unit.DescendantNodes()
			                                         .OfType<UsingDirectiveSyntax>()
			                                         .Where(u => u.Alias == null && u.StaticKeyword.IsKind(SyntaxKind.None))
			                                         .Select(u => u.Name.ToString()));
			foreach (var declaration in unit.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>()) {
				var name = declaration.Name.ToString();
				for (var dot = name.Length; dot > 0; dot = name.LastIndexOf('.', dot - 1))
					namespaces.Add(name.Substring(0, dot));
			}
			return namespaces;
		}
	}
}
