namespace ValheimPathfinder.Hunting;

using System.Collections.Generic;
using UnityEngine;
using ValheimPathfinder.Core;

/// <summary>
/// A track, a pile of droppings, or a tuft of fur. All three kinds share everything that is
/// not the shape: network ownership, the age timer, the fade, and the study interaction.
///
/// Studying one tells its age, more precisely with skill, and trains the hunting skill the
/// first time.
/// </summary>
internal class ClueObject : MonoBehaviour, Hoverable, Interactable
{
    public static readonly int s_species = "pf_species".GetStableHashCode();
    public static readonly int s_time = "pf_time".GetStableHashCode();
    public static readonly int s_run = "pf_run".GetStableHashCode();
    public static readonly int s_side = "pf_side".GetStableHashCode();

    public ClueKind m_kind;
    private ZNetView m_nview = null!;
    private Collider m_collider = null!;
    private readonly List<Renderer> m_renderers = new();
    private GameObject? m_visual;
    private Species? m_species;
    private bool m_visible = true;
    private float m_nextRefresh;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<Collider>();
    }

    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid()) { return; }
        // An unknown species name leaves m_species null, so no shape is built and the clue stays
        // hidden.
        m_species = Species.Get(m_nview.GetZDO().GetString(s_species));
        Build();
        Refresh();
        // A clue that is visible when it appears is seen too, not only one that turns visible later.
        if (m_visible) { RavenTips.ClueSeen(m_kind, transform.position); }
    }

    private void Update()
    {
        if (Time.time < m_nextRefresh) { return; }
        // Refreshes every 1–1.5 s, staggered so many clues do not update on the same frame.
        m_nextRefresh = Time.time + 1f + Random.value * 0.5f;
        Refresh();
    }

    private double AgeDays => GameTime.DaysSince(m_nview.GetZDO().GetLong(s_time));

    /// <summary>
    /// How long a hunter of this skill can still read a trail like this one's.
    /// </summary>
    public static float VisibleDays(ClueKind kind, float skill)
    {
        float min, max, legend;
        switch (kind)
        {
            case ClueKind.Fur:
                min = PfConfig.FurDaysMin.Value;
                max = PfConfig.FurDaysMax.Value;
                legend = PfConfig.FurDaysLegend.Value;
                break;
            case ClueKind.Scat:
                min = PfConfig.ScatDaysMin.Value;
                max = PfConfig.ScatDaysMax.Value;
                legend = PfConfig.ScatDaysLegend.Value;
                break;
            default:
                min = PfConfig.FootprintDaysMin.Value;
                max = PfConfig.FootprintDaysMax.Value;
                legend = PfConfig.FootprintDaysLegend.Value;
                break;
        }
        // Held at a minimum of 1 so the divisions below never divide by zero.
        float master = Mathf.Max(PfConfig.MasterSkill.Value, 1f);
        // Up to master, the horizon grows linearly from min to max. For example, min 1, max 3,
        // master 50 and skill 25 give 2 days.
        if (skill <= master) { return Mathf.Lerp(min, max, Mathf.Clamp01(skill / master)); }
        // There is no legend range when master is 100 or legend does not exceed max.
        if (master >= 100f || legend <= max) { return max; }
        float t = Mathf.Clamp01((skill - master) / (100f - master));
        // Above master it grows geometrically. For example, max 3, legend 12, master 50 and
        // skill 75 give t = 0.5 and 3 × 2 = 6 days.
        return max * Mathf.Pow(legend / max, t);
    }

    private void Refresh()
    {
        if (m_nview == null || !m_nview.IsValid()) { return; }

        double age = AgeDays;

        // Gone for good once even the best hunter could no longer read it.
        if (m_nview.IsOwner() && age > VisibleDays(m_kind, 100f))
        {
            m_nview.Destroy();
            return;
        }

        float horizon = VisibleDays(m_kind, HuntingSkill.LocalLevel());
        // Visibility is decided per client because the horizon uses the local player's skill.
        bool wantVisible = PfConfig.TrackingEnabled.Value && m_species != null && age < horizon;
        if (wantVisible != m_visible)
        {
            m_visible = wantVisible;
            foreach (Renderer? r in m_renderers)
            {
                if (r != null) { r.enabled = wantVisible; }
            }
            if (m_collider) { m_collider.enabled = wantVisible; }
            // The tip fires each time the clue turns visible, not just once.
            if (wantVisible) { RavenTips.ClueSeen(m_kind, transform.position); }
        }
        if (!wantVisible || m_visual == null) { return; }

        if (m_kind == ClueKind.Footprint)
        {
            // From crisp black-brown to a faint yellowed outline over the horizon.
            float wear = Mathf.Clamp01((float)(age / horizon));
            Color dark = Color.Lerp(new Color(0.10f, 0.07f, 0.04f), new Color(0.30f, 0.34f, 0.18f), wear);
            float fade = Mathf.Lerp(0.8f, 0.12f, wear);
            // Quantized to 1/16 steps so prints of similar wear can share a material.
            Material m = Visuals.Decal(Quantize(dark), Mathf.Round(fade * 16) / 16);
            foreach (Renderer? r in m_renderers) { if (r != null) { r.sharedMaterial = m; } }
        }
        else if (m_kind == ClueKind.Scat)
        {
            // Droppings stand out more to a skilled hunter.
            m_visual.transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 1.4f,
                HuntingSkill.Mastery());
        }
    }

    private static Color Quantize(Color c) =>
        new(Mathf.Round(c.r * 16) / 16, Mathf.Round(c.g * 16) / 16, Mathf.Round(c.b * 16) / 16);

    private void Build()
    {
        if (m_species == null) { return; }
        m_visual = new GameObject("visual");
        m_visual.transform.SetParent(transform, false);
        // Seeded by the ZDO id so every client builds the same shape.
        System.Random rng = new(m_nview.GetZDO().m_uid.GetHashCode());
        switch (m_kind)
        {
            case ClueKind.Footprint:
                ClueShapes.Footprint(m_visual.transform, m_species,
                    m_nview.GetZDO().GetBool(s_run));
                break;
            case ClueKind.Scat:
                ClueShapes.Scat(m_visual.transform, m_species, rng);
                break;
            case ClueKind.Fur:
                ClueShapes.Fur(m_visual.transform, m_species, rng);
                break;
        }
        m_renderers.AddRange(m_visual.GetComponentsInChildren<Renderer>());
        // Matches the initial value so the first Refresh hides it if needed.
        m_visible = true;
    }

    // ----- interaction -------------------------------------------------------------------

    // The clues already studied this session.
    private static readonly HashSet<ZDOID> s_studied = new();

    public string GetHoverName() => Title();
    public float GetHoverOffset() => 0;

    public string GetHoverText()
    {
        // Hidden or unknown clues show no prompt.
        if (!m_visible || m_species == null) { return ""; }
        string verb = s_studied.Contains(m_nview.GetZDO().m_uid) ? "Look again" : "Study";
        return Localization.instance.Localize(Title() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb);
    }

    private string Title() => m_species == null ? "" : m_kind switch
    {
        ClueKind.Footprint => "Tracks",
        ClueKind.Scat => "Droppings",
        _ => Capitalise(m_species.TraceWord),
    };

    private static string Capitalise(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    private string StudyResult(float skill)
    {
        double age = AgeDays;
        return m_kind switch
        {
            ClueKind.Footprint => "They look " + DescribeAge(age, skill >= 20) + ".",
            ClueKind.Scat => "It looks " + DescribeAge(age, skill >= 15) + ".",
            _ => "",
        };
    }

    private static string DescribeAge(double days, bool precise)
    {
        double hours = days * 24;
        // The apprentice's scale is deliberately coarse: fresh / recent / old.
        if (!precise)
        {
            // For example, 5 hours reads "a few hours old" and 30 hours reads "about a day old".
            return hours < 2 ? "fresh" : hours < 12 ? "a few hours old" : days < 2 ? "about a day old" : "old";
        }
        // For example, 30 hours reads "about 30 hours old", while 38.4 hours (1.6 days) reads
        // "about 2 days old".
        return hours < 1 ? "less than an hour old"
            : hours < 36 ? $"about {Mathf.RoundToInt((float)hours)} hours old"
            : $"about {Mathf.RoundToInt((float)days)} days old";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_visible || m_species == null) { return false; }
        // Skill and the studied set are both local, so only the local player may study.
        if (user != Player.m_localPlayer) { return false; }

        float skill = HuntingSkill.LocalLevel();
        string what = Title().ToLowerInvariant();
        string read = StudyResult(skill);

        ZDOID uid = m_nview.GetZDO().m_uid;
        // Add returns false when this clue was already studied this session.
        bool firstRead = s_studied.Add(uid);
        if (!firstRead)
        {
            // A second study restates what was learned instead of paying out again.
            user.Message(MessageHud.MessageType.Center, ("You look at the " + what + " again. " + read).TrimEnd());
            return true;
        }

        // Fresh tracks teach more than old ones.
        float worth = m_kind switch
        {
            ClueKind.Fur => 2f,
            ClueKind.Scat => 4f,
            _ => 2f + 4f * (1f - Mathf.Clamp01((float)(AgeDays / VisibleDays(m_kind, 100f)))),
        };
        HuntingSkill.RaiseLocal(worth);
        RavenTips.ClueStudied();
        user.Message(MessageHud.MessageType.Center, ("You study the " + what + ". " + read).TrimEnd());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
