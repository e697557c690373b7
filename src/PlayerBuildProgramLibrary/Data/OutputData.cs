namespace PlayerBuildProgramLibrary.Data
{
    // What the build program hands back: the files it built, and the argument of the native-plugins callback.

    public class BuiltFilesOutput
    {
        public string[] Files;
        public string BootConfigArtifact;
    }

    public class GenerateNativePluginsForAssembliesArgs
    {
        public string[] Assemblies;
        public string PluginOutputFolder;
        public string SymbolOutputFolder;
    }
}
