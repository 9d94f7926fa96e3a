/*
 * The base of an updater, the context its steps share, and the files and parameters of a run.
 * Update runs the concrete updater over the sources and returns the files it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core
{
    public abstract class APIUpdaterBase
    {
        protected APIUpdaterBase(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        public ConfigurationProvider Configuration { get; }

        /// <summary>
        /// Set when an applied rule asks for another update round.
        /// </summary>
        public bool RequiresMorePasses { get; protected set; }

        public int VisitedSourcesCount { get; protected set; }

        public IList<SourceFile> Update(SourceFile[] inputs, UpdaterParameters parameters)
        {
            return RunUpdater(inputs, parameters).ToList();
        }

        protected abstract IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters);
    }

    [Flags]
    public enum APIUpdaterState
    {
        None = 0,
        ContainsBrokenAPI = 1,
        Bug = 2
    }

    public class APIUpdaterContext
    {
        public APIUpdaterContext(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        public ConfigurationProvider Configuration { get; }

        public IAPIUpdaterListener Listener { get; set; }

        public APIUpdaterState State { get; set; }
    }

    public class SourceFile
    {
        public string FileName { get; set; }

        public string Contents { get; set; }
    }

    public class AssemblyReference
    {
        public string AssemblyPath { get; set; }

        public string[] Aliases { get; set; }
    }

    public class UpdaterParameters
    {
        /// <summary>
        /// Compiler features by name, such as "unsafe".
        /// </summary>
        public IDictionary<string, string> Features { get; set; } = new Dictionary<string, string>();

        public IEnumerable<string> Defines { get; set; } = Array.Empty<string>();

        public IEnumerable<AssemblyReference> References { get; set; } = Array.Empty<AssemblyReference>();

        public string OutputAssemblyPath { get; set; }
    }
}
