// Stand-in for the game's start-up and its vanilla content: the game can't be had here. Start builds
// the world's managers, the ground, and the vanilla prefabs that the plugin clones and names (the
// Spirit Caller staff, its projectile and cast effect, the spirits, the skeletons, the recipe items
// and the workbench), as plain blank models, then lets Jotunn announce them.
using System.Collections.Generic;
using UnityEngine;

public static class Game
{
    /// <summary>This peer's id in the world.</summary>
    public const long LocalSessionID = 1001L;
    /// <summary>How far a summon may fall behind the player it follows before it is unsummoned.</summary>
    private const float SummonUnsummonDistance = 150f;
    private static Transform prefabRoot;

    public static readonly string[] SkeletonPrefabs =
    {
        "Skeleton", "Skeleton_NoArcher", "Skeleton_Poison", "Skeleton_Rancid", "Skeleton_Elite", "Skeleton_Friendly",
        "Skeleton_Friendly_NoArcher", "Skeleton_Friendly_Archer", "Skeleton_aspect", "Skeleton_Hildir", "Skeleton_Hildir_nochest",
        "Skeleton_Meadows", "Skeleton_Meadows_noarcher", "Skeleton_Mountains", "Skeleton_Mountains_noarcher", "Skeleton_Swamps",
        "Skeleton_Swamps_noarcher", "Skeleton_DeepNorth"
    };

    private static readonly string[] RecipeItems =
    {
        "TrophyBoar", "Wood", "Resin", "LeatherScraps", "TrophyWolf", "Obsidian", "WolfFang", "WolfPelt",
        "TrophyBjorn", "Iron", "Bloodbag", "SurtlingCore"
    };

    /// <summary>Loads the world and its prefabs, then raises Jotunn's OnVanillaPrefabsAvailable.</summary>
    public static void Start()
    {
        new ZDOMan(LocalSessionID);
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<MessageHud>();

        GameObject ground = new GameObject("Terrain") { layer = 11 };
        BoxCollider groundCollider = ground.AddComponent<BoxCollider>();
        groundCollider.size = new Vector3(20000f, 10f, 20000f);
        groundCollider.center = new Vector3(0f, -5f, 0f);

        GameObject root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        prefabRoot = root.transform;
        BuildContent();
        Jotunn.Managers.PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
    }

    /// <summary>Puts the local player into the world at a place.</summary>
    public static Player SpawnLocalPlayer(string name, Vector3 position)
    {
        // Players are not world objects that ZNetScene brings back from a ZDO, so this prefab is not registered.
        GameObject prefab = Child(prefabRoot, "Player");
        // In the game the Player prefab is registered with ZNetScene, which builds other peers'
        // players from their ZDOs.
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<CapsuleCollider>();
        Player template = prefab.AddComponent<Player>();
        template.m_name = "Human";
        template.m_health = 100f;
        template.m_faction = Character.Faction.Players;
        Player player = Object.Instantiate(template, position, Quaternion.identity);
        Object.Destroy(prefab);
        player.SetPlayerName(name);
        Player.m_localPlayer = player;
        return player;
    }

