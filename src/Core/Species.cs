/*
 * Holds a fixed lookup table of the animals the mod recognises, keyed by exact prefab name and
 * filled once by the static constructor. Each entry stores a print shape, a relative size, a trace
 * colour and word, a diet and a routine. Get and Of return an entry, or null for an unknown
 * prefab. SizeOf does not use the table: it reads the trap lists in PfConfig, so trap size depends
 * on the current config, not on the Species entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPathfinder.Core
{
    internal class Species
    {
        public string Prefab;
        public string Name;
        public PrintShape Shape;
        /// <summary>
        /// Relative scale where Deer and Wolf are 1.0, ranging from 0.4 for Chicken up to 2.2 for
        /// Lox.
        /// </summary>
        public float Size;
        public Color TraceColor;
        /// <summary>
        /// Name of the trace an animal sheds, such as "fur", "bristles", "feathers" or "shed
        /// scales".
        /// </summary>
        public string TraceWord;
        public Diet Diet;
        public RoutineKind Routine;

        /// <summary>
        /// Keyed by prefab name, so a lookup matches case-sensitively on the full name.
        /// </summary>
        private static readonly Dictionary<string, Species> s_table = new Dictionary<string, Species>();

        static Species()
        {
            Add("Deer", "Deer", PrintShape.Hoof, 1.0f, new Color(0.55f, 0.38f, 0.22f), "fur", Diet.Herbivore, RoutineKind.Grazer);
            Add("Boar", "Boar", PrintShape.Trotter, 0.8f, new Color(0.22f, 0.17f, 0.13f), "bristles", Diet.Omnivore, RoutineKind.Rooter);
            Add("Boar_piggy", "Piglet", PrintShape.Trotter, 0.45f, new Color(0.45f, 0.33f, 0.24f), "bristles", Diet.Omnivore, RoutineKind.Rooter);
            Add("Hare", "Hare", PrintShape.Paw, 0.45f, new Color(0.85f, 0.83f, 0.78f), "fur", Diet.Herbivore, RoutineKind.Grazer);
            Add("Neck", "Neck", PrintShape.Claw, 0.6f, new Color(0.35f, 0.5f, 0.3f), "shed scales", Diet.Carnivore, RoutineKind.Grazer);
            Add("Wolf", "Wolf", PrintShape.Paw, 1.0f, new Color(0.6f, 0.62f, 0.65f), "fur", Diet.Carnivore, RoutineKind.None);
            Add("Wolf_cub", "Wolf cub", PrintShape.Paw, 0.55f, new Color(0.7f, 0.72f, 0.75f), "fur", Diet.Carnivore, RoutineKind.None);
            Add("Lox", "Lox", PrintShape.Pad, 2.2f, new Color(0.4f, 0.28f, 0.2f), "shaggy fur", Diet.Herbivore, RoutineKind.Grazer);
            Add("Lox_Calf", "Lox calf", PrintShape.Pad, 1.1f, new Color(0.5f, 0.36f, 0.26f), "shaggy fur", Diet.Herbivore, RoutineKind.Grazer);
            Add("Chicken", "Chicken", PrintShape.Bird, 0.4f, new Color(0.95f, 0.92f, 0.85f), "feathers", Diet.Bird, RoutineKind.None);
            Add("Hen", "Hen", PrintShape.Bird, 0.5f, new Color(0.9f, 0.85f, 0.75f), "feathers", Diet.Bird, RoutineKind.None);
            Add("Bjorn", "Bear", PrintShape.Paw, 1.7f, new Color(0.3f, 0.2f, 0.14f), "fur", Diet.Omnivore, RoutineKind.Rooter);
            Add("Unbjorn", "Vile", PrintShape.Paw, 1.7f, new Color(0.45f, 0.45f, 0.5f), "fur", Diet.Omnivore, RoutineKind.Rooter);
            Add("Asksvin", "Asksvin", PrintShape.Claw, 1.4f, new Color(0.6f, 0.25f, 0.18f), "shed scales", Diet.Herbivore, RoutineKind.Grazer);
            Add("Asksvin_hatchling", "Asksvin hatchling", PrintShape.Claw, 0.6f, new Color(0.6f, 0.3f, 0.22f), "shed scales", Diet.Herbivore, RoutineKind.Grazer);
        }

        private static void Add(string prefab, string name, PrintShape shape, float size,
            Color color, string trace, Diet diet, RoutineKind routine)
        {
            // The indexer assignment means a second Add with the same prefab replaces the first
            // entry instead of throwing.
            s_table[prefab] = new Species
            {
                Prefab = prefab,
                Name = name,
                Shape = shape,
                Size = size,
                TraceColor = color,
                TraceWord = trace,
                Diet = diet,
                Routine = routine
            };
        }

        public static Species Get(string prefab)
        {
            Species s;
            // A null prefab and an unknown prefab both give null, so callers must handle null for
            // creatures outside the table.
            return prefab != null && s_table.TryGetValue(prefab, out s) ? s : null;
        }

        public static Species Of(Component c)
        {
            // c must not be null, since its gameObject is read directly. Lookup uses
            // Utils.GetPrefabName of that object, not the object's own name.
            return Get(Utils.GetPrefabName(c.gameObject));
        }

        public static TrapSize SizeOf(string prefab)
        {
            // The lists are checked in order, so if Boar were added to SmallCreatures while still
            // in MediumCreatures, this would return Small.
            if (InList(PfConfig.SmallCreatures.Value, prefab)) return TrapSize.Small;
            if (InList(PfConfig.MediumCreatures.Value, prefab)) return TrapSize.Medium;
            if (InList(PfConfig.LargeCreatures.Value, prefab)) return TrapSize.Large;
            return TrapSize.None;
        }

        /// <summary>
        /// Splits on commas and trims each piece, so "Deer, Boar" matches "Boar" but not "boar".
        /// The list is split again on every call.
        /// </summary>
        private static bool InList(string csv, string name)
        {
            foreach (string s in csv.Split(','))
                if (s.Trim() == name) return true;
            return false;
        }
    }
}
