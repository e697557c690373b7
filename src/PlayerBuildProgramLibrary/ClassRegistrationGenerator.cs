/*
 * Declares a build action that writes a C++ file to register engine modules and their native
 * classes, and holds the code that action runs. Setup lists three inputs in a fixed order, and Run
 * reads them back by index: 0 is the linker's report, 1 the editor's type list and 2 the modules
 * asset. Run chooses the modules through ModulesToRegister. It keeps only the native types whose
 * module was chosen and writes declarations and calls in ordinal order, so the same inputs always
 * give the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bee.Core;
using Newtonsoft.Json;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// Writes ClassRegistration.cpp, which registers the engine modules the player keeps and the
    /// native classes of those modules.
    /// </summary>
    public static class ClassRegistrationGenerator
    {
        /// <summary>
        /// Handed to the action as its data: the only setting Run needs besides the three input
        /// files.
        /// </summary>
        public struct Data
        {
            public bool performEngineStripping;
        }

        // The editor's list of native types: { "NativeTypes": [ { "Name": "Rigidbody", "Module": "Physics" } ] }.
        class EditorToLinkerData
        {
            /// <summary>
            /// If the JSON has no NativeTypes member, the initializer stays, and Run gets an empty
            /// list rather than null.
            /// </summary>
            public NativeType[] NativeTypes = Array.Empty<NativeType>();
        }

        class NativeType
        {
            public string Name { get; set; }
            public string Module { get; set; }
        }

        // The linker's report: { "modules": [ "Physics" ] }, the modules whose assemblies survived linking.
        class LinkerToEditorData
        {
            public string[] modules = Array.Empty<string>();
        }

        public static NPath Setup(NPath linkerToEditorData, string editorToLinkerData, string modulesAssetPath, NPath outDir, bool performEngineStripping)
        {
            var output = outDir.Combine("ClassRegistration.cpp");
            // Run reads ctx.Inputs by position, so reordering these inputs silently mixes up the
            // files Run reads.
            Backend.Current.AddAction(
                "ClassRegistrationGenerator",
                new[] { output },
                new[] { linkerToEditorData, editorToLinkerData, modulesAssetPath },
                (typeof(ClassRegistrationGenerator), nameof(Run)),
                new Data { performEngineStripping = performEngineStripping });
            return output;
        }

        /// <summary>
        /// With stripping, keeps the reported modules and everything they depend on; without it,
        /// every module of the modules asset.
        /// </summary>
        static SortedSet<string> ModulesToRegister(ModuleAsset modulesAsset, NPath linkerToEditorData, bool performEngineStripping)
        {
            // Without stripping, the linker's report is not read, though it is still listed as an
            // input.
            if (!performEngineStripping)
                return new SortedSet<string>(modulesAsset.contents.modules.Select(m => m.name), StringComparer.Ordinal);

            var kept = new SortedSet<string>(StringComparer.Ordinal);
            // A depth-first walk over dependencies. With the report ["Physics"], where Physics
            // depends on ["Core"] and Core on nothing, it pops Physics, keeps it and pushes Core,
            // then keeps Core, giving {Core, Physics}.
            var pending = new Stack<string>(JsonConvert.DeserializeObject<LinkerToEditorData>(linkerToEditorData.ReadAllText()).modules);
            while (pending.Count > 0)
            {
                var module = pending.Pop();
                // Add returns false for a module already kept, so a module's dependencies are
                // pushed once only and a dependency cycle still ends.
                if (kept.Add(module))
                    foreach (var dependency in modulesAsset.GetModuleDependencies(module) ?? Array.Empty<string>())
                        pending.Push(dependency);
            }
            return kept;
        }

        static void Run(CSharpActionContext ctx, Data data)
        {
            // The input indexes follow the order given in Setup.
            var modules = ModulesToRegister(ModuleAsset.ReadFromFile(ctx.Inputs[2]), ctx.Inputs[0], data.performEngineStripping);
            // Types whose module was not kept are dropped; the ordinal sort by name keeps the
            // output stable between runs.
            var classes = JsonConvert.DeserializeObject<EditorToLinkerData>(ctx.Inputs[1].ReadAllText()).NativeTypes
                .Where(t => modules.Contains(t.Module))
                .OrderBy(t => t.Name, StringComparer.Ordinal)
                .ToArray();

            var code = new StringBuilder();
            code.AppendLine("// Registers the engine modules and native classes that this player keeps.");
            code.AppendLine("template<typename T> void RegisterUnityClass(const char* module);");
            code.AppendLine("void RegisterStaticallyLinkedModule(const char* module);");
            code.AppendLine();
            // Forward declarations let the RegisterUnityClass<T> calls below name each class.
            foreach (var type in classes)
                code.AppendLine($"class {type.Name};");
            code.AppendLine();
            code.AppendLine("void RegisterStaticallyLinkedModulesGranular()");
            code.AppendLine("{");
            // The SortedSet enumerates in ordinal order, so module registrations come out sorted.
            foreach (var module in modules)
                code.AppendLine($"    RegisterStaticallyLinkedModule(\"{module}\");");
            code.AppendLine("}");
            code.AppendLine();
            code.AppendLine("void RegisterAllClasses()");
            code.AppendLine("{");
            foreach (var type in classes)
                code.AppendLine($"    RegisterUnityClass<{type.Name}>(\"{type.Module}\");");
            code.AppendLine("}");
            ctx.Targets[0].WriteAllText(code.ToString());
        }
    }
}
