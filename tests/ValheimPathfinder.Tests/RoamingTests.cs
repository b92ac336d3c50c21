// Conscious roaming: the daily routine of grazers and rooters, their points of interest and the routines lesson.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Roaming;
using ValheimStandIn;
using Xunit;

namespace ValheimPathfinder.Tests
{
    /// <summary>
    /// Every test runs from the world origin with the weather cleared and Unity's Random seeded, so
    /// the wandering is repeatable. Each test removes what it spawned in a finally block, so an
    /// animal left over from one case cannot take part in the next.
    /// </summary>
    public class RoamingTests
    {
        // On the stand-in world the herd cell (0, 0) finds its shore at (40, 0), open ground at
        // (8, 0) (first probe of the 8 m ring) and forest at (9.2, 22.2) (the 24 m ring's 67.5 degree probe).
        private static readonly Vector3 Water = new Vector3(40f, 0f, 0f), Meadow = new Vector3(8f, 0f, 0f),
            Forest = new Vector3(9.18f, 0f, 22.17f);

        /// <summary>
        /// Runs the console spawn line, then picks the last character whose prefab matches and
        /// whose XZ position is within 0.1 m of the requested spot. Height is ignored, so the
        /// ground height the console chose does not matter.
        /// </summary>
        private static Character Spawn(string prefab, float x, float z)
        {
            TestWorld.Run($"spawn {prefab} {x} {z}");
            return Character.GetAllCharacters().Last(c => Utils.GetPrefabName(c.gameObject) == prefab
                && Utils.DistanceXZ(c.transform.position, new Vector3(x, 0f, z)) < 0.1f);
        }

        /// <summary>
        /// The seed is set after the console lines, so any random draws those commands make happen
        /// before the seeded sequence starts.
        /// </summary>
        private static void Start(int seed)
        {
            TestWorld.Run("goto 0 0", "env Clear");
            Random.InitState(seed);
        }

        /// <summary>
        /// The filter drops references Unity already treats as destroyed. Weather goes back to
        /// Clear because some cases set Rain. One 0.05 s step lets the destruction take effect
        /// before the next test spawns.
        /// </summary>
        private static void Remove(IEnumerable<Character> spawned)
        {
            foreach (Character c in spawned.Where(c => c)) { c.m_nview.Destroy(); }
            TestWorld.Run("env Clear");
            GameWorld.Step(0.05f);
        }

        /// <summary>
        /// Only XZ distance is compared, so a found point's height never affects the check. The
        /// default tolerance is 0.5 m.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float within = 0.5f)
        {
            Assert.True(Utils.DistanceXZ(expected, actual) < within, $"{actual} is not within {within} m of {expected}");
        }

        /// <summary>
        /// The test fails right here if the brain has no centre, rather than going on with a zero
        /// vector.
        /// </summary>
        private static Vector3 Centre(Character c)
        {
            Assert.True(c.GetComponent<RoamingBrain>().TryGetCentre(out Vector3 centre));
            return centre;
        }

        [Fact]
        public void DeerAtDawnWalksToTheWaterPointOfItsCell()
        {
            // Spawn (-8, 6) lies in cell (0, 0), whose water point is (40, 0). The two are about
            // 48.4 m apart, since sqrt(48² + 6²) ≈ 48.37.
            Start(6);
            Character deer = Spawn("Deer", -8f, 6f);
            try
            {
                // Day fraction 0.21 falls in the grazer's water band. The 0.1 s wait lets the
                // brain choose its goal before pf_inspect prints it.
                string inspect = TestWorld.Run("tod 0.21", "wait 0.1", "pf_inspect");
                Assert.Contains("routine: Grazer, day fraction 0.21, wet: False, goal: Water", inspect);
                // The pattern accepts only whole numbers, so the printed water point is rounded.
                // That is why the comparison below uses Near with 0.5 m rather than equality.
                Match m = Regex.Match(inspect, @"water: \((-?\d+), (-?\d+)\)");
                Assert.True(m.Success, inspect);
                Vector3 water = new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 0f,
                    float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                Near(Water, water);
                // Requiring more than 45 m at the start proves that the later check within 21 m
                // comes from walking there, not from where the deer began.
                Assert.True(Utils.DistanceXZ(deer.transform.position, water) > 45f);

                TestWorld.Run("wait 60");
                // It ends within its wander range of the water point.
                Assert.True(Utils.DistanceXZ(deer.transform.position, water) < 21f, deer.transform.position.ToString());
            }
            finally { Remove(new[] { deer }); }
        }

