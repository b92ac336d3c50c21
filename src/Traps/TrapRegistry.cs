/*
 * Builds twelve hunting trap definitions when the type is first used, and CreatePieces turns each
 * one into a hammer piece. Each definition holds display text, a size, two flags, a resource cost
 * and a Build recipe that calls one TrapModels method. Each piece clones the sharp stakes prefab
 * and strips its damage area, colliders and visible model. Build then adds the static, armed and
 * sprung groups under the clone. The clone is moved to the non-solid layer, given one box collider
 * and the wood wall's effects, and tagged with a HuntingTrap holding its key.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimPathfinder.Core;

namespace ValheimPathfinder.Traps;

/// <summary>
/// The hunting traps. Pieces clone the vanilla sharp stakes to get a valid piece
/// prefab (model off, colliders removed), then a visual model is composed under it.
/// </summary>
internal static class TrapRegistry
{
    public const string Category = "Traps";
    private const string BasePiece = "piece_sharpstakes";
    private const string EffectsPiece = "woodwall";

    /// <summary>
    /// Keyed by prefab name. Def writes through the indexer, so a repeated name would quietly
    /// replace the earlier entry instead of throwing.
    /// </summary>
    public static readonly Dictionary<string, TrapDefinition> Definitions = new();

    static TrapRegistry()
    {
        // Small
        Def("pf_trap_snare", "Small Twine Snare", "A noose on a bent sapling.", TrapSize.Small, true, true,
            TrapModels.TwineSnare, ("Wood", 2), ("LeatherScraps", 1));
        Def("pf_trap_deadfall_small", "Small Figure-Four Deadfall", "A flat stone propped on a figure-four trigger.", TrapSize.Small, true, false,
            TrapModels.FigureFourDeadfall, ("Wood", 3), ("Stone", 4));
        Def("pf_trap_box", "Small Box Trap", "A wooden box with a drop door.", TrapSize.Small, false, true,
            TrapModels.BoxTrap, ("Wood", 6));
        Def("pf_trap_cage", "Small Wicker Cage", "A woven cage with a baited gate.", TrapSize.Small, false, false,
            TrapModels.WickerCage, ("Wood", 8), ("Resin", 2));
        // Medium
        Def("pf_trap_spikedpit", "Medium Spiked Pit", "A covered pit lined with stakes.", TrapSize.Medium, true, true,
            TrapModels.SpikedPit, ("Wood", 8), ("Stone", 6));
        Def("pf_trap_spear", "Medium Spring Spear Trap", "A tripwire that releases a flint-tipped spear.", TrapSize.Medium, true, false,
            TrapModels.SpringSpear, ("Wood", 6), ("Flint", 4), ("LeatherScraps", 2));
        Def("pf_trap_net", "Medium Net Trap", "A net that snaps up into a tree.", TrapSize.Medium, false, true,
            TrapModels.NetTrap, ("Wood", 4), ("LeatherScraps", 6));
        Def("pf_trap_pitfall", "Medium Pitfall", "A deep covered pit with a log rim.", TrapSize.Medium, false, false,
            TrapModels.Pitfall, ("Wood", 10), ("Stone", 4));
        // Large
        Def("pf_trap_stakefield", "Large Stake Field", "Hidden stakes around a covered pit.", TrapSize.Large, true, true,
            TrapModels.StakeField, ("Wood", 16), ("Stone", 8));
        Def("pf_trap_logdeadfall", "Large Log Deadfall", "A heavy log hung over a bait trigger.", TrapSize.Large, true, false,
            TrapModels.LogDeadfall, ("RoundLog", 6), ("Wood", 8), ("Stone", 6));
        Def("pf_trap_heavysnare", "Large Heavy Snare", "A thick rope noose anchored to a stout post.", TrapSize.Large, false, true,
            TrapModels.HeavySnare, ("Wood", 10), ("DeerHide", 4), ("LeatherScraps", 6));
        Def("pf_trap_timberpit", "Large Timber Pitfall", "A huge pit braced with timbers.", TrapSize.Large, false, false,
            TrapModels.TimberPitfall, ("RoundLog", 10), ("Wood", 10), ("Stone", 10));
    }

    private static void Def(string prefab, string name, string desc, TrapSize size, bool lethal, bool highChance,
        Action<TrapParts> build, params (string, int)[] cost)
    {
        Definitions[prefab] = new TrapDefinition
        {
            Prefab = prefab,
            Name = name,
            Description = desc,
            Size = size,
            Lethal = lethal,
            HighChance = highChance,
            Cost = cost,
            Build = root =>
            {
                // The closure captures build and size from this Def call, so each definition keeps
                // its own model recipe and lure scale.
                TrapParts parts = TrapModels.Groups(root, PrefabManager.Instance.GetPrefab(BasePiece));
                build(parts);
                // every armed model carries a lure, sized to the trap
                if (!parts.Armed.Find(TrapModels.BaitName))
                {
                    TrapModels.Bait(parts.Armed, new Vector3(0f, 0.08f, 0f),
                        size == TrapSize.Large ? 2f : size == TrapSize.Medium ? 1.5f : 1f);
                }
            }
        };
    }

    public static void CreatePieces()
    {
        // When traps are switched off in config, nothing is cloned or registered.
        if (!PfConfig.TrapsEnabled.Value)
        {
            return;
        }
        GameObject basePrefab = PrefabManager.Instance.GetPrefab(BasePiece);
        if (!basePrefab)
        {
            Plugin.Log.LogError($"{BasePiece} not found, traps are disabled");
            return;
        }
        // Each trap is created inside its own try, so a failure logs and skips only that trap.
        foreach (TrapDefinition def in Definitions.Values)
        {
            try
            {
                CreatePiece(def, basePrefab);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to create {def.Prefab}: {ex}");
            }
        }
    }

    private static void CreatePiece(TrapDefinition def, GameObject basePrefab)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(def.Prefab, basePrefab);

        // strip the stakes' damage area and colliders and hide their model
        foreach (Aoe aoe in prefab.GetComponentsInChildren<Aoe>(true))
        {
            // DestroyImmediate removes the components right away, not at the end of the frame.
            // Otherwise they would still be present when the layer loop runs and the new collider
            // is added.
            UnityEngine.Object.DestroyImmediate(aoe);
        }
        foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(col);
        }
        // The stakes' renderers are disabled rather than destroyed, so the original model stays in
        // the prefab but is never drawn.
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }

        // Build runs after the stripping loops, so the parts it creates are left untouched by
        // them.
        def.Build(prefab.transform);
        // the prefab starts armed: the sprung state is hidden
        prefab.transform.Find("pf_sprung").gameObject.SetActive(false);

        // nothing solid: every part goes on the non-solid piece layer
        int layer = LayerMask.NameToLayer("piece_nonsolid");
        // Passing true includes inactive objects, so the hidden sprung group and the inactive lure
        // also move to the non-solid layer.
        foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }
        // After the strip this is the prefab's only collider. It is 0.4 high with its centre at
        // 0.2, so it spans from the ground up to 0.4. A footprint of 2 gives a 2 by 0.4 by 2 box.
        BoxCollider noBuildArea = prefab.AddComponent<BoxCollider>();
        noBuildArea.size = new Vector3(def.Footprint, 0.4f, def.Footprint);
        noBuildArea.center = new Vector3(0f, 0.2f, 0f);
        Piece piece = prefab.GetComponent<Piece>();
        piece.m_groundOnly = true;
        piece.m_noInWater = true;

        WearNTear wear = prefab.GetComponent<WearNTear>();
        if (wear)
        {
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            wear.m_fragmentRoots = null;
            // borrow the wood wall's destroy and hit effects
            WearNTear donor = PrefabManager.Instance.GetPrefab(EffectsPiece)?.GetComponent<WearNTear>();
            if (donor)
            {
                wear.m_destroyedEffect = donor.m_destroyedEffect;
                wear.m_hitEffect = donor.m_hitEffect;
            }
        }

        // The stored prefab name is the key into Definitions.
        prefab.AddComponent<HuntingTrap>().m_definition = def.Prefab;

        PieceConfig config = new()
        {
            Name = def.Name,
            Description = def.Summary(),
            PieceTable = "Hammer",
            Category = Category,
            CraftingStation = "piece_workbench"
        };
        foreach ((string item, int amount) in def.Cost)
        {
            // The third argument marks each cost as refunded when the piece is removed.
            config.AddRequirement(item, amount, true);
        }
        // A failed icon render only logs a warning, and the piece is still registered without an
        // icon.
        try
        {
            config.Icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not render icon for {def.Prefab}: {ex.Message}");
        }

        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
    }
}
