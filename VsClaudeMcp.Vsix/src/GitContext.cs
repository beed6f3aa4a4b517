using System;
using System.IO;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Exact Git metadata for the workspace an MCP client declared as its AgentDesk identity.
    /// Keep this read-only and synchronous: neither AgentDesk binding nor package load may run a
    /// Git executable, authenticate, migrate a store, or depend on an external Git library.
    /// </summary>
    internal static class GitContext
    {
        /// <summary>
        /// Resolves the checked-out branch by following the normal Git and worktree metadata chain:
        /// ancestor <c>.git</c> directory, or hosted worktree whose <c>.git</c> file names the
        /// admin directory. Every input the <c>HEAD</c> parser does not accept is
        /// <see langword="null"/> rather than a guessed branch name.
        /// </summary>
        public static string BranchFor(string directory)
        {
            try
            {
                string gitDirectory = FindGitDirectory(directory);
                if (gitDirectory == null)
                {
                    return null;
                }

                string head = Path.Combine(gitDirectory, "HEAD");
                return File.Exists(head) ? BranchFromHead(File.ReadAllText(head)) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                BridgeLog.Write("git: could not read HEAD for " + directory + ": " + ex.Message);
                return null;
            }
        }

        private static string FindGitDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) { return null; }

            for (var current = new DirectoryInfo(Path.GetFullPath(directory)); current != null; current = current.Parent)
            {
                string repository = Path.Combine(current.FullName, ".git");
                // The nearest ancestor wins, so a nested repository shadows the one that contains
                // it.
                if (Directory.Exists(repository)) { return repository; }

                if (File.Exists(repository))
                {
                    // The hosted worktree's admin area is the complete branch authority.
                    string text = File.ReadAllText(repository).Trim();
                    // A .git file that is not a gitdir pointer stops the search instead of
                    // climbing to a parent repository, which would report the wrong branch.
                    if (!text.StartsWith("gitdir:", StringComparison.OrdinalIgnoreCase)) { return null; }

                    string gitDirectory = text.Substring("gitdir:".Length).Trim();
                    if (!Path.IsPathRooted(gitDirectory))
                    {
                        // A relative gitdir is resolved against the folder holding the .git file,
                        // not the process working directory.
                        gitDirectory = Path.Combine(current.FullName, gitDirectory);
                    }

                    // A pointer to a missing admin directory yields null rather than falling back
                    // to an outer repository.
                    return Directory.Exists(gitDirectory) ? Path.GetFullPath(gitDirectory) : null;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts a symbolic ref, with a leading <c>refs/heads/</c> stripped, or a detached
        /// object id of at least seven hexadecimal characters in either case, which is shortened
        /// to its first seven characters. Anything else is unidentified.
        /// </summary>
        internal static string BranchFromHead(string head)
        {
            if (string.IsNullOrWhiteSpace(head)) { return null; }

            string value = head.Trim();
            if (value.StartsWith("ref:", StringComparison.OrdinalIgnoreCase))
            {
                string reference = value.Substring("ref:".Length).Trim();
                // Only local branches are shortened; any other ref, e.g. refs/remotes/origin/x, is
                // returned whole.
                if (reference.StartsWith("refs/heads/", StringComparison.Ordinal))
                {
                    reference = reference.Substring("refs/heads/".Length);
                }

                return reference.Length == 0 ? null : reference;
            }

            // A detached id must be at least 7 characters; "abc12" is rejected.
            if (value.Length < 7) { return null; }

            // No allocation, culture, or generated framework helper is needed for this contract.
            foreach (char character in value)
            {
                bool hex = (character >= '0' && character <= '9')
                    || (character >= 'a' && character <= 'f')
                    || (character >= 'A' && character <= 'F');
                if (!hex) { return null; }
            }

            // A full id such as 40 hex characters returns its first 7, keeping their original
            // case.
            return value.Substring(0, 7);
        }
    }
}
