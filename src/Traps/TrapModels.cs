using ValheimPathfinder.Core;
using UnityEngine;

namespace ValheimPathfinder.Traps;

/// <summary>
/// Holds the part groups of a trap while its model is being built. The three
/// visible states are separate child groups: static (always visible), armed
/// and sprung.
/// </summary>
internal class TrapParts
{
    public Transform Static;
    public Transform Armed;
    public Transform Sprung;
    /// <summary>The sharp stakes base prefab.</summary>
    public GameObject Stakes;
}

/// <summary>
/// Hand built visual models for the twelve trap types. Geometry only, no MonoBehaviours
/// or pieces: these are composed into a prefab by TrapRegistry.
/// </summary>
internal static class TrapModels
{
    /// <summary>
    /// Registry code looks for a child with this name under the armed group to decide whether a
    /// model already has a lure, so every lure must carry it.
    /// </summary>
    public const string BaitName = "pf_bait";

    /// <summary>
    /// The group names are also looked up by string when the piece is created ("pf_sprung" is found
    /// and hidden), so they must stay in step.
    /// </summary>
    public static TrapParts Groups(Transform root, GameObject stakes)
    {
        return new TrapParts
        {
            Static = Group(root, "pf_static"),
            Armed = Group(root, "pf_armed"),
            Sprung = Group(root, "pf_sprung"),
            Stakes = stakes
        };
    }

    private static Transform Group(Transform root, string name)
    {
        // Keeping the local transform puts each group at the root's origin with no offset or
        // rotation of its own.
        GameObject go = new(name);
        go.transform.SetParent(root, false);
        return go.transform;
    }

    // Small

    /// A knee high sapling and a loop of string, lure on the ground.
    public static void TwineSnare(TrapParts p)
    {
        Cyl(p.Static, new Vector3(0.35f, 0.2f, 0f), 0.025f, 0.4f, DarkWood);

        Cyl(p.Armed, new Vector3(0.2f, 0.3f, 0f), 0.015f, 0.6f, Wood, new Vector3(0f, 0f, 60f));
        Ring(p.Armed, new Vector3(0f, 0.03f, 0f), 0.15f, 8, 0.012f, Rope);
        Cyl(p.Sprung, new Vector3(0.3f, 0.5f, 0f), 0.015f, 0.6f, Wood, new Vector3(0f, 0f, 10f));
        Ring(p.Sprung, new Vector3(0.25f, 0.65f, 0f), 0.06f, 8, 0.012f, Rope);

        Bait(p.Armed, new Vector3(0f, 0.03f, 0.05f));
    }

    /// Stone slab leaning on a figure four of sticks.
    public static void FigureFourDeadfall(TrapParts p)
    {
        // leaning slab and standing trigger
        Box(p.Armed, new Vector3(0f, 0.22f, 0f), new Vector3(0.6f, 0.07f, 0.5f), Stone, new Vector3(25f, 0f, 0f));
        Cyl(p.Armed, new Vector3(0f, 0.12f, 0.1f), 0.012f, 0.25f, Wood);
        Cyl(p.Armed, new Vector3(0f, 0.2f, 0.05f), 0.01f, 0.25f, Wood, new Vector3(60f, 0f, 0f));
        // bait stick through the lure
        Cyl(p.Armed, new Vector3(0f, 0.06f, 0f), 0.01f, 0.3f, Wood, new Vector3(90f, 0f, 0f));
        Bait(p.Armed, new Vector3(0f, 0.03f, -0.05f));

        Box(p.Sprung, new Vector3(0f, 0.04f, 0f), new Vector3(0.6f, 0.07f, 0.5f), Stone);
        Cyl(p.Sprung, new Vector3(0.2f, 0.02f, 0.3f), 0.01f, 0.25f, Wood, new Vector3(90f, 30f, 0f));
    }

