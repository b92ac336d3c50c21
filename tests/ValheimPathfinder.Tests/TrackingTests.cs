// Tests of tracking: clues left by animals, studying them, the Hunting skill, the VisibleDays curve and pf_drop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Hunting;
using ValheimStandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimPathfinder.Tests
{
    /// <summary>
    /// Tracking tests share one spot at (-150, -150). Each test snapshots the clues already
    /// present, so it only judges the ones it caused, and destroys those new clues afterwards.
    /// </summary>
    public class TrackingTests
    {
        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Read fresh on every access, so a value kept in a local can be compared with the level
        /// after studying.
        /// </summary>
        static float Hunting => Me.GetSkillLevel(HuntingSkill.Type);

        /// <summary>The player at this area's centre with a set Hunting level and seed; returns the clues already about.</summary>
        static HashSet<ClueObject> Setup(float hunting)
        {
            // Clearing the weather keeps rain out of the clue behaviour.
            TestWorld.Run("goto -150 -150", "env Clear");
            Me.m_skills.SetLevel(HuntingSkill.Type, hunting);
            UnityEngine.Random.InitState(31);
            // Clues left by earlier tests go into the snapshot, so NewClues ignores them.
            return new HashSet<ClueObject>(Object.FindObjectsOfType<ClueObject>());
        }

        /// <summary>
        /// Compares by object identity against the snapshot. Each call searches the scene again, so
        /// clues created since the last call are included.
        /// </summary>
        static List<ClueObject> NewClues(HashSet<ClueObject> before) =>
            Object.FindObjectsOfType<ClueObject>().Where(c => !before.Contains(c)).ToList();

        /// <summary>
        /// Instantiates the prefab directly at ground height, without going through the console
        /// spawn command.
        /// </summary>
        static GameObject Spawn(string prefab, float x, float z) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), GameWorld.OnGround(x, z), Quaternion.identity);

        static void CleanUp(HashSet<ClueObject> before, GameObject animal = null)
        {
            // Clues are removed through their ZNetView so that their ZDOs go as well. The
            // following frame step completes the removal.
            foreach (ClueObject c in NewClues(before)) { c.GetComponent<ZNetView>().Destroy(); }
            if (animal) { animal.GetComponent<ZNetView>().Destroy(); }
            GameWorld.Step(GameWorld.FrameTime);
        }

        /// <summary>
        /// Game messages such as study results go to the console. Swapping Console.Out collects
        /// them for the assertion. The old writer is put back even if the action throws, so later
        /// output is not lost into a discarded StringWriter.
        /// </summary>
        static string Capture(Action act)
        {
            TextWriter old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { act(); }
            finally { System.Console.SetOut(old); }
            return output.ToString();
        }

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal separator whatever the machine culture is,
        /// so the console can parse the numbers.
        /// </summary>
        static string Look(Vector3 p) => FormattableString.Invariant($"look {p.x} {p.y} {p.z}");

        [Fact]
        public void DeerWalkingPastLeavesFootprintsThePlayerCanStudy()
        {
            HashSet<ClueObject> before = Setup(0f);
            // The deer starts 20 m from the player, which is within emit range, so walking leaves
            // prints.
            GameObject deer = Spawn("Deer", -150f, -130f);
            try
            {
                TestWorld.Run("wait 30");
                List<ClueObject> prints = NewClues(before).Where(c => c.m_kind == ClueKind.Footprint).ToList();
                Assert.True(prints.Count >= 3, "footprints: " + prints.Count);
                foreach (ClueObject c in prints)
                {
                    Vector3 p = c.transform.position;
                    // Every footprint is placed on the terrain surface to 2 decimals.
                    Assert.Equal(WorldGenerator.instance.GetHeight(p.x, p.z), p.y, 2);
                }

                // The print nearest the player with the deer not standing on it.
                ClueObject print = prints.Where(c => Vector3.Distance(c.transform.position, deer.transform.position) > 2f)
                    .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).First();
                string hover = TestWorld.Run(Look(print.transform.position), "hover");
                Assert.Contains("Tracks", hover);
                Assert.Contains("[<color=yellow><b>E</b></color>] Study", hover);

                // The first study of a print raises Hunting from 0.
                string first = TestWorld.Run("use");
                Assert.Contains("You study the tracks. They look fresh.", first);
                float raised = Hunting;
                Assert.True(raised > 0f, "Hunting " + raised);

                // A second study only repeats the reading. The hover changes to Look again and the
                // skill stays where it was.
                string again = TestWorld.Run("use", "hover");
                Assert.Contains("You look at the tracks again. They look fresh.", again);
                Assert.Contains("Look again", again);
                Assert.Equal(raised, Hunting);
            }
            finally { CleanUp(before, deer); }
        }

        /// <summary>
        /// With master at 50, as the halfway cases show, the days rise linearly from the minimum to
        /// the master value. Above that they rise geometrically. For footprints: at 25, 0.05 + (3 −
        /// 0.05) × 0.5 = 1.525. At 75, 3 × (10 / 3)^0.5 ≈ 5.4772. For scat at 75, 4 × 5^0.5 ≈
        /// 8.9443.
        /// </summary>
        [Theory]
        [InlineData("Footprint", 0f, 0.05f)]
        [InlineData("Footprint", 25f, 1.525f)]     // halfway to master: halfway from min to max
        [InlineData("Footprint", 50f, 3f)]
        [InlineData("Footprint", 75f, 5.4772f)]    // halfway past master: 3 * (10/3)^0.5
        [InlineData("Footprint", 100f, 10f)]
        [InlineData("Scat", 0f, 1f)]
        [InlineData("Scat", 50f, 4f)]
        [InlineData("Scat", 75f, 8.9443f)]
        [InlineData("Scat", 100f, 20f)]
        [InlineData("Fur", 0f, 2f)]
        [InlineData("Fur", 25f, 5f)]
        [InlineData("Fur", 50f, 8f)]
        [InlineData("Fur", 100f, 60f)]
        public void VisibleDaysRisesLinearlyToMasterThenGeometricallyTo100(string kind, float skill, float days)
        {
            TestWorld.Boot();
            // Enum.Parse fails the case if the kind name is not a ClueKind member.
            Assert.Equal(days, ClueObject.VisibleDays(Enum.Parse<ClueKind>(kind), skill), 3);
        }

        [Fact]
        public void VisibleDaysStaysAtMaxWithNoRangeBeyondMaster()
        {
            TestWorld.Boot();
            float master = PfConfig.MasterSkill.Value, legend = PfConfig.FootprintDaysLegend.Value;
            try
            {
                // With master at 100, a skill of 50 is halfway along the linear part, giving
                // 1.525. A skill of 100 gives the master value of 3, not the legend value.
                PfConfig.MasterSkill.Value = 100f;
                Assert.Equal(1.525f, ClueObject.VisibleDays(ClueKind.Footprint, 50f), 3);
                Assert.Equal(3f, ClueObject.VisibleDays(ClueKind.Footprint, 100f), 3);
                // Master is restored before the next check, so only the legend changes there.
                PfConfig.MasterSkill.Value = master;
                // A legend value of 2 lies below the master value of 3, and the curve then stays
                // at 3 above master.
                PfConfig.FootprintDaysLegend.Value = 2f;
                Assert.Equal(3f, ClueObject.VisibleDays(ClueKind.Footprint, 90f), 3);
            }
            finally
            {
                PfConfig.MasterSkill.Value = master;
                PfConfig.FootprintDaysLegend.Value = legend;
            }
        }

        /// <summary>
        /// The cases put the switch from coarse to precise readings between skill 14 and 15 for
        /// scat, and between 19 and 20 for footprints. A precise reading of 38.4 h is 1.6 days,
        /// which is printed as "about 2 days". Fur gives no age at all.
        /// </summary>
        [Theory]
        [InlineData("Footprint", 0f, 1f, "You study the tracks. They look fresh.")]
        [InlineData("Footprint", 19f, 5f, "You study the tracks. They look a few hours old.")]
        [InlineData("Scat", 14f, 30f, "You study the droppings. It looks about a day old.")]
        [InlineData("Scat", 14f, 60f, "You study the droppings. It looks old.")]
        [InlineData("Scat", 15f, 5f, "You study the droppings. It looks about 5 hours old.")]
        [InlineData("Footprint", 20f, 0.5f, "You study the tracks. They look less than an hour old.")]
        [InlineData("Footprint", 30f, 30f, "You study the tracks. They look about 30 hours old.")]
        [InlineData("Footprint", 50f, 38.4f, "You study the tracks. They look about 2 days old.")]
        [InlineData("Fur", 50f, 5f, "You study the fur.\n")]
        public void StudyReadsTheAgeCoarselyBelowTheSkillThresholdAndPreciselyAbove(string kind, float skill, float hours, string expected)
        {
            HashSet<ClueObject> before = Setup(skill);
            float scatMin = PfConfig.ScatDaysMin.Value;
            // A young world cannot hold a clue older than itself.
            if (GameTime.NowSeconds < 5000) { TestWorld.Run("skiptime 5000"); }
            try
            {
                // Scat read coarsely must stay visible for more than two days to read "old".
                PfConfig.ScatDaysMin.Value = 3f;
                // Spawned 4 m from the player, so it is the only new clue and is within reach.
                ClueRegistry.Spawn(Enum.Parse<ClueKind>(kind), Species.Get("Deer"), GameWorld.OnGround(-150f, -146f), Vector3.forward, false, 1);
                ClueObject clue = Assert.Single(NewClues(before));
                // Hours become game seconds through the day length. For example, 30 h is 1.25 days
                // before now.
                clue.GetComponent<ZNetView>().GetZDO().Set(ClueObject.s_time, GameTime.TicksFromNow(-hours / 24.0 * GameTime.DayLength));
                // The step lets the clue pick up the rewritten time before it is studied.
                GameWorld.Step(GameWorld.FrameTime);
                string said = Capture(() => Assert.True(clue.Interact(Me, false, false)));
                // Interact must succeed. Carriage returns are stripped so the match also holds
                // where the console writes \r\n.
                Assert.Contains("[Center] " + expected, said.Replace("\r", ""));
            }
            finally
            {
                PfConfig.ScatDaysMin.Value = scatMin;
                CleanUp(before);
            }
        }

        [Fact]
        public void EachClientKeepsOnlyTheNewestFootprintsUpToTheCap()
        {
            HashSet<ClueObject> before = Setup(0f);
            int cap = PfConfig.MaxFootprintsPerClient.Value;
            try
            {
                PfConfig.MaxFootprintsPerClient.Value = 3;
                for (int i = 0; i < 5; i++)
                {
                    // Five prints at x = -150 to -146, spawned oldest first.
                    ClueRegistry.Spawn(ClueKind.Footprint, Species.Get("Deer"), GameWorld.OnGround(-150f + i, -146f), Vector3.forward, false, 1);
                }
                GameWorld.Step(GameWorld.FrameTime);
                float[] xs = NewClues(before).Select(c => c.transform.position.x).OrderBy(x => x).ToArray();
                // With a cap of 3, the two oldest (-150 and -149) are gone and the three newest
                // remain.
                Assert.Equal(new[] { -148f, -147f, -146f }, xs);
            }
            finally
            {
                PfConfig.MaxFootprintsPerClient.Value = cap;
                CleanUp(before);
            }
        }

        /// <summary>
        /// No argument and "all" both drop every kind. Kind names match regardless of case. An
        /// unknown kind drops nothing. Without cheats the command is refused.
        /// </summary>
        [Theory]
        [InlineData("pf_drop", true, "Deer dropped 3 clue(s).", "Footprint,Fur,Scat")]
        [InlineData("pf_drop all", true, "Deer dropped 3 clue(s).", "Footprint,Fur,Scat")]
        [InlineData("pf_drop Scat", true, "Deer dropped 1 clue(s).", "Scat")]
        [InlineData("pf_drop footprint", true, "Deer dropped 1 clue(s).", "Footprint")]
        [InlineData("pf_drop feathers", true, "Nothing dropped: ", "")]
        [InlineData("pf_drop fur", false, "Cheats are not enabled", "")]
        public void PfDropDropsTheNamedClueKindsFromTheNearestAnimal(string line, bool cheat, string expected, string kinds)
        {
            HashSet<ClueObject> before = Setup(50f);
            GameObject deer = Spawn("Deer", -150f, -145f);
            bool wasCheat = Terminal.m_cheat;
            try
            {
                // A short wait lets the deer emit whatever it does on its own. Those clues are
                // then added to the snapshot, so only the command's clues are counted.
                TestWorld.Run("wait 0.05");
                before.UnionWith(NewClues(before));
                Terminal.m_cheat = cheat;
                Assert.Contains(expected, TestWorld.Run(line));
                // The kinds are sorted before joining, so the order in which they were dropped
                // does not matter.
                Assert.Equal(kinds, string.Join(",", NewClues(before).Select(c => c.m_kind.ToString()).OrderBy(k => k)));
            }
            finally
            {
                Terminal.m_cheat = wasCheat;
                CleanUp(before, deer);
            }
        }

        [Fact]
        public void NoCluesAreLeftWithNoPlayerInEmitRange()
        {
            HashSet<ClueObject> before = Setup(50f);
            // The deer starts 30 m from the player.
            GameObject deer = Spawn("Deer", -150f, -120f);
            float range = PfConfig.EmitRange.Value;
            try
            {
                // With a 5 m emit range no clue appears in 20 s. After the range is restored,
                // footprints appear in the next 20 s, which shows the range alone held them back.
                PfConfig.EmitRange.Value = 5f;
                TestWorld.Run("wait 20");
                Assert.Empty(NewClues(before));
                PfConfig.EmitRange.Value = range;
                TestWorld.Run("wait 20");
                Assert.Contains(NewClues(before), c => c.m_kind == ClueKind.Footprint);
            }
            finally
            {
                PfConfig.EmitRange.Value = range;
                CleanUp(before, deer);
            }
        }
    }
}
