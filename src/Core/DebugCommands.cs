/*
 * Adds two console commands that act on the nearest living non-player character with a ClueEmitter
 * within 100 m of the local player. pf_inspect prints the local Hunting level and how many days
 * each clue kind stays visible at that level. It then prints the animal's distance, its emitter
 * description and its RoamingBrain description when it has one. pf_drop is flagged as a cheat and
 * asks the emitter to drop one or all clue kinds immediately, then reports how many drops
 * succeeded. Neither command exists until Register has run.
 */
using Jotunn.Entities;
using UnityEngine;
using ValheimPathfinder.Hunting;
using ValheimPathfinder.Roaming;

namespace ValheimPathfinder.Core
{
    internal static class DebugCommands
    {
        public static void Register()
        {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new InspectCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new DropCommand());
        }

        /// <summary>
        /// Scans every character in a single pass. bestD starts at range, so only a candidate
        /// strictly closer than range can win. Example: with animals at 40 m and 120 m and range
        /// 100, the one at 40 m is returned. Returns null when there is no local player or no
        /// candidate.
        /// </summary>
        internal static Character Nearest(float range)
        {
            Player me = Player.m_localPlayer;
            if (!me) { return null; }
            Character best = null;
            float bestD = range;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, dead characters and characters without a ClueEmitter are skipped, so
                // anything returned is guaranteed to have an emitter.
                if (c.IsPlayer() || c.IsDead() || !c.GetComponent<ClueEmitter>()) { continue; }
                float d = Vector3.Distance(c.transform.position, me.transform.position);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        private static void Print(Terminal context, string text)
        {
            // Each line goes to the terminal as its own row, with a trailing carriage return
            // trimmed so CRLF text shows cleanly, while the log gets the whole text once.
            foreach (string line in text.Split('\n'))
            {
                context.AddString(line.TrimEnd('\r'));
            }
            Plugin.Log.LogInfo(text);
        }

        private class InspectCommand : ConsoleCommand
        {
            public override string Name { get { return "pf_inspect"; } }
            public override string Help { get { return "Valheim Pathfinder: show tracking and roaming state of the nearest animal"; } }
            /// <summary>
            /// Only the overload that receives the Terminal does any work, because output needs the
            /// context.
            /// </summary>
            public override void Run(string[] args) { }

            public override void Run(string[] args, Terminal context)
            {
                float skill = HuntingSkill.LocalLevel();
                Print(context, string.Format("Hunting {0:0.0}: fur visible {1:0.##} days, ", skill,
                    ClueObject.VisibleDays(ClueKind.Fur, skill)) +
                    string.Format("scat {0:0.##} days, footprints {1:0.##} days",
                    ClueObject.VisibleDays(ClueKind.Scat, skill),
                    ClueObject.VisibleDays(ClueKind.Footprint, skill)));

                Character c = Nearest(100f);
                if (!c)
                {
                    Print(context, "No tracked animal within 100 m.");
                    return;
                }
                // Player.m_localPlayer is not checked here because Nearest returns null without a
                // local player and that case has already returned.
                float dist = Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position);
                Print(context, string.Format("{0} {1:0} m away", Utils.GetPrefabName(c.gameObject), dist));
                Print(context, "clues: " + c.GetComponent<ClueEmitter>().Describe());
                RoamingBrain brain = c.GetComponent<RoamingBrain>();
                Print(context, brain ? brain.Describe() : "no roaming brain");
            }
        }

        private class DropCommand : ConsoleCommand
        {
            public override string Name { get { return "pf_drop"; } }
            public override string Help { get { return "Valheim Pathfinder: nearest animal drops a clue now [fur|scat|footprint|all]"; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args) { }

            public override void Run(string[] args, Terminal context)
            {
                Character c = Nearest(100f);
                if (!c)
                {
                    Print(context, "No tracked animal within 100 m.");
                    return;
                }
                // With no argument every kind is tried; the word is lowercased, and the comparison
                // below also ignores case.
                string which = args.Length > 0 ? args[0].ToLowerInvariant() : "all";
                ClueEmitter emitter = c.GetComponent<ClueEmitter>();
                int dropped = 0;
                foreach (ClueKind kind in (ClueKind[])System.Enum.GetValues(typeof(ClueKind)))
                {
                    // Kinds are matched by enum name, so "Scat" and "scat" both match, and an
                    // unknown word matches nothing and leaves dropped at 0.
                    if (which != "all" && !kind.ToString().Equals(which, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Only drops that ForceDrop reports as successful are counted.
                    if (emitter.ForceDrop(kind))
                    {
                        dropped++;
                    }
                }
                Print(context, dropped > 0
                    ? string.Format("{0} dropped {1} clue(s).", Utils.GetPrefabName(c.gameObject), dropped)
                    : "Nothing dropped: this client doesn't own the animal, or the clue type is unknown (fur, scat, footprint, all).");
            }
        }
    }
}
