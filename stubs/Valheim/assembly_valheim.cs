// Stand-in for the current Valheim game assembly (assembly_valheim.dll): only the members
// that Repairs.Creature looks up, with the current signatures. The game is not rebuilt.
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
}

public class Character
{
    public void Message(int type, string msg, int amount = 0, object icon = null, bool front = false)
    {
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(Vector2i sector)
    {
        x = (short)sector.x;
        y = (short)sector.y;
    }
}

public class ZDO
{
    public Vector2s GetSector()
    {
        return default(Vector2s);
    }
}

public class ZoneSystem
{
    public static Vector3 GetZonePos(Vector2s id)
    {
        return default(Vector3);
    }
}

public class EffectList
{
    public void Create(Vector3 basePos, float baseRot, object baseParent, float scale = 1f, int variant = -1, bool local = false)
    {
    }
}

public class Inventory
{
    public void Changed(bool itemsAdded = false, bool itemsRemoved = false)
    {
    }

    /// <summary>
    /// Always returns false and adds nothing, whereas in the game this overload creates the named
    /// item and reports whether it was added.
    /// </summary>
    public bool AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool cheated = false, bool pickedUp = false, bool dropIfFullInv = false)
    {
        return false;
    }
}

public class Minimap
{
    public static Color s_noForestColor;
}

public class CookingStation
{
    public void SpawnItem(string name, int stack, Vector3 position, bool cheated)
    {
    }
}
