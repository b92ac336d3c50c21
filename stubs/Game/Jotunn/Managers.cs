// Stand-in for Jotunn's managers: prefabs, console commands, skills, pieces and icon rendering (not Jotunn's code).
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        // Glue: the host fires this once its vanilla prefabs exist.
        public static void FireVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Inactive, so nothing kept under it ever wakes.
        private Transform Container
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("Jotunn prefab container");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            GameObject go = customPrefab.Prefab;
            // FixReference is ignored here, whereas Jotunn resolves mock references in the prefab
            // when it is set.
            prefabs[go.name] = go;
            if (ZNetScene.instance) { ZNetScene.instance.AddPrefab(go); }
        }

        // Own prefabs first, then the scene's, then the item database's.
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject go) && go) { return go; }
            go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (go) { return go; }
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        // The copy is made while the original is switched off, then kept under the inactive
        // container: it is inactive in the hierarchy and has never woken.
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            bool wasActive = baseObject.activeSelf;
            baseObject.SetActive(false);
            GameObject clone;
            try
            {
                clone = UnityEngine.Object.Instantiate(baseObject, baseObject.transform.position, baseObject.transform.rotation);
            }
            finally
            {
                baseObject.SetActive(wasActive);
            }
            clone.name = name;
            clone.transform.SetParent(Container, false);
            clone.SetActive(wasActive);
            return clone;
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        // Into the game's console table under the command's name.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            Terminal.commands[cmd.Name] = new Terminal.ConsoleCommand(cmd.Name, cmd.Help,
                (args, context) => cmd.Run(args, context), cmd.IsCheat);
        }
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        // The skill's type is made from its identifier, the same in every session.
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            Skills.SkillType type = (Skills.SkillType)Math.Abs(config.Identifier.GetStableHashCode());
            // Only the name and the step are kept; the config's Description and Icon go nowhere,
            // unlike in Jotunn, where they are used when the skill is shown.
            Skills.s_names[type] = config.Name;
            Skills.s_steps[type] = config.IncreaseStep;
            return type;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public void AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece.PiecePrefab;
            Piece piece = customPiece.Piece;
            PieceConfig config = customPiece.Config;
            if (config != null && piece)
            {
                if (config.Name != null) { piece.m_name = config.Name; }
                if (config.Description != null) { piece.m_description = config.Description; }
                if (config.Category != null) { piece.m_category = config.Category; }
                if (config.Icon) { piece.m_icon = config.Icon; }
                if (!string.IsNullOrEmpty(config.CraftingStation))
                {
                    GameObject station = PrefabManager.Instance.GetPrefab(config.CraftingStation);
                    piece.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
                    if (!piece.m_craftingStation) { PrefabManager.Log.LogWarning($"{prefab.name}: no crafting station {config.CraftingStation}"); }
                }
                // Items and the table are looked up at once, so when ObjectDB.instance is absent
                // every requirement is dropped and no table is found, each with a warning; Jotunn
                // keeps the piece and applies these once the object database has loaded.
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                foreach (RequirementConfig r in config.Requirements)
                {
                    GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(r.Item) : null;
                    ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                    if (!drop) { PrefabManager.Log.LogWarning($"{prefab.name}: no item {r.Item}"); continue; }
                    reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_recover = r.Recover });
                }
                piece.m_resources = reqs.ToArray();
                PieceTable table = FindTable(config.PieceTable);
                if (!table) { PrefabManager.Log.LogWarning($"{prefab.name}: no piece table {config.PieceTable}"); }
                else if (!table.m_pieces.Contains(prefab)) { table.m_pieces.Add(prefab); }
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, customPiece.FixReference));
        }

        // A table by the name of the tool item carrying it ("Hammer") or by its own ("_HammerPieceTable").
        private static PieceTable FindTable(string name)
        {
            if (string.IsNullOrEmpty(name) || !ObjectDB.instance) { return null; }
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table && (item.name == name || table.name == name)) { return table; }
            }
            return null;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        // No renderer is rebuilt here: the icon is a blank sprite named after the target.
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (!target) { throw new ArgumentNullException(nameof(target)); }
            Texture2D tex = new Texture2D(64, 64);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            sprite.name = target.name + "_icon";
            return sprite;
        }
    }
}
