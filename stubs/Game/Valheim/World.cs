// Stand-in for Valheim's world (weather, zones, world generator, heightmap, terrain paint, Utils), not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    private string m_forceEnv = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetDayFraction()
    {
        double t = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public string GetCurrentEnvironment() => string.IsNullOrEmpty(m_forceEnv) ? "Clear" : m_forceEnv;
    public void SetForceEnvironment(string name) { m_forceEnv = name ?? ""; }

    public static bool IsWet()
    {
        if (!instance) return false;
        string env = instance.GetCurrentEnvironment();
        return env == "Rain" || env == "ThunderStorm" || env == "LightRain";
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    // The first solid surface straight below p.y + heightMargin.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        if (Physics.Raycast(new Vector3(p.x, p.y + heightMargin, p.z), Vector3.down, out RaycastHit hit, heightMargin + 1000f, mask))
        {
            height = hit.point.y;
            return true;
        }
        height = p.y;
        return false;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
}

// One fixed, smooth world (metres; r = distance from the origin):
//   height(x,z) = 33 + hills - lake
//     hills  = a * sin(x/97) * sin(z/83), a = 1.5 + 10.5 * r^2 / (r^2 + 1500^2)   (zero on both axes)
//     lake   = 7 * smoothstep(clamp01((25 - d) / 15)), d = distance from (60, 0): a bowl of radius
//              25 m, ground at 26 m within 10 m of its centre, shore (30 m) about 18 m from it
//   forest factor(x,z) = 1.15 - 0.5 * tanh((z - 20) / 6): open (> 1.25) for z < 18.7, forest (< 1)
//              for z > 21.9
//   biome: Ocean where height < oceanLevel * 100 m (or below the 30 m water level when
//              waterAlwaysOcean); else Meadows for r < 1000, BlackForest < 2500, Plains < 4500,
//              Mistlands beyond.
// So the origin is dry flat Meadows at 33 m, open grass lies south of z 18, forest north of z 22 and
// the lake's shore is about 42 m east of the origin.
public class WorldGenerator
{
    public static WorldGenerator instance;

    public WorldGenerator() { instance = this; }

    public float GetHeight(float wx, float wy)
    {
        float r2 = wx * wx + wy * wy;
        float a = 1.5f + 10.5f * r2 / (r2 + 1500f * 1500f);
        float hills = a * Mathf.Sin(wx / 97f) * Mathf.Sin(wy / 83f);
        float dx = wx - 60f, d = Mathf.Sqrt(dx * dx + wy * wy);
        float u = Mathf.Clamp01((25f - d) / 15f);
        return 33f + hills - 7f * u * u * (3f - 2f * u);
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float h = GetHeight(wx, wy);
        if (h < oceanLevel * 100f || (waterAlwaysOcean && h < 30f)) return Heightmap.Biome.Ocean;
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r < 1000f) return Heightmap.Biome.Meadows;
        if (r < 2500f) return Heightmap.Biome.BlackForest;
        return r < 4500f ? Heightmap.Biome.Plains : Heightmap.Biome.Mistlands;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public static float GetForestFactor(Vector3 pos) => 1.15f - 0.5f * (float)System.Math.Tanh((pos.z - 20f) / 6f);
}

// The one world heightmap (its object carries the TerrainCollider made at boot) with a paint mask
// kept per 1 m cell (r dirt, g cultivated, b paved).
public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static Heightmap s_instance;
    private readonly Dictionary<long, Color> m_paint = new Dictionary<long, Color>();

    private void Awake() { s_instance = this; }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static Heightmap FindHeightmap(Vector3 point) => s_instance ? s_instance : null;

    private static long Cell(int x, int z) => ((long)x << 32) ^ (uint)z;

    public Color GetPaintMask(Vector3 point) =>
        m_paint.TryGetValue(Cell(Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.z)), out Color c) ? c : new Color(0f, 0f, 0f);

    // Paints every cell whose centre lies within radius (XZ) of pos, and always the cell under pos.
    public void PaintCleared(Vector3 pos, float radius, TerrainModifier.PaintType type)
    {
        int cx = Mathf.FloorToInt(pos.x), cz = Mathf.FloorToInt(pos.z);
        for (int x = Mathf.FloorToInt(pos.x - radius); x <= Mathf.FloorToInt(pos.x + radius); x++)
            for (int z = Mathf.FloorToInt(pos.z - radius); z <= Mathf.FloorToInt(pos.z + radius); z++)
            {
                float dx = x + 0.5f - pos.x, dz = z + 0.5f - pos.z;
                if (dx * dx + dz * dz > radius * radius && (x != cx || z != cz)) continue;
                long key = Cell(x, z);
                if (type == TerrainModifier.PaintType.Reset) { m_paint.Remove(key); continue; }
                Color c = m_paint.TryGetValue(key, out Color old) ? old : new Color(0f, 0f, 0f);
                if (type == TerrainModifier.PaintType.Dirt) c.r = 1f;
                else if (type == TerrainModifier.PaintType.Cultivate) c.g = 1f;
                else c.b = 1f;
                m_paint[key] = c;
            }
    }
}

// A one-shot terrain operation: a live copy paints its settings into the heightmap, then goes.
public class TerrainOp : MonoBehaviour
{
    [System.Serializable]
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
        public bool m_paintCleared;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public bool m_paintHeightCheck;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        Heightmap hmap = Heightmap.FindHeightmap(transform.position);
        if (hmap && m_settings.m_paintCleared)
            hmap.PaintCleared(transform.position, m_settings.m_paintRadius, m_settings.m_paintType);
        Object.Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

public static class Utils
{
    // "Boar(Clone)" and "Boar (1)" are both "Boar".
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int i = name.IndexOf("(Clone)");
        if (i >= 0) name = name.Substring(0, i);
        i = name.IndexOf(" (");
        if (i >= 0) name = name.Substring(0, i);
        return name.Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    // FNV-1a, 32 bits, over the UTF-16 code units: the same on every run and machine.
    public static int GetStableHashCode(this string s)
    {
        uint h = 2166136261;
        foreach (char c in s)
        {
            h ^= c;
            h *= 16777619;
        }
        return (int)h;
    }
}
