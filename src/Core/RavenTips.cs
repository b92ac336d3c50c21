/*
 * Shows the mod's raven lessons at the right moments of play. Other code reports events through
 * ClueSeen, ClueStudied, PathFormed, TrapPlaced and TrapSprung, and Tick makes the time-based
 * checks. Each check ends in Show, which skips lessons the local player has already seen and
 * registers the lesson list before asking the player to display one. Registration runs from a
 * Harmony postfix on Tutorial.Awake and again on every Show, and matching by m_name keeps it from
 * adding duplicates. The only persistent state is a counter of studied clues in the player's
 * m_customData; the Tick throttle lives in a static field and resets with the session.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimPathfinder.Hunting;
using ValheimPathfinder.Traps;

namespace ValheimPathfinder.Core
{
    /// <summary>
    /// The raven's lessons. Each lesson is a Tutorial.TutorialText shown once,
    /// with a custom name (pf_tip_*). m_label is the heading in the tutorial
    /// list, m_topic/m_text are the page, and m_isMunin marks the lesson told
    /// by Munin. The lessons are added when Tutorial wakes, and again before
    /// any lesson is shown.
    /// </summary>
    internal static class RavenTips
    {
        /// <summary>
        /// Each lesson name is both the key of its entry in s_tips and the value HaveSeenTutorial
        /// checks, so each constant must match exactly one Tip in that list.
        /// </summary>
        public const string Marking = "pf_tip_marking";
        public const string Clues = "pf_tip_clues";
        public const string Droppings = "pf_tip_droppings";
        public const string Footprints = "pf_tip_footprints";
        public const string Paths = "pf_tip_paths";
        public const string Routines = "pf_tip_routines";
        public const string Traps = "pf_tip_traps";
        public const string Bait = "pf_tip_bait";
        public const string Catch = "pf_tip_catch";
        public const string Master = "pf_tip_master";

        // Player.m_customData: the number of clues studied, counted so the
        // routines lesson can wait.
        private const string StudiedKey = "pf_cluesStudied";
        /// <summary>
        /// The routines lesson needs a stored count of at least 3, so it can appear only after the
        /// third call to ClueStudied.
        /// </summary>
        private const int StudiedBeforeRoutines = 3;
        /// <summary>
        /// Distance in metres, compared with a strict less-than: a clue exactly 25 m away does not
        /// trigger a lesson.
        /// </summary>
        private const float NearDistance = 25f;

        /// <summary>
        /// A Time.time deadline. It starts at 0, so the first Tick of a session always runs its
        /// checks.
        /// </summary>
        private static float s_nextTick;

        /// <summary>
        /// The heading in the tutorial list and the page topic get the same text.
        /// </summary>
        private static Tutorial.TutorialText Tip(string name, string topic, string text, bool munin = false)
        {
            return new Tutorial.TutorialText
            {
                m_name = name,
                m_label = topic,
                m_topic = topic,
                m_text = text,
                m_isMunin = munin
            };
        }

        public static void Show(string name)
        {
            Player player = Player.m_localPlayer;
            // Returning before Register also skips the list scan when the lesson has already been
            // seen.
            if (player == null || Tutorial.instance == null || player.HaveSeenTutorial(name))
            {
                return;
            }
            // Registering first makes sure the named entry is in m_texts when ShowTutorial looks
            // it up.
            Register(Tutorial.instance);
            player.ShowTutorial(name, false);
        }

        private static bool Near(Vector3 pos)
        {
            Player player = Player.m_localPlayer;
            // With no local player the event counts as far away, so no lesson is shown.
            return player != null && Vector3.Distance(player.transform.position, pos) < NearDistance;
        }

        /// <summary>
        /// The general Clues lesson is tried first on every call. Because Show skips seen lessons,
        /// the first scat sighting can bring up both Clues and Droppings, and later sightings bring
        /// up nothing. Fur gets only the general lesson.
        /// </summary>
        public static void ClueSeen(ClueKind kind, Vector3 pos)
        {
            if (!Near(pos))
            {
                return;
            }
            Show(Clues);
            if (kind == ClueKind.Scat)
            {
                Show(Droppings);
            }
            else if (kind == ClueKind.Footprint)
            {
                Show(Footprints);
            }
        }

        public static void ClueStudied()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string raw;
            // A missing key leaves raw null, and int.TryParse then sets known to 0, so a missing
            // or unreadable value restarts the count at 1.
            player.m_customData.TryGetValue(StudiedKey, out raw);
            int known;
            int.TryParse(raw, out known);
            // Stored as an invariant-culture string because m_customData holds strings. For
            // example, "2" becomes "3", which makes the routines lesson eligible.
            player.m_customData[StudiedKey] = (known + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static void PathFormed(Vector3 pos)
        {
            if (Near(pos))
            {
                Show(Paths);
            }
        }

        /// <summary>
        /// Unlike the other hooks, this one has no distance check: placing a trap always tries the
        /// Bait lesson.
        /// </summary>
        public static void TrapPlaced()
        {
            Show(Bait);
        }

        public static void TrapSprung(Vector3 pos)
        {
            if (Near(pos))
            {
                Show(Catch);
            }
        }

        /// <summary>
        /// Periodic checks, at most every two seconds: a trap selected for
        /// placing, the morning once enough clues were studied, and reaching
        /// the master level.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < s_nextTick)
            {
                return;
            }
            // Moving the deadline before the null checks means that even a tick that finds no
            // player waits the full two seconds before the next try.
            s_nextTick = Time.time + 2f;
            Player player = Player.m_localPlayer;
            if (player == null || Tutorial.instance == null)
            {
                return;
            }
            if (PfConfig.TrapsEnabled.Value && player.InPlaceMode())
            {
                Piece piece = player.GetSelectedPiece();
                // The trap lesson applies only while in placement mode with a piece selected that
                // carries a HuntingTrap component.
                if (piece != null && piece.GetComponent<HuntingTrap>() != null)
                {
                    Show(Traps);
                }
            }
            // Once the routines lesson has been seen, the counter is no longer read.
            if (PfConfig.RoamingEnabled.Value && !player.HaveSeenTutorial(Routines)
                && EnvMan.instance != null)
            {
                float day = EnvMan.instance.GetDayFraction();
                string raw;
                player.m_customData.TryGetValue(StudiedKey, out raw);
                int known;
                int.TryParse(raw, out known);
                // Both bounds are exclusive. For example, a day fraction of 0.25 with 3 studied
                // clues shows the lesson, but 0.32 or 0.35 does not, whatever the count.
                if (day > 0.2f && day < 0.32f && known >= StudiedBeforeRoutines)
                {
                    Show(Routines);
                }
            }
            // The comparison includes equality: at the default MasterSkill of 50, a level of
            // exactly 50 qualifies.
            if (HuntingSkill.LocalLevel() >= PfConfig.MasterSkill.Value)
            {
                Show(Master);
            }
        }

        /// <summary>
        /// Adds each lesson whose m_name is not already present, keeping existing entries with the
        /// same name in place. The same TutorialText objects from s_tips are added to every
        /// Tutorial passed in.
        /// </summary>
        public static void Register(Tutorial tutorial)
        {
            foreach (Tutorial.TutorialText tip in s_tips)
            {
                if (!tutorial.m_texts.Exists(t => t.m_name == tip.m_name))
                {
                    tutorial.m_texts.Add(tip);
                }
            }
        }

        /// <summary>
        /// Built by the static initializer through Tip. The order of entries here is the order in
        /// which Register appends missing lessons to m_texts.
        /// </summary>
        private static readonly List<Tutorial.TutorialText> s_tips = new List<Tutorial.TutorialText>
        {
            Tip(Marking, "Marking trails",
                "You carry something that leaves a mark. Look at a tree or rock and "
                + "press right mouse to paint a stripe. It uses the first marking "
                + "material in your inventory, so arrange your inventory to pick the "
                + "colour, or press Shift + right mouse to switch between the ones "
                + "you carry.\n\nClick a stripe to paint the next one beside it, and "
                + "make codes that others can follow: red, white, red for a trail. A "
                + "tree or rock holds three stripes."),
            Tip(Clues, "Signs of animals",
                "Animals leave signs wherever they go: a tuft of fur, droppings, a "
                + "footprint. Look closely at the ground and press E to study a sign.\n\n"
                + "Every sign you study sharpens your eye. A keen hunter notices more "
                + "kinds of signs, and older ones."),
            Tip(Droppings, "Droppings",
                "Droppings tell you who passed here, by what they eat. Pellets come "
                + "from plant eaters, a thick, lumpy log from an animal that eats "
                + "anything, and a thin, twisted rope from a meat eater.\n\nStudy them "
                + "to learn how old they are."),
            Tip(Footprints, "Footprints",
                "You've begun to notice tracks. Each print points the way the animal "
                + "went, and a long stride means it was running.\n\nPrints fade into "
                + "the grass as they age. The more skilled you are, the longer you can "
                + "read them."),
            Tip(Paths, "Worn paths",
                "Feet that pass the same way again and again wear the ground into a "
                + "path, yours and the animals' alike.\n\nAnimals like to follow paths, "
                + "so a path through the wild often leads to them."),
            Tip(Routines, "Animal routines",
                "Animals keep to a daily rhythm. At dawn and dusk they go to water. By "
                + "day, grazers seek open ground and rooters the forest. At night they "
                + "return to their bedding, and when it rains they take cover.\n\n"
                + "Learn their habits and you'll know where to look."),
            Tip(Traps, "Traps",
                "Traps come in three sizes: small for hares, fowl and young animals, "
                + "medium for deer, boar and wolves, large for lox and bears.\n\n"
                + "Lethal traps kill; non-lethal traps hold the animal. Some spring "
                + "often but yield less, others rarely spring but yield more."),
            Tip(Bait, "Bait",
                "A trap works better with bait. Use food on a set trap: if it's food "
                + "the animal eats, it comes from further away and the trap springs "
                + "more often. Berries draw deer, meat draws wolves.\n\nHold E on the "
                + "trap to take the bait back."),
            Tip(Catch, "A catch",
                "Your trap has sprung. Press E to reset it, and you'll learn from "
                + "the catch.\n\nIf a non-lethal trap holds an animal, drop food "
                + "beside it. A fed animal tames much faster while it's held."),
            Tip(Master, "Master hunter",
                "You read the land like few others, and you know every sign there is "
                + "to know.\n\nFrom here your eye only grows keener: you'll read signs "
                + "left long ago, and your traps will serve you better.", munin: true),
        };

        // Adds the lessons to the tutorial once it has woken.
        [HarmonyPatch(typeof(Tutorial), "Awake")]
        private static class TutorialAwakePatch
        {
            /// <summary>
            /// Runs after Tutorial.Awake, so the lessons are added to the m_texts that Awake has
            /// left in place.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Tutorial __instance)
            {
                Register(__instance);
            }
        }
    }
}
