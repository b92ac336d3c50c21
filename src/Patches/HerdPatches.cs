namespace ValheimPathfinder.Patches;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Hunting;
using ValheimPathfinder.Roaming;
using ValheimPathfinder.Traps;
using ValheimPathfinder.Trails;

/// <summary>
/// Adds the mod's components to each character as it wakes: a trail for anything that walks,
/// and clues, a routine and trap handling for known species.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class CharacterAwakePatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance)
    {
        GameObject go = __instance.gameObject;

        // Flyers leave no trail.
        if (!__instance.m_flying)
        {
            // Every walking character gets a trail, players included; only flyers are left out.
            go.AddComponent<TrailWalker>();
        }

        if (__instance.IsPlayer()) { return; }
        if (Species.Of(__instance) == null) { return; }

        go.AddComponent<ClueEmitter>();

        // RoamingBrain drives BaseAI and would remove itself without one.
        if (__instance.GetComponent<BaseAI>() != null)
        {
            go.AddComponent<RoamingBrain>();
        }
        if (Species.SizeOf(Utils.GetPrefabName(go)) != TrapSize.None)
        {
            go.AddComponent<TrapVictim>();
        }
    }
}

[HarmonyPatch]
internal static class AiPatches
{
    /// <summary>A gripped animal is held still, not thinking.</summary>
    [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
    [HarmonyPrefix]
    private static bool AnimalUpdate(BaseAI __instance, float dt, ref bool __result)
    {
        return HeldPrefix(__instance, dt, ref __result);
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    [HarmonyPrefix]
    private static bool MonsterUpdate(BaseAI __instance, float dt, ref bool __result)
    {
        return HeldPrefix(__instance, dt, ref __result);
    }

    private static bool HeldPrefix(BaseAI ai, float dt, ref bool result)
    {
        // Only the owner freezes a held animal. Returning true runs vanilla UpdateAI on other
        // clients and for anything not held.
        if (ai.m_nview == null || !ai.m_nview.IsValid() || !ai.m_nview.IsOwner()) { return true; }
        TrapVictim? v = ai.GetComponent<TrapVictim>();
        if (v == null || !v.IsHeld) { return true; }

        v.HeldUpdate(dt);
        // Reports the update as handled while the original UpdateAI is skipped.
        result = true;
        return false;
    }

    /// <summary>BaseAI.IdleMovement -> this species' point of interest instead of a coin flip.</summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement))]
    [HarmonyPrefix]
    private static bool IdleMovement(BaseAI __instance, float dt)
    {
        // Tame animals, player hunters and patrol guards keep vanilla idling before the brain is
        // asked.
        if (__instance.m_character.IsTamed()) { return true; }
        if (__instance.HuntPlayer()) { return true; }     // hunters of players: vanilla
        if (__instance.GetPatrolPoint(out _)) { return true; } // guards keep their beat

        RoamingBrain? brain = __instance.GetComponent<RoamingBrain>();
        if (brain == null || !brain.TryGetCentre(out Vector3 centre)) { return true; }

        __instance.RandomMovement(dt, centre, true);
        return false;
    }

    /// <summary>
    /// When a roaming animal has just picked a new wander target, nudge that target onto a
    /// nearby trail, if there is one.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.RandomMovement))]
    [HarmonyPrefix]
    private static void RandomMovementPrefix(BaseAI __instance, out bool __state)
    {
        // Records whether the timer had already run out, meaning this call is about to pick a new
        // target.
        __state = __instance.m_randomMoveUpdateTimer <= 0;
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.RandomMovement))]
    [HarmonyPostfix]
    private static void RandomMovementPostfix(BaseAI __instance, bool __state)
    {
        // Acts only when the timer was out before the call and has been reset by it, that is, only
        // when a new target was just chosen.
        if (!__state || __instance.m_randomMoveUpdateTimer <= 0) { return; }
        if (!PfConfig.RoamingEnabled.Value) { return; }
        if (__instance.m_character.IsFlying() || __instance.m_character.IsTamed()) { return; }
        if (__instance.GetComponent<RoamingBrain>() == null) { return; }
        // PathPreference is a chance: 0 never nudges and 1 always does.
        if (Random.value > PfConfig.PathPreference.Value) { return; }
        Vector3 target = __instance.m_randomMoveTarget;
        // Already on a trail: nothing to do.
        if (TrailPainter.IsPath(target)) { return; }
        const int Tries = 10;
        Vector3 here = __instance.transform.position;
        for (int i = 0; i < Tries; i++)
        {
            // Six directions around the original target first, then points on the way there.
            Vector3 candidate = i < 6
                ? target + Quaternion.Euler(0, i * 60f, 0) * Vector3.forward * 5f
                : Vector3.Lerp(here, target, (i - 5) / 5f) + Random.insideUnitSphere * 2f;
            // The jitter's vertical part is discarded so the test uses the target's height.
            candidate.y = target.y;
            if (TrailPainter.IsPath(candidate))
            {
                __instance.m_randomMoveTarget = candidate;
                return;
            }
        }
    }
}

[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class DropPatch
{
    /// <summary>
    /// An animal mauled by a trap yields less: each stack is scaled by the multiplier stored
    /// in its ZDO, the fractional part rounded up at random.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>>? __result)
    {
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || __result == null) { return; }

        float mult = nview.GetZDO().GetFloat(TrapVictim.s_dropMult);
        // A zero value (the key is unset) or a value of 1 leaves the drops untouched.
        if (mult <= 0 || Mathf.Approximately(mult, 1f)) { return; }

        // Walks backwards so RemoveAt does not skip the next stack.
        for (int i = __result.Count - 1; i >= 0; i--)
        {
            float scaled = __result[i].Value * mult;
            // For example, 3 × 0.5 = 1.5 gives 1, plus 1 more half the time, so the average stays
            // at 1.5.
            int count = Mathf.FloorToInt(scaled) + (Random.value < scaled - Mathf.Floor(scaled) ? 1 : 0);
            if (count <= 0)
            {
                __result.RemoveAt(i);
            }
            else
            {
                __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, count);
            }
        }
    }
}
