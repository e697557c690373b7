// Stand-in for the NiceIO path library: the members the library calls, over System.IO on the real disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Native,
        Forward,
    }

    /// <summary>A path kept normalised: '/' separators, no "." or empty segments, ".." folded where it can be.</summary>
    public class NPath : IEquatable<NPath>
    {
        readonly string m_Path;

        public NPath(string path)
        {
            var absolute = path.StartsWith("/") || path.StartsWith("\\");
            var segments = new List<string>();
            foreach (var segment in path.Replace('\\', '/').Split('/'))
            {
                if (segment == "" || segment == ".")
                    continue;
                if (segment == ".." && segments.Count > 0 && segments[^1] != "..")
                    segments.RemoveAt(segments.Count - 1);
                else
                    segments.Add(segment);
            }
            var joined = string.Join("/", segments);
            m_Path = absolute ? "/" + joined : joined == "" ? "." : joined;
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => m_Path;
        public bool Equals(NPath other) => other is not null && other.m_Path == m_Path;
        public override bool Equals(object obj) => Equals(obj as NPath);
        public override int GetHashCode() => m_Path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NPath a, NPath b) => !(a == b);

        public NPath Parent
        {
            get
            {
                var slash = m_Path.LastIndexOf('/');
                return slash < 0 ? "." : slash == 0 ? "/" : m_Path.Substring(0, slash);
            }
        }

        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName).TrimStart('.');

        public bool FileExists() => File.Exists(m_Path);
        public bool DirectoryExists() => Directory.Exists(m_Path);

        static SearchOption Option(bool recurse) => recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        public NPath[] Files(string filter, bool recurse = false) =>
            Directory.GetFiles(m_Path, filter, Option(recurse)).OrderBy(f => f, StringComparer.Ordinal).Select(f => new NPath(f)).ToArray();

        public NPath[] Files(bool recurse = false) => Files("*", recurse);
        public NPath[] Files(string[] extensions, bool recurse = false) => Files(recurse).Where(f => f.HasExtension(extensions)).ToArray();
        public NPath[] FilesIfExists(string filter = "*", bool recurse = false) => DirectoryExists() ? Files(filter, recurse) : Array.Empty<NPath>();

        public NPath[] DirectoriesIfExists(string filter = "*", bool recurse = false) =>
            DirectoryExists()
                ? Directory.GetDirectories(m_Path, filter, Option(recurse)).OrderBy(d => d, StringComparer.Ordinal).Select(d => new NPath(d)).ToArray()
                : Array.Empty<NPath>();

        public NPath[] Contents() =>
            Directory.GetFileSystemEntries(m_Path).OrderBy(e => e, StringComparer.Ordinal).Select(e => new NPath(e)).ToArray();

        /// <summary>
        /// A rooted argument is simply appended here, so "/a" combined with "/b" gives "/a/b".
        /// NiceIO instead throws an ArgumentException when asked to combine a non-relative path.
        /// </summary>
        public NPath Combine(string append) => new NPath(m_Path + "/" + append);
        public NPath MakeAbsolute() => new NPath(Path.GetFullPath(m_Path));
        public NPath RelativeTo(NPath path) => new NPath(Path.GetRelativePath(path.MakeAbsolute().m_Path, MakeAbsolute().m_Path));

        public bool IsChildOf(NPath potentialParent)
        {
            var parent = potentialParent.MakeAbsolute().m_Path;
            return MakeAbsolute().m_Path.StartsWith(parent == "/" ? parent : parent + "/", StringComparison.Ordinal);
        }

        public bool IsSameAsOrChildOf(NPath potentialParent) => MakeAbsolute() == potentialParent.MakeAbsolute() || IsChildOf(potentialParent);

        public bool HasExtension(params string[] extensions) =>
            extensions.Any(e => string.Equals(e.TrimStart('.'), Extension, StringComparison.OrdinalIgnoreCase));

        public string InQuotes(SlashMode slashMode) => (slashMode == SlashMode.Native ? m_Path.Replace('/', Path.DirectorySeparatorChar) : m_Path).InQuotes();

        public string ReadAllText() => File.ReadAllText(m_Path);
        public string[] ReadAllLines() => File.ReadAllLines(m_Path);

        public void WriteAllText(string contents)
        {
            Directory.CreateDirectory(Parent.m_Path);
            File.WriteAllText(m_Path, contents);
        }

        public void WriteAllLines(string[] lines)
        {
            Directory.CreateDirectory(Parent.m_Path);
            File.WriteAllLines(m_Path, lines);
        }
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path;
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => (NPath)p);
        public static string InQuotes(this string value) => "\"" + value + "\"";
        public static bool Empty<T>(this IEnumerable<T> values) => !values.Any();
        public static IEnumerable<T> IfEmpty<T>(this IEnumerable<T> values, Func<IEnumerable<T>> replacement) => values.Any() ? values : replacement();
    }
}
