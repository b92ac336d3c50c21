using System.Collections.Generic;
using UnityEngine;

namespace ValheimPathfinder.Roaming
{
    /// <summary>
    /// Searches the world generator's heightmap for water, open ground or
    /// forest of a given biome near a point, with results cached per rounded
    /// position. Nothing here touches the world; the caller spawns.
    /// </summary>
    internal static class PoiFinder
    {
        /// <summary>
        /// Keyed by kind and rounded centre only, never by range, and zero results are stored too.
        /// A spot's first answer is returned for any later range, and a failed search is not
        /// repeated.
        /// </summary>
        private static readonly Dictionary<string, Vector3> s_cache = new Dictionary<string, Vector3>();
        private static WorldGenerator s_cacheFor;   // the world generator the cache was filled from

        private static float WaterLevel
        {
            // 30 is used when no ZoneSystem exists.
            get { return ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// Nearest water edge: the first heightmap sample more than half a metre
        /// below the water plane, found by expanding rings out to
        /// <paramref name="range"/>, then stepped back toward
        /// <paramref name="centre"/> until dry ground is reached. Zero if no
        /// water is found or no dry ground lies between it and the centre.
        /// </summary>
        public static Vector3 FindWater(Vector3 centre, float range)
        {
            return Cached("w", centre, delegate
            {
                // Submerged means 0.5 m below the water plane and dry means 0.3 m above it, so the
                // walk back crosses the shoreline.
                Vector3 submerged = Search(centre, range, delegate(Vector3 p) { return Height(p) < WaterLevel - 0.5f; });
                if (submerged == Vector3.zero)
                    return Vector3.zero;
                Vector3 toCentre = centre - submerged;
                toCentre.y = 0f;          // step horizontally only
                float back = toCentre.magnitude;
                toCentre.Normalize();
                // Steps of 2 m, stopping short of the centre. Water found 16 m out is tested at 0,
                // 2, ..., 14 m.
                for (float d = 0f; d < back; d += 2f)
                {
                    Vector3 p = submerged + toCentre * d;
                    float h = Height(p);
                    if (h > WaterLevel + 0.3f)
                        return new Vector3(p.x, h, p.z);
                }
                return Vector3.zero;
            });
        }

        /// <summary>
        /// A dry, flat spot of the given biome away from forest
        /// (forest factor &gt; 1.25).
        /// </summary>
        public static Vector3 FindOpen(Vector3 centre, float range, Heightmap.Biome biome)
        {
            return Cached("m" + ((int)biome).ToString(), centre, delegate
            {
                return Search(centre, range, delegate(Vector3 p)
                {
                    // The single-height tests come first; Flat needs three height samples.
                    return Dry(p) && WorldGenerator.GetForestFactor(p) > 1.25f
                        && Biome(p) == biome && Flat(p);
                });
            });
        }

        /// <summary>
        /// A dry spot of the given biome in forest (forest factor &lt; 1).
        /// </summary>
        public static Vector3 FindForest(Vector3 centre, float range, Heightmap.Biome biome)
        {
            return Cached("f" + ((int)biome).ToString(), centre, delegate
            {
                return Search(centre, range, delegate(Vector3 p)
                {
                    return Dry(p) && WorldGenerator.GetForestFactor(p) < 1f && Biome(p) == biome;
                });
            });
        }

        /// <summary>
        /// Expanding-ring search: rings every 8 m out to <paramref name="range"/>,
        /// about one probe per 10 m of circumference (at least 8). The first match
        /// gets its terrain height filled in; zero if nothing matches.
        /// </summary>
        private static Vector3 Search(Vector3 centre, float range, System.Func<Vector3, bool> match)
        {
            if (WorldGenerator.instance == null)
                return Vector3.zero;
            // Starts at 8 m, so the centre itself is never tested and a range under 8 finds
            // nothing.
            for (float radius = 8f; radius <= range; radius += 8f)
            {
                // At radius 8 m, ceil(5.03) = 6 is raised to 8 probes; at radius 80 m there are 51
                // probes.
                int steps = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * radius / 10f));
                for (int i = 0; i < steps; i++)
                {
                    float a = i * Mathf.PI * 2f / steps;
                    Vector3 p = new Vector3(centre.x + Mathf.Cos(a) * radius, 0f, centre.z + Mathf.Sin(a) * radius);
                    // The first match on the nearest matching ring wins, not the closest point on
                    // it; angles start on the +x axis.
                    if (match(p))
                    {
                        p.y = Height(p);
                        return p;
                    }
                }
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Results keyed by kind and the centre rounded to whole metres, so repeated
        /// questions about the same spot are searched only once.
        /// </summary>
        private static Vector3 Cached(string kind, Vector3 centre, System.Func<Vector3> compute)
        {
            // Centres at x 9.6 and 10.4 share the key 10.
            string key = kind + ":" + Mathf.RoundToInt(centre.x) + ":" + Mathf.RoundToInt(centre.z);
            // Another world was loaded: its answers start over.
            if (s_cacheFor != WorldGenerator.instance) { s_cache.Clear(); s_cacheFor = WorldGenerator.instance; }
            if (!s_cache.TryGetValue(key, out Vector3 hit))
            {
                hit = compute();
                s_cache[key] = hit;
            }
            return hit;
        }

        private static float Height(Vector3 p)
        {
            return WorldGenerator.instance.GetHeight(p.x, p.z);
        }

        private static bool Dry(Vector3 p)
        {
            return Height(p) > WaterLevel + 1f;
        }

        private static Heightmap.Biome Biome(Vector3 p)
        {
            return WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false);
        }

        private static bool Flat(Vector3 p)
        {
            float h = Height(p);
            // Only the +x and +z neighbours 3 m away are checked; a rise under 1.5 m on each
            // passes.
            return Mathf.Abs(Height(p + new Vector3(3f, 0f, 0f)) - h) < 1.5f
                && Mathf.Abs(Height(p + new Vector3(0f, 0f, 3f)) - h) < 1.5f;
        }
    }
}
