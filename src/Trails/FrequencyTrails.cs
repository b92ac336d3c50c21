/*
 * Turns repeated walking into painted trails. TrailWalker samples each owned, grounded character
 * and reports every cell change to FrequencyTrails, which keeps visit counts in one static
 * dictionary shared by all walkers. A visit counts only after a minimum gap since the cell's last
 * counted visit, and a count left idle past the decay window restarts at zero. Reaching the step
 * threshold marks the cell done and paints it once if TrailPainter allows the spot. Counts reset
 * when a different ZNet instance appears, and idle cells are pruned periodically.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimPathfinder.Core;

namespace ValheimPathfinder.Trails
{
    /// <summary>
    /// Counts how often ground is walked. A cell that crosses the threshold is
    /// painted; until then it costs nothing. Counters decay with game time so
    /// ground that stops being walked starts counting over.
    /// </summary>
    internal static class FrequencyTrails
    {
        /// <summary>
        /// Done is set once the count reaches the threshold, whether or not painting happened, so
        /// the cell never counts again and is never pruned.
        /// </summary>
        private class Cell
        {
            public int Count;
            public double LastVisit;
            public bool Done;
        }

        private static readonly Dictionary<long, Cell> s_cells = new Dictionary<long, Cell>();
        private static double s_nextPrune;
        private static ZNet s_cellsFor;   // the ZNet (the world) the cells were counted in

        /// <summary>
        /// Packs cell x into the upper 32 bits and y, as unsigned, into the lower 32. With size 2,
        /// x = -0.1 floors to cell -1, and cell (1, -1) gives 0x00000001FFFFFFFF.
        /// </summary>
        public static long Key(Vector3 pos, out Vector2Int cell)
        {
            float size = Mathf.Max(0.5f, PfConfig.TrailCellSize.Value);
            cell = new Vector2Int(Mathf.FloorToInt(pos.x / size), Mathf.FloorToInt(pos.z / size));
            return ((long)cell.x << 32) ^ (uint)cell.y;
        }

        public static void Step(Vector3 pos)
        {
            if (!PfConfig.TrailsEnabled.Value || !ZNet.instance) return;
            // Another world was loaded: its cells and its clock start over.
            if (s_cellsFor != ZNet.instance) { s_cells.Clear(); s_nextPrune = 0.0; s_cellsFor = ZNet.instance; }

            double now = GameTime.NowSeconds;
            double decay = PfConfig.TrailDecayDays.Value * GameTime.DayLength;

            long key = Key(pos, out _);
            if (!s_cells.TryGetValue(key, out Cell c))
                s_cells[key] = c = new Cell();
            if (c.Done) return;

            if (c.Count > 0 && now - c.LastVisit > decay) c.Count = 0;
            // Revisits sooner than the configured gap are ignored, so pacing inside one cell
            // cannot build a count quickly.
            if (c.Count > 0 && now - c.LastVisit < PfConfig.MinSecondsBetweenVisits.Value) return;

            c.Count++;
            c.LastVisit = now;

            if (c.Count >= PfConfig.StepsToPath.Value)
            {
                c.Done = true;
                if (TrailPainter.CanPaint(pos))
                {
                    TrailPainter.Paint(pos);
                    RavenTips.PathFormed(pos);
                }
            }

            if (now > s_nextPrune)
            {
                s_nextPrune = now + 300.0;
                Prune(now, decay);
            }
        }

        private static readonly List<long> s_stale = new List<long>();

        /// <summary>
        /// Collects stale keys first because the dictionary can't be changed while it is
        /// enumerated; done cells are kept.
        /// </summary>
        private static void Prune(double now, double decay)
        {
            s_stale.Clear();
            foreach (var kv in s_cells)
                if (!kv.Value.Done && now - kv.Value.LastVisit > decay)
                    s_stale.Add(kv.Key);
            foreach (long k in s_stale) s_cells.Remove(k);
        }
    }

    /// <summary>
    /// Reports each new cell a grounded, walking character enters to
    /// <see cref="FrequencyTrails"/>.
    /// </summary>
    internal class TrailWalker : MonoBehaviour
    {
        private Character m_character;
        private ZNetView m_nview;
        private float m_nextCheck;
        private long m_lastCell = long.MinValue;

        private void Start()
        {
            m_character = GetComponent<Character>();
            m_nview = GetComponent<ZNetView>();
            if (!m_character || !m_nview || m_character.m_flying) { Destroy(this); return; }
        }

        private void Update()
        {
            // Samples every 0.4 seconds, and only the owner reports, so each character is counted
            // by one client.
            if (Time.time < m_nextCheck) return;
            m_nextCheck = Time.time + 0.4f;
            if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()) return;
            if (!m_character.IsOnGround() || m_character.IsSwimming() || m_character.InInterior()) return;

            long key = FrequencyTrails.Key(transform.position, out _);
            // Only entering a new cell counts, so standing still adds nothing.
            if (key == m_lastCell) return;
            m_lastCell = key;

            FrequencyTrails.Step(transform.position);
        }
    }
}
