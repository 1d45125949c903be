/*
 * Stand-in for the game host's engine (UnityEngine): the vector, colour and maths types the mod
 * uses, and a Graphics.DrawMesh that prints what would be drawn.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public static readonly Color white = new Color(1f, 1f, 1f);
        public static readonly Color red = new Color(1f, 0f, 0f);

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", r, g, b, a);
        }
    }

    public struct Quaternion
    {
        public float yaw;
        public static readonly Quaternion identity = new Quaternion();

        /// <summary>
        /// Only the y angle is kept and x and z are dropped, unlike Unity, which builds a rotation
        /// from all three angles.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion { yaw = y };
        }
    }

    public struct Matrix4x4
    {
        public Vector3 position, scale;
        public Quaternion rotation;

        /// <summary>
        /// Stores the three parts as given instead of composing a 4x4 matrix as Unity does.
        /// </summary>
        public void SetTRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            position = pos; rotation = q; scale = s;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    }

    public class Shader
    {
        public string name;
    }

    public class Texture2D
    {
        public string name;
    }

    public class Mesh
    {
        public string name;
    }

    public class Material
    {
        public string name;
        public Shader shader;
        public Texture2D mainTexture;
        public Color color = Color.white;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name; shader = source.shader; mainTexture = source.mainTexture; color = source.color;
        }

        public override string ToString()
        {
            return (name ?? mainTexture?.name ?? "material") + " " + color;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Prints a console line instead of rendering and ignores layer; of the matrix, only the
        /// position and the x scale appear in the line.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            Console.WriteLine("Draw " + mesh.name + " at " + matrix.position + " size " + matrix.scale.x.ToString("0.##", CultureInfo.InvariantCulture) + " with " + material);
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer)
        {
            Console.WriteLine("Draw " + mesh.name + " at " + position + " with " + material);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }
}
