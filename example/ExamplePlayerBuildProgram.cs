using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Bee.BuildLogic;

namespace Example
{
    public class ExampleFeatureChecks : FeatureChecks
    {
        public override IEnumerable<Feature> Features { get; } = new[]
        {
            new Feature("UnityEngine.Rigidbody"),
            new Feature("System.Net.Sockets.Socket", "Sockets are not supported on this platform."),
        };
    }

    /// <summary>
    /// A desktop-like platform: the data folder "&lt;Name&gt;_Data" beside the executable, plugins in it,
    /// and the game library beside the executable.
    /// </summary>
    public class ExamplePlayerBuildProgram : PlayerBuildProgramBase
    {
        public ExamplePlayerBuildProgram(string[] args) : base(args) { }

        public NPath Destination => DestinationPath;
        NPath ProductFolder => DestinationPath.Parent;
        protected override NPath PlayerDataDir => $"{ProductFolder}/{DestinationPath.FileNameWithoutExtension}_Data";
        protected override NPath PlayerPluginsDir => $"{PlayerDataDir}/Plugins";
        protected override NPath PlayerLibDir => ProductFolder;
        protected override NPath GeneratedCodeLibraryExtension => ".so";
        protected override NPath BurstPluginSourcePath => "Burst";
        protected override string Il2CppPlatformName => "linux";
        protected override bool SupportsEngineStripping => true;
        protected override bool SupportsStaticLibraryPlugins => true;
        protected override FeatureChecks FeatureChecks => new ExampleFeatureChecks();

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new PlatformBuildLogic();

        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            var outputs = base.SetupPlayerBuild().Concat(SetupAppInfo()).ToList();
            if (PlayerBuildConfig.GenerateIdeProject && PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp)
            {
                var ideProject = ProductFolder.Combine("Il2CppOutputProject");
                SetupIl2CppIdeCommandLine(out var arguments);
                outputs.Add(FilesHelper.SetupWriteTextWithUTF8Bom(ideProject.Combine("Il2CppArguments.txt"), string.Join("\n", arguments)));
                outputs.AddRange(SetupCopyIl2CppContentsForIDEProject(ideProject, "build", "libil2cpp"));
            }
            return outputs;
        }

        public FeatureValidator Features => new FeatureValidator(FeatureChecks.Features, m_FeaturesCheckedList);

        // The editor's side of the native-plugins callback: one plugin for the given assemblies, and its symbols.
        static void GenerateNativePlugins(object argument)
        {
            var args = (GenerateNativePluginsForAssembliesArgs)argument;
            ((NPath)args.PluginOutputFolder).Combine("lib_burst_generated.so").WriteAllLines(args.Assemblies.Select(a => "native code for " + a).ToArray());
            ((NPath)args.SymbolOutputFolder).Combine("lib_burst_generated.so.debug").WriteAllText("symbols of lib_burst_generated.so\n");
        }

        /// <summary>
        /// The host's part, run in the project's folder with the build program's arguments:
        /// args[0] for C# actions, args[1] the output data file, args[2] the input data file.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // A build system runs the program again while the file listings it used change: the
                // first pass lists linker and converter outputs before they exist.
                string[] builtListing = null;
                while (true)
                {
                    using var program = new ExamplePlayerBuildProgram(args);
                    program.RunBuildProgram();
                    var listing = Backend.Current.AllOutputFiles.Select(f => f.ToString()).ToArray();
                    if (builtListing != null && listing.SequenceEqual(builtListing))
                    {
                        Console.WriteLine($"Player built at {program.Destination.Parent.MakeAbsolute()}; uses Rigidbody: {program.Features.IsUsed("UnityEngine.Rigidbody")}");
                        break;
                    }
                    Backend.Current.Build(m_PlayerAlias, new Dictionary<string, Action<object>> { ["GenerateNativePluginsForAssemblies"] = GenerateNativePlugins });
                    builtListing = listing;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("The player build failed: " + e.Message);
                return 1;
            }
        }
    }
}
