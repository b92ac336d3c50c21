/*
 * Paints trails by building one dirt-painting TerrainOp template and registering it with ObjectDB,
 * so Paint can spawn copies that the game applies as ordinary terrain modifications. CanPaint and
 * IsPath read the heightmap paint mask to decide where painting is allowed or already present. The
 * Harmony postfixes re-register the template whenever ObjectDB wakes or copies another database.
 */
using HarmonyLib;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Hunting;

namespace ValheimPathfinder.Trails
{
    /// <summary>
    /// Paints path mask onto terrain by spawning the game's own terrain paint op.
    /// </summary>
    internal static class TrailPainter
    {
        public const string OpPrefab = "pf_trail_op";
        private static TerrainOp s_op;

        public static void CreatePrefab()
        {
            var go = new GameObject(OpPrefab);
            go.transform.SetParent(ClueRegistry.Container, false);
            s_op = go.AddComponent<TerrainOp>();

            // Paint only: with no leveling, raising or smoothing, the ground shape stays
            // unchanged.
            var s = s_op.m_settings;
            s.m_level = false;
            s.m_raise = false;
            s.m_smooth = false;
            s.m_paintCleared = true;
            s.m_paintType = TerrainModifier.PaintType.Dirt;
            s.m_paintRadius = PfConfig.TrailPaintRadius.Value;
            s.m_paintStrength = 1f;
            s.m_paintExp = 0.6f;
            s.m_paintHeightCheck = false;

            RegisterIn(ObjectDB.instance);
        }

        public static void RegisterIn(ObjectDB db)
        {
            // Returns early before CreatePrefab has run or when the op is already listed, so
            // repeated Awake and CopyOtherDB calls add it only once; UpdateRegisters refreshes the
            // lookup after the add.
            if (!db || !s_op || db.m_terrainOps.Contains(s_op)) return;
            db.m_terrainOps.Add(s_op);
            db.UpdateRegisters();
        }

        /// <summary>True when the spot is on land and does not already hold something the player built.</summary>
        public static bool CanPaint(Vector3 pos)
        {
            if (!s_op || pos.y < ZoneSystem.instance.m_waterLevel + 0.2f) return false;
            var hmap = Heightmap.FindHeightmap(pos);
            if (!hmap) return false;
            Color mask = hmap.GetPaintMask(pos);
            if (mask.r > 0.5f || mask.g > 0.3f || mask.b > 0.5f) return false;   // already dirt / cultivated / paved
            float avoid = PfConfig.AvoidBuildingsRadius.Value;
            // An avoid radius of zero skips the building check entirely.
            if (avoid > 0f && Physics.CheckSphere(pos, avoid, LayerMask.GetMask("piece", "piece_nonsolid"))) return false;
            return true;
        }

        public static void Paint(Vector3 pos)
        {
            // The radius is reread on each paint so config changes apply without rebuilding the
            // template.
            s_op.m_settings.m_paintRadius = PfConfig.TrailPaintRadius.Value;
            Object.Instantiate(s_op.gameObject, pos, Quaternion.identity);
        }

        /// <summary>True if path mask already occupies this spot.</summary>
        public static bool IsPath(Vector3 pos)
        {
            var hmap = Heightmap.FindHeightmap(pos);
            if (!hmap) return false;
            Color mask = hmap.GetPaintMask(pos);
            // Unlike CanPaint, green is ignored here: a mask with g = 0.4 cannot be painted, yet
            // it is not a path.
            return mask.r > 0.5f || mask.b > 0.5f;
        }
    }

    [HarmonyPatch]
    internal static class ObjectDBPatches
    {
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void Awake(ObjectDB __instance) => TrailPainter.RegisterIn(__instance);

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
        private static void CopyOtherDB(ObjectDB __instance) => TrailPainter.RegisterIn(__instance);
    }
}
