/*
 * Walks a C# syntax tree and records text edits that point references at types which the move
 * rules place in another namespace. Identifier, qualified, generic and member-access names are
 * matched through MoveToNamespaceIfNeeded. That method skips name clashes, hands references made
 * through an alias to the alias edits, and otherwise inserts or replaces text through
 * UpdateCollector. Extension method calls that no longer bind are rewritten into static calls on
 * the moved type. Using directives and aliases are edited only after the whole compilation unit
 * has been visited, because they depend on what the walk recorded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;

using CSharpUpdater.Common;
using CSharpUpdater.Extensions;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// State shared across the walk: unusedNamespace loses an entry whenever a reference resolves
    /// into that namespace, and movedFromNamespaces gains the source namespace of every move that
    /// is applied or found already in effect. The two alias collections hold alias edits.
    /// VisitCompilationUnit turns all of these into edits at the end.
    /// </summary>
    class NamespaceChanger : UpdaterASTVisitorBase
    {
	    /// <summary>
		/// Set of namespaces which are not used anymore because of updates in the file.
        /// 
        /// Namespaces appear in the set if their are associated with any of the 
        /// transformations configured in LibraryUpdater config.
		/// </summary>
		private IDictionary<string, IList<UsingDirectiveSyntax>> unusedNamespace = new Dictionary<string, IList<UsingDirectiveSyntax>>();

		/// <summary>
		/// Set of the namespaces from which the types were actually removed from references in the current file.
		/// </summary>
		private ISet<string> movedFromNamespaces = new HashSet<string>();
        
        /// <summary>
		/// Context-local map of types aliased at the current level.
        /// 
		/// Used to handle potential aliasing of types being moved around by updates
		/// or to determine whether the simple name used is conflicting with a type
        /// alias and shouldn't therefore be updated.
		/// </summary>
		private IDictionary<string, UsingDirectiveSyntax> aliasedTypes = new Dictionary<string, UsingDirectiveSyntax>();

		/// <summary>
		/// Stack of namespace-local aliased types.
		/// </summary>
		private Stack<IDictionary<string, UsingDirectiveSyntax>> aliasedTypesStack = new Stack<IDictionary<string, UsingDirectiveSyntax>>();

		/// <summary>
		/// Set of aliases that should be removed because one of the types being aliased was moved.
		/// </summary>
		private ISet<UsingDirectiveSyntax> aliasToBeRemoved = new HashSet<UsingDirectiveSyntax>();

		/// <summary>
		/// Set of aliases that should be updated because one of the types being aliased was moved.
		/// </summary>
		private IDictionary<UsingDirectiveSyntax, string> aliasToUpdate = new Dictionary<UsingDirectiveSyntax, string>();

        /// <summary>
        /// Lets the Except calls in the extension-method match compare argument and parameter types
        /// through TypeSymbolComparer instead of the default equality.
        /// </summary>
        static IEqualityComparer<ITypeSymbol> _typeComparer = new TypeSymbolComparer();

		public NamespaceChanger(CSharpUpdaterContext updateContext) : base(updateContext)
        {
        }

		/// <inheritdoc />
		/// <summary>
		/// Handle a potential change of the enclosing namespace (even though we currently don't support changing it ;-)
		/// </summary>
		public override void VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
		{
			// Each namespace declaration starts with an empty alias map, so the aliases declared
			// inside it are the ones the lookups see while its members are visited; the enclosing
			// map is kept on the stack and restored when the declaration ends.
			aliasedTypesStack.Push(aliasedTypes);
			aliasedTypes = new Dictionary<string, UsingDirectiveSyntax>();
			base.VisitNamespaceDeclaration(node);
			aliasedTypes = aliasedTypesStack.Pop();
		}

		/// <inheritdoc />
		/// <summary>
		/// Detect any alias by looking for using directive with an alias token.
        /// 
        /// Also detect unused using directive which will be remove once the updater
        /// applied transformations requiring namespace changes.
		/// </summary>
		public override void VisitUsingDirective(UsingDirectiveSyntax node)
		{
			if (node.Alias != null) {
				// Keyed by the alias identifier. Dictionary.Add throws if the same alias name is
				// added twice to one map.
				aliasedTypes.Add(node.Alias.Name.Identifier.Text, node);
				// Only the aliased name is visited, so the alias target can itself be moved. Alias
				// directives are never put in unusedNamespace; HandleAlias decides what happens to
				// them instead.
				node.Name.Accept(this);
				return;
			}
			
			// The key is the directive's name text as written, which CollectNamespaceUsage later
			// compares with a symbol's namespace display string.
			string ns = node.Name.ToString();
			IList<UsingDirectiveSyntax> directives;
			// Several directives can name the same namespace, so all of them are collected and
			// removed together.
			if (!unusedNamespace.TryGetValue(ns, out directives)) {
				directives = new List<UsingDirectiveSyntax>();
				unusedNamespace.Add(ns, directives);
			}
			directives.Add(node);

			base.VisitUsingDirective(node);
		}

		public override void VisitCompilationUnit(CompilationUnitSyntax node)
		{
			// The full walk has to finish first. unusedNamespace only shrinks as references are
			// visited, so removing directives earlier could drop one that is still in use.
			base.VisitCompilationUnit(node);
			// A directive is removed only if a type moved out of its namespace and no reference
			// still resolves into it. For example, with 'using Old;' and Old.Foo moved, the
			// directive stays if another name in the file binds to a type in Old.
			foreach (var unusedDirective in unusedNamespace
				.Where(nsPair => movedFromNamespaces.Contains(nsPair.Key))
				.SelectMany(pair => pair.Value)) {
				UpdateCollector.Remove(unusedDirective.AsSourceRange());
			}

			foreach (var aliasTypeNode in aliasToBeRemoved) {
				UpdateCollector.Remove(aliasTypeNode.AsSourceRange());
			}

			foreach (var aliasedNamespace in aliasToUpdate) {
				// Replaces only the alias target name and keeps 'using X =' intact; the value is
				// the single target namespace that HandleAlias computed.
				UpdateCollector.Replace(aliasedNamespace.Key.Name.AsSourceRange(), aliasedNamespace.Value);
			}
   		}

		/// <inheritdoc />
		/// <summary>
		/// Change types by looking for simple identifiers. Usually the source of any
        /// of the identifiers is a type by itself since method/variable names are 
        /// contextual and as such usually represented through memberaccessexpr nodes.
		/// </summary>
		public override void VisitIdentifierName(IdentifierNameSyntax node)
		{
			// A name inside a qualified name is matched as part of the whole name by
			// VisitQualifiedName, which visits the parts itself when the whole does not match.
			if (node.Parent.IsKind(SyntaxKind.QualifiedName))
				return;
			
			CollectNamespaceUsage(node);
			// A bare name gets the target namespace prepended: 'Foo' with target 'New.Ns' becomes
			// 'New.Ns.Foo'.
			MoveToNamespaceIfNeeded(node, node.Identifier.Text, isSimpleTypeName: true);
		}

		/// <inheritdoc />
		public override void VisitQualifiedName(QualifiedNameSyntax node)
		{
			CollectNamespaceUsage(node);
			var sourceRangeToMove = node.AsSourceRange();
			int genericParameterCount = 0;
			// For a generic right side, the replaced range stops at the identifier, so the type
			// arguments are kept. In 'Old.List<int>' only 'Old.List' is rewritten, and the arity
			// is passed so that a rule with the matching generic parameter count applies.
			var gns = node.Right as GenericNameSyntax;
			if (gns != null) {
				genericParameterCount = gns.TypeArgumentList.Arguments.Count;
				sourceRangeToMove = node.AsSourceRangeWithExplicitEndLocation(gns.Identifier);
			}
			// The candidate is the left part as written plus the right identifier without its type
			// arguments. The children are visited only when no rule matches, so the left part or
			// the type arguments can still match on their own.
			if (!MoveToNamespaceIfNeeded(node, (node.Left) + "." + node.Right.Identifier.ValueText, genericParameterCount: genericParameterCount, rangeToReplace: sourceRangeToMove))
				base.VisitQualifiedName(node);
		}
        
        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
			var mae = node.Expression as MemberAccessExpressionSyntax;
			if (mae != null) {
				var targetType = GetSemanticModel(node.SyntaxTree).GetTypeInfo(mae.Expression);
				
				if (targetType.Type != null) {
					// A null symbol means the call does not bind, which happens when the type
					// declaring an extension method has moved out of scope.
					var methodSymbol = SymbolInfoFor(node).Symbol as IMethodSymbol;

					// Couldn't resolve method, try to find an extension method that matches the invocation
					// pattern and generate use of the extension method from the declaring type
					if (methodSymbol == null) {
						// SingleOrDefault throws if more than one move rule matches this call.
						var requiredUpdateToResolveExtensionInvocation = 
							Configuration
								.MoveToNamespace
								.SingleOrDefault(config => MovedTypeContainsExtensionMethodMatchingInvokedOne(config, node, mae, targetType));
							
						if (requiredUpdateToResolveExtensionInvocation != null) {
							// The call becomes a static call on the moved type. With Target
							// 'New.Ns' and EntityName 'Ext', 'obj.Do(5)' becomes
							// 'New.Ns.Ext.Do(obj, 5)': the receiver text is replaced here and
							// inserted again as the first argument below.
							UpdateCollector.Replace(
								replacementRange: mae.Expression.AsSourceRange(),
								replacementString: requiredUpdateToResolveExtensionInvocation.Target + "." + requiredUpdateToResolveExtensionInvocation.Source.EntityName);

							// The separator is added only when arguments follow, so 'obj.Do()'
							// becomes 'New.Ns.Ext.Do(obj)'.
							string extraThisParameter = mae.Expression.ToFullString() + 
								(node.ArgumentList.Arguments.Count > 0? ", " : string.Empty);
							// The token after '(' is either the first argument or ')', so the
							// receiver goes in front of any existing arguments.
							UpdateCollector.Insert(node.ArgumentList.OpenParenToken.GetNextToken().AsSourceRange().Start, extraThisParameter);

							ReportUpdateApplied(requiredUpdateToResolveExtensionInvocation);
						}
					}
					else if (IsPotentialExtensionMethodFromTypeAlreadyInScope(methodSymbol)) {
						// The call already binds to an extension method. If a rule matches and the
						// method is in that rule's target namespace, the move is already in
						// effect, so the code makes no edit and only records the source namespace
						// so that its using directive can go.
						var moveApplied = Configuration.MoveToNamespace
							.SingleOrDefault(
								config => MovedTypeContainsExtensionMethodMatchingInvokedOne(config, node, mae, targetType));
						
						if (moveApplied != null) {
								if (moveApplied.Target == methodSymbol.ContainingType.ContainingNamespace.ToDisplayString()) {
									movedFromNamespaces.Add(moveApplied.Source.Namespace);
								}
						}
					}
				}
			}

			base.VisitInvocationExpression(node);
        }

		static bool IsPotentialExtensionMethodFromTypeAlreadyInScope(IMethodSymbol invokedMethod)
		{
			return invokedMethod.IsExtensionMethod && !(invokedMethod.ContainingAssembly.Identity.IsStrongName);
		}

		/// <summary>
		/// Notice: this method assumes invocation symbol info resolution failed.
		/// </summary>
		bool MovedTypeContainsExtensionMethodMatchingInvokedOne(MoveToNamespaceConfig config, InvocationExpressionSyntax node, MemberAccessExpressionSyntax mae, TypeInfo targetType)
		{
			// The rule's updated type is looked up by metadata name; if it cannot be resolved, the
			// call is not treated as a match.
			var movedType = UpdaterContext.Compilation.GetTypeByMetadataName(config.Updated.QualifiedName);
			if (movedType == null) {
				UpdaterContext.Listener.Log(LogLevel.Debug, $"Failed to resolve type '{config.Updated}'");
				return false;
			}

			// The candidate must be the only extension method with that name that takes one more
			// parameter than the call passes; the extra parameter is the receiver. SingleOrDefault
			// throws if two such overloads exist.
			var resolvedExtensionCandidate = movedType.GetMembers(mae.Name.Identifier.Text)
				.OfType<IMethodSymbol>()
				.SingleOrDefault(m => m.IsExtensionMethod && m.Parameters.Length == node.ArgumentList.Arguments.Count + 1);

			// extension method not found in movedType or targetType is not an extension method target
			if (resolvedExtensionCandidate == null || targetType.Type == null || !_typeComparer.Equals(resolvedExtensionCandidate.Parameters.First().Type, targetType.Type))
				return false;
			
			// Argument types and the remaining parameter types are compared as sets in both
			// directions, so order and repeats are not checked: arguments (int, string) match
			// parameters (string, int).
			var invocationParameters = node.ArgumentList.Arguments.Select(arg => GetSemanticModel(node.SyntaxTree).GetTypeInfo(arg.Expression).Type)
				.ToArray();
			var potentialExtensionArguments = resolvedExtensionCandidate.Parameters.Skip(1).Select(param => param.Type).ToArray();
			var invokedParametersNotInPotentialParameters = invocationParameters.Except(potentialExtensionArguments, _typeComparer);
			var potentialParametersNotInInvokedParameters = potentialExtensionArguments.Except(invocationParameters, _typeComparer);
			return !invokedParametersNotInPotentialParameters.Any() && 
				   !potentialParametersNotInInvokedParameters.Any();
		}

		/// <inheritdoc />
		/// <summary>
		/// Change MemberAccessExpressions found in code by looking at any member access expression chain and try
        /// to resolve the biggest possible type.
		/// </summary>
		public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
		{
			// Usage is recorded before the filter below, so a namespace used through member access
			// stays in use even when nothing is rewritten.
			CollectNamespaceUsage(node);

			// we are only interested in found potential type references
			if (!CandidateExpressionEvaluator.HasPotentialTypeReferenceToUpdate(node, GetSemanticModel(node.SyntaxTree)))
				return;

			// didn't match full type name, try bit by bit (namespace by namespace, type by type)
			if (!MoveToNamespaceIfNeeded(node, node.ToString())) {
				// The whole chain, such as 'Old.Ns.Foo.Bar', did not match, so the left part is
				// tried next, one segment shorter at each level. The trailing name is a member,
				// not a type, and is visited only when it is generic.
				node.Expression.Accept(this);
				if (node.Name is GenericNameSyntax)
					node.Name.Accept(this);
			}
		}

		/// <inheritdoc />
		/// <summary>
		/// Change generic type names found in the code.
		/// </summary>
		public override void VisitGenericName(GenericNameSyntax node)
		{
			// Type arguments are visited first so that the Bar in 'Foo<Bar>' can be rewritten. The
			// edit for Foo covers only its identifier, so the two edits never overlap.
			foreach (TypeSyntax argument in node.TypeArgumentList.Arguments)
				argument.Accept(this);

			MoveToNamespaceIfNeeded(node, node.Identifier.Text, genericParameterCount: node.TypeArgumentList.Arguments.Count, rangeToReplace: node.Identifier.AsSourceRange());
		}

		/// <summary>
		/// Finds the rule, stops on a clash, lets HandleAlias take over, and otherwise edits the
		/// node. A true result tells callers that the node was handled and its parts must not be
		/// visited.
		/// </summary>
		bool MoveToNamespaceIfNeeded(
			ExpressionSyntax candidateNode, string candidateName, bool isSimpleTypeName = false, int genericParameterCount = 0, SourceRange? rangeToReplace= null)
		{
			NamespaceChangeMixin updateToBeApplied = LookupUpdaterConfigFor(candidateNode, candidateName, genericParameterCount);
			
			// No config found for the matched type or name
			if (updateToBeApplied?.Config == null)
				return false;

			if (HasTypeNameClash(candidateNode, updateToBeApplied.Config))
				return false;

			// This type name is in reality and alias, we need to handle this differently ...
			if (HandleAlias(candidateNode, updateToBeApplied))
				return true;

			// This point is also reached when HandleAlias scheduled the alias for removal, so a
			// reference made through a removed alias is still rewritten in full.
			if (isSimpleTypeName) {
				// Add target namespace and '.' before the beginning of the matched type
				UpdateCollector.Insert(candidateNode.AsSourceRange().Start, updateToBeApplied.Config.Target + ".");
			}
			else {
				SourceRange range = rangeToReplace ?? candidateNode.AsSourceRange(); 
				UpdateCollector.Replace(range, updateToBeApplied.Replacement);
			}

			ReportUpdateApplied(updateToBeApplied.Config);
			return true;
		}

		void ReportUpdateApplied(MoveToNamespaceConfig config)
		{
			movedFromNamespaces.Add(config.Source.Namespace);
			// The flag is combined, so any move with ForceUpdateRound asks for another round.
			RequiresAnotherPass |= config.ForceUpdateRound;
			UpdaterContext.State |= APIUpdaterState.ContainsBrokenAPI;
		}

		/// <summary>
		/// Returns null for a reference that starts with an alias name, because alias targets are
		/// handled through the using directive. Otherwise the returned mixin has a null Config when
		/// no rule matches.
		/// </summary>
		NamespaceChangeMixin LookupUpdaterConfigFor(ExpressionSyntax candidateNode, string candidateName, int genericParameterCount)
		{	
			if (IsAliasedTypeSimpleReference(candidateNode))
				return null;

			// Attribute usages may omit the 'Attribute' suffix
			if (candidateNode.Parent.IsKind(SyntaxKind.Attribute) && !candidateName.EndsWith("Attribute")) {
				// '[Obsolete]' is looked up as 'ObsoleteAttribute', so it matches a rule written
				// with the full type name.
				candidateName += "Attribute";
			}

			return new NamespaceChangeMixin(candidateName, aliasedTypes, Configuration.MoveToNamespace, genericParameterCount);
		}

		/// <summary>
		/// Applies only when the match went through an alias. The alias can be retargeted only if
		/// every qualified use of it in the file maps to a configured target.
		/// </summary>
		bool HandleAlias(ExpressionSyntax typeNode, NamespaceChangeMixin updateToBeApplied)
		{
			if (updateToBeApplied.RootAlias == null)
				return false;

			// Collects the outermost qualified name around each use whose leftmost part is the
			// alias name, such as 'X.A' and 'X.B.C'.
			var definedIdentifiers = typeNode
					.SyntaxTree.GetRoot()
					.DescendantNodes()
					.OfType<IdentifierNameSyntax>()
					.Where(i => i.Identifier.Text == updateToBeApplied.RootAlias.Alias.Name.Identifier.Text)
					.Where(id => id.Parent is QualifiedNameSyntax && ((QualifiedNameSyntax) id.Parent).Left == id)
					.Select(id => id.Ancestors()
						.OfType<QualifiedNameSyntax>()
						.Last())
					.Distinct(IdentifierComparer.Instance);

			// Each use is resolved by its right-hand name alone. Uses with no configured target
			// are filtered out, which lets the count check below detect them.
			var targetNamespaces = definedIdentifiers
				.Select(name =>
					new NamespaceChangeMixin(
						name.Right, aliasedTypes, Configuration.MoveToNamespace)?.Config?.Target)
				.Where(target => target != null);

			var totalUpdatesForAlias = targetNamespaces!= null 
				&& targetNamespaces.Count() == definedIdentifiers.Count();
				
			// If any use has no rule, the alias is left as it is and this reference falls back to
			// the normal rewrite.
			if (!totalUpdatesForAlias)
				return false;

			// Alias can be updated ONLY if the complete set of configured namespaces resolves to a single one
			bool canUpdateAlias = targetNamespaces.Distinct().Count() == 1;
			
			// With 'using X = Old.Ns;' and both X.A and X.B moving to 'New.Ns', the directive
			// becomes 'using X = New.Ns;' and the reference itself stays untouched.
			if (canUpdateAlias) {
				// all aliased types move to the same namespace, so just update the root alias namespace.
				aliasToUpdate[updateToBeApplied.RootAlias] = targetNamespaces.First();
				return canUpdateAlias;
			}

			// complete set of configured namespaces is different, then we need to remove this alias since we cannot stratify the types referenced in the file itself ...
			aliasToBeRemoved.Add(updateToBeApplied.RootAlias);
			// When the targets differ, for example X.A to 'N1' and X.B to 'N2', the alias is
			// removed and false is returned so that the caller rewrites this reference in full.
			return canUpdateAlias;
		}

		/// <summary>
		/// Follows a member-access chain to its leftmost part and checks that part against the
		/// current alias map. With alias X, 'X.A.B' returns true; any other kind of expression
		/// returns false.
		/// </summary>
		bool IsAliasedTypeSimpleReference(ExpressionSyntax typeNode)
		{
            IdentifierNameSyntax maybeAliasedType = typeNode as IdentifierNameSyntax;
            if (maybeAliasedType != null)
                return aliasedTypes.ContainsKey(maybeAliasedType.Identifier.Text);

            var memberAccessExpr = typeNode as MemberAccessExpressionSyntax;
            if (memberAccessExpr != null)
                return IsAliasedTypeSimpleReference(memberAccessExpr.Expression);

            return false;
		}

		void CollectNamespaceUsage(ExpressionSyntax candidateNode)
		{
			// ignore if we are inside an using statement.
            if (candidateNode.FirstAncestorOrSelf<UsingDirectiveSyntax>() != null)
                return;

			// ignore if we are part of the name of a namespace declaration
            if (candidateNode.SyntaxTree.GetRoot()
                             .ChildNodes()
                             .Any(toCheck => 
                                    toCheck is NamespaceDeclarationSyntax 
                                 && ((NamespaceDeclarationSyntax) toCheck).Name.Contains(candidateNode)))
                return;
				
			// Names inside using directives and top-level namespace declaration names are skipped
			// above, because naming a namespace there would otherwise count as using it.
			CollectNamespaceUsage(TypeSymbolInfoFor(candidateNode).Symbol);
		}

        /// <summary>
		/// Records namespace usage for the purposes of determining whether a using statement 
        /// can be removed or should be updated to refer to an upgraded type namespace.        
		/// </summary>
		/// <remarks>
		/// Performs no action in case the type symbol or the associated namespace cannot be 
        /// resolved.
		/// </remarks>
		void CollectNamespaceUsage(ISymbol typeSymbol)
		{
			// A symbol that does not resolve changes nothing, so a reference to a type that no
			// longer binds leaves its old namespace counted as unused.
			if (typeSymbol?.ContainingNamespace == null)
				return;

			var ns = typeSymbol.ContainingNamespace.ToDisplayString();
			if (unusedNamespace.ContainsKey(ns)) {
				unusedNamespace.Remove(ns);
			}
		}

		/// <summary>
		/// Determines whether the type about to be referenced could clash with an existing
		/// type in the current namespace.
		/// </summary>
		/// <param name="toBeResolved">Type name being resolved</param>
		/// <param name="config">Requested update for the type being referenced.</param>
		/// <returns>True if the update shouldn't be applied to avoid breaking semantics of the target code.</returns>
		bool HasTypeNameClash(ExpressionSyntax toBeResolved, MoveToNamespaceConfig config)
		{
			// The name is resolved as written before any edit. A name that binds to nothing cannot
			// clash.
			var typeSymbolInfo = TypeSymbolInfoFor(toBeResolved);

			if (typeSymbolInfo.Symbol == null && typeSymbolInfo.CandidateSymbols.Length == 0)
				return false;

			var conflictingType = (typeSymbolInfo.Symbol ?? typeSymbolInfo.CandidateSymbols.FirstOrDefault());

			// This hack deals with roslyn semantic model queries returning incosistent values and breaking on nuget.exe in .NET FW and its .NET native build
			// it works around a specific case where the type has no reference whatsoever to the symbol and thus the semantic model doesn't have a symbol yet
			var arrayConflictingType = typeSymbolInfo.Symbol as IArrayTypeSymbol;
			// For an array type, the element type is checked instead, and an unknown element type
			// counts as no clash.
			if (arrayConflictingType != null) {
				if (arrayConflictingType.ElementType.TypeKind == TypeKind.Unknown)
					return false;
				conflictingType = arrayConflictingType.ElementType;
			}

			var namedConflictingType = conflictingType as INamedTypeSymbol;
			// Any resolved symbol that is not a named type blocks the update, and no warning is
			// logged.
			if (namedConflictingType == null)
				return true;

			var genericTypeReference = toBeResolved as GenericNameSyntax;
			// 'Foo<T>' resolving to a Foo with a different arity is a different type, so it does
			// not block the move.
			if (genericTypeReference != null && genericTypeReference.Arity != namedConflictingType.Arity) {
				return false;
			}

			// The name already binds to a type in the target namespace, so the code makes no edit,
			// but it records the source namespace so that its using directive can be removed.
			if (conflictingType.ContainingNamespace.ToDisplayString() == config.Target) {
				movedFromNamespaces.Add(config.Source.Namespace);
				return true;
			}

			string conflictingTypeContainer =
				conflictingType.ContainingNamespace == null || conflictingType.ContainingNamespace.IsGlobalNamespace ? conflictingType.Name : conflictingType.ContainingNamespace.ToDisplayString() + "." + conflictingType.Name;

			// Any other named type the name binds to blocks the update. For 'Foo' bound to
			// 'Other.Foo' with target 'New', the warning says Foo (to be moved to 'New.Foo')
			// clashes with 'Other.Foo'.
			UpdaterContext.Listener.Log(LogLevel.Warning, "Skipping update because type '{0}' (configured to be moved to '{1}.{0}') clashes with '{2}' in '{3}'.", conflictingType.Name, config.Target, conflictingTypeContainer, toBeResolved.PathAndLocation());
			return true;
		}
    }
}
