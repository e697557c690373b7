/*
 * Covers the build's refusals and the rules of its helpers. Three tests change one setting of a
 * sample project and expect the build to exit with 1 and print a given message. The others call
 * ModuleAsset, FeatureValidator, FilesHelper and NoOverwriteAction directly, without a player
 * build.
 */
using System;
using System.IO;
using System.Linq;
using Bee.Core;
using Example;
using NiceIO;
using PlayerBuildProgramLibrary;
using Xunit;

namespace Tests
{
    /// <summary>The rules and error paths that the player build rests on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The expected text may appear anywhere in the output. The exit code must be exactly 1.
        /// </summary>
        static void AssertBuildFails(SampleProject project, string expected)
        {
            var (exitCode, output) = project.Build();
            Assert.Equal(1, exitCode);
            Assert.Contains(expected, output);
        }

        [Fact]
        public void StreamingAssetsFromTheCallbackMayNotReplaceAProjectFile()
        {
            using var project = new SampleProject();
            // The callback's first streaming asset is given the path of a file that already exists
            // in the project's StreamingAssets folder.
            project.Player["StreamingAssetsFiles"][0]["RelativePath"] = "config.txt";
            AssertBuildFails(project, "error: Callback provided streaming assets file conflicts with file already present in project. Project file 'StreamingAssets/config.txt'.");
        }

        [Fact]
        public void AotBuildErrors_MissingToolchainTwoArchitecturesAndInvalidModulesAsset()
        {
            using var project = new SampleProject();
            project.UseAotBackend();
            // The toolchain path names neither a file nor a folder. The stub's
            // UserAvailableToolchainFor throws for such a path, and the build reports that as a
            // toolchain error.
            project.Input["Il2CppConfig"]["ToolChainPath"] = project.At("no-toolchain");
            AssertBuildFails(project, "error: Could not set up a toolchain for Architecture x64.");

            // Each step undoes the previous setting before provoking the next error, so only one
            // fault is present per build.
            project.Input["Il2CppConfig"]["ToolChainPath"] = null;
            project.Player["Architecture"] = "x64arm64";
            AssertBuildFails(project, "The default player build program cannot handle multi-architectures il2cpp builds.");

            project.Player["Architecture"] = "x64";
            // The modules asset is replaced by a YAML file without the expected content, so
            // reading it fails and names the file.
            File.WriteAllText(project.At("modules.asset"), "%YAML 1.1\n%TAG !u! tag:example.com,2011:\n--- !u!1 &1\n");
            AssertBuildFails(project, "Invalid modules asset file: modules.asset");
        }

        [Fact]
        public void ModulesAsset_KeepsItsNumericFlags()
        {
            using var project = new SampleProject();
            // The hide flags are changed from 0 to 2 before reading, to prove the number is read
            // from the file and not defaulted.
            File.WriteAllText(project.At("modules.asset"), project.Read("modules.asset").Replace("m_ObjectHideFlags: 0", "m_ObjectHideFlags: 2"));
            var asset = ModuleAsset.ReadFromFile(project.At("modules.asset")).contents;
            Assert.Equal(2, asset.m_ObjectHideFlags);
            // The sample's Physics entry carries 1 in this field.
            Assert.Equal(1, asset.modules.Single(m => m.name == "Physics").controlledByBuiltinPackage);
        }

        [Fact]
        public void UnsupportedLinkerRuntimeIsRefused()
        {
            using var project = new SampleProject();
            project.Linker["Runtime"] = "interpreter";
            AssertBuildFails(project, "Unsupported linker runtime `interpreter`.");
        }

        [Fact]
        public void FeatureValidator_RefusesUnknownFeatures()
        {
            var features = new ExampleFeatureChecks().Features;
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "UnityEngine.Rigidbody" });
            // The second file does not exist, and the constructor accepts it without throwing.
            var validator = new FeatureValidator(features, new NPath[] { file, file + ".missing" });
            Assert.True(validator.IsUsed("UnityEngine.Rigidbody", out var assemblies));
            // The assemblies reported for a feature are the names of the files that list it.
            Assert.Equal(new[] { Path.GetFileName(file) }, assemblies);
            // A known feature that no file lists gives false rather than throwing.
            Assert.False(validator.IsUsed("System.Net.Sockets.Socket"));
            // Asking about a feature outside the validator's list throws.
            Assert.Throws<Exception>(() => validator.IsUsed("System.IO.File"));

            File.WriteAllLines(file, new[] { "System.IO.File" });
            // A file that lists a feature outside the list makes the constructor itself throw,
            // naming that feature.
            Assert.Contains("Found unknown feature System.IO.File", Assert.Throws<Exception>(() => new FeatureValidator(features, new NPath[] { file })).Message);
            File.Delete(file);
        }

        [Fact]
        public void MakeValidFileName_DropsSeparatorsInvalidCharactersAndAccents()
        {
            // The outer spaces are trimmed, the '/' and the NUL are dropped, joining "Café" and
            // "du", and the accents are removed. The inner space is kept.
            Assert.Equal("Cafedu monde.txt", FilesHelper.MakeValidFileName(" Café/du\0 mondé.txt ").ToString());
        }

        [Fact]
        public void FilesHelperActions_KeepExistingFilesLinkAndWriteUtf8Bom()
        {
            var folder = Directory.CreateTempSubdirectory("files-helper-").FullName;
            // A build program context must be open for Backend.Current to exist. The actions are
            // registered and built inside it.
            using (new BuildProgramContext(Array.Empty<string>(), null))
            {
                // kept.txt exists before the build, so the no-overwrite actions find it already
                // present.
                File.WriteAllText($"{folder}/kept.txt", "old");
                Backend.Current.AddAliasDependency("All", new[]
                {
                    NoOverwriteAction.SetupWriteText($"{folder}/kept.txt", "new"),
                    NoOverwriteAction.SetupCopy($"{folder}/copy.txt", $"{folder}/kept.txt"),
                    FilesHelper.SetupSymlink($"{folder}/kept.txt", $"{folder}/link.txt"),
                    FilesHelper.SetupWriteTextWithUTF8BomNoOverwrite($"{folder}/bom.txt", "text"),
                });
                Backend.Current.Build("All");
            }

            // The no-overwrite write left the existing file alone. The copy took the file's
            // current text, "old", not "new".
            Assert.Equal("old", File.ReadAllText($"{folder}/kept.txt"));
            Assert.Equal("old", File.ReadAllText($"{folder}/copy.txt"));
            // The link points at the absolute path it was given.
            Assert.Equal($"{folder}/kept.txt", new FileInfo($"{folder}/link.txt").LinkTarget);
            // The text is written after the three UTF-8 byte order mark bytes.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'t', (byte)'e', (byte)'x', (byte)'t' }, File.ReadAllBytes($"{folder}/bom.txt"));
            Directory.Delete(folder, true);
        }
    }
}
