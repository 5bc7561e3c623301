/*
 * Looks up a repair delegate for an assembly by file name and hash, returning true only when both
 * match the single known entry.
 */
using System;
using Mono.Cecil;
namespace ValheimThreeCompatibility
{
    public static class RepairCatalog
    {
        public static bool TryGet(string fileName, string hash, out Action<AssemblyDefinition, AssemblyDefinition> repair)
        {
            repair = null;
            if (!fileName.Equals("CreatureLevelControl.dll", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The hash is compared ignoring case, so upper- or lower-case hex both match; a
            // same-named file with another hash leaves repair null.
            if (fileName.Equals("CreatureLevelControl.dll", StringComparison.OrdinalIgnoreCase) && hash.Equals("601739B998F956BC49A871A4B0C7761E1F6389E5F8604D3234868F9E92D2761E", StringComparison.OrdinalIgnoreCase))
            {
                // Runs Creature on a new Repairs built from both assemblies.
                repair = (a, g) => new Repairs(a, g).Creature();
            }
            return repair != null;
        }
    }
}
