// Stand-in for the game's items, attacks and summoning (ItemDrop, Attack, EffectList, SpawnAbility,
// HitData, ObjectDB, Recipe, Piece, CraftingStation, Localization): the game can't be had here. An
// attack charges its attacker and fires its projectile; a SpawnAbility projectile summons creatures
// beside its owner, commands them and keeps the owner's summons to a limit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy that shares the item kind's data, as every item of a kind does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            public HitData.DamageTypes m_damages;
        }
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    /// <summary>Percent of the attacker's current health that the attack costs.</summary>
    public float m_attackHealthPercentage;
    public GameObject m_attackProjectile;
    public EffectList m_startEffect = new EffectList();

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Charges the attacker, refusing when it can't pay, then fires the projectile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        // This stub ignores the animation, body, equipment and previous-attack arguments and fires
        // the projectile inside Start. The game's attack plays its animation first and fires on
        // the animation's trigger.
        float healthCost = m_attackHealth + character.GetHealth() * m_attackHealthPercentage / 100f;
        if (!character.HaveStamina(m_attackStamina) || !character.HaveEitr(m_attackEitr) || (healthCost > 0f && character.GetHealth() <= healthCost))
            return false;
        character.UseStamina(m_attackStamina);
        character.UseEitr(m_attackEitr);
        if (healthCost > 0f)
            character.SetHealth(character.GetHealth() - healthCost);
        if (m_attackProjectile != null)
        {
            GameObject projectile = Object.Instantiate(m_attackProjectile, character.transform.position + Vector3.up, character.transform.rotation);
            SpawnAbility spawn = projectile.GetComponentInChildren<SpawnAbility>();
            if (spawn != null)
                spawn.Setup(character, character.transform.forward, 0f, null, weapon, null);
        }
        return true;
    }
}

public class SpawnAbility : MonoBehaviour
{
    [Serializable]
    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel;
        public int m_setLevel;
        public int m_maxSpawns;
    }

    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    /// <summary>No spawn while the owner already has this many of these summons; 0 for no such limit.</summary>
    public int m_maxSpawned;
    public bool m_commandOnSpawn;
    public bool m_setMaxInstancesFromWeaponLevel;
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public float m_spawnRadius = 3f;

    /// <summary>Summons beside the owner, then the projectile is spent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Here every creature is spawned at once inside Setup, and the projectile then goes at the
        // end of the frame. The game's SpawnAbility spawns from a coroutine and waits its spawn
        // delays between creatures.
        int level = 1, maxSpawns = 0;
        foreach (LevelUpSettings settings in m_levelUpSettings)
        {
            if (owner.GetSkillLevel(settings.m_skill) >= settings.m_skillLevel)
            {
                level = settings.m_setLevel;
                maxSpawns = settings.m_maxSpawns;
            }
        }
        string ownerName = owner is Player player ? player.GetPlayerName() : "";
        int existing = Character.GetAllCharacters().Count(character =>
            m_spawnPrefab.Any(prefab => prefab != null && ZNetView.GetPrefabName(character.gameObject) == prefab.name) &&
            character.GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_follow, "") == ownerName);
        int count = m_maxSpawned > 0 && existing >= m_maxSpawned ? 0 : UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int index = 0; index < count && m_spawnPrefab.Length > 0; index++)
        {
            GameObject prefab = m_spawnPrefab[UnityEngine.Random.Range(0, m_spawnPrefab.Length)];
            float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            Vector3 offset = new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)) * UnityEngine.Random.Range(1f, m_spawnRadius);
            GameObject spawned = Object.Instantiate(prefab, owner.transform.position + offset, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            spawned.GetComponent<Character>()?.SetLevel(level);
            Tameable tameable = spawned.GetComponent<Tameable>();
            if (tameable == null)
                continue;
            if (m_commandOnSpawn && owner is Humanoid humanoid)
                tameable.Command(humanoid, false);
            int maxInstances = m_setMaxInstancesFromWeaponLevel && item != null ? item.m_quality : maxSpawns;
            if (maxInstances > 0)
                tameable.UnsummonMaxInstances(maxInstances);
        }
        Object.Destroy(gameObject);
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker)
    {
        ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.IsValid() ? view.GetZDO().m_uid : default;
    }

    public Character GetAttacker()
    {
        GameObject attacker = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return attacker != null ? attacker.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>The game's texts: "$word" tokens read in the selected language.</summary>
public class Localization
{
    private static Localization current;
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public static Localization instance => current ?? (current = new Localization());

    /// <summary>
    /// This is fixed at English in this stub. The game returns the language the player selected.
    /// </summary>
    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string value) => words[key] = value;

    /// <summary>
    /// Only a whole text that starts with $ and names a known word is replaced here. The game's
    /// Localize replaces each $token found inside a longer text and keeps the rest.
    /// </summary>
    public string Localize(string text) =>
        text != null && text.StartsWith("$", StringComparison.Ordinal) && words.TryGetValue(text.Substring(1), out string word) ? word : text;
}
