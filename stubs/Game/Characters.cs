// Stand-in for the game's creatures and players (Character, Humanoid, Player, MonsterAI, Tameable,
// Skills, MessageHud): the game can't be had here. Health lives in the ZDO, hits take it away,
// humanoids start the attack of the weapon they hold, players pay for attacks, learn skills and
// teleport, and tamed summons follow a player by name and leave when that player is gone or far.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, Undead, PlayerSpawned }

    private static readonly List<Character> characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    protected ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        characters.Add(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f)
        {
            SetMaxHealth(m_health);
            SetHealth(m_health);
        }
    }

    protected virtual void OnDestroy() => characters.Remove(this);

    public static List<Character> GetAllCharacters() => characters;

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public void SetMaxHealth(float health) => m_nview?.GetZDO()?.Set(ZDOVars.s_maxHealth, health);
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float health) => m_nview?.GetZDO()?.Set(ZDOVars.s_health, Mathf.Max(0f, health));
    public bool IsDead() => GetHealth() <= 0f;
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public void SetLevel(int level) => m_nview?.GetZDO()?.Set(ZDOVars.s_level, level);

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual bool HaveStamina(float amount) => true;
    public virtual void UseStamina(float amount) { }
    public virtual bool HaveEitr(float amount) => true;
    public virtual void UseEitr(float amount) { }

    /// <summary>Takes the hit off this character's health; a tamed attacker's owner learns from it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Every peer applies the raw total here. The game sends the hit by RPC to the owner, which
        // first applies resistances, blocking and other modifiers.
        if (IsDead())
            return;
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        Character attacker = hit.GetAttacker();
        Tameable tameable = attacker != null ? attacker.GetComponent<Tameable>() : null;
        if (tameable != null && damage > 0f)
            tameable.RaiseOwnerSkill();
        if (IsDead())
            OnDeath();
    }

    /// <summary>
    /// Death here only destroys the object; the game also plays death effects and drops loot.
    /// </summary>
    protected virtual void OnDeath() => ZNetScene.instance?.Destroy(gameObject);
}

public class Humanoid : Character
{
    /// <summary>
    /// Nothing here equips m_defaultItems, so a Humanoid holds no weapon until EquipItem is called
    /// and StartAttack returns false. The game gives creatures their default items when they spawn.
    /// </summary>
    public GameObject[] m_defaultItems = new GameObject[0];
    private ItemDrop.ItemData m_rightItem;
    private Attack m_currentAttack;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;

    /// <summary>Starts the held weapon's primary or secondary attack on a copy of its attack data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack source = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null || source.m_attackType == Attack.AttackType.None)
            return false;
        Attack attack = source.Clone();
        if (!attack.Start(this, GetComponent<Rigidbody>(), GetComponent<ZSyncAnimation>(), GetComponent<CharacterAnimEvent>(), GetComponent<VisEquipment>(), weapon, m_currentAttack, 0f, 1f))
            return false;
        m_currentAttack = attack;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> players = new List<Player>();
    /// <summary>Time from a teleport's start to the move, and from the move until the area there has loaded.</summary>
    private const float TeleportMoveDelay = 1f, TeleportLoadDelay = 1f;
    public float m_maxStamina = 100f, m_maxEitr = 100f;
    private float stamina, eitr;
    private string playerName = "";
    private readonly Skills skills = new Skills();
    private bool teleporting, teleportMoved;
    private float teleportTimer;
    private Vector3 teleportTargetPos;
    private Quaternion teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        players.Add(this);
        stamina = m_maxStamina;
        eitr = m_maxEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    private void Update() => UpdateTeleport(Time.deltaTime);

    public static List<Player> GetAllPlayers() => players;
    public string GetPlayerName() => playerName;
    public void SetPlayerName(string name) => playerName = name;
    public Skills GetSkills() => skills;
    public override float GetSkillLevel(Skills.SkillType skill) => skills.GetSkillLevel(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => skills.RaiseSkill(skill, value);

    public float GetStamina() => stamina;
    public override bool HaveStamina(float amount) => stamina >= amount;
    /// <summary>
    /// Spent stamina and eitr never come back here; the game regenerates both over time.
    /// </summary>
    public override void UseStamina(float amount) => stamina = Mathf.Max(0f, stamina - amount);
    public float GetEitr() => eitr;
    public override bool HaveEitr(float amount) => eitr >= amount;
    public override void UseEitr(float amount) => eitr = Mathf.Max(0f, eitr - amount);

    /// <summary>A dead player stays in the world until it respawns.</summary>
    protected override void OnDeath() { }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>Starts a teleport; false while one is already under way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
            return false;
        teleporting = true;
        teleportMoved = false;
        teleportTimer = 0f;
        teleportTargetPos = pos;
        teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!teleporting)
            return;
        // The move and the end come after fixed times, and distantTeleport is ignored. The game
        // waits until the target area has actually loaded.
        teleportTimer += dt;
        if (!teleportMoved && teleportTimer >= TeleportMoveDelay)
        {
            transform.position = teleportTargetPos;
            transform.rotation = teleportTargetRot;
            teleportMoved = true;
        }
        if (teleportMoved && teleportTimer >= TeleportMoveDelay + TeleportLoadDelay)
            teleporting = false;
    }
}

