using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Hunting;

namespace ValheimPathfinder.Traps
{
    // One actual trap. It is an ordinary buildable piece with two configurations - set (armed) and
    // sprung - plus a bait slot. Which set of pieces it shows is stored in the ZDO, so it survives
    // logouts and is correct for every client, and any of its states can be reached by RPC from a
    // remote spring or remote reset.
    internal class HuntingTrap : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO keys are hashes of these names, so renaming one makes every placed trap lose that
        /// value.
        /// </summary>
        private static readonly int s_armed = "pf_armed".GetStableHashCode();      // ZDO bool, defaults armed
        private static readonly int s_holdUntil = "pf_holdUntil".GetStableHashCode();// ZDO long game ticks, used when not lethal
        private const string s_victim = "pf_victim";                                   // ZDO ZDOID of the held animal
        /// <summary>
        /// Grows by one per catch and is zeroed only when a local player resets and collects it.
        /// </summary>
        private static readonly int s_unclaimed = "pf_unclaimed".GetStableHashCode(); // ZDO int, catches not yet collected for the skill
        private static readonly int s_lastCatch = "pf_lastCatch".GetStableHashCode();  // ZDO string, what it last caught
        private static readonly int s_skill = "pf_skill".GetStableHashCode();          // ZDO float, the maker's skill level at the moment of building
        private static readonly int s_bait = "pf_bait".GetStableHashCode();            // ZDO string, the prefab of the loaded bait, "" for none

        // All of them, so a wandering animal can find the trap it's heading for without every
        // creature running a physics overlap.
        private static readonly List<HuntingTrap> s_all = new List<HuntingTrap>();

        /// <summary>
        /// Key into TrapRegistry.Definitions; an unknown name leaves m_def null.
        /// </summary>
        public string m_definition;

        private ZNetView m_nview;
        private Piece m_piece;
        private TrapDefinition m_def;
        private GameObject m_armedGroup;
        private GameObject m_sprungGroup;
        private readonly List<GameObject> m_baitVisuals = new List<GameObject>();
        private float m_nextRefresh;

        public TrapDefinition Definition => m_def;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_piece = GetComponent<Piece>();
            TrapRegistry.Definitions.TryGetValue(m_definition, out m_def);

            var armed = transform.Find("pf_armed");
            var sprung = transform.Find("pf_sprung");
            m_armedGroup = armed ? armed.gameObject : null;
            m_sprungGroup = sprung ? sprung.gameObject : null;

