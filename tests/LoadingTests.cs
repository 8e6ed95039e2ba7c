/*
 * Checks loading and unloading the plugin: the six settings written to the config file and read
 * back after editing, the Nature Magic skill, the skull prefabs, the icons, the translations and
 * the Harmony patches. Another test shows that one broken icon leaves only its own staff
 * unregistered. The last test checks that disposing the host removes the patches, the prefab
 * handlers and the asset bundle. Config edits are made between two Hosts, and the second one is
 * built with keepConfig: true so it reads the edited file.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CyvaVia.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadingBindsTheSixSettingsIntoTheConfigFileAndReadsEditedValues()
        {
            using (new Host())
            {
                string config = File.ReadAllText(Host.ConfigPath());
                foreach (string line in new[] { "[Spirit of the Boar]", "[Spirit of the Wolf]", "Stamina Cost = 20", "[Spirit of the Great Bear]",
                    "Log Outgoing Attack Damage = true", "[Collision]", "Jords Companion Spirits passable = true",
                    "Vanilla skellets passable = false", "Spirit Caller companions passable = false" })
                    Assert.Contains(line, config);
                // Each setting is written as one "key = value" line, so counting the lines that
                // contain " = " gives the number of bound settings; a duplicated or extra entry
                // changes the count.
                Assert.Equal(6, config.Split('\n').Count(line => line.Contains(" = ")));
            }

            string edited = File.ReadAllText(Host.ConfigPath());
            // IndexOf finds the first "Stamina Cost = 20", which belongs to the boar section
            // written ahead of the wolf's, so only the boar's cost is changed.
            int boar = edited.IndexOf("Stamina Cost = 20");
            File.WriteAllText(Host.ConfigPath(), edited.Remove(boar, "Stamina Cost = 20".Length).Insert(boar, "Stamina Cost = 35"));
            using (new Host(keepConfig: true))
            {
                Assert.Equal(35f, Host.Prefab("JC_StaffSpiritBoar").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackStamina);
                // The wolf stays at 20, which shows the edit reached only the section that was
                // changed.
                Assert.Equal(20f, Host.Prefab("JC_StaffSpiritWolf").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackStamina);
            }
        }

        [Fact]
        public void LoadingRegistersNatureMagicAndLoadsTheSkullsIconsTextsAndPatches()
        {
            using (Host host = new Host())
            {
                Assert.NotEqual(Skills.SkillType.None, Plugin.NatureMagicSkillType);
                Skills.SkillDef natureMagic = Skills.GetSkillDef(Plugin.NatureMagicSkillType);
                // The skill icon is a 32-pixel texture, while the staff icons below are 64 by 64.
                Assert.Equal(32, natureMagic.m_icon.texture.width);
                Assert.Equal("$skill_jc_naturemagic_desc", natureMagic.m_description);

                foreach (string kind in new[] { "Boar", "Wolf", "Bear" })
                {
                    Assert.True(host.Logged("Loaded custom skull prefab: Spirit" + kind + "Skull"));
                    Sprite icon = Host.Prefab("JC_StaffSpirit" + kind).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single();
                    Assert.Equal(("Spirit" + kind + "Skull", 64, 64), (icon.name, icon.texture.width, icon.texture.height));
                }
                Assert.Equal("Nature Magic", Localization.instance.Localize("$skill_jc_naturemagic"));
                Assert.Equal("Spirit of the Great Bear", Localization.instance.Localize("$item_jc_spiritbear"));
                // Counts the methods patched by the plugin's Harmony id; adding or removing a
                // patch changes the expected 11.
                Assert.Equal(11, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid)));
            }
        }

        [Fact]
        public void AStaffIconThatIsNotAPngGivesNoSpriteAndIsLoggedAsNotDecoded()
        {
            // CopyLayout makes a separate copy of the plugin folder, so deleting or overwriting a
            // file there leaves the other tests untouched.
            string root = Host.CopyLayout();
            // Text saved under a .png name cannot be decoded, so the wolf icon has no sprite and
            // the wolf staff is left unregistered while the boar staff still loads.
            File.WriteAllText(Path.Combine(root, "BepInEx", "plugins", "CyvaVia", "Assets", "Icons", "SpiritWolfSkull.png"), "not an image");
            using (Host host = new Host(root))
            {
                Assert.True(host.Logged("Unity could not decode Spirit of the Wolf inventory icon"));
                Assert.True(host.Logged("Cannot assign Spirit of the Wolf icon: sprite failed to load."));
                Assert.Null(ObjectDB.instance.GetItemPrefab("JC_StaffSpiritWolf"));
                Assert.NotNull(ObjectDB.instance.GetItemPrefab("JC_StaffSpiritBoar"));
            }
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatchesBundleAndPrefabHandlers()
        {
            // Reads the private static field behind the PrefabManager event, because its
            // invocation list cannot be read from outside the class.
            FieldInfo handlers = typeof(PrefabManager).GetField(nameof(PrefabManager.OnVanillaPrefabsAvailable), BindingFlags.Static | BindingFlags.NonPublic);
            // startGame: false loads the plugin without starting a game, so the event handlers
            // have been added but have not run yet.
            Host host = new Host(startGame: false);
            Plugin plugin = (Plugin)BepInEx.Bootstrap.Chainloader.Plugins.Single().Instance;
            AssetBundle bundle = (AssetBundle)typeof(Plugin).GetField("companionAssetBundle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
            // The plugin adds three handlers to the vanilla-prefab event.
            Assert.Equal(3, ((System.Delegate)handlers.GetValue(null)).GetInvocationList().Length);
            Assert.True(bundle != null);

            host.Dispose();

            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));
            Assert.Null(handlers.GetValue(null));
            // After the plugin is destroyed, the bundle compares equal to null through Unity's
            // overloaded equality, which shows it was unloaded.
            Assert.True(bundle == null);
        }
    }
}
