// Worn paths: walked cells turn into dirt paths, and roaming animals are nudged onto them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Trails;
using ValheimStandIn;
using Xunit;

namespace ValheimPathfinder.Tests
{
    /// <summary>
    /// Trail tests work around (200, -200) and (200, -230). Visits are fed to FrequencyTrails.Step
    /// directly or made by moving the player, and skiptime advances the clock between visits.
    /// </summary>
    public class TrailTests
    {
        private static Vector3 Ground(float x, float z) => GameWorld.OnGround(x, z);

        /// <summary>
        /// Reads the terrain paint colour at the point. Red is checked first, so a dirt mask counts
        /// as dirt even if its other channels are also high.
        /// </summary>
        private static string Paint(Vector3 p)
        {
            Color c = Heightmap.FindHeightmap(p).GetPaintMask(p);
            return c.r > 0.5f ? "dirt" : c.g > 0.3f ? "cultivated" : c.b > 0.5f ? "paved" : "none";
        }

        private static void Skip(float seconds) => TestWorld.Run("skiptime " + seconds);

        [Fact]
        public void CellWalkedStepsToPathTimesBecomesPathAndLessonShows()
        {
            TestWorld.Run("goto 200 -200", "env Clear");
            Player.m_localPlayer.m_seenTutorials.Remove(RavenTips.Paths);
            // These settings are shared, and the next test sets its own values.
            PfConfig.StepsToPath.Value = 5;
            PfConfig.MinSecondsBetweenVisits.Value = 20f;

            // In and out of one cell five times, each visit more than 20 s after the last.
            var lines = new List<string>();
            // Each round enters the cell, waits 21 s and steps 6 m out. The gap from one entry to
            // the next is therefore over the 20 s minimum.
            for (int i = 0; i < 5; i++) { lines.AddRange(new[] { "goto 200 -200", "wait 21", "goto 206 -200", "wait 1" }); }
            lines.AddRange(new[] { "goto 200 -200", "pos", "goto 203 -200", "pos" });
            string output = TestWorld.Run(lines.ToArray());

            // The cell at (200, -200) is painted. The spot 3 m east is not, so the paint stays
            // near the walked cell.
            Assert.Contains("Position (200.0, 31.9, -200.0), ground 31.9, paint dirt", output);
            Assert.Contains("Position (203.0, 31.9, -200.0), ground 31.92, paint none", output);
            Assert.Contains("Raven: Worn paths:", output);
            // The trail painter's terrain op must be registered in the live ObjectDB.
            Assert.Contains(ObjectDB.instance.m_terrainOps, op => op.name == TrailPainter.OpPrefab);
        }

        [Fact]
        public void VisitsTooCloseDoNotCountAndAStaleCellCountsOver()
        {
            TestWorld.Run("goto 200 -230");
            try
            {
                PfConfig.StepsToPath.Value = 3;
                PfConfig.MinSecondsBetweenVisits.Value = 20f;
                PfConfig.TrailDecayDays.Value = 2f;
                // Two separate spots, 4 m apart, keep the two halves of the test from counting
                // each other's visits.
                Vector3 close = Ground(210.5f, -210.5f), stale = Ground(214.5f, -210.5f);

                // Repeats sooner than 20 s count nothing: three visits only after 2 x 21 s.
                FrequencyTrails.Step(close);
                FrequencyTrails.Step(close);
                Skip(21);
                FrequencyTrails.Step(close);
                FrequencyTrails.Step(close);
                Assert.Equal("none", Paint(close));
                Skip(21);
                FrequencyTrails.Step(close);
                Assert.Equal("dirt", Paint(close));

                // Two visits, then more than two days away: the next visit is the first again.
                FrequencyTrails.Step(stale);
                Skip(21);
                FrequencyTrails.Step(stale);
                // Just over 2 × 1800 s passes, more than the 2 days of TrailDecayDays at 1800 s a
                // day. The two earlier visits expire, so three more are needed.
                Skip(2 * 1800 + 1);
                FrequencyTrails.Step(stale);
                Skip(21);
                FrequencyTrails.Step(stale);
                Assert.Equal("none", Paint(stale));
                Skip(21);
                FrequencyTrails.Step(stale);
                Assert.Equal("dirt", Paint(stale));
            }
            finally
            {
                PfConfig.StepsToPath.Value = 5;
                TestWorld.Run("wait 0.1");
            }
        }

