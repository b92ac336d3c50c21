/*
 * Declares the mod's settings as static BepInEx config entries and fills them all in one call to
 * Bind, which has to run before any code reads an entry's Value, since each field stays null until
 * then. Every setting except the two marking keys goes through Synced, which attaches
 * ConfigurationManagerAttributes with IsAdminOnly set. The numbered section names group entries by
 * feature. Each section and key string pair names a stored value in the config file, so changing
 * either string makes BepInEx read and write a different entry.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimPathfinder.Core
{
    internal static class PfConfig
    {
        // 1 - Tracking
        public static ConfigEntry<bool> TrackingEnabled;
        /// <summary>
        /// Distance in metres from a player, per its description; read as a float with no range
        /// check here.
        /// </summary>
        public static ConfigEntry<float> EmitRange;
        /// <summary>
        /// A count, not a distance: the description promises oldest-first removal once one client
        /// owns more than this many footprints.
        /// </summary>
        public static ConfigEntry<int> MaxFootprintsPerClient;
        public static ConfigEntry<float> FootprintSpacing;
        public static ConfigEntry<float> ScatPerDay;
        public static ConfigEntry<float> FurPerDay;

        // Hunting level at which every skill effect is at its best: the
        // master level the other descriptions refer to.
        public static ConfigEntry<float> MasterSkill;

        /// <summary>
        /// Each clue kind has three lifetime tiers: Min at Hunting 0, Max at the MasterSkill level
        /// and Legend at Hunting 100. The config keys do not match these field names: FurDaysMin is
        /// stored as FurVisibleDaysAtUnlock, FurDaysMax as FurVisibleDaysAtMax and FurDaysLegend as
        /// FurVisibleDaysAt100, and likewise for scat and footprints.
        /// </summary>
        public static ConfigEntry<float> FurDaysMin, FurDaysMax, FurDaysLegend;
        public static ConfigEntry<float> ScatDaysMin, ScatDaysMax, ScatDaysLegend;
        public static ConfigEntry<float> FootprintDaysMin, FootprintDaysMax, FootprintDaysLegend;

        public static ConfigEntry<float> SkillGainMultiplier;

        // 2 - Frequency trails
        public static ConfigEntry<bool> TrailsEnabled;
        /// <summary>
        /// Together with StepsToPath and MinSecondsBetweenVisits, this sets how fast paths form. By
        /// their descriptions, at the defaults one character loitering in a single 2 m cell is
        /// counted at 0, 20, 40, 60 and 80 seconds, so it needs at least 80 seconds to make the 5
        /// visits.
        /// </summary>
        public static ConfigEntry<float> TrailCellSize;
        public static ConfigEntry<int> StepsToPath;
        public static ConfigEntry<float> MinSecondsBetweenVisits;
        public static ConfigEntry<float> TrailDecayDays;
        public static ConfigEntry<float> TrailPaintRadius;
        public static ConfigEntry<float> AvoidBuildingsRadius;

        // 3 - Marks
        public static ConfigEntry<bool> MarksEnabled;
        /// <summary>
        /// Both keys default to Mouse1, and CycleMarkKey adds LeftShift as a modifier, so the two
        /// defaults differ only by Shift.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> MarkKey;
        public static ConfigEntry<KeyboardShortcut> CycleMarkKey;

        // 4 - Conscious roaming
        public static ConfigEntry<bool> RoamingEnabled;
        public static ConfigEntry<float> MaxPoiDistance;
        public static ConfigEntry<float> PathPreference;

        // 5 - Traps
        public static ConfigEntry<bool> TrapsEnabled;
        public static ConfigEntry<string> SmallCreatures;
        public static ConfigEntry<string> MediumCreatures;
        public static ConfigEntry<string> LargeCreatures;
        public static ConfigEntry<string> BaitHerbivore;
        public static ConfigEntry<string> BaitOmnivore;
        public static ConfigEntry<string> BaitCarnivore;
        public static ConfigEntry<string> BaitBird;

        /// <summary>
        /// Call once with the plugin's ConfigFile. BepInEx's Bind returns the value already saved
        /// under a section and key when there is one, so the defaults given here apply only when
        /// the file has no entry yet.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            TrackingEnabled = Synced(cfg, "1 - Tracking", "Enabled", true,
                "Animals leave fur, scat and footprints.");
            EmitRange = Synced(cfg, "1 - Tracking", "EmitRange", 70f,
                "Animals only leave clues while a player is within this many metres.");
            MaxFootprintsPerClient = Synced(cfg, "1 - Tracking", "MaxFootprintsPerClient", 400,
                "Cap on footprints owned by one client. Oldest are removed first.");
            FootprintSpacing = Synced(cfg, "1 - Tracking", "FootprintSpacing", 3.5f,
                "Metres between footprints (scaled by species size, longer when running).");
            ScatPerDay = Synced(cfg, "1 - Tracking", "ScatPerDay", 1f,
                "Average scat drops per animal per in-game day.");
            FurPerDay = Synced(cfg, "1 - Tracking", "FurPerDay", 1f,
                "Average fur drops (grooming) per animal per in-game day.");
            MasterSkill = Synced(cfg, "1 - Tracking", "MasterSkill", 50f,
                "Hunting level at which every skill effect is at its best (clue " +
                "lifetimes, fur size, trap bonus). 30 is a good hunter, 40 an " +
                "expert, 50 a master; higher levels add nothing more.");
            // The Unlock tier comes first in each clue kind, so its defaults are the shortest
            // lifetimes: 2 days for fur, 1 for scat and 0.05 for footprints.
            FurDaysMin = Synced(cfg, "1 - Tracking", "FurVisibleDaysAtUnlock", 2f,
                "In-game days fur stays visible at Hunting 0 (every clue can be " +
                "seen from the start).");
            FurDaysMax = Synced(cfg, "1 - Tracking", "FurVisibleDaysAtMax", 8f,
                "In-game days fur stays visible at the master level (MasterSkill).");
            ScatDaysMin = Synced(cfg, "1 - Tracking", "ScatVisibleDaysAtUnlock", 1f,
                "In-game days scat stays visible at Hunting 0.");
            ScatDaysMax = Synced(cfg, "1 - Tracking", "ScatVisibleDaysAtMax", 4f,
                "In-game days scat stays visible at the master level (MasterSkill).");
            FootprintDaysMin = Synced(cfg, "1 - Tracking", "FootprintVisibleDaysAtUnlock", 0.05f,
                "In-game days footprints stay visible at Hunting 0.");
            FootprintDaysMax = Synced(cfg, "1 - Tracking", "FootprintVisibleDaysAtMax", 3f,
                "In-game days footprints stay visible at the master level (MasterSkill).");
            // The Legend tiers extend well past the master tier. With the defaults, fur grows from
            // 8 days at MasterSkill 50 to 60 days at Hunting 100.
            FurDaysLegend = Synced(cfg, "1 - Tracking", "FurVisibleDaysAt100", 60f,
                "In-game days fur stays visible at Hunting 100. Between the " +
                "master level and 100 it grows smoothly from FurVisibleDaysAtMax.");
            ScatDaysLegend = Synced(cfg, "1 - Tracking", "ScatVisibleDaysAt100", 20f,
                "In-game days scat stays visible at Hunting 100.");
            FootprintDaysLegend = Synced(cfg, "1 - Tracking", "FootprintVisibleDaysAt100", 10f,
                "In-game days footprints stay visible at Hunting 100. Busy areas " +
                "may still lose old prints to MaxFootprintsPerClient.");
            SkillGainMultiplier = Synced(cfg, "1 - Tracking", "SkillGainMultiplier", 1f,
                "Multiplier on Hunting XP from studying clues and traps.");

            TrailsEnabled = Synced(cfg, "2 - Frequency trails", "Enabled", true,
                "Repeated traffic wears dirt paths into the ground.");
            TrailCellSize = Synced(cfg, "2 - Frequency trails", "CellSize", 2f,
                "Size in metres of one trail cell.");
            StepsToPath = Synced(cfg, "2 - Frequency trails", "StepsToPath", 5,
                "Visits to a cell before it becomes a path.");
            MinSecondsBetweenVisits = Synced(cfg, "2 - Frequency trails", "MinSecondsBetweenVisits", 20f,
                "A character standing around in one cell only counts once per this many seconds.");
            TrailDecayDays = Synced(cfg, "2 - Frequency trails", "DecayDays", 2f,
                "In-game days without traffic before a cell's count resets.");
            TrailPaintRadius = Synced(cfg, "2 - Frequency trails", "PaintRadius", 1.1f,
                "Radius of the painted path.");
            AvoidBuildingsRadius = Synced(cfg, "2 - Frequency trails", "AvoidBuildingsRadius", 3f,
                "No paths painted within this distance of player-built pieces. 0 disables.");

            MarksEnabled = Synced(cfg, "3 - Marks", "Enabled", true,
                "Mark trees and rocks with stripes.");
            // The key bindings use the plain cfg.Bind overload rather than Synced, so they carry
            // no ConfigurationManagerAttributes.
            MarkKey = cfg.Bind("3 - Marks", "MarkKey", new KeyboardShortcut(KeyCode.Mouse1),
                "Paint a stripe on the tree or rock you are looking at.");
            CycleMarkKey = cfg.Bind("3 - Marks", "CycleMarkKey", new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftShift),
                "Cycle the marking material.");

            RoamingEnabled = Synced(cfg, "4 - Conscious roaming", "Enabled", true,
                "Animals follow a daily routine between water, grazing and bedding spots.");
            MaxPoiDistance = Synced(cfg, "4 - Conscious roaming", "MaxPoiDistance", 90f,
                "How far from its spawn point an animal looks for water, meadows and cover.");
            // The ConfigDescription built in Synced passes no acceptable-value range, so the 0-1
            // range in the description is not enforced when the value is bound.
            PathPreference = Synced(cfg, "4 - Conscious roaming", "PathPreference", 0.6f,
                "Chance (0-1) an animal moves its next target onto a nearby path.");

            TrapsEnabled = Synced(cfg, "5 - Traps", "Enabled", true,
                "Adds the Traps hammer tab. Needs a restart.");
            // Comma-separated prefab names, matched by Species.InList after trimming spaces, with
            // exact, case-sensitive comparison. Species.SizeOf checks Small, then Medium, then
            // Large, so a name listed twice counts as the first size it appears in.
            SmallCreatures = Synced(cfg, "5 - Traps", "SmallCreatures",
                        "Hare,Chicken,Hen,Neck,Boar_piggy,Wolf_cub,Lox_Calf,Asksvin_hatchling",
                "Prefab names caught by small traps.");
            // The bait lists may share items: Raspberry and Blueberries appear in the herbivore,
            // omnivore and bird lists, and RawMeat in both the omnivore and carnivore lists.
            BaitHerbivore = Synced(cfg, "5 - Traps", "BaitHerbivore",
                        "Raspberry,Blueberries,Cloudberry,Carrot,Turnip,Onion,Barley,Flax,Dandelion,Vineberry,Fiddleheadfern",
                "Item prefab names that bait plant eaters (deer, hare, lox, Asksvin).");
            BaitOmnivore = Synced(cfg, "5 - Traps", "BaitOmnivore",
                        "Mushroom,MushroomYellow,MushroomBlue,Raspberry,Blueberries,Cloudberry,Carrot,Turnip,Honey,RawMeat,DeerMeat",
                "Item prefab names that bait animals that eat anything (boar, bears).");
            BaitCarnivore = Synced(cfg, "5 - Traps", "BaitCarnivore",
                        "RawMeat,DeerMeat,NeckTail,WolfMeat,LoxMeat,HareMeat,ChickenMeat,FishRaw,SerpentMeat,BugMeat",
                "Item prefab names that bait meat eaters (wolves, necks).");
            BaitBird = Synced(cfg, "5 - Traps", "BaitBird",
                        "Barley,Flax,CarrotSeeds,TurnipSeeds,OnionSeeds,Blueberries,Raspberry",
                "Item prefab names that bait birds (chickens, hens).");
            // Medium and Large are bound after the bait lists, but SizeOf reads them by field, so
            // the order of binding has no effect on which size is found.
            MediumCreatures = Synced(cfg, "5 - Traps", "MediumCreatures",
                        "Deer,Boar,Wolf,Asksvin",
                "Prefab names caught by medium traps.");
            LargeCreatures = Synced(cfg, "5 - Traps", "LargeCreatures",
                        "Lox,Bjorn,Unbjorn",
                "Prefab names caught by large traps.");
        }

        /// <summary>
        /// Wraps cfg.Bind with a ConfigDescription that has the given text, no acceptable-value
        /// range, and IsAdminOnly set to true. T is inferred from the default value, so passing 70f
        /// creates a float entry and passing 400 an int entry.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T value, string description)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
