/*
 * Constant build name and the target assembly's file name.
 */
namespace ValheimThreeCompatibility
{
    internal static class BuildTarget
    {
        public const string Name = "CLLCCompatibility";
        public const string TargetFile = "CreatureLevelControl.dll";
    }
}
