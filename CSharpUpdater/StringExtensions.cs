/*
 * Decides whether a type name inserted into a file needs its namespace prefix. The name is
 * qualified when the namespace is not in scope, when the caller forces it, or when a type declared
 * in the same file has the same simple name.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater {
    public static class StringExtensions {
        public static string QualifyAsRequired(this string unqualifiedTypeName, string @namespace, ISet<string> namespacesInScope, SemanticModel model, bool mustFullyQualify = false) {
            if (string.IsNullOrWhiteSpace(@namespace))
                return unqualifiedTypeName;

            if (!namespacesInScope.Contains(@namespace) || mustFullyQualify)
                return @namespace + "." + unqualifiedTypeName;

            if (HasNameClashWith(model, namespacesInScope, @namespace, unqualifiedTypeName))
                return @namespace + "." + unqualifiedTypeName;

            return unqualifiedTypeName;
        }

        /// <summary>
        /// Every declared type is checked with an empty namespace, so any same-named declaration
        /// counts as a clash. For example, inserting Foo from A.B into a file that declares class
        /// Foo yields A.B.Foo.
        /// </summary>
        static bool HasNameClashWith(SemanticModel model, ISet<string> namespacesInScope, string @namespace, string unqualifiedTypeName) {
            return model.SyntaxTree.GetCompilationUnitRoot().DescendantNodes()
                        .OfType<BaseTypeDeclarationSyntax>()
                        .Any(node => NameClashChecker(node.Identifier.ToString(), "", @namespace, unqualifiedTypeName, namespacesInScope));
        }

        static bool NameClashChecker(string actualSimpleName, string actualNamespace, string candidateNamespace, string unqualifiedTypeName, ISet<string> namespacesInScope) {
            return actualSimpleName == unqualifiedTypeName && actualNamespace != candidateNamespace && (namespacesInScope.Contains(actualNamespace) || string.IsNullOrWhiteSpace(actualNamespace));
        }
    }
}
