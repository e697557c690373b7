/*
 * Sets up a throwaway copy of the example sample project in a temp folder for tests. The
 * constructor copies the sources and loads input.json into Input. Tests edit Input, often through
 * Player, Linker or UseAotBackend, and then call Build or BuildSucceeds. These save Input and run
 * the build program inside Root. Tests then check the results with the path helpers, and Dispose
 * deletes the copy.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Newtonsoft.Json.Linq;
using Xunit;

// The current directory and Backend.Current are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A copy of example/sample in a temp folder, whose input data a test changes before it builds.</summary>
    public sealed class SampleProject : IDisposable
    {
        /// <summary>
        /// Relative to Root; it lies under Library/Bee, which the constructor does not copy, so
        /// anything found there was written by a build in this copy.
        /// </summary>
        public const string Artifacts = "Library/Bee/artifacts/ExamplePlayerBuildProgram";
        public readonly string Root = Directory.CreateTempSubdirectory("player-build-").FullName;
        public readonly JObject Input;

        public SampleProject()
        {
            var repo = AppContext.BaseDirectory;
            // Walks up from the test binaries until a folder holding stubs is found; that folder
            // is taken as the repository root.
            while (!Directory.Exists(Path.Combine(repo, "stubs")))
                repo = Path.GetDirectoryName(repo);
            var sample = Path.Combine(repo, "example/sample");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sample, file);
                // Leaves out earlier build outputs so each copy starts as if it had never been
                // built.
                if (relative.StartsWith("Build") || relative.StartsWith("Library/Bee") || relative.EndsWith("output.json"))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative)));
                File.Copy(file, Path.Combine(Root, relative));
            }
            // The relative stubs path would not resolve from the temp folder, so it is made
            // absolute before parsing.
            Input = JObject.Parse(File.ReadAllText(Path.Combine(Root, "input.json")).Replace("../../stubs", Path.Combine(repo, "stubs")));
        }

        public JToken Player => Input["PlayerBuildConfig"];
        public JToken Linker => Input["LinkerConfig"];

        public void UseAotBackend()
        {
            Player["ScriptingBackend"] = "Il2Cpp";
            Linker["Runtime"] = "il2cpp";
        }

        /// <summary>Runs the example's Main in the project folder; returns its exit code and what it printed.</summary>
        public (int exitCode, string output) Build()
        {
            File.WriteAllText(Path.Combine(Root, "input.json"), Input.ToString());
            var console = Console.Out;
            var output = new StringWriter();
            var directory = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(Root);
                Console.SetOut(output);
                return (ExamplePlayerBuildProgram.Main(new[] { "Player", "Library/output.json", "input.json" }), output.ToString());
            }
            finally
            {
                // Restored in finally even if Main throws, because both are process-wide and later
                // tests rely on them.
                Console.SetOut(console);
                Directory.SetCurrentDirectory(directory);
            }
        }

        public string BuildSucceeds()
        {
            var (exitCode, output) = Build();
            // The captured output becomes the failure message.
            Assert.True(exitCode == 0, output);
            return output;
        }

        public string At(string relative) => Path.Combine(Root, relative);
        public bool Exists(string relative) => File.Exists(At(relative));
        public string Read(string relative) => File.ReadAllText(At(relative));

        public string[] PlayerFiles() =>
            Directory.GetFiles(At("Build"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Root, f)).OrderBy(f => f).ToArray();

        public void Dispose() => Directory.Delete(Root, true);
    }
}
