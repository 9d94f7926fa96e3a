/*
 * Describes a method, property, event or field by declaring type, name, element type (return,
 * property or field type) and parameter types, and matches a configured member against one found
 * in code. A null element type or parameter list, or a member name of "*", matches anything.
 */
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    public class MemberReferenceSpec
    {
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec elementType, bool isMethod, IList<TypeReferenceSpec> parameterTypes)
        {
            DeclaringType = declaringType;
            MemberName = memberName;
            ElementType = elementType;
            IsMethod = isMethod;
            ParameterTypes = parameterTypes;
        }

        public TypeReferenceSpec DeclaringType { get; set; }

        public string MemberName { get; }

        public TypeReferenceSpec ElementType { get; }

        public bool IsMethod { get; }

        public IList<TypeReferenceSpec> ParameterTypes { get; }

        /// <summary>
        /// The names of a generic method's own type parameters.
        /// </summary>
        public IList<string> GenericArguments { get; set; }

        public bool HasGenericArguments => GenericArguments != null && GenericArguments.Count > 0;

        public bool Matches(MemberReferenceSpec other)
        {
            return other != null
                   && (MemberName == TypeReferenceSpec.Wildcard || MemberName == other.MemberName)
                   && IsMethod == other.IsMethod
                   && (DeclaringType == null || DeclaringType.Matches(other.DeclaringType))
                   && (ElementType == null || ElementType.Matches(other.ElementType))
                   && (ParameterTypes == null || other.ParameterTypes != null && ParameterTypes.Count == other.ParameterTypes.Count
                       && ParameterTypes.Zip(other.ParameterTypes, (mine, theirs) => mine.Matches(theirs)).All(matches => matches))
                   && (!HasGenericArguments || other.GenericArguments != null && other.GenericArguments.Count == GenericArguments.Count);
        }

        public override string ToString()
        {
            var parameters = ParameterTypes == null ? "" : "(" + string.Join(", ", ParameterTypes) + ")";
            return $"{ElementType} {DeclaringType}.{MemberName}{parameters}";
        }
    }
}
