/*
 * The base of an assembly updater step: Execute walks the loaded assembly with the IL visitor,
 * letting the step record instruction edits in PostProcessors, and runs those edits once the walk
 * is over, so the walk never sees a body it is changing. The context carries the assembly, the
 * configuration, the listener, the state flags and Cancel, which a step sets when the assembly
 * must not be saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class AssemblyUpdaterContext : APIUpdaterContext
    {
        public AssemblyUpdaterContext(AssemblyDefinition assembly, ConfigurationProvider configuration, IAPIUpdaterListener listener) : base(configuration)
        {
            Assembly = assembly;
            Listener = listener;
        }

        public AssemblyDefinition Assembly { get; }

        public bool Cancel { get; set; }
    }

    public abstract class PostProcessAssemblyUpdaterStepBase : Visitor
    {
        protected AssemblyUpdaterContext updateContext;

        protected IList<Action> PostProcessors { get; } = new List<Action>();

        /// <summary>
        /// Set when an applied rule asks for another update round.
        /// </summary>
        public bool RequiresAnotherPass { get; private set; }

        protected TypeSystem TypeSystem => updateContext.Assembly.MainModule.TypeSystem;

        public void Execute(AssemblyUpdaterContext context)
        {
            updateContext = context;
            Visit(context.Assembly);
            foreach (var postProcessor in PostProcessors)
            {
                postProcessor();
            }
            PostProcessors.Clear();
        }

        protected void ReportUpdateApplied(bool forceUpdateRound)
        {
            updateContext.State |= APIUpdaterState.ContainsBrokenAPI;
            RequiresAnotherPass |= forceUpdateRound;
        }

        /// <summary>
        /// A spec naming its defining assembly is resolved in that assembly, through the module's
        /// reference of that name when it has one; otherwise in the original member's scope.
        /// </summary>
        protected IMetadataScope ResolveResolvingScope(TypeReferenceSpec spec, IMetadataScope original)
        {
            if (string.IsNullOrWhiteSpace(spec?.DefiningAssembly))
            {
                return original;
            }
            return updateContext.Assembly.MainModule.AssemblyReferences.FirstOrDefault(reference => reference.Name == spec.DefiningAssembly)
                   ?? new AssemblyNameReference(spec.DefiningAssembly, new Version());
        }
    }
}