public class MonsterAI : MonoBehaviour
{
    private GameObject followTarget;
    private bool alerted;

    public bool IsAlerted() => alerted;
    public void SetAlerted(bool alert) => alerted = alert;
    public GameObject GetFollowTarget() => followTarget;
    public void SetFollowTarget(GameObject go) => followTarget = go;
}

public class Tameable : MonoBehaviour
{
    public Skills.SkillType m_levelUpOwnerSkill;
    /// <summary>A summon leaves when the player it follows is farther than this; 0 for creatures that are not summons.</summary>
    public float m_unsummonDistance;
    private ZNetView m_nview;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview != null && m_nview.IsValid())
            m_nview.Register("RPC_UnSummon", RPC_UnSummon);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner())
            return;
        UpdateSavedFollowTarget();
        UpdateSummon();
    }

    /// <summary>Makes the creature follow the user, saving the player's name in its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Command(Humanoid user, bool message = true)
    {
        m_monsterAI?.SetFollowTarget(user.gameObject);
        if (user is Player player)
        {
            m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message)
                player.Message(MessageHud.MessageType.Center, GetComponent<Character>().m_name + " follows you");
        }
    }

    private string GetFollowName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_follow, "") : "";

    private Player GetFollowPlayer()
    {
        string name = GetFollowName();
        return name.Length == 0 ? null : Player.GetAllPlayers().FirstOrDefault(player => player.GetPlayerName() == name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSummon()
    {
        if (m_unsummonDistance <= 0f || GetFollowName().Length == 0)
            return;
        Player player = GetFollowPlayer();
        if (player == null || Vector3.Distance(player.transform.position, transform.position) > m_unsummonDistance)
            UnSummon();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSavedFollowTarget()
    {
        if (m_monsterAI == null || m_monsterAI.GetFollowTarget() != null)
            return;
        Player player = GetFollowPlayer();
        if (player != null)
            m_monsterAI.SetFollowTarget(player.gameObject);
    }

    /// <summary>Unsummons the oldest of the follower's summons of this kind beyond maxInstances.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnsummonMaxInstances(int maxInstances)
    {
        string follow = GetFollowName();
        if (follow.Length == 0)
            return;
        string prefab = m_nview.GetZDO().GetPrefab();
        List<Tameable> summons = Character.GetAllCharacters()
            .Select(character => character.GetComponent<Tameable>())
            .Where(tameable => tameable != null && tameable.m_nview.IsValid() && tameable.m_nview.GetZDO().GetPrefab() == prefab && tameable.GetFollowName() == follow)
            .OrderBy(tameable => tameable.m_nview.GetZDO().m_uid.ID)
            .ToList();
        for (int index = 0; index < summons.Count - maxInstances; index++)
            summons[index].UnSummon();
    }

    internal void RaiseOwnerSkill()
    {
        Player owner = GetFollowPlayer();
        if (m_levelUpOwnerSkill != Skills.SkillType.None && owner != null)
            owner.RaiseSkill(m_levelUpOwnerSkill);
    }

    private void RPC_UnSummon(long sender)
    {
        if (m_nview.IsOwner())
            UnSummon();
    }

    private void UnSummon() => ZNetScene.instance.Destroy(gameObject);
}

public class Skills
{
    public enum SkillType { None = 0 }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    /// <summary>The skills every player knows; mods add theirs here.</summary>
    private static readonly List<SkillDef> skillDefs = new List<SkillDef>();
    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> experience = new Dictionary<SkillType, float>();

    public static void AddSkillDef(SkillDef def)
    {
        skillDefs.RemoveAll(known => known.m_skill == def.m_skill);
        skillDefs.Add(def);
    }

    public static SkillDef GetSkillDef(SkillType type) => skillDefs.FirstOrDefault(def => def.m_skill == type);

    public float GetSkillLevel(SkillType skill) => levels.TryGetValue(skill, out float level) ? level : 0f;
    public void SetSkillLevel(SkillType skill, float level) => levels[skill] = Mathf.Clamp(level, 0f, 100f);

    /// <summary>Adds experience to a known skill; each level needs one more point than the last.</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        SkillDef def = GetSkillDef(skill);
        if (def == null)
            return;
        experience.TryGetValue(skill, out float points);
        points += def.m_increseStep * factor;
        float level = GetSkillLevel(skill);
        // One raise may pass several levels and keeps the leftover points. For example, 5 points
        // from level 0 pay 1, then 2, leaving 2 points at level 2. The game adds at most one level
        // per raise, drops the remainder and asks more points per level than this.
        while (level < 100f && points >= level + 1f)
        {
            points -= level + 1f;
            level++;
        }
        experience[skill] = points;
        levels[skill] = level;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    /// <summary>The message now in the centre of the screen.</summary>
    public string m_centerMessage = "";

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center)
            m_centerMessage = text;
        System.Console.WriteLine("[Message] " + text);
    }
}

/// <summary>Animation and equipment visuals: nothing is animated or drawn here.</summary>
public class ZSyncAnimation : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
