/*
 * The assembly updater's member reference replacer step run over a compiled client assembly,
 * which is then saved, loaded and run against the library that holds the new members; and a
 * target that does not resolve is reported and cancels the update.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;
using Mono.Cecil;
using Xunit;

/// <summary>
/// Compiles a small library and a client against it, reads the client with Mono.Cecil, runs
/// MemberReferenceReplacer under a set of replacement rules and checks the result. Update builds
/// the context that carries the rules, the listener and the client assembly. The first test then
/// writes the rewritten assembly, loads it beside the library in a collectible load context and
/// runs Client.Run, whose joined output shows each rule took effect. The second test points a rule
/// at a type the library lacks and checks what is reported and what is left in place.
/// </summary>
public class AssemblyUpdaterTests
{
    /// <summary>
    /// Each old member throws NotSupportedException through Old, so a reference the replacer misses
    /// makes Client.Run throw instead of returning a wrong value; the new members return values the
    /// expected string can tell apart.
    /// </summary>
    const string LibrarySource = @"
using System;
namespace Lib {
    public class Calc {
        static Exception Old() => new NotSupportedException(""old member called"");
        public int Sum(int a, int b) => throw Old();
        public int Add(int a, int b) => a + b;
        public int Version() => throw Old();
        public int Double(int value) => throw Old();
        public static string Make<T>() => throw Old();
        public static string Create<T>() => typeof(T).Name;
        public int Size { get => throw Old(); set => throw Old(); }
        public int Length { get; set; }
        public event Action Changed { add => throw Old(); remove => throw Old(); }
        public event Action Updated;
        public void Raise() => Updated?.Invoke();
        public int count;
        public int total;
        public string Log = """";
        public void Reset() => throw Old();
        public bool Clear() { Log += ""cleared""; return true; }
        public int Count() => throw Old();
        public long LongCount() => 7;
    }
    public static class Info { public static int Version() => 3; }
    public static class CalcExtensions { public static int Double(this Calc calc, int value) => value * 2; }
}";

    /// <summary>
    /// Exercises calls, a generic call, property and event accessors, a field store, a void call
    /// replaced by one returning bool, an int call replaced by one returning long, and two method
    /// groups turned into delegates.
    /// </summary>
    const string ClientSource = @"
using Lib;
public static class Client {
    static int fired;
    static void Handler() => fired++;
    public static string Run() {
        var c = new Calc();
        c.Size = 5;
        int size = c.Size;
        c.Changed += Handler;
        c.Raise();
        c.Changed -= Handler;
        c.Raise();
        c.count = 2;
        c.Reset();
        int big = c.Count();
        System.Func<int, int> twice = c.Double;
        System.Func<int> version = c.Version;
        return string.Join("","", c.Sum(1, 2), size, c.Version(), c.Double(4), Calc.Make<string>(), c.total, big, c.Log, fired, twice(5), version());
    }
}";

    class Listener : IAPIUpdaterListener
    {
        /// <summary>
        /// Only Error entries are kept, already formatted, so a test can match on their text.
        /// </summary>
        public readonly List<string> Errors = new List<string>();

        public void Log(LogLevel level, string format, params object[] args)
        {
            if (level == LogLevel.Error) Errors.Add(string.Format(format, args));
        }
    }

    static TypeReferenceSpec Type(string ns, string name) => new TypeReferenceSpec(ns == "System" ? "System.Runtime" : null, ns, name);

    static readonly TypeReferenceSpec Calc = Type("Lib", "Calc");

    /// <summary>
    /// Every source is a member of Calc given only by name; target parameters stay null when none
    /// are passed, so only the Double rule names the extension's (Calc, int) parameters.
    /// </summary>
    static MemberReferenceReplacementConfig Rule(string source, bool isMethod, TypeReferenceSpec target, string name, TypeReferenceSpec type, params TypeReferenceSpec[] parameters) =>
        new MemberReferenceReplacementConfig
        {
            Source = new MemberReferenceSpec(Calc, source, null, isMethod, null),
            Target = new MemberReferenceSpec(target, name, type, isMethod, parameters.Length == 0 ? null : parameters)
        };

    static (AssemblyUpdaterContext Context, Listener Log, string Library) Update(string client, params MemberReferenceReplacementConfig[] rules)
    {
        var library = TestCompiler.Compile("Lib", LibrarySource);
        var resolver = new DefaultAssemblyResolver();
        // Both search directories let Cecil resolve Lib and the runtime types while targets are
        // checked; the client is read from bytes in memory, so no handle on its file stays open.
        resolver.AddSearchDirectory(Path.GetDirectoryName(library));
        resolver.AddSearchDirectory(TestCompiler.RuntimeDirectory);
        var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(TestCompiler.Compile("Client", client, library))), new ReaderParameters { AssemblyResolver = resolver });
        var configuration = new ConfigurationProvider();
        foreach (var rule in rules)
            configuration.MemberReferencesToReplace.Add(rule);
        var log = new Listener();
        var context = new AssemblyUpdaterContext(assembly, configuration, log);
        new MemberReferenceReplacer().Execute(context);
        return (context, log, library);
    }

    [Fact]
    public void RewritesMemberReferencesInCompiledCode()
    {
        var int32 = Type("System", "Int32");
        var (context, log, library) = Update(ClientSource,
            Rule("Sum", true, Calc, "Add", int32),
            Rule("Version", true, Type("Lib", "Info"), "Version", int32),
            Rule("Double", true, Type("Lib", "CalcExtensions"), "Double", int32, Calc, int32),
            new MemberReferenceReplacementConfig
            {
                Source = new MemberReferenceSpec(Calc, "Make", null, true, null) { GenericArguments = new[] { "T" } },
                Target = new MemberReferenceSpec(Calc, "Create", Type("System", "String"), true, null) { GenericArguments = new[] { "T" } }
            },
            Rule("Size", false, Calc, "Length", int32),
            Rule("Changed", false, Calc, "Updated", Type("System", "Action")),
            Rule("count", false, Calc, "total", int32),
            Rule("Reset", true, Calc, "Clear", Type("System", "Boolean")),
            Rule("Count", true, Calc, "LongCount", Type("System", "Int64")));

        Assert.Empty(log.Errors);
        Assert.True(context.State.HasFlag(APIUpdaterState.ContainsBrokenAPI));
        var path = Path.Combine(Path.GetDirectoryName(library), "Client.dll");
        context.Assembly.Write(path);
        // A collectible context, unloaded at the end; the library is loaded into it first so the
        // client's reference to Lib can bind to that copy.
        var loader = new AssemblyLoadContext("updated", true);
        loader.LoadFromAssemblyPath(library);
        var run = loader.LoadFromAssemblyPath(path).GetType("Client").GetMethod("Run");
        // Sum(1,2) through Add gives 3, Size through Length 5, Version through Info 3, Double(4)
        // through the extension 8, Make<string> through Create "String", the count store lands in
        // total as 2, Count through LongCount 7, Reset through Clear "cleared", the handler added
        // through Updated fires once before removal so 1, and the two delegates give 10 and 3.
        Assert.Equal("3,5,3,8,String,2,7,cleared,1,10,3", run.Invoke(null, null));
        loader.Unload();
    }

    [Fact]
    public void UnresolvableTargetIsReportedAndCancelsTheUpdate()
    {
        var (context, log, _) = Update("public static class Client { public static int Run() => new Lib.Calc().Sum(1, 2); }",
            Rule("Sum", true, Type("Lib", "Missing"), "Add", Type("System", "Int32")));

        // The failure is reported through the listener rather than thrown, the context is
        // cancelled, and Run's IL still calls Sum.
        Assert.Contains(log.Errors, e => e.Contains("Failed to resolve type 'Lib.Missing'"));
        Assert.True(context.Cancel);
        Assert.Contains(context.Assembly.MainModule.GetType("Client").Methods.Single(m => m.Name == "Run").Body.Instructions, i => i.Operand is MethodReference called && called.Name == "Sum");
    }
}
