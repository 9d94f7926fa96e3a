/*
 * Describes a type by namespace, name, declaring type (for nested types), generic arguments and
 * array or pointer flags, and matches a configured type against one found in code. A name of "*"
 * is a wildcard that stands for any type; a namespace of "*" stands for any namespace.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    public class TypeReferenceSpec
    {
        public const string Wildcard = "*";

        public TypeReferenceSpec(string definingAssembly, string @namespace, string name)
        {
            DefiningAssembly = definingAssembly;
            Namespace = @namespace;
            EntityName = name;
        }

        public string DefiningAssembly { get; }

        /// <summary>
        /// Null for a nested type, which reaches its namespace through DeclaringType.
        /// </summary>
        public string Namespace { get; }

        /// <summary>
        /// The simple name, with or without the metadata arity suffix (List or List`1).
        /// </summary>
        public string EntityName { get; }

        public TypeReferenceSpec DeclaringType { get; set; }

        public IList<string> GenericArguments { get; set; }

        public bool IsArray { get; set; }

        public bool IsPointer { get; set; }

        public string DeclaredNamespace => DeclaringType != null ? DeclaringType.DeclaredNamespace : Namespace;

        /// <summary>
        /// The name with its declaring types, in IL form: Outer/Inner`1.
        /// </summary>
        public string TypeQualifiedName => (DeclaringType == null ? "" : DeclaringType.TypeQualifiedName + "/") + MetadataName;

        /// <summary>
        /// The IL full name: Ns.Outer/Inner`1.
        /// </summary>
        public string FullyQualifiedName => string.IsNullOrEmpty(DeclaredNamespace) ? TypeQualifiedName : DeclaredNamespace + "." + TypeQualifiedName;

        /// <summary>
        /// The metadata name that Compilation.GetTypeByMetadataName accepts: Ns.Outer+Inner`1.
        /// </summary>
        public string QualifiedName => FullyQualifiedName.Replace('/', '+');

        int Arity
        {
            get
            {
                if (GenericArguments != null && GenericArguments.Count > 0)
                    return GenericArguments.Count;
                var tick = EntityName.IndexOf('`');
                return tick < 0 ? 0 : int.Parse(EntityName.Substring(tick + 1));
            }
        }

        string SimpleName
        {
            get
            {
                var tick = EntityName.IndexOf('`');
                return tick < 0 ? EntityName : EntityName.Substring(0, tick);
            }
        }

        string MetadataName => Arity == 0 || EntityName.Contains("`") ? EntityName : EntityName + "`" + Arity;

        /// <summary>
        /// Whether the type found in code is the one this spec names. Generic types match by
        /// arity, whatever their arguments; the defining assembly is not compared.
        /// </summary>
        public bool Matches(TypeReferenceSpec other)
        {
            if (other == null)
                return false;
            if (EntityName == Wildcard)
                return true;

            return SimpleName == other.SimpleName
                   && (Namespace == Wildcard || (DeclaredNamespace ?? "") == (other.DeclaredNamespace ?? ""))
                   && Arity == other.Arity
                   && IsArray == other.IsArray
                   && IsPointer == other.IsPointer
                   && (DeclaringType == null ? other.DeclaringType == null : DeclaringType.Matches(other.DeclaringType));
        }

        public override string ToString()
        {
            return FullyQualifiedName + (IsArray ? "[]" : "") + (IsPointer ? "*" : "");
        }
    }
}
