/*
 * Keeps source updates in one list whatever the update id: UpdatesFor returns the same list for
 * every id, and Count lets the updater skip files with no edits.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;

namespace CSharpUpdater {
    public class ReplacementCollector : UpdateCollectorBase<object> {
        readonly IList<SourceUpdate> _replacements = new List<SourceUpdate>();

        public ReplacementCollector(IAPIUpdaterListener logger) : base(logger) { }

        public int Count {
            get { return _replacements.Count; }
        }

        protected override IList<SourceUpdate> UpdatesFor(object updateId) {
            return _replacements;
        }
    }
}
