using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using NiceIO;

namespace PlayerBuildProgramLibrary
{

public static class FilesHelper
{
    static CopyTool s_CopyTool => CopyTool.Instance();

    /// <summary>
    /// Separators are added explicitly because GetInvalidFileNameChars does not include '/' on
    /// non-Windows hosts, and a stripped name must never introduce a subdirectory.
    /// </summary>
    static FilesHelper()
    {
        var invalidChars = new List<char>();
        invalidChars.AddRange(Path.GetInvalidFileNameChars());
        invalidChars.Add(Path.DirectorySeparatorChar);
        invalidChars.Add(Path.AltDirectorySeparatorChar);
        InvalidFilenameChars = invalidChars.ToArray();
    }

    private static readonly char[] InvalidFilenameChars;

    /// <summary>
    /// When nothing matches, returns a single path that does not exist rather than an empty array,
    /// so callers that declared the directory as a copy source still get one output.
    /// </summary>
    public static NPath[] FilesIfNotEmptyOrDummy(this NPath directory, bool recurse=false, string filter = "*", string dummyFileName = "dummy.file")
    {
        var files = directory.FilesIfExists(filter, recurse);
        if (files.Empty())
            return new []{(NPath)$"{directory}/{dummyFileName}"}; // idea of adding a dummy in case we did not match any files. we could otherwise break the buildgraph, since we tell it, this directory should be copied.
        return files;
    }

    public static bool SkipMetaFiles(NPath path)
    {
        return path.Extension != "meta";
    }

    public static NPath SetupCopyFile(NPath destinationFile, NPath sourceFile)
    {
        return s_CopyTool.Setup(destinationFile, sourceFile);
    }

    public static NPath SetupCopyFileTo(NPath destinationDirectory, NPath sourceFile)
    {
        return s_CopyTool.Setup($"{destinationDirectory}/{sourceFile.FileName}", sourceFile);
    }

    /// <summary>
    /// A missing source directory yields no copies; an existing but empty one yields the dummy path
    /// instead.
    /// </summary>
    public static IEnumerable<NPath> SetupCopyOfGeneratedFilesInDirectory(NPath destinationDirectory, NPath sourceDirectory, Func<NPath, bool> shouldCopy = null)
    {
        if (!sourceDirectory.DirectoryExists())
            return Array.Empty<NPath>();
        return SetupCopyOf(destinationDirectory, sourceDirectory, shouldCopy, sourceDirectory.FilesIfNotEmptyOrDummy(true, "*", "dummy.file"));
    }

    /// <summary>
    /// Unlike the generated variant, an empty directory yields no copies, because Files(true) is
    /// taken as is.
    /// </summary>
    public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(NPath destinationDirectory, NPath sourceDirectory, Func<NPath, bool> shouldCopy = null)
    {
        if (!sourceDirectory.DirectoryExists())
            return Array.Empty<NPath>();
        return SetupCopyOf(destinationDirectory, sourceDirectory, shouldCopy, sourceDirectory.Files(true));
    }

    /// <summary>
    /// Each copy keeps the file's path relative to sourceDirectory, so subdirectories are recreated
    /// under destinationDirectory.
    /// </summary>
    private static IEnumerable<NPath> SetupCopyOf(NPath destinationDirectory, NPath sourceDirectory, Func<NPath, bool> shouldCopy, NPath[] files)
    {
        return files
            .Where(sourceFile => shouldCopy == null || shouldCopy(sourceFile))
            .Select(sourceFile =>
            {
                var relativePath = sourceFile.RelativeTo(sourceDirectory);
                return s_CopyTool.Setup($"{destinationDirectory}/{relativePath}", sourceFile);
            });
    }

    public static NPath SetupSymlink(NPath pathToPointTo, NPath symLinkToCreate)
    {
        if (HostPlatform.IsWindows)
            throw new NotImplementedException("SetupSymlink is not supported on Windows.");

        // -f replaces an existing link at the target path, so a rebuild does not fail on a link
        // left by a previous run.
        Backend.Current.AddShellCommandAction(new ShellCommandArgs
        {
            Name = "Symlink",
            DisplayName = $"Creating Symlink {symLinkToCreate.FileName}",
            Outputs = {symLinkToCreate},
            Command = "ln",
            Arguments = { "-sfF", pathToPointTo.InQuotes(SlashMode.Native), symLinkToCreate.InQuotes(SlashMode.Native) }
        });

        return symLinkToCreate;
    }

    // Will normalize and laze-strip any invalid chars or combination of utf-16 characters.
    // Warning; by stripping invalid chars we can end up with the same filename for different files. This is a risk we take by not allowing invalid file names in our BuildProgram.
    public static NPath MakeValidFileName(this string unsafeFileName)
    {
        // FormD splits accented letters into base letter plus combining mark; a text element keeps
        // the two together, so the marks are dropped from it below and the letter is kept.
        var normalizedFilename = unsafeFileName.Trim().Normalize(NormalizationForm.FormD);
        var validFileName = new StringBuilder();
        var charEnumerator = StringInfo.GetTextElementEnumerator(normalizedFilename);

        while (charEnumerator.MoveNext())
        {
            string grapheme = charEnumerator.GetTextElement();

            // Only single-char graphemes are tested, since every invalid char is one UTF-16 unit;
            // surrogate pairs pass through.
            if (grapheme.Length == 1 && InvalidFilenameChars.Contains(grapheme[0]))
                continue;

            var category = CharUnicodeInfo.GetUnicodeCategory(grapheme, 0);

            if (category == UnicodeCategory.NonSpacingMark)
                continue;

            validFileName.Append(string.Concat(grapheme.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)));
        }

        // Recompose to FormC; an input made only of invalid chars or whitespace yields an empty
        // path.
        return validFileName.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// U+FEFF prepended here becomes the UTF-8 BOM bytes when the text is written as UTF-8.
    /// </summary>
    public static NPath SetupWriteTextWithUTF8Bom(NPath path, string contents) => TextFile.Setup(path, "\uFEFF" + contents);
    public static NPath SetupWriteTextWithUTF8BomNoOverwrite(NPath path, string contents) => NoOverwriteAction.SetupWriteText(path, "\uFEFF" + contents);

    public static string ChangeWorkingDirCommand => HostPlatform.Pick("cd", "cd", "cd /d");
    public static string CopyCommand => HostPlatform.Pick("cp", "cp", "copy");
}

}