    /// Wooden box with a door that drops shut and a stick that holds it.
    public static void BoxTrap(TrapParts p)
    {
        // The open end is +z. Walls at x = ±0.25 and a back wall at z = -0.375; the roof is 0.53
        // wide so it covers both wall thicknesses.
        Vector3 size = new(0.5f, 0.4f, 0.75f);
        // two side walls, a roof and a back wall; the door end stays open
        Box(p.Static, new Vector3(-size.x / 2, size.y / 2, 0f), new Vector3(0.03f, size.y, size.z), Wood);
        Box(p.Static, new Vector3(size.x / 2, size.y / 2, 0f), new Vector3(0.03f, size.y, size.z), Wood);
        Box(p.Static, new Vector3(0f, size.y, 0f), new Vector3(size.x + 0.03f, 0.03f, size.z), Wood);
        Box(p.Static, new Vector3(0f, size.y / 2, -size.z / 2), new Vector3(size.x, size.y, 0.03f), Wood);

        // The door is centred at 0.6, so it spans 0.4 to 0.8, just above the opening.
        Box(p.Armed, new Vector3(0f, size.y + 0.2f, size.z / 2), new Vector3(size.x, size.y, 0.03f), DarkWood);
        Cyl(p.Armed, new Vector3(0f, size.y * 0.5f, size.z / 2 - 0.05f), 0.01f, size.y, Wood);
        Bait(p.Armed, new Vector3(0f, 0.03f, -0.15f));

        // Centred at 0.2, the dropped door spans 0 to 0.4 and closes the +z end.
        Box(p.Sprung, new Vector3(0f, size.y / 2, size.z / 2), new Vector3(size.x, size.y, 0.03f), DarkWood);
    }

    /// Wicker cage with a gate stick, bait inside.
    public static void WickerCage(TrapParts p)
    {
        // half height open topped cage
        const float sides = 12;
        const float height = 0.6f;
        for (int i = 0; i < sides; i++)
        {
            // two neighbouring bars are left out of the ring as the open gate
            const float gap = 2f * Mathf.PI / sides;
            // Slots 0 and 1 (0° and 30°, since gap is 30°) are skipped here and filled by the
            // sprung loop below, so both loops must name the same two slots.
            if (i == 0 || i == 1) continue;
            float a = i * gap;
            Cyl(p.Static, new Vector3(Mathf.Sin(a) * 0.4f, height / 2, Mathf.Cos(a) * 0.4f), 0.012f, height, Wood);
        }
        Ring(p.Static, new Vector3(0f, height, 0f), 0.4f, 16, 0.015f, Rope);
        Ring(p.Static, new Vector3(0f, 0.02f, 0f), 0.4f, 16, 0.015f, Rope);
        Bait(p.Armed, new Vector3(0f, 0.03f, 0f));
        Cyl(p.Armed, new Vector3(0.15f, height + 0.25f, 0.4f), 0.012f, 0.5f, Wood, new Vector3(0f, 0f, 70f));

        // and the gate shut
        for (int i = 0; i < 2; i++)
        {
            const float gap = 2f * Mathf.PI / sides;
            float a = i * gap;
            Cyl(p.Sprung, new Vector3(Mathf.Sin(a) * 0.4f, height / 2, Mathf.Cos(a) * 0.4f), 0.012f, height, DarkWood);
        }
    }

    // Medium

    /// Hand dug hole with stakes in it, covered with sticks and leaves.
    public static void SpikedPit(TrapParts p)
    {
        // The rim stones sit at radius 0.85, just outside the 0.8 radius of the hole.
        PitHole(p.Static, 1.6f);
        StoneRim(p.Static, 0.85f, 10);
        Cover(p.Armed, 1.6f);
        // Scale 0.35 gives a stake ring of radius 0.28 and stakes 0.49 tall.
        Stakes(p.Sprung, p.Stakes, Vector3.zero, 0.35f);
    }

    /// A tripwire between two posts with a spear laid at it.
    public static void SpringSpear(TrapParts p)
    {
        // the two posts
        Cyl(p.Static, new Vector3(-0.7f, 0.5f, 0f), 0.05f, 1f, DarkWood);
        Cyl(p.Static, new Vector3(0.7f, 0.5f, 0f), 0.05f, 1f, DarkWood);
        // the tripwire and the spear held ready
        Cyl(p.Armed, new Vector3(0f, 0.15f, 0f), 0.006f, 1.4f, Rope, new Vector3(0f, 0f, 90f));
        Spear(p.Armed, new Vector3(-0.7f, 0.6f, -0.4f), Vector3.zero);
        // spear released
        Spear(p.Sprung, new Vector3(-0.1f, 0.6f, 0.1f), Vector3.zero);
    }

