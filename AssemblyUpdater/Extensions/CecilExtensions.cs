/*
 * Helpers over Cecil references for the updater steps: describing methods, fields, properties,
 * events and types as the configuration's reference specs, building a type reference from a spec,
 * cloning a method reference under another name, and reading a visitor context's method body.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Extensions
{
    public static class CecilExtensions
    {
        static readonly string[] AccessorPrefixes = { "get_", "set_", "add_", "remove_" };

        /// <summary>
        /// An accessor keeps its prefix: get_Size replaced by Length becomes get_Length.
        /// </summary>
        public static string FixMethodName(this MethodReference method, string targetName)
        {
            var prefix = AccessorPrefixes.FirstOrDefault(p => method.Name.StartsWith(p));
            return prefix == null || targetName.StartsWith(prefix) ? targetName : prefix + targetName;
        }

        public static MethodReference CloneWithName(this MethodReference method, string name)
        {
            var clone = new MethodReference(name, method.ReturnType, method.DeclaringType)
            {
                HasThis = method.HasThis,
                ExplicitThis = method.ExplicitThis,
                CallingConvention = method.CallingConvention
            };
            foreach (var genericParameter in method.GenericParameters)
            {
                clone.GenericParameters.Add(new GenericParameter(genericParameter.Name, clone));
            }
            foreach (var parameter in method.Parameters)
            {
                clone.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            }
            return clone;
        }

        /// <summary>
        /// A generic method is described by its generic parameter names.
        /// </summary>
        public static MemberReferenceSpec AsReferenceSpec(this MethodReference method)
        {
            var element = method.GetElementMethod();
            return new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), method.Name, method.ReturnType.AsReferenceSpec(), true,
                method.Parameters.Select(p => p.ParameterType.AsReferenceSpec()).ToList())
            {
                GenericArguments = element.GenericParameters.Select(p => p.Name).ToList()
            };
        }

        public static MemberReferenceSpec AsReferenceSpec(this FieldReference field)
        {
            return NonMethodSpec(field, field.FieldType);
        }

        public static MemberReferenceSpec AsReferenceSpec(this PropertyDefinition property)
        {
            return NonMethodSpec(property, property.PropertyType);
        }

        public static MemberReferenceSpec AsReferenceSpec(this EventDefinition evt)
        {
            return NonMethodSpec(evt, evt.EventType);
        }

        static MemberReferenceSpec NonMethodSpec(MemberReference member, TypeReference type)
        {
            return new MemberReferenceSpec(member.DeclaringType.AsReferenceSpec(), member.Name, type.AsReferenceSpec(), false, new List<TypeReferenceSpec>());
        }

        /// <summary>
        /// Arrays and pointers set a flag on their element type's spec and by-ref types give their
        /// element's. A nested type records its declaring type instead of a namespace.
        /// </summary>
        public static TypeReferenceSpec AsReferenceSpec(this TypeReference type)
        {
            switch (type)
            {
                case ByReferenceType byReference:
                    return byReference.ElementType.AsReferenceSpec();
                case ArrayType array:
                    var arraySpec = array.ElementType.AsReferenceSpec();
                    arraySpec.IsArray = true;
                    return arraySpec;
                case PointerType pointer:
                    var pointerSpec = pointer.ElementType.AsReferenceSpec();
                    pointerSpec.IsPointer = true;
                    return pointerSpec;
                case GenericInstanceType generic:
                    var genericSpec = generic.ElementType.AsReferenceSpec();
                    genericSpec.GenericArguments = generic.GenericArguments.Select(a => a.AsReferenceSpec().QualifiedName).ToList();
                    return genericSpec;
                case GenericParameter parameter:
                    return new TypeReferenceSpec(null, null, parameter.Name);
            }

            return new TypeReferenceSpec(null, type.IsNested ? null : type.Namespace, type.Name)
            {
                DeclaringType = type.IsNested ? type.DeclaringType.AsReferenceSpec() : null,
                GenericArguments = type.GenericParameters.Select(p => p.Name).ToList()
            };
        }

        /// <summary>
        /// A reference to the type the spec names, in the given scope; a nested type gets its
        /// declaring type's reference. Array and pointer flags are left to WithSameTypeModifiersAs.
        /// </summary>
        public static TypeReference AsTypeReference(this TypeReferenceSpec spec, ModuleDefinition module, IMetadataScope scope)
        {
            var metadataName = spec.TypeQualifiedName.Substring(spec.TypeQualifiedName.LastIndexOf('/') + 1);
            return new TypeReference(spec.DeclaringType == null ? spec.Namespace ?? "" : "", metadataName, module, scope)
            {
                DeclaringType = spec.DeclaringType?.AsTypeReference(module, scope)
            };
        }

        /// <summary>
        /// Wraps type in the by-ref, array and pointer modifiers that original has.
        /// </summary>
        public static TypeReference WithSameTypeModifiersAs(this TypeReference type, TypeReference original)
        {
            switch (original)
            {
                case ByReferenceType byReference:
                    return new ByReferenceType(type.WithSameTypeModifiersAs(byReference.ElementType));
                case ArrayType array:
                    return new ArrayType(type.WithSameTypeModifiersAs(array.ElementType), array.Rank);
                case PointerType pointer:
                    return new PointerType(type.WithSameTypeModifiersAs(pointer.ElementType));
                default:
                    return type;
            }
        }

        public static bool IsExtensionMethod(this MethodDefinition method)
        {
            return method.IsStatic && method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
        }

        public static bool IsEventAddMethod(this MethodReference method)
        {
            return method.Name.StartsWith("add_");
        }

        /// <summary>
        /// The body of the method whose instructions are being visited, or null outside a body.
        /// </summary>
        public static MethodBody AsMethodBody(this Context context)
        {
            for (; context != null; context = context.Parent)
            {
                if (context.Data is MethodBody body)
                {
                    return body;
                }
            }
            return null;
        }
    }
}
