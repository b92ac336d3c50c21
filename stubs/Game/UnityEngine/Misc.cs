// Stand-in for UnityEngine's small types: Time, Input, KeyCode, rendering holders, Rigidbody, SerializeField (not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.s_down.Contains(key);
        /// <summary>
        /// Same as GetKeyDown here, true only during the one Step after Engine.Press, unlike Unity,
        /// where GetKey stays true every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Engine.s_down.Contains(key);
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Never null here: an unknown name makes and caches a new Shader, while Unity returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { m_objectName = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; m_objectName = shader?.name ?? ""; }
        public Material(Material source) { m_objectName = source.m_objectName; shader = source.shader; color = source.color; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] m_pixels;
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class MeshFilter : Component { }

    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Only stores the value; nothing here moves the object, whereas Unity's physics applies
        /// the velocity each physics step.
        /// </summary>
        [field: SerializeField] public Vector3 linearVelocity { get; set; }
    }
}
