/*
 * Registers the Hunting skill with Jotunn and converts skill levels into normalised factors.
 * Mastery rises from 0 to 1 up to the configured master level, and Beyond rises from 0 to 1
 * between master and 100. Level reads return 0 when there is no player. RaiseLocal scales gains by
 * the configured multiplier.
 */
using Jotunn.Managers;
using UnityEngine;
using ValheimPathfinder.Core;

namespace ValheimPathfinder.Hunting
{
    internal static class HuntingSkill
    {
        public static Skills.SkillType Type { get; private set; }

        public static void Register()
        {
            // Type holds its default value until this runs, so level reads and raises before
            // registration do not refer to the Hunting skill.
            Type = SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig
            {
                Identifier = "com.brinotor.valheimpathfinder.hunting",
                Name = "Hunting",
                Description = "Read the signs animals leave behind: fur, scat and footprints. " +
                              "Higher skill reveals more clues and lets you read older ones, up to the master level of 50.",
                Icon = Visuals.PawIcon(),
                IncreaseStep = 1f,
            });
        }

        public static float LocalLevel()
        {
            Player p = Player.m_localPlayer;
            return p ? p.GetSkillLevel(Type) : 0f;
        }

        public static float LevelOf(Player p)
        {
            return p ? p.GetSkillLevel(Type) : 0f;
        }

        /// <summary>0 for a new hunter, 1 at master.</summary>
        public static float Mastery(float level)
        {
            // Max(1) guards against a zero or negative setting. Example: master 50 and level 25
            // give 0.5; level 60 clamps to 1.
            return Mathf.Clamp01(level / Mathf.Max(1f, PfConfig.MasterSkill.Value));
        }

        public static float Mastery()
        {
            return Mastery(LocalLevel());
        }

        /// <summary>0 at master, 1 at level 100.</summary>
        public static float Beyond(float level)
        {
            float m = Mathf.Max(1f, PfConfig.MasterSkill.Value);
            // Example: master 50 and level 75 give 25 / 50 = 0.5. Levels below master clamp to 0,
            // and a master setting of 100 or more returns 0 instead of dividing by zero or a
            // negative number.
            return m >= 100f ? 0f : Mathf.Clamp01((level - m) / (100f - m));
        }

        public static void RaiseLocal(float amount)
        {
            Player p = Player.m_localPlayer;
            // Does nothing without a local player; a multiplier of 0 makes the raise amount 0.
            if (p) { p.RaiseSkill(Type, amount * PfConfig.SkillGainMultiplier.Value); }
        }
    }
}