        /// <summary>
        /// Grazers and rooters get different goals at midday and at 0.7. Rain turns a midday deer
        /// to Forest. At 0.9 the goal is Bed, whose point is the spawn spot (5, -5).
        /// </summary>
        [Theory]
        [InlineData("Deer", "0.25", "Clear", "Water")]
        [InlineData("Deer", "0.5", "Clear", "Meadow")]
        [InlineData("Boar", "0.5", "Clear", "Forest")]
        [InlineData("Boar", "0.7", "Clear", "Water")]
        [InlineData("Deer", "0.9", "Clear", "Bed")]
        [InlineData("Deer", "0.5", "Rain", "Forest")]
        public void EachBandAndTheRainGiveTheGoalAndItsPoint(string prefab, string dayFraction, string weather, string goalName)
        {
            Start(7);
            Character c = Spawn(prefab, 5f, -5f);
            try
            {
                // The time and the weather are set together, and then one 0.05 s step lets the
                // brain re-evaluate before its goal is read.
                TestWorld.Run("tod " + dayFraction, "env " + weather);
                GameWorld.Step(0.05f);
                // The case's goal name must match a Poi member exactly, or Enum.Parse throws.
                Poi goal = (Poi)System.Enum.Parse(typeof(Poi), goalName);
                Assert.Equal(goal, c.GetComponent<RoamingBrain>().CurrentGoal());
                Vector3 bed = new Vector3(5f, 0f, -5f);
                // Bed is the fallthrough: any goal other than Water, Meadow or Forest is expected
                // to centre on the spawn point.
                Near(goal == Poi.Water ? Water : goal == Poi.Meadow ? Meadow : goal == Poi.Forest ? Forest : bed, Centre(c));
            }
            finally { Remove(new[] { c }); }
        }

        [Fact]
        public void AChangeOfGoalTurnsTheWandererWithinSeconds()
        {
            Start(8);
            Character deer = Spawn("Deer", 3f, 3f);
            BaseAI ai = deer.GetComponent<BaseAI>();
            try
            {
                // The 1 s wait at 0.4 settles a goal first, so the next step sees no change of
                // goal.
                TestWorld.Run("tod 0.4", "wait 1");
                // A timer of 100 is a marker. If one 0.05 s step leaves it above 99, the brain did
                // not shorten it.
                ai.m_randomMoveUpdateTimer = 100f;
                GameWorld.Step(0.05f);
                Assert.True(ai.m_randomMoveUpdateTimer > 99f);   // same goal: the timer runs on

                // For a deer, 0.9 is the Bed band. The switch must cut the timer to 4 s or less,
                // so that a new wander target is picked within seconds.
                TestWorld.Run("tod 0.9");
                GameWorld.Step(0.05f);
                Assert.True(ai.m_randomMoveUpdateTimer <= 4f);
            }
            finally { Remove(new[] { deer }); }
        }

        /// <summary>
        /// A wolf, a tamed deer and a deer with roaming switched off. None of them should follow
        /// the routine.
        /// </summary>
        public static IEnumerable<object[]> VanillaCases() => new[]
        {
            new object[] { "Wolf", false, false },
            new object[] { "Deer", true, false },
            new object[] { "Deer", false, true },
        };