    /// A net on the ground that snaps up into a tree.
    public static void NetTrap(TrapParts p)
    {
        // tree and the pole the net lifts from
        Cyl(p.Static, new Vector3(0.9f, 1f, 0f), 0.05f, 2f, DarkWood);
        Cyl(p.Static, new Vector3(0.45f, 1.95f, 0f), 0.03f, 1f, Wood, new Vector3(0f, 0f, 80f));
        Net(p.Armed, 1.4f);
        Cyl(p.Armed, new Vector3(0.45f, 1f, 0f), 0.005f, 1.9f, Rope, new Vector3(0f, 0f, 25f));
        // net gathered up the tree
        Visuals.Part(p.Sprung, PrimitiveType.Sphere, new Vector3(0f, 0.6f, 0f), new Vector3(1f, 1.1f, 1f), Rope, false);
        Cyl(p.Sprung, new Vector3(0f, 1.6f, 0f), 0.006f, 0.8f, Rope);
    }

    /// Deep pit, log rim under the cover.
    public static void Pitfall(TrapParts p)
    {
        PitHole(p.Static, 1.6f);
        LogRim(p.Static, 1.6f, 0.08f);
        Cover(p.Armed, 1.6f);
    }

    // Large

    /// Hidden stakes around a covered pit.
    public static void StakeField(TrapParts p)
    {
        for (int i = 0; i < 3; i++)
        {
            const float gap = 2f * Mathf.PI / 3f;
            float a = i * gap;
            // Three stake rings 120° apart at radius 1.1. The yaw turns each ring's pattern with
            // its position around the pit.
            Stakes(p.Static, p.Stakes, new Vector3(Mathf.Sin(a) * 1.1f, 0f, Mathf.Cos(a) * 1.1f), 0.6f, i * 120f + 180f);
        }
        PitHole(p.Static, 1.8f);
        Cover(p.Armed, 1.8f);
        Stakes(p.Sprung, p.Stakes, Vector3.zero, 0.55f);
    }

    /// A log hung over a bait stick, dropped on the ground.
    public static void LogDeadfall(TrapParts p)
    {
        Cyl(p.Static, new Vector3(-1.5f, 1.3f, 0f), 0.09f, 2.6f, DarkWood);
        Cyl(p.Static, new Vector3(1.5f, 1.3f, 0f), 0.09f, 2.6f, DarkWood);
        Cyl(p.Static, new Vector3(0f, 2.55f, 0f), 0.06f, 3.1f, Wood, new Vector3(0f, 0f, 90f));

        Cyl(p.Armed, new Vector3(0f, 2.2f, 0f), 0.35f, 2.9f, Wood, new Vector3(0f, 0f, 90f));
        Cyl(p.Armed, new Vector3(0f, 1.2f, 0f), 0.006f, 2f, Rope);
        Bait(p.Armed, new Vector3(0f, 0.04f, 0.2f), 2f);

        // The centre height equals the log radius (0.35), so the dropped log rests on the ground.
        Cyl(p.Sprung, new Vector3(0f, 0.35f, 0f), 0.35f, 2.9f, Wood, new Vector3(0f, 0f, 90f));
    }

    /// A thick rope noose on a post, pulled up tight when sprung.
    public static void HeavySnare(TrapParts p)
    {
        Cyl(p.Static, new Vector3(1.6f, 0.6f, 0f), 0.12f, 1.2f, DarkWood);

        Cyl(p.Armed, new Vector3(1.3f, 0.05f, 0f), 0.025f, 0.7f, Rope, new Vector3(0f, 0f, 88f));
        Ring(p.Armed, new Vector3(0f, 0.05f, 0f), 1f, 20, 0.03f, Rope);
        Ring(p.Sprung, new Vector3(0f, 0.8f, 0f), 0.4f, 14, 0.03f, Rope);
        Cyl(p.Sprung, new Vector3(0.95f, 0.7f, 0f), 0.025f, 1.3f, Rope, new Vector3(0f, 0f, 80f));
    }

