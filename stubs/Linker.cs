// Stand-in for the linker's request API (Unity.Linker.Api) and its option naming (Unity.Options): plain data, and
// the rule that turns a member name into a command-line option.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Unity.Linker.Api
{
    public enum DotnetRuntime { Il2CPP, Mono, Coreclr }

    public enum RuleSet { Disabled, Minimal, Conservative, Aggressive }

    [Flags]
    public enum EditorSettingsFlags { None = 0, Development = 1, AllowDebugging = 2 }

    public enum EngineStrippingFlags { UnityConnect, PerformanceReporting, Analytics, CrashReporting }

    public class LinkRequest
    {
        public List<string> IncludeLinkXml;
        public string[] IncludeUnityRootAssembly, AllowedAssembly, IncludeDirectory;
        public string EditorDataFile, Dotnetprofile, EngineModulesAssetFile, Platform, Architecture, Out;
        public DotnetRuntime Dotnetruntime;
        public RuleSet RuleSet;
        public EditorSettingsFlags EditorSettingsFlag;
        public List<EngineStrippingFlags> EngineStrippingFlag;
        public bool EnableEngineModuleStripping, UseEditorOptions, PrintCommandLine, ProfilerReport, EnableAnalytics;
    }
}

namespace Unity.Options
{
    public static class OptionsFormatter
    {
        /// <summary>"--" and the member's words in lower case joined by '-' (CustomIl2CppRoot: --custom-il2-cpp-root); null when T has no such member.</summary>
        public static string NameFor<T>(string memberName)
        {
            if (typeof(T).GetMember(memberName).Length == 0)
                return null;
            var words = Regex.Split(memberName, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])");
            return "--" + string.Join("-", words.Select(w => w.ToLowerInvariant()));
        }
    }
}
