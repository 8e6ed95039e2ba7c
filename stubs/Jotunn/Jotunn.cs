// Stand-in for Jotunn, the modding library the plugin is built on: it can't be had here. Its managers
// keep what is added to them and hand it to the stand-in game: prefabs to ZNetScene, items and their
// recipes to ObjectDB, skills to Skills, and texts to the game's Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public static class StableHash
    {
        /// <summary>FNV-1a over the string's UTF-16 units: the same number in every run.</summary>
        public static int Of(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char character in text)
                    hash = (hash ^ character) * 16777619;
                return (int)hash;
            }
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, int amountPerLevel) =>
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = amountPerLevel });
    }

    public class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public Sprite Icon;
        public float IncreaseStep = 1f;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        /// <summary>Clones the base item under the new name with the config's name and description.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null)
                return;
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
                return;
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Keeps the words, and gives them to the game when the language is the one selected.</summary>
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (!translations.TryGetValue(language, out Dictionary<string, string> known))
                translations[language] = known = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> word in words)
            {
                known[word.Key] = word.Value;
                if (language == Localization.instance.GetSelectedLanguage())
                    Localization.instance.AddWord(word.Key, word.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>
        /// This is raised only when the host calls RaiseVanillaPrefabsAvailable. Jotunn raises it
        /// by itself once the game's prefabs have loaded.
        /// </summary>
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        internal void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>An added prefab first, then the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
                return prefab;
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>An independent copy, kept inactive so that nothing in it wakes as a prefab.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (container == null)
            {
                container = new GameObject("_JotunnPrefabs");
                container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(baseObject, container.transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> items = new List<CustomItem>();

        /// <summary>Adds the item and its recipe to ObjectDB; refuses a second item of a name.</summary>
        public bool AddItem(CustomItem item)
        {
            // This stub refuses the item while ObjectDB has no instance. Jotunn keeps such an item
            // and adds it, with its recipe, to ObjectDB once the game creates one.
            if (item.ItemPrefab == null || ObjectDB.instance == null ||
                items.Any(known => known.ItemPrefab != null && known.ItemPrefab.name == item.ItemPrefab.name))
                return false;
            items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ItemConfig config = item.ItemConfig;
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                name = "Recipe_" + item.ItemPrefab.name,
                m_item = item.ItemDrop,
                m_craftingStation = Station(config.CraftingStation),
                m_repairStation = Station(config.RepairStation),
                m_minStationLevel = config.MinStationLevel,
                m_resources = config.Requirements.Select(requirement => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(requirement.Item)?.GetComponent<ItemDrop>(),
                    m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel
                }).ToArray()
            });
            return true;
        }

        private static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        /// <summary>A SkillType from the identifier's stable hash, known to every player's skills.</summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            // The number comes from this stub's FNV-1a hash. Jotunn derives a skill's type from
            // the game's own stable string hash, so the two numbers for one identifier need not
            // match.
            Skills.SkillType type = (Skills.SkillType)(StableHash.Of(skillConfig.Identifier) & int.MaxValue);
            Skills.AddSkillDef(new Skills.SkillDef
            {
                m_skill = type,
                m_icon = skillConfig.Icon,
                m_description = skillConfig.Description,
                m_increseStep = skillConfig.IncreaseStep
            });
            return type;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;
    }
}
