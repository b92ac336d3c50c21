// Traps: build, bait, lure, catch, hold, release and reset, around (200, 200).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimPathfinder.Hunting;
using ValheimPathfinder.Roaming;
using ValheimPathfinder.Traps;
using ValheimStandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimPathfinder.Tests
{
    /// <summary>
    /// xUnit creates this class for each test and disposes it afterwards. Every test therefore
    /// starts at (200, 200) with the area within 45 m cleared, and ends with its wood removed and
    /// the area cleared again.
    /// </summary>
    public class TrapTests : System.IDisposable
    {
        private static Player Me => Player.m_localPlayer;

        private static Vector3 At(float x, float z) => GameWorld.OnGround(x, z);

        public TrapTests()
        {
            TestWorld.Run("goto 200 200", "env Clear");
            Clean();
        }

        public void Dispose()
        {
            Me.GetInventory().RemoveItem("Wood", Me.GetInventory().CountItems("Wood"));
            Clean();
        }

        // Everything in the area but the player goes.
        private static void Clean()
        {
            // The Instances list is copied first because destroying views changes it during the
            // loop. Only the player is spared.
            foreach (ZNetView v in ZNetScene.instance.Instances.ToList())
                if (v && v.gameObject != Me.gameObject && Utils.DistanceXZ(v.transform.position, At(200, 200)) < 45f) v.Destroy();
            GameWorld.Step(0.05f);
        }

        /// <summary>
        /// Creates the trap directly and writes the builder's skill and the bait into its ZDO,
        /// skipping building and baiting. An empty bait string means unbaited.
        /// </summary>
        private static HuntingTrap Trap(string prefab, float x, float z, float skill, string bait = "")
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At(x, z), Quaternion.identity);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set("pf_skill".GetStableHashCode(), skill);
            zdo.Set("pf_bait".GetStableHashCode(), bait);
            return go.GetComponent<HuntingTrap>();
        }

        private static Character Animal(string prefab, float x, float z, bool still = false)
        {
            var c = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At(x, z), Quaternion.identity).GetComponent<Character>();
            // Zero walk and run speed keep the animal standing on the trap.
            if (still) { c.m_walkSpeed = 0f; c.m_runSpeed = 0f; }
            return c;
        }

        /// <summary>
        /// A fixed amount at chance 1 makes the unscaled drop exactly n, so any change comes from
        /// scaling.
        /// </summary>
        private static List<CharacterDrop.Drop> Meat(int n) => new List<CharacterDrop.Drop>
            { new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("HareMeat"), m_amountMin = n, m_amountMax = n, m_chance = 1f } };

        private static ItemDrop.ItemData Item(string name)
        {
            Me.GetInventory().AddItem(name, 1);
            // Returns the first stack of that item, which may be an existing stack rather than the
            // single item just added.
            return Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab && i.m_dropPrefab.name == name);
        }

        [Fact]
        public void HareOnBaitedSnareIsKilledItsDropsScaledAndTheResetPaysHunting()
        {
            Me.m_skills.SetLevel(HuntingSkill.Type, 50f); // with the bait the snare surely springs
            // The look height is formatted in the invariant culture, so the console parses it.
            string y = At(202, 200).y.ToString(CultureInfo.InvariantCulture);
            string built = TestWorld.Run("give Wood 2", "give LeatherScraps 1", "build pf_trap_snare", $"look 202 {y} 200",
                "place", "wait 0.1", "give Raspberry 1", "useitem Raspberry", "spawn Hare 202 200");
            // The last character is the hare just spawned. Its drops become 4 meat, and "x2" below
            // shows the trap's scaling halved them.
            Character.GetAllCharacters().Last().GetComponent<CharacterDrop>().m_drops = Meat(4);
            // "use" on the sprung trap resets it, and the reset raises Hunting above 50.
            string caught = TestWorld.Run("wait 2", "nearby 3", "use");
            Assert.Contains("You bait the Small Twine Snare with Raspberries.", built);
            Assert.Contains("HareMeat(Clone) x2 ", caught);
            Assert.Contains("Sprung</color> (caught Hare)", caught);
            Assert.Contains("Small Twine Snare reset. You learn from the catch.", caught);
            Assert.True(Me.GetSkillLevel(HuntingSkill.Type) > 50f);
        }

        [Theory]
        [InlineData("pf_trap_snare", "Hare", true)]
        [InlineData("pf_trap_snare", "Deer", false)]
        [InlineData("pf_trap_net", "Deer", true)]
        [InlineData("pf_trap_heavysnare", "Lox", true)]
        public void OnlyAnAnimalOfTheTrapsSizeClassSetsItOff(string prefab, string animal, bool springs)
        {
            // The animal stands still on the trap, so one 1 s step is enough to trigger it when
            // the size class fits.
            HuntingTrap trap = Trap(prefab, 205, 200, 100f); // skill 100: a high-chance trap always springs
            Animal(animal, 205, 200, still: true);
            GameWorld.Step(1f);
            Assert.Equal(springs, !trap.IsArmed);
        }

        // The roll is the first random draw of a trigger: the seed puts it in [low, high].
        [Theory]
        [InlineData(0f, "", 0.76f, 0.94f, false)]
        [InlineData(0f, "Raspberry", 0.76f, 0.94f, true)]
        [InlineData(0f, "RawMeat", 0.76f, 0.94f, false)]  // bait a hare doesn't eat
        [InlineData(25f, "", 0.86f, 0.94f, false)]
        [InlineData(50f, "", 0.76f, 0.94f, true)]
        [InlineData(50f, "", 0.96f, 0.99f, false)]
        [InlineData(75f, "", 0.96f, 0.99f, true)]        // beyond master
        public void TheChanceAddsTheBuildersSkillAndFittingBait(float skill, string bait, float low, float high, bool springs)
        {
            HuntingTrap trap = Trap("pf_trap_box", 205, 200, skill, bait);
            Character hare = Animal("Hare", 210, 200);
            // The loop finds the first seed whose first Random.value lies in [low, high].
            // Reseeding with it makes that value the trigger's roll.
            int seed = 0;
            float r;
            do { Random.InitState(++seed); r = Random.value; }
            while (r < low || r > high);
            Random.InitState(seed);
            // The hare is 5 m off the trap, so only this direct request can trigger it.
            trap.RequestTrigger(hare);
            Assert.Equal(springs, hare.GetComponent<TrapVictim>().IsHeld);
        }

        [Fact]
        public void AHeldBoarStaysPutTamesFasterWhenFedAndIsFreedWhenTheHoldRunsOut()
        {
            HuntingTrap trap = Trap("pf_trap_net", 205, 200, 100f);
            Character boar = Animal("Boar", 205, 200);
            GameWorld.Step(1f);
            var victim = boar.GetComponent<TrapVictim>();
            Assert.True(victim.IsHeld);
            // Zero velocity while held shows the hold stops the animal's movement.
            Assert.Equal(Vector3.zero, boar.GetVelocity());   // its AI is stopped
            Assert.Contains("Holding Boar</color> (about 4 hours left)", trap.GetHoverText());

            // A raspberry 0.8 m away is within reach of the held boar.
            Object.Instantiate(ObjectDB.instance.GetItemPrefab("Raspberry"), At(205.8f, 200), Quaternion.identity);
            GameWorld.Step(3f);
            var tame = boar.GetComponent<Tameable>();
            Assert.False(tame.IsHungry());
            float before = tame.GetRemainingTime();
            GameWorld.Step(9f);
            // In 9 s of game time the taming time must fall by more than 14 s, which is the
            // doubled rate of 18 s.
            Assert.True(before - tame.GetRemainingTime() > 14f);   // fed and held: twice as fast
            // Moving the boar 2 m away is undone within one step, so the hold keeps it within 0.6
            // m of the trap.
            boar.transform.position = At(207, 200);
            GameWorld.Step(0.1f);
            Assert.True(Utils.DistanceXZ(boar.transform.position, trap.transform.position) <= 0.6f);

            // Skipping 300 s, then stepping, runs out the hold that the hover put at about 4
            // hours. The boar is freed and the trap shows sprung.
            TestWorld.Run("skiptime 300");
            GameWorld.Step(1f);
            Assert.False(victim.IsHeld);
            Assert.Contains("Sprung</color> (caught Boar)", trap.GetHoverText());
        }

        [Fact]
        public void APlacedTrapOfAnUnknownDefinitionRunsQuietly()
        {
            HuntingTrap template = ZNetScene.instance.GetPrefab("pf_trap_snare").GetComponent<HuntingTrap>();
            // Changing the prefab template means the instance gets the unknown definition. The
            // finally block restores it so other tests see a valid snare.
            template.m_definition = "pf_trap_gone";
            HuntingTrap trap;
            try { trap = Trap("pf_trap_snare", 205, 200, 0f); }
            finally { template.m_definition = "pf_trap_snare"; }
            Assert.Null(trap.Definition);
            // Two seconds of updates with no definition must log no exception, and the hover stays
            // empty.
            Assert.DoesNotContain("Exception", TestWorld.Run("wait 2"));
            Assert.Equal("", trap.GetHoverText());
        }

        [Fact]
        public void ReleaseFreesTheAnimalAndItIgnoresTheResetTrapFor30Seconds()
        {
            HuntingTrap trap = Trap("pf_trap_net", 205, 200, 100f);
            Character boar = Animal("Boar", 205, 200, still: true);
            GameWorld.Step(1f);
            var victim = boar.GetComponent<TrapVictim>();
            Assert.True(victim.IsHeld);
            // On a sprung trap a held press returns false. The plain press that follows releases
            // the animal and leaves the trap unarmed.
            Assert.False(trap.Interact(Me, true, false)); // a held press does nothing on a sprung trap

            Assert.True(trap.Interact(Me, false, false));
            Assert.False(victim.IsHeld);
            Assert.False(trap.IsArmed);

            // A second plain press rearms the trap while the freed boar is still standing on it.
            Assert.True(trap.Interact(Me, false, false));
            Assert.True(trap.IsArmed);
            GameWorld.Step(5f);
            // The boar ignores the trap for 30 s, so it is still armed after 5 s and sprung again
            // after 35 s.
            Assert.True(trap.IsArmed);    // it set this one off moments ago
            GameWorld.Step(30f);
            Assert.False(trap.IsArmed);
            Assert.True(victim.IsHeld);
        }

        [Fact]
        public void BaitIsLoadedTakenBackDroppedWhenFullAndRefused()
        {
            Inventory inv = Me.GetInventory();
            HuntingTrap trap = Trap("pf_trap_snare", 205, 200, 0f);
            // Wood is no food and appears in no bait list, so it is refused.
            Assert.False(trap.UseItem(Me, Item("Wood")));           // no food, in no bait list
            Assert.True(trap.UseItem(Me, Item("Flax")));            // no food, but in a bait list
            Assert.Contains("baited with Flax", trap.GetHoverText());
            Assert.True(trap.UseItem(Me, Item("Raspberry")));       // replaces the flax
            Assert.Contains("baited with Raspberries", trap.GetHoverText());
            // The bait model under the armed visuals is active while the trap is baited.
            Assert.True(trap.transform.Find("pf_armed/pf_bait").gameObject.activeSelf);

            int berries = inv.CountItems("Raspberry");
            // A held press takes the bait back into the inventory. A second held press finds
            // nothing to take.
            Assert.True(trap.Interact(Me, true, false));
            Assert.Equal(berries + 1, inv.CountItems("Raspberry"));
            Assert.False(trap.Interact(Me, true, false));           // nothing left to take

            inv.RemoveItem("Raspberry", inv.CountItems("Raspberry"));
            Assert.True(trap.UseItem(Me, Item("Raspberry")));
            // The inventory is filled with wood until AddItem fails, so the bait taken back must
            // be dropped at the player's feet.
            while (inv.AddItem("Wood", 50)) { }                     // no room left
            Assert.True(trap.Interact(Me, true, false));
            Assert.Contains(ItemDrop.s_instances, d => d && d.name.StartsWith("Raspberry")
                && Utils.DistanceXZ(d.transform.position, Me.transform.position) < 0.5f);
            inv.RemoveItem("Wood", inv.CountItems("Wood"));

            // The trap is disarmed through its RPC. Baiting then reports handled but does not use
            // up the berry, and the hover shows no bait.
            trap.GetComponent<ZNetView>().InvokeRPC("PF_SetArmed", false);
            berries = inv.CountItems("Raspberry");
            Assert.True(trap.UseItem(Me, Item("Raspberry")));       // "Reset the trap before baiting it."
            Assert.Equal(berries + 1, inv.CountItems("Raspberry"));
            Assert.DoesNotContain("baited", trap.GetHoverText());
        }

        /// <summary>
        /// Totals over 40 seeds must cover exactly [min, max]. For 3 × 0.5 = 1.5 that is 1 or 2.
        /// For 1 × 0.25 = 0.25 it is 0 or 1, where 0 removes the stack. A multiplier of 0 means no
        /// trap and leaves the drops untouched.
        /// </summary>
        [Theory]
        [InlineData(0f, 3, 3, 3)]      // no trap: untouched
        [InlineData(0.5f, 4, 2, 2)]
        [InlineData(1.5f, 4, 6, 6)]
        [InlineData(0.5f, 3, 1, 2)]    // 1.5: the half rounds up at random
        [InlineData(0.25f, 1, 0, 1)]   // 0 removes the stack
        public void TheDropPatchScalesEachStackByTheTrapsMultiplier(float mult, int amount, int min, int max)
        {
            Character hare = Animal("Hare", 205, 200);
            hare.GetComponent<ZNetView>().GetZDO().Set(TrapVictim.s_dropMult, mult);
            var drops = hare.GetComponent<CharacterDrop>();
            drops.m_drops = Meat(amount);
            var seen = new HashSet<int>();
            for (int seed = 1; seed <= 40; seed++)
            {
                Random.InitState(seed);
                seen.Add(drops.GenerateDropList().Sum(d => d.Value));
            }
            Assert.Equal(Enumerable.Range(min, max - min + 1), seen.OrderBy(n => n));
        }

        /// <summary>
        /// The base lure reach is 20 m, the net multiplies it by 1.2 and bait the animal eats by
        /// 1.5. A baited snare reaches 30 m, so a hare 25 m away is lured. Unbaited, or with bait
        /// it won't eat, the reach stays 20 m.
        /// </summary>
        [Theory]
        [InlineData("Hare", "pf_trap_snare", "Raspberry", 25f, true)]   // baited: 20 * 1.5 m, chance 1
        [InlineData("Hare", "pf_trap_snare", "", 25f, false)]           // unbaited: 20 m
        [InlineData("Hare", "pf_trap_snare", "RawMeat", 25f, false)]    // bait it doesn't eat
        [InlineData("Deer", "pf_trap_snare", "Raspberry", 5f, false)]   // another size class
        [InlineData("Deer", "pf_trap_net", "Raspberry", 30f, true)]     // 20 * 1.2 * 1.5 = 36 m
        [InlineData("Boar", "pf_trap_net", "Dandelion", 30f, true)]     // its own eat list
        [InlineData("Boar", "pf_trap_net", "RawMeat", 30f, true)]       // its diet's list
        [InlineData("Wolf", "pf_trap_net", "Raspberry", 30f, false)]
        public void AnAnimalIsLuredByATrapOfItsSizeWithinReachFartherWithBaitItEats(string animal, string prefab, string bait, float dist, bool lured)
        {
            HuntingTrap trap = Trap(prefab, 185 + dist, 200, 0f, bait);
            // A second trap 2 m farther out checks that the nearer trap is the one chosen.
            Trap(prefab, 187 + dist, 200, 0f, bait);  // the nearer one wins
            Character c = Animal(animal, 185, 200);
            // The boar is given an eat list holding only Dandelion, so that case tests bait from
            // its own list.
            if (animal == "Boar") c.GetComponent<MonsterAI>().m_consumeItems = new List<ItemDrop> { ObjectDB.instance.GetItemPrefab("Dandelion").GetComponent<ItemDrop>() };
            Assert.Equal(lured ? trap : null, HuntingTrap.FindLure(c, c.transform.position));
            // After one step a lured animal's roaming centre is exactly the trap position, and
            // Describe names the lure.
            GameWorld.Step(0.1f);
            var brain = c.GetComponent<RoamingBrain>();
            Assert.Equal(lured, brain.TryGetCentre(out Vector3 centre) && centre == trap.transform.position);
            if (lured) Assert.Contains("lured to a trap", brain.Describe());
        }
    }
}
