/*
 * Makes the game treat ground as cultivated when its own check says no but Tunnelheim's voxel
 * paint near the point holds the cultivated code, by adding a Harmony postfix to
 * Heightmap.IsCultivated(Vector3). Awake first binds Tunnelheim's members by reflection, then
 * applies the patch, and only then sets s_ready, which Decide checks before doing anything. Decide
 * counts each acceptance in s_fixed, and Update logs that count at most once a minute, only when
 * it has changed. An exception during setup or during a check leaves s_ready false, so the postfix
 * stops changing results.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CultivatedGroundFix
{
    [BepInPlugin(Guid, "Cultivated Ground Fix", "1.0.0")]
    [BepInDependency("sam.valheim.tunneling", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dortevia.cultivatedgroundfix";

        // Tunnelheim's voxels are 0.5 m on every axis and grouped in cubic chunks.
        const float Cell = 0.5f;
        const int ChunkSize = 32;
        /// <summary>
        /// Number of cells scanned above and below the point's height: 3 cells of 0.5 m reach 1.5 m
        /// each way, 7 cells in all.
        /// </summary>
        const int Reach = 3;

        // The code Tunnelheim writes for a cultivated voxel.
        const byte CultivatedCode = 2;

        /// <summary>
        /// Lets the static postfix reach this instance's Logger.
        /// </summary>
        static Plugin s_self;
        static ConfigEntry<bool> s_enabled;

        static Func<float, float, bool> s_isColumn;
        static Func<int, int, int, Vector3Int> s_chunkOf;
        static IDictionary s_chunks;
        static FieldInfo s_paintField;
        static PropertyInfo s_paintIndexer;
        /// <summary>
        /// Set only after binding and patching both succeed; Decide clears it after its first
        /// exception.
        /// </summary>
        static bool s_ready;
        static int s_fixed;
        /// <summary>
        /// Count last written to the log; s_nextReport is the unscaled time of the next allowed
        /// report.
        /// </summary>
        static int s_reported;
        static float s_nextReport;

        void Awake()
        {
            s_self = this;
            s_enabled = Config.Bind("General", "Enabled", true,
                "Count ground as cultivated when Tunnelheim hides a cultivated " +
                "mark under a stale dirt mark.");

            try
            {
                if (!BindTunnelheim()) return;

                var target = AccessTools.Method(
                    AccessTools.TypeByName("Heightmap"),
                    "IsCultivated", new[] { typeof(Vector3) });
                if (target == null)
                {
                    Logger.LogError("Heightmap.IsCultivated(Vector3) not found; fix disabled.");
                    return;
                }

                // With the last priority, this postfix runs after other postfixes and sees the
                // result they leave.
                new Harmony(Guid).Patch(target,
                    postfix: new HarmonyMethod(GetType().GetMethod("Decide",
                        BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last });
                s_ready = true;
                Logger.LogInfo("Cultivated ground fix active.");
            }
            catch (Exception e)
            {
                Logger.LogError("Setup failed, fix disabled: " + e);
            }
        }

        // Looks up the Tunnelheim members the fix reads; all of them must be found.
        bool BindTunnelheim()
        {
            var world = AccessTools.TypeByName("ValheimTunneling.VoxelWorld");
            if (world == null) { Logger.LogInfo("Tunnelheim not loaded; nothing to fix."); return false; }

            s_isColumn = Bind<Func<float, float, bool>>(world, "IsVoxelColumnAt");
            s_chunkOf = Bind<Func<int, int, int, Vector3Int>>(world, "ChunkOf");
            s_chunks = AccessTools.Field(world, "s_chunks")?.GetValue(null) as IDictionary;
            // The chunk type is the dictionary's second generic argument, its value type; on a
            // non-generic dictionary the index throws and Awake's catch disables the fix.
            var chunkType = s_chunks?.GetType().GetGenericArguments()[1];
            s_paintField = chunkType?.GetField("Paint");
            s_paintIndexer = s_paintField?.FieldType.GetProperty("Item");

            bool ok = s_isColumn != null && s_chunkOf != null &&
                      s_chunks != null && s_paintField != null && s_paintIndexer != null;
            if (!ok) Logger.LogError(
                "A Tunnelheim member was not found (its internals changed?); fix disabled.");
            return ok;
        }

        static T Bind<T>(Type owner, string method) where T : class
        {
            var m = AccessTools.Method(owner, method);
            // CreateDelegate throws unless the method is static and matches T's signature, which
            // Awake's catch also handles.
            return m == null ? null : Delegate.CreateDelegate(typeof(T), m) as T;
        }

        // Only ever turns a rejection into an acceptance; any error disables the fix.
        static void Decide(Vector3 worldPos, ref bool __result)
        {
            // A point the game already accepts is left as it is, so this postfix never rejects
            // anything.
            if (__result || !s_ready || !s_enabled.Value) return;
            try
            {
                if (!s_isColumn(worldPos.x, worldPos.z)) return;
                if (!HasCultivatedMark(worldPos)) return;
                __result = true;
                s_fixed++;
            }
            catch (Exception e)
            {
                s_ready = false;
                s_self.Logger.LogError("Fix disabled after an error: " + e);
            }
        }

        // Scans the voxels three cells above and below the point's height, top
        // down, for a cultivated paint mark.
        static bool HasCultivatedMark(Vector3 point)
        {
            // Converts metres to cell indices, e.g. x = 10.3 gives 20.6, rounded to 21.
            int bx = Mathf.RoundToInt(point.x / Cell);
            int bz = Mathf.RoundToInt(point.z / Cell);
            int by = Mathf.RoundToInt(point.y / Cell);

            for (int y = by + Reach; y >= by - Reach; y--)
            {
                var p = s_chunkOf(bx, y, bz);
                if (!s_chunks.Contains(p)) continue;
                var paint = s_paintField.GetValue(s_chunks[p]);
                if (paint == null) continue;

                // Local coordinates are flattened with x changing fastest, then y, then z. With bx
                // = 21, y = 5, bz = -3 and chunk p = (0, 0, -1): local (21, 5, 29), so i = 21 + 32
                // * (5 + 32 * 29) = 29877.
                int i = bx - p.x * ChunkSize
                      + ChunkSize * (y - p.y * ChunkSize + ChunkSize * (bz - p.z * ChunkSize));
                // The cast unboxes the indexer's result, so each Paint element must be a byte.
                if ((byte)s_paintIndexer.GetValue(paint, new object[] { i }) == CultivatedCode)
                    return true;
            }

            return false;
        }

        void Update()
        {
            // Unscaled time keeps the once-a-minute interval independent of the game's time scale.
            if (Time.unscaledTime < s_nextReport) return;
            s_nextReport = Time.unscaledTime + 60f;
            if (s_fixed == s_reported) return;
            s_reported = s_fixed;
            Logger.LogInfo("Accepted " + s_fixed + " cultivated checks that Tunnelheim rejected.");
        }
    }
}