        [Fact]
        public void RefusedCellIsNotTriedAgainUntilAnotherWorldIsLoaded()
        {
            TestWorld.Run("goto 200 -230");
            ZNet first = ZNet.instance;
            ZNet next = null;
            try
            {
                PfConfig.StepsToPath.Value = 1;
                Vector3 p = Ground(218.5f, -210.5f);
                Heightmap hmap = Heightmap.FindHeightmap(p);
                // Cultivated paint makes the spot unpaintable, so the first step with StepsToPath
                // 1 is refused.
                hmap.PaintCleared(p, 0.4f, TerrainModifier.PaintType.Cultivate);
                FrequencyTrails.Step(p);
                // Clearing the paint and waiting past the minimum interval would normally allow
                // painting. The spot stays unpainted, which shows the refusal is remembered.
                hmap.PaintCleared(p, 0.4f, TerrainModifier.PaintType.Reset);
                Skip(PfConfig.MinSecondsBetweenVisits.Value + 1);
                FrequencyTrails.Step(p);
                Assert.Equal("none", Paint(p));

                // The next world in the same session, its clock behind the first one's: the same
                // spot is walked there and counts afresh.
                next = new GameObject("_ZNet").AddComponent<ZNet>();
                next.SetNetTime(first.GetTimeSeconds() - 1000.0);
                FrequencyTrails.Step(p);
                Assert.Equal("dirt", Paint(p));
            }
            finally
            {
                ZNet.instance = first;
                if (next) { Object.DestroyImmediate(next.gameObject); }
                PfConfig.StepsToPath.Value = 5;
            }
        }

        // Each case at its own spot in the area; "clear" shows the same spot kind is painted.
        [Theory]
        [InlineData("clear", 222f, true)]
        [InlineData("shore", 224f, false)]
        [InlineData("dirt", 226f, false)]
        [InlineData("cultivated", 228f, false)]
        [InlineData("paved", 230f, false)]
        [InlineData("trap 2 m away", 234f, false)]
        [InlineData("trap 4 m away", 242f, true)]
        public void CanPaintRefusesWaterPaintedGroundAndBuildings(string spot, float x, bool expected)
        {
            TestWorld.Run("goto 200 -230");
            // With a 3 m radius, a trap 2 m away blocks painting and one 4 m away does not.
            PfConfig.AvoidBuildingsRadius.Value = 3f;
            // The +0.5 offsets place each spot at x.5 on both axes, and each case gets its own
            // spot.
            Vector3 p = Ground(x + 0.5f, -220.5f);
            Heightmap hmap = Heightmap.FindHeightmap(p);
            GameObject trap = null;
            // Lifting the point to 0.1 m above sea level makes it count as shore.
            if (spot == "shore") { p.y = ZoneSystem.instance.m_waterLevel + 0.1f; }
            else if (spot == "dirt") { hmap.PaintCleared(p, 0.4f, TerrainModifier.PaintType.Dirt); }
            else if (spot == "cultivated") { hmap.PaintCleared(p, 0.4f, TerrainModifier.PaintType.Cultivate); }
            else if (spot == "paved") { hmap.PaintCleared(p, 0.4f, TerrainModifier.PaintType.Paved); }
            else if (spot.StartsWith("trap"))
            {
                float away = spot == "trap 2 m away" ? 2f : 4f;
                TestWorld.Run($"spawn pf_trap_snare {p.x + away} {p.z}");
                // The spawned trap is found as the Piece whose position is within 0.1 m of the
                // requested ground spot.
                trap = Object.FindObjectsOfType<Piece>().First(pc => Vector3.Distance(pc.transform.position, Ground(p.x + away, p.z)) < 0.1f).gameObject;
            }
            try
            {
                Assert.Equal(expected, TrailPainter.CanPaint(p));
            }
            finally
            {
                if (trap) { trap.GetComponent<ZNetView>().Destroy(); TestWorld.Run("wait 0.1"); }
            }
        }

