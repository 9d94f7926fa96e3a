/*
 * Stand-in for the IL visitor library that the assembly updater steps extend, which no package
 * registry serves: only the members the steps override or call. Visitor walks an assembly's
 * modules, types (nested ones too), their properties and events, and the instructions of every
 * method body, handing each method or field operand to Visit. Context says what is being visited
 * (Data) and where it sits (Parent): an instruction's context has the method body as its parent.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
    public class Context
    {
        public Context(object data, Context parent = null)
        {
            Data = data;
            Parent = parent;
        }

        public object Data { get; }

        public Context Parent { get; }

        /// <summary>
        /// The context for the declared type of a member, such as a property's type.
        /// </summary>
        public Context ReturnType(object owner)
        {
            return new Context(owner, this);
        }

        /// <summary>
        /// The context for a custom attribute applied to owner.
        /// </summary>
        public Context Attribute(object owner)
        {
            return new Context(owner, this);
        }
    }

    public class Visitor
    {
        public void Visit(AssemblyDefinition assembly)
        {
            var context = new Context(assembly);
            foreach (var module in assembly.Modules)
                foreach (var type in module.Types)
                    Visit(type, new Context(module, context));
        }

        void Visit(TypeDefinition type, Context context)
        {
            var typeContext = new Context(type, context);
            foreach (var property in type.Properties)
                Visit(property, typeContext);
            foreach (var evt in type.Events)
                Visit(evt, typeContext);
            foreach (var method in type.Methods.Where(m => m.HasBody))
            {
                var bodyContext = new Context(method.Body, new Context(method, typeContext));
                foreach (var instruction in method.Body.Instructions.ToList())
                {
                    var instructionContext = new Context(instruction, bodyContext);
                    if (instruction.Operand is MethodReference calledMethod)
                        Visit(calledMethod, instructionContext);
                    else if (instruction.Operand is FieldReference field)
                        Visit(field, instructionContext);
                    else if (instruction.Operand is TypeReference typeReference)
                        VisitTypeReference(typeReference, instructionContext);
                }
            }
            foreach (var nested in type.NestedTypes)
                Visit(nested, typeContext);
        }

        protected virtual void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));
        }

        protected virtual void Visit(EventDefinition eventDefinition, Context context)
        {
            VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));
        }

        protected virtual void Visit(MethodReference methodReference, Context context)
        {
            VisitTypeReference(methodReference.DeclaringType, context);
        }

        protected virtual void Visit(FieldReference fieldReference, Context context)
        {
            VisitTypeReference(fieldReference.DeclaringType, context);
        }

        protected virtual void Visit(CustomAttribute customAttribute, Context context)
        {
            VisitTypeReference(customAttribute.AttributeType, context);
        }

        protected virtual void VisitTypeReference(TypeReference typeReference, Context context)
        {
        }
    }
}