    private static void BuildContent()
    {
        GameObject workbench = Prefab("piece_workbench");
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        foreach (string item in RecipeItems)
            Item(item, "$item_" + item.ToLowerInvariant());

        GameObject castEffect = Prefab("fx_summon_skeleton");
        for (int index = 0; index < 3; index++)
        {
            ParticleSystem particles = Particles(castEffect.transform, "particles" + index, index == 0);
            if (index == 1)
            {
                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
                colorOverLifetime.enabled = true;
            }
        }
        Child(castEffect.transform, "light").AddComponent<Light>().color = new Color(0.6f, 0.8f, 1f);
        GameObject castSound = Prefab("sfx_spiritcaller_cast");

        GameObject[] spirits =
        {
            Creature("Boar_spiritcaller", "$enemy_boar_spirit", 150f, Character.Faction.PlayerSpawned, new HitData.DamageTypes { m_slash = 15f }, SummonUnsummonDistance),
            Creature("Wolf_spiritcaller", "$enemy_wolf_spirit", 300f, Character.Faction.PlayerSpawned, new HitData.DamageTypes { m_slash = 45f, m_pierce = 10f }, SummonUnsummonDistance),
            Creature("Bjorn_spiritcaller", "$enemy_bjorn_spirit", 1000f, Character.Faction.PlayerSpawned, new HitData.DamageTypes { m_blunt = 60f, m_pierce = 20f }, SummonUnsummonDistance),
            Creature("Moose_spiritcaller", "$enemy_moose_spirit", 500f, Character.Faction.PlayerSpawned, new HitData.DamageTypes { m_blunt = 40f }, SummonUnsummonDistance)
        };
        foreach (string skeleton in SkeletonPrefabs)
            Creature(skeleton, "$enemy_skeleton", 60f, Character.Faction.Undead, new HitData.DamageTypes { m_slash = 20f }, SummonUnsummonDistance);

        GameObject projectile = Prefab("staff_spiritcaller_projectile");
        SpawnAbility spawn = projectile.AddComponent<SpawnAbility>();
        spawn.m_spawnPrefab = spirits;
        spawn.m_minToSpawn = spawn.m_maxToSpawn = 2;
        spawn.m_commandOnSpawn = true;
        Particles(projectile.transform, "trail", false);

        GameObject staff = Item("StaffSpiritCaller", "$item_staffspiritcaller");
        ItemDrop.ItemData.SharedData shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f) };
        shared.m_maxQuality = 3;
        shared.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile,
            m_attackAnimation = "staff_summon",
            m_attackStamina = 0f,
            m_attackEitr = 60f,
            m_attackHealthPercentage = 10f,
            m_attackProjectile = projectile,
            m_startEffect = new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = castEffect }, new EffectList.EffectData { m_prefab = castSound } }
            }
        };
        Transform attach = Child(staff.transform, "attach").transform;
        Model(attach, "staff_mesh", new Color(0.55f, 0.45f, 0.35f));
        Transform skull = Model(attach, "fi_vil_combs_props_bone_skull", new Color(0.9f, 0.9f, 0.85f)).transform;
        Particles(skull, "smoke", true);
        Particles(skull, "embers", false);
        Child(skull, "light").AddComponent<Light>().color = new Color(0.5f, 0.7f, 1f);
    }

    private static GameObject Prefab(string name)
    {
        GameObject prefab = Child(prefabRoot, name);
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    private static GameObject Child(Transform parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    private static GameObject Item(string name, string sharedName)
    {
        GameObject item = Prefab(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = sharedName;
        ObjectDB.instance.m_items.Add(item);
        return item;
    }

    private static Material Material(string shader, Color color, string colorProperty)
    {
        Material material = new Material(Shader.Find(shader)) { name = shader.Replace('/', '_') + "_mat" };
        material.SetColor(colorProperty, color);
        material.SetColor("_EmissionColor", color * 0.5f);
        return material;
    }

    private static GameObject Model(Transform parent, string name, Color color)
    {
        GameObject model = Child(parent, name);
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { Material("Custom/Creature", color, "_Color") };
        return model;
    }

    private static ParticleSystem Particles(Transform parent, string name, bool twoColors)
    {
        GameObject holder = Child(parent, name);
        ParticleSystem particles = holder.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        Color color = new Color(0.4f, 0.6f, 1f, 0.8f);
        main.startColor = twoColors ? new ParticleSystem.MinMaxGradient(color * 0.5f, color) : new ParticleSystem.MinMaxGradient(color);
        holder.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { Material("Particles/Standard Unlit", color, "_TintColor") };
        return particles;
    }

    private static GameObject Creature(string name, string displayName, float health, Character.Faction faction, HitData.DamageTypes damage, float unsummonDistance)
    {
        GameObject attackItem = Item(name.ToLowerInvariant() + "_attack", "$item_" + name.ToLowerInvariant() + "_attack");
        ItemDrop.ItemData.SharedData attackData = attackItem.GetComponent<ItemDrop>().m_itemData.m_shared;
        attackData.m_damages = damage;
        attackData.m_attack.m_attackAnimation = "attack";

        GameObject creature = Prefab(name);
        creature.AddComponent<ZNetView>();
        creature.AddComponent<Rigidbody>();
        creature.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        Humanoid humanoid = creature.AddComponent<Humanoid>();
        humanoid.m_name = displayName;
        humanoid.m_health = health;
        humanoid.m_faction = faction;
        humanoid.m_defaultItems = new[] { attackItem };
        creature.AddComponent<MonsterAI>();
        creature.AddComponent<Tameable>().m_unsummonDistance = unsummonDistance;
        Model(creature.transform, "Visual", new Color(0.7f, 0.85f, 1f, 0.6f));
        return creature;
    }
}
