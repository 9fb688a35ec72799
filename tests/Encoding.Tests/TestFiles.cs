using System.IO;

namespace Encoding.Tests
{
    internal static class TestFiles
    {
        // Writes the lines to a new temporary file and returns its path.
        public static string Write(params string[] lines)
        {
            // GetTempFileName creates a unique empty file, so calls never share a path.
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}
