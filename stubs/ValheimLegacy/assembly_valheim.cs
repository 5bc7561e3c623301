// Stand-in for the older Valheim game API that the old CreatureLevelControl.dll was built
// against: only the members that Repairs.Creature rewrites. A compile reference, never run.
using UnityEngine;

public class ZRoutedRpc
{
    public static long Everybody;
}

public class Character
{
    public void Message(int type, string msg, int amount = 0, object icon = null)
    {
    }
}

public struct Vector2i
{
    public int x;
    public int y;
}

public class ZDO
{
    public Vector2i GetSector()
    {
        return default(Vector2i);
    }
}

public class ZoneSystem
{
    public static Vector3 GetZonePos(Vector2i id)
    {
        return default(Vector3);
    }
}

public class EffectList
{
    public void Create(Vector3 basePos, float baseRot, object baseParent, float scale = 1f, int variant = -1)
    {
    }
}

public class Inventory
{
    public void Changed()
    {
    }

    public bool AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false)
    {
        return false;
    }
}

public class Minimap
{
    public Color noForest;
}

public class CookingStation
{
    public void SpawnItem(string name, int stack, Vector3 position)
    {
    }
}
