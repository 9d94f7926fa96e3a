/*
 * Rewrites IL instruction operands that point at configured obsolete methods, property accessors,
 * event add/remove methods or fields so they point at their replacements. A method reference is
 * first matched against property and event entries through its accessor name, then against method
 * entries. A match is either renamed in place or resolved against the target type into a new
 * MethodReference. The instruction edits for resolved methods are queued in PostProcessors: they
 * swap the operand, turn instance calls into static ones where needed, pop unused return values
 * and add numeric conversions. Field operands are replaced at once, and every applied update is
 * reported with the entry's ForceUpdateRound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Extensions;
using AssemblyUpdater.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Only references reached from instructions are rewritten. Property and event definitions are
    /// walked just for their declared type and attributes.
    /// </summary>
    public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
    {
        /// <summary>
        /// Every lookup here reads this sequence. Its SingleOrDefault callers throw if more than
        /// one entry matches the same reference, so entries must not overlap.
        /// </summary>
        protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates => updateContext.Configuration.MemberReferencesToReplace;

        /// <summary>
        /// This override walks only the property type and the custom attributes. Accessor calls are
        /// rewritten where they appear as instruction operands, through the MethodReference visit.
        /// </summary>
        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));
            foreach (var attribute in propertyDefinition.CustomAttributes)
            {
                Visit(attribute, context.Attribute(propertyDefinition));
            }
        }

        /// <summary>
        /// Same shape as the property visit: only the event type and the attributes are visited.
        /// </summary>
        protected override void Visit(EventDefinition eventDefinition, Context context)
        {
            VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));
            foreach (var attribute in eventDefinition.CustomAttributes)
            {
                Visit(attribute, context.Attribute(eventDefinition));
            }
        }

        /// <summary>
        /// Looks up the configuration entry, then either clones the reference under a new name or
        /// resolves a full replacement whose instruction edits are deferred.
        /// </summary>
        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Only care about method references coming from ILProcessor instructions.
            if (!(context.Data is Instruction inst)) return;


            // Null when neither a property, an event nor a method entry matches, so the
            // instruction is left alone.
            var replacement = MemberReferenceReplacementFor(methodReference);
            if (replacement == null) return;
            var targetMemberName = methodReference.FixMethodName(replacement.Target.MemberName);

            // && binds tighter than ||, so the test is: not generic, and either (simple rename
            // with the same return type name) or a wildcard target type. For example, a call
            // returning int against a target element type named Int32 takes this path, because
            // ReturnType.Name is "Int32". Only the name changes here, so the operand is swapped
            // immediately.
            if (!methodReference.IsGenericInstance && (replacement.IsSimpleNameReplacement() && methodReference.ReturnType.Name == replacement.Target.ElementType.EntityName || replacement.Target.ElementType.IsWildcard()))
            {
                var updated = methodReference.CloneWithName(targetMemberName);
                inst.Operand = updated;
                updateContext.Listener.Log(LogLevel.Information, "Member replacement to '{0}' replaced with '{1}' in method '{2} ({3})'.", methodReference.FullName, updated.FullName, context.AsMethodBody().Method.FullName, inst);
                ReportUpdateApplied(replacement.ForceUpdateRound);
                return;
            }

            // Gives the target declaring type, carrying the original's generic arguments when the
            // original declaring type is a generic instance.
            TypeReference resolvedTargetType = ResolvedTargetType(replacement, methodReference);

            var resolved = ResolveReplacement(replacement, resolvedTargetType, methodReference);
            // Null when the target type does not resolve; the instruction then keeps its old
            // operand.
            if (resolved == null)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", replacement.Target, context.AsMethodBody().Method.FullName, context.AsMethodBody().Method.DebugInformation, Environment.NewLine);
                return;
            }

            ApplyReplacement(methodReference, replacement, context, resolved, inst);
        }

        /// <summary>
        /// Unlike methods, fields are rewritten immediately: the operand becomes a new
        /// FieldReference built from the target name, the mapped field type and the target
        /// declaring type.
        /// </summary>
        protected override void Visit(FieldReference fieldReference, Context context)
        {
            // Only care about field references coming from ILProcessor instructions.
            if (!(context.Data is Instruction inst)) return;

            var fieldRef = fieldReference.AsReferenceSpec();

            // All entries are searched here, method entries included, and the source member name
            // is checked separately below.
            var replacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.Matches(fieldRef));
            if (replacement == null) return;
            if (fieldReference.Name != replacement.Source.MemberName) return;

            // Create new member reference
            var newName = replacement.Target.MemberName;
            var resolvedTargetType = ResolvedTargetType(replacement, fieldReference);
            // Null when the target type does not resolve; the instruction then keeps its old
            // operand.
            if (resolvedTargetType == null) return;
            // The field type goes through the TypesToReplace mapping and is imported into the
            // field's own module.
            var newType = fieldReference.Module.ImportReference(ResolvePossibleMappedType(fieldReference.FieldType, fieldReference.FieldType));
            // The declaring type is imported into the main module of the assembly being updated.
            inst.Operand = new FieldReference(
                newName,
                newType,
                updateContext.Assembly.MainModule.ImportReference(resolvedTargetType));

            updateContext.Listener.Log(LogLevel.Information, "Field reference '{0}' replaced with '{1}' in method '{2} ({3})'.", fieldReference.FullName, inst.Operand, context.AsMethodBody().Method.FullName, inst);
            // Compares object identity, so a second line is logged only when the mapping or the
            // import produced a different TypeReference instance.
            if (newType != fieldReference.FieldType) updateContext.Listener.Log(LogLevel.Information, "Field type of '{0}' replaced with '{1}' in '{2} ({3})'.", fieldReference.FullName, newType, context.AsMethodBody().Method.FullName, inst);
            ReportUpdateApplied(replacement.ForceUpdateRound);
        }

        /// <summary>
        /// Tries property entries, then event entries, and only then method entries. An accessor
        /// call such as get_X is therefore matched by its property before any method entry named
        /// get_X.
        /// </summary>
        private MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
        {
            // There can be several assemblies with same class names. We must check Namespace and Assembly name also.

            TypeDefinition typeDefinition = ResolveIgnoringAssemblyResolutionFailures(methodReference.DeclaringType);

            // The given method could be a property or an event, so let's try to resolve it to any of those first and return, or
            // fallback to the normal check.
            if (typeDefinition != null)
            {
                // The property lookup resolves the declaring type again itself, while the event
                // lookup reuses the definition resolved above.
                var property =
                    MemberReferenceReplacementForProperty(methodReference)
                    ?? MemberReferenceReplacementForEvent(methodReference, typeDefinition);
                    
                if (property != null)
                {
                    return property;
                }
            }
            else
            {
                // An unresolved declaring type only skips the property and event checks; matching
                // falls through to method entries.
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type {0}" +
                    " while checking whether member {1} is a property/event", methodReference.DeclaringType.FullName, methodReference.FullName);
            }
            
            // GetElementMethod strips a generic instance, so Foo<int> is matched as the open Foo.
            // The declared generic parameter names, not the supplied arguments, are what the spec
            // compares.
            var method = methodReference.GetElementMethod().AsReferenceSpec();
            if (methodReference.HasGenericParameters)
            {
                method.GenericArguments = methodReference.GenericParameters.Select(ga => ga.Name).ToList();
            }

            // Only entries whose source is a method are considered, so a property or event entry
            // with the same name cannot match here.
            var replacement = ConfiguredUpdates.Where(c => c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(method));
            return replacement;
        }

        /// <summary>
        /// Maps an accessor call to its property by comparing the called name with each getter and
        /// setter name. For example, a call to set_Size finds property Size, and the spec is then
        /// built from the property name and the property type.
        /// </summary>
        private MemberReferenceReplacementConfig MemberReferenceReplacementForProperty(MethodReference method)
        {
            var typeDefinition = ResolveIgnoringAssemblyResolutionFailures(method.DeclaringType);
            if (typeDefinition == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type {0}" +
                   " while checking whether member {1} is a property", method.DeclaringType.FullName, method.FullName);
                return null;
            }

            // The match is by name only, so the first property with a getter or setter of that
            // name wins regardless of signature.
            var property = typeDefinition.Properties.FirstOrDefault(p =>
                    (p.GetMethod != null && p.GetMethod.Name == method.Name) ||
                    (p.SetMethod != null && p.SetMethod.Name == method.Name));

            if (property == null) return null;

            var propertyToFind = new MemberReferenceSpec(
                method.DeclaringType.AsReferenceSpec(),
                property.Name,
                property.PropertyType.AsReferenceSpec(),
                false,
                Array.Empty<TypeReferenceSpec>());

            // Restricted to non-method entries, the counterpart of the method-only filter used for
            // method matching.
            var replacement = ConfiguredUpdates
                .Where(c => !c.Source.IsMethod)
                .SingleOrDefault(c => c.Source.Matches(propertyToFind));

            return replacement;
        }

        /// <summary>
        /// Same approach as the property lookup, using the add and remove method names against the
        /// already-resolved type.
        /// </summary>
        private MemberReferenceReplacementConfig MemberReferenceReplacementForEvent(MethodReference method, TypeDefinition resolvedType)
        {
            var evt = resolvedType.Events.FirstOrDefault(p =>
                (p.AddMethod != null && p.AddMethod.Name == method.Name) ||
                (p.RemoveMethod != null && p.RemoveMethod.Name == method.Name));

            if (evt == null) return null;

            var eventSpec = new MemberReferenceSpec(
                method.DeclaringType.AsReferenceSpec(),
                evt.Name,
                evt.EventType.AsReferenceSpec(),
                false,
                Array.Empty<TypeReferenceSpec>());

            var replacement = ConfiguredUpdates
                .Where(c => !c.Source.IsMethod)
                .SingleOrDefault(c => c.Source.Matches(eventSpec));

            return replacement;
        }

        /// <summary>
        /// Resolves the replacement definition first so its static and instance nature is known,
        /// then queues a closure that edits the caller's body around inst. The edit runs later
        /// from PostProcessors, but the update is reported now, once it is queued.
        /// </summary>
        protected virtual void ApplyReplacement(MethodReference originalReference, MemberReferenceReplacementConfig configuredReplacement, Context context, MethodReference replacement, Instruction inst)
        {
            var resolved = replacement.Resolve();
            if (resolved == null)
            {
                resolved = replacement.Resolve();
                if (resolved == null)
                {
                    updateContext.Listener.Log(LogLevel.Error, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", configuredReplacement.Target, context.AsMethodBody().Method.FullName, context.AsMethodBody().Method.DebugInformation, Environment.NewLine);
                    return;
                }
            }

            // The closure captures inst, context and the resolved definition. All insertions are
            // made relative to inst, so it must still be in the caller's instruction list when the
            // closure runs.
            PostProcessors.Add(() =>
            {
                var caller = context.AsMethodBody();
                var ilProcessor = caller.GetILProcessor();

                // An instance member moving to a static one. The receiver is already on the
                // evaluation stack, and an extension method keeps it as its first argument, so no
                // Pop is added in that case.
                if (originalReference.HasThis && resolved.IsStatic)
                {
                    // Pop self off the stack which now represents the first argument of the replacement.
                    var receiverPopped = !resolved.IsExtensionMethod();
                    if (receiverPopped)
                    {
                        ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Pop));
                    }

                    // Non-ldftn opcodes are replaced by a new call instruction, so inst is
                    // reassigned and the later insertions anchor on the instruction actually in
                    // the body.
                    inst = ReplaceInstanceMemberWithStatic(inst, ilProcessor, replacement, receiverPopped);
                }
                else
                {
                    var finalReplacement = updateContext.Assembly.MainModule.ImportReference(replacement);
                    // A generic instance call is rewrapped around the imported replacement with
                    // the original's generic arguments.
                    if (originalReference.IsGenericInstance)
                    {
                        finalReplacement = MakeGenericInstanceMethod(originalReference, finalReplacement);
                    }

                    // HasThis is set on the element method because a GenericInstanceMethod wraps
                    // it and takes its calling convention from it.
                    if (finalReplacement.HasThis != resolved.HasThis)
                    {
                        finalReplacement.GetElementMethod().HasThis = resolved.HasThis;
                    }

                    inst.Operand = finalReplacement;
                }

                RebalanceStackIfNeeded(originalReference, replacement, ilProcessor, inst);
                InjectNumericConversions(originalReference, configuredReplacement, caller, inst);
                updateContext.Listener.Log(LogLevel.Information, "Member '{0}' replaced with '{1}' in method '{2}'.", originalReference.FullName, replacement.FullName, caller.Method.FullName);
            });
            ReportUpdateApplied(configuredReplacement.ForceUpdateRound);
        }

        /// <summary>
        /// For example, original Foo&lt;int&gt; and replacement Bar produce Bar&lt;int&gt;. The
        /// cast requires the caller to have checked IsGenericInstance first.
        /// </summary>
        private static MethodReference MakeGenericInstanceMethod(MethodReference originalMethod, MethodReference replacement)
        {
            var genericInstanceOriginal = (GenericInstanceMethod) originalMethod;
            GenericInstanceMethod finalReplacement = new GenericInstanceMethod(replacement);
            foreach (var genericArgument in genericInstanceOriginal.GenericArguments)
            {
                finalReplacement.GenericArguments.Add(genericArgument);
            }
            return finalReplacement;
        }

        /// <summary>
        /// Returns null for a Windows Runtime scope without attempting resolution. An
        /// AssemblyResolutionException is logged as a warning and also yields null, while other
        /// exceptions propagate.
        /// </summary>
        private TypeDefinition ResolveIgnoringAssemblyResolutionFailures(TypeReference typeReference)
        {
            var scope = typeReference.Scope as AssemblyNameReference;
            if(scope != null && scope.IsWindowsRuntime)
            {
                return null;
            }

            try
            {
                // GetElementType strips generic instances, arrays and by-ref wrappers, so the
                // underlying definition is what gets resolved.
                return typeReference.GetElementType().Resolve();
            }
            catch (AssemblyResolutionException)
            {
                updateContext.Listener.Log(LogLevel.Warning,
                    "Failed to resolve assembly {0} when resolving type {1}.", scope.FullName, typeReference.FullName);
            }

            return null;
        }

        /// <summary>
        /// Types are compared by full name rather than by identity. When the original returned void
        /// and the replacement returns a value, a Pop after the call drops the value the following
        /// code does not expect.
        /// </summary>
        private void RebalanceStackIfNeeded(MethodReference methodReference, MethodReference resolvedReplacement, ILProcessor il, Instruction insertPoint)
        {
            var voidType = updateContext.Assembly.MainModule.TypeSystem.Void;
            if (methodReference.ReturnType.FullName == voidType.FullName && resolvedReplacement.ReturnType.FullName != voidType.FullName)
            {
                il.InsertAfter(insertPoint, Instruction.Create(OpCodes.Pop));
            }
        }

        /// <summary>
        /// For ldftn the opcode is kept with the new operand. When the receiver was popped, a
        /// preceding ldnull supplies the null target object the delegate takes; an extension
        /// method's receiver stays on the stack as its target. Every other opcode
        /// becomes a plain call, since a static method has no virtual dispatch.
        /// </summary>
        private Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor, MethodReference resolvedTarget, bool receiverPopped)
        {
            if (inst.OpCode == OpCodes.Ldftn)
            {
                if (receiverPopped)
                {
                    ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
                }
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(resolvedTarget);
            }
            else
            {
                var call = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.ImportReference(resolvedTarget));
                ilProcessor.Replace(inst, call);
                inst = call;
            }

            return inst;
        }

        /// <summary>
        /// A wildcard target type keeps the original return type, so the conversion step is skipped
        /// for it.
        /// </summary>
        private void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
        {
            if (replacement.Target.ElementType.IsWildcard()) return;
            ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, caller, replacement, inst, methodReference, replacement.Target.ElementType.FullyQualifiedName);
        }

        /// <summary>
        /// A simple name replacement targets the updated source type, and any other replacement
        /// targets the configured declaring type. Either way the result is resolved to a definition
        /// (null when it does not resolve) and, if the original declaring type was a generic
        /// instance such as Box&lt;int&gt;, re-instantiated with the same arguments.
        /// </summary>
        private TypeReference ResolvedTargetType(MemberReferenceReplacementConfig replacement, MemberReference originalMember)
        {
            var resolutionScope = ResolveResolvingScope(replacement.Target.DeclaringType, originalMember.DeclaringType.Scope);


            TypeReference targetType = (replacement.IsSimpleNameReplacement() ? replacement.UpdatedSourceTypeReference(updateContext.Configuration) : replacement.Target.DeclaringType).AsTypeReference(originalMember.Module, resolutionScope);
            var resolved = ResolveTypeDefinition(targetType);

            if (resolved != null && originalMember.DeclaringType.IsGenericInstance)
            {
                var generic = (GenericInstanceType)originalMember.DeclaringType;
                return resolved.MakeGenericInstanceType(generic.GenericArguments.ToArray());
            }

            return resolved;
        }

        /// <summary>
        /// Besides logging, a failure sets updateContext.Cancel and returns null to the caller.
        /// </summary>
        private TypeReference ResolveTypeDefinition(TypeReference typeReference)
        {
            TypeDefinition declaringType = typeReference.Resolve();
            if (declaringType != null) return declaringType;

            updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}'", typeReference.FullName);
            updateContext.Cancel = true;
            return null;
        }

        /// <summary>
        /// A property match picks an accessor and an event match picks the add or remove method.
        /// Otherwise a new MethodReference is built with the target name, starting from the
        /// original return type and declared on targetType.
        /// </summary>
        private MethodReference ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeReference targetType, MethodReference originalMethod)
        {
            var resolvedType = targetType?.Resolve();
            if(resolvedType == null)
            {
                return null;
            }

            var property = resolvedType.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if(property != null)
            {
                // A void return identifies a setter call. For example, set_Value maps to the
                // target property's setter, and get_Value maps to its getter.
                if(originalMethod.ReturnType == TypeSystem.Void)
                {
                    return property.SetMethod;
                }
                return property.GetMethod;
            }
            // An event add call maps to the target's add method, and any other accessor maps to
            // its remove method.
            var evt = resolvedType.Events.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if(evt != null)
            {
                if(originalMethod.IsEventAddMethod())
                {
                    return evt.AddMethod;
                }
                else
                {
                    return evt.RemoveMethod;
                }
            }

            var methodReference = new MethodReference(
                replacement.Target.MemberName,
                originalMethod.ReturnType,
                targetType);

            // Generic targets take a separate path because their parameter and return types may
            // refer to the new method's own generic parameters.
            if (replacement.Target.HasGenericArguments)
            {
                return ResolveGenericMethod(replacement, methodReference, originalMethod);
            }

            AddParametersToReference(methodReference, originalMethod, replacement, targetType);

            SetReturnType(methodReference, replacement, targetType, originalMethod);
            // The non-generic reference is imported into the main module, while the generic path
            // returns it unimported.
            return updateContext.Assembly.MainModule.ImportReference(methodReference);
        }

        /// <summary>
        /// The lookup uses the element type, so a wrapped type such as an array is matched by what
        /// it wraps. An unmapped type is returned unchanged.
        /// </summary>
        private TypeReference ResolvePossibleMappedType(TypeReference typeReference, TypeReference scope)
        {
            var typeSpec = typeReference.GetElementType().AsReferenceSpec();
            var mapped = updateContext.Configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(typeSpec));
            if (mapped == null) return typeReference; //if we are not mapping the type here, then don't do anything...

            return TypeReferenceFor(mapped.Target, scope).WithSameTypeModifiersAs(typeReference);
        }

        /// <summary>
        /// The generic parameters must be added first, because the return type and parameter
        /// building below index into replacement.GenericParameters.
        /// </summary>
        private MethodReference ResolveGenericMethod(MemberReferenceReplacementConfig update, MethodReference replacement, MethodReference originalMethod)
        {
            AddGenericParametersTo(replacement, update.Target.GenericArguments);
            SetReturnType(replacement, update, replacement.DeclaringType, originalMethod);
            AddParametersToReference(replacement, originalMethod, update, replacement.DeclaringType);

            return replacement;
        }

        private void SetReturnType(MethodReference method, MemberReferenceReplacementConfig update, TypeReference resolvedTargetType, IMethodSignature originalMethod)
        {
            method.ReturnType = ResolveTypeReferenceSpec(update.Target.ElementType, originalMethod.ReturnType, method, update, resolvedTargetType);
        }

        /// <summary>
        /// A wildcard keeps the original type, and both branches then pass through type mapping.
        /// For a generic parameter the index comes either from the original's position (wildcard)
        /// or from the target name's place in the target's generic argument list.
        /// </summary>
        private TypeReference ResolveTypeReferenceSpec(TypeReferenceSpec targetTypeSpec, TypeReference originalType, MethodReference replacement, MemberReferenceReplacementConfig update, TypeReference scope)
        {
            var elementType = originalType.GetElementType() ?? originalType;
            if (!elementType.IsGenericParameter)
            {
                return
                    ResolvePossibleMappedType(
                        targetTypeSpec.IsWildcard() ? originalType : TypeReferenceFor(targetTypeSpec, scope).WithSameTypeModifiersAs(originalType), scope);
            }

            //otherwise, we know its a generic parameter, so find the generic type that matches the type reference name
            // For example, target generic arguments ["T", "U"] with an element type named U give
            // index 1. The name must appear in that list.
            var index =
                targetTypeSpec.IsWildcard()
                    ? ((GenericParameter) elementType).Position
                    : update.Target.GenericArguments.IndexOf(targetTypeSpec.EntityName);
            return replacement.GenericParameters[index].WithSameTypeModifiersAs(originalType);
        }

        /// <summary>
        /// A generic parameter maps to the replacement's parameter at the same position. Any other
        /// type is resolved to its definition and then mapped.
        /// </summary>
        private TypeReference ResolveCecilTypeReference(TypeReference originalType, MethodReference replacement, TypeReference scope)
        {
            if ((originalType.GetElementType() ?? originalType) is GenericParameter genericParameter)
            {
                return replacement.GenericParameters[genericParameter.Position];
            }

            return ResolvePossibleMappedType(ResolveTypeDefinition(originalType), scope);
        }

        /// <summary>
        /// Parameters are added in list order, so each one's position matches its index in the
        /// configured names.
        /// </summary>
        private static void AddGenericParametersTo(MethodReference reference, IEnumerable<string> genericParameters)
        {
            foreach (var typeReference in genericParameters.Select(name => new GenericParameter(name, reference)))
            {
                reference.GenericParameters.Add(typeReference);
            }
        }

        /// <summary>
        /// Without an identical parameter list, the target spec list is aligned with the original
        /// parameters. For example, instance Foo.Bar(int) replaced by static Ext(Foo, int) gives 2
        /// == 1 + 1 with Foo first, so Foo becomes the first parameter and the int is then paired
        /// with the original int.
        /// </summary>
        private void AddParametersToReference(MethodReference reference, MethodReference originalMethod, MemberReferenceReplacementConfig replacement, TypeReference targetType)
        {
            if (replacement.Target.HasSameParameterListAsOriginal())
            {
                CopyParameters(originalMethod, reference, targetType, replacement);
                return;
            }
            var paramTypes = replacement.Target.ParameterTypes.ToList();
            var originalParams = originalMethod.Parameters.ToList();

            //if this is an instance method being updated to an extension method
            if (IsInstanceMethodBeingReplacedWithExtensionMethod(originalMethod, paramTypes, originalParams))
            {
                reference.Parameters.Add(ParameterDefinitionFor(reference, paramTypes[0], targetType, originalMethod.DeclaringType));
                paramTypes.RemoveAt(0);
            }

            //if this is an extension method being updated to an instance method
            if (IsExtensionMethodBeingReplacedWithInstanceMethod(originalMethod, paramTypes, originalParams, targetType))
            {
                originalParams.RemoveAt(0);
            }

            // Each spec position reads originalParams at the same index, so the original list must
            // be at least as long as the spec list.
            for (var i = 0; i < paramTypes.Count; i++)
            {
                ParameterDefinition paramDef = null;
                var originalParamType = originalParams[i].ParameterType;
                // For a generic parameter the spec type is ignored. The parameter is taken from
                // the new method's generic parameters or from its declaring type's, by position.
                if (originalParamType.IsGenericParameter)
                {
                    //if i need to fill in a generic parameter, look at the declaring type or the method
                    var genericParameter = (GenericParameter) originalParamType;
                    if (genericParameter.Type == GenericParameterType.Method)
                        paramDef = new ParameterDefinition(reference.GenericParameters[genericParameter.Position]);
                    else
                        paramDef = new ParameterDefinition(reference.DeclaringType.GetElementType().GenericParameters[genericParameter.Position]);
                }
                else
                    paramDef = ParameterDefinitionFor(reference, paramTypes[i], targetType, originalParamType);

                reference.Parameters.Add(paramDef);
            }
        }

        private static bool IsInstanceMethodBeingReplacedWithExtensionMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes, List<ParameterDefinition> originalParams)
        {
            return originalMethod.HasThis && paramTypes.Count == (originalParams.Count + 1) &&
                   paramTypes[0].Matches(originalMethod.DeclaringType.AsReferenceSpec());
        }

        private static bool IsExtensionMethodBeingReplacedWithInstanceMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes, List<ParameterDefinition> originalParams, TypeReference targetType)
        {
            return !originalMethod.HasThis && (paramTypes.Count + 1) == originalParams.Count &&
                   originalMethod.Parameters[0].ParameterType.FullName == targetType.FullName;
        }

        /// <summary>
        /// Each original parameter type is translated into the new method's context, with generic
        /// parameters by position and other types by resolution and mapping.
        /// </summary>
        private void CopyParameters(MethodReference from, MethodReference to, TypeReference targetType,
            MemberReferenceReplacementConfig update)
        {
            foreach (var originalParam in from.Parameters)
            {
                var cecilParameter = ResolveCecilTypeReference(originalParam.ParameterType, to, targetType)
                    .WithSameTypeModifiersAs(originalParam.ParameterType);

                to.Parameters.Add(new ParameterDefinition(cecilParameter));
            }
        }

        /// <summary>
        /// A non-generic-instance parameter gets the spec type, or the original type for a
        /// wildcard, with the original's modifiers. A generic instance is rebuilt with the
        /// original's arguments, and method-level parameters are swapped for the owner's own. For
        /// example, List&lt;T&gt; with T as method parameter 0 becomes List&lt;owner's parameter
        /// 0&gt;.
        /// </summary>
        private ParameterDefinition ParameterDefinitionFor(MethodReference methodOwner, TypeReferenceSpec typeSpec, TypeReference resolutionScope, TypeReference originalParamType)
        {
            var type = typeSpec.IsWildcard() ? originalParamType : TypeReferenceFor(typeSpec, resolutionScope);
            if(!originalParamType.IsGenericInstance)
            {
                type = type.WithSameTypeModifiersAs(originalParamType);
                return new ParameterDefinition(type);
            }

            var original = (GenericInstanceType)originalParamType;
            var final = new GenericInstanceType(type);
            var genArgs = original.GenericArguments.ToArray();
            for(int i = 0; i < genArgs.Length; i++)
            {
                var ga = genArgs[i] as GenericParameter;
                var t = (ga is { MetadataType: MetadataType.MVar }) ? methodOwner.GenericParameters[ga.Position] : genArgs[i];
                final.GenericArguments.Add(t);
            }
            return new ParameterDefinition(final);
        }

        /// <summary>
        /// With no defining assembly, the scope comes from resolutionScope. Otherwise an existing
        /// reference of that name in resolutionScope's module is used, falling back to a new
        /// reference with an empty Version. A failed resolution sets Cancel.
        /// </summary>
        private TypeReference TypeReferenceFor(TypeReferenceSpec typeSpec, TypeReference resolutionScope)
        {
            IMetadataScope scope;
            if(string.IsNullOrWhiteSpace(typeSpec.DefiningAssembly))
            {
                scope = resolutionScope.Scope;
            }
            else
            {
                scope = resolutionScope.Module.AssemblyReferences.FirstOrDefault(ar => ar.Name == typeSpec.DefiningAssembly)
                    ?? new AssemblyNameReference(typeSpec.DefiningAssembly, new Version());
            }
            return ResolveTypeDefinition(typeSpec.AsTypeReference(updateContext.Assembly.MainModule, scope));
        }
    }
}
