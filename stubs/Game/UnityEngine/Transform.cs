// Stand-in for UnityEngine's Transform: local position, rotation and scale in a hierarchy (not Unity's code).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 m_pos, m_scale = Vector3.one;
        internal Quaternion m_rot = Quaternion.identity;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent is null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        // Direct children by name ("a/b" walks down one level per part).
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.m_children.FirstOrDefault(c => c.m_go.m_objectName == part)) is null) return null;
            return t;
        }

        public Vector3 localPosition { get => m_pos; set => m_pos = value; }
        public Quaternion localRotation { get => m_rot; set => m_rot = value.normalized; }
        public Vector3 localScale { get => m_scale; set => m_scale = value; }
        public Vector3 localEulerAngles { get => m_rot.eulerAngles; set => m_rot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_parent is null ? m_pos : m_parent.TransformPoint(m_pos);
            set => m_pos = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_rot : m_parent.rotation * m_rot;
            set => m_rot = (m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the scales down the chain axis by axis and ignores the parents' rotations,
        /// unlike Unity's lossyScale, which takes them into account; the two differ under a rotated
        /// parent with unequal axis scales.
        /// </summary>
        public Vector3 lossyScale => m_parent is null ? m_scale : Vector3.Scale(m_parent.lossyScale, m_scale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_pos + m_rot * Vector3.Scale(m_scale, p);
            return m_parent is null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (!(m_parent is null)) p = m_parent.InverseTransformPoint(p);
            return Vector3.Scale(Inv(m_scale), Quaternion.Inverse(m_rot) * (p - m_pos));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Inv(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool wasActive = m_go.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                // Divides out the new parent's lossy scale axis by axis with no regard to its
                // rotation, so the kept world scale matches Unity only when that parent is
                // unrotated or scaled the same on every axis.
                m_scale = p is null ? ws : Vector3.Scale(ws, Inv(p.lossyScale));
            }
            if (!wasActive) Engine.Wake(m_go);
        }
    }
}
