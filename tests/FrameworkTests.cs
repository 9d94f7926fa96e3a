/*
 * The framework rules the updater jobs rest on: spec matching and applying edits that all refer
 * to the original text.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using Xunit;

/// <summary>
/// Checks two framework rules with a one-line Document and a collector that puts every update into
/// one list: edits recorded against positions in the unchanged text are applied together, and type
/// and member specs match by namespace, name, nesting, arity and wildcards.
/// </summary>
public class FrameworkTests
{
    class Line : Document
    {
        readonly string m_Text;
        public Line(string text) { m_Text = text; }
        public override string Text => m_Text;
        /// <summary>
        /// With one line, the line number is ignored and the 1-based column becomes a 0-based
        /// offset.
        /// </summary>
        public override int GetOffset(int line, int column, bool mayFail) => column - 1;
    }

    class Collector : UpdateCollectorBase<object>
    {
        readonly List<SourceUpdate> m_Updates = new List<SourceUpdate>();
        public Collector() : base(null) { }
        /// <summary>
        /// Every update id shares the same list.
        /// </summary>
        protected override IList<SourceUpdate> UpdatesFor(object updateId) => m_Updates;
    }

    /// <summary>
    /// Both columns are inclusive: in "src.Copy(dst);" Columns(5, 8) covers "Copy".
    /// </summary>
    static SourceRange Columns(int first, int last) => new SourceRange(new SourcePosition(1, first), new SourcePosition(1, last));

    [Fact]
    public void EditsReferToTheOriginalText()
    {
        var collector = new Collector();
        // "src.Copy(dst);": crossing moves and a rename, as a method retargeting records them.
        collector.Move(Columns(1, 3), new SourcePosition(1, 10));
        // Column 10 is where dst starts, so src and dst swap even though each move is given
        // against the other's original place.
        collector.Move(Columns(10, 12), new SourcePosition(1, 1));
        collector.Replace(Columns(5, 8), "Paste");
        Assert.Equal("dst.Paste(src);", collector.ApplyOn(new Line("src.Copy(dst);"), null));

        collector = new Collector();
        // Removing "Old." and inserting at column 1 puts "New." in front, and Columns(10, 11) are
        // the two spaces before ';'.
        collector.Remove(Columns(1, 4));
        collector.Insert(new SourcePosition(1, 1), "New.");
        collector.Remove(Columns(10, 11));
        Assert.Equal("New.Foo x;", collector.ApplyOn(new Line("Old.Foo x  ;"), null));
    }

    [Fact]
    public void SpecsMatchByNamespaceNameNestingAndArityWithWildcards()
    {
        var list = new TypeReferenceSpec(null, "System.Collections.Generic", "List`1");
        var found = new TypeReferenceSpec(null, "System.Collections.Generic", "List") { GenericArguments = new[] { "System.Int32" } };
        // List`1 matches a List with one type argument, but not a plain List, another namespace or
        // an array.
        Assert.True(list.Matches(found));
        Assert.False(list.Matches(new TypeReferenceSpec(null, "System.Collections.Generic", "List")));
        Assert.False(list.Matches(new TypeReferenceSpec(null, "Other", "List`1")));
        Assert.False(list.Matches(new TypeReferenceSpec(null, "System.Collections.Generic", "List`1") { IsArray = true }));
        // A null namespace with the name "*" matches any type.
        Assert.True(new TypeReferenceSpec(null, null, "*").Matches(found));

        var outer = new TypeReferenceSpec(null, "Ns", "Outer");
        var inner = new TypeReferenceSpec(null, null, "Inner") { DeclaringType = outer };
        Assert.True(inner.Matches(new TypeReferenceSpec(null, null, "Inner") { DeclaringType = new TypeReferenceSpec(null, "Ns", "Outer") }));
        // A nested spec needs a matching declaring type; a namespace alone does not match.
        Assert.False(inner.Matches(new TypeReferenceSpec(null, "Ns", "Inner")));
        // Nesting is written with '+'.
        Assert.Equal("Ns.Outer+Inner", inner.QualifiedName);

        var anyGet = new MemberReferenceSpec(outer, "*", null, true, null);
        var get = new MemberReferenceSpec(outer, "Get", new TypeReferenceSpec(null, "System", "Int32"), true, new[] { new TypeReferenceSpec(null, "System", "String") });
        Assert.True(anyGet.Matches(get));
        Assert.True(get.Matches(new MemberReferenceSpec(outer, "Get", new TypeReferenceSpec(null, "System", "Int32"), true, new[] { new TypeReferenceSpec(null, "System", "String") })));
        // An empty parameter array does not match a single string parameter, and a non-method spec
        // does not match a method.
        Assert.False(get.Matches(new MemberReferenceSpec(outer, "Get", new TypeReferenceSpec(null, "System", "Int32"), true, new TypeReferenceSpec[0])));
        Assert.False(get.Matches(new MemberReferenceSpec(outer, "Get", new TypeReferenceSpec(null, "System", "Int32"), false, null)));
    }
}
