/*
 * Reads assemblies with Mono.Cecil and records the names of types and methods they reference from
 * other assemblies, so callers can then ask whether a given name is referenced. CollectReferences
 * adds to the same sets on each call, so several calls accumulate. Every assembly it reads stays
 * open in m_Assemblies until Dispose releases it. Method lookups can leave out references that
 * come only from system assemblies.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// Reads which types and methods assemblies reference from other assemblies. Types are named
    /// "Namespace.Type" and methods "Namespace.Type::Method".
    /// </summary>
    public class AssemblyReferenceChecker : IDisposable
    {
        /// <summary>
        /// Every read assembly is added before the system check, so ones skipped by
        /// ignoreSystemDlls are still disposed.
        /// </summary>
        readonly List<AssemblyDefinition> m_Assemblies = new List<AssemblyDefinition>();
        readonly HashSet<string> m_TypeReferences = new HashSet<string>();
        // Value: whether an assembly other than a system one references the method.
        readonly Dictionary<string, bool> m_MethodReferences = new Dictionary<string, bool>();

        /// <summary>
        /// Exact names or the "System." prefix, so "System.Xml" counts as a system assembly and
        /// "SystemX" does not.
        /// </summary>
        static bool IsSystemAssembly(string name) =>
            name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.");

        public void CollectReferences(string[] paths, string assembliesFolder, bool collectMethods, bool ignoreSystemDlls)
        {
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(assembliesFolder);
            foreach (var path in paths)
            {
                var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver });
                m_Assemblies.Add(assembly);
                // Worked out before the skip because, when system assemblies are scanned, each
                // method entry still records whether a non-system assembly referenced it.
                var isSystem = IsSystemAssembly(assembly.Name.Name);
                if (ignoreSystemDlls && isSystem)
                    continue;

                foreach (var module in assembly.Modules)
                {
                    foreach (var type in module.GetTypeReferences())
                        m_TypeReferences.Add(type.FullName);

                    if (!collectMethods)
                        continue;
                    foreach (var member in module.GetMemberReferences())
                    {
                        // Member references also include fields, which are not counted.
                        if (member is not MethodReference method)
                            continue;
                        // GetElementType drops generic arguments, so List<int>::Add and
                        // List<string>::Add share the key
                        // "System.Collections.Generic.List`1::Add". Overloads share one entry,
                        // since only the name is kept.
                        var name = method.DeclaringType.GetElementType().FullName + "::" + method.Name;
                        // An OR over all references, so order does not matter: a call from
                        // System.Linq alone gives false; a later call from Assembly-CSharp makes
                        // it true, and it stays true.
                        m_MethodReferences[name] = m_MethodReferences.GetValueOrDefault(name) || !isSystem;
                    }
                }
            }
        }

        public bool HasReferenceToType(string typeName) => m_TypeReferences.Contains(typeName);

        /// <summary>
        /// A method referenced only by system assemblies is found when ignoreSystemDlls is false
        /// and not when it is true. If CollectReferences already skipped system assemblies, such a
        /// method was never recorded.
        /// </summary>
        public bool HasReferenceToMethod(string methodName, bool ignoreSystemDlls) =>
            m_MethodReferences.TryGetValue(methodName, out var fromOtherThanSystem) && (fromOtherThanSystem || !ignoreSystemDlls);

        public void Dispose()
        {
            foreach (var assembly in m_Assemblies)
                assembly.Dispose();
            // Clearing the list stops a second Dispose from disposing the same assemblies again.
            m_Assemblies.Clear();
        }
    }
}
