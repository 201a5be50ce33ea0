using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SummitWatch.Tests
{
    /// <summary>Runs a script through the example, as `dotnet run --project example` does, in a folder of its own.</summary>
    internal sealed class Lobby
    {
        /// <summary>
        /// Each Lobby gets a fresh temp folder, so runs never share config or logs unless they
        /// reuse the same Lobby.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("summitwatch-").FullName;
        public List<string> Lines = new List<string>();

        /// <summary>Runs a script with these settings already in summitwatch.cfg, as a client of actor `client` when
        /// its `#client` line becomes `host N`.</summary>
        public static Lobby Run(string script, int client = 0, string cfg = null)
        {
            var lobby = new Lobby();
            // The settings file is written before the first run so the example reads it at start,
            // not after.
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.Combine(lobby.Dir, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(lobby.Dir, "BepInEx", "config", "summitwatch.cfg"), cfg);
            }
            // With no client swap, the name goes through untouched; Again decides whether it is a
            // file name or inline text.
            if (client == 0) return lobby.Again(script);
            // Only a script file works here: inline text is not a file name, so ReadAllText
            // throws.
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scripts", script));
            return lobby.Again(text.Replace("#client", "host " + client));
        }

        /// <summary>Runs a script from tests/SummitWatch.Tests/scripts, or inline text, in the same folder (so settings carry over).</summary>
        public Lobby Again(string script)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "scripts", script);
            if (!File.Exists(path))
            {
                // Inline text goes to script.txt in the folder, replacing the previous inline
                // script.
                path = Path.Combine(Dir, "script.txt");
                File.WriteAllText(path, script);
            }
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), path })
            {
                // The working directory is the lobby folder, so the example's BepInEx paths
                // resolve inside it. This is how settings carry from one run to the next.
                WorkingDirectory = Dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process p = Process.Start(start);
            // All of stdout comes before all of stderr, whatever order the example wrote them in.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Trimming \r lets lines compare the same on any platform. A trailing newline leaves
            // one empty last line, and each run replaces the lines of the one before.
            Lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            return this;
        }

        /// <summary>
        /// Read fresh on each call, so it shows what the last run saved. It throws if no run has
        /// written the file.
        /// </summary>
        public string Config => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "summitwatch.cfg"));

        public bool Has(string part) => Lines.Any(l => l.Contains(part));
        /// <summary>
        /// Counts matching lines, not matches within a line.
        /// </summary>
        public int Count(string part) => Lines.Count(l => l.Contains(part));
        public override string ToString() => string.Join("\n", Lines);
    }
}
