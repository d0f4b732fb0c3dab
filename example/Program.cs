// Does the host's part: loads the game's and Tunnelheim's assemblies as the loader finds them, wakes
// the plug-in, marks voxels and asks the game's checks given as arguments, then runs one frame.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CultivatedGroundFix;
using UnityEngine;
using ValheimTunneling;

public static class Program
{
    static void Main(string[] args)
    {
        Assembly.Load("assembly_valheim");
        if (!args.Contains("--no-tunnelheim")) Assembly.Load("Tunnelheim");
        var plugin = new Plugin();
        if (args.Contains("--disabled")) plugin.Config.Bind("General", "Enabled", true, "").Value = false;
        Call(plugin, "Awake");

        foreach (var arg in args.Where(a => !a.StartsWith("--")))
        {
            var v = arg.TrimStart('+').Split(',')
                .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            var point = new Vector3(v[0], v[1], v[2]);
            if (arg[0] == '+') Mark(point);
            else Console.WriteLine(arg + ": " + new Heightmap().IsCultivated(point));
        }

        Call(plugin, "Update");
    }

    // Awake and Update are private; the loader and the engine call them by reflection.
    public static void Call(Plugin plugin, string method)
    {
        typeof(Plugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(plugin, null);
    }

    // Paints the voxel at a world point cultivated, adding its chunk when missing. A method of its
    // own, so that Main names no Tunnelheim type and --no-tunnelheim leaves it unloaded.
    public static void Mark(Vector3 point)
    {
        int x = Mathf.RoundToInt(point.x / 0.5f);
        int y = Mathf.RoundToInt(point.y / 0.5f);
        int z = Mathf.RoundToInt(point.z / 0.5f);
        var c = VoxelWorld.ChunkOf(x, y, z);
        Chunk chunk;
        if (!VoxelWorld.s_chunks.TryGetValue(c, out chunk)) VoxelWorld.s_chunks[c] = chunk = new Chunk();
        chunk.Paint[x - c.x * 32 + 32 * (y - c.y * 32 + 32 * (z - c.z * 32))] = 2;
    }
}
