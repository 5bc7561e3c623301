/*
 * Runs Repairs.Creature on the mod in the configured game folder and inspects the result with
 * Mono.Cecil. One test writes the repaired assembly to memory, reads it back and checks that no
 * broadcast-field loads remain, that calls reach the current game signatures directly or through
 * GameApi forwards, that the static constructor's tokens were retargeted, and that the boss
 * transpiler and hook were changed. The other test gives Creature the older game API and expects
 * it to throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ValheimThreeCompatibility;
using Xunit;

namespace CLLCCompatibility.Tests
{
    public class RepairsTests
    {
        /// <summary>
        /// Settings come from AssemblyMetadata attributes on the test assembly. Single throws when
        /// a key is missing or repeated, and Managed and Mod call this during type initialisation,
        /// so a missing GameFolder fails every test here.
        /// </summary>
        private static string Setting(string key)
        {
            return typeof(RepairsTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        private static readonly string Managed = Path.Combine(Setting("GameFolder"), "valheim_Data", "Managed");
        private static readonly string Mod = Path.Combine(Setting("GameFolder"), "BepInEx", "plugins", "CreatureLevelControl.dll");

        /// <summary>
        /// The resolver searches the game's Managed folder so that Cecil can resolve the game types
        /// the mod references; one set of parameters serves the game, the mod and the re-read
        /// module.
        /// </summary>
        private static ReaderParameters Reading()
        {
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Managed);
            return new ReaderParameters { AssemblyResolver = resolver };
        }

        private static MethodDefinition Method(ModuleDefinition module, string type, string name)
        {
            return module.GetTypes().Single(t => t.FullName == type).Methods.Single(m => m.Name == name);
        }

        private static IEnumerable<MethodReference> Calls(MethodDefinition method)
        {
            return method.Body.Instructions.Select(i => i.Operand).OfType<MethodReference>();
        }

        // The game API calls that a repaired method reaches through its GameApi forwards.
        private static List<string> Forwarded(MethodDefinition method)
        {
            // Keeps only calls on the generated GameApi class, resolves each one to its definition
            // and lists the calls inside it, so the checks see the game member actually reached
            // rather than the forward.
            return Calls(method)
                .Where(c => c.DeclaringType.FullName == "ValheimThreeCompatibility.Generated.GameApi")
                .SelectMany(c => Calls(c.Resolve()))
                .Select(c => c.FullName)
                .ToList();
        }

        [Fact]
        public void CreatureRewritesTheOldBuildForTheCurrentGame()
        {
            var parameters = Reading();
            using var game = AssemblyDefinition.ReadAssembly(Path.Combine(Managed, "assembly_valheim.dll"), parameters);
            using var target = AssemblyDefinition.ReadAssembly(Mod, parameters);
            new Repairs(target, game).Creature();
            // Writing and re-reading checks the module as it would load from bytes; Position must
            // go back to 0 or ReadModule would start at the end of the stream.
            var written = new MemoryStream();
            target.Write(written);
            written.Position = 0;
            using var repaired = ModuleDefinition.ReadModule(written, parameters);

            // SyncCreature loads this field five times in the mod, and none of those loads may
            // survive.
            Assert.DoesNotContain(
                repaired.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions),
                i => i.Operand is FieldReference f && f.FullName == "System.Int64 ZRoutedRpc::Everybody");
            const string creature = "CreatureLevelControl.CreatureLevelControl";
            // The current Message takes an extra Boolean, and GetSector and GetZonePos now use
            // Vector2s where the older API used Vector2i.
            Assert.Contains("System.Void Character::Message(System.Int32,System.String,System.Int32,System.Object,System.Boolean)",
                Forwarded(Method(repaired, creature, "AnnounceLevel")));
            var sector = Forwarded(Method(repaired, creature, "ZoneDistance"));
            Assert.Contains("Vector2s ZDO::GetSector()", sector);
            Assert.Contains("UnityEngine.Vector3 ZoneSystem::GetZonePos(Vector2s)", sector);

            const string crafting = "CreatureLevelControl.ItemControl/PatchCraftingMultiplier";
            const string addItem = "System.Boolean Inventory::AddItem(System.String,System.Int32,System.Int32,System.Int32,System.Int64,System.String,Vector2i,System.Boolean,System.Boolean,System.Boolean)";
            Assert.Contains(addItem, Calls(Method(repaired, crafting, "multiplyItemAdd")).Select(c => c.FullName));
            // Every ldtoken in the repaired static constructor must be a method token, because the
            // cast throws on a type token, and one of them must name the ten-parameter AddItem.
            Assert.Contains(addItem, Method(repaired, crafting, ".cctor").Body.Instructions
                .Where(i => i.OpCode == OpCodes.Ldtoken).Select(i => ((MethodReference)i.Operand).FullName));

            const string boss = "CreatureLevelControl.CreatureLevelControl/PatchBossLevel";
            // The transpiler must now load OpCodes.Ldloc_2 where the mod's code looked for
            // Ldloc_1.
            Assert.Contains(Method(repaired, boss, "Transpiler").Body.Instructions,
                i => i.OpCode == OpCodes.Ldsfld && ((FieldReference)i.Operand).Name == "Ldloc_2");
            var spawned = Method(repaired, boss, "PatchSpawnedBoss").Body.Instructions;
            // PatchSpawnedBoss must start by testing its argument and branching past the Message
            // call when it is null.
            Assert.Equal(OpCodes.Ldarg_0, spawned[0].OpCode);
            Assert.Equal(OpCodes.Brfalse_S, spawned[1].OpCode);
        }

        [Fact]
        public void CreatureRefusesTheOlderGameApi()
        {
            var parameters = Reading();
            using var game = AssemblyDefinition.ReadAssembly(Setting("LegacyGame"), parameters);
            using var target = AssemblyDefinition.ReadAssembly(Mod, parameters);

            // With the older API Creature must throw, and the exact message shows which check
            // refused it.
            var error = Assert.Throws<InvalidOperationException>(() => new Repairs(target, game).Creature());
            Assert.Equal("Unexpected RPC broadcast constant", error.Message);
        }
    }
}
