// Stand-in for the AOT converter's request API and build logic (Unity.IL2CPP.*). Conversion writes a placeholder .cpp
// per requested assembly and a placeholder global-metadata.dat; the generated-code program compiles to a placeholder
// library (see Bee.NativeProgramSupport.cs). No real conversion or C++ compile happens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using Newtonsoft.Json;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.Options;

namespace Unity.IL2CPP.Api
{
    public enum BuildConfiguration { Debug, Release, Master }

    public enum GenericsOptions { Disable, EnableFullSharing }

    public class ConversionSettings
    {
        public bool EmitNullChecks, EnableStacktrace, EnableArrayBoundsCheck, EnableDivideByZeroCheck, EnableDeepProfiler;
        public GenericsOptions GenericsOption;
    }

    public class ConversionRequest
    {
        public string[] Assembly, ExtraTypesFile, AdditionalCpp;
        public string Generatedcppdir;
        public ConversionSettings Settings;
        public bool EnableAnalytics;
    }

    public class SettingsForConversionAndCompilation
    {
        public bool WriteBarrierValidation, EnableDebugger, GenerateUsymFile, ProfilerReport, PrintCommandLine, StaticLibIl2Cpp;
        public string DataFolder, Dotnetprofile, UsymtoolPath;
    }

    public class CompilationSettings
    {
        public bool TargetBitcode;
        public int IncrementalGCTimeSlice;
        public BuildConfiguration Configuration;
        public string OutputFileExtension, CompilerFlags, LinkerFlags, RelativeDataPath;
    }

    public class CompilationRequest
    {
        public string Outputpath, Platform, Architecture, ToolChainPath, SysrootPath, BaselibDirectory;
        public CompilationSettings Settings;
    }
}

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    public class IL2CPPExeBuildProgramData
    {
        public ConversionRequest ConversionRequest { get; set; }
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation { get; set; }
        public CompilationRequest CompilationRequest { get; set; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
        public string DirectoryHoldingIL2CPP, DirectoryHoldingUnityLinker, Il2CppDistributionDirectory, BaselibDirectory,
            LinkerInvocationString, Il2CppInvocationString, PlatformDirectory;
    }

    public class PlatformBuildLogic
    {
        public virtual void ConfigureGeneratedCodeProgram(NativeProgram program) { }

        public virtual BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram program, ConversionRequest request, CompilationRequestConfiguration configuration) => program;

        public virtual ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            if (toolChainPath != null && !toolChainPath.DirectoryExists() && !toolChainPath.FileExists())
                throw new ToolchainNotFoundException($"The toolchain path '{toolChainPath}' does not exist.");
            return new ToolChain(architecture);
        }
    }

    public class CompilationRequestConfiguration : NativeProgramConfiguration
    {
        readonly CompilationSettings m_Settings;

        public CompilationRequestConfiguration(CompilationSettings settings, ToolChain toolChain, SettingsForConversionAndCompilation conversionSettings, bool staticLibIl2Cpp)
        {
            m_Settings = settings;
            ToolChain = toolChain;
        }

        public override string Identifier => $"{m_Settings.Configuration}_{ToolChain.Architecture.DisplayName}";
    }

    public class LinkResult
    {
        public NPath[] Files;
    }

    public class BuildLogic
    {
        NPath m_Metadata;

        public BuildLogic(EnvironmentData environmentData, params PlatformBuildLogic[] platforms) { }

        public class ConversionResultNativeProgram
        {
            public NativeProgram GeneratedCode;
        }

        /// <summary>Copies every allowed assembly unchanged into Out and reports the engine modules among them.</summary>
        public LinkResult SetupLinkWithExplicitInputFiles(Unity.Linker.Api.LinkRequest request, NPath[] inputFiles, string[] additionalArgs)
        {
            var outDir = (NPath)request.Out;
            // Unlike the real UnityLinker, nothing is stripped here: each output file is a
            // byte-for-byte copy of its allowed input assembly.
            var copies = request.AllowedAssembly.Select(a => (source: (NPath)a, target: outDir.Combine(((NPath)a).FileName))).ToArray();
            var report = outDir.Combine("UnityLinkerToEditorData.json");
            Backend.Current.AddCSharpAction("UnityLinker", copies.Select(c => c.target).Append(report).ToArray(), inputFiles, context =>
            {
                foreach (var (source, target) in copies)
                    File.Copy(source.ToString(), target.ToString(), true);
                var modules = copies.Select(c => Regex.Match(c.target.FileName, @"^UnityEngine\.(\w+)Module\.dll$")).Where(m => m.Success).Select(m => m.Groups[1].Value);
                report.WriteAllText(JsonConvert.SerializeObject(new { modules }));
            });
            return new LinkResult { Files = copies.Select(c => c.target).ToArray() };
        }

        public ConversionResultNativeProgram SetupConversionAndReturnNativePrograms(ConversionRequest request, SettingsForConversionAndCompilation settings, string name, string[] additionalArgs)
        {
            var sources = request.Assembly.Select(a => ((NPath)request.Generatedcppdir).Combine(((NPath)a).FileNameWithoutExtension + ".cpp")).ToArray();
            m_Metadata = ((NPath)settings.DataFolder).Combine("Metadata/global-metadata.dat");
            Backend.Current.AddCSharpAction($"Il2Cpp {name}", sources.Append(m_Metadata).ToArray(), request.Assembly.ToNPaths().ToArray(), context =>
            {
                foreach (var (source, assembly) in sources.Zip(request.Assembly))
                    source.WriteAllText($"// placeholder for the code converted from {assembly}\n");
                m_Metadata.WriteAllLines(request.Assembly.Select(a => "placeholder metadata of " + ((NPath)a).FileName).ToArray());
            });

            var program = new NativeProgram(name);
            program.Sources.Add(sources);
            program.Sources.Add((request.AdditionalCpp ?? Array.Empty<string>()).ToNPaths());
            return new ConversionResultNativeProgram { GeneratedCode = program };
        }

        public void DeployMetadataFor(Executable executable, ConversionResultNativeProgram conversion, CompilationRequestConfiguration configuration) =>
            Backend.Current.SetupCopyFile(executable.Path.Parent.Combine("Data/Metadata/global-metadata.dat"), m_Metadata);

        /// <summary>The request's set values as options: "--name" for a true flag, "--name=value" otherwise.</summary>
        public IEnumerable<string> IL2CPPCompileCppCommandLineFor(CompilationRequest request, SettingsForConversionAndCompilation settings) =>
            OptionsOf(request).Concat(OptionsOf(request.Settings));

        static IEnumerable<string> OptionsOf<T>(T options) =>
            typeof(T).GetFields()
                .Select(f => (name: OptionsFormatter.NameFor<T>(f.Name), value: f.GetValue(options)))
                .Where(o => o.value is string { Length: > 0 } or true || o.value is int and not 0 || o.value is Enum)
                .Select(o => o.value switch { true => o.name, string s => $"{o.name}=\"{s}\"", _ => $"{o.name}={o.value}" });
    }
}
