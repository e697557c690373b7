/*
 * Both constructors set the base short-path policy to use zero characters of the filename and
 * twelve characters of the hash.
 */
using NiceIO;
using Bee.NativeProgramSupport;

namespace PlayerBuildProgramLibrary
{
    public class PlayerBuildArtifactLocationPolicy : ShortPathArtifactLocationPolicy
    {
        public PlayerBuildArtifactLocationPolicy(NPath root)
            : base(root)
        {
            // The same two settings are repeated in the second constructor, so both ways of
            // building the policy give the same naming.
            NumberOfCharactersToUseForFilename = 0;
            NumberOfCharactersToUseForHash = 12;
        }
        public PlayerBuildArtifactLocationPolicy(NPath artifactsPath, NativeProgram program, NativeProgramConfiguration configuration)
            : base(artifactsPath, program, configuration)
        {
            NumberOfCharactersToUseForFilename = 0;
            NumberOfCharactersToUseForHash = 12;
        }
    }
}
