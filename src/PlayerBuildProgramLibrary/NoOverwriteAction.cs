/*
 * Sets up build actions that write text or copy a file only when the target does not exist yet. If
 * the target is already on disk, a placeholder action naming that target as its output is
 * registered instead, so the build graph still knows the file and the existing contents are kept.
 */
using NiceIO;
using Bee.Core;


namespace PlayerBuildProgramLibrary
{
public static class NoOverwriteAction
{
    static NPath SetupOverwritePrevention(NPath target)
    {
        // The placeholder declares the target with no inputs and runs only "echo placeholder";
        // allowing unexpected output keeps the echoed text from failing the action.
        Backend.Current.AddAction(
            actionName: "PreventOverwrite",
            targetFiles: new[]
            {
                target,
            },
            inputs: new NPath[]{},
            executableStringFor: "echo placeholder",
            new string[]{},
            allowUnexpectedOutput: true,
            allowedOutputSubstrings: " ");
        return target;
    }

    public static NPath SetupWriteText(NPath target, string content, string actionName = null)
    {
        if (target.FileExists())
            return SetupOverwritePrevention(target);

        return TextFile.Setup(target, content, actionName);
    }

    public static NPath SetupCopy(NPath target, NPath source)
    {
        if (target.FileExists())
            return SetupOverwritePrevention(target);

        return Backend.Current.SetupCopyFile(target, source);
    }
}
}
