/*
 * Rewrites IL in the given module in place, but only inside the nested type PatchBossLevel of
 * CreatureLevelControl.CreatureLevelControl. In its Transpiler method, static field loads named
 * Ldloc_1 are redirected to Ldloc_2. In PatchSpawnedBoss, a guard is prepended that tests the
 * first argument.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValheimThreeCompatibility
{
    public static class BossLevelPatcher
    {
        public static void PatchBoss(ModuleDefinition module)
        {
            if (module == null)
                return;

            foreach (var type in module.Types)
            {
                if (type.FullName == "CreatureLevelControl.CreatureLevelControl")
                {
                    foreach (var nested in type.NestedTypes)
                    {
                        if (nested.Name == "PatchBossLevel")
                        {
                            foreach (var method in nested.Methods)
                            {
                                if (method.Name == "Transpiler" && method.HasBody)
                                {
                                    foreach (var inst in method.Body.Instructions)
                                    {
                                        if (inst.OpCode == OpCodes.Ldsfld && inst.Operand is FieldReference fieldRef && fieldRef.Name == "Ldloc_1")
                                        {
                                            // Only the name changes: the field type and declaring
                                            // type are reused, so the load now reads the sibling
                                            // field Ldloc_2 on the same type.
                                            inst.Operand = new FieldReference("Ldloc_2", fieldRef.FieldType, fieldRef.DeclaringType);
                                        }
                                    }
                                }
                                else if (method.Name == "PatchSpawnedBoss" && method.HasBody)
                                {
                                    var il = method.Body.GetILProcessor();
                                    var first = method.Body.Instructions[0];
                                    var last = method.Body.Instructions[method.Body.Instructions.Count - 1];
                                    var loadArg0 = Instruction.Create(OpCodes.Ldarg_0);
                                    // The branch target is the method's existing last instruction,
                                    // so a null or zero first argument skips everything between.
                                    var brFalse = Instruction.Create(OpCodes.Brfalse_S, last);

                                    // The load is inserted first so the branch can be placed right
                                    // after it, making the pair the new first two instructions.
                                    il.InsertBefore(first, loadArg0);
                                    il.InsertAfter(loadArg0, brFalse);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