        [Theory]
        [MemberData(nameof(VanillaCases))]
        public void WolvesTameAnimalsAndADisabledRoutineKeepTheGamesWandering(string prefab, bool tame, bool disabled)
        {
            Start(9);
            // Cell (-32, 0): its water point is (40, 0) too, 70 m east of the bed.
            Character c = Spawn(prefab, -30f, 6f);
            try
            {
                // The tamed flag is written under the string key "tamed" straight onto the ZDO.
                if (tame) { c.m_nview.GetZDO().Set("tamed", true); }
                // RoamingEnabled is shared configuration. It is set back to true in the finally
                // block so that later tests get the routine.
                PfConfig.RoamingEnabled.Value = !disabled;
                TestWorld.Run("tod 0.21", "wait 25");
                // The game's wandering keeps within its range of the spawn point.
                Assert.True(Utils.DistanceXZ(c.transform.position, new Vector3(-30f, 0f, 6f)) < 21f, c.transform.position.ToString());
            }
            finally
            {
                PfConfig.RoamingEnabled.Value = true;
                Remove(new[] { c });
            }
        }

        [Fact]
        public void WithNoWaterInReachTheBedIsUsedAndInspectSaysSo()
        {
            Start(10);
            // Cell (-96, -64): the lake is 150 m away, beyond MaxPoiDistance (90).
            Character deer = Spawn("Deer", -90f, -60f);
            try
            {
                // The 0.1 s wait at dawn is enough for the brain to search its points and fall
                // back to the spawn point for water.
                TestWorld.Run("tod 0.21", "wait 0.1");
                Near(new Vector3(-90f, 0f, -60f), Centre(deer));
                string text = deer.GetComponent<RoamingBrain>().Describe();
                Assert.Contains("water: (-90, -60)", text);
                // Exactly one note must appear, so the meadow and forest searches in this cell
                // found real points. The next assertion ties that one note to the water line.
                Assert.Single(Regex.Matches(text, "none found nearby, uses spawn point"));
                Assert.Matches(@"water: .*<- none found nearby, uses spawn point", text);
            }
            finally { Remove(new[] { deer }); }
        }

        [Fact]
        public void AnAnimalLoadedAgainReadsItsPointsFromItsZdo()
        {
            Start(11);
            // Both deer start in cell (0, 0), so both store (40, 0) as their water point after the
            // first search.
            Character kept = Spawn("Deer", 6f, -10f), moved = Spawn("Deer", -6f, -10f);
            var zdos = new[] { kept.m_nview.GetZDO(), moved.m_nview.GetZDO() };
            try
            {
                TestWorld.Run("tod 0.21", "wait 1");
                foreach (ZDO zdo in zdos)
                {
                    Near(Water, zdo.GetVec3("pf_poiWater".GetStableHashCode(), Vector3.zero));
                    // Stands for a search made on another day: the stored answer is trusted.
                    zdo.Set("pf_poiWater".GetStableHashCode(), new Vector3(12f, 33f, -7f));
                }
                // The second was stored for another cell, so its points are searched again.
                zdos[1].Set("pf_poiCell".GetStableHashCode(), zdos[1].GetInt("pf_poiCell".GetStableHashCode()) + 1);

                // Going 400 m away and back unloads both deer and loads them anew from their ZDOs.
                // NotSame then confirms that a new instance was made.
                TestWorld.Run("goto 0 400", "wait 0.2", "goto 0 0", "wait 0.2");
                // The ZDO handles outlive the unload, so FindInstance is how the reloaded
                // characters are reached.
                Character[] again = zdos.Select(z => ZNetScene.instance.FindInstance(z).GetComponent<Character>()).ToArray();
                Assert.NotSame(kept, again[0]);
                Near(new Vector3(12f, 0f, -7f), Centre(again[0]));
                Near(Water, Centre(again[1]));
                // The reloaded instances replace the old references, so the finally block destroys
                // the live animals.
                kept = again[0];
                moved = again[1];
            }
            finally { Remove(new[] { kept, moved }); }
        }

