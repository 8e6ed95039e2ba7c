/*
 * Checks how the three spirit staffs are set up at load time. Each is checked against the vanilla
 * Spirit Caller staff for its name, quality, recipe, tinted mesh and smoke, replaced skull,
 * recoloured summon effect, projectile, costs and the spirit it summons. The second test breaks
 * one vanilla input at a time and shows what is left unregistered. It does this through an extra
 * PrefabManager handler added before the Host starts, or by deleting an icon in a copied plugin
 * folder. The handlers are always removed in finally blocks, because the event is static and would
 * otherwise carry over into later tests.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyvaVia.Tests
{
    public class StaffTests
    {
        /// <summary>
        /// Reads a colour property from the first shared material of the renderer at a child path;
        /// a wrong path makes Find return null and throws.
        /// </summary>
        private static Color ColorOf(GameObject holder, string path, string property = "_Color") =>
            holder.transform.Find(path).GetComponent<Renderer>().sharedMaterials[0].GetColor(property);

        [Theory]
        [InlineData("Boar", "Spirit of the Boar", "TrophyBoar 1 0,Wood 10 2,Resin 5 1,LeatherScraps 5 1")]
        [InlineData("Wolf", "Spirit of the Wolf", "TrophyWolf 1 0,Obsidian 10 2,WolfFang 5 1,WolfPelt 5 1")]
        [InlineData("Bear", "Spirit of the Great Bear", "TrophyBjorn 1 0,Iron 5 2,Bloodbag 5 2,SurtlingCore 5 2")]
        public void EachStaffRegistersWithItsRecipeTintSkullEffectIconAndProjectile(string kind, string displayName, string requirements)
        {
            using (new Host())
            {
                GameObject staff = ObjectDB.instance.GetItemPrefab("JC_StaffSpirit" + kind);
                GameObject vanillaStaff = Host.Prefab("StaffSpiritCaller");
                ItemDrop.ItemData.SharedData shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
                ItemDrop.ItemData.SharedData vanillaShared = vanillaStaff.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(displayName, Localization.instance.Localize(shared.m_name));
                Assert.Equal(4, shared.m_maxQuality);
                Assert.Equal("Spirit" + kind + "Skull", shared.m_icons.Single().name);

                Recipe recipe = ObjectDB.instance.m_recipes.Single(candidate => candidate.m_item.gameObject == staff);
                Assert.Equal(("$piece_workbench", "$piece_workbench", 1), (recipe.m_craftingStation.m_name, recipe.m_repairStation.m_name, recipe.m_minStationLevel));
                Assert.Equal(requirements, string.Join(",", recipe.m_resources.Select(resource => $"{resource.m_resItem.name} {resource.m_amount} {resource.m_amountPerLevel}")));

                Assert.NotEqual(ColorOf(vanillaStaff, "attach/staff_mesh"), ColorOf(staff, "attach/staff_mesh"));
                // Fixes the vanilla mesh colour, so the difference above comes from the staff
                // being tinted and not from the vanilla colour being changed.
                Assert.Equal(new Color(0.55f, 0.45f, 0.35f), ColorOf(vanillaStaff, "attach/staff_mesh"));
                Transform skull = staff.transform.Find("attach/fi_vil_combs_props_bone_skull");
                // The vanilla skull mesh is hidden, and a child visual for each kind is drawn in
                // its place.
                Assert.False(skull.GetComponent<MeshRenderer>().enabled);
                Assert.NotNull(skull.Find("JC_Spirit" + kind + "SkullVisual").GetComponent<MeshRenderer>());
                Assert.NotEqual(ColorOf(vanillaStaff, "attach/fi_vil_combs_props_bone_skull/smoke", "_TintColor"), ColorOf(staff, "attach/fi_vil_combs_props_bone_skull/smoke", "_TintColor"));

                GameObject effect = shared.m_attack.m_startEffect.m_effectPrefabs[0].m_prefab;
                Assert.Equal("JC_fx_summon_skeleton_" + kind, effect.name);
                Assert.Equal("sfx_spiritcaller_cast", shared.m_attack.m_startEffect.m_effectPrefabs[1].m_prefab.name);
                GameObject vanillaEffect = vanillaShared.m_attack.m_startEffect.m_effectPrefabs[0].m_prefab;
                Assert.Equal("fx_summon_skeleton", vanillaEffect.name);
                // The effect clone has its own particle and light colours; the vanilla effect
                // keeps its own, which shows that the clone's colours were changed and the vanilla
                // ones were left alone.
                Assert.NotEqual(vanillaEffect.GetComponentInChildren<ParticleSystem>(true).main.startColor.colorMax, effect.GetComponentInChildren<ParticleSystem>(true).main.startColor.colorMax);
                Assert.NotEqual(vanillaEffect.GetComponentInChildren<Light>(true).color, effect.GetComponentInChildren<Light>(true).color);

                GameObject spirit = Host.Prefab("JC_Spirit" + kind);
                Assert.Equal("JC_Spirit" + kind + "_Projectile", shared.m_attack.m_attackProjectile.name);
                Assert.Same(spirit, shared.m_attack.m_attackProjectile.GetComponent<SpawnAbility>().m_spawnPrefab.Single());
                // The vanilla projectile can spawn four prefabs, while each staff's projectile
                // spawns exactly one, its own spirit.
                Assert.Equal(4, vanillaShared.m_attack.m_attackProjectile.GetComponent<SpawnAbility>().m_spawnPrefab.Length);
                // The staffs cost 20 stamina and no eitr, where the vanilla staff costs 60 eitr.
                Assert.Equal((20f, 0f), (shared.m_attack.m_attackStamina, shared.m_attack.m_attackEitr));
                Assert.Equal(60f, vanillaShared.m_attack.m_attackEitr);
                Assert.NotNull(spirit.GetComponent<CompanionCollisionHandler>());
                Assert.Equal(Plugin.NatureMagicSkillType, spirit.GetComponent<Tameable>().m_levelUpOwnerSkill);
                // The Bear is compared with Bjorn_spiritcaller; Boar and Wolf are compared with
                // their own spirit caller prefab.
                Assert.NotEqual(ColorOf(Host.Prefab(kind == "Bear" ? "Bjorn_spiritcaller" : kind + "_spiritcaller"), "Visual"), ColorOf(spirit, "Visual"));
                if (kind == "Bear")
                {
                    // Only the Great Bear gets the Players faction and a lifetime component.
                    Assert.Equal(Character.Faction.Players, spirit.GetComponent<Character>().m_faction);
                    Assert.NotNull(spirit.GetComponent<GreatBearSummonLifetime>());
                }
            }
        }

        private static void AssertRegistered(params bool[] boarWolfBear)
        {
            string[] staffs = { "JC_StaffSpiritBoar", "JC_StaffSpiritWolf", "JC_StaffSpiritBear" };
            // Each flag in the array shows whether the staff in that position, boar, wolf or bear,
            // is found in ObjectDB.
            Assert.Equal(boarWolfBear, staffs.Select(staff => ObjectDB.instance.GetItemPrefab(staff) != null).ToArray());
        }

        [Fact]
        public void AMissingVanillaPrefabIconOrEffectLeavesThatStaffUnregistered()
        {
            Action removeWolf = () => Object.DestroyImmediate(Host.Prefab("Wolf_spiritcaller"));
            // This handler is added before the Host is built, so it runs ahead of the plugin's own
            // handlers and removes the wolf prefab before the plugin looks for it.
            PrefabManager.OnVanillaPrefabsAvailable += removeWolf;
            try
            {
                using (Host host = new Host())
                {
                    Assert.True(host.Logged("Could not find vanilla spirit prefab: Wolf_spiritcaller"));
                    AssertRegistered(true, false, true);
                }
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= removeWolf;
            }

            string root = Host.CopyLayout();
            // Only the bear icon is deleted from the copied folder, so only the bear staff goes
            // missing.
            File.Delete(Path.Combine(root, "BepInEx", "plugins", "CyvaVia", "Assets", "Icons", "SpiritBearSkull.png"));
            using (Host host = new Host(root))
            {
                Assert.True(host.Logged("Missing Spirit of the Great Bear inventory icon"));
                AssertRegistered(true, true, false);
            }

            // Removing one particle system from the shared vanilla summon effect leaves a
            // different number of parts, so no effect clone is installed and none of the three
            // staffs can be registered.
            Action thinEffect = () => Object.DestroyImmediate(Host.Prefab("fx_summon_skeleton").GetComponentInChildren<ParticleSystem>(true).gameObject);
            PrefabManager.OnVanillaPrefabsAvailable += thinEffect;
            try
            {
                using (Host host = new Host())
                {
                    Assert.True(host.Logged("found 2 particle systems and 1 light(s). Effect clone was not installed."));
                    AssertRegistered(false, false, false);
                    Assert.Null(Host.Prefab("JC_fx_summon_skeleton_Boar"));
                }
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= thinEffect;
            }
        }
    }
}
