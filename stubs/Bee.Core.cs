// Stand-in for the build system's core (Bee.Core, Bee.Core.Stevedore): a backend that records the actions a build
// program declares and runs, for an alias, every action it needs, inputs first. It keeps no state between builds, so
// everything the real one does for incremental builds (hashing, pristine folders, graph inputs) is accepted and unused.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Bee.Core.Stevedore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NiceIO;

namespace Bee.Core.Stevedore
{
    public class StevedoreSettings
    {
        public bool EnforceManifest;
    }
}

namespace Bee.Core
{
    public enum DependencyKind
    {
        Default,
        NonLumpable,
    }

    public class CSharpActionContext
    {
        public NPath[] Inputs;
        public NPath[] Targets;
    }

    public class NPathList : List<NPath>
    {
        public void Add(IEnumerable<NPath> paths) => AddRange(paths);
    }

    public class ShellCommandArgs
    {
        public string Name;
        public string DisplayName;
        public string Command;
        public List<string> Arguments { get; } = new List<string>();
        public NPathList Outputs { get; } = new NPathList();
        public NPathList Inputs { get; } = new NPathList();
    }

    public class RPCActionArgs<T>
    {
        public string Name;
        public string DisplayName;
        public T Argument;
        public List<NPath> OutputDirectories { get; } = new List<NPath>();
        public NPathList Inputs { get; } = new NPathList();
    }

    public class Backend
    {
        class BuildAction
        {
            public string Name;
            public NPath[] Targets;
            public NPath[] Inputs;
            public NPath[] OutputDirectories;
            public NPath CopySource;
            public Action Run;
        }

        readonly List<BuildAction> m_Actions = new List<BuildAction>();
        readonly Dictionary<NPath, BuildAction> m_Producers = new Dictionary<NPath, BuildAction>();
        readonly Dictionary<NPath, List<NPath>> m_Dependencies = new Dictionary<NPath, List<NPath>>();
        readonly Dictionary<string, List<NPath>> m_Aliases = new Dictionary<string, List<NPath>>();
        IDictionary<string, Action<object>> m_RPCHandlers;

        public static Backend Current { get; set; }

        public StevedoreSettings StevedoreSettings { get; set; }
        public string DotNetExe { get; set; }
        public bool EmitDataForBeeWhy { get; set; }

        public IEnumerable<NPath> AllOutputFiles => m_Actions.SelectMany(a => a.Targets).Distinct();

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(params string[] extensions) { }
        public void RegisterFileInfluencingGraph(NPath file) { }
        public void RegisterAllOutputFilesInDirectoryToKeepPristine(NPath directory) { }

        // C# actions run in this process by reflection, so the out-of-process runner is not needed.
        public void ConfigureCSharpActions(Bee.Tools.Shell.ExecuteArgs runner) { }

        public void AddAliasDependency(string alias, NPath[] dependencies)
        {
            if (!m_Aliases.TryGetValue(alias, out var list))
                m_Aliases[alias] = list = new List<NPath>();
            list.AddRange(dependencies);
        }

        public void AddDependency(NPath target, NPath[] dependencies, DependencyKind kind = DependencyKind.Default)
        {
            var key = target.MakeAbsolute();
            if (!m_Dependencies.TryGetValue(key, out var list))
                m_Dependencies[key] = list = new List<NPath>();
            list.AddRange(dependencies);
        }

        void Add(string name, IEnumerable<NPath> targets, IEnumerable<NPath> inputs, Action run, IEnumerable<NPath> outputDirectories = null, NPath copySource = null)
        {
            var action = new BuildAction
            {
                Name = name,
                Targets = targets.ToArray(),
                Inputs = inputs.Where(i => i != null).ToArray(),
                OutputDirectories = (outputDirectories ?? Array.Empty<NPath>()).Select(d => d.MakeAbsolute()).ToArray(),
                CopySource = copySource,
                Run = run,
            };
            m_Actions.Add(action);
            foreach (var target in action.Targets)
                m_Producers[target.MakeAbsolute()] = action;
        }

        public NPath SetupCopyFile(NPath destination, NPath source)
        {
            if (m_Producers.TryGetValue(destination.MakeAbsolute(), out var existing) && existing.CopySource == source.MakeAbsolute())
                return destination;
            Add($"CopyFiles {destination}", new[] { destination }, new[] { source },
                () => File.Copy(source.ToString(), destination.ToString(), true), copySource: source.MakeAbsolute());
            return destination;
        }

        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executableStringFor, string[] commandLineArguments, bool allowUnexpectedOutput = false, params string[] allowedOutputSubstrings)
        {
            var command = string.Join(" ", new[] { executableStringFor }.Concat(commandLineArguments));
            Add(actionName, targetFiles, inputs, () => RunShellCommand(actionName, command));
        }

        public void AddAction(string actionName, NPath[] targets, NPath[] inputs, string executableStringFor, string[] commandLineArguments) =>
            AddAction(actionName, targets, inputs, executableStringFor, commandLineArguments, false);

