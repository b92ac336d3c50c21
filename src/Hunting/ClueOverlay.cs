/*
 * Builds and places the clues animals leave behind. ClueRegistry creates three hidden network
 * prefabs for footprint, scat and fur, each with a ZNetView, a box collider and a ClueObject, and
 * registers them with Jotunn's PrefabManager. Spawn instantiates one on the ground, tilted to the
 * slope, and writes species, creation time, running flag and side into its ZDO. Footprints are
 * then handed to FootprintBudget, which enforces a per-client first-in, first-out cap. ClueShapes
 * draws the visuals from Visuals.Part primitives: mud decals chosen by print shape, droppings
 * chosen by diet, and strands or scales in the species' colour, all varied by a caller-supplied
 * System.Random.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using ValheimPathfinder.Core;

namespace ValheimPathfinder.Hunting
{
    internal static class ClueRegistry
    {
        public const string FootprintPrefab = "pf_clue_footprint";
        public const string ScatPrefab = "pf_clue_scat";
        public const string FurPrefab = "pf_clue_fur";

        private static GameObject s_container;

        /// <summary>
        /// Created lazily and recreated if it has been destroyed. The holder is inactive and
        /// survives scene loads, so prefab children stay dormant templates.
        /// </summary>
        public static Transform Container
        {
            get
            {
                if (!s_container)
                {
                    s_container = new GameObject("ValheimPathfinder_Prefabs");
                    s_container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_container);
                }
                return s_container.transform;
            }
        }

        /// <summary>
        /// Must run before Spawn, which looks the prefabs up by name in ZNetScene and silently does
        /// nothing if they are missing. Scat and fur are persistent; footprints are not.
        /// </summary>
        public static void CreatePrefabs()
        {
            Create(FootprintPrefab, ClueKind.Footprint, false, new Vector3(0.35f, 0.05f, 0.45f));
            Create(ScatPrefab, ClueKind.Scat, true, new Vector3(0.35f, 0.12f, 0.35f));
            Create(FurPrefab, ClueKind.Fur, true, new Vector3(0.35f, 0.08f, 0.35f));
        }

        private static void Create(string name, ClueKind kind, bool persistent, Vector3 colliderSize)
        {
            GameObject go = new GameObject(name);
            // Parent stops Awake wiring.
            go.transform.SetParent(Container, false);
            go.layer = LayerMask.NameToLayer("item");
            ZNetView nview = go.AddComponent<ZNetView>();
            nview.m_persistent = persistent;
            nview.m_type = ZDO.ObjectType.Default;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = colliderSize;
            // Raises the box by half its height so it rests on the pivot at ground level. Example:
            // scat height 0.12 gives centre 0.06, so the box spans 0 to 0.12.
            box.center = new Vector3(0, colliderSize.y * 0.5f, 0);

            ClueObject obj = go.AddComponent<ClueObject>();
            obj.m_kind = kind;

            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, false));
        }

        public static void Spawn(ClueKind kind, Species species, Vector3 pos, Vector3 forward, bool running, int side)
        {
            // Any kind other than Footprint or Scat falls through to the fur prefab.
            string prefab = kind == ClueKind.Footprint ? FootprintPrefab
                : kind == ClueKind.Scat ? ScatPrefab : FurPrefab;
            GameObject pf = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (!pf) { return; }

            Vector3 normal = Vector3.up;
            // The ray starts 1 m above pos and reaches 3 m down, so ground from 1 m above to 2 m
            // below snaps the clue onto it. Otherwise pos is kept with an upward normal.
            if (Physics.Raycast(pos + Vector3.up, Vector3.down, out RaycastHit hit, 3f,
                LayerMask.GetMask("terrain", "static_solid", "Default")))
            {
                pos = hit.point;
                normal = hit.normal;
            }

            // Forward is flattened before orienting. A near-zero heading, such as straight up or
            // no movement, is replaced by a random horizontal one so LookRotation has a usable
            // direction.
            forward.y = 0;
            if (forward.sqrMagnitude < 0.001f) { forward = UnityEngine.Random.insideUnitSphere; forward.y = 0; }
            // Projecting onto the surface normal makes the clue's up follow the slope while its
            // forward still points along travel.
            Quaternion rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(forward.normalized, normal), normal);

            GameObject go = UnityEngine.Object.Instantiate(pf, pos, rot);
            ZNetView nview = go.GetComponent<ZNetView>();
            ZDO zdo = nview.GetZDO();
            zdo.Set(ClueObject.s_species, species.Prefab);
            // GameTime.NowTicks is 0 without a network, which GameTime.SecondsSince treats as
            // unset.
            zdo.Set(ClueObject.s_time, GameTime.NowTicks);
            zdo.Set(ClueObject.s_run, running);
            zdo.Set(ClueObject.s_side, side);

            // Only footprints count against the per-client budget; scat and fur are not tracked.
            if (kind == ClueKind.Footprint)
            {
                FootprintBudget.Track(nview);
            }
        }
    }

    /// <summary>Each client caps the footprints it spawned itself; the oldest owned ones are destroyed first.</summary>
    internal static class FootprintBudget
    {
        /// <summary>
        /// Queue order is spawn order, so the head is always the oldest footprint this client
        /// tracked.
        /// </summary>
        private static readonly Queue<ZNetView> s_owned = new Queue<ZNetView>();

        public static void Track(ZNetView nview)
        {
            s_owned.Enqueue(nview);
            // Dequeues until the count is back at the cap. An entry that is gone, invalid or no
            // longer owned is discarded without destroying anything, yet still frees a slot.
            // Example: cap 200 and a 201st footprint removes the head. With a cap of 0 or less,
            // even the footprint just tracked is removed and, if owned, destroyed.
            while (s_owned.Count > PfConfig.MaxFootprintsPerClient.Value)
            {
                ZNetView old = s_owned.Dequeue();
                if (old && old.IsValid() && old.IsOwner())
                {
                    old.Destroy();
                }
            }
        }
    }

    /// <summary>Colours are kept muted so they read as soil, mud and bark rather than paint.</summary>
    internal static class ClueShapes
    {
        // Decals float just above the terrain so they don't z-fight with it.
        private const float DecalLift = 0.015f;
        /// <summary>
        /// Also reused as the width of the bone fragments in scat.
        /// </summary>
        private const float DecalThickness = 0.004f;
        private static readonly Color s_mud = new Color(0.09f, 0.06f, 0.04f);

        /// <summary>
        /// Footprints are made only of flat decals; a PrintShape with no case draws nothing.
        /// </summary>
        public static void Footprint(Transform root, Species sp, bool running)
        {
            // Example: Size 1 gives 0.10 × 1 × 1.4 = 0.14; Size 0.2 is raised to 0.4, giving
            // 0.056. Running stretches lengthwise parts by 1.35.
            float sz = 0.10f * Mathf.Max(0.4f, sp.Size) * 1.4f;
            float st = running ? 1.35f : 1f;

            switch (sp.Shape)
            {
                case PrintShape.Hoof:
                    // i takes only -1 and 1, mirroring each part across the centre line.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        Blob(root, new Vector3(i * 0.30f * sz, 0, -0.25f * sz), new Vector3(0.50f * sz, 1, 0.90f * sz * st));
                        Blob(root, new Vector3(i * 0.20f * sz, 0, 0.55f * sz * st), new Vector3(0.28f * sz, 1, 0.75f * sz * st), i * -12f);
                        if (running)
                        {
                            // This extra rear pair is drawn only for running prints.
                            Blob(root, new Vector3(i * 0.35f * sz, 0, -1.30f * sz), new Vector3(0.20f * sz, 1, 0.28f * sz));
                        }
                    }
                    break;

                case PrintShape.Trotter:
                    for (int i = -1; i <= 1; i += 2)
                    {
                        Blob(root, new Vector3(i * 0.4f * sz, 0, 0.05f * sz), new Vector3(0.62f * sz, 1, 0.80f * sz * st), i * 14f);
                        Blob(root, new Vector3(i * 0.62f * sz, 0, -0.85f * sz), new Vector3(0.26f * sz, 1, 0.30f * sz));
                    }
                    break;

                case PrintShape.Paw:
                    Blob(root, new Vector3(0, 0, -0.30f * sz), new Vector3(1.1f * sz, 1, 0.90f * sz * st));
                    Blob(root, new Vector3(-0.62f * sz, 0, 0.50f * sz), new Vector3(0.36f * sz, 1, 0.42f * sz));
                    Blob(root, new Vector3(-0.22f * sz, 0, 0.85f * sz), new Vector3(0.36f * sz, 1, 0.42f * sz));
                    Blob(root, new Vector3(0.22f * sz, 0, 0.85f * sz), new Vector3(0.36f * sz, 1, 0.42f * sz));
                    Blob(root, new Vector3(0.62f * sz, 0, 0.50f * sz), new Vector3(0.36f * sz, 1, 0.42f * sz));
                    break;

                case PrintShape.Pad:
                    Blob(root, Vector3.zero, new Vector3(1.60f * sz, 1, 1.50f * sz * st));
                    // Toe marks sit at x = -0.75, -0.25, 0.25 and 0.75 times sz, evenly across the
                    // front of the pad.
                    for (int i = 0; i < 4; i++)
                    {
                        float x = (-0.75f + i * 0.5f) * sz;
                        Blob(root, new Vector3(x, 0, 0.85f * sz), new Vector3(0.30f * sz, 1, 0.25f * sz));
                    }
                    break;

                case PrintShape.Bird:
                    Line(root, Vector3.zero, 0, 1.10f * sz, 0.12f * sz);
                    Line(root, Vector3.zero, -38, 0.90f * sz, 0.12f * sz);
                    Line(root, Vector3.zero, 38, 0.90f * sz, 0.12f * sz);
                    // Three toes point forward at 0 and ±38°, plus one shorter line pointing back
                    // at 180°.
                    Line(root, Vector3.zero, 180, 0.40f * sz, 0.10f * sz);
                    break;

                case PrintShape.Claw:
                    Blob(root, new Vector3(0, 0, -0.20f * sz), new Vector3(0.80f * sz, 1, 0.70f * sz * st));
                    Line(root, new Vector3(0, 0, 0.10f * sz), 0, 1.10f * sz, 0.22f * sz);
                    Line(root, new Vector3(0, 0, 0.10f * sz), -30, 0.95f * sz, 0.20f * sz);
                    Line(root, new Vector3(0, 0, 0.10f * sz), 30, 0.95f * sz, 0.20f * sz);
                    break;
            }
        }

        public static void Scat(Transform root, Species sp, System.Random rng)
        {
            Color mud = new Color(0.17f, 0.11f, 0.06f);
            // Size is floored at 0.4 so tiny species still leave visible droppings; bird droppings
            // below ignore size entirely.
            float sz = Mathf.Max(0.4f, sp.Size);

            switch (sp.Diet)
            {
                case Diet.Herbivore:
                    // rng.Next(5) yields 0 to 4, so 6 to 10 pellets are scattered within ±0.10 ×
                    // sz.
                    int n = 6 + rng.Next(5);
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 p = new Vector3(Rand(rng, -1, 1) * 0.10f * sz, 0.02f * sz, Rand(rng, -1, 1) * 0.10f * sz);
                        float r = 0.030f * sz * Rand(rng, 0.8f, 1.2f);
                        Visuals.Part(root, PrimitiveType.Sphere, p, new Vector3(r, r * 0.85f, r * 1.15f), mud);
                    }
                    break;

                case Diet.Bird:
                    // Exactly three spots, the first one pale and the others dark.
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 p = new Vector3(Rand(rng, -1, 1) * 0.06f, 0.01f, Rand(rng, -1, 1) * 0.06f);
                        Visuals.Part(root, PrimitiveType.Sphere, p, new Vector3(0.05f, 0.02f, 0.05f),
                            i == 0 ? new Color(0.85f, 0.85f, 0.80f) : new Color(0.20f, 0.17f, 0.10f));
                    }
                    break;

                case Diet.Omnivore:
                    // A short chain of segments, each turning a little from the last, with bits of plant matter.
                    float w = 0.085f * sz;
                    Vector3 tip = new Vector3(Rand(rng, -1, 1) * 0.05f * sz, w * 0.4f, Rand(rng, -1, 1) * 0.05f * sz);
                    float yaw = Rand(rng, 0, 360);
                    // 3 or 4 segments. Each centre sits half a length ahead of tip, but tip
                    // advances only 0.8 of the length, so consecutive segments overlap.
                    int segs = 3 + rng.Next(2);
                    for (int i = 0; i < segs; i++)
                    {
                        float L = w * Rand(rng, 1.3f, 1.7f);
                        float d = w * Rand(rng, 0.85f, 1.10f);

                        Vector3 dir = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                        // The 90° pitch lays the capsule's long axis along the horizontal heading.
                        Quaternion rot = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(90, 0, 0);
                        Vector3 p = tip + dir * L * 0.5f;
                        Visuals.Part(root, PrimitiveType.Capsule, p, new Vector3(d, L * 0.5f, d * 0.75f), rot, mud, false);

                        int hairs = 2;
                        for (int j = 0; j < hairs; j++)
                        {
                            // Plant bits are offset sideways across the segment, up to ±0.4 of its
                            // width, and lifted onto its top.
                            Vector3 h = p + Quaternion.Euler(0, yaw + 90, 0) * Vector3.forward * Rand(rng, -0.4f, 0.4f) * d
                                        + Vector3.up * d * 0.33f;
                            Visuals.Part(root, PrimitiveType.Sphere, h, Vector3.one * 0.012f * sz, new Color(0.62f, 0.55f, 0.30f));
                        }

                        tip += dir * L * 0.8f;
                        // Heading wanders by up to ±25° per segment, bending the chain.
                        yaw += Rand(rng, -25, 25);
                    }
                    break;

                default:
                    // Thin segmented droppings, sometimes with pale bone fragments.
                    Color dark = new Color(0.20f, 0.18f, 0.16f);
                    float thick = 0.03f * sz;
                    Vector3 end = new Vector3(Rand(rng, -1, 1) * 0.06f * sz, thick * 0.5f, Rand(rng, -1, 1) * 0.06f * sz);
                    float heading = Rand(rng, 0, 360);
                    // 4 to 6 pieces; the first and last use 0.6 of the thickness so the chain
                    // tapers at both ends.
                    int pieces = 4 + rng.Next(3);
                    for (int i = 0; i < pieces; i++)
                    {
                        float t = i == 0 || i == pieces - 1 ? thick * 0.6f : thick;
                        float len = thick * Rand(rng, 2.5f, 3.5f);
                        Vector3 dir = Quaternion.Euler(0, heading, 0) * Vector3.forward;
                        Quaternion rot = Quaternion.Euler(0, heading, 0) * Quaternion.Euler(90, 0, 0);
                        Visuals.Part(root, PrimitiveType.Capsule, end + dir * len * 0.5f, new Vector3(t, len * 0.5f, t), rot, dark, false);
                        // Each piece has a one-in-two chance of a pale fragment at a random angle.
                        if (rng.Next(2) == 0)
                        {
                            Visuals.Part(root, PrimitiveType.Capsule, end + dir * len * 0.4f + Vector3.up * t * 0.4f,
                                new Vector3(DecalThickness, 0.012f * sz, DecalThickness),
                                Quaternion.Euler(Rand(rng, 0, 180), Rand(rng, 0, 360), 0), new Color(0.75f, 0.73f, 0.68f), false);
                        }
                        end += dir * len * 0.85f;
                        // Pieces advance 0.85 of their length, so they overlap slightly, and turn
                        // up to ±40° each time.
                        heading += Rand(rng, -40, 40);
                    }
                    break;
            }
        }

        public static void Fur(Transform root, Species sp, System.Random rng)
        {
            Color col = sp.TraceColor;
            // Any trace word containing "scale" takes this branch and returns early, so it never
            // reaches the strand code.
            if (sp.TraceWord.Contains("scale"))
            {
                // Flat overlapping plates, no long strands.
                int n = 4 + rng.Next(4);
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = new Vector3(Rand(rng, -1, 1) * 0.15f, 0.01f, Rand(rng, -1, 1) * 0.15f);
                    Quaternion r = Quaternion.Euler(Rand(rng, -15, 15), Rand(rng, 0, 360), Rand(rng, -15, 15));
                    Visuals.Part(root, PrimitiveType.Cylinder, p, new Vector3(0.05f, 0.003f, 0.04f), r, Tint(col, rng));
                }
                return;
            }

            // Strands or feathers lying nearly flat, spread in every direction.
            int count = 6 + rng.Next(5);
            float len = sp.TraceWord == "feathers" ? 0.12f : 0.09f;
            for (int i = 0; i < count; i++)
            {
                float yaw = Rand(rng, 0, 360);
                float pitch = 80 + Rand(rng, -8, 8);
                Quaternion rot = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(pitch, 0, 0);
                // The strand's centre is pushed half its length out along its yaw, so each strand
                // radiates from the clue's centre.
                Vector3 p = Quaternion.Euler(0, yaw, 0) * new Vector3(0, 0.03f, len * 0.5f);
                float w = sp.TraceWord == "feathers" ? 0.03f : 0.012f;
                Visuals.Part(root, PrimitiveType.Capsule, p, new Vector3(w, len, w * 0.6f), rot, Tint(col, rng));
            }
        }

        // Decals sit just above the terrain so they don't z-fight.
        private static void Blob(Transform root, Vector3 pos, Vector3 scale, float yaw = 0)
        {
            // The caller's y values are overridden, so every blob lies at the same lift with the
            // same thickness.
            pos.y = DecalLift;
            scale.y = DecalThickness;
            Decal(Visuals.Part(root, PrimitiveType.Sphere, pos, scale, Quaternion.Euler(0, yaw, 0), s_mud, false));
        }

        private static void Decal(GameObject part)
        {
            Renderer r = part.GetComponent<Renderer>();
            // Replaces the material from Visuals.Part with a decal material in the same mud
            // colour, and turns off shadow receiving.
            r.sharedMaterial = Visuals.Decal(s_mud, 0.8f);
            r.receiveShadows = false;
        }

        private static void Line(Transform root, Vector3 origin, float yaw, float length, float width)
        {
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            // The centre is placed half a length ahead along the yaw, so the line starts at origin
            // rather than being centred on it.
            Vector3 pos = origin + rot * new Vector3(0, 0, length * 0.5f);
            pos.y = DecalLift;
            Decal(Visuals.Part(root, PrimitiveType.Cube, pos, new Vector3(width, DecalThickness, length), rot, s_mud, false));
        }

        /// <summary>
        /// Uniform float in [min, max) drawn from the caller's generator, so one seed reproduces a
        /// shape.
        /// </summary>
        private static float Rand(System.Random rng, float min, float max) { return min + (float)rng.NextDouble() * (max - min); }

        private static Color Tint(Color c, System.Random rng)
        {
            // Each channel is scaled by 0.85 to 1.1, snapped to steps of 1/16 and clamped.
            // Example: r 0.5 with t 1.1 gives 8.8/16, which rounds to 9/16 = 0.5625.
            float t = Rand(rng, 0.85f, 1.1f);
            return new Color(
                Mathf.Clamp01(Mathf.Round(c.r * t * 16) / 16),
                Mathf.Clamp01(Mathf.Round(c.g * t * 16) / 16),
                Mathf.Clamp01(Mathf.Round(c.b * t * 16) / 16));
        }
    }
}
