/*
 * Gives each test its own folder, named with a fresh GUID under the temp path. Write creates any
 * missing parent folders, and Dispose removes the whole tree.
 */
using System;
using System.IO;

namespace VsClaudeMcp.Vsix.Tests
{
    /// <summary>A throwaway folder for a test's home and working directory.</summary>
    internal sealed class TempHome : IDisposable
    {
        public TempHome()
        {
            Root = Path.Combine(Path.GetTempPath(), "vsix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string Root { get; }

        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // Deletion errors are swallowed, so a file still held open cannot fail the test during
            // cleanup.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
