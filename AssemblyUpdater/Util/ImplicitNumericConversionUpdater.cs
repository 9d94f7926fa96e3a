/*
 * Keeps callers' evaluation stack typed as before when a replacement returns another numeric type
 * than the original, such as long for int: a conversion to the original type follows the call.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AssemblyUpdater.Util
{
    /// <summary>
    /// Inserts an IL conversion right after a replaced call, so the replacement's numeric result
    /// becomes the original return type that the following code expects.
    /// </summary>
    public static class ImplicitNumericConversionUpdater
    {
        /// <summary>
        /// Maps each numeric type's full name to the conversion opcode that yields it; Char shares
        /// Conv_U2 with UInt16.
        /// </summary>
        static readonly Dictionary<string, OpCode> ConversionTo = new Dictionary<string, OpCode>
        {
            { "System.SByte", OpCodes.Conv_I1 }, { "System.Byte", OpCodes.Conv_U1 },
            { "System.Int16", OpCodes.Conv_I2 }, { "System.UInt16", OpCodes.Conv_U2 }, { "System.Char", OpCodes.Conv_U2 },
            { "System.Int32", OpCodes.Conv_I4 }, { "System.UInt32", OpCodes.Conv_U4 },
            { "System.Int64", OpCodes.Conv_I8 }, { "System.UInt64", OpCodes.Conv_U8 },
            { "System.Single", OpCodes.Conv_R4 }, { "System.Double", OpCodes.Conv_R8 }
        };

        public static void InjectConversionsIfRequired(AssemblyUpdaterContext updateContext, MethodBody caller, MemberReferenceReplacementConfig replacement, Instruction call, MethodReference original, string targetReturnTypeFullName)
        {
            var originalReturnType = original.ReturnType.FullName;
            // Nothing is inserted when the return types agree or either one is missing from the
            // table; for example, an original int with a target long gets conv.i4.
            if (originalReturnType == targetReturnTypeFullName || !ConversionTo.ContainsKey(targetReturnTypeFullName) || !ConversionTo.TryGetValue(originalReturnType, out var conversion))
            {
                return;
            }

            // Placing the conversion directly after the call converts the result before any later
            // instruction uses it.
            caller.GetILProcessor().InsertAfter(call, Instruction.Create(conversion));
            updateContext.Listener.Log(LogLevel.Information, "Converted the '{0}' returned by '{1}' to '{2}' in '{3}'.", targetReturnTypeFullName, replacement.Target, originalReturnType, caller.Method.FullName);
        }
    }
}
