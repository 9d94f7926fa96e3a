/*
 * FeatureValidator reads the checked files and answers usage queries; unknown features
 * are rejected both in a file and in a query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PlayerBuildProgramLibrary;
using Xunit;

/// <summary>
/// Writes two feature lists to a temporary directory, builds a FeatureValidator over them with
/// three known features, and checks its answers and its rejection of an unknown feature.
/// </summary>
public class FeatureValidatorTests
{
    [Fact]
    public void ReportsWhichFilesUseEachFeatureAndRejectsUnknownOnes()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var known = new HashSet<string> { "Audio", "Physics", "Video" };
        var first = Path.Combine(dir, "a.features");
        var second = Path.Combine(dir, "b.features");
        File.WriteAllLines(first, new[] { "Audio", "Physics" });
        File.WriteAllLines(second, new[] { "Physics" });

        var validator = new FeatureValidator(known, new[] { first, second });

        Assert.True(validator.IsUsed("Audio"));
        Assert.True(validator.IsUsed("Physics", out var files));
        // The out list holds file names without their directory, in the order the paths were
        // given.
        Assert.Equal(new[] { "a.features", "b.features" }, files);
        Assert.False(validator.IsUsed("Video", out files));
        // A known but unused feature gives false and a null list.
        Assert.Null(files);
        // Assert.Throws demands exactly System.Exception, not a subtype.
        Assert.Throws<Exception>(() => validator.IsUsed("Network"));
        Assert.Throws<Exception>(() => validator.IsUsed("Network", out files));

        File.WriteAllLines(second, new[] { "Network" });
        // An unknown name inside a file makes construction fail.
        Assert.Throws<Exception>(() => new FeatureValidator(known, new[] { first, second }));
    }
}
