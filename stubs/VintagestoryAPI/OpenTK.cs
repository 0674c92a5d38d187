// Stand-in of the engine's API (not the engine): the one OpenTK maths type the mod uses.
namespace OpenTK.Mathematics
{
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }
    }
}
