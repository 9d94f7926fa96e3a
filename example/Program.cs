/*
 * Runs the short example of each part of the toolchain and prints what it gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PlayerBuildProgramLibrary;

static class Program
{
    static void Main()
    {
        FeatureValidatorExample();
    }

    // Part 004: two feature files in a temp folder, then the usage queries.
    static void FeatureValidatorExample()
    {
        Console.WriteLine("== 004 FeatureValidator");
        var dir = Directory.CreateTempSubdirectory().FullName;
        var player = Path.Combine(dir, "Player.features");
        var editor = Path.Combine(dir, "Editor.features");
        File.WriteAllLines(player, new[] { "Audio", "Physics" });
        File.WriteAllLines(editor, new[] { "Physics" });
        var validator = new FeatureValidator(new HashSet<string> { "Audio", "Physics", "Video" }, new[] { player, editor });
        foreach (var feature in new[] { "Audio", "Physics", "Video" })
        {
            validator.IsUsed(feature, out var files);
            Console.WriteLine("{0}: {1}", feature, files == null ? "unused" : string.Join(", ", files));
        }
    }
}
