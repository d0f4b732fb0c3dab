// Stand-in for Unity's UnityEngine.CoreModule: only the types that the plug-in and its host use.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public class MonoBehaviour { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    // Properties, as in the engine; compared and hashed by its fields, as a dictionary key.
    public struct Vector3Int
    {
        public int x { get; set; }
        public int y { get; set; }
        public int z { get; set; }
        public Vector3Int(int x, int y, int z) : this() { this.x = x; this.y = y; this.z = z; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public static class Time
    {
        public static float unscaledTime
        {
            get { return (float)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds; }
        }
    }
}
