// Stand-in for Valheim's characters, players, skills, AI, taming and drops (not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes { public float m_damage; }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_healthKey = "health".GetStableHashCode();
    internal static readonly int s_tamedKey = "tamed".GetStableHashCode();

    public string m_name = "";
    public bool m_flying;
    public float m_walkSpeed = 2f, m_runSpeed = 6f, m_health = 50f;
    public Rigidbody m_body;
    public ZNetView m_nview;

    private float m_hp;
    private bool m_dead, m_run, m_swimming;
    private Vector3 m_moveDir, m_velocity;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        ZDO zdo = Zdo();
        m_hp = zdo != null ? zdo.GetFloat(s_healthKey, m_health) : m_health;
        s_characters.Add(this);
        OnAwake();
    }

    protected virtual void OnAwake() { }
    protected virtual void OnDestroyed() { }

    private void OnDestroy()
    {
        s_characters.Remove(this);
        OnDestroyed();
    }

    private ZDO Zdo() => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;

    // The owner moves the character along the ground (flyers 10 m above it, swimmers at water level - 1).
    private void Update()
    {
        float dt = Time.deltaTime;
        // Sets the transform straight to the ground, water or flying height each frame, so nothing
        // here collides or falls; the game moves the character through its rigidbody and physics
        // instead.
        if (m_dead || dt <= 0f || (m_nview && m_nview.IsValid() && !m_nview.IsOwner())) return;
        Vector3 start = transform.position;
        Vector3 pos = start + m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
        m_swimming = false;
        if (ZoneSystem.instance)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(pos);
            float swimLevel = ZoneSystem.instance.m_waterLevel - 1f;
            if (m_flying) pos.y = ground + 10f;
            else if (ground < swimLevel) { pos.y = swimLevel; m_swimming = true; }
            else pos.y = ground;
        }
        transform.position = pos;
        m_velocity = (pos - start) / dt;
        if (m_body) m_body.linearVelocity = m_velocity;
    }

    // Glue for the AI and the host: walking direction (XZ), running, and walking toward a point.
    public void SetMoveDir(Vector3 dir)
    {
        dir.y = 0f;
        m_moveDir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero;
    }


    public bool MoveTo(Vector3 target, float dt, bool run)
    {
        Vector3 d = target - transform.position;
        d.y = 0f;
        if (d.magnitude <= 0.5f)
        {
            SetMoveDir(Vector3.zero);
            return true;
        }
        m_run = run;
        SetMoveDir(d);
        return false;
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() { ZDO zdo = Zdo(); return zdo != null && zdo.GetBool(s_tamedKey); }
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => !m_flying && !m_swimming;
    public bool IsRunning() => m_run && m_moveDir != Vector3.zero;
    public bool IsFlying() => m_flying;
    /// <summary>
    /// Always false in this stub; the game reports whether the character is inside an interior.
    /// </summary>
    public bool InInterior() => false;
    public Vector3 GetVelocity() => m_velocity;
    public float GetMaxHealth() => m_health;
    /// <summary>
    /// A fixed 1 m above the pivot for every size of creature; the game takes the centre of the
    /// character's collider bounds.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public ZDOID GetZDOID() { ZDO zdo = Zdo(); return zdo != null ? zdo.m_uid : ZDOID.None; }

    public string GetHoverName() => Localization.instance.Localize(m_name.Length > 0 ? m_name : Utils.GetPrefabName(gameObject));
    public string GetHoverText() => GetHoverName() + (IsTamed() ? " (tame)" : "");

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (Player.m_localPlayer && this == Player.m_localPlayer) MessageHud.instance.ShowMessage(type, msg);
    }

    public void Damage(HitData hit)
    {
        if (m_dead || hit == null) return;
        // The raw damage number is taken off the health with no resistances, armour or blocking,
        // unlike the game; at zero or below the drops are spawned and the object is destroyed on
        // the spot.
        m_hp -= hit.m_damage.m_damage;
        Zdo()?.Set(s_healthKey, m_hp);
        if (m_hp > 0f) return;
        m_dead = true;
        SetMoveDir(Vector3.zero);
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops)
            foreach (var drop in drops.GenerateDropList())
                SpawnDrop(drop.Key, drop.Value);
        System.Console.WriteLine($"{GetHoverName()} died");
        if (m_nview) m_nview.Destroy();
        else Destroy(gameObject);
    }

    // One item stack of the count, or that many copies of anything else, lying on the ground nearby.
    private void SpawnDrop(GameObject prefab, int count)
    {
        bool stack = prefab.GetComponent<ItemDrop>();
        for (int i = 0; i < (stack ? 1 : count); i++)
        {
            Vector3 p = transform.position + new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f));
            if (ZoneSystem.instance) p.y = ZoneSystem.instance.GetGroundHeight(p);
            GameObject go = Instantiate(prefab, p, Quaternion.identity);
            if (stack) go.GetComponent<ItemDrop>().m_itemData.m_stack = count;
        }
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    protected override void OnAwake() { m_inventory = new Inventory(); }
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Glue: set before spawning the player so that its Awake makes it the local player.
    public static bool s_nextIsLocal;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Skills m_skills = new Skills();
    public Transform m_eye;
    public readonly HashSet<string> m_seenTutorials = new HashSet<string>();
    private Piece m_selectedPiece;

    protected override void OnAwake()
    {
        base.OnAwake();
        m_customData = new Dictionary<string, string>();
        m_skills = new Skills();
        s_players.Add(this);
        if (s_nextIsLocal)
        {
            m_localPlayer = this;
            s_nextIsLocal = false;
        }
        if (!m_eye)
        {
            m_eye = new GameObject("Eye").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        }
    }

    protected override void OnDestroyed()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in s_players)
            if (p && Vector3.Distance(p.transform.position, point) < range) return true;
        return false;
    }

    public override bool IsPlayer() => true;
    /// <summary>
    /// One fixed ID for every player in this stub; in the game each player profile has its own ID.
    /// </summary>
    public long GetPlayerID() => 12345L;
    /// <summary>
    /// Always false here, whatever the player is doing, as is IsTeleporting below.
    /// </summary>
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;

    public bool HaveSeenTutorial(string name) => m_seenTutorials.Contains(name);

    public void ShowTutorial(string name, bool force)
    {
        if (!force && HaveSeenTutorial(name)) return;
        Tutorial.TutorialText text = Tutorial.instance ? Tutorial.instance.m_texts.Find(t => t.m_name == name) : null;
        if (text == null) return;
        m_seenTutorials.Add(name);
        Localization loc = Localization.instance;
        // Writes the raven's topic and text to the console; the game shows them in its raven
        // dialogue instead.
        System.Console.WriteLine($"{(text.m_isMunin ? "Munin" : "Raven")}: {loc.Localize(text.m_topic)}: {loc.Localize(text.m_text)}");
    }

    // Place mode: a selected piece (glue SetSelectedPiece; null leaves place mode).
    public void SetSelectedPiece(Piece piece) { m_selectedPiece = piece; }
    public Piece GetSelectedPiece() => m_selectedPiece;
    public bool InPlaceMode() => m_selectedPiece;

    public float GetSkillLevel(Skills.SkillType type) => m_skills.GetLevel(type);
    public void RaiseSkill(Skills.SkillType type, float factor) { m_skills.RaiseSkill(type, factor); }
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103,
    }

    // Glue: skill names and raise steps; the vanilla names here, custom skills added by the library.
    public static Dictionary<SkillType, string> s_names = new Dictionary<SkillType, string>();
    public static Dictionary<SkillType, float> s_steps = new Dictionary<SkillType, float>();

    static Skills()
    {
        foreach (SkillType t in System.Enum.GetValues(typeof(SkillType)))
            if (t != SkillType.None) s_names[t] = t.ToString();
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public static string GetName(SkillType type) => s_names.TryGetValue(type, out string n) ? n : type.ToString();

    public static bool TryGetType(string name, out SkillType type)
    {
        foreach (var kv in s_names)
            if (string.Equals(kv.Value, name, System.StringComparison.OrdinalIgnoreCase)) { type = kv.Key; return true; }
        return System.Enum.TryParse(name, true, out type) && type != SkillType.None;
    }

    public float GetLevel(SkillType type) => m_levels.TryGetValue(type, out float l) ? l : 0f;
    public void SetLevel(SkillType type, float level) { m_levels[type] = Mathf.Clamp(level, 0f, 100f); }
    public void AddLevels(SkillType type, float levels) { SetLevel(type, GetLevel(type) + levels); }

    // The stand-in's own rule: a quarter of factor x step per raise, capped at 100.
    public void RaiseSkill(SkillType type, float factor)
    {
        if (type == SkillType.None) return;
        float old = GetLevel(type), step = s_steps.TryGetValue(type, out float s) ? s : 1f;
        SetLevel(type, old + factor * step * 0.25f);
        int now = Mathf.FloorToInt(GetLevel(type));
        if (now > Mathf.FloorToInt(old)) System.Console.WriteLine($"Skill {GetName(type)} reached {now}");
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly int s_spawnKey = "spawnpoint".GetStableHashCode();

    public ZNetView m_nview;
    public Character m_character;
    public float m_randomMoveUpdateTimer, m_randomMoveRange = 20f, m_randomMoveInterval = 8f;
    public Vector3 m_randomMoveTarget, m_spawnPoint;
    private bool m_alerted;

    // The spawn point is kept in the ZDO, so a creature loaded again keeps its bed.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        ZDO zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (zdo.GetVec3(s_spawnKey, out Vector3 kept)) m_spawnPoint = kept;
        else zdo.Set(s_spawnKey, m_spawnPoint);
    }

    private void Update()
    {
        if (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        if (!m_character || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        IdleMovement(dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt)
    {
        RandomMovement(dt, m_spawnPoint, true);
    }

    // Farther than twice the range from the centre: straight back. Else a new target within range when the timer has run out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround)
    {
        if (Utils.DistanceXZ(transform.position, centerPoint) > m_randomMoveRange * 2f)
        {
            m_randomMoveUpdateTimer = 0f;
            m_character.MoveTo(centerPoint, dt, false);
            return;
        }
        if (m_randomMoveUpdateTimer <= 0f)
        {
            float angle = Random.Range(0f, 2f * Mathf.PI), dist = m_randomMoveRange * Mathf.Sqrt(Random.value);
            Vector3 target = centerPoint + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            if (snapToGround && ZoneSystem.instance) target.y = ZoneSystem.instance.GetGroundHeight(target);
            m_randomMoveTarget = target;
            m_randomMoveUpdateTimer = Random.Range(m_randomMoveInterval * 0.7f, m_randomMoveInterval * 1.3f);
        }
        m_randomMoveUpdateTimer -= dt;
        m_character.MoveTo(m_randomMoveTarget, dt, false);
    }

    /// <summary>
    /// Fixed answers in this stub: no creature hunts players and none has a patrol point, where the
    /// game reads both from the creature's saved data.
    /// </summary>
    public bool HuntPlayer() => false;
    public bool GetPatrolPoint(out Vector3 point) { point = Vector3.zero; return false; }
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }
}

public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 10f;

    // Eats while hungry (always, without a Tameable); otherwise idles.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        Tameable tameable = GetComponent<Tameable>();
        if ((!tameable || tameable.IsHungry()) && UpdateConsumeItem(m_character as Humanoid, dt)) return true;
        return base.UpdateAI(dt);
    }

    // Walks to the nearest loose item of its food within range and eats it within 1 m; true while it has food to go for.
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0 || !m_character) return false;
        var foods = new HashSet<string>();
        foreach (ItemDrop food in m_consumeItems)
            if (food) foods.Add(Utils.GetPrefabName(food.gameObject));
        ItemDrop best = null;
        float bestDist = m_consumeSearchRange;
        foreach (ItemDrop item in ItemDrop.s_instances)
        {
            if (!item || !item.gameObject.activeInHierarchy || item.transform.parent) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d <= bestDist && foods.Contains(Utils.GetPrefabName(item.gameObject))) { best = item; bestDist = d; }
        }
        if (!best) return false;
        if (!m_character.MoveTo(best.transform.position, dt, false) && Utils.DistanceXZ(best.transform.position, transform.position) > 1f)
            return true;
        m_character.SetMoveDir(Vector3.zero);
        if (best.m_itemData.m_stack > 1) best.m_itemData.m_stack--;
        else
        {
            ItemDrop.s_instances.Remove(best);
            ZNetView nview = best.GetComponent<ZNetView>();
            if (nview && nview.IsValid()) nview.Destroy();
            else Destroy(best.gameObject);
        }
        Tameable tameable = GetComponent<Tameable>();
        if (tameable) tameable.OnConsumedItem(best);
        System.Console.WriteLine($"{m_character.GetHoverName()} eats {Localization.instance.Localize(best.m_itemData.m_shared.m_name)}");
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    private static readonly int s_timeLeft = "TameTimeLeft".GetStableHashCode();
    private static readonly int s_lastFed = "TameLastFeeding".GetStableHashCode();

    public float m_fedDuration = 60f, m_tamingTime = 600f;
    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private ZDO Zdo() => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;

    // The owner tames a fed animal as time passes.
    private void Update()
    {
        if (Zdo() == null || !m_nview.IsOwner() || !m_character || m_character.IsDead() || m_character.IsTamed() || IsHungry()) return;
        DecreaseRemainingTime(Time.deltaTime);
        if (GetRemainingTime() <= 0f) Tame();
    }

    public bool IsHungry()
    {
        ZDO zdo = Zdo();
        long fed = zdo != null ? zdo.GetLong(s_lastFed, 0L) : 0L;
        return fed == 0L || (ZNet.instance.GetTime() - new System.DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public float GetRemainingTime() { ZDO zdo = Zdo(); return zdo != null ? zdo.GetFloat(s_timeLeft, m_tamingTime) : m_tamingTime; }

    public void DecreaseRemainingTime(float time) { Zdo()?.Set(s_timeLeft, Mathf.Max(0f, GetRemainingTime() - time)); }

    public void OnConsumedItem(ItemDrop item) { Zdo()?.Set(s_lastFed, ZNet.instance.GetTime().Ticks); }

    public void Tame()
    {
        ZDO zdo = Zdo();
        if (zdo == null || !m_character || m_character.IsTamed()) return;
        zdo.Set(Character.s_tamedKey, true);
        System.Console.WriteLine($"{m_character.GetHoverName()} is now tame");
    }
}

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop == null || !drop.m_prefab || Random.value > drop.m_chance) continue;
            int n = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, n));
        }
        return list;
    }
}
