using System.Collections.Generic;
using UnityEngine;

namespace ValheimPathfinder.Core
{
    /// <summary>
    /// Builds the mod's models out of primitives. Every part's material is a tinted copy of the
    /// vanilla piece's material, shared per colour so many parts cost one material.
    /// </summary>
    internal static class Visuals
    {
        private static Material s_base;
        private static readonly Dictionary<Color, Material> s_tints = new Dictionary<Color, Material>();

        /// <summary>Keeps the first material of the vanilla piece as the base of every part.</summary>
        public static void Init(GameObject basePiece)
        {
            s_tints.Clear();
            s_base = null;
            if (!basePiece) { return; }
            foreach (Renderer r in basePiece.GetComponentsInChildren<Renderer>(true))
            {
                if (r.sharedMaterial != null) { s_base = r.sharedMaterial; break; }
            }
        }

        public static GameObject Part(Transform parent, PrimitiveType shape, Vector3 localPos, Vector3 localScale,
            Color color, bool collider = false)
        {
            return Part(parent, shape, localPos, localScale, Quaternion.identity, color, collider);
        }

        /// <summary>
        /// A primitive under parent at a local position, rotation and scale. The collider is kept
        /// only when asked for, so decals, stripes and bait never block a ray.
        /// </summary>
        public static GameObject Part(Transform parent, PrimitiveType shape, Vector3 localPos, Vector3 localScale,
            Quaternion localRot, Color color, bool collider = false)
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            if (!collider) { Object.DestroyImmediate(go.GetComponent<Collider>()); }
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = localScale;
            go.GetComponent<Renderer>().sharedMaterial = Tinted(color);
            return go;
        }

        /// <summary>A shared material for flat marks on the ground, per colour and opacity.</summary>
        public static Material Decal(Color color, float alpha)
        {
            return Tinted(new Color(color.r, color.g, color.b, alpha));
        }

        private static Material Tinted(Color color)
        {
            if (!s_tints.TryGetValue(color, out Material m) || m == null)
            {
                m = s_base != null ? new Material(s_base) : new Material(Shader.Find("Standard"));
                m.color = color;
                s_tints[color] = m;
            }
            return m;
        }

        /// <summary>
        /// The Hunting skill's icon: a paw, a pad and four toes, drawn into a texture. It needs no
        /// base material, since the skill is registered before the vanilla prefabs exist.
        /// </summary>
        public static Sprite PawIcon()
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size);
            Color paw = new Color(0.35f, 0.22f, 0.12f);
            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool on = Inside(x, y, 32, 22, 14, 11)
                        || Inside(x, y, 15, 38, 6, 7) || Inside(x, y, 26, 46, 6, 7)
                        || Inside(x, y, 38, 46, 6, 7) || Inside(x, y, 49, 38, 6, 7);
                    tex.SetPixel(x, y, on ? paw : clear);
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        private static bool Inside(int x, int y, float cx, float cy, float rx, float ry)
        {
            float dx = (x - cx) / rx;
            float dy = (y - cy) / ry;
            return dx * dx + dy * dy <= 1f;
        }
    }
}
