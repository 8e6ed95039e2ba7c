using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The game's state is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaVia.Tests
{
    /// <summary>
    /// Plays the host's part for one test: BepInEx loads the plugin from a game folder laid out by the
    /// build, the game starts, a local player enters at the origin; disposing quits.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public static readonly string GameRoot = AppContext.BaseDirectory;
        public static string ConfigPath(string root = null) => Path.Combine(root ?? GameRoot, "BepInEx", "config", "com.cyvavia.valheim.cfg");
        public readonly List<string> Log = new List<string>();
        public Player Player;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ResolvePluginFromItsFolder()
        {
            // The plugin is not among the test's own assemblies; it is the copy BepInEx loads.
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "CyvaVia"
                ? context.LoadFromAssemblyPath(Path.Combine(GameRoot, "BepInEx", "plugins", "CyvaVia", "CyvaVia.dll"))
                : null;
        }

        /// <summary>Loads the plugin; startGame false stops before the game loads its prefabs.</summary>
        public Host(string root = null, bool keepConfig = false, bool startGame = true)
        {
            EngineLoop.Reset();
            if (!keepConfig && File.Exists(ConfigPath(root)))
                File.Delete(ConfigPath(root));
            ManualLogSource.Logged += Capture;
            Chainloader.Start(root ?? GameRoot);
            if (!startGame)
                return;
            Game.Start();
            Player = Game.SpawnLocalPlayer("Velsatix", Vector3.zero);
            EngineLoop.Step(0.1f);
        }

        private void Capture(ManualLogSource source, LogLevel level, string message) => Log.Add(level + ": " + message);

        public void Dispose()
        {
            Object.DestroyImmediate(Chainloader.ManagerObject);
            ManualLogSource.Logged -= Capture;
        }

        public bool Logged(string fragment) => Log.Any(line => line.Contains(fragment));

        /// <summary>A copy of the plugin's folder in a new game root, for tests that change its files.</summary>
        public static string CopyLayout()
        {
            string root = Path.Combine(Path.GetTempPath(), "cyvavia-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(GameRoot, "BepInEx", "plugins");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(root, "BepInEx", "plugins", Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return root;
        }

        public static GameObject Prefab(string name) => Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);

        /// <summary>Brings a creature of a prefab into the world, as the game spawns one.</summary>
        public static Character Spawn(string prefab, Vector3 position) =>
            Object.Instantiate(Prefab(prefab), position, Quaternion.identity).GetComponent<Character>();

        public ItemDrop.ItemData Equip(string staff, int quality = 1)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(staff).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_quality = quality;
            Player.EquipItem(item);
            return item;
        }

        public void SetNatureMagic(float level) => Player.GetSkills().SetSkillLevel(Plugin.NatureMagicSkillType, level);

        public static List<Character> Creatures(string prefab) =>
            Character.GetAllCharacters().Where(character => character.name == prefab + "(Clone)").ToList();

        public static ZDO ZdoOf(Component component) => component.GetComponent<ZNetView>().GetZDO();

        /// <summary>Casts the held staff and returns what it summoned.</summary>
        public List<Character> Cast()
        {
            List<Character> before = Character.GetAllCharacters().ToList();
            Player.StartAttack(null, false);
            return Character.GetAllCharacters().Except(before).ToList();
        }

        /// <summary>Walks the local player to a place in 10 m steps, a frame each, as a player runs.</summary>
        public void Walk(Vector3 target)
        {
            while (Vector3.Distance(Player.transform.position, target) > 10f)
            {
                Player.transform.position += (target - Player.transform.position).normalized * 10f;
                EngineLoop.Step(0.1f);
            }
            Player.transform.position = target;
            EngineLoop.Step(0.1f);
        }
    }
}
