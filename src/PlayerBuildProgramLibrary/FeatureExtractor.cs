/*
 * Adds one build action per assembly that scans it for references to configured types or methods
 * and writes the names found to a per-assembly result file. Setup takes its settings from a
 * FeatureChecks object, registers the actions on Backend.Current and yields result-file and
 * assembly pairs. When an action runs, Run does the scan. FeatureValidator later reads those
 * result files, skipping any that do not exist, and answers whether each known feature was used
 * and by which files.
 */
using System;
using Bee.Core;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// A name containing "::" is checked as a method reference, any other as a type reference. A
    /// non-empty errorMessage makes finding it fail the action.
    /// </summary>
    public class Feature
    {
        public string referenceName;

        public string errorMessage;

        public Feature(string name)
        {
            referenceName = name;
        }

        public Feature(string name, string error)
        {
            referenceName = name;
            errorMessage = error;
        }
    }

    /// <summary>
    /// By default system assemblies are scanned, only System.Windows.Forms.dll gets the warning
    /// action, and no features are checked.
    /// </summary>
    public class FeatureChecks
    {
        public virtual bool IgnoreSystemAssemblies => false;
        public virtual bool IsWarningAssembly(NPath assembly) => assembly.FileName == "System.Windows.Forms.dll";
        public virtual IEnumerable<Feature> Features { get; } = Array.Empty<Feature>();
    }

    public static class FeatureExtractor
    {
        public static readonly string k_FeaturesCheckedExtension = "-FeaturesChecked.txt";

        /// <summary>
        /// Payload stored with each action and handed to Run. ToArray gives each action its own
        /// array.
        /// </summary>
        public struct Data
        {
            public bool ignoreSystemDlls;
            public Feature[] featuresToCheck;
        }

        /// <summary>
        /// Takes the first target as the output file and the first input as the assembly, whose
        /// folder is also passed to the checker.
        /// </summary>
        private static void Run(CSharpActionContext ctx, Data data)
        {
            var featuresCheckedPath = ctx.Targets[0];
            var assembliesParent = ctx.Inputs[0].Parent;

            using (var referenceChecker = new AssemblyReferenceChecker())
            {
                // References in system assemblies are ignored when data.ignoreSystemDlls is set
                referenceChecker.CollectReferences(new string[] { ctx.Inputs[0].ToString() }, assembliesParent.ToString(), true, data.ignoreSystemDlls);

                var references = new List<string>();
                // Features are tested in list order. The first found feature with an error message
                // prints and throws, so later features go unchecked and the result file is not
                // written.
                foreach (var feature in data.featuresToCheck)
                {
                    var hasReference = feature.referenceName.Contains("::") 
                        ? referenceChecker.HasReferenceToMethod(feature.referenceName, data.ignoreSystemDlls)
                        : referenceChecker.HasReferenceToType(feature.referenceName);
                   
                    if (hasReference)
                    {
                        references.Add(feature.referenceName);

                        if (!string.IsNullOrEmpty(feature.errorMessage))
                        {
                            Console.WriteLine(feature.errorMessage);
                            throw new Exception(feature.errorMessage);
                        }
                    }
                }

                // Written even when nothing was found, so the target always exists after a
                // successful run.
                featuresCheckedPath.WriteAllLines(references.ToArray());
            }
        }

        private static NPath GetFeatureCheckedFilePath(NPath parent, NPath assemblyPath)
        {
            // For example, parent "out" and assembly "lib/Foo.dll" give
            // "out/Foo-FeaturesChecked.txt".
            return parent.Combine(assemblyPath.FileNameWithoutExtension + k_FeaturesCheckedExtension);
        }

        public static IEnumerable<KeyValuePair<NPath, NPath>> Setup(FeatureChecks featureChecks, IEnumerable<NPath> assemblies, NPath parent)
        {
            foreach (var assemblyPath in assemblies)
            {
                var featuresCheckedFile = GetFeatureCheckedFilePath(parent, assemblyPath);

                // This assembly gets an echo action that prints the warning instead of a scan. The
                // pair is still yielded.
                if (featureChecks.IsWarningAssembly(assemblyPath))
                {
                    Backend.Current.AddAction(
                        actionName: "FeatureExtractor",
                        targets: new NPath[] { featuresCheckedFile },
                        inputs: new NPath[] { assemblyPath },
                        executableStringFor: $"echo warning BEP3000: Potential features used check turned off for assembly {assemblyPath}",
                        commandLineArguments: Array.Empty<string>());
                }
                else
                {
                    Backend.Current.AddAction(
                        "FeatureExtract ",
                        new[] { featuresCheckedFile },
                        new[] { assemblyPath },
                        (typeof(FeatureExtractor), nameof(Run)),
                        new Data
                        {
                            ignoreSystemDlls = featureChecks.IgnoreSystemAssemblies,
                            featuresToCheck = featureChecks.Features.ToArray()
                        }
                    );
                }

                // Setup is an iterator, so actions are only added as the caller enumerates. A
                // result that is never enumerated registers nothing.
                yield return new KeyValuePair<NPath, NPath>(featuresCheckedFile, assemblyPath);
            }
        }
    }

    public class FeatureValidator
    {
        /// <summary>
        /// Feature does not override equality, so this set only merges identical objects. Name
        /// lookups scan it.
        /// </summary>
        private HashSet<Feature> m_AllFeatures;
        /// <summary>
        /// Feature name mapped to the result file names, not paths, that listed it.
        /// </summary>
        private Dictionary<string, HashSet<string>> m_UsedFeatures;

        public FeatureValidator(IEnumerable<Feature> allFeatures, IEnumerable<NPath> featureCheckedFiles)
        {
            m_AllFeatures = new HashSet<Feature>(allFeatures);
            m_UsedFeatures = new Dictionary<string, HashSet<string>>();

            foreach (var featureCheckedFile in featureCheckedFiles)
            {
                if (featureCheckedFile.FileExists())
                {
                    var lines = featureCheckedFile.ReadAllLines();
                    foreach (var line in lines)
                    {
                        // Any name in a result file that is missing from allFeatures throws.
                        if (m_AllFeatures.All(f => f.referenceName != line))
                            throw new Exception($"Found unknown feature {line} in file {featureCheckedFile}, please add it.");

                        if (!m_UsedFeatures.TryGetValue(line, out var assemblies))
                            assemblies = new HashSet<string>();
                        //Don't add file paths, it would make tundra reexecute this action for no reason.
                        assemblies.Add(featureCheckedFile.FileName);
                        m_UsedFeatures[line] = assemblies;
                    }
                }
            }
        }

        /// <summary>
        /// An unknown name throws rather than reading as unused.
        /// </summary>
        public bool IsUsed(string featureName)
        {
            if (m_AllFeatures.All(f => f.referenceName != featureName))
                throw new Exception($"Feature {featureName} is not among all specified features, please add it.");

            return m_UsedFeatures.ContainsKey(featureName);
        }

        /// <summary>
        /// On false the collection is null, not empty. On true it is the same set the validator
        /// holds.
        /// </summary>
        public bool IsUsed(string featureName, out IReadOnlyCollection<string> assemblies)
        {
            if (m_AllFeatures.All(f => f.referenceName != featureName))
                throw new Exception($"Feature {featureName} is not among all specified features, please add it.");

            if (m_UsedFeatures.ContainsKey(featureName))
            {
                assemblies = m_UsedFeatures[featureName];
                return true;
            }

            assemblies = null;
            return false;
        }
    }
}
