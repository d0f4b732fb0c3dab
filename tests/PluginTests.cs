/*
 * Tests the plug-in in-process against the stub game and Tunnelheim assemblies. The static
 * constructor loads both assemblies and wakes one shared plug-in, keeping its console output for
 * the loading test. Each test instance empties the static chunk map, so every test starts with no
 * voxels. Log captures console output by swapping Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CultivatedGroundFix;
using UnityEngine;
using ValheimTunneling;
using Xunit;

// The plug-in's state is static: one plug-in is woken for the class; each test lays its own world.
public class PluginTests
{
    static readonly Plugin s_plugin = new Plugin();
    static readonly string s_wakeLog;

    // The game's and Tunnelheim's assemblies are loaded before the plug-in wakes, as in the game.
    static PluginTests()
    {
        Assembly.Load("assembly_valheim");
        Assembly.Load("Tunnelheim");
        s_wakeLog = Log(() => Program.Call(s_plugin, "Awake"));
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test.
    /// </summary>
    public PluginTests() { VoxelWorld.s_chunks.Clear(); }

    static string Log(Action action)
    {
        var console = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        // The finally restores the console even when the action throws.
        try { action(); }
        finally { Console.SetOut(console); }
        return writer.ToString();
    }

    static bool Ask(float x, float y, float z)
    {
        return new Heightmap().IsCultivated(new Vector3(x, y, z));
    }

    [Fact]
    public void Loading_PatchesTheCheck()
    {
        Assert.Contains("Cultivated ground fix active.", s_wakeLog);
    }

    [Fact]
    public void WithoutTunnelheim_PatchesNothing()
    {
        // A separate process, because this one has already loaded Tunnelheim in the static
        // constructor.
        var start = new ProcessStartInfo("mono", "example.exe --no-tunnelheim +1,1,1 1,1,1")
            { RedirectStandardOutput = true, UseShellExecute = false };
        var output = Process.Start(start).StandardOutput.ReadToEnd();
        Assert.Contains("Tunnelheim not loaded; nothing to fix.", output);
        Assert.Contains("1,1,1: False", output);
    }

    [Fact]
    public void Mark_CountsWithinThreeCellsAboveOrBelow()
    {
        // Mark rounds 10.3/0.5 to 21, 5/0.5 to 10 and 7.9/0.5 to 16, so heights 3.5 and 6.5 are
        // cells 7 and 13, while 7 is cell 14.
        Program.Mark(new Vector3(10.3f, 5f, 7.9f));
        Assert.True(Ask(10.3f, 3.5f, 7.9f));
        Assert.True(Ask(10.3f, 6.5f, 7.9f));
        Assert.False(Ask(10.3f, 7f, 7.9f));
        Assert.False(Ask(12.3f, 5f, 7.9f));
        Assert.False(Ask(100f, 5f, 7.9f));
        // The window of cell y = 1 reaches y = -2, in the chunk below.
        Program.Mark(new Vector3(-1f, -1f, -1f));
        Assert.True(Ask(-1f, 0.5f, -1f));
    }

    [Fact]
    public void Disabled_ChangesNoAnswer()
    {
        Program.Mark(new Vector3(10.3f, 5f, 7.9f));
        // Bind returns the same entry the plug-in holds, so this switches the plug-in off; the
        // finally restores it for the other tests.
        var enabled = s_plugin.Config.Bind("General", "Enabled", true, "");
        enabled.Value = false;
        try { Assert.False(Ask(10.3f, 5f, 7.9f)); }
        finally { enabled.Value = true; }
    }

    [Fact]
    public void Update_ReportsTheCountOnceAMinute()
    {
        Program.Mark(new Vector3(10.3f, 5f, 7.9f));
        Assert.True(Ask(10.3f, 5f, 7.9f));
        // The expected count is read from the private counter, since earlier tests also add to it.
        var count = typeof(Plugin).GetField("s_fixed", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Contains("Accepted " + count.GetValue(null) + " cultivated checks that Tunnelheim rejected.",
            Log(() => Program.Call(s_plugin, "Update")));
        Assert.True(Ask(10.3f, 5f, 7.9f));
        Assert.Equal("", Log(() => Program.Call(s_plugin, "Update")));
    }

    [Fact]
    public void LookupError_DisablesTheFix()
    {
        // An empty Paint list in chunk (0,0,0) makes the lookup for cell y = 10 fail; the mark at
        // y = 40 is cell 80, in chunk 2.
        VoxelWorld.s_chunks[new Vector3Int(0, 0, 0)] = new Chunk { Paint = new List<byte>() };
        Program.Mark(new Vector3(10.3f, 40f, 7.9f));
        try
        {
            Assert.Contains("Fix disabled after an error",
                Log(() => Assert.False(Ask(10.3f, 5f, 7.9f))));
            Assert.False(Ask(10.3f, 40f, 7.9f));
        }
        finally { Log(() => Program.Call(s_plugin, "Awake")); }
    }
}
