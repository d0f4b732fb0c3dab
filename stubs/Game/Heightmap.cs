// Stand-in for the game's Heightmap (assembly_valheim), as far as the plug-in patches it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    // Answers false, as the game does where Tunnelheim's stale dirt mark hides the cultivated
    // mark. Not inlined, or the Harmony patch would never run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCultivated(Vector3 worldPos) { return false; }
}
