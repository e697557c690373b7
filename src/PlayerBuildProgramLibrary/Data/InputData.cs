/*
 * Holds one player build's settings as public fields with no logic, grouped into classes for the
 * player, IL2CPP, the linker and plugins. StreamingAssetsFile, Services and
 * GenerateNativePluginsForAssembliesSettings are reached through PlayerBuildConfig's fields, and
 * Plugin through PluginsData. No field has an initializer, so any defaults or checks must live in
 * the code that reads these classes.
 */
namespace PlayerBuildProgramLibrary.Data
{
    // What the editor writes for a player build; each class is one member of the build program's input data.

    public enum ScriptingBackend
    {
        /// <summary>
        /// With no explicit values, Mono is 0 and Il2Cpp is 1, so a config that leaves the backend
        /// out gets Mono as the default.
        /// </summary>
        Mono,
        Il2Cpp,
    }

    public class StreamingAssetsFile
    {
        public string File;
        public string RelativePath;
    }

    public class Services
    {
        public bool EnableUnityConnect;
        public bool EnablePerformanceReporting;
        public bool EnableAnalytics;
        public bool EnableCrashReporting;
    }

    public class GenerateNativePluginsForAssembliesSettings
    {
        public bool HasCallback;
        public string DisplayName;
        public string[] AdditionalInputFiles;
    }

    public class PlayerBuildConfig
    {
        /// <summary>
        /// In the example program, "Build/Game.x86_64" puts the data folder at "Build/Game_Data"
        /// and the game library in "Build".
        /// </summary>
        public string DestinationPath;
        public string DataFolder;
        public string StagingArea;
        public string Architecture;
        public string CompanyName;
        public string ProductName;
        public bool NoGUID;
        public bool Development;
        /// <summary>
        /// The example program writes the IDE project only when this is true and ScriptingBackend
        /// is Il2Cpp.
        /// </summary>
        public bool GenerateIdeProject;
        public ScriptingBackend ScriptingBackend;
        /// <summary>
        /// Arrays and nested objects stay null when the JSON leaves them out, because no field has
        /// an initializer.
        /// </summary>
        public string[] ManagedAssemblies;
        public StreamingAssetsFile[] StreamingAssetsFiles;
        public GenerateNativePluginsForAssembliesSettings GenerateNativePluginsForAssembliesSettings;
        public Services Services;
    }

    public class Il2CppConfig
    {
        public string[] AdditionalArgs;
        public string[] AdditionalCppFiles;
        public string ExtraTypes;
        public string Profile;
        public string ConfigurationName;
        public string ToolChainPath;
        public string SysRootPath;
        public string UsymtoolPath;
        public string CompilerFlags;
        public string LinkerFlags;
        public string RelativeDataPath;
        public bool GenerateUsymFile;
        public bool GcWBarrierValidation;
        public bool GcIncremental;
        public bool AllowDebugging;
        public bool EnableDeepProfilingSupport;
        public bool EnableFullGenericSharing;
    }

    public class LinkerConfig
    {
        public string EditorToLinkerData;
        public string ModulesAssetPath;
        public string Ruleset;
        public string Runtime;
        public string Profile;
        public string[] AssembliesToProcess;
        public string[] LinkXmlFiles;
        public string[] AdditionalArgs;
        public bool PerformEngineStripping;
        public bool AllowDebugging;
    }

    public class Plugin
    {
        public string AssetPath;
        public string Architecture;
        public string DestinationPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins;
    }
}
