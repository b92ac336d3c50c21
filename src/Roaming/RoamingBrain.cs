namespace ValheimPathfinder.Roaming;

using System.Text;
using UnityEngine;
using ValheimPathfinder.Core;
using ValheimPathfinder.Traps;

/// <summary>
/// Gives a roaming species somewhere to be. BaseAI's idle wandering has no sense of the time
/// of day, so this steers it at one point of interest per part of the day: water at dawn and
/// dusk, open ground by day (forest for rooters), the bed at night, and forest in the rain.
/// A baited trap nearby takes precedence for a while.
/// </summary>
internal class RoamingBrain : MonoBehaviour
{
    /// <summary>
    /// Spawn points are snapped to a 32 m grid so herd mates bedded near each other share one
    /// search. For example, x = 47 rounds to 32 and x = 49 rounds to 64.
    /// </summary>
    private const float HerdGrid = 32;

    private static readonly int s_poiKey = "pf_poiCell".GetStableHashCode();
    private static readonly int s_water = "pf_poiWater".GetStableHashCode();
    private static readonly int s_meadow = "pf_poiMeadow".GetStableHashCode();
    private static readonly int s_forest = "pf_poiForest".GetStableHashCode();

    private BaseAI m_ai = null!;
    private Character m_character = null!;
    private ZNetView m_nview = null!;
    private Species m_species = null!;
    private Vector3 m_water;
    private Vector3 m_meadow;
    private Vector3 m_forest;
    private bool m_poisReady;
    private Poi m_lastGoal = Poi.None;

    private Vector3 m_lure;
    private float m_lureUntil;
    private float m_nextLureRoll;

    private void Start()
    {
        m_ai = GetComponent<BaseAI>();
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        // Every other member assumes these four fields are set, so the component removes itself if
        // any of them is missing.
        m_species = Species.Of(this)!;
        if (m_ai == null || m_character == null || m_nview == null || m_species == null)
        {
            Destroy(this);
        }
    }

    /// <summary>Called from the idle movement hook. Returns false when vanilla wandering should carry on.</summary>
    public bool TryGetCentre(out Vector3 centre)
    {
        centre = Vector3.zero;
        if (m_nview == null || !m_nview.IsValid() || m_character.IsTamed()) { return false; }

        // A baited trap nearby wins over the schedule for up to a minute.
        if (TryGetLure(out centre)) { return true; }

        if (!PfConfig.RoamingEnabled.Value || m_species.Routine == RoutineKind.None) { return false; }
        EnsurePois();

        Poi goal = CurrentGoal();
        if (goal != m_lastGoal)
        {
            // Pick a new wander target within a few seconds when the goal changes
            if (m_lastGoal != Poi.None)
            {
                // This can only shorten the timer, to somewhere between 0 and 4 s. It is skipped
                // on the first goal after load, so a fresh animal keeps its vanilla timing.
                m_ai.m_randomMoveUpdateTimer = Mathf.Min(
                    m_ai.m_randomMoveUpdateTimer,
                    Random.Range(0f, 4f));
            }
            m_lastGoal = goal;
        }
        switch (goal)
        {
            case Poi.Water: centre = m_water; break;
            case Poi.Meadow: centre = m_meadow; break;
            case Poi.Forest: centre = m_forest; break;
            case Poi.Bed: centre = m_ai.m_spawnPoint; break;
            default: return false;
        }
        // A zero point means there is nowhere to go (for example an unset spawn point), so vanilla
        // wandering takes over.
        return centre != Vector3.zero;
    }

    public Poi CurrentGoal()
    {
        // Rain sends every routine to cover.
        if (EnvMan.IsWet()) { return Poi.Forest; }

        // With no EnvMan it counts as midday. The bands are 0.20–0.32 dawn, 0.32–0.68 day and
        // 0.68–0.80 dusk; everything else, including the wrap past 0, is night.
        float d = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0.5f;
        // Dawn: drink.
        if (d >= 0.20f && d < 0.32f) { return Poi.Water; }
        if (d >= 0.32f && d < 0.68f)
        {
            // Rooters keep to the forest by day; the rest graze in the open.
            return m_species.Routine == RoutineKind.Rooter ? Poi.Forest : Poi.Meadow;
        }
        // Dusk: drink again.
        if (d >= 0.68f && d < 0.80f) { return Poi.Water; }
        // Night: back to the bed.
        return Poi.Bed;
    }

    /// <summary>
    /// A baited trap near this animal is worth abandoning the schedule for.
    /// </summary>
    private bool TryGetLure(out Vector3 centre)
    {
        centre = m_lure;
        // An active lure is checked before the alert test, so it holds for its full time even if
        // the animal becomes alerted.
        if (Time.time < m_lureUntil) { return true; }
        if (Time.time < m_nextLureRoll || m_ai.IsAlerted()) { return false; }

        // The next roll is set before searching, so failed searches also wait 20–30 s. Alerted
        // animals never start a new lure.
        m_nextLureRoll = Time.time + 20f + Random.value * 10f;
        HuntingTrap? trap = HuntingTrap.FindLure(m_character, transform.position);
        if (trap == null) { return false; }

        m_lure = trap.transform.position;
        m_lureUntil = Time.time + 60f;
        centre = m_lure;
        return true;
    }

