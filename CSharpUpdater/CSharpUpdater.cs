/*
 * Parses the input sources, compiles them together against the given assembly references, and
 * rewrites the files that need it. Unless forceUpdate is set, only files with a compiler error or
 * a UnityUpgradable diagnostic are processed. Selected trees run in parallel, each through its own
 * context and a pipeline of rewrite steps chosen by the configuration. The steps record edits in
 * the context's collector, and those edits are then applied to the file's text. Files with no
 * recorded edits are left out of the result.
 */
using System.Threading;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Steps;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater {
	public class CSharpUpdater : APIUpdaterBase {
		readonly IAPIUpdaterListener logger;
		/// <summary>
		/// When set, the diagnostic filter is skipped and every syntax tree goes through the
		/// pipeline.
		/// </summary>
		bool forceUpdate;

		public CSharpUpdater(ConfigurationProvider configurationProvider, bool forceUpdate, IAPIUpdaterListener logger) : base(configurationProvider) {
			this.forceUpdate = forceUpdate;
			this.logger = logger;
		}

		protected override IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters) {
			var updatedFiles = new List<SourceFile>();

			// parse input files into a Syntax tree
			var trees = ParseSyntaxTrees(inputs, parameters);

			var comp = CreateCSharpCompilationFrom(trees.Keys, parameters, logger);

			ISet<string> scriptsWithIssues = null;

			// The set holds bare file names, so files sharing a name in different folders are
			// selected together. Hidden diagnostics are dropped, and warnings count only when
			// their message mentions UnityUpgradable.
			if (!forceUpdate) {
				// grab everything that wasn't ignored
				scriptsWithIssues = new SortedSet<string>(
					comp.GetDiagnostics()
					    .Where(d => d.Location.IsInSource &&
					                d.Severity != DiagnosticSeverity.Hidden &&
					                (d.Severity == DiagnosticSeverity.Error || d.GetMessage().Contains("UnityUpgradable")))
					    // only care about the files with code errors/warnings
					    .Select(d => Path.GetFileName(d.Location.SourceTree.FilePath)));
			}

			// The counter is incremented with Interlocked because the loop body runs on several
			// threads.
			int visitedCount = 0;

			Parallel.ForEach(comp.SyntaxTrees, current => {
				if (scriptsWithIssues != null &&
				    !scriptsWithIssues.Contains(Path.GetFileName(current.FilePath))) {
					logger.Log(LogLevel.Verbose, "Ignoring (no relevant error/warning) : " + current.FilePath);
					return;
				}

				Interlocked.Increment(ref visitedCount);
				// Each tree gets its own context and collector, while the compilation is shared by
				// all of them.
				var ctx = new CSharpUpdaterContext(comp, Configuration, logger);

				var visitors = BuildPipeline(ctx);

				logger.Log(LogLevel.Verbose, "Processing: " + current.FilePath);

				var requiresMorePasses = false;

				// Every step visits the unchanged original root and only records edits in the
				// collector, so later steps see the original syntax rather than earlier steps'
				// rewrites.
				foreach (var visitor in visitors) {
					visitor.Visit(current.GetRoot());
					requiresMorePasses |= visitor.RequiresAnotherPass;

					// A Bug state skips the remaining steps, but edits already collected are still
					// applied below.
					if (ctx.State == APIUpdaterState.Bug)
						break;
				}

				if (ctx.Collector.Count == 0)
					return;

				// The lock guards the shared result list, the RequiresMorePasses property and the
				// write into the SourceFile.
				lock (updatedFiles) {
					RequiresMorePasses |= requiresMorePasses;
					// Edits are applied to the tree's text and written back into the input
					// SourceFile, which is what gets returned. The null id works because
					// ReplacementCollector hands back the same list for any id.
					trees[current].Contents = ctx.Collector.ApplyOn(new RoslynCSharpDocument(current.ToString()),
						null);
					updatedFiles.Add(trees[current]);
				}
			});

			VisitedSourcesCount += visitedCount;
			return updatedFiles;
		}

		CSharpCompilation CreateCSharpCompilationFrom(IEnumerable<SyntaxTree> trees, UpdaterParameters parameters, IAPIUpdaterListener logger) {
			CSharpCompilationOptions options = new CSharpCompilationOptions(
				OutputKind.DynamicallyLinkedLibrary,
				false);

			var feature = parameters.Features;
			// A value of "+" or an empty value enables unsafe code and any other value disables
			// it; with no key, the option keeps its default.
			if (feature.ContainsKey("unsafe")) {
				var unsafeMode = feature["unsafe"];
				options = options.WithAllowUnsafe(unsafeMode == "+" || string.IsNullOrWhiteSpace(unsafeMode));
			}

			var comp = CSharpCompilation.Create(
				Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath),
				trees,
				AssemblyReferencesFrom(parameters.References),
				options);

			ReportCompilerErrors(comp, logger);

			return comp;
		}

		/// <summary>
		/// Parses every input in parallel with C# 9 and the caller's defines, each task writing
		/// only its own array slot. It then maps each tree back to its source file.
		/// </summary>
		static Dictionary<SyntaxTree, SourceFile> ParseSyntaxTrees(SourceFile[] inputs, UpdaterParameters parameters) {
			var options = new CSharpParseOptions(
				LanguageVersion.CSharp9,
				DocumentationMode.Parse, SourceCodeKind.Regular, parameters.Defines);

			var syntaxTrees = new SyntaxTree[inputs.Length];

			Parallel.For(0, inputs.Length, index => {
				syntaxTrees[index] = SyntaxFactory.ParseSyntaxTree(inputs[index].Contents, options,
					inputs[index].FileName);
			});

			var results = new Dictionary<SyntaxTree, SourceFile>(inputs.Length);
			for (int i = 0; i < inputs.Length; i++) {
				results[syntaxTrees[i]] = inputs[i];
			}

			return results;
		}

		/// <summary>
		/// Diagnostics mentioning "(UnityUpgradable)" go to the obsolete-usage check and are kept
		/// out of the error log; every other error is logged one by one.
		/// </summary>
		static void ReportCompilerErrors(CSharpCompilation compilation, IAPIUpdaterListener logger) {
			var allCompileErrors = compilation.GetDiagnostics();

			var customErrors = allCompileErrors.Where(err => err.GetMessage().Contains("(UnityUpgradable)"));

			ReportUnsupportedUsage(compilation, logger, customErrors);

			var realCompileErrors = allCompileErrors.Except(customErrors).Where(err => err.Severity == DiagnosticSeverity.Error);

			if (!realCompileErrors.Any())
				return;

			foreach (var err in realCompileErrors)
				logger.Log(LogLevel.Error, "{0}", err);
		}

		/// <summary>
		/// Reads the diagnostic's non-public Arguments property through reflection. Any exception
		/// here, including one from a changed Roslyn layout, is logged as an error, so the update
		/// continues.
		/// </summary>
		static void ReportUnsupportedUsage(CSharpCompilation compilation, IAPIUpdaterListener logger, IEnumerable<Diagnostic> upgradableErrors) {
			try {
				// error 'CS0619': ''x'' is obsolete: 'x': type/member' - where x is some member or type
				// we grab any source code type from the args and that compile error - if recursion, that type will be in the source code from the same project
				foreach (var compilerError in upgradableErrors.Where(err => err.Id == "CS0619")) {
					var arguments = ((IList<Object>) compilerError.GetType()
					                                              .GetProperty("Arguments", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
					                                              .GetValue(compilerError));

					// More than one source-declared type among the arguments makes SingleOrDefault
					// throw, which the catch below turns into a logged error.
					var sourceType = arguments.SingleOrDefault(s => s.GetType().Name == "SourceNamedTypeSymbol");

					if (sourceType != null) {
						// locations: *most recent* element is the source file itself; oldest is the class where the old type/member is from
						var locationsProperty = sourceType.GetType().GetProperty("Locations");
						if (locationsProperty == null)
							throw new NotImplementedException("Could not get `Locations` property. Probably a new Roslyn version.");
						var locations = (ImmutableArray<Location>) locationsProperty.GetValue(sourceType);

						// this probably only happens if you're referencing source from another project
						var sourceTree = compilation.SyntaxTrees.SingleOrDefault(st => locations.Select(l => l == null ? null : l.SourceTree?.FilePath).Contains(st.FilePath));

						if (sourceTree != null)
							logger.Log(LogLevel.Warning, $"'{compilerError.Location.SourceTree.FilePath}' uses obsolete type/member '{sourceType}' (declared in '{sourceTree.FilePath}') from the same project; this is not supported and will lead to ApiUpdater recursion errors. Please, change this manually.");
					}
				}
			} catch (Exception e) {
				logger.Log(LogLevel.Error, $"Error while categorizing compilation errors: {e}");
			}
		}

		IEnumerable<MetadataReference> AssemblyReferencesFrom(IEnumerable<AssemblyReference> references) {
			return
				references
					.Select(@ref => MetadataReference.CreateFromFile(@ref.AssemblyPath,
						new MetadataReferenceProperties(aliases: @ref.Aliases != null
							? @ref.Aliases.ToImmutableArray()
							: ImmutableArray<string>.Empty)))
					.ToList();
		}

		/// <summary>
		/// Steps are created lazily, in this fixed order, and only when their configuration list is
		/// non-empty, so an empty configuration yields no steps and no edits.
		/// </summary>
		IEnumerable<UpdaterASTVisitorBase> BuildPipeline(CSharpUpdaterContext updateContext) {
			if (Configuration.MoveToNamespace.Any())
				yield return new NamespaceChanger(updateContext);

			if (Configuration.MethodRetargets.Any())
				yield return new MethodRetargeter(updateContext);

			if (Configuration.MemberReferencesToReplace.Any())
				yield return new MemberReferenceReplacer(updateContext);

			if (Configuration.TypesToReplace.Any())
				yield return new TypeReferenceReplacer(updateContext);

			if (Configuration.PropertiesToReplace.Any())
				yield return new DeprecatedGetComponentPropertyShortcutUpdater(updateContext);

			if (Configuration.StringBasedMethodsToReplace.Any())
				yield return new StringBasedAddComponentReplacer(updateContext);

			if (Configuration.MemberReferencesToRemove.Any())
				yield return new MemberReferenceRemover(updateContext);

			if (Configuration.MethodSignatureChanges.Any())
				yield return new MethodSignatureChanger(updateContext);
		}
	}
}
