// Stand-in for the Tunnelheim mod: the members of its voxel world that the plug-in reads, working
// on the chunks that the caller puts in.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimTunneling
{
    public class Chunk
    {
        // One byte a voxel, 32 x 32 x 32, x fastest, then y, then z; a list, for its indexer.
        public List<byte> Paint = new byte[32 * 32 * 32].ToList();
    }

    public static class VoxelWorld
    {
        public static Dictionary<Vector3Int, Chunk> s_chunks = new Dictionary<Vector3Int, Chunk>();

        // A shift by 5 is floor division by 32, so negative cells fall in chunk -1 and below.
        public static Vector3Int ChunkOf(int x, int y, int z)
        {
            return new Vector3Int(x >> 5, y >> 5, z >> 5);
        }

        // Whether the column of a world point (metres, 0.5 m cells) lies in a chunk column held.
        public static bool IsVoxelColumnAt(float x, float z)
        {
            var c = ChunkOf(Mathf.RoundToInt(x / 0.5f), 0, Mathf.RoundToInt(z / 0.5f));
            return s_chunks.Keys.Any(k => k.x == c.x && k.z == c.z);
        }
    }
}
