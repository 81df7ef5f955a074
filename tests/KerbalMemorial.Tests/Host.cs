/*
 * Runs a separate host process on script files and reads back what it produced. Each run uses a
 * game root in a temporary folder that holds a fresh copy of the repository's GameData. Run writes
 * the script into that root, and RunFile starts the host with dotnet and waits for it to exit.
 * RunFile fails the test on a non-zero exit code or an exception marker in the output, unless
 * errors are allowed. LastScreen and the CSV readers then pick results out of the returned output
 * or the saved files. Every temporary folder is recorded and deleted when the test process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace KerbalMemorial.Tests
{
    /// <summary>Runs the host program on a script, in a fresh game root holding a copy of GameData.</summary>
    internal static class Host
    {
        internal static readonly string Repo = FindRepo();
        /// <summary>
        /// Walks upward from the test binary's folder to the first folder that holds the solution
        /// file. It throws if no folder up to the root holds one.
        /// </summary>
        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "KerbalMemorial.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Repository root not found");
        }
        private static readonly List<string> temporary = new List<string>();
        /// <summary>
        /// Registered folders are deleted recursively at process exit. A path that was never
        /// created is skipped, because TempFolder only reserves the name.
        /// </summary>
        static Host() => AppDomain.CurrentDomain.ProcessExit += (sender, e) => { foreach (string dir in temporary) if (Directory.Exists(dir)) Directory.Delete(dir, true); };

        /// <summary>A new folder's path under the system's temporary folder; the folder is removed when the tests end.</summary>
        internal static string TempFolder(string prefix)
        {
            string path = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            // The lock guards the shared list, since xUnit can run test classes in parallel.
            lock (temporary) temporary.Add(path);
            return path;
        }
        /// <summary>
        /// AppContext.BaseDirectory is the test's bin/&lt;configuration&gt;/&lt;framework&gt;
        /// folder. Its parent's name is the configuration, so the host is loaded from the same
        /// configuration's build output.
        /// </summary>
        private static string HostDll => Path.Combine(Repo, "host", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "host.dll");

        internal static string NewRoot()
        {
            string root = TempFolder("kerbalmemorial-");
            string source = Path.Combine(Repo, "GameData");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(root, "GameData", Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return root;
        }

        /// <summary>The host's whole output; fails on any command error or exception in the mod.</summary>
        internal static string Run(string script, string root = null, bool allowErrors = false)
        {
            // Passing a root reuses an earlier run's game root and its saves; a null root gives a
            // new, empty copy of the game.
            root = root ?? NewRoot();
            string path = Path.Combine(root, "script-" + Guid.NewGuid().ToString("N") + ".txt");
            // Carriage returns are removed, so the host always reads a script with plain newline
            // line endings.
            File.WriteAllText(path, script.Replace("\r", ""));
            return RunFile(path, root, allowErrors);
        }
        internal static string RunFile(string scriptPath, string root, bool allowErrors = false)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Repo, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string arg in new[] { HostDll, "--root", root, scriptPath }) start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end. This keeps either pipe from filling up and stalling the child process.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // The timeout of 180000 ms is three minutes.
                Assert.True(process.WaitForExit(180000), "host timed out");
                if (!allowErrors)
                {
                    // The failure message carries both output streams, so the host's own error
                    // text shows in the test result.
                    Assert.True(process.ExitCode == 0, output + error.Result);
                    Assert.DoesNotContain("[EXCEPTION]", output);
                }
                return output;
            }
        }

        /// <summary>The last screen the output printed.</summary>
        internal static string LastScreen(string output)
        {
            // The returned text runs from the last screen marker to the end of the output, so it
            // can include lines printed after that screen.
            int start = output.LastIndexOf("--- screen:", StringComparison.Ordinal);
            Assert.True(start >= 0, "no screen printed");
            return output.Substring(start);
        }

        /// <summary>Rows of a CSV file with quoted fields, as the mod's export writes them.</summary>
        internal static string[][] Csv(string path)
        {
            string text = File.ReadAllText(path);
            var rows = new List<string[]>();
            var row = new List<string>();
            var field = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Inside quotes a doubled quote becomes one literal quote, and commas and newlines
                // are kept as text. For example, "a""b",c gives the fields a"b and c.
                if (quoted) { if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else if (c == '"') quoted = false; else field.Append(c); }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\n') { row.Add(field.ToString().TrimEnd('\r')); field.Clear(); rows.Add(row.ToArray()); row.Clear(); }
                else field.Append(c);
            }
            return rows.ToArray();
        }
        /// <summary>
        /// Single throws unless the save's KerbalMemorial folder holds exactly one CSV file.
        /// </summary>
        internal static string[][] ExportedCsv(string root, string save) =>
            Csv(Directory.GetFiles(Path.Combine(root, "saves", save, "KerbalMemorial"), "*.csv").Single());
    }
}
