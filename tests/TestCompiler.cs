/*
 * Test helper: compiles C# source into an assembly in a temp folder, against the running
 * framework's core assemblies, for the updater tests that need real reference assemblies.
 */
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

static class TestCompiler
{
    public static readonly string RuntimeDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);

    public static readonly string[] RuntimeAssemblies =
    {
        Path.Combine(RuntimeDirectory, "System.Private.CoreLib.dll"), Path.Combine(RuntimeDirectory, "System.Runtime.dll")
    };

    public static string Compile(string name, string source, params string[] references)
    {
        var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) },
            RuntimeAssemblies.Concat(references).Select(path => MetadataReference.CreateFromFile(path)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".dll");
        var result = compilation.Emit(path);
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));
        return path;
    }
}
