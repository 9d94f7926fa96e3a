/*
 * The update rules, one list per kind of rewrite, filled by the caller. Each rule type holds only
 * what its step reads.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    public class ConfigurationProvider
    {
        public IList<MoveToNamespaceConfig> MoveToNamespace { get; } = new List<MoveToNamespaceConfig>();

        public IList<MethodRetargetConfig> MethodRetargets { get; } = new List<MethodRetargetConfig>();

        public IList<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; } = new List<MemberReferenceReplacementConfig>();

        public IList<TypeReplacementConfig> TypesToReplace { get; } = new List<TypeReplacementConfig>();

        public IList<PropertyReplacementConfig> PropertiesToReplace { get; } = new List<PropertyReplacementConfig>();

        /// <summary>
        /// Methods taking a type name as a string whose generic form takes the type instead.
        /// </summary>
        public IList<MemberReferenceSpec> StringBasedMethodsToReplace { get; } = new List<MemberReferenceSpec>();

        public IList<MemberReferenceSpec> MemberReferencesToRemove { get; } = new List<MemberReferenceSpec>();

        public IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new List<MethodSignatureChangeConfig>();
    }

    /// <summary>
    /// Moves the Source type into the Target namespace.
    /// </summary>
    public class MoveToNamespaceConfig
    {
        public TypeReferenceSpec Source { get; set; }

        public string Target { get; set; }

        public bool ForceUpdateRound { get; set; }

        /// <summary>
        /// The source type as it stands after the move.
        /// </summary>
        public TypeReferenceSpec Updated => new TypeReferenceSpec(Source.DefiningAssembly, Target, Source.EntityName) { GenericArguments = Source.GenericArguments };
    }

    public class MemberReferenceReplacementConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public MemberReferenceSpec Target { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    /// <summary>
    /// Turns `a.Source(b)` into `b.Target(a)`, ArgumentToReplace being the zero-based index of b.
    /// </summary>
    public class MethodRetargetConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public MemberReferenceSpec Target { get; set; }

        public int ArgumentToReplace { get; set; }

        public bool ForceUpdateRound { get; set; }

        public override string ToString()
        {
            return $"{Source} -> {Target} (argument {ArgumentToReplace})";
        }
    }

    public class TypeReplacementConfig
    {
        public TypeReferenceSpec Source { get; set; }

        public TypeReferenceSpec Target { get; set; }
    }

    /// <summary>
    /// Replaces the Source property shortcut by a lookup of the Target component type.
    /// </summary>
    public class PropertyReplacementConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public TypeReferenceSpec Target { get; set; }
    }

    /// <summary>
    /// Gives the Source method, declared in Source.DeclaringType or a type derived from it, the
    /// new parameter list (its text without parentheses).
    /// </summary>
    public class MethodSignatureChangeConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public string NewParameterList { get; set; }
    }
}