    /// Wide pit with timber bracing around the lip.
    public static void TimberPitfall(TrapParts p)
    {
        PitHole(p.Static, 2.8f);
        LogRim(p.Static, 2.8f, 0.14f);
        Cover(p.Armed, 2.8f);
    }

    // Shared parts

    private static readonly Color Wood = new(0.45f, 0.30f, 0.17f);
    private static readonly Color DarkWood = new(0.30f, 0.20f, 0.11f);
    private static readonly Color Rope = new(0.68f, 0.58f, 0.40f);
    private static readonly Color Stone = new(0.45f, 0.45f, 0.43f);
    private static readonly Color Pit = new(0.07f, 0.05f, 0.03f);
    private static readonly Color Leaves = new(0.28f, 0.36f, 0.16f);
    private static readonly Color BaitRed = new(0.62f, 0.12f, 0.10f);
    private static readonly Color Flint = new(0.25f, 0.27f, 0.30f);

    private static void PitHole(Transform parent, float diameter)
    {
        // A Unity cylinder is 2 tall and 1 wide, so this scale gives a flat disc of the given
        // diameter, 0.02 thick.
        Visuals.Part(parent, PrimitiveType.Cylinder, new Vector3(0f, 0.01f, 0f), new Vector3(diameter, 0.01f, diameter), Pit, false);
    }

    private static void Cover(Transform parent, float diameter)
    {
        // six crossed sticks and scattered leaves
        for (int i = 0; i < 6; i++)
        {
            // Six sticks 30° apart cover the full circle, and they are 5% longer than the hole so
            // they reach past its edge.
            Cyl(parent, new Vector3(0f, 0.04f, 0f), 0.02f, diameter * 1.05f, Wood, new Vector3(90f, i * 30f, 0f));
        }
        // Seeded from the diameter, so each size always gets the same leaves: 1.6 gives seed 1600,
        // shared by the spiked pit and the pitfall.
        System.Random rng = new((int)(diameter * 1000));
        for (int i = 0; i < 18; i++)
        {
            float a = (float)rng.NextDouble() * 2f * Mathf.PI;
            // The square root spreads leaves evenly over the disc's area rather than bunching them
            // at the centre. The largest radius is 0.45 × diameter, e.g. 0.72 inside a 0.8 hole.
            float r = Mathf.Sqrt((float)rng.NextDouble()) * diameter * 0.45f;
            Box(parent, new Vector3(Mathf.Cos(a) * r, 0.06f, Mathf.Sin(a) * r), new Vector3(0.25f, 0.015f, 0.18f), Leaves, new Vector3(0f, a * Mathf.Rad2Deg, 0f));
        }
    }

    private static void StoneRim(Transform parent, float radius, int count)
    {
        for (int i = 0; i < count; i++)
        {
            float a = i * 2f * Mathf.PI / count;
            // Sin for x and cos for z puts angle 0 at +z, the same convention as the other rings.
            Visuals.Part(parent, PrimitiveType.Sphere, new Vector3(Mathf.Sin(a) * radius, 0.05f, Mathf.Cos(a) * radius), new Vector3(0.22f, 0.14f, 0.18f), Stone, true);
        }
    }

    private static void LogRim(Transform parent, float diameter, float logRadius)
    {
        // The logs sit one log radius outside the edge and are 2 radii longer than the diameter,
        // so the corners meet. For 1.6 and 0.08 that is an offset of 0.88 and a length of 1.76.
        float offset = diameter / 2f + logRadius;
        // four logs lying around the edge of the pit
        Cyl(parent, new Vector3(0f, logRadius, offset), logRadius, diameter + logRadius * 2f, DarkWood, new Vector3(0f, 0f, 90f));
        Cyl(parent, new Vector3(0f, logRadius, -offset), logRadius, diameter + logRadius * 2f, DarkWood, new Vector3(0f, 0f, 90f));
        Cyl(parent, new Vector3(offset, logRadius, 0f), logRadius, diameter + logRadius * 2f, DarkWood, new Vector3(90f, 0f, 0f));
        Cyl(parent, new Vector3(-offset, logRadius, 0f), logRadius, diameter + logRadius * 2f, DarkWood, new Vector3(90f, 0f, 0f));
    }

