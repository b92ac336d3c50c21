/*
 * Tests marking trees and rocks: Place puts the player at (-200, 200) looking north, clears the
 * inventory and spawns a prefab a couple of metres ahead, and Click aims at the object and sends
 * keys through the test console, returning what was printed. Stripes parses the mark string stored
 * on the object's ZDO, and Cubes reads the colours of the marks rebuilt on the object. Together
 * they cover storing, paying for and reloading a stripe, how stripes fill rows and give way,
 * recolouring, cycling the material, and every case where nothing may be marked. Each test removes
 * its objects in finally so the next starts on a clear spot.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Trails;
using ValheimStandIn;
using Xunit;

namespace ValheimPathfinder.Tests
{
    // Marks on trees and rocks, worked around (-200, 200); the player stands there looking north (+z).
    public class MarkTests
    {
        /// <summary>
        /// Compared with the first number of each stored stripe entry.
        /// </summary>
        private const int Coal = 0, Mushroom = 2, Thistle = 6;   // the mod's material indices

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// The inventory is emptied on every call so each test's give commands set exact counts;
        /// the loop walks a copy because it removes items from the inventory as it goes.
        /// </summary>
        private static GameObject Place(string prefab, float z = 202f)
        {
            TestWorld.Run("goto -200 200", "look -200 33.5 210");
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().ToList()) Me.GetInventory().RemoveItem(item, item.m_stack);
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), GameWorld.OnGround(-200f, z), Quaternion.identity);
        }

        /// <summary>
        /// Destroys through ZNetView.Destroy so the ZDO goes as well, then steps one frame so the
        /// deferred Unity destroy happens; if the object is unloaded at that moment no instance is
        /// found and its ZDO stays.
        /// </summary>
        private static void Remove(ZDO zdo)
        {
            GameObject go = ZNetScene.instance.FindInstance(zdo);
            if (go) go.GetComponent<ZNetView>().Destroy();
            GameWorld.Step(GameWorld.FrameTime);
        }

        /// <summary>Aims at the object's near side, up metres above its foot, and presses the keys.</summary>
        private static string Click(GameObject go, float up, string keys = "Mouse1")
        {
            // The -0.3 m offset in z aims just south of the object's position, at the side that
            // faces the player.
            GameWorld.Aim(go.transform.position + new Vector3(0f, up, -0.3f));
            return TestWorld.Run("key " + keys);
        }

        /// <summary>
        /// Entries are split on ";" and their fields on ",", parsed with the invariant culture;
        /// field 0 is the material, fields 1 to 3 the position and field 7 the row. An entry
        /// "0,-200.1,33.6,201.7,a,b,c,1" gives material 0, position (-200.1, 33.6, 201.7) and row
        /// 1.
        /// </summary>
        private static List<(int mat, Vector3 pos, int row)> Stripes(ZDO zdo) =>
            zdo.GetString(TreeMarks.s_marks, "").Split(';').Where(e => e.Length > 0).Select(e =>
            {
                float[] f = e.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return ((int)f[0], new Vector3(f[1], f[2], f[3]), (int)f[7]);
            }).ToList();

        /// <summary>
        /// One renderer per stripe under the "pf_marks" child, as the tests compare its count with
        /// the stripe count.
        /// </summary>
        private static Color[] Cubes(GameObject go) =>
            go.transform.Find("pf_marks").GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial.color).ToArray();

        [Theory]
        [InlineData("Beech1", 1.6f)]        // TreeBase
        [InlineData("rock4_copper", 1.1f)]  // MineRock5
        [InlineData("MineRock_Tin", 0.3f)]  // MineRock
        [InlineData("Rock_3", 0.7f)]        // Destructible named like a rock
        [InlineData("stubbe", 0.5f)]        // tree-type Destructible
        public void PaintedStripeIsStoredCostsOneItemAndIsRebuiltWhenTheObjectLoadsAgain(string prefab, float up)
        {
            GameObject go = Place(prefab);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            try
            {
                // Forgetting that the tip was seen and how many marks were made lets the marking
                // tip show again once coal is carried.
                Me.m_seenTutorials.Remove(RavenTips.Marking);
                Me.m_customData.Remove("pf_marksMade");
                Assert.Contains("Raven: Marking trails", TestWorld.Run("give Coal 3", "wait 4"));

                Assert.Contains("Marked with coal (black). Shift + right mouse changes the material", Click(go, up));
                Assert.Equal(Coal, Assert.Single(Stripes(zdo)).mat);
                Assert.Equal(2, Me.GetInventory().CountItems("Coal"));

                // At x = -500 the object is 300 m away, beyond ZNetScene's 128 m range, so it is
                // unloaded; coming back re-creates it from its kept ZDO as a new object.
                TestWorld.Run("goto -500 200", "wait 1");
                Assert.Null(ZNetScene.instance.FindInstance(zdo));
                TestWorld.Run("goto -200 200", "wait 1");
                GameObject again = ZNetScene.instance.FindInstance(zdo);
                Assert.True(again && again != go);
                // The rebuilt cube's red channel must match the coal colour to three decimal
                // places, which proves the stripe was rebuilt from the stored string.
                Assert.Equal(0.06f, Assert.Single(Cubes(again)).r, 3);
            }
            finally { Remove(zdo); }
        }

        [Fact]
        public void ClickingAStripeAddsBesideItAFreshClickOpensARowAndTheOldestGivesWay()
        {
            GameObject tree = Place("Beech1");
            ZDO zdo = tree.GetComponent<ZNetView>().GetZDO();
            try
            {
                TestWorld.Run("give Coal 10");
                Click(tree, 1.6f);
                Click(tree, 1.6f);
                var s = Stripes(zdo);
                // Two clicks at the same height share row 0 and sit side by side, 0.07 to 0.1 m
                // apart.
                Assert.Equal(new[] { 0, 0 }, s.Select(x => x.row));
                Assert.Equal(s[0].pos.y, s[1].pos.y, 2);
                Assert.InRange(Vector3.Distance(s[0].pos, s[1].pos), 0.07f, 0.1f);
                // The player faces +z, so larger x is to the viewer's right.
                Assert.True(s[1].pos.x > s[0].pos.x);   // to the viewer's right
                Vector3 second = s[1].pos;

                // A lower click starts a second row.
                Click(tree, 1.0f);
                Assert.Equal(new[] { 0, 0, 1 }, Stripes(zdo).Select(x => x.row));
                Click(tree, 1.0f);   // full: the oldest stripe of the other row gives way
                s = Stripes(zdo);
                Assert.Equal(new[] { 0, 1, 1 }, s.Select(x => x.row));
                Assert.Equal(second, s[0].pos);
                // After five clicks five coal are spent but only three stripes remain, so each
                // object keeps at most three.
                Click(tree, 0.4f);   // a fresh row: the oldest stripe gives way
                Assert.Equal(new[] { 1, 1, 2 }, Stripes(zdo).Select(x => x.row));
                Assert.Equal(5, 10 - Me.GetInventory().CountItems("Coal"));
                Assert.Equal(3, Cubes(tree).Length);
            }
            finally { Remove(zdo); }
        }

        [Fact]
        public void RowRunningOffTheEdgeHasNoRoomAndCostsNothing()
        {
            // Aiming 0.9 m right of the centre starts the row near the right edge, so two stripes
            // fit and the third would run past it.
            GameObject rock = Place("Rock_3");   // 2 m wide: its right edge is at x = -199
            ZDO zdo = rock.GetComponent<ZNetView>().GetZDO();
            try
            {
                TestWorld.Run("give Coal 5");
                GameWorld.Aim(rock.transform.position + new Vector3(0.9f, 0.7f, -1f));
                TestWorld.Run("key Mouse1", "key Mouse1");
                string before = zdo.GetString(TreeMarks.s_marks, "");
                Assert.Contains("No room for another stripe there.", TestWorld.Run("key Mouse1"));
                Assert.Equal(before, zdo.GetString(TreeMarks.s_marks, ""));
                Assert.Equal(2, Stripes(zdo).Count);
                // Five coal given, two stripes made, so three remain: the refused click cost
                // nothing.
                Assert.Equal(3, Me.GetInventory().CountItems("Coal"));
            }
            finally { Remove(zdo); }
        }

        [Fact]
        public void AFullRowIsRecolouredOldestFirstInPlace()
        {
            GameObject tree = Place("Beech1");
            ZDO zdo = tree.GetComponent<ZNetView>().GetZDO();
            try
            {
                // Three coal fill the row at 1.6 m and use up all the coal.
                TestWorld.Run("give Coal 3");
                for (int i = 0; i < 3; i++) Click(tree, 1.6f);
                Vector3[] at = Stripes(zdo).Select(x => x.pos).ToArray();
                TestWorld.Run("give Thistle 2");
                // With coal gone, marking falls back to thistle, the first material in the
                // inventory, and recolours the oldest stripe.
                Click(tree, 1.6f);
                Assert.Contains("Marked with thistle (purple)", Click(tree, 1.6f));
                var s = Stripes(zdo);
                // Each recoloured stripe keeps its place but moves to the end of the list as the
                // newest, so at[0] and at[1] come after at[2].
                Assert.Equal(new[] { at[2], at[0], at[1] }, s.Select(x => x.pos));
                Assert.Equal(new[] { Coal, Thistle, Thistle }, s.Select(x => x.mat));
                Assert.Equal(new[] { 0, 0, 0 }, s.Select(x => x.row));
                // Only the two thistle stripes have a blue channel above 0.5.
                Assert.Equal(2, Cubes(tree).Count(c => c.b > 0.5f));
                Assert.Equal(0, Me.GetInventory().CountItems("Thistle"));
            }
            finally { Remove(zdo); }
        }

        [Fact]
        public void CycleSelectsCarriedMaterialsInFixedOrderThenWrapsToInventoryOrder()
        {
            GameObject tree = Place("Beech1");
            ZDO zdo = tree.GetComponent<ZNetView>().GetZDO();
            try
            {
                // Inventory order is thistle, mushroom, coal, while the fixed cycling order runs
                // coal, mushroom, thistle.
                TestWorld.Run("give Thistle 3", "give Mushroom 1", "give Coal 2");   // thistle first in the inventory
                string wrapped = "";
                // From the default choice the presses give coal, mushroom and thistle, and the
                // fourth wraps back to the first in the inventory; the cap of four presses makes a
                // missing wrap fail the assertion instead of looping on.
                for (int i = 0; i < 4 && !wrapped.Contains("first material"); i++) wrapped = Click(tree, 1.6f, "LeftShift+Mouse1");
                Assert.Contains("Marking with the first material in your inventory (now thistle (purple))", wrapped);
                Assert.Empty(Stripes(zdo));   // cycling never marks

                Assert.Contains("Marked with thistle (purple)", Click(tree, 1.6f));
                Assert.Contains("Marking with coal (black)", Click(tree, 1.6f, "LeftShift+Mouse1"));
                Assert.Contains("Marked with coal (black)", Click(tree, 1.0f));
                Assert.Contains("Marking with red mushroom (red)", Click(tree, 1.6f, "LeftShift+Mouse1"));
                // Each stripe goes at a new height, opening its own row.
                Assert.Contains("Marked with red mushroom (red)", Click(tree, 0.4f));
                Assert.Equal(new[] { Thistle, Coal, Mushroom }, Stripes(zdo).Select(x => x.mat));
                // The chosen material has run out: marking falls back to the first in the inventory.
                Assert.Contains("Marked with thistle (purple)", Click(tree, 2.2f));
                Assert.Contains("Marking with thistle (purple)", Click(tree, 1.6f, "LeftShift+Mouse1"));
                Assert.Contains("Marking with the first material", Click(tree, 1.6f, "LeftShift+Mouse1"));
                // Two coal less one stripe leaves one; three thistle less two stripes leaves one.
                Assert.Equal(1, Me.GetInventory().CountItems("Coal"));
                Assert.Equal(1, Me.GetInventory().CountItems("Thistle"));
            }
            finally { Remove(zdo); }
        }

        [Theory]
        [InlineData("terrain")]
        [InlineData("bush")]
        [InlineData("far")]
        [InlineData("no material")]
        [InlineData("place mode")]
        [InlineData("disabled")]
        public void NothingIsMarkedOffTargetOrWhenMarkingIsNotPossible(string situation)
        {
            // The "far" case puts the tree at z 204 instead of 202, two metres further from the
            // player.
            GameObject target = Place("Beech1", situation == "far" ? 204f : 202f);
            var zdos = new List<ZDO> { target.GetComponent<ZNetView>().GetZDO() };
            try
            {
                if (situation != "no material") TestWorld.Run("give Coal 2");
                if (situation == "bush")
                {
                    // The bush sits at z 201, between the player and the tree at the aimed height,
                    // so the click meets the bush first; being a Destructible not named like a
                    // rock, it must take no mark.
                    GameObject bush = new GameObject("Bush") { layer = LayerMask.NameToLayer("Default") };
                    bush.AddComponent<ZNetView>();
                    bush.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 1f);
                    bush.AddComponent<Destructible>();
                    bush.transform.position = GameWorld.OnGround(-200f, 201f) + Vector3.up * 1.6f;
                    zdos.Add(bush.GetComponent<ZNetView>().GetZDO());
                }
                if (situation == "place mode") Me.SetSelectedPiece(ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>());
                if (situation == "disabled") PfConfig.MarksEnabled.Value = false;
                string output = situation == "terrain"
                    ? TestWorld.Run("look -200 31.9 201.2", "key Mouse1")
                    : Click(target, 1.6f);

                Assert.DoesNotContain("Marked", output);
                // Only the case without material prints the hint naming the usable materials.
                Assert.Equal(situation == "no material", output.Contains("You need coal, bone, a mushroom, a dandelion or a thistle"));
                Assert.All(zdos, z => Assert.Empty(z.GetString(TreeMarks.s_marks, "")));
                // Coal is untouched everywhere: none was given in the "no material" case, and two
                // stay in every other case.
                Assert.Equal(situation == "no material" ? 0 : 2, Me.GetInventory().CountItems("Coal"));
            }
            finally
            {
                // Clears the placed piece and turns marking back on so later tests start with the
                // defaults, then removes the tree and any bush.
                Me.SetSelectedPiece(null);
                PfConfig.MarksEnabled.Value = true;
                zdos.ForEach(Remove);
            }
        }
    }
}
