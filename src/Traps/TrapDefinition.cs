using System;
using UnityEngine;
using ValheimPathfinder.Core;

namespace ValheimPathfinder.Traps
{
    // One kind of trap: a size class, lethal or not, and a high or low chance of springing.
    internal class TrapDefinition
    {
        public string Prefab;               // prefab name
        public string Name;
        public string Description;
        public TrapSize Size;
        public bool Lethal;
        public bool HighChance;
        public (string, int)[] Cost;
        /// <summary>Builds this trap's meshes into an empty root, for when the trap is either set or sprung.</summary>
        public Action<Transform> Build;

        /// <summary>
        /// Base chance; RPC_TryTrigger adds skill and bait bonuses, then clamps to 1.
        /// </summary>
        public float TriggerChance => HighChance ? 0.75f : 0.30f;

        // Chance per distinct wander through range - see HuntingTrap.FindLure.
        public float LureChance => HighChance ? 0.50f : 0.25f;
        /// <summary>
        /// A large high-chance trap lures from 20 * 1.5 = 30; a small low-chance one from 12, then
        /// times 1.5 with fitting bait.
        /// </summary>
        public float LureRadius => (HighChance ? 20f : 12f) * SizeScale;

        /// <summary>How close an animal has to come before the trap checks whether it's triggered.</summary>
        public float TriggerRadius
        {
            get
            {
                switch (Size)
                {
                    case TrapSize.Small: return 0.8f;
                    case TrapSize.Medium: return 1.3f;
                    default: return 2.2f;
                }
            }
        }

        /// <summary>What a lethal trap yields relative to a clean kill - the rarely springing ones yield extra.</summary>
        public float DropMultiplier => HighChance ? 0.5f : 1.5f;

        /// <summary>Game days a non-lethal trap holds its animal before letting it go.</summary>
        public float HoldDays => HighChance ? 0.15f : 1f;

        /// <summary>Taming-progress multiplier for a held animal.</summary>
        public float TameMultiplier => HighChance ? 2f : 5f;

        /// <summary>Roughly how much ground a trap of this size covers.</summary>
        public float Footprint
        {
            get
            {
                switch (Size)
                {
                    case TrapSize.Small: return 0.9f;
                    case TrapSize.Medium: return 1.8f;
                    default: return 3f;
                }
            }
        }

        /// <summary>
        /// Small and any unlisted size stay at 1.
        /// </summary>
        private float SizeScale
        {
            get
            {
                switch (Size)
                {
                    case TrapSize.Medium: return 1.2f;
                    case TrapSize.Large: return 1.5f;
                    default: return 1f;
                }
            }
        }

        /// <summary>
        /// The wording mirrors HighChance and Lethal above, so changing those values leaves this
        /// text stale.
        /// </summary>
        public string Summary()
        {
            string how = Lethal
                ? (HighChance ? "Lethal. Catches often, but spoils half the loot." : "Lethal. Rarely springs, but a clean kill yields extra loot.")
                : (HighChance ? "Non-lethal. Catches often, but only holds the animal briefly." : "Non-lethal. Rarely springs, but holds the animal for a day and tames it much faster.");
            string targets = Size == TrapSize.Small ? "small game (hares, fowl, necks, young)"
                : (Size == TrapSize.Medium ? "medium game (deer, boar, wolves)" : "large game (lox, bears)");
            return Description + "\nFor " + targets + ".\n" + how;
        }
    }
}
