/*
 * Each test builds a sample project that is disposed when the test ends, changes one setting
 * through its Player, Linker or Input JSON before building, and then checks the files under Build,
 * the artifacts folder and Library/output.json. BuildSucceeds returns the build output so a test
 * can search its text. Build returns the exit code and the output so a test can expect failure.
 * The AOT tests call UseAotBackend before building. The stub converter and compiler write
 * placeholder text, so those tests look for source and assembly names inside the built library and
 * metadata rather than for real code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>One test for each part of the player build, through the example's platform program on a copy of its sample.</summary>
    public class PlayerBuildTests
    {
        /// <summary>
        /// The player's data folder, relative to the project root, which is the form PlayerFiles
        /// and Read use.
        /// </summary>
        const string Data = "Build/Game_Data";

        [Fact]
        public void PlayerData_CopiesDataFolderStreamingAssetsAndSubsystems()
        {
            using var project = new SampleProject();
            // A stray assembly is planted in the source Data/Managed folder. The last assertion
            // proves that the player's Managed folder is filled by the build and not by copying
            // that folder.
            Directory.CreateDirectory(project.At("Data/Managed"));
            File.WriteAllText(project.At("Data/Managed/Stale.dll"), "not copied");
            project.BuildSucceeds();

            var files = project.PlayerFiles();
            Assert.Contains($"{Data}/globalgamemanagers", files);
            Assert.Contains($"{Data}/Resources/unity_default_resources", files);
            Assert.Contains($"{Data}/StreamingAssets/config.txt", files);
            Assert.Contains($"{Data}/StreamingAssets/Levels/level1.txt", files);
            // This file is not in the project's StreamingAssets folder. It is compared in full,
            // including the trailing newline, so the callback's text must reach the player
            // unchanged.
            Assert.Equal("written by a build callback\n", project.Read($"{Data}/StreamingAssets/extra.txt"));
            Assert.Contains($"{Data}/UnitySubsystems/ExampleXR/manifest.json", files);
            // .meta files next to streaming assets are skipped while copying.
            Assert.DoesNotContain($"{Data}/StreamingAssets/config.txt.meta", files);
            Assert.DoesNotContain(files, f => f.Contains("Stale.dll"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BootConfig_GetsAFreshBuildGuidUnlessNoGUID(bool noGuid)
        {
            using var project = new SampleProject();
            project.Player["NoGUID"] = noGuid;
            project.BuildSucceeds();

            var source = project.Read("Data/boot.config");
            var built = project.Read($"{Data}/boot.config");
            // output.json names the boot.config the player was built from, so the test can see
            // which of the two was used.
            var reported = (string)JObject.Parse(project.Read("Library/output.json"))["BuiltFilesOutput"]["BootConfigArtifact"];
            if (noGuid)
            {
                // With NoGUID the project's file is copied byte for byte, and the report points at
                // the project file itself.
                Assert.Equal(source, built);
                Assert.Equal("Data/boot.config", reported);
            }
            else
            {
                // The pattern is anchored and the source text is escaped, so the only change
                // allowed is one "build-guid=" line of 32 lowercase hex digits and a newline after
                // the original text. The report then names the rewritten copy in the artifacts
                // folder.
                Assert.Matches(new Regex("^" + Regex.Escape(source) + "build-guid=[0-9a-f]{32}\n$"), built);
                Assert.Equal($"{SampleProject.Artifacts}/boot.config", reported);
            }
        }

        [Fact]
        public void Plugins_AreCopiedFromPackagesFoldersAndTheBurstFolder()
        {
            using var project = new SampleProject();
            project.BuildSucceeds();

            var files = project.PlayerFiles();
            // Comparing contents shows the plugin came from the package's folder in the package
            // cache.
            Assert.Equal(project.Read("PackageCache/com.example.native/Plugins/libnative.so"), project.Read($"{Data}/Plugins/libnative.so"));
            // Subfolders under Plugins keep their layout, and their .meta files are dropped.
            Assert.Contains($"{Data}/Plugins/Tools/tool.txt", files);
            Assert.DoesNotContain($"{Data}/Plugins/Tools/tool.txt.meta", files);
            Assert.Contains($"{Data}/Plugins/burst_aot_settings.json", files);
            // The static library is not deployed in this non-AOT build. The AOT test below expects
            // it to be linked into the game library instead.
            Assert.DoesNotContain(files, f => f.Contains("libstatic"));
        }

        [Fact]
        public void Linking_GivesMonoPlayersTheLinkedAssembliesAndDisabledStrippingAnalytics()
        {
            using var project = new SampleProject();
            project.Linker["Ruleset"] = "Disabled";
            project.BuildSucceeds();

            // With the rule set Disabled, the stub linker copies each allowed assembly unchanged,
            // so the deployed assembly must match the compiled one byte for byte.
            Assert.Equal(File.ReadAllBytes(project.At("Library/ScriptAssemblies/Assembly-CSharp.dll")), File.ReadAllBytes(project.At($"{Data}/Managed/Assembly-CSharp.dll")));
            Assert.True(project.Exists($"{Data}/Managed/UnityEngine.PhysicsModule.dll"));
            // Even with stripping off, an analytics file is written next to the stripped
            // assemblies, holding an empty DataTable.
            Assert.Equal("{\"DataTable\":{}}", project.Read($"{SampleProject.Artifacts}/ManagedStripped/analytics.json"));
        }

        [Fact]
        public void FeatureChecks_RecordReferencedFeaturesStopOnBannedOnesAndSkipWarningAssemblies()
        {
            using var project = new SampleProject();
            // Assembly-CSharp is copied under the name System.Windows.Forms.dll. Only the
            // assembly's name matters here: the build warns with BEP3000 and writes no
            // FeaturesChecked file for it.
            File.Copy(project.At("Library/ScriptAssemblies/Assembly-CSharp.dll"), project.At("System.Windows.Forms.dll"));
            ((JArray)project.Player["ManagedAssemblies"]).Add("System.Windows.Forms.dll");
            var output = project.BuildSucceeds();

            Assert.Contains("uses Rigidbody: True", output);
            // Each checked assembly gets a file that lists the features it references, one per
            // line. A module that references none still gets an empty file.
            Assert.Equal("UnityEngine.Rigidbody\n", project.Read($"{SampleProject.Artifacts}/Features/Assembly-CSharp-FeaturesChecked.txt"));
            Assert.Equal("", project.Read($"{SampleProject.Artifacts}/Features/UnityEngine.PhysicsModule-FeaturesChecked.txt"));
            Assert.Contains("warning BEP3000: Potential features used check turned off for assembly", output);
            Assert.False(project.Exists($"{SampleProject.Artifacts}/Features/System.Windows.Forms-FeaturesChecked.txt"));

            // System.Net.Http references System.Net.Sockets.Socket, which the example bans.
            ((JArray)project.Player["ManagedAssemblies"]).Add(typeof(HttpClient).Assembly.Location);
            // The project is built again with the earlier addition still present. Only the new
            // assembly's reference to a banned feature makes this run exit with 1.
            var (exitCode, failure) = project.Build();
            Assert.Equal(1, exitCode);
            Assert.Contains("Sockets are not supported on this platform.", failure);
        }

        [Fact]
        public void NativePluginsCallback_CopiesItsPluginAndBacksUpItsSymbols()
        {
            using var project = new SampleProject();
            project.BuildSucceeds();

            // The callback's plugin names the stripped Assembly-CSharp, so the callback runs after
            // linking and receives the linker's output.
            Assert.Contains("Library/Bee/artifacts/ExamplePlayerBuildProgram/ManagedStripped/Assembly-CSharp.dll", project.Read($"{Data}/Plugins/lib_burst_generated.so"));
            // Debug symbols are kept outside the shipped data, in a folder named after the plugin
            // under the backup folder.
            Assert.True(project.Exists("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/lib_burst_generated/lib_burst_generated.so.debug"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AotBuild_ConvertsCompilesAndDeploysTheGameLibrary(bool performEngineStripping)
        {
            using var project = new SampleProject();
            project.UseAotBackend();
            project.Linker["PerformEngineStripping"] = performEngineStripping;
            project.BuildSucceeds();

            var files = project.PlayerFiles();
            var library = project.Read("Build/GameAssembly.so");
            // The stub compiler leaves the names of its inputs in the library: the converted
            // assembly, both registration files, and the static plugin linked in.
            Assert.Contains("il2cppOutput/cpp/Assembly-CSharp.cpp", library);
            Assert.Contains("il2cppOutput/ClassRegistration.cpp", library);
            Assert.Contains("il2cppOutput/UnityICallRegistration.cpp", library);
            Assert.Contains("library Assets/Plugins/libstatic.a", library);
            Assert.Single(Directory.GetDirectories(project.At(SampleProject.Artifacts)), d => Regex.IsMatch(Path.GetFileName(d), "^[0-9a-f]{12}$"));
            // The stub converter writes one "placeholder metadata of" line per converted assembly,
            // so this line proves Assembly-CSharp was converted.
            Assert.Contains("placeholder metadata of Assembly-CSharp.dll", project.Read($"{Data}/il2cpp_data/Metadata/global-metadata.dat"));
            // The converted sources and the managed assemblies go only to the backup folder. The
            // AOT player ships no Managed folder.
            Assert.Contains("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/il2cppOutput/Assembly-CSharp.cpp", files);
            Assert.Contains("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/Managed/UnityEngine.PhysicsModule.dll", files);
            Assert.DoesNotContain(files, f => f.Contains("/Managed/") && !f.Contains("BackUpThisFolder"));

            var registration = project.Read($"{SampleProject.Artifacts}/il2cppOutput/ClassRegistration.cpp");
            // Core, Math and Physics are registered in both runs, along with Rigidbody under
            // Physics.
            foreach (var module in new[] { "Core", "Math", "Physics" })
                Assert.Contains($"RegisterStaticallyLinkedModule(\"{module}\");", registration);
            Assert.Contains("RegisterUnityClass<Rigidbody>(\"Physics\");", registration);
            // Audio and AudioSource appear only when engine stripping is off, so stripping removes
            // that module while Physics stays.
            Assert.Equal(!performEngineStripping, registration.Contains("RegisterStaticallyLinkedModule(\"Audio\");"));
            Assert.Equal(!performEngineStripping, registration.Contains("AudioSource"));
        }

        [Fact]
        public void IdeProject_GetsTheConverterCommandLineAndContents()
        {
            using var project = new SampleProject();
            project.UseAotBackend();
            project.Player["GenerateIdeProject"] = true;
            project.BuildSucceeds();

            var arguments = File.ReadAllBytes(project.At("Build/Il2CppOutputProject/Il2CppArguments.txt"));
            // The arguments file must start with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, arguments[..3]);
            var text = project.Read("Build/Il2CppOutputProject/Il2CppArguments.txt");
            // String values are quoted and integers are not, following OptionsOf in the stub. The
            // option name comes from NameFor: IncrementalGCTimeSlice splits into Incremental, GC,
            // Time and Slice, which gives --incremental-gc-time-slice.
            Assert.Contains("--architecture=\"x64\"", text);
            Assert.Contains("--incremental-gc-time-slice=3", text);
            Assert.Contains("--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"", text);
            // The IL2CPP sources and its deploy folder are copied into the IDE project.
            Assert.True(project.Exists("Build/Il2CppOutputProject/IL2CPP/libil2cpp/il2cpp-config.h"));
            Assert.True(project.Exists("Build/Il2CppOutputProject/IL2CPP/build/deploy/il2cpp"));
            // Generating the IDE project replaces compiling, so no game library is built.
            Assert.False(project.Exists("Build/GameAssembly.so"));
        }

        [Fact]
        public void AppInfoAndOutputData_ListTheFilesBesideTheDestination()
        {
            using var project = new SampleProject();
            project.BuildSucceeds();

            // Company and product names are written on two lines, with no trailing newline.
            Assert.Equal("Example Company\nExample Game", project.Read($"{Data}/app.info"));
            var reported = JObject.Parse(project.Read("Library/output.json"))["BuiltFilesOutput"]["Files"].ToObject<string[]>();
            // Both lists are compared in sorted order. Order in the report does not matter, but no
            // file may be missing or extra.
            Assert.Equal(project.PlayerFiles(), reported.OrderBy(f => f).ToArray());
        }
    }
}
