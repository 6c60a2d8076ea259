// Stand-in of the Unity engine's drawing (UnityEngine Gizmos, GUI, GUILayout): nothing is drawn; what
// would be is recorded, so a run can print it and a test can read it.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Gizmos
    {
        /// <summary>Each wire shape drawn: "Cube" or "Sphere", its centre in the world, its size (a
        /// sphere's radius on every axis) and its colour.</summary>
        public static readonly List<(string Shape, Vector3 Center, Vector3 Size, Color Color)> Drawn = new List<(string, Vector3, Vector3, Color)>();

        public static Color color;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static void DrawWireCube(Vector3 center, Vector3 size) => Drawn.Add(("Cube", matrix.MultiplyPoint3x4(center), size, color));

        public static void DrawWireSphere(Vector3 center, float radius) => Drawn.Add(("Sphere", matrix.MultiplyPoint3x4(center), Vector3.one * radius, color));
    }

    public static class GUI
    {
        public static Color color;
    }

    public static class GUILayout
    {
        /// <summary>The labels of the buttons drawn.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>The host's part: the label of the one button that it clicks.</summary>
        public static string Click;

        public static bool Button(string text)
        {
            Drawn.Add(text);
            return text == Click;
        }
    }
}
