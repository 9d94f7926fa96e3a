/*
 * Stand-in for the NiceIO path library, which no package registry serves: only the members that
 * FeatureValidator calls. An NPath wraps a file path, and ReadAllLines reads the real file.
 */
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = path;
        }

        public string[] ReadAllLines()
        {
            return File.ReadAllLines(m_Path);
        }
    }
}
