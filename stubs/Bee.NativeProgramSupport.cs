// Stand-in for the build system's native-program support (Bee.NativeProgramSupport) and tools (Bee.Tools). A native
// program "compiles" to a placeholder file that lists the sources and libraries it was given: no C++ toolchain runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Bee.Core;
using NiceIO;

namespace Bee.Tools
{
    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();
        public static CopyTool Instance() => s_Instance;
        public NPath Setup(NPath destination, NPath source) => Backend.Current.SetupCopyFile(destination, source);
    }

    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable;
            public string Arguments;
        }
    }
}

namespace Bee.NativeProgramSupport
{
    public class Architecture
    {
        public static readonly Architecture x86 = new Architecture("x86");
        public static readonly Architecture x64 = new Architecture("x64");
        public static readonly Architecture Armv7 = new Architecture("armv7");
        public static readonly Architecture Arm64 = new Architecture("arm64");

        protected Architecture(string displayName) => DisplayName = displayName;
        public string DisplayName { get; }
    }

    public class EmscriptenArchitecture : Architecture
    {
        public static readonly EmscriptenArchitecture Wasm = new EmscriptenArchitecture("wasm");
        public static readonly EmscriptenArchitecture AsmJs = new EmscriptenArchitecture("asmjs");

        EmscriptenArchitecture(string displayName) : base(displayName) { }
    }

    public class NativeProgramFormat
    {
        public NativeProgramFormat(string extension) => Extension = extension;
        public string Extension { get; }
    }

    public class ToolChain
    {
        public ToolChain(Architecture architecture) => Architecture = architecture;
        public Architecture Architecture { get; }
        public NativeProgramFormat DynamicLibraryFormat { get; } = new NativeProgramFormat(".so");
        public NativeProgramFormat StaticLibraryFormat { get; } = new NativeProgramFormat(".a");
    }

    public class ToolchainNotFoundException : Exception
    {
        public ToolchainNotFoundException(string message) : base(message) { }
    }

    public class NativeProgramConfiguration
    {
        public ToolChain ToolChain { get; protected set; }
        public virtual string Identifier => ToolChain.Architecture.DisplayName;
    }

    public class StaticLibrary
    {
        public StaticLibrary(NPath path) => Path = path;
        public NPath Path { get; }
    }

    public class Executable
    {
        public Executable(NPath path) => Path = path;
        public NPath Path { get; }
    }

    public class LibraryList : List<(Func<NativeProgramConfiguration, bool> condition, StaticLibrary library)>
    {
        public void Add(Func<NativeProgramConfiguration, bool> condition, StaticLibrary library) => Add((condition, library));
    }

    public class BuiltNativeProgram
    {
        public BuiltNativeProgram(NPath path) => Path = path;
        public NPath Path { get; }
        public IEnumerable<NPath> Paths => new[] { Path };

        public BuiltNativeProgram DeployTo(NPath directory) => new BuiltNativeProgram(Backend.Current.SetupCopyFile(directory.Combine(Path.FileName), Path));
    }

    public class NativeProgram
    {
        public NativeProgram(string name) => Name = name;
        public string Name { get; }
        public NPathList Sources { get; } = new NPathList();
        public NPathList NonLumpableFiles { get; } = new NPathList();
        public LibraryList Libraries { get; } = new LibraryList();

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration configuration, NativeProgramFormat format, object unused)
        {
            var output = ArtifactLocationPolicy.Factory(this, configuration).ArtifactsFolder.Combine(Name + format.Extension);
            var sources = Sources.Concat(NonLumpableFiles).Distinct().ToArray();
            var libraries = Libraries.Where(l => l.condition(configuration)).Select(l => l.library.Path).ToArray();
            Backend.Current.AddCSharpAction($"Link {output}", new[] { output }, sources.Concat(libraries).ToArray(), context =>
                context.Targets[0].WriteAllLines(new[] { $"placeholder {Name} for {configuration.Identifier}" }
                    .Concat(sources.Select(s => "source " + s)).Concat(libraries.Select(l => "library " + l)).ToArray()));
            return new BuiltNativeProgram(output);
        }
    }

    public abstract class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory;
        public abstract NPath ArtifactsFolder { get; }
    }

    /// <summary>root + the first N characters of the program's name + the first M hex characters of a hash of its name and configuration.</summary>
    public class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        readonly NPath m_Root;
        readonly NativeProgram m_Program;
        readonly NativeProgramConfiguration m_Configuration;

        public ShortPathArtifactLocationPolicy(NPath root) => m_Root = root;

        public ShortPathArtifactLocationPolicy(NPath root, NativeProgram program, NativeProgramConfiguration configuration)
        {
            m_Root = root;
            m_Program = program;
            m_Configuration = configuration;
        }

        public int NumberOfCharactersToUseForFilename { get; protected set; } = 10;
        public int NumberOfCharactersToUseForHash { get; protected set; } = 8;

        public override NPath ArtifactsFolder
        {
            get
            {
                if (m_Program == null)
                    return m_Root;
                var name = m_Program.Name.Substring(0, Math.Min(NumberOfCharactersToUseForFilename, m_Program.Name.Length));
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(m_Program.Name + "/" + m_Configuration?.Identifier))).ToLowerInvariant();
                return m_Root.Combine(name + hash.Substring(0, Math.Min(NumberOfCharactersToUseForHash, hash.Length)));
            }
        }
    }
}
