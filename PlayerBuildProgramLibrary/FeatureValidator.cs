/*
 * Builds a map from each feature to the names of the checked files that list it, and rejects any
 * feature outside the known set while reading. It then answers usage queries from that map. Both
 * queries throw for unknown features and otherwise only read the map.
 */
using System.Collections.Generic;
using System;
using System.IO;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
public class FeatureValidator
{
    HashSet<string> m_AllFeatures;
    Dictionary<string, HashSet<string>> m_UsedFeatures;

    public FeatureValidator(HashSet<string> allFeatures, string[] featureCheckedFiles)
    {
        m_AllFeatures = allFeatures;
        m_UsedFeatures = new Dictionary<string, HashSet<string>>();
        foreach (var file in featureCheckedFiles)
        {
            // Each line is one feature name, and the first unknown one stops construction.
            var lines = new NPath(file).ReadAllLines();
            foreach (var feature in lines)
            {
                if (!m_AllFeatures.Contains(feature))
                    throw new Exception("Found unknown " + feature + " feature in file " + file + ", please add it.");
                HashSet<string> files;
                if (!m_UsedFeatures.TryGetValue(feature, out files))
                    files = new HashSet<string>();
                // Only the file name is kept, so two paths ending in the same name count once.
                files.Add(Path.GetFileName(file));
                m_UsedFeatures[feature] = files;
            }
        }
    }

    public bool IsUsed(string featureName)
    {
        if (!m_AllFeatures.Contains(featureName))
            throw new Exception("Feature " + featureName + " is not among all specified features, please add it.");
        return m_UsedFeatures.ContainsKey(featureName);
    }
    
    public bool IsUsed(string featureName, out IReadOnlyCollection<string> assemblies)
    {
        if (!m_AllFeatures.Contains(featureName))
            throw new Exception("Feature " + featureName + " is not among all specified features, please add it.");
        if (m_UsedFeatures.ContainsKey(featureName))
        {
            assemblies = m_UsedFeatures[featureName];
            return true;
        }

        // Unused features yield null rather than an empty collection.
        assemblies = null;
        return false;
    }
}
}
