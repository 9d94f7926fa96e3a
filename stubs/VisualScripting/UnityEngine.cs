/*
 * Stand-in for the engine types that the port widgets use, which no package registry serves: a
 * colour with white, and a texture known by its name.
 */
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public class Texture
    {
        public Texture(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public override string ToString() => name;
    }
}
