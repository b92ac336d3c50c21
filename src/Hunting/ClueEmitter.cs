namespace ValheimPathfinder.Hunting;

using UnityEngine;
using ValheimPathfinder.Core;

/// <summary>
/// Leaves clues behind a living animal while a player is near: footprints at a stride set by
/// its size and gait, and droppings and fur on timers kept in its ZDO.
/// </summary>
internal class ClueEmitter : MonoBehaviour
{
    private static readonly int s_nextScat = "pf_nextScat".GetStableHashCode();
    private static readonly int s_nextFur = "pf_nextFur".GetStableHashCode();

    private Character m_character = null!;
    private ZNetView m_nview = null!;
    private Species m_species = null!;
    private Vector3 m_lastPrint;
    private bool m_hasLastPrint;
    private float m_nextCheck;
    private int m_side = 1;

    private void Start()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_species = Species.Of(this)!;
        if (m_character == null || m_nview == null || m_species == null)
        {
            Destroy(this);
        }
    }

    private void Update()
    {
        if (Time.time < m_nextCheck) { return; }
        // Checks four times a second rather than every frame.
        m_nextCheck = Time.time + 0.25f;
        // Only the owner emits, so each clue is spawned and each timer written by one client.
        if (!PfConfig.TrackingEnabled.Value || !m_nview.IsValid() || !m_nview.IsOwner()) { return; }

        // No prints from the dead, the tame, swimmers or anything in the air; the next print
        // starts a fresh stride.
        if (m_character.IsDead() || m_character.IsTamed() || m_character.IsSwimming() || !m_character.IsOnGround())
        {
            m_hasLastPrint = false;
            return;
        }
        // Outside a player's range nothing is emitted, but the stride anchor is kept.
        if (!Player.IsPlayerInRange(transform.position, PfConfig.EmitRange.Value)) { return; }

        UpdateFootprints();
        UpdateTimed(s_nextScat, ClueKind.Scat, PfConfig.ScatPerDay.Value);
        UpdateTimed(s_nextFur, ClueKind.Fur, PfConfig.FurPerDay.Value);
    }

    private void UpdateFootprints()
    {
        Vector3 pos = transform.position;
        if (!m_hasLastPrint)
        {
            m_lastPrint = pos;
            m_hasLastPrint = true;
            // The first grounded position only sets the anchor; no print is made.
            return;
        }

        Vector3 velocity = m_character.GetVelocity();
        velocity.y = 0;
        // Counts as running when flagged or when the horizontal speed exceeds 1.5× walk speed.
        bool running = m_character.IsRunning() || velocity.magnitude > m_character.m_walkSpeed * 1.5f;
        // For example, a spacing of 1 m with size 3 (clamped to 2) while running gives 1 × 2 × 1.6
        // = 3.2 m.
        float stride = PfConfig.FootprintSpacing.Value * Mathf.Clamp(m_species.Size, 0.5f, 2f) * (running ? 1.6f : 1f);

        Vector3 step = pos - m_lastPrint;
        step.y = 0;
        if (step.magnitude < stride) { return; }

        // Alternate left and right of the line of travel.
        Vector3 dir = step.normalized;
        Vector3 right = Vector3.Cross(Vector3.up, dir);
        // m_side is ±1, so prints sit 0.12 × size to the right, then the left.
        Vector3 at = pos + right * (m_side * 0.12f * m_species.Size);
        ClueRegistry.Spawn(ClueKind.Footprint, m_species, at, dir, running, m_side);
        m_side = -m_side;
        m_lastPrint = pos;
    }

    private void UpdateTimed(int key, ClueKind kind, float perDay)
    {
        if (perDay <= 0) { return; }
        ZDO zdo = m_nview.GetZDO();
        long due = zdo.GetLong(key);
        // For example, 2 per day gives half a day between drops.
        float interval = GameTime.DayLength / perDay;
        // A zero value means the timer has never been started on this ZDO.
        if (due == 0)
        {
            // First sighting: start the timer part-way through so a herd does not drop in step.
            zdo.Set(key, GameTime.TicksFromNow(Random.Range(0.02f, 0.2f) * interval));
            return;
        }
        if (GameTime.NowTicks < due) { return; }

        // The next time is stored before dropping, 70–130% of an interval ahead.
        zdo.Set(key, GameTime.TicksFromNow(Random.Range(0.7f, 1.3f) * interval));
        Drop(kind);
    }

    private void Drop(ClueKind kind)
    {
        Vector3 offset = Random.insideUnitSphere * 0.4f;
        offset.y = 0;
        ClueRegistry.Spawn(kind, m_species, transform.position + offset, transform.forward, false, 0);
    }

    /// <summary>For the console: drop a clue of this kind now.</summary>
    public bool ForceDrop(ClueKind kind)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) { return false; }
        Drop(kind);
        return true;
    }

    /// <summary>For the console: the state of this animal's timers.</summary>
    public string Describe()
    {
        if (m_nview == null || !m_nview.IsValid()) { return "no network view"; }
        ZDO zdo = m_nview.GetZDO();
        return $"owner here: {m_nview.IsOwner()}, on ground: {m_character.IsOnGround()}, "
            + "next scat in " + Minutes(zdo.GetLong(s_nextScat))
            + ", next fur in " + Minutes(zdo.GetLong(s_nextFur));
    }

    private static string Minutes(long ticks)
    {
        if (ticks == 0) { return "(timer not started)"; }
        // Negated, this gives the seconds still left; zero or less means overdue.
        double left = -GameTime.SecondsSince(ticks);
        return left > 0 ? $"{left / 60:0.0} real min" : "due now";
    }
}