        /// <summary>
        /// Calls PoiFinder directly with a 90 m reach. An expected point of (0, 0) means the search
        /// is expected to return Vector3.zero, which stands for nothing found.
        /// </summary>
        [Theory]
        [InlineData("water", 0f, 0f, 40f, 0f)]
        [InlineData("water", 60f, 0f, 0f, 0f)]        // in the lake: no dry ground toward the centre
        [InlineData("water", -300f, 0f, 0f, 0f)]      // no water within reach
        [InlineData("open", 0f, 0f, 8f, 0f)]
        [InlineData("forest", 0f, 0f, 9.18f, 22.17f)]
        [InlineData("open BlackForest", 0f, 0f, 0f, 0f)]
        public void SearchesFindTheKnownPointsOfTheStandInWorld(string kind, float x, float z, float ex, float ez)
        {
            TestWorld.Boot();
            Vector3 centre = new Vector3(x, 33f, z);
            // Only the plain "open" case searches Meadows. "open BlackForest" asks for open ground
            // of a biome that has none within reach here.
            Vector3 found = kind == "water" ? PoiFinder.FindWater(centre, 90f)
                : kind == "forest" ? PoiFinder.FindForest(centre, 90f, Heightmap.Biome.Meadows)
                : PoiFinder.FindOpen(centre, 90f, kind == "open" ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest);
            // Zero is the not-found answer, so a real point at the origin could not be expected by
            // these cases.
            if (ex == 0f && ez == 0f) { Assert.Equal(Vector3.zero, found); return; }
            Near(new Vector3(ex, 0f, ez), found, 0.05f);
            // A found point carries the terrain height to 3 decimals and lies above sea level, so
            // it sits on dry ground.
            Assert.Equal(WorldGenerator.instance.GetHeight(found.x, found.z), found.y, 3);
            Assert.True(found.y > ZoneSystem.instance.m_waterLevel);
        }

        [Fact]
        public void AnotherWorldLoadedInTheSameSessionIsSearchedAfresh()
        {
            TestWorld.Boot();
            WorldGenerator first = WorldGenerator.instance;
            Vector3 centre = new Vector3(0f, 33f, 0f);
            // A first search on the original world sets up any state a later search could wrongly
            // reuse.
            Near(Water, PoiFinder.FindWater(centre, 90f), 0.05f);
            try
            {
                // The next world's sea lies 10 m lower, below its lake's floor: no shore within reach.
                new WorldGenerator();
                ZoneSystem.instance.m_waterLevel = 20f;
                Assert.Equal(Vector3.zero, PoiFinder.FindWater(centre, 90f));
            }
            finally
            {
                WorldGenerator.instance = first;
                // 30 is restored as the water level the other tests expect.
                ZoneSystem.instance.m_waterLevel = 30f;
            }
        }

        [Fact]
        public void TheRoutinesLessonWaitsForThreeStudiedCluesAndTheMorning()
        {
            Start(12);
            Player me = Player.m_localPlayer;
            // Hunting skill, the seen flag and the stored clue count are all reset, so the lesson
            // starts from zero clues whatever earlier tests did.
            me.m_skills.SetLevel(Hunting.HuntingSkill.Type, 0f);
            me.m_seenTutorials.Remove(RavenTips.Routines);
            me.m_customData.Remove("pf_cluesStudied");
            RavenTips.ClueStudied();
            RavenTips.ClueStudied();
            // Two clues at dawn are not enough.
            Assert.DoesNotContain("Animal routines", TestWorld.Run("tod 0.22", "wait 3"));
            RavenTips.ClueStudied();
            // The third clue at midday is still not enough, because the lesson also needs the
            // morning.
            Assert.DoesNotContain("Animal routines", TestWorld.Run("tod 0.5", "wait 3"));
            // With three clues counted, returning to dawn shows the tip. It is then recorded as
            // seen, so it would not show again.
            Assert.Contains("Raven: Animal routines:", TestWorld.Run("tod 0.22", "wait 3"));
            Assert.Contains(RavenTips.Routines, me.m_seenTutorials);
        }
    }
}
