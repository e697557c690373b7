// Stand-in for the editor's shared build-program code (BeeBuildProgramCommon, BeeBuildProgramCommon.Data): the
// editor's configuration as data, and resolving "Packages/<name>/..." paths to the folders the editor gave.
using System.Collections.Generic;
using System.Linq;
using BeeBuildProgramCommon.Data;
using NiceIO;

namespace BeeBuildProgramCommon.Data
{
    public class PackageInfo
    {
        public string Name;
        public string ResolvedPath;
    }

    public class ConfigurationData
    {
        public string Il2CppPath, UnityLinkerPath, Il2CppDir, DotNetExe, NetCoreRunPath, EditorContentsPath;
        public bool EmitDataForBeeWhy;
        public PackageInfo[] Packages;
    }
}

namespace BeeBuildProgramCommon
{
    public static class Packages
    {
        static Dictionary<string, NPath> s_Folders = new Dictionary<string, NPath>();

        public static void Initialize(IEnumerable<PackageInfo> packages) =>
            s_Folders = (packages ?? Enumerable.Empty<PackageInfo>()).ToDictionary(p => p.Name, p => (NPath)p.ResolvedPath);

        /// <summary>"Packages/&lt;name&gt;/x" gives the package's folder + "/x"; any other path is returned as it is.</summary>
        public static NPath Resolve(string path)
        {
            var parts = path.Replace('\\', '/').Split('/', 3);
            if (parts.Length < 2 || parts[0] != "Packages" || !s_Folders.TryGetValue(parts[1], out var folder))
                return path;
            return parts.Length == 3 ? folder.Combine(parts[2]) : folder;
        }
    }
}