    /// <summary>The animal reached the trap.</summary>
    public void ClearLure()
    {
        m_lureUntil = 0;
    }

    /// <summary>For the console: what this animal knows about the place.</summary>
    public string Describe()
    {
        if (m_nview == null || !m_nview.IsValid()) { return "no network view"; }
        if (m_species.Routine == RoutineKind.None) { return "routine: none (vanilla wandering)"; }
        EnsurePois();

        Vector3 pos = transform.position;
        Vector3 spawn = m_ai.m_spawnPoint;
        float day = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0;
        string state = m_ai.IsAlerted() ? "ALERTED (fleeing, ignores routine)"
            : Time.time < m_lureUntil ? "lured to a trap"
            : "idle (following routine)";

        StringBuilder sb = new();
        sb.AppendLine($"routine: {m_species.Routine}, day fraction {day:0.00}, wet: {EnvMan.IsWet()}, goal: {CurrentGoal()}, state: {state}");
        sb.AppendLine($"wander range {m_ai.m_randomMoveRange:0} m; heads straight for the goal when more than {m_ai.m_randomMoveRange * 2:0} m away");
        sb.AppendLine(Line("water", m_water, pos, spawn));
        sb.AppendLine(Line("meadow", m_meadow, pos, spawn));
        sb.AppendLine(Line("forest", m_forest, pos, spawn));
        sb.Append(Line("bed (spawn)", spawn, pos, Vector3.positiveInfinity));
        return sb.ToString();
    }

    private static string Line(string label, Vector3 poi, Vector3 pos, Vector3 spawn)
    {
        // A point within 1 m of the spawn point can only be the fallback. The bed line passes
        // infinity so it never gets this note.
        string note = Utils.DistanceXZ(poi, spawn) < 1f ? "  <- none found nearby, uses spawn point" : "";
        // Shows NaN when there is no zone system or no solid ground was found.
        float terrain = ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(poi, out float h, 1000) ? h : float.NaN;
        return $"  {label}: ({poi.x:0}, {poi.z:0}) {Utils.DistanceXZ(poi, pos):0} m away, generator height {poi.y:0.0}, loaded ground {terrain:0.0}{note}";
    }

    /// <summary>
    /// Point of interest search, done once per herd cell. The owner stores the result in the
    /// ZDO keyed by the cell, so later loads read it back instead of searching again.
    /// </summary>
    private void EnsurePois()
    {
        if (m_poisReady) { return; }
        ZDO zdo = m_nview.GetZDO();

        Vector3 bed = m_ai.m_spawnPoint;
        // Only x and z are snapped; the height stays the bed's.
        Vector3 cell = new(Mathf.Round(bed.x / HerdGrid) * HerdGrid, bed.y, Mathf.Round(bed.z / HerdGrid) * HerdGrid);
        int hash = Mathf.RoundToInt(cell.x / HerdGrid) * 73856093
               ^ Mathf.RoundToInt(cell.z / HerdGrid) * 19349663
               ^ 1; // salt, so a cell at (0,0) cannot collide with the default 0

        // The saved points are used only if the stored hash matches this cell and all three points
        // read back. Otherwise the search runs again.
        if (zdo.GetInt(s_poiKey) == hash
            && zdo.GetVec3(s_water, out m_water)
            && zdo.GetVec3(s_meadow, out m_meadow)
            && zdo.GetVec3(s_forest, out m_forest))
        {
            m_poisReady = true;
            return;
        }

        float reach = PfConfig.MaxPoiDistance.Value;
        Heightmap.Biome biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(bed)
            : Heightmap.Biome.Meadows;

        // The searches are centred on the snapped cell rather than the bed, so every animal in the
        // cell gets the same answers.
        m_water = PoiFinder.FindWater(cell, reach);
        m_meadow = PoiFinder.FindOpen(cell, reach, biome);
        m_forest = PoiFinder.FindForest(cell, reach, biome);

        // Nothing found: fall back to home.
        if (m_water == Vector3.zero) { m_water = bed; }
        if (m_meadow == Vector3.zero) { m_meadow = bed; }
        if (m_forest == Vector3.zero) { m_forest = bed; }
        // Only the owner writes the results. A non-owner keeps its own search for the life of this
        // component without saving it.
        if (m_nview.IsOwner())
        {
            zdo.Set(s_poiKey, hash);
            zdo.Set(s_water, m_water);
            zdo.Set(s_meadow, m_meadow);
            zdo.Set(s_forest, m_forest);
        }
        m_poisReady = true;
    }
}