    private static void Net(Transform parent, float size)
    {
        // The loop includes both ends, so this gives 7 strands each way, spaced size/6 apart
        // (0.233 for a 1.4 net).
        int steps = 6;
        for (int i = 0; i <= steps; i++)
        {
            float offset = -size / 2 + size * i / steps;
            Box(parent, new Vector3(offset, 0.02f, 0f), new Vector3(0.012f, 0.012f, size), Rope);
            Box(parent, new Vector3(0f, 0.02f, offset), new Vector3(size, 0.012f, 0.012f), Rope);
        }
    }

    /// <summary>
    /// The shaft and tip sit under one parent so the euler turns them together. The shaft lies
    /// along z from -0.7 to 0.7, with the tip just past it at 0.75.
    /// </summary>
    private static void Spear(Transform parent, Vector3 pos, Vector3 euler)
    {
        GameObject go = new("spear");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localEulerAngles = euler;
        Cyl(go.transform, Vector3.zero, 0.025f, 1.4f, Wood, new Vector3(90f, 0f, 0f));
        Box(go.transform, new Vector3(0f, 0f, 0.75f), new Vector3(0.06f, 0.02f, 0.16f), Flint, new Vector3(0f, 45f, 0f));
    }

    /// A ring of sharpened stakes, for the pit traps.
    private static void Stakes(Transform parent, GameObject stakes, Vector3 pos, float scale, float yaw = 0f)
    {
        int count = 7;
        for (int i = 0; i < count; i++)
        {
            // The lean puts each stake's top 15 degrees away from the ring centre.
            float a = i * 2f * Mathf.PI / count + yaw * Mathf.Deg2Rad;
            // The ring radius is 0.8 × scale and the stake height is 1.4 × scale. Centring at half
            // height keeps the stake bases on the ground.
            Vector3 at = pos + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.4f * scale * 2f;
            Cyl(parent, at + Vector3.up * 0.35f * scale * 2f, 0.03f, 0.7f * scale * 2f, Wood,
                new Vector3(15f * Mathf.Cos(a), 0f, -15f * Mathf.Sin(a)));
        }
    }

    /// A small piece of meat left as the lure, shared by every model.
    public static void Bait(Transform parent, Vector3 pos, float scale = 1f)
    {
        GameObject bait = new(BaitName);
        bait.transform.SetParent(parent, false);
        for (int i = 0; i < 3; i++)
        {
            // Three pieces at x = -0.035, 0 and 0.035 (times scale), with the middle one pushed
            // 0.03 along z.
            Visuals.Part(bait.transform, PrimitiveType.Sphere, pos + new Vector3(i * 0.035f * scale - 0.035f * scale, 0f, (i % 2) * 0.03f * scale),
                Vector3.one * 0.04f * scale, BaitRed, false);
        }
        // The lure is built inactive, so no model shows it until something switches it on.
        bait.SetActive(false);
    }

    private static void Box(Transform parent, Vector3 pos, Vector3 size, Color c, Vector3 euler = default)
    {
        Visuals.Part(parent, PrimitiveType.Cube, pos, size, Quaternion.Euler(euler), c, true);
    }

    private static void Cyl(Transform parent, Vector3 pos, float radius, float height, Color c, Vector3 euler = default)
    {
        // A Unity cylinder is 2 tall and 1 wide, so the y scale is height/2 and the xz scale is
        // radius × 2. A height of 0.4 gives a scale of 0.2.
        Visuals.Part(parent, PrimitiveType.Cylinder, pos, new Vector3(radius * 2f, height / 2f, radius * 2f), Quaternion.Euler(euler), c, true);
    }

    private static void Ring(Transform parent, Vector3 centre, float radius, int segments, float thickness, Color c)
    {
        // Each segment is the arc length plus 10% overlap so no gaps show: radius 0.15 with 8
        // segments gives about 0.13.
        float segment = 2f * Mathf.PI * radius / segments * 1.1f;
        for (int i = 0; i < segments; i++)
        {
            float a = i * 2f * Mathf.PI / segments;
            Vector3 at = centre + new Vector3(Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius);
            // Yawing by the angle turns the box's long x axis along the tangent at that point.
            Box(parent, at, new Vector3(segment, thickness, thickness), c, new Vector3(0f, a * Mathf.Rad2Deg, 0f));
        }
    }
}