        public void AddAction<T>(string actionName, NPath[] targets, NPath[] inputs, (Type type, string name) method, T data)
        {
            var info = method.type.GetMethod(method.name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                       ?? throw new ArgumentException($"{method.type} has no static method {method.name}");
            Add(actionName, targets, inputs, () => info.Invoke(null, new object[] { new CSharpActionContext { Inputs = inputs, Targets = targets }, data }));
        }

        public void AddCSharpAction(string actionName, NPath[] targets, NPath[] inputs, Action<CSharpActionContext> action) =>
            Add(actionName, targets, inputs, () => action(new CSharpActionContext { Inputs = inputs, Targets = targets }));

        public void AddShellCommandAction(ShellCommandArgs args) =>
            Add(args.Name, args.Outputs, args.Inputs, () => RunShellCommand(args.Name, string.Join(" ", new[] { args.Command }.Concat(args.Arguments))));

        public void AddRPCAction<T>(RPCActionArgs<T> args) =>
            Add(args.Name, Array.Empty<NPath>(), args.Inputs, () =>
            {
                if (m_RPCHandlers == null || !m_RPCHandlers.TryGetValue(args.Name, out var handler))
                    throw new InvalidOperationException($"No handler was registered for the RPC action {args.Name}");
                handler(args.Argument);
            }, args.OutputDirectories);

        internal void SetupText(NPath path, string contents, string actionName) =>
            Add(actionName ?? $"WriteText {path}", new[] { path }, Array.Empty<NPath>(), () => path.WriteAllText(contents));

        static void RunShellCommand(string name, string command)
        {
            var startInfo = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add("exec 2>&1\n" + command);
            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Console.Write(output);
            if (process.ExitCode != 0)
                throw new Exception($"{name} failed with exit code {process.ExitCode}: {output}");
        }

        /// <summary>
        /// The host's part: runs every action that produces what the alias needs, inputs first and each once.
        /// An input that no action produces is used as it is; the first failing action stops the build.
        /// </summary>
        public void Build(string alias, IDictionary<string, Action<object>> rpcHandlers = null)
        {
            m_RPCHandlers = rpcHandlers;
            var done = new HashSet<BuildAction>();
            foreach (var file in m_Aliases.TryGetValue(alias, out var files) ? files : throw new ArgumentException($"Unknown alias {alias}"))
                BuildFile(file, done);
        }

        void BuildFile(NPath file, HashSet<BuildAction> done)
        {
            var path = file.MakeAbsolute();
            if (!m_Producers.TryGetValue(path, out var action))
                action = m_Actions.FirstOrDefault(a => a.OutputDirectories.Any(d => path.IsChildOf(d)));
            if (action == null || !done.Add(action))
                return;

            foreach (var input in action.Inputs.Concat(action.Targets.SelectMany(t => m_Dependencies.GetValueOrDefault(t.MakeAbsolute()) ?? new List<NPath>())))
                BuildFile(input, done);

            foreach (var target in action.Targets)
                Directory.CreateDirectory(target.Parent.ToString());
            try
            {
                action.Run();
            }
            catch (Exception e)
            {
                var cause = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
                throw new Exception($"Build failed in action '{action.Name}': {cause.Message}", cause);
            }
        }
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string contents, string actionName = null)
        {
            Backend.Current.SetupText(path, contents, actionName);
            return path;
        }
    }

    public static class HostPlatform
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
        public static string Pick(string mac, string linux, string windows) => IsWindows ? windows : OperatingSystem.IsMacOS() ? mac : linux;
    }

    /// <summary>Profiling sections are accepted and not timed: nothing reads the timings.</summary>
    public class TinyProfiler2
    {
        public static TinyProfiler2 Global { get; } = new TinyProfiler2();
        public IDisposable Section(string label) => null;
        public T Section<T>(string label, Func<T> func) => func();
    }

    /// <summary>Data passed in or out of the build program: one JSON member per data class, named as the class.</summary>
    public class BuildProgramData
    {
        readonly JObject m_Json;

        public BuildProgramData(JObject json) => m_Json = json;

        public bool TryGet<T>(out T value)
        {
            var token = m_Json[typeof(T).Name];
            value = token == null ? default : token.ToObject<T>();
            return token != null;
        }

        public T Get<T>() => TryGet<T>(out T value) ? value : throw new KeyNotFoundException($"The build program's input data has no {typeof(T).Name}");

        public void Add(object data) => m_Json[data.GetType().Name] = JToken.FromObject(data);

        public override string ToString() => m_Json.ToString(Formatting.Indented);
    }

    /// <summary>args[0]: the output data file, written on Dispose; args[1]: the input data file.</summary>
    public class BuildProgramContext : IDisposable
    {
        readonly string m_OutputDataPath;

        public Backend Backend { get; }
        public BuildProgramData InputData { get; }
        public BuildProgramData OutputData { get; } = new BuildProgramData(new JObject());

        public BuildProgramContext(string[] args, object unused)
        {
            Backend = Backend.Current = new Backend();
            m_OutputDataPath = args.Length > 0 ? args[0] : null;
            InputData = new BuildProgramData(args.Length > 1 ? JObject.Parse(File.ReadAllText(args[1])) : new JObject());
        }

        public void Dispose()
        {
            if (m_OutputDataPath != null)
                ((NPath)m_OutputDataPath).WriteAllText(OutputData.ToString());
        }
    }
}
