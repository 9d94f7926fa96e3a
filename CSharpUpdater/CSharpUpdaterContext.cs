/*
 * Holds what one file's run of rewrite steps shares: the whole compilation, the configuration, the
 * listener and a collector for that file's edits.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater {
    public class CSharpUpdaterContext : APIUpdaterContext {
        public CSharpUpdaterContext(CSharpCompilation compilation, ConfigurationProvider configuration, IAPIUpdaterListener logger) : base(configuration) {
            Compilation = compilation;
            Listener = logger;

            // A new collector per context keeps edits from different files apart.
            Collector = new ReplacementCollector(logger);
        }

        public ReplacementCollector Collector { get; private set; }

        public CSharpCompilation Compilation { get; private set; }
    }
}
