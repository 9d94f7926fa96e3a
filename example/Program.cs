/*
 * Runs the short example of each part of the toolchain and prints what it gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;
using CodeAnalysis = Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.VisualScripting;
using PlayerBuildProgramLibrary;

static class Program
{
    /// <summary>
    /// Each example builds its own inputs, so the four run independently and only the order of the
    /// printed sections depends on this sequence.
    /// </summary>
    static void Main()
    {
        AssemblyUpdaterExample();
        PortWidgetExample();
        SourceUpdaterExample();
        FeatureValidatorExample();
    }

    /// <summary>
    /// Prints only levels at or above Warning in LogLevel's order, and formats the message only
    /// when arguments are given, so a message with braces and no arguments prints as written.
    /// </summary>
    class ConsoleListener : IAPIUpdaterListener
    {
        public void Log(LogLevel level, string format, params object[] args)
        {
            if (level >= LogLevel.Warning)
                Console.WriteLine("  {0}: {1}", level, args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>
    /// Compiles the source against the two core runtime assemblies plus the given paths and writes
    /// the library into a new temporary directory, returning its path, so two calls never overwrite
    /// each other.
    /// </summary>
    static string CompileLibrary(string name, string source, params string[] references)
    {
        // The runtime directory is the one holding the assembly that defines object; both core
        // assemblies are taken from there.
        var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
        var paths = new[] { "System.Private.CoreLib.dll", "System.Runtime.dll" }.Select(file => Path.Combine(runtime, file)).Concat(references);
        var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) }, paths.Select(path => CodeAnalysis.MetadataReference.CreateFromFile(path)), new CSharpCompilationOptions(CodeAnalysis.OutputKind.DynamicallyLinkedLibrary));
        var output = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".dll");
        compilation.Emit(output);
        return output;
    }

    // The assembly updater step: a client compiled against Calc.Sum is rewritten to call Calc.Add.
    static void AssemblyUpdaterExample()
    {
        Console.WriteLine("== assembly updater step");
        var library = CompileLibrary("Lib", "namespace Lib { public class Calc { public int Sum(int a, int b) => 0; public int Add(int a, int b) => a + b; } }");
        // The client is compiled against the library just emitted, so its Run body calls
        // Lib.Calc.Sum.
        var client = CompileLibrary("Client", "public static class Client { public static int Run() => new Lib.Calc().Sum(1, 2); }", library);
        // The resolver searches the library's directory, so the client's references to Lib can be
        // resolved when the assembly is read and walked.
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(library));
        var assembly = AssemblyDefinition.ReadAssembly(client, new ReaderParameters { AssemblyResolver = resolver });
        var calc = new TypeReferenceSpec(null, "Lib", "Calc");
        var config = new ConfigurationProvider();
        config.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig
        {
            Source = new MemberReferenceSpec(calc, "Sum", null, true, null),
            Target = new MemberReferenceSpec(calc, "Add", new TypeReferenceSpec(null, "System", "Int32"), true, null)
        });
        var run = assembly.MainModule.GetType("Client").Methods.Single(m => m.Name == "Run");
        // Picks the one call on Calc that is not the constructor; Run's body also holds the newobj
        // for `new Lib.Calc()`, which the name test skips. Single throws unless exactly one such
        // instruction remains.
        Instruction Call() => run.Body.Instructions.Single(i => i.Operand is MethodReference called && called.DeclaringType.Name == "Calc" && called.Name != ".ctor");
        Console.WriteLine("before: {0}", Call());
        // The step changes the assembly in memory, so calling Call again shows the rewritten
        // operand.
        new MemberReferenceReplacer().Execute(new AssemblyUpdaterContext(assembly, config, new ConsoleListener()));
        Console.WriteLine("after:  {0}", Call());
    }

    // The C# source updater: one rule moves StringBuilder from an old namespace to System.Text.
    static void SourceUpdaterExample()
    {
        Console.WriteLine("== C# source updater");
        var config = new ConfigurationProvider();
        config.MoveToNamespace.Add(new MoveToNamespaceConfig { Source = new TypeReferenceSpec(null, "Old.Text", "StringBuilder"), Target = "System.Text" });
        // The source's using names a namespace that the references do not define, so StringBuilder
        // binds to nothing and is matched by the move rule by name alone.
        var source = new SourceFile { FileName = "Client.cs", Contents = "using Old.Text;\nclass Client { StringBuilder text = new StringBuilder(); }" };
        var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
        var parameters = new UpdaterParameters
        {
            OutputAssemblyPath = "Client.dll",
            References = new[] { "System.Private.CoreLib.dll", "System.Runtime.dll" }.Select(name => new AssemblyReference { AssemblyPath = Path.Combine(runtime, name) })
        };
        Console.WriteLine(source.Contents);
        // Only the files returned by Update are printed, with their new contents.
        foreach (var updated in new CSharpUpdater.CSharpUpdater(config, false, new ConsoleListener()).Update(new[] { source }, parameters))
            Console.WriteLine("-> {0}:\n{1}", updated.FileName, updated.Contents);
    }

    // The value port widgets, the example playing the host: find each port's widget through
    // [Widget], create it, draw it.
    static void PortWidgetExample()
    {
        Console.WriteLine("== value port widgets");
        var defaults = new Dictionary<string, object>();
        // All three ports share one defaults dictionary, which the example reads back by port key
        // after a widget's metadata is set.
        var ports = new ValuePort[] { new ValueInput("count", typeof(int), defaults), new ValueInput("target", typeof(int?), defaults), new ValueOutput("sum", typeof(float), defaults) };
        foreach (var port in ports)
        {
            // The widget type must be the single type in that assembly whose [Widget] names this
            // exact port type; Single throws on none or several.
            var widgetType = typeof(ValueInputWidget).Assembly.GetTypes()
                .Single(t => t.GetCustomAttributes(typeof(WidgetAttribute), false).Cast<WidgetAttribute>().Any(a => a.widgetedType == port.GetType()));
            // The widget type is known only at run time, so its members are reached through
            // dynamic.
            dynamic widget = Activator.CreateInstance(widgetType);
            widget.unit = (dynamic)port;
            Console.WriteLine("{0} {1} ({2}): colour {3}", widgetType.Name, port.key, port.type.Name, widget.color);
            // For each show setting the handle texture is read twice, once connected and once not.
            foreach (var shown in new[] { true, false })
            {
                widget.show = shown;
                widget.connected = true;
                var connected = widget.handleTexture;
                widget.connected = false;
                Console.WriteLine("  shown {0}: connected {1}, unconnected {2}", shown, connected, widget.handleTexture);
            }
            if (port is ValueInput)
            {
                Metadata metadata = widget.FetchInspectorMetadata();
                // The int port is given 42 and the int? port null; the output port is skipped by
                // the check above.
                metadata.value = port.type == typeof(int) ? 42 : null;
                Console.WriteLine("  default value stored under '{0}': {1}", port.key, defaults[port.key] ?? "null");
            }
        }
    }

    // FeatureValidator: two feature files in a temp folder, then the usage queries.
    static void FeatureValidatorExample()
    {
        Console.WriteLine("== FeatureValidator");
        var dir = Directory.CreateTempSubdirectory().FullName;
        var player = Path.Combine(dir, "Player.features");
        var editor = Path.Combine(dir, "Editor.features");
        // Audio is listed only in Player.features, Physics in both files, and Video in neither,
        // though Video is one of the known features.
        File.WriteAllLines(player, new[] { "Audio", "Physics" });
        File.WriteAllLines(editor, new[] { "Physics" });
        var validator = new FeatureValidator(new HashSet<string> { "Audio", "Physics", "Video" }, new[] { player, editor });
        foreach (var feature in new[] { "Audio", "Physics", "Video" })
        {
            // A null file list is printed as unused; otherwise the files that name the feature are
            // joined.
            validator.IsUsed(feature, out var files);
            Console.WriteLine("{0}: {1}", feature, files == null ? "unused" : string.Join(", ", files));
        }
    }
}