            // The bait lives inside the armed group, so it disappears when the trap is sprung and
            // comes back when it's reset.
            if (m_armedGroup)
            {
                // True includes inactive children, since the armed group may already be hidden.
                var transforms = m_armedGroup.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i].name == TrapModels.BaitName)
                        m_baitVisuals.Add(transforms[i].gameObject);
                }
            }

            // Traps without a ZDO or definition register no RPCs and never enter s_all, which lets
            // the lookups below read m_def unchecked.
            if (!m_nview || m_nview.GetZDO() == null || m_def == null)
                return;

            m_nview.Register<ZDOID>("PF_TryTrigger", RPC_TryTrigger);
            m_nview.Register<bool>("PF_SetArmed", RPC_SetArmed);

            s_all.Add(this);
        }

        private void Start()
        {
            // Someone built the trap: their skill goes with what they built, used when it springs.
            if (m_nview && m_nview.IsValid() && m_nview.IsOwner()
                && m_piece && Player.m_localPlayer && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID()
                && !m_nview.GetZDO().GetBool("pf_skillSet", false))
            {
                m_nview.GetZDO().Set(s_skill, HuntingSkill.LocalLevel());
                m_nview.GetZDO().Set("pf_skillSet", true);
                RavenTips.TrapPlaced();
            }
            RefreshVisual();
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
        }

        private void Update()
        {
            // Throttled to one refresh every half second.
            if (Time.time < m_nextRefresh || !m_nview || !m_nview.IsValid())
                return;
            m_nextRefresh = Time.time + 0.5f;

            RefreshVisual();

            // The maker's trap has gone off: let the raven know.
            if (!IsArmed && m_nview.GetZDO().GetInt(s_unclaimed, 0) > 0
                && m_piece && Player.m_localPlayer && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID())
                RavenTips.TrapSprung(transform.position);

            // Keep the holding state honest when the timer runs out, so the release
            // doesn't wait for someone to open the hover text.
            if (m_nview.IsOwner() && m_def != null && !m_def.Lethal && !m_nview.GetZDO().GetZDOID(s_victim).IsNone() && !IsHolding())
                m_nview.GetZDO().Set(s_victim, ZDOID.None);
        }

        /// <summary>
        /// A missing key reads as armed, so a new trap starts set.
        /// </summary>
        public bool IsArmed => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_armed, true);

        private bool IsHolding()
        {
            if (m_def.Lethal) return false;
            ZDOID id = m_nview.GetZDO().GetZDOID(s_victim);
            if (id.IsNone()) return false;
            // A zero or past release time means the hold is over.
            return GameTime.NowTicks < m_nview.GetZDO().GetLong(s_holdUntil, 0L);
        }

        private void RefreshVisual()
        {
            // With no valid view the trap shows as set.
            bool armed = !m_nview || !m_nview.IsValid() || IsArmed;
            if (m_armedGroup && m_armedGroup.activeSelf != armed)
                m_armedGroup.SetActive(armed);
            // Equal to armed means the sprung group is in the wrong state.
            if (m_sprungGroup && m_sprungGroup.activeSelf == armed)
                m_sprungGroup.SetActive(!armed);

            // The bait shows only while loaded, so taking it off or a spring removing it is visible
            // straight away.
            bool showBait = armed && Bait != "";
            for (int i = 0; i < m_baitVisuals.Count; i++)
            {
                var go = m_baitVisuals[i];
                if (go && go.activeSelf != showBait) go.SetActive(showBait);
            }
        }

        // -------------------------------------------------------------------- luring

        private string Bait => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_bait, "") : "";

        // Does the trap have something in it the animal would actually eat?
        private bool BaitFits(Character c)
        {
            string bait = Bait;
            if (bait == "" || !c) return false;

            MonsterAI ai = c.GetComponent<MonsterAI>();
            // The animal's own eat list is tried first; the diet list is the fallback.
            if (ai && ai.m_consumeItems != null)
                foreach (var item in ai.m_consumeItems)
                    if (item && Utils.GetPrefabName(item.gameObject) == bait)
                        return true;
            Species sp = Species.Of(c);
            return sp != null && InList(DietBait(sp.Diet), bait);
        }

        private static string DietBait(Diet diet)
        {
            switch (diet)
            {
                case Diet.Herbivore: return PfConfig.BaitHerbivore.Value;
                case Diet.Omnivore: return PfConfig.BaitOmnivore.Value;
                case Diet.Carnivore: return PfConfig.BaitCarnivore.Value;
                // Any diet other than the three above uses the bird list.
                default: return PfConfig.BaitBird.Value;
            }
        }

        private static bool InList(string csv, string name)
        {
            // Entries are trimmed and compared case-sensitively, so "a, b" matches "b" but not
            // "B".
            foreach (var entry in csv.Split(','))
                if (entry.Trim() == name) return true;
            return false;
        }

        private static bool IsBaitItem(ItemDrop.ItemData item, string prefab)
        {
            // Anything with food value counts as bait even if no diet list names it.
            if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f) return true;
            return InList(PfConfig.BaitHerbivore.Value, prefab)
                || InList(PfConfig.BaitOmnivore.Value, prefab)
                || InList(PfConfig.BaitCarnivore.Value, prefab)
                || InList(PfConfig.BaitBird.Value, prefab);
        }

        private static string ItemName(string prefab)
        {
            var prefabObject = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var item = prefabObject ? prefabObject.GetComponent<ItemDrop>() : null;
            // Falls back to the prefab name when ObjectDB or the item is missing.
            return item ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>
        /// The trap this animal has wandered into sight of - a set one of its size class
        /// close enough, chanced. Fitting bait widens the radius and doubles the chance.
        /// </summary>
        public static HuntingTrap FindLure(Character c, Vector3 pos)
        {
            // Animals with no size class are never lured.
            TrapSize size = Species.SizeOf(Utils.GetPrefabName(c.gameObject));
            if (size == TrapSize.None) return null;
            HuntingTrap best = null;
            float bestDist = float.MaxValue;
            foreach (HuntingTrap t in s_all)
            {
                if (!t || t.m_def.Size != size || !t.IsArmed) continue;
                float dist = Utils.DistanceXZ(pos, t.transform.position);
                bool baited = t.BaitFits(c);
                // A baited high-chance medium trap reaches 20 * 1.2 * 1.5 = 36 and a 0.5 * 2 = 1
                // chance; a baited low-chance small one 18 and 0.5.
                float radius = t.m_def.LureRadius * (baited ? 1.5f : 1f);
                float chance = Mathf.Min(1f, t.m_def.LureChance * (baited ? 2f : 1f));
                // Random is drawn only for a trap in range and nearer than the best so far; the
                // nearest whose roll passes wins, null if none.
                if (dist < radius && dist < bestDist && Random.value < chance)
                {
                    best = t;
                    bestDist = dist;
                }
            }
            return best;
        }

        public static void FindTriggering(TrapSize size, Vector3 pos, List<HuntingTrap> results)
        {
            // The caller's list is reused, so it is emptied on every call.
            results.Clear();
            foreach (HuntingTrap t in s_all)
            {
                if (!t || t.m_def.Size != size || !t.IsArmed) continue;
                // Traps more than 2 above or below the animal are skipped.
                if (Utils.DistanceXZ(pos, t.transform.position) < t.m_def.TriggerRadius
                    && Mathf.Abs(pos.y - t.transform.position.y) < 2f)
                    results.Add(t);
            }
        }

        public void RequestTrigger(Character victim)
        {
            // Goes to every copy; only the owner acts on it.
            m_nview.InvokeRPC("PF_TryTrigger", victim.GetZDOID());
        }

        private void RPC_TryTrigger(long sender, ZDOID victimId)
        {
            // Only the owner rolls and writes, so each attempt gets one roll and state has one
            // writer.
            if (!m_nview.IsOwner() || !IsArmed)
                return;

            GameObject go = ZNetScene.instance.FindInstance(victimId);
            if (!go) return; // wandered out of range on another client's view
            TrapVictim tv = go.GetComponent<TrapVictim>();
            if (!tv) return;

            float skill = m_nview.GetZDO().GetFloat(s_skill, 0f);
            // If Mastery gives 1 and Beyond 0, a low-chance trap gets 0.30 + 0.2 = 0.50, 0.70 with
            // fitting bait; a baited high-chance one reaches 1.15, clamped to 1.
            float chance = m_def.TriggerChance
                + 0.2f * HuntingSkill.Mastery(skill)
                + 0.1f * HuntingSkill.Beyond(skill);
            // Something out to eat is after the bait, not the mechanism.
            if (BaitFits(go.GetComponent<Character>()))
                chance += 0.2f;
            if (Random.value > Mathf.Clamp01(chance))
                return;

            // The trap is sprung and the bait is gone.
            var zdo = m_nview.GetZDO();
            zdo.Set(s_armed, false);
            zdo.Set(s_bait, "");
            zdo.Set(s_unclaimed, zdo.GetInt(s_unclaimed, 0) + 1, false);
            // Read back by the hover text to name the catch.
            zdo.Set(s_lastCatch, Utils.GetPrefabName(go));

            if (m_def.Lethal)
            {
                tv.Kill(m_def.DropMultiplier);
            }
            else
            {
                // A high-chance trap holds for 0.15 of GameTime.DayLength, a low-chance one for a
                // whole day.
                long until = GameTime.TicksFromNow(m_def.HoldDays * GameTime.DayLength);
                zdo.Set(s_victim, victimId);
                zdo.Set(s_holdUntil, until);
                tv.Hold(m_nview.GetZDO().m_uid, until, m_def.TameMultiplier, transform.position);
            }

            RefreshVisual();
        }

        private void RPC_SetArmed(long sender, bool armed)
        {
            if (!m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(s_armed, armed);
            // s_holdUntil is left as is; with no victim IsHolding ignores it.
            if (armed)
                m_nview.GetZDO().Set(s_victim, ZDOID.None);
            RefreshVisual();
        }

        // -------------------------------------------------------------------- Hoverable / Interactable

        public string GetHoverName()
        {
            return m_def == null ? "" : m_def.Name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (m_def == null || !m_nview || !m_nview.IsValid()) return "";

            var sb = new StringBuilder(m_def.Name);
            if (IsArmed)
            {
                sb.Append("\n<color=#88cc88>Set</color>");
                string bait = Bait;
                sb.Append(bait != ""
                    ? " (baited with " + ItemName(bait) + ")\n[<color=yellow><b>$ui_hold $KEY_Use</b></color>] Take bait"
                    : "\nUse food on it to add bait");
            }
            else if (IsHolding())
            {
                string what = Species.Get(m_nview.GetZDO().GetString(s_lastCatch, ""))?.Name ?? "an animal";
                // Ticks divided by 1e7 give seconds, so half a DayLength remaining shows as 12
                // hours.
                float hoursLeft = (float)((m_nview.GetZDO().GetLong(s_holdUntil, 0L) - GameTime.NowTicks) / 1e7 / GameTime.DayLength * 24d);
                sb.Append($"\n<color=#ffcc66>Holding {what}</color> (about {Mathf.CeilToInt(hoursLeft)} hours left)");
                sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Release");
            }
            else
            {
                string note = m_nview.GetZDO().GetInt(s_unclaimed, 0) > 0
                    ? " (caught " + (Species.Get(m_nview.GetZDO().GetString(s_lastCatch, ""))?.Name ?? "something") + ")"
                    : "";
                sb.Append("\n<color=#cc8866>Sprung</color>" + note);
                sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Reset");
            }
            // Resolves the $ui_hold and $KEY_Use tokens into the player's labels.
            return Localization.instance.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (m_def == null || !m_nview.IsValid())
                return false;

            // While set, only a held press does anything; a short press returns false.
            if (IsArmed)
            {
                // Taking the bait off doesn't disarm the trap.
                return hold && TakeBait(user);
            }

            if (hold)
                return false;

            var zdo = m_nview.GetZDO();

            if (IsHolding())
            {
                // Releasing lets the held animal go; the trap stays sprung.
                GameObject go = ZNetScene.instance.FindInstance(zdo.GetZDOID(s_victim));
                TrapVictim tv = go ? go.GetComponent<TrapVictim>() : null;
                // An animal not loaded on this client is not released here; only the trap's record
                // is cleared.
                if (tv) tv.Release();
                // Ownership is taken before writing so this client's ZDO changes stick.
                m_nview.ClaimOwnership();
                zdo.Set(s_holdUntil, 0L);
                zdo.Set(s_victim, ZDOID.None);
                user.Message(MessageHud.MessageType.Center, "You release the animal.");
                return true;
            }

            int unclaimed = zdo.GetInt(s_unclaimed, 0);
            string learned = "";
            // Whoever resets collects, not only the builder: three catches give RaiseLocal(45).
            if (unclaimed > 0 && user == Player.m_localPlayer)
            {
                // You collect your own catch.
                HuntingSkill.RaiseLocal(15f * unclaimed);
                m_nview.ClaimOwnership();
                zdo.Set(s_unclaimed, 0);
                learned = HuntingSkill.LocalLevel() >= 100f
                    ? " You already know all a catch can teach."
                    : " You learn from the catch.";
            }

            // Re-arming goes through the RPC, which only the owner applies.
            m_nview.InvokeRPC("PF_SetArmed", true);
            user.Message(MessageHud.MessageType.Center, m_def.Name + " reset." + learned);
            return true;
        }

        private bool TakeBait(Humanoid user)
        {
            string bait = Bait;
            if (bait == "")
                return false;

            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(s_bait, "");

            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(bait) : null;
            // A full inventory drops the bait 1 above the user; an unknown prefab returns nothing.
            if (prefab && !user.GetInventory().AddItem(prefab, 1))
                Object.Instantiate(prefab, user.transform.position + Vector3.up, Quaternion.identity);

            user.Message(MessageHud.MessageType.Center, "You take the " + ItemName(bait) + " off the " + m_def.Name + ".");
            RefreshVisual();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Bait is stored by drop prefab name, so items without one can't be loaded.
            if (m_def == null || !m_nview.IsValid() || item == null || !item.m_dropPrefab)
                return false;

            string prefab = item.m_dropPrefab.name;
            if (!IsBaitItem(item, prefab))
                return false;

            if (!IsArmed)
            {
                user.Message(MessageHud.MessageType.Center, "Reset the trap before baiting it.");
                // Returns true so the use counts as handled after the message.
                return true;
            }

            // One piece of bait at a time, and loading a new one replaces what was there - the old
            // is not returned.
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(s_bait, prefab);
            user.GetInventory().RemoveOneItem(item);
            user.Message(MessageHud.MessageType.Center, "You bait the " + m_def.Name + " with " + ItemName(prefab) + ".");
            RefreshVisual();
            return true;
        }
    }
}
