/*
 * Finds the namespace move rule for a type name as written: a simple name matches a rule by name
 * and arity whatever its namespace, and a qualified name also by namespace. A qualified name that
 * starts with an alias is read through the alias's target, and the alias directive is kept as
 * RootAlias. Replacement is the moved type's name qualified with the target namespace.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Common {
	class NamespaceChangeMixin {
		public NamespaceChangeMixin(SimpleNameSyntax name, IDictionary<string, UsingDirectiveSyntax> aliasedTypes, IEnumerable<MoveToNamespaceConfig> configs)
			: this(name.Identifier.ValueText, aliasedTypes, configs, name.Arity) {
		}

		public NamespaceChangeMixin(string candidateName, IDictionary<string, UsingDirectiveSyntax> aliasedTypes, IEnumerable<MoveToNamespaceConfig> configs, int genericParameterCount) {
			var firstDot = candidateName.IndexOf('.');
			if (firstDot > 0 && aliasedTypes.TryGetValue(candidateName.Substring(0, firstDot), out var alias)) {
				RootAlias = alias;
				candidateName = alias.Name + candidateName.Substring(firstDot);
			}

			var lastDot = candidateName.LastIndexOf('.');
			var name = candidateName.Substring(lastDot + 1);
			var @namespace = lastDot < 0 ? null : candidateName.Substring(0, lastDot);
			Config = configs.FirstOrDefault(config =>
				config.Source.Matches(new TypeReferenceSpec(null, @namespace ?? config.Source.Namespace, name) {
					GenericArguments = new string[genericParameterCount]
				}));

			if (Config != null)
				Replacement = Config.Target + "." + Config.Source.EntityName.ILToSourceCodeName();
		}

		public MoveToNamespaceConfig Config { get; }

		public string Replacement { get; }

		public UsingDirectiveSyntax RootAlias { get; }
	}
}
