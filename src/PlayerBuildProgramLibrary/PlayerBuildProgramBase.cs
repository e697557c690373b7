/*
 * Turns the editor's input data into a Bee build graph for a player. The constructor reads
 * PlayerBuildConfig, an optional Il2CppConfig and ConfigurationData from the build context and
 * sets up the backend. RunBuildProgram then attaches every node returned by SetupPlayerBuild to
 * the "Player" alias and writes a BuiltFilesOutput describing the produced files. SetupPlayerBuild
 * chains five steps in order: data file copies, plugin copies, the managed linker, the IL2CPP
 * conversion and native compile, and copying IL2CPP data. The linker's output folder under
 * m_Artifacts is the hand-off point, since the IL2CPP conversion request lists the stripped
 * assemblies found there. Subclasses supply the platform folders, the IL2CPP platform name and the
 * platform build logic, and can override many virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PlayerBuildProgramLibrary.Data;
using BeeBuildProgramCommon.Data;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;

namespace PlayerBuildProgramLibrary
{
    public abstract class PlayerBuildProgramBase : System.IDisposable
    {
        /// <summary>
        /// Name of the alias that RunBuildProgram hangs all setup outputs on, so building this
        /// alias builds the whole player.
        /// </summary>
        protected const string m_PlayerAlias = "Player";
        /// <summary>
        /// Appended to the destination's file name without extension to form PlayerBackupDir. For
        /// example, a destination of "Builds/Game.exe" gives
        /// "Builds/Game_BackUpThisFolder_ButDontShipItWithYourGame".
        /// </summary>
        protected const string kBackupFolderPostfix = "_BackUpThisFolder_ButDontShipItWithYourGame";


        // Ctor details:
        // - Backend args are subtracted from the real args -
        // - Configure all settings that are not dependent on hash insted of timestamp
        // - Learn the artifacts directory with Backend arguments subtracted from the real arguments
        public PlayerBuildProgramBase(string[] args)
        {
            // The third argument is an optional input data path. With fewer than three arguments
            // it stays null, and SetupBootConfig then leaves it out of the GUID action's inputs.
            InputDataPath = args.Length > 2 ? args[2] : null;
            // The context sees the arguments without the first one. args[0] is instead forwarded
            // on the command line used for C# actions further below.
            m_Context = new BuildProgramContext(args.Skip(1).ToArray(), null);

            m_Context.Backend.StevedoreSettings = new StevedoreSettings
            {
                EnforceManifest = true,

            };

            // ArtifactsSubFolderName is virtual and is called here, inside the base constructor,
            // before any derived constructor body runs. An override must therefore not depend on
            // fields set by a subclass constructor. By default a subclass named FooBuildProgram
            // gets "Library/Bee/artifacts/FooBuildProgram".
            m_Artifacts = $"Library/Bee/artifacts/{ArtifactsSubFolderName}";

            // Assigns a static factory, so every native program set up later places its artifacts
            // under m_Artifacts. It must be set before any Setup method creates programs.
            ArtifactLocationPolicy.Factory = (program, configuration) => new PlayerBuildArtifactLocationPolicy(m_Artifacts, program, configuration);

            // Invalidate the whole build process when executables and .net libraries requested are modified
            foreach (var file in GetType().Assembly.Location.ToNPath().Parent.Files(new[] { "dll", "exe" }, false))
                Backend.Current.RegisterFileInfluencingGraph(file);

            // Get is used because a player build cannot proceed without PlayerBuildConfig.
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();

            // Il2CppConfig is optional and stays null when absent. The members that read it are
            // reached only from the IL2CPP setup paths and from Il2CppDataFor.
            m_Context.InputData.TryGet<Il2CppConfig>(out var il2CppConfig);
            Il2CppConfig = il2CppConfig;

            // EditorConfig supplies tool locations (dotnet, IL2CPP, the linker, editor contents)
            // that many later steps depend on.
            EditorConfig = m_Context.InputData.Get<ConfigurationData>();

            // Set the Dotnet path since it's needed for c# actions
            Backend.Current.DotNetExe = EditorConfig.DotNetExe;
            // C# actions such as WriteBootConfigAction run by launching this same assembly through
            // NetCoreRunPath, with args[0] quoted after it. When there are no arguments, an empty
            // string is passed instead.
            Backend.Current.ConfigureCSharpActions(new Bee.Tools.Shell.ExecuteArgs { Executable =  EditorConfig.NetCoreRunPath, Arguments = $"{GetType().Assembly.Location.InQuotes()} {(args.Empty() ? "" : args[0].InQuotes())}"});

            // Must happen before any setup step calls Packages.Resolve on plugin, streaming asset
            // or C++ file paths.
            BeeBuildProgramCommon.Packages.Initialize(EditorConfig.Packages);

            // Copies the editor's EmitDataForBeeWhy setting onto the backend.
            m_Context.Backend.EmitDataForBeeWhy = EditorConfig.EmitDataForBeeWhy;
            // Files with these extensions are tracked by content hash. Touching one without
            // changing its bytes therefore does not rerun the actions that depend on it.
            m_Context.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp("winmd", "dll", "pdb", "cpp", "cc", "c", "hpp", "h", "json", "rsp", "xml", "txt", "config");
        }

        /// <summary>
        /// Writes to standard output with a "warning: " prefix. For example, EmitWarning("x")
        /// prints "warning: x".
        /// </summary>
        public static void EmitWarning(string msg) => Console.WriteLine("warning: " + msg);
        /// <summary>
        /// Only prints the message, prefixed with "error: ", and does not stop the build. Callers
        /// such as SetupDataFiles and GetIl2CppToolChain throw on their own afterwards.
        /// </summary>
        public static void EmitError(string msg) => Console.WriteLine("error: " + msg);

        /// <summary>
        /// When a subclass returns null here, SetupPlayerDataFile produces nothing, so every data
        /// copy routed through it is skipped.
        /// </summary>
        protected abstract NPath PlayerDataDir { get; }
        /// <summary>
        /// Destination for plugin copies, and the default value of BurstPluginDestinationPath.
        /// </summary>
        protected abstract NPath PlayerPluginsDir { get; }
        /// <summary>
        /// Returning null disables IL2CPP library copying through the default
        /// Il2CppLibrariesAllowed.
        /// </summary>
        protected abstract NPath PlayerLibDir { get; }

        public virtual void RunBuildProgram()
        {
            using (TinyProfiler2.Global.Section("RunBuildProgram"))
            {
                // ToArray forces all setup steps to finish registering their nodes before the
                // alias is created.
                Backend.Current.AddAliasDependency(m_PlayerAlias, SetupPlayerBuild().ToArray());
                // The paths where the .exe ends up are not part of the regular build process and
                // we would blow away previous builds if we did not tell the backend to keep things pristine.
                Backend.Current.RegisterAllOutputFilesInDirectoryToKeepPristine(DestinationPath);
                // Must come after graph setup, because CreateOutputData reads the backend's list
                // of all output files.
                CreateOutputData();
            }
        }

        public virtual void CreateOutputData()
        {
            // Keeps outputs that lie under the destination's parent folder but not under the
            // artifacts folder. For example, with DestinationPath "Builds/Game.exe", files under
            // "Builds" are kept and intermediates under Library/Bee/artifacts are dropped.
            var files = m_Context.Backend.AllOutputFiles.Where(f => !f.IsChildOf(m_Artifacts) && f.IsChildOf(DestinationPath.Parent));

            // We only care about files that end up in the player folder
            m_Context.OutputData.Add(new BuiltFilesOutput
            {
                Files = files.Select(f => f.ToString()).ToArray(),
                BootConfigArtifact = (PlayerBuildConfig.NoGUID ? BootConfigSrc : BootConfigArtifact).ToString()
            });
        }

        /// <summary>
        /// The destination file itself. Its parent folder is the player folder used for output
        /// filtering, and its name without extension forms the backup folder name.
        /// </summary>
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            // Each step method runs as soon as its argument to Concat is evaluated, so graph nodes
            // are registered in this order: data files, plugins, the linker, the IL2CPP build and
            // IL2CPP data. Only the returned paths are combined lazily.
            return TinyProfiler2.Global.Section("PlayerBuildProgramBase.SetupPlayerBuild", () =>
                SetupDataFiles()
                    .Concat(SetupCopyPlugins())
                    .Concat(SetupUnityLinker())
                    .Concat(SetupIl2CppBuild())
                    .Concat(SetupCopyDataIl2cpp()));
        }

        /// <summary>
        /// This is an iterator, so the copy node is registered only when a caller enumerates the
        /// result. Every caller in this class enumerates it with AddRange, SelectMany then
        /// AddRange, or ToArray.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            if (PlayerDataDir == null)
                yield break;
            yield return FilesHelper.SetupCopyFile($"{PlayerDataDir}/{dataRelativePath}", srcFile);
        }


        /// <summary>
        /// Matches exact, case-sensitive names. "Wasm" and "AsmJS" map to Emscripten architectures,
        /// and any other name, including null, throws NotImplementedException.
        /// </summary>
        protected virtual Architecture ParseArchitecture(string architectureName)
        {
            switch(architectureName)
            {
                case "x86":
                    return Architecture.x86;
                case "x64":
                    return Architecture.x64;
                case "armv7":
                    return Architecture.Armv7;
                case "arm64":
                    return Architecture.Arm64;
                case "Wasm":
                    return EmscriptenArchitecture.Wasm;
                case "AsmJS":
                    return EmscriptenArchitecture.AsmJs;
                default:
                    throw new NotImplementedException($"Unsupported architecture '{architectureName}'");
            }
        }

        /// <summary>
        /// Recomputed on every access from the input data rather than from the cached
        /// PlayerBuildConfig property.
        /// </summary>
        protected virtual Architecture[] Architectures
        {
            get
            {
                var architecture = m_Context.InputData.Get<PlayerBuildConfig>().Architecture;
                switch (architecture)
                {
                    // "x64arm64" yields two architectures. SetupIl2CppBuild then builds one native
                    // program per architecture, which the default
                    // SetupPostProcessingAndDeploymentOfIl2CppPrograms rejects, so a platform
                    // using this value has to override that method.
                    case "x64arm64":
                        // By default, AppBundle builds for x64arm64. Other platforms don't support
                        // builds to dual architecture yet.
                        return new Architecture[]{Architecture.x64, Architecture.Arm64};
                    default:
                        // Any other value yields exactly one architecture, or an exception from
                        // ParseArchitecture if the name is unknown.
                        return new Architecture[]{ParseArchitecture(architecture)};
                }
            }
        }

        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        /// <summary>
        /// For example, an extension of ".dll" gives "GameAssembly.dll". SetupIl2Cpp strips the
        /// extension again to name the generated code program "GameAssembly".
        /// </summary>
        protected virtual string GameAssemblyName => $"GameAssembly{GeneratedCodeLibraryExtension}";

        // Default paths where player build artifacts will be stored
        protected NPath PlayerMonoDataDir => "Managed";
        protected virtual NPath PlayerIl2CppDataDir => "il2cpp_data";
        protected virtual bool SupportsEngineStripping => false;
        /// <summary>
        /// Never null by default, so SetupCopyDataIl2cpp always sets up the backups of generated
        /// C++ and stripped assemblies unless a subclass returns null.
        /// </summary>
        protected virtual NPath PlayerBackupDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}{kBackupFolderPostfix}";
        /// <summary>
        /// IL2CPP library copying follows whether the platform has a library folder, unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual bool Il2CppLibrariesAllowed => PlayerLibDir != null;
        protected virtual bool AddEngineStrippingSourcesToIl2CppOutput => true;
        protected virtual NPath BaseLibDir => PlatformBuildTargetDir;
        protected virtual bool CopyIl2CppResources => true;
        protected virtual string ArtifactsSubFolderName => GetType().Name;
        protected virtual string StreamingAssetsFolderName => "StreamingAssets";

        /// <summary>
        /// By default the IL2CPP output is linked as a dynamic library of the chosen toolchain.
        /// </summary>
        protected virtual NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.DynamicLibraryFormat;

        /// <summary>
        /// Passed as StaticLibIl2Cpp in the conversion and compilation settings.
        /// </summary>
        protected virtual bool UseStaticLibIl2Cpp => true;
        protected virtual Func<NPath, bool> CopyIl2CppEtcFilter => path => true;

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }
        public ConfigurationData EditorConfig { get; }
        /// <summary>
        /// Filled by SetupUnityLinker and null before it runs.
        /// </summary>
        protected List<NPath> m_FeaturesCheckedList;
        protected NPath m_Artifacts;
        public NPath Artifacts => m_Artifacts;

        protected BuildProgramContext m_Context;

        /// <summary>
        /// Folder where the linker writes stripped assemblies. Il2CppDataFor lists it for the
        /// conversion input, and the backup step copies it.
        /// </summary>
        protected NPath LinkerOutput => $"{m_Artifacts}/ManagedStripped";

        protected virtual IEnumerable<NPath> AdditionalUnityLinkerInputDirectories => Array.Empty<NPath>();

        /// <summary>
        /// Data file written by the linker that ClassRegistrationGenerator consumes when engine
        /// stripping is supported.
        /// </summary>
        protected NPath LinkerToEditorData => $"{LinkerOutput}/UnityLinkerToEditorData.json";

        /// <summary>
        /// Made absolute because this path is also handed to external IL2CPP tooling.
        /// </summary>
        protected NPath Il2CppOutput => new NPath($"{m_Artifacts}/il2cppOutput").MakeAbsolute();

        protected NPath CoreCLRSharedFolder => $"{PlatformBuildTargetDir}/Variations/CoreCLRShared";

        virtual protected NPath BurstPluginDestinationPath => PlayerPluginsDir;
        protected abstract NPath BurstPluginSourcePath { get; }

        /// <summary>
        /// SetupDataFiles copies files relative to this folder's parent, so they keep the
        /// "UnitySubsystems/..." prefix inside the player data folder.
        /// </summary>
        virtual protected NPath UnitySubsystemsPath => PlayerBuildConfig.StagingArea + "/Data/UnitySubsystems";

        // We need to know where our dependent dlls are located, so we need to know the path to the location of this program.
        protected NPath PlatformBuildTargetDir => GetType().Assembly.Location.ToNPath().Parent;

        /// <summary>
        /// Null leaves the Architecture field of the link request unset. Subclasses return a value
        /// when their linker needs one.
        /// </summary>
        virtual protected string LinkerArchitecture => null;

        // The boot.config process
        NPath BootConfigArtifact => Artifacts.Combine("boot.config");
        /// <summary>
        /// The editor-written boot.config. It is the first input of the GUID action and is excluded
        /// from the plain data copy.
        /// </summary>
        NPath BootConfigSrc => $"{PlayerBuildConfig.DataFolder}/boot.config";
        /// <summary>
        /// When set, it is added to the GUID action's inputs, so a change to the input data file
        /// also triggers a new build GUID.
        /// </summary>
        NPath InputDataPath { get; init; } // optional maintained path, can be used to detect input data changes

        /// <summary>
        /// Returns the path to register as the player's boot.config. With NoGUID it is a plain copy
        /// into artifacts. Otherwise it is a C# action that appends a fresh build GUID.
        /// </summary>
        NPath SetupBootConfig()
        {
            // Copy over if no GUID should be embedded. We could just always copy over and skip the extra steps
            // below, but CopyFile always copies and not links, so it would result in the same boot.config being created
            // twice.
            if (PlayerBuildConfig.NoGUID)
                return CopyTool.Instance().Setup(BootConfigArtifact, BootConfigSrc);

            // BootConfigSrc must stay at index 0, because WriteBootConfigAction reads
            // ctx.Inputs[0] as the file to extend.
            var inputs = new List<NPath>();
            inputs.Add(BootConfigSrc);

            // Add the whole Data-folder
            inputs.AddRange(new NPath(PlayerBuildConfig.DataFolder).Files(true));

            // Add the managed assemblies
            inputs.AddRange(PlayerBuildConfig.ManagedAssemblies.ToNPaths());

            // need to copy the boot.config into the artifacts directory to be able to modify it
            // with the GUID.
            if (InputDataPath != null)
                inputs.Add(InputDataPath);
            // Since the whole data folder and every managed assembly are inputs, a change to any
            // of them reruns the action and produces a new GUID.
            Backend.Current.AddCSharpAction("AddBootConfigGUID", new[] { BootConfigArtifact }, inputs.ToArray(), WriteBootConfigAction);

            return BootConfigArtifact;
        }

        protected virtual FeatureChecks FeatureChecks => new FeatureChecks();

        static void WriteBootConfigAction(CSharpActionContext ctx)
        {
            // Inputs[0] is the source boot.config.
            var contents = ctx.Inputs[0].ReadAllText();
            // Appends one line such as "build-guid=" followed by 32 hex digits, since the "N"
            // format has no dashes. A new GUID is drawn on every run of the action.
            contents += "build-guid=" +  Guid.NewGuid().ToString("N") + "\n";
            ctx.Targets[0].WriteAllText(contents);
        }

        /// <summary>
        /// Returns the assemblies whose names start with "I18N." and that lie outside the folder
        /// holding mscorlib.dll. For example, with "Lib/mscorlib.dll", "Assets/I18N.West.dll" is
        /// returned but "Lib/I18N.dll" is not. If no mscorlib.dll is in the list, nothing is
        /// returned.
        /// </summary>
        static NPath[] CollectI18NAssembliesInProject(NPath[] managedAssemblies)
        {
            // This is to detect wherever I18N assemblies appear in the managed assemblies list.
            var monoClassLibraryDirectory = managedAssemblies.FirstOrDefault(f => f.FileName == "mscorlib.dll")?.Parent;
            if (monoClassLibraryDirectory == null)
                return Array.Empty<NPath>();

            return managedAssemblies.Where(f => f.FileName.StartsWith("I18N.") && f.Parent != monoClassLibraryDirectory).ToArray();
        }

        List<NPath> SetupDataFiles()
        {
            using var perfSection = TinyProfiler2.Global.Section("SetupDataFiles");

            var assetsSourceDir = (NPath)PlayerBuildConfig.DataFolder;
            var setupDataFiles = new List<NPath>();

            // Files under the Managed folder are skipped because assemblies reach the player
            // through the linker step. boot.config is skipped because SetupBootConfig provides it.
            setupDataFiles.AddRange(assetsSourceDir.Files(true)
                .Where(file => !file.IsSameAsOrChildOf($"{assetsSourceDir}/Managed") && file.FileName != "boot.config")
                .SelectMany(file => SetupPlayerDataFile(file.RelativeTo(assetsSourceDir), file)));
            // Files in the Managed folder are copied separately

            setupDataFiles.AddRange(SetupPlayerDataFile("boot.config", SetupBootConfig()));

            // The project's streaming assets are keyed by their destination path. For example,
            // "Assets/StreamingAssets/a/b.txt" becomes "StreamingAssets/a/b.txt", and .meta files
            // are skipped.
            var streamingAssetsSourceDir = (NPath)"Assets/StreamingAssets";
            var streamingAssetOperations = streamingAssetsSourceDir.FilesIfExists("*", true)
                .Where(FilesHelper.SkipMetaFiles)
                .ToDictionary(
                    file => (NPath)$"{StreamingAssetsFolderName}/{file.RelativeTo(streamingAssetsSourceDir)}",
                    file => file);
            // Streaming asset files supplied by callbacks are merged into the same map keyed by
            // destination path.
            foreach (var streamingAssetsFile in PlayerBuildConfig.StreamingAssetsFiles)
            {
                var path = $"{StreamingAssetsFolderName}/{streamingAssetsFile.RelativePath}";
                // A clash with a project file is reported through EmitError and then aborts graph
                // generation. Two callback entries with the same path make Dictionary.Add throw
                // ArgumentException as well.
                if (streamingAssetOperations.ContainsKey(path))
                {
                    string message = "Callback provided streaming assets file conflicts with file already present in project." +
                                     $" Project file '{path}'. Callback provided file '{streamingAssetsFile.File}'.";

                    EmitError(message);
                    throw new ArgumentException(message);
                }

                streamingAssetOperations.Add(path, BeeBuildProgramCommon.Packages.Resolve(streamingAssetsFile.File));
            }

            // The copies are registered only here, after all conflicts have been checked.
            setupDataFiles.AddRange(streamingAssetOperations.SelectMany(e => SetupPlayerDataFile(e.Key, e.Value)));

            // Files are made relative to the parent folder so the "UnitySubsystems" folder name is
            // kept in the destination path.
            var unitySubsystemDataDir = UnitySubsystemsPath.Parent;
            setupDataFiles.AddRange(UnitySubsystemsPath
                .FilesIfExists("*", true)
                .SelectMany(file => SetupPlayerDataFile(file.RelativeTo(unitySubsystemDataDir), file)));

            return setupDataFiles;
        }

        /// <summary>
        /// Puts each assembly into the player's Managed data folder by file name only.
        /// SetupUnityLinker uses this only for backends other than IL2CPP.
        /// </summary>
        IEnumerable<NPath> SetupCopyDataManaged(IEnumerable<NPath> managedAssemblies)
        {
            return managedAssemblies.SelectMany(file => SetupPlayerDataFile($"{PlayerMonoDataDir}/{file.FileName}", file));
        }

        protected virtual IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(
            IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms,
            NPath deployDirectory)
        {
            // The default handles exactly one toolchain. Two architectures, or none, throw here,
            // so platforms with multi-architecture builds override this method.
            if (builtNativePrograms.Count != 1)
                throw new NotImplementedException("The default player build program cannot handle multi-architectures il2cpp builds. Please implement this in the platform build program.");

            // Deploys the single built program into the given folder and returns the deployed
            // paths.
            return builtNativePrograms.Values.First().DeployTo(deployDirectory).Paths;
        }

        protected virtual IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath)
        {
            // Copies the compiled GameAssembly from the IL2CPP build folder into the player's
            // library folder.
            yield return Backend.Current.SetupCopyFile($"{PlayerLibDir}/{GameAssemblyName}", $"{il2CppOutputPath}/{GameAssemblyName}");

            // The usym symbol file is copied only when Il2CppConfig asks for it. It goes to
            // il2cpp_data under the player data folder.
            if (Il2CppConfig.GenerateUsymFile)
                yield return CopyTool.Instance().Setup(PlayerDataDir.Combine("il2cpp_data/il2cpp.usym"), $"{Il2CppOutput}/build/il2cpp.usym");
        }

        protected virtual bool SupportsStaticLibraryPlugins => false;

        bool CanLinkPlugin (NativeProgramConfiguration config, Plugin plugin)
        {
            // A plugin is linked into a configuration only if its file extension matches that
            // toolchain's static library format and its architecture string parses to the
            // toolchain's architecture. An unknown architecture string throws from
            // ParseArchitecture.
            return new NPath(plugin.AssetPath).HasExtension(config.ToolChain.StaticLibraryFormat.Extension)
                && config.ToolChain.Architecture == ParseArchitecture(plugin.Architecture);
        }

        /// <summary>
        /// Iterator that yields nothing unless the platform supports engine stripping. Otherwise it
        /// yields two generated C++ files: the class registration file and the internal call
        /// registration file.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupRegistrationFilesForCodeStripping()
        {
            if (SupportsEngineStripping)
            {
                var linkerConfig = m_Context.InputData.Get<LinkerConfig>();
                yield return ClassRegistrationGenerator.Setup(LinkerToEditorData, linkerConfig.EditorToLinkerData, linkerConfig.ModulesAssetPath, Il2CppOutput, linkerConfig.PerformEngineStripping);
                yield return SetupGenerateInternalCallSummaryFile($"{LinkerOutput}/icallsummary.txt", LinkerOutput, Il2CppOutput);
            }
        }

        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            using var perfSection = TinyProfiler2.Global.Section("SetupIl2Cpp");

            var setup = new Il2CppSetup();
            // Passes BaseLibDir, unlike the linker setup, which calls EnvironmentDataFor without a
            // baselib folder.
            setup.EnvironmentData = EnvironmentDataFor(EditorConfig, BaseLibDir.ToString());
            setup.PlatformBuildLogic = MakePlatformBuildLogic(setup.EnvironmentData);
            // When the platform returns no build logic, BuildLogic receives an empty array instead
            // of one holding null.
            setup.BuildLogic = new BuildLogic(setup.EnvironmentData, setup.PlatformBuildLogic != null ? new[] {setup.PlatformBuildLogic} : Array.Empty<PlatformBuildLogic>());

            // The conversion data is built for the first architecture only. SetupIl2CppBuild
            // creates per-architecture compile requests from it afterwards.
            setup.Il2CppData = Il2CppDataFor(gameAssemblyOutput, Architectures.First());
            setup.ConversionResult = setup.BuildLogic.SetupConversionAndReturnNativePrograms(setup.Il2CppData.ConversionRequest, setup.Il2CppData.SettingsForConversionAndCompilation, GameAssemblyName.ToNPath().FileNameWithoutExtension, Il2CppConfig.AdditionalArgs);

            if (AddEngineStrippingSourcesToIl2CppOutput)
            {
                // ToArray registers both generation actions now. The files are added as sources
                // and also marked non-lumpable, so they are compiled separately rather than merged
                // with other sources.
                var setupCode = SetupRegistrationFilesForCodeStripping().ToArray();
                setup.ConversionResult.GeneratedCode.Sources.Add(setupCode);
                setup.ConversionResult.GeneratedCode.NonLumpableFiles.Add(setupCode);
            }

            if (SupportsStaticLibraryPlugins)
            {
                var pluginsData = m_Context.InputData.Get<PluginsData>();
                foreach (var plugin in pluginsData.Plugins)
                {
                    // Each static plugin is added with a predicate, so it is linked only into
                    // configurations that pass CanLinkPlugin.
                    setup.ConversionResult.GeneratedCode.Libraries.Add(config => CanLinkPlugin(config, plugin), new StaticLibrary(BeeBuildProgramCommon.Packages.Resolve(plugin.AssetPath)));
                }
            }

            return setup;
        }

        protected BuildLogic.ConversionResultNativeProgram SetupIl2CppIdeCommandLine(out string[] arguments, string customIl2cppRoot = null)
        {
            using var perfSection = TinyProfiler2.Global.Section("SetupIl2CppIdeCommandLine");
            // Uses the bare "GameAssembly..." file name as the output path, because this command
            // line is meant for a generated IDE project.
            var setup = SetupIl2Cpp(GameAssemblyName);

            var result = setup.BuildLogic.IL2CPPCompileCppCommandLineFor(setup.Il2CppData.CompilationRequest, setup.Il2CppData.SettingsForConversionAndCompilation).ToList();
            // Points the command line at the generated C++ folder's location inside the IDE
            // project layout.
            result.Add("--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"");
            // The custom root argument is added only when a caller passes one.
            if (customIl2cppRoot != null)
                result.Add("--custom-il2-cpp-root=\"" + customIl2cppRoot + "\"");
            arguments = result.ToArray();

            return setup.ConversionResult;
        }


        IEnumerable<NPath> SetupIl2CppBuild()
        {
            // Only the IL2CPP backend builds native code, and IDE project generation skips the
            // build itself. SetupCopyDataIl2cpp uses the same two checks.
            if (PlayerBuildConfig.ScriptingBackend != ScriptingBackend.Il2Cpp)
                return Array.Empty<NPath>();

            if (PlayerBuildConfig.GenerateIdeProject)
                return Array.Empty<NPath>();

            using var perfSection = TinyProfiler2.Global.Section("SetupIl2CppBuild");
            var gameAssemblyOutput = $"{Il2CppOutput}/{GameAssemblyName}";
            var setup = SetupIl2Cpp(gameAssemblyOutput);
            // Unlike SetupIl2Cpp, this line dereferences PlatformBuildLogic, so
            // MakePlatformBuildLogic must return a non-null value for IL2CPP player builds.
            setup.PlatformBuildLogic.ConfigureGeneratedCodeProgram(setup.ConversionResult.GeneratedCode);
            var builtNativePrograms = new Dictionary<ToolChain, BuiltNativeProgram>();
            CompilationRequestConfiguration compilationRequestConfiguration = null;
            foreach (var architecture in Architectures)
            {
                // Each architecture gets its own toolchain, and the toolchain also serves as the
                // key for its built program.
                var toolchain = GetIl2CppToolChain(setup.PlatformBuildLogic,
                    architecture,
                    setup.Il2CppData.CompilationRequest.ToolChainPath,
                    setup.Il2CppData.CompilationRequest.SysrootPath);
                var compileRequest = new CompilationRequestConfiguration(
                    setup.Il2CppData.CompilationRequest.Settings,
                    toolchain,
                    setup.Il2CppData.SettingsForConversionAndCompilation,
                    true);
                // After the loop this holds the last architecture's request, which is the one
                // passed to DeployMetadataFor.
                compilationRequestConfiguration = compileRequest;
                var builtNativeProgram = setup.ConversionResult.GeneratedCode.SetupSpecificConfiguration(
                    compileRequest,
                    Il2CppNativeProgramFormatFor(toolchain),
                    null);
                // Lets the platform wrap or replace each built program before deployment.
                builtNativeProgram = setup.PlatformBuildLogic.PostProcessBuiltNativeProgram(builtNativeProgram, setup.Il2CppData.ConversionRequest, compileRequest);
                builtNativePrograms[toolchain] = builtNativeProgram;
            }

            // ToArray runs deployment setup now, so the deployable paths are known before the
            // metadata step.
            var builtIL2CPPDeployables = SetupPostProcessingAndDeploymentOfIl2CppPrograms(builtNativePrograms, $"{Il2CppOutput}/build").ToArray();

            // Metadata is deployed only if something was deployed, and it uses the first deployed
            // file as the executable.
            if (builtIL2CPPDeployables.Any())
                // The only reason we are deploying the metadata here is to have access to the byteorder file
                setup.BuildLogic.DeployMetadataFor(new Executable(builtIL2CPPDeployables.First()), setup.ConversionResult, compilationRequestConfiguration);

            return builtIL2CPPDeployables;
        }

        protected virtual ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            using var perfSection = TinyProfiler2.Global.Section("GetIl2CppToolChain");

            // Same call as UserAvailableToolchainFor, plus a user-facing error when the toolchain
            // is missing.
            try
            {
                return platform.UserAvailableToolchainFor(architecture, toolChainPath, sysrootPath);
            }
            catch (ToolchainNotFoundException e)
            {
                // Prints a hint including the architecture name and the exception text. The bare
                // throw then rethrows the original exception with its stack.
                EmitError("Could not set up a toolchain for Architecture " + architecture.DisplayName +
                          ". Make sure you have the right build tools installed for il2cpp builds. Details:\n" +
                          e.Message);
                throw;
            }
        }

        IEnumerable<NPath> SetupCopyDataIl2cpp()
        {
            if (PlayerBuildConfig.ScriptingBackend != ScriptingBackend.Il2Cpp)
                return Array.Empty<NPath>();

            if (PlayerBuildConfig.GenerateIdeProject)
                return Array.Empty<NPath>();

            using var perfSection = TinyProfiler2.Global.Section("SetupCopyDataIl2cpp");
            var allOutputs = new List<NPath>();

            // Copy MetaData
            NPath metaDataOutput = $"{Il2CppOutput}/data/Metadata";
            // The existence check is made while the graph is generated, not when it runs. Metadata
            // files keep their relative paths under il2cpp_data/Metadata.
            if (metaDataOutput.DirectoryExists())
            {
                allOutputs.AddRange(FilesHelper
                    .FilesIfNotEmptyOrDummy(metaDataOutput, true, "*", "dummy.file")
                    .SelectMany(file => SetupPlayerDataFile($"{PlayerIl2CppDataDir}/Metadata/{file.RelativeTo(metaDataOutput)}", file)));
            }

            // Copy Resources
            NPath resourcesOutput = $"{Il2CppOutput}/data/Resources";
            // Resources are copied only when the platform allows it and the folder exists when the
            // graph is generated.
            if (CopyIl2CppResources && resourcesOutput.DirectoryExists())
            {
                allOutputs.AddRange(FilesHelper
                    .FilesIfNotEmptyOrDummy(resourcesOutput, true, "*", "dummy.file")
                    .SelectMany(file => SetupPlayerDataFile($"{PlayerIl2CppDataDir}/Resources/{file.RelativeTo(resourcesOutput)}", file)));
            }

            // Copy libs
            if (Il2CppLibrariesAllowed)
            {
                // SetupCopyIl2CppLibraries is an iterator. Enumerating it here is what registers
                // its copy nodes.
                foreach (var op in SetupCopyIl2CppLibraries($"{Il2CppOutput}/build"))
                {
                    allOutputs.Add(op);
                }
            }

            // Backs up the generated C++ and the stripped assemblies next to the build, in
            // PlayerBackupDir.
            if (PlayerBackupDir != null)
            {
                allOutputs.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/il2cppOutput", $"{Il2CppOutput}/cpp"));
                allOutputs.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/Managed", LinkerOutput));
            }

            return allOutputs;
        }

        protected IEnumerable<NPath> SetupVerifyManagedLibraries(IEnumerable<NPath> assemblies)
        {
            var featuresArtifacts = $"{m_Artifacts}/Features";
            // FeatureExtractor output lands under artifacts/Features. Only the keys of the
            // returned pairs are passed on as graph outputs.
            foreach (var pair in FeatureExtractor.Setup(FeatureChecks, assemblies, featuresArtifacts))
            {
                yield return pair.Key;
            }
        }

        /// <summary>
        /// Extra link.xml files for the platform. LinkRequestFor appends them after the project's
        /// link.xml files.
        /// </summary>
        protected virtual string[] GetPlatformLinkXmls()
        {
            return Array.Empty<string>();
        }

        protected IEnumerable<NPath> SetupAppInfo()
        {
            // The file contains the company name and the product name joined by "\n", with no
            // trailing newline. It is written into artifacts and then copied into the player data
            // folder.
            return SetupPlayerDataFile("app.info", TextFile.Setup($"{m_Artifacts}/Data/app.info", string.Join("\n", PlayerBuildConfig.CompanyName, PlayerBuildConfig.ProductName)));
        }

        protected virtual IEnumerable<NPath> SetupGenerateNativePluginsForAssembliesArgs(IEnumerable<NPath> assemblies)
        {
            var result = new List<NPath>();
            var executableSettings = PlayerBuildConfig.GenerateNativePluginsForAssembliesSettings;
            // Nothing is set up unless a callback is configured, in which case an empty list is
            // returned.
            if (executableSettings.HasCallback)
            {
                var pluginOutputFolder = $"{Artifacts}/AsyncPluginsFromLinker";
                var symbolOutputFolder = $"{Artifacts}/AsyncPluginsFromLinkerSymbols";
                // Registers an RPC action that gets the stripped assemblies and two output
                // folders. Its inputs are the assemblies plus the callback's extra input files.
                Backend.Current.AddRPCAction(new RPCActionArgs<GenerateNativePluginsForAssembliesArgs>
                {
                    DisplayName = executableSettings.DisplayName,
                    Name = "GenerateNativePluginsForAssemblies",
                    Argument = new GenerateNativePluginsForAssembliesArgs
                    {
                        Assemblies = assemblies.Select(a => a.ToString()).ToArray(),
                        PluginOutputFolder = pluginOutputFolder,
                        SymbolOutputFolder = symbolOutputFolder
                    },
                    OutputDirectories = { pluginOutputFolder, symbolOutputFolder },
                    Inputs = {assemblies, executableSettings.AdditionalInputFiles.ToNPaths()}
                });

                // Should be .dll or .so depending on the platform. We currently dont pass the platform information that we are targeting to the plugin.
                var outputFiles = ((NPath)pluginOutputFolder).DirectoryExists() ? ((NPath)pluginOutputFolder).Contents() : Array.Empty<NPath>();
                // If no earlier output exists, one expected file is assumed: lib_burst_generated
                // plus the platform library extension.
                if (outputFiles.Empty())
                {
                    // If no output is defined, we will search for a default name
                    outputFiles = new []{((NPath)pluginOutputFolder).Combine($"lib_burst_generated{GeneratedCodeLibraryExtension}")};
                }

                // Each output file goes into the Burst plugin destination under its own file name.
                foreach (var output in outputFiles)
                    result.AddRange(SetupCopyPlugin(output, $"{BurstPluginDestinationPath}/{output.FileName}"));

                // Over-copy symbols according to the plugin. We make sure to copy the name without hash if available.
                result.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/{outputFiles.FirstOrDefault(new NPath("GeneratedPlugin")).FileNameWithoutExtension}", symbolOutputFolder,
                    path => path.FileName != "no_symbols_were_generated.txt"));
            }

            return result;
        }

        IEnumerable<NPath> SetupUnityLinker()
        {
            using var perfSection = TinyProfiler2.Global.Section("SetupUnityLinker");

            // Unlike Il2CppConfig, a missing LinkerConfig leaves linkerConfig null and the first use
            // below throws.
            m_Context.InputData.TryGet<LinkerConfig>(out var linkerConfig);
            // Paths come from the editor's managed assembly list, before any patching.
            var managedAssemblies = PlayerBuildConfig.ManagedAssemblies.ToNPaths().ToArray();

            // This is used to allow system assemblies to be transformed into intercepted AOT assemblies before being fed into the il2cpp.exe (AOT compiler).
            managedAssemblies = PatchManagedAssembliesBeforeLinking(managedAssemblies);

            // I18N assemblies found in project folders become extra roots, so the linker keeps
            // them.
            var i18nProjectAssemblies = CollectI18NAssembliesInProject(managedAssemblies);

            var environmentData = EnvironmentDataFor(EditorConfig);
            var buildLogic = new BuildLogic(environmentData);
            // Roots are the assemblies whose file name appears in AssembliesToProcess, plus the
            // project I18N assemblies.
            var rootAssemblies = managedAssemblies.Where(p => linkerConfig.AssembliesToProcess.Any(a => a == p.FileName)).Concat(i18nProjectAssemblies).ToArray();

            // We find out all of the directories of the root assemblies, and throw them in a big list. They are all required to be in the inputs for the linker.
            var rootAssemblyDirectories = new HashSet<NPath>(rootAssemblies.Select(a => a.Parent));
            // The root assemblies' folders come first, then the other assemblies' folders, then
            // the extra platform folders, with duplicates removed.
            var inputDirectories = rootAssemblyDirectories
                .Concat(managedAssemblies.Select(a => a.Parent).Where(a => !rootAssemblyDirectories.Contains(a)))
                .Concat(AdditionalUnityLinkerInputDirectories)
                .Distinct();

            // .winmd and .dll files from the extra folders become allowed assemblies but not
            // roots. The roots were chosen above, before this line.
            managedAssemblies = managedAssemblies.Concat(AdditionalUnityLinkerInputDirectories.SelectMany(d => d.Files("*.winmd", false).Concat(d.Files("*.dll", false)))).ToArray();

            // Passes the roots, the allowed set and the search folders, with LinkerOutput as the
            // output folder.
            var linkRequest = LinkRequestFor(linkerConfig, inputDirectories.ToArray(), rootAssemblies, managedAssemblies, LinkerOutput);
            // These files are declared as explicit inputs, so a change to any assembly, link.xml,
            // editor data or modules asset file reruns the linker.
            var otherFilesToLink = managedAssemblies.Concat(linkerConfig.LinkXmlFiles.ToNPaths()).Concat(new[] { linkerConfig.EditorToLinkerData, linkerConfig.ModulesAssetPath }.ToNPaths());
            var allFilesInLinkArguments = buildLogic.SetupLinkWithExplicitInputFiles(linkRequest, otherFilesToLink.ToArray(), linkerConfig.AdditionalArgs);
            // IL2CPP consumes the stripped assemblies directly from LinkerOutput, while other
            // backends copy them into the player's Managed folder.
            var linkerFiles = PlayerBuildConfig.ScriptingBackend == ScriptingBackend.Il2Cpp
                ? allFilesInLinkArguments.Files.ToArray()
                : SetupCopyDataManaged(allFilesInLinkArguments.Files).ToArray();

            // We only take into account the dll outputs for creating the features and not the potential winmd emitted files.
            var allFiles = allFilesInLinkArguments.Files.ToArray();
            // Only .dll outputs are passed to feature checks and to native plugin generation.
            var allManagedAssembliesOutput = allFiles.Where(p => p.HasExtension("dll")).ToArray();
            m_FeaturesCheckedList = SetupVerifyManagedLibraries(allManagedAssembliesOutput).ToList();

            // If feature checks are defined but produced no files, graph generation stops.
            if (FeatureChecks.Features.Count() > 0 && m_FeaturesCheckedList.Count == 0 )
                throw new Exception("Expected to have at least one feature check file but had zero.");

            var allOutputs = new List<NPath>();

            // With the "Disabled" ruleset an analytics.json holding an empty data table is
            // written. It depends on the linker files, so it is produced after them.
            if (linkerConfig.Ruleset == "Disabled")
            {
                var analyticsFile = TextFile.Setup(LinkerOutput.Combine("analytics.json"), "{\"DataTable\":{}}");
                allOutputs.Add(analyticsFile);
                Backend.Current.AddDependency(analyticsFile, linkerFiles, DependencyKind.NonLumpable);
            }

            // Generate native plugins for assemblies requested by the user
           return linkerFiles.Concat(m_FeaturesCheckedList).Concat(allOutputs).Concat(SetupGenerateNativePluginsForAssembliesArgs(allManagedAssembliesOutput));
        }

        protected virtual NPath[] PatchManagedAssembliesBeforeLinking(NPath[] managedAssemblies)
        {
            // Default hook that returns the list unchanged.
            return managedAssemblies;
        }

        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            // A folder plugin has its existing files copied, without .meta files. Anything else is
            // treated as a single file.
            if (pluginPath.DirectoryExists())
                return FilesHelper.SetupCopyOfExistingFilesInDirectory(pluginDest, pluginPath, FilesHelper.SkipMetaFiles);

            return new [] {CopyTool.Instance().Setup(pluginDest, pluginPath)};
        }

        List<NPath> SetupCopyPlugins()
        {
            using var perfSection = TinyProfiler2.Global.Section("SetupCopyPlugins");
            var pluginsData = m_Context.InputData.Get<PluginsData>();
            var outputCopiedPlugins = new List<NPath>();

            foreach (var plugin in pluginsData.Plugins)
            {
                // Plugins with no destination are skipped.
                if (string.IsNullOrEmpty(plugin.DestinationPath))
                {
                    // This can be the case for for example `Native` plugins, which do not need
                    // to be copied into the build folder.
                    continue;
                }

                // Plugin asset paths are resolved through Packages before copying, so
                // package-relative paths work.
                outputCopiedPlugins.AddRange(SetupCopyPlugin(BeeBuildProgramCommon.Packages.Resolve(plugin.AssetPath), $"{PlayerPluginsDir}/{plugin.DestinationPath}", plugin));
            }

            // A null source path disables Burst copies. Files and folders are taken only from the
            // top level of the source folder.
            if (BurstPluginSourcePath != null)
            {
                foreach (var pluginFile in BurstPluginSourcePath.FilesIfExists("*", false))
                    outputCopiedPlugins.AddRange(SetupCopyPlugin(pluginFile, $"{BurstPluginDestinationPath}/{pluginFile.FileName}"));
                foreach (var pluginDirectory in BurstPluginSourcePath.DirectoriesIfExists("*", false))
                    outputCopiedPlugins.AddRange(SetupCopyPlugin(pluginDirectory, $"{BurstPluginDestinationPath}/{pluginDirectory.FileName}"));
            }

            return outputCopiedPlugins;
        }

        /// <summary>
        /// The IL2CPP and linker folders are taken as the parents of the configured executable
        /// paths, and the executables themselves are passed quoted.
        /// </summary>
        protected EnvironmentData EnvironmentDataFor(ConfigurationData editorConfig, string baselibDirectory = null) =>
            new EnvironmentData
            {
                DirectoryHoldingIL2CPP = editorConfig.Il2CppPath.ToNPath().Parent.ToString(),
                DirectoryHoldingUnityLinker = editorConfig.UnityLinkerPath.ToNPath().Parent.ToString(),
                Il2CppDistributionDirectory = editorConfig.Il2CppDir,
                BaselibDirectory = baselibDirectory,
                LinkerInvocationString = editorConfig.UnityLinkerPath.InQuotes(),
                Il2CppInvocationString = editorConfig.Il2CppPath.InQuotes(),
                PlatformDirectory = PlatformBuildTargetDir.ToString()
            };

        /// <summary>
        /// The conversion input lists the .dll, .exe and .winmd files present in LinkerOutput when
        /// the graph is built; if there are none yet, it lists a single LinkerOutput/dummy.dll.
        /// Toolchain and sysroot paths from AdditionalArgs override the config values. Compiler and
        /// linker flags are joined, e.g. "-O2" and "-g" become "-O2 -g". The incremental GC slice
        /// is 3 when enabled and 0 otherwise, and ConfigurationName must name a BuildConfiguration
        /// member or Enum.Parse throws.
        /// </summary>
        virtual protected IL2CPPExeBuildProgramData Il2CppDataFor(
            NPath libraryOutputFile,
            Architecture architecture)
        {
            //note that we only set things here that are completely agnostic to all back-ends. specific back-ends (windows/android) etc can modify the returned
            //structure to their liking afterwards.
            return new IL2CPPExeBuildProgramData
            {
                ConversionRequest = new ConversionRequest
                {
                    Assembly = (LinkerOutput.FilesIfExists("*", false)
                        .Where(path => path.HasExtension("dll", "exe", "winmd")).IfEmpty(() => new[] { LinkerOutput.Combine("dummy.dll") }))
                        .Select(path => path.ToString())
                        .ToArray(),
                    ExtraTypesFile = string.IsNullOrEmpty(Il2CppConfig.ExtraTypes) ? Array.Empty<string>() : new string[] {Il2CppConfig.ExtraTypes},
                    Generatedcppdir = $"{Il2CppOutput}/cpp",
                    Settings = CreateIl2CppConversionSettings(),
                    AdditionalCpp = AdditionalCppFilesForIl2Cpp,
                    EnableAnalytics = true
                },
                SettingsForConversionAndCompilation = new SettingsForConversionAndCompilation
                {
                    WriteBarrierValidation = Il2CppConfig.GcWBarrierValidation,
                    DataFolder = $"{Il2CppOutput}/data",
                    Dotnetprofile = Il2CppConfig.Profile,
                    EnableDebugger = Il2CppConfig.AllowDebugging,
                    GenerateUsymFile = Il2CppConfig.GenerateUsymFile,
                    UsymtoolPath = Il2CppConfig.UsymtoolPath,
                    ProfilerReport = true,
                    PrintCommandLine = true,
                    StaticLibIl2Cpp = UseStaticLibIl2Cpp
                },
                CompilationRequest = new CompilationRequest
                {
                    Outputpath = libraryOutputFile.ToString(),
                    Platform = Il2CppPlatformName,
                    Architecture = architecture.DisplayName,
                    ToolChainPath = PickUserStringArgumentOverOurs(Il2CppConfig.ToolChainPath, ParseArgumentsForOption<CompilationRequest>(Il2CppConfig.AdditionalArgs, "ToolChainPath")),
                    SysrootPath = PickUserStringArgumentOverOurs(Il2CppConfig.SysRootPath, ParseArgumentsForOption<CompilationRequest>(Il2CppConfig.AdditionalArgs, "SysrootPath")),
                    BaselibDirectory = BaseLibDir.ToString(),
                    Settings = new CompilationSettings
                    {
                        TargetBitcode = ParseArgumentsBoolForOption<CompilationSettings>(Il2CppConfig.AdditionalArgs, "TargetBitcode"),
                        IncrementalGCTimeSlice = Il2CppConfig.GcIncremental ? 3 : 0,
                        Configuration = (BuildConfiguration)Enum.Parse(typeof(BuildConfiguration), Il2CppConfig.ConfigurationName),
                        OutputFileExtension = libraryOutputFile.Extension,
                        CompilerFlags = CombineStringArguments(Il2CppConfig.CompilerFlags, ParseArgumentsForOption<CompilationSettings>(Il2CppConfig.AdditionalArgs, "CompilerFlags")),
                        LinkerFlags = CombineStringArguments(Il2CppConfig.LinkerFlags, ParseArgumentsForOption<CompilationSettings>(Il2CppConfig.AdditionalArgs, "LinkerFlags")),
                        RelativeDataPath = Il2CppConfig.RelativeDataPath
                    }
                }
            };
        }

        /// <summary>
        /// Each extra C++ file is resolved through Packages and made absolute.
        /// </summary>
        protected virtual string[] AdditionalCppFilesForIl2Cpp => Il2CppConfig.AdditionalCppFiles.Select(file => BeeBuildProgramCommon.Packages.Resolve(file).MakeAbsolute().ToString()).ToArray();

        // For the current platform implemented by this platform build program
        protected abstract string Il2CppPlatformName { get; }

        /// <summary>
        /// Called from SetupIl2Cpp with that call's environment data.
        /// </summary>
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        /// <summary>
        /// Returns one flag for each enabled service. With no service enabled the list is empty.
        /// </summary>
        List<Unity.Linker.Api.EngineStrippingFlags> GetEngineStrippingFlags()
        {
            var servicesEnabled = PlayerBuildConfig.Services;
            var engineStrippingFlags = new List<Unity.Linker.Api.EngineStrippingFlags>();
            if (servicesEnabled.EnableUnityConnect)
                engineStrippingFlags.Add(Unity.Linker.Api.EngineStrippingFlags.UnityConnect);

            if (servicesEnabled.EnablePerformanceReporting)
                engineStrippingFlags.Add(Unity.Linker.Api.EngineStrippingFlags.PerformanceReporting);

            if (servicesEnabled.EnableAnalytics)
                engineStrippingFlags.Add(Unity.Linker.Api.EngineStrippingFlags.Analytics);

            if (servicesEnabled.EnableCrashReporting)
                engineStrippingFlags.Add(Unity.Linker.Api.EngineStrippingFlags.CrashReporting);

            return engineStrippingFlags;
        }

        Unity.Linker.Api.LinkRequest LinkRequestFor(
            LinkerConfig linkerConfig,
            NPath[] inputDirectories,
            NPath[] assemblies,
            NPath[] allowedAssemblies,
            NPath outputDirectory)
        {
            // Paths are made absolute for the linker. Runtime accepts only "il2cpp", "mono" or
            // "coreclr" and throws otherwise, and Ruleset must name a RuleSet member or Enum.Parse
            // throws. Engine module stripping needs both the config and platform support, and
            // EditorSettingsFlag combines its bits, so a development build that allows debugging
            // gets Development | AllowDebugging.
            var request = new Unity.Linker.Api.LinkRequest
            {
                IncludeLinkXml = linkerConfig.LinkXmlFiles.Concat(GetPlatformLinkXmls()).ToList(),
                IncludeUnityRootAssembly = assemblies.Select(path => path.MakeAbsolute().ToString()).ToArray(),
                AllowedAssembly = allowedAssemblies.Select(path => path.MakeAbsolute().ToString()).ToArray(),
                EditorDataFile = linkerConfig.EditorToLinkerData,
                Dotnetruntime = linkerConfig.Runtime switch
                {
                    "il2cpp" => Unity.Linker.Api.DotnetRuntime.Il2CPP,
                    "mono" => Unity.Linker.Api.DotnetRuntime.Mono,
                    "coreclr" => Unity.Linker.Api.DotnetRuntime.Coreclr,
                    _ => throw new InvalidOperationException($"Unsupported linker runtime `{linkerConfig.Runtime}`."),
                },
                Dotnetprofile = linkerConfig.Profile,
                RuleSet = (Unity.Linker.Api.RuleSet)Enum.Parse(typeof(Unity.Linker.Api.RuleSet), linkerConfig.Ruleset),
                EngineModulesAssetFile = linkerConfig.ModulesAssetPath,
                EnableEngineModuleStripping = linkerConfig.PerformEngineStripping && SupportsEngineStripping,
                EditorSettingsFlag = (PlayerBuildConfig.Development ? Unity.Linker.Api.EditorSettingsFlags.Development : Unity.Linker.Api.EditorSettingsFlags.None)
                    | (linkerConfig.AllowDebugging ? Unity.Linker.Api.EditorSettingsFlags.AllowDebugging : Unity.Linker.Api.EditorSettingsFlags.None),
                EngineStrippingFlag = GetEngineStrippingFlags(),

                UseEditorOptions = true,
                Platform = Il2CppPlatformName,
                Architecture = LinkerArchitecture,
                Out = outputDirectory.ToString(),
                IncludeDirectory = inputDirectories.Select(p => p.MakeAbsolute().ToString()).ToArray(),

                PrintCommandLine = true,
                ProfilerReport = true,
                EnableAnalytics = true
            };

            return request;
        }

        string PickUserStringArgumentOverOurs(string unitySuppliedValue, string userSuppliedValue)
        {
            // A user value that is null, empty or only whitespace falls back to the Unity value.
            // For example, user "" and Unity "tc" give "tc".
            if (!string.IsNullOrWhiteSpace(userSuppliedValue))
                return userSuppliedValue;
            return unitySuppliedValue;
        }

        string CombineStringArguments(params string[] values)
        {
            // For example, ("-a", null, " ", "-b") gives "-a -b". If every value is blank, the
            // result is null rather than an empty string.
            if (values == null || values.Length == 0)
                return null;

            var builder = new StringBuilder();
            foreach (var value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                builder.Append(value);
                builder.Append(' ');
            }

            var combined = builder.ToString();

            if (string.IsNullOrEmpty(combined))
                return null;

            // Removes the single trailing space left by the loop.
            return combined.TrimEnd();
        }

        // If we need to look into more options we can abstract this method
        string ParseArgumentsForOption<T>(string[] additionalArgs, string optionName)
        {
            // Matches the option name followed by "=". The first matching argument wins, and its
            // value has surrounding quotes trimmed, so name="C:/tc" gives C:/tc. With no match the
            // result is null, and additionalArgs must not be null.
            var cliArg = Unity.Options.OptionsFormatter.NameFor<T>(optionName) + "=";
            foreach (var arg in additionalArgs)
                if (arg.StartsWith(cliArg))
                    return arg.Substring(cliArg.Length).Trim('"');

            return null;
        }

        bool ParseArgumentsBoolForOption<T>(string[] additionalArgs, string optionName)
        {
            // A flag counts as set only when an argument equals the option name exactly. If the
            // formatter returns null, only an empty argument would match.
            var cliArg = Unity.Options.OptionsFormatter.NameFor<T>(optionName) ?? "";
            foreach (var arg in additionalArgs)
                if (arg == cliArg)
                    return true;

            return false;
        }

        NPath SetupGenerateInternalCallSummaryFile(NPath icallSummaryPath, NPath strippedDllFolder, NPath sourceOutputDir)
        {
            var icallRegistrationTool = (NPath)$"{EditorConfig.EditorContentsPath}/Tools/InternalCallRegistrationWriter/InternalCallRegistrationWriter.exe";
            // Scripting module assemblies are taken from the stripped folder at graph generation
            // time.
            var scriptingModulesPaths = FilesHelper.FilesIfNotEmptyOrDummy(strippedDllFolder, false, "UnityEngine.*Module.dll", "dummy.file");
            var outputICallsRegistrationCpp = (NPath)$"{sourceOutputDir}/UnityICallRegistration.cpp";

            // Runs the registration writer through the editor's bundled mono. It outputs
            // UnityICallRegistration.cpp and writes the summary file given by icallSummaryPath.
            Backend.Current.AddShellCommandAction(
                new ShellCommandArgs()
                {
                    Name = "ICallRegistrationGenerator",
                    DisplayName = "Generating internal call registration code",
                    Outputs = { outputICallsRegistrationCpp },
                    Inputs = { scriptingModulesPaths, icallRegistrationTool },
                    Command = $"{EditorConfig.EditorContentsPath}/MonoBleedingEdge/bin/mono".InQuotes(),
                    Arguments =
                    {
                      icallRegistrationTool.InQuotes(SlashMode.Native),
                      $"-output={outputICallsRegistrationCpp.InQuotes(SlashMode.Native)}",
                      $"-summary={icallSummaryPath.InQuotes(SlashMode.Native)}",
                        $"-assembly=\"{scriptingModulesPaths.Select(p => p.ToString()).Aggregate((dllArg, next) => dllArg + ";" + next)}\""
                    }
                });

            // Aggregate needs at least one module path, so an empty module list throws while the
            // graph is being built.
            return outputICallsRegistrationCpp;
        }

        protected NPath[] SetupCopyIl2CppContentsForIDEProject(NPath outputDir, params string[] requestedPaths)
        {
            using var perfSection = TinyProfiler2.Global.Section("SetupCopyIl2CppContentsForIDEProject");
            // "build" is copied from the folder holding the IL2CPP executable into
            // IL2CPP/build/deploy. Every other requested name is copied from the same-named
            // subfolder of Il2CppDir.
            return requestedPaths.SelectMany(dir =>
                (dir == "build")
                    ? FilesHelper.SetupCopyOfExistingFilesInDirectory($"{outputDir}/IL2CPP/{dir}/deploy", EditorConfig.Il2CppPath.ToNPath().Parent)
                    : FilesHelper.SetupCopyOfExistingFilesInDirectory($"{outputDir}/IL2CPP/{dir}", EditorConfig.Il2CppDir + '/' + dir)).ToArray();
        }

        public void Dispose()
        {
            // After disposal m_Context is null, so any further member that uses the context
            // throws.
            m_Context.Dispose();
            m_Context = null;
        }

        /// <summary>
        /// A value type, so it is copied on return. Its fields hold references that the copies
        /// share.
        /// </summary>
        protected struct Il2CppSetup
        {
            public BuildLogic BuildLogic;
            public EnvironmentData EnvironmentData;
            public PlatformBuildLogic PlatformBuildLogic;
            public IL2CPPExeBuildProgramData Il2CppData;
            public BuildLogic.ConversionResultNativeProgram ConversionResult;
        }

        /// <summary>
        /// Default conversion settings. Deep profiling and full generic sharing follow
        /// Il2CppConfig, and subclasses may override this to change the checks.
        /// </summary>
        protected virtual ConversionSettings CreateIl2CppConversionSettings() =>
            new ConversionSettings
            {
                EmitNullChecks = true,
                EnableStacktrace = false,
                EnableArrayBoundsCheck = true,
                EnableDivideByZeroCheck = false,
                EnableDeepProfiler = Il2CppConfig.EnableDeepProfilingSupport,
                GenericsOption = Il2CppConfig.EnableFullGenericSharing ? GenericsOptions.EnableFullSharing : GenericsOptions.Disable,
            };
    }
}
