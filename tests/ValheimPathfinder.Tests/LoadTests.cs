using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using ValheimPathfinder.Core;
using ValheimPathfinder.Hunting;
using ValheimPathfinder.Traps;
using ValheimStandIn;
using Xunit;

namespace ValheimPathfinder.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Keys that must be present in each section; the file may hold more, since each list only
        /// has to be a subset of what is read.
        /// </summary>
        private static readonly Dictionary<string, string[]> s_settings = new Dictionary<string, string[]>
        {
            ["1 - Tracking"] = new[] { "Enabled", "EmitRange", "MaxFootprintsPerClient", "FootprintSpacing",
                "ScatPerDay", "FurPerDay", "MasterSkill", "FurVisibleDaysAtUnlock", "FurVisibleDaysAtMax",
                "ScatVisibleDaysAtUnlock", "ScatVisibleDaysAtMax", "FootprintVisibleDaysAtUnlock",
                "FootprintVisibleDaysAtMax", "FurVisibleDaysAt100", "ScatVisibleDaysAt100",
                "FootprintVisibleDaysAt100", "SkillGainMultiplier" },
            ["2 - Frequency trails"] = new[] { "Enabled", "CellSize", "StepsToPath", "MinSecondsBetweenVisits",
                "DecayDays", "PaintRadius", "AvoidBuildingsRadius" },
            ["3 - Marks"] = new[] { "Enabled", "MarkKey", "CycleMarkKey" },
            ["4 - Conscious roaming"] = new[] { "Enabled", "MaxPoiDistance", "PathPreference" },
            ["5 - Traps"] = new[] { "Enabled", "SmallCreatures", "BaitHerbivore", "BaitOmnivore", "BaitCarnivore",
                "BaitBird", "MediumCreatures", "LargeCreatures" },
        };

        /// <summary>
        /// Reads the config file as plain INI text: a line starting with "[" opens a section named
        /// without its brackets, and every later line that is not a "#" comment and holds "=" adds
        /// the trimmed text before the first "=" as a key. For example "EmitRange = 70" under "[1 -
        /// Tracking]" adds "EmitRange" to that section. Lines before the first section are skipped,
        /// and a repeated section name replaces the earlier key set.
        /// </summary>
        private static Dictionary<string, HashSet<string>> ReadConfig()
        {
            var sections = new Dictionary<string, HashSet<string>>();
            HashSet<string> keys = null;
            foreach (string raw in File.ReadAllLines(TestWorld.ConfigFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) { sections[line.Trim('[', ']')] = keys = new HashSet<string>(); }
                else if (keys != null && !line.StartsWith("#") && line.Contains('=')) { keys.Add(line.Split('=')[0].Trim()); }
            }
            return sections;
        }

        /// <summary>
        /// Counts patched methods that carry at least one patch owned by this plugin's GUID, so
        /// patches made by anything else do not count.
        /// </summary>
        private static int OurPatches() =>
            Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGUID));

        [Fact]
        public void LoadRegistersSettingsSkillCommandsPrefabsTrapsAndLessons()
        {
            TestWorld.Boot();

            Dictionary<string, HashSet<string>> file = ReadConfig();
            foreach (var section in s_settings)
            {
                Assert.True(file.ContainsKey(section.Key), section.Key);
                Assert.Subset(file[section.Key], new HashSet<string>(section.Value));
            }

            Assert.True(Skills.TryGetType("Hunting", out Skills.SkillType hunting));
            Assert.Equal(hunting, HuntingSkill.Type);
            Assert.True(Terminal.commands.ContainsKey("pf_inspect"));
            Assert.True(Terminal.commands["pf_drop"].IsCheat);

            foreach (string prefab in new[] { "pf_clue_footprint", "pf_clue_scat", "pf_clue_fur" })
            {
                Assert.NotNull(ZNetScene.instance.GetPrefab(prefab));
            }
            Assert.Contains(ObjectDB.instance.m_terrainOps, op => op.name == "pf_trail_op");

            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>();
            var traps = hammer.m_itemData.m_shared.m_buildPieces.m_pieces
                .Select(go => go.GetComponent<Piece>()).Where(p => p.m_category == "Traps").ToList();
            // Only pieces in the "Traps" category are counted, so other hammer pieces do not
            // affect the number.
            Assert.Equal(12, traps.Count);
            var workbench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            foreach (Piece piece in traps)
            {
                // Every trap piece must have a definition under its prefab name, or the dictionary
                // lookup throws and the test fails; the cost is compared as an ordered list of
                // (item name, amount) pairs, so the order of the resources matters too.
                TrapDefinition def = TrapRegistry.Definitions[piece.name];
                Assert.Equal(def.Name, piece.m_name);
                Assert.Equal(def.Cost, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)).ToArray());
                Assert.Same(workbench, piece.m_craftingStation);
            }

            var lessons = Tutorial.instance.m_texts.Where(t => t.m_name.StartsWith("pf_tip_")).ToList();
            Assert.Equal(10, lessons.Count);
        }

        [Fact]
        public void ReloadReadsEditedSettingAndDestroyRemovesPatches()
        {
            TestWorld.Boot();
            Assert.True(OurPatches() > 0);
            string text = File.ReadAllText(TestWorld.ConfigFile);
            // The replace only matches the exact text "EmitRange = 70"; if the file spells it
            // otherwise nothing changes and the check for 55 below fails.
            File.WriteAllText(TestWorld.ConfigFile, text.Replace("EmitRange = 70", "EmitRange = 55"));

            // The Where drops plugins whose objects are already destroyed, and since Unity's
            // Object.Destroy takes effect only after the frame, one step runs before the patches
            // are counted.
            foreach (var plugin in Chainloader.Plugins.Where(p => p)) { UnityEngine.Object.Destroy(plugin.gameObject); }
            GameWorld.Step(0.05f);
            Assert.Equal(0, OurPatches());

            Chainloader.LoadPlugin(TestWorld.PluginDll);
            Assert.Equal(55f, PfConfig.EmitRange.Value);
            Assert.True(OurPatches() > 0);
            // Puts the setting back to its starting value so whatever runs next in the same
            // process sees 70 again.
            PfConfig.EmitRange.Value = 70f;
        }
    }
}