        [Fact]
        public void TrailOpIsRegisteredInEachNewObjectDB()
        {
            ObjectDB main = ObjectDB.instance;
            var go = new GameObject("pf_test_db");
            try
            {
                // A db made after the op (Awake), and one filled from an older db without it (CopyOtherDB).
                ObjectDB older = go.AddComponent<ObjectDB>();
                Assert.Contains(older.m_terrainOps, op => op.name == TrailPainter.OpPrefab);
                ObjectDB copy = go.AddComponent<ObjectDB>();
                // Both lists are emptied, so the op can only come back through CopyOtherDB adding
                // it itself.
                older.m_terrainOps.Clear();
                copy.m_terrainOps.Clear();
                copy.CopyOtherDB(older);
                Assert.Contains(copy.m_terrainOps, op => op.name == TrailPainter.OpPrefab);
            }
            finally
            {
                // Making new ObjectDB components replaced the instance, so the main one is put
                // back.
                ObjectDB.instance = main;
                Object.Destroy(go);
                TestWorld.Run("wait 0.1");
            }
        }

        // A new wander target is moved onto a path 5 m off with chance PathPreference; never for a
        // tame or flying animal, nor when no new target was picked.
        [Theory]
        [InlineData(1f, false, false, true, true)]
        [InlineData(0f, false, false, true, false)]
        [InlineData(1f, true, false, true, false)]
        [InlineData(1f, false, true, true, false)]
        [InlineData(1f, false, false, false, false)]
        public void NewWanderTargetIsNudgedOntoANearbyPath(float preference, bool tame, bool flying, bool timerOut, bool nudged)
        {
            TestWorld.Run("goto 200 -230", "spawn Deer 230 -240", "wait 0.1");
            // The deer is found by its name prefix and by lying within 2 m of where it was
            // spawned.
            Character deer = Character.GetAllCharacters().First(c => c.name.StartsWith("Deer") && Vector3.Distance(c.transform.position, Ground(230f, -240f)) < 2f);
            float pref = PfConfig.PathPreference.Value;
            try
            {
                PfConfig.PathPreference.Value = preference;
                UnityEngine.Random.InitState(4);
                Vector3 centre = deer.transform.position, path = centre + new Vector3(0f, 0f, 5f);
                // The painted path lies 5 m north of the deer.
                TrailPainter.Paint(path);
                deer.m_nview.GetZDO().Set("tamed".GetStableHashCode(), tame);
                deer.m_flying = flying;
                BaseAI ai = deer.GetComponent<BaseAI>();
                // A range of 0.01 m and a target at the centre mean that any normal new target
                // lands within 0.02 m of the centre. Any larger move can only come from the nudge.
                ai.m_randomMoveRange = 0.01f;
                ai.m_randomMoveTarget = centre;
                // A timer of 0 forces a new target this update. A timer of 5 keeps the current
                // target, so no nudge may happen.
                ai.m_randomMoveUpdateTimer = timerOut ? 0f : 5f;

                ai.RandomMovement(0.05f, centre, true);

                Assert.Equal(nudged, Utils.DistanceXZ(ai.m_randomMoveTarget, path) < 0.01f);
                // A target that was not nudged must still be the plain pick near the centre.
                Assert.True(nudged || Utils.DistanceXZ(ai.m_randomMoveTarget, centre) < 0.02f);
            }
            finally
            {
                PfConfig.PathPreference.Value = pref;
                deer.m_flying = false;
                deer.m_nview.Destroy();
                TestWorld.Run("wait 0.1");
            }
        }
    }
}
