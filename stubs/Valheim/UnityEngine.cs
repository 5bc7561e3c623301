// Stand-in for the two Unity value types that the game's API names; no engine behind them.
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
    }

    public struct Vector3
    {
        public float x, y, z;
    }
}
