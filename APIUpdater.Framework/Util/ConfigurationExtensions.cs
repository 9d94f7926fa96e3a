/*
 * Helpers over the configuration that the updater steps share: wildcards, IL to C# type names,
 * finding the rule for a member, and what a member replacement keeps of its source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;

namespace APIUpdater.Framework.Util
{
    public static class ConfigurationExtensions
    {
        public static bool IsWildcard(this TypeReferenceSpec spec)
        {
            return spec.EntityName == TypeReferenceSpec.Wildcard;
        }

        public static string NonWildcardOrDefault(this string name, string defaultValue)
        {
            return name == TypeReferenceSpec.Wildcard ? defaultValue : name;
        }

        /// <summary>
        /// Outer/Inner`1 (or Outer+Inner`1) becomes Outer.Inner, as written in C#.
        /// </summary>
        public static string ILToSourceCodeName(this string ilTypeName)
        {
            return Regex.Replace(ilTypeName, "`[0-9]+", "").Replace('/', '.').Replace('+', '.');
        }

        public static MemberReferenceReplacementConfig FindMatch(this IEnumerable<MemberReferenceReplacementConfig> candidates, MemberReferenceSpec member)
        {
            return candidates.FirstOrDefault(candidate => candidate.Source.Matches(member));
        }

        /// <summary>
        /// Only the member name changes: the target names no declaring type, or the source's.
        /// </summary>
        public static bool IsSimpleNameReplacement(this MemberReferenceReplacementConfig replacement)
        {
            return replacement.Target.DeclaringType == null || replacement.Target.DeclaringType.Matches(replacement.Source.DeclaringType);
        }

        /// <summary>
        /// The source's declaring type after the namespace moves and type replacements that the
        /// configuration makes.
        /// </summary>
        public static TypeReferenceSpec UpdatedSourceTypeReference(this MemberReferenceReplacementConfig replacement, ConfigurationProvider configuration)
        {
            var source = replacement.Source.DeclaringType;
            var moved = configuration.MoveToNamespace.FirstOrDefault(move => move.Source.Matches(source));
            if (moved != null)
                return moved.Updated;
            return configuration.TypesToReplace.FirstOrDefault(type => type.Source.Matches(source))?.Target ?? source;
        }

        /// <summary>
        /// A target without a parameter list takes the original's.
        /// </summary>
        public static bool HasSameParameterListAsOriginal(this MemberReferenceSpec target)
        {
            return target.ParameterTypes == null;
        }
    }
}
