/*
 * Lets traps kill, hold or release an animal through ZNetView RPCs whose handlers act only on the
 * owner and record state in the animal's ZDO, so every client reads the same hold deadline,
 * position and taming multiplier. Update periodically looks for traps that this animal's size sets
 * off and asks one of them to trigger. HeldUpdate, called from outside, pins a held animal to its
 * stored spot and speeds up its taming. IsHeld compares the stored tick deadline with
 * GameTime.NowTicks, so a hold ends either when time runs out or when Release writes zero.
 */
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Roaming;

namespace ValheimPathfinder.Traps
{
    /// <summary>
    /// Handles the three ways a hunting trap interacts with an animal
    /// (kill / hold / release) and checks for traps the animal sets off.
    /// </summary>
    internal class TrapVictim : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys come from stable string hashes, so they match on every client.
        /// </summary>
        public static readonly int s_dropMult = "pf_dropMult".GetStableHashCode();
        private static readonly int s_heldUntil = "pf_heldUntil".GetStableHashCode();
        private static readonly int s_heldPos = "pf_heldPos".GetStableHashCode();
        private static readonly int s_tameMult = "pf_tameMult".GetStableHashCode();

        private Character m_character;
        private BaseAI m_ai;
        private ZNetView m_nview;
        private Tameable m_tameable;
        private TrapSize m_size;
        private readonly System.Collections.Generic.Dictionary<HuntingTrap, float> m_cooldown = new System.Collections.Generic.Dictionary<HuntingTrap, float>();

        private float m_nextCheck;
        private float m_nextTame;

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<BaseAI>();
            m_nview = GetComponent<ZNetView>();
            m_tameable = GetComponent<Tameable>();
            m_size = Species.SizeOf(Utils.GetPrefabName(gameObject));

            // RPCs are registered only when a ZNetView with a ZDO exists.
            if (!m_nview) return;
            var zdo = m_nview.GetZDO();
            if (zdo == null) return;

            m_nview.Register<float>("PF_TrapKill", RPC_Kill);
            m_nview.Register<long, float, Vector3>("PF_TrapHold", RPC_Hold);
            m_nview.Register("PF_TrapRelease", RPC_Release);
        }

        // ---- RPCs ----

        public void Kill(float dropMultiplier)
        {
            m_nview.InvokeRPC("PF_TrapKill", dropMultiplier);
        }

        public void Hold(ZDOID trap, long until, float tameMult, Vector3 pos)
        {
            m_nview.InvokeRPC("PF_TrapHold", until, tameMult, pos);
        }

        public void Release()
        {
            m_nview.InvokeRPC("PF_TrapRelease");
        }

        private void RPC_Kill(long sender, float mult)
        {
            if (!m_nview.IsOwner() || m_character.IsDead()) return;
            m_nview.GetZDO().Set(s_dropMult, mult);
            // Damage is ten times max health plus 1000, for example 3000 at max health 200, which
            // kills outright. The drop multiplier is written first so it is already in the ZDO at
            // death.
            m_character.Damage(new HitData
            {
                m_damage =
                {
                    m_damage = m_character.GetMaxHealth() * 10f + 1000f
                },
                m_point = m_character.GetCenterPoint(),
                m_dir = Vector3.down
            });
        }

        private void RPC_Hold(long sender, long until, float tameMult, Vector3 pos)
        {
            if (!m_nview.IsOwner()) return;
            var zdo = m_nview.GetZDO();
            zdo.Set(s_heldUntil, until);
            zdo.Set(s_heldPos, pos);
            zdo.Set(s_tameMult, tameMult);
            // Snaps the animal to the trap spot and clears any lure so roaming logic stops pulling
            // it away.
            transform.position = pos;
            GetComponent<RoamingBrain>()?.ClearLure();
        }

        private void RPC_Release(long sender)
        {
            if (!m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(s_heldUntil, 0L);
        }

        // ---- per-frame ----

        public bool IsHeld => m_nview && m_nview.IsValid() && GameTime.NowTicks < m_nview.GetZDO().GetLong(s_heldUntil);

        private void Update()
        {
            if (Time.time < m_nextCheck) return;
            // These returns leave m_nextCheck unchanged, so they are retested every frame.
            if (m_size == TrapSize.None) return;            // not a trappable animal
            if (!PfConfig.TrapsEnabled.Value) return;

            m_nextCheck = Time.time + 0.5f;
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()
                || m_character.IsDead() || m_character.IsTamed()
                || IsHeld)
                return;

            // s_hits is a static list shared by all instances; it is filled and consumed within
            // this call.
            HuntingTrap.FindTriggering(m_size, transform.position, s_hits);
            foreach (var trap in s_hits)
            {
                // Each trap waits 30 seconds before this animal can set it off again, and at most
                // one trap triggers per check.
                if (m_cooldown.TryGetValue(trap, out float until) && Time.time < until) continue;
                m_cooldown[trap] = Time.time + 30f;
                trap.RequestTrigger(m_character);
                GetComponent<RoamingBrain>()?.ClearLure();
                break;
            }
        }

        /// <summary>
        /// Keeps a held animal in place and advances its taming.
        /// </summary>
        public void HeldUpdate(float dt)
        {
            var zdo = m_nview.GetZDO();
            Vector3 pos = zdo.GetVec3(s_heldPos, transform.position);

            MonsterAI ai = m_ai as MonsterAI;
            Humanoid humanoid = m_character as Humanoid;
            // A MonsterAI humanoid may keep eating while held; otherwise its movement is stopped.
            if (!ai || !humanoid || !ai.UpdateConsumeItem(humanoid, dt))
                m_ai.StopMoving();
            if (m_ai.IsAlerted()) m_ai.SetAlerted(false);

            // Once drift exceeds 0.6 m, only x and z are restored, keeping the current height.
            // Velocity is zeroed so physics doesn't carry the animal off again.
            if (Utils.DistanceXZ(transform.position, pos) > 0.6f)
            {
                transform.position = new Vector3(pos.x, transform.position.y, pos.z);
                if (m_character.m_body) m_character.m_body.linearVelocity = Vector3.zero;
            }

            if (m_tameable && !m_character.IsTamed() && Time.time >= m_nextTame)
            {
                m_nextTame = Time.time + 3f;
                float mult = zdo.GetFloat(s_tameMult, 1f);
                // Every 3 seconds, a fed animal loses 3 × (mult − 1) seconds of remaining taming
                // time. A mult of 1.5 removes 1.5 seconds, and a mult of 1 or less removes
                // nothing.
                if (mult > 1f && !m_tameable.IsHungry())
                {
                    m_tameable.DecreaseRemainingTime(3f * (mult - 1f));
                    if (m_tameable.GetRemainingTime() <= 0f)
                        m_tameable.Tame();
                }
            }
        }

        private static readonly System.Collections.Generic.List<HuntingTrap> s_hits = new System.Collections.Generic.List<HuntingTrap>();
    }
}
