/*
 * The C# source updater run through its public call on sources compiled against a real
 * "Api" reference assembly, one test a job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Xunit;
using Updater = CSharpUpdater.CSharpUpdater;

/// <summary>
/// Compiles a reference assembly from ApiSource once, then for each job builds a
/// ConfigurationProvider, gives the updater one or more sources together with the runtime
/// assemblies and that assembly as references, and compares the rewritten text. Old members are
/// marked obsolete as errors with "(UnityUpgradable)", so each use of them is a compiler error in
/// the sources. Run returns only the files the updater changed, keyed by name, together with the
/// listener and the updater, so a test can also check warnings, errors and pass counts.
/// </summary>
public class CSharpUpdaterTests
{
    /// <summary>
    /// No type lives in Old.Ns, so the references the moving test rewrites do not bind;
    /// Other.Widget is there to clash with a moved Widget.
    /// </summary>
    const string ApiSource = @"
using System;
namespace New.Ns {
    public class Widget { } public class Gadget { } public class Box<T> { } public class Hue { }
    public class TagAttribute : Attribute { }
    public static class WidgetExtensions { public static int Twice(this int value) => value * 2; }
    public static class Api { public static int Fetch() => 1; public static T Fetch<T>() => default; public static int Current => 1; }
}
namespace Other { public class Widget { } }
namespace Old {
    public static class Api {
        [Obsolete(""(UnityUpgradable)"", true)] public static int Get() => 1;
        [Obsolete(""(UnityUpgradable)"", true)] public static T Get<T>() => default;
        [Obsolete(""(UnityUpgradable)"", true)] public static int Version() => 1;
    }
    public class Pipe { [Obsolete(""(UnityUpgradable)"", true)] public void CopyTo(Pipe target) { } public void CopyFrom(Pipe source) { } }
    [Obsolete(""(UnityUpgradable)"", true)] public class Tint { }
    public class Pair<T> { }
    public class Component {
        public Body body => null;
        public T GetComponent<T>() => default;
        public Component AddComponent(string type) => null;
        public T AddComponent<T>() where T : Component, new() => new T();
        public bool Enabled { get; set; }
        public void Flush() { }
    }
    public class Body : Component { }
}";

    /// <summary>
    /// Lazy compiles the assembly on first use and reuses its path in every later Run.
    /// </summary>
    static readonly Lazy<string> Api = new Lazy<string>(() => TestCompiler.Compile("Api", ApiSource));

    class Listener : IAPIUpdaterListener
    {
        public readonly List<(LogLevel Level, string Message)> Entries = new List<(LogLevel, string)>();

        public void Log(LogLevel level, string format, params object[] args)
        {
            // The lock keeps concurrent Log calls from corrupting the list; a message goes through
            // string.Format only when it has arguments, so braces in a plain message do not throw.
            lock (Entries)
                Entries.Add((level, args.Length == 0 ? format : string.Format(format, args)));
        }

        public bool Has(LogLevel level, string text) => Entries.Any(e => e.Level == level && e.Message.Contains(text));
    }

    static TypeReferenceSpec Type(string ns, string name) => new TypeReferenceSpec(null, ns, name);

    /// <summary>
    /// The return type is always null, and no parameters become null rather than an empty array,
    /// which FrameworkTests shows does not match a member that has parameters.
    /// </summary>
    static MemberReferenceSpec Member(TypeReferenceSpec type, string name, bool isMethod = true, params TypeReferenceSpec[] parameters) =>
        new MemberReferenceSpec(type, name, null, isMethod, parameters.Length == 0 ? null : parameters);

    static (Dictionary<string, string> Files, Listener Log, Updater Updater) Run(ConfigurationProvider config, bool force, params string[] sources)
    {
        var log = new Listener();
        var updater = new Updater(config, force, log);
        // Names follow the source index, File0.cs, File1.cs and so on, which is how the tests look
        // up results.
        var inputs = sources.Select((source, i) => new SourceFile { FileName = $"File{i}.cs", Contents = source }).ToArray();
        var files = updater.Update(inputs, new UpdaterParameters
        {
            OutputAssemblyPath = "Client.dll",
            References = TestCompiler.RuntimeAssemblies.Append(Api.Value).Select(path => new AssemblyReference { AssemblyPath = path })
        });
        return (files.ToDictionary(f => f.FileName, f => f.Contents), log, updater);
    }

    [Fact]
    public void MovesTypesToAnotherNamespace()
    {
        var config = new ConfigurationProvider();
        // Generic types are named with their arity, as in Box`1.
        foreach (var name in new[] { "Widget", "Gadget", "Box`1", "TagAttribute", "WidgetExtensions" })
            config.MoveToNamespace.Add(new MoveToNamespaceConfig { Source = Type("Old.Ns", name), Target = "New.Ns" });

        var (files, log, _) = Run(config, false,
            "using Old.Ns;\nusing Other;\n[Tag]\nclass A { Old.Ns.Widget w; Box<int> b; Widget c; int T() { return 3.Twice(); } }",
            "using X = Old.Ns;\nclass B { X.Widget w; X.Gadget g; }");

        // The using of Old.Ns is dropped, leaving its newline; the attribute, the qualified name
        // and Box<int> become New.Ns-qualified, the extension call becomes a static call on
        // WidgetExtensions, and the bare Widget is kept because Other also declares one, as the
        // warning below reports.
        Assert.Equal("\nusing Other;\n[New.Ns.Tag]\nclass A { New.Ns.Widget w; New.Ns.Box<int> b; Widget c; int T() { return New.Ns.WidgetExtensions.Twice(3); } }", files["File0.cs"]);
        // Through the alias only the alias target changes.
        Assert.Equal("using X = New.Ns;\nclass B { X.Widget w; X.Gadget g; }", files["File1.cs"]);
        Assert.True(log.Has(LogLevel.Warning, "clashes with 'Other.Widget'"));
    }

    [Fact]
    public void RetargetsDirectlyInvokedCallsOnly()
    {
        var pipe = Type("Old", "Pipe");
        var config = new ConfigurationProvider();
        // ArgumentToReplace 0 swaps the receiver with the first argument, turning a.CopyTo(b) into
        // b.CopyFrom(a).
        config.MethodRetargets.Add(new MethodRetargetConfig { Source = Member(pipe, "CopyTo"), Target = Member(pipe, "CopyFrom"), ArgumentToReplace = 0 });

        var (files, log, _) = Run(config, false, "using System;\nusing Old;\nclass F { void Run(Pipe a, Pipe b) { a.CopyTo(b); Action<Pipe> copy = a.CopyTo; a?.CopyTo(b); } }");

        // The method group and the conditional call are kept, each with a warning quoting its
        // text; the conditional one is quoted as '.CopyTo'.
        Assert.Equal("using System;\nusing Old;\nclass F { void Run(Pipe a, Pipe b) { b.CopyFrom(a); Action<Pipe> copy = a.CopyTo; a?.CopyTo(b); } }", files["File0.cs"]);
        Assert.True(log.Has(LogLevel.Warning, "'a.CopyTo'"));
        Assert.True(log.Has(LogLevel.Warning, "'.CopyTo'"));
    }

    [Fact]
    public void ReplacesMemberReferencesQualifiedAsRequired()
    {
        var config = new ConfigurationProvider();
        config.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member(Type("Old", "Api"), "Get"), Target = Member(Type("New.Ns", "Api"), "Fetch") });
        config.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member(Type("Old", "Api"), "Version"), Target = Member(Type("New.Ns", "Api"), "Current", false) });

        var (files, _, _) = Run(config, false,
            "using New.Ns;\nclass G { int a = Old.Api.Get(); long b = Old.Api.Get<long>(); }",
            "class H { int a = Old.Api.Get(); int v = Old.Api.Version(); }");

        // With using New.Ns in scope the type name is enough, and the type argument of Get<long>
        // is carried over.
        Assert.Equal("using New.Ns;\nclass G { int a = Api.Fetch(); long b = Api.Fetch<long>(); }", files["File0.cs"]);
        // Without that using the name is fully qualified, and a method replaced by the property
        // Current loses its argument list.
        Assert.Equal("class H { int a = New.Ns.Api.Fetch(); int v = New.Ns.Api.Current; }", files["File1.cs"]);
    }

    [Fact]
    public void ReplacesTypeReferencesKeepingTypeArguments()
    {
        var config = new ConfigurationProvider();
        config.TypesToReplace.Add(new TypeReplacementConfig { Source = Type("Old", "Tint"), Target = Type("New.Ns", "Hue") });
        // Pair`1 to Box`1 keeps the type argument, which is itself rewritten by the Tint rule.
        config.TypesToReplace.Add(new TypeReplacementConfig { Source = Type("Old", "Pair`1"), Target = Type("New.Ns", "Box`1") });

        var (files, _, _) = Run(config, false, "using Old;\nclass E { Tint t = new Tint(); Old.Pair<Tint> p; void M() { var copy = t; } }");

        // Tint is replaced as a field type, in the new expression and as a type argument, each
        // time fully qualified; var and the using of Old stay.
        Assert.Equal("using Old;\nclass E { New.Ns.Hue t = new New.Ns.Hue(); New.Ns.Box<New.Ns.Hue> p; void M() { var copy = t; } }", files["File0.cs"]);
    }

    [Fact]
    public void ReplacesPropertyShortcutByComponentLookup()
    {
        var config = new ConfigurationProvider();
        config.PropertiesToReplace.Add(new PropertyReplacementConfig { Source = Member(Type("Old", "Component"), "body", false), Target = Type("Old", "Body") });

        // The source compiles without diagnostics, so force is true to have the file visited at
        // all, as the last test shows for unforced runs.
        var (files, _, _) = Run(config, true, "class K : Old.Component { object M(Old.Component c) { return c.body ?? body; } }");

        // Both the access on c and the inherited bare body become GetComponent calls on the
        // property's type.
        Assert.Equal("class K : Old.Component { object M(Old.Component c) { return c.GetComponent<Old.Body>() ?? GetComponent<Old.Body>(); } }", files["File0.cs"]);
    }

    [Fact]
    public void ReplacesStringBasedCallsNamingAKnownType()
    {
        var config = new ConfigurationProvider();
        config.StringBasedMethodsToReplace.Add(Member(Type("Old", "Component"), "AddComponent", true, Type("System", "String")));

        var (files, log, _) = Run(config, true,
            "class Foo : Old.Component { }\nclass L { void M(Old.Component c, string name) { c.AddComponent(\"Foo\"); c.AddComponent(\"NoSuchType\"); c.AddComponent(name); } }");

        // Only the literal naming Foo, a type declared in the sources, becomes the generic call;
        // the unknown name is kept with a warning and the variable argument is kept as it is.
        Assert.Equal("class Foo : Old.Component { }\nclass L { void M(Old.Component c, string name) { c.AddComponent<Foo>(); c.AddComponent(\"NoSuchType\"); c.AddComponent(name); } }", files["File0.cs"]);
        Assert.True(log.Has(LogLevel.Warning, "'NoSuchType'"));
    }

    [Fact]
    public void RemovesStatementsUsingRemovedMembers()
    {
        var component = Type("Old", "Component");
        var config = new ConfigurationProvider();
        config.MemberReferencesToRemove.Add(Member(component, "Flush"));
        config.MemberReferencesToRemove.Add(Member(component, "Enabled", false));

        var (files, _, _) = Run(config, true, "class N { void M(Old.Component c) { c.Flush(); c.Enabled = true; if (c != null) c.Flush(); c.GetComponent<int>(); } }");

        // Removed statements leave their surrounding spaces, three between the brace and if; a
        // removed if body becomes an empty statement so the if stays valid.
        Assert.Equal("class N { void M(Old.Component c) {   if (c != null) ; c.GetComponent<int>(); } }", files["File0.cs"]);
    }

    [Fact]
    public void ChangesSignaturesOfMethodsInDerivedTypes()
    {
        var config = new ConfigurationProvider();
        // The old parameter list is given by its types (Int32), the new one as source text.
        config.MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = Member(Type("Old", "Component"), "OnHit", true, Type("System", "Int32")), NewParameterList = "Old.Body other" });

        var (files, _, _) = Run(config, true, "class P : Old.Component { void OnHit(int damage) { } void OnHit(string s) { } }\nclass Q { void OnHit(int damage) { } }");

        // Only the overload with matching parameters in a type derived from Old.Component changes;
        // Q declares the same method but does not derive from it.
        Assert.Equal("class P : Old.Component { void OnHit(Old.Body other) { } void OnHit(string s) { } }\nclass Q { void OnHit(int damage) { } }", files["File0.cs"]);
    }

    [Fact]
    public void VisitsOnlyFilesWithIssuesUnlessForcedAndReportsThem()
    {
        var config = new ConfigurationProvider();
        // The Get rule carries ForceUpdateRound, and each run below that applies it reports
        // RequiresMorePasses.
        config.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member(Type("Old", "Api"), "Get"), Target = Member(Type("New.Ns", "Api"), "Fetch"), ForceUpdateRound = true });
        // One case each: no issue, an unresolved type, a type of its own marked upgradable
        // obsolete, and a use of Old.Api.Get.
        var sources = new[]
        {
            "class Clean { }",
            "class Broken { Missing m; }",
            "[System.Obsolete(\"Gone (UnityUpgradable)\", true)] class Mine { }\nclass User { Mine m; }",
            "class R { int a = Old.Api.Get(); }"
        };

        var (files, log, updater) = Run(config, false, sources);

        // Only File3 changes; Clean has no diagnostic and is the one file not visited, the missing
        // type is logged as error CS0246, Mine as an obsolete warning, and no categorizing error
        // appears.
        Assert.Equal(new[] { "File3.cs" }, files.Keys);
        Assert.Equal(3, updater.VisitedSourcesCount);
        Assert.True(updater.RequiresMorePasses);
        Assert.True(log.Has(LogLevel.Error, "CS0246"));
        Assert.True(log.Has(LogLevel.Warning, "uses obsolete type/member 'Mine'"));
        Assert.False(log.Has(LogLevel.Error, "categorizing"));

        // Forcing visits all four files.
        Assert.Equal(4, Run(config, true, sources).Updater.VisitedSourcesCount);

        config.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Member(Type("Old", "Api"), "Version"), Target = Member(Type("New.Ns", "Api"), "Current", false) });
        // RequiresMorePasses stays true whether the forcing Get replacement and the non-forcing
        // Version one sit in separate files or in the same file.
        Assert.True(Run(config, false, "class R { int a = Old.Api.Get(); }", "class V { int v = Old.Api.Version(); }").Updater.RequiresMorePasses);
        Assert.True(Run(config, false, "class W { int a = Old.Api.Get(); int v = Old.Api.Version(); }").Updater.RequiresMorePasses);
    }
}
