// Stand-in for an old build of the CreatureLevelControl.dll mod, built against the older game
// API in ../ValheimLegacy. It holds exactly the game API uses that Repairs.Creature and
// BossLevelPatcher.PatchBoss count and rewrite: five ZRoutedRpc.Everybody loads, four
// Character.Message calls, thirteen sector, zone, effect and inventory calls, one
// Minimap.noForest load, the two item multipliers and the boss level patch. It is not the
// release whose SHA256 RepairCatalog pins, so the patcher loads it unmodified.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CreatureLevelControl
{
    public class CreatureLevelControl
    {
        // Level, affix, extra effect, loot and boss state go to every peer.
        public static void SyncCreature(Action<long, string> send)
        {
            send(ZRoutedRpc.Everybody, "CLLC_Level");
            send(ZRoutedRpc.Everybody, "CLLC_Affix");
            send(ZRoutedRpc.Everybody, "CLLC_Extra");
            send(ZRoutedRpc.Everybody, "CLLC_Loot");
            send(ZRoutedRpc.Everybody, "CLLC_Boss");
        }

        public static void AnnounceLevel(Character character, string name, int level)
        {
            character.Message(1, name, level);
        }

        public static void AnnounceAffix(Character character, string affix)
        {
            character.Message(1, affix);
        }

        public static void AnnounceLoot(Character character, string item, int amount)
        {
            character.Message(1, item, amount);
        }

        // A creature's level grows with its zone's distance from the world centre.
        public static float ZoneDistance(ZDO zdo)
        {
            Vector3 zone = ZoneSystem.GetZonePos(zdo.GetSector());
            return zone.x * zone.x + zone.z * zone.z;
        }

        public static bool SameSector(ZDO first, ZDO second)
        {
            Vector2i a = first.GetSector();
            Vector2i b = second.GetSector();
            return a.x == b.x && a.y == b.y;
        }

        public static float ZoneGap(ZDO first, ZDO second)
        {
            return ZoneSystem.GetZonePos(first.GetSector()).x - ZoneSystem.GetZonePos(second.GetSector()).x;
        }

        public static void SpawnLevelEffects(EffectList effects, Vector3 position, int level)
        {
            effects.Create(position, 0f, null, 1f + level * 0.1f);
        }

        public static void SpawnBossEffects(EffectList spawn, EffectList aura, Vector3 position)
        {
            spawn.Create(position, 0f, null, 2f);
            aura.Create(position, 0f, null);
        }

        public static void MoveLoot(Inventory from, Inventory to)
        {
            from.Changed();
            to.Changed();
        }

        public static Color MapColor(Minimap minimap)
        {
            return minimap.noForest;
        }

        public static class PatchBossLevel
        {
            // Hands the spawned boss, held in local 1 of the spawn method, to PatchSpawnedBoss.
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                for (int i = 0; i < code.Count; i++)
                {
                    if (code[i].opcode == OpCodes.Ldloc_1)
                    {
                        code.Insert(++i, new CodeInstruction(OpCodes.Dup));
                        code.Insert(++i, new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(PatchBossLevel), nameof(PatchSpawnedBoss))));
                    }
                }
                return code;
            }

            public static void PatchSpawnedBoss(Character boss)
            {
                boss.Message(2, "$enemy_boss_level");
            }
        }
    }

    public class ItemControl
    {
        public static int ItemMultiplier = 2;

        public static class PatchCookingStationItemMultiplier
        {
            public static MethodInfo ItemSpawner = AccessTools.Method(typeof(CookingStation), "SpawnItem");
            public static MethodInfo ItemSpawnMultiplier =
                AccessTools.Method(typeof(PatchCookingStationItemMultiplier), nameof(multiplyItemSpawn));

            public static void multiplyItemSpawn(CookingStation station, string name, int stack, Vector3 position)
            {
                station.SpawnItem(name, stack * ItemMultiplier, position);
            }
        }

        public static class PatchCraftingMultiplier
        {
            public static MethodInfo ItemAdder = AccessTools.Method(typeof(Inventory), "AddItem");
            public static MethodInfo ItemAddMultiplier =
                AccessTools.Method(typeof(PatchCraftingMultiplier), nameof(multiplyItemAdd));

            public static bool multiplyItemAdd(Inventory inventory, string name, int stack, int quality, int variant,
                long crafterID, string crafterName, bool pickedUp)
            {
                return inventory.AddItem(name, stack * ItemMultiplier, quality, variant, crafterID, crafterName, pickedUp);
            }
        }
    }
}
