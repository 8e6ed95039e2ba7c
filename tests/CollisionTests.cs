/*
 * Checks which summoned creatures walk through players, using Unity's per-pair ignore flag between
 * their colliders as the measure. Each test builds a fresh Host, casts or spawns creatures, flips
 * the plugin's private collision settings by reflection, and then steps the engine before
 * asserting so the creatures' handlers can apply the change. Spirits from the staffs pass through
 * by default, while vanilla skeletons and Spirit Caller companions stay solid until their settings
 * are turned on. Another test checks that the flag only ever covers players: other creatures and
 * scenery stay solid, and a player who joins later is covered too.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CyvaVia.Tests
{
    public class CollisionTests
    {
        /// <summary>
        /// Reads one of the plugin's private static ConfigEntry&lt;bool&gt; fields by name, so a
        /// test can change the setting at run time without going through the config file; a wrong
        /// name makes GetField return null and the test fails with an exception.
        /// </summary>
        private static ConfigEntry<bool> Setting(string field) =>
            (ConfigEntry<bool>)typeof(Plugin).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        private static Character Spawn(string prefab) => Host.Spawn(prefab, new Vector3(2f, 0f, 2f));

        /// <summary>
        /// Compares only the first Collider on each object, so this is true when that one pair of
        /// colliders has been told to ignore each other.
        /// </summary>
        private static bool PassesThrough(Component creature, Component other) =>
            Physics.GetIgnoreCollision(creature.GetComponent<Collider>(), other.GetComponent<Collider>());

        [Fact]
        public void EachKindPassesThroughPlayersOnlyWhileItsCollisionSettingIsOn()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritBoar");
                Character boar = host.Cast().Single();
                Character skeleton = Spawn("Skeleton");
                Character spiritCaller = Spawn("Wolf_spiritcaller");
                // One engine step lets the companions' collision handlers run before anything is
                // asserted; asserting straight after spawning would read the flag before the
                // handlers have set it.
                EngineLoop.Step(0.1f);
                Assert.True(PassesThrough(boar, host.Player));
                Assert.False(PassesThrough(skeleton, host.Player));
                Assert.False(PassesThrough(spiritCaller, host.Player));

                // All three settings change before the single step below, so each kind is checked
                // for following its own setting, with the boar switched off while the other two
                // switch on.
                Setting("vanillaSkelletsPassable").Value = true;
                Setting("spiritCallerCompanionsPassable").Value = true;
                Setting("cyvaViaSpiritsPassable").Value = false;
                EngineLoop.Step(0.1f);
                Assert.False(PassesThrough(boar, host.Player));
                Assert.True(PassesThrough(skeleton, host.Player));
                Assert.True(PassesThrough(spiritCaller, host.Player));
            }
        }

        [Fact]
        public void NonPlayersStaySolidLatePlayersAreCoveredAndOtherCreaturesAreLeftAlone()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritBoar");
                Character boar = host.Cast().Single();
                Character skeleton = Spawn("Skeleton");
                // The skeleton's own setting is on, yet the boar and the skeleton must still
                // collide, because ignoring is only applied between a creature and a player.
                Setting("vanillaSkelletsPassable").Value = true;
                EngineLoop.Step(0.1f);
                Assert.False(PassesThrough(boar, skeleton));
                // The scene holds exactly one BoxCollider and it belongs to no character, so
                // Single() finds it; this checks that scenery is never ignored.
                Assert.False(Physics.GetIgnoreCollision(boar.GetComponent<Collider>(), Resources.FindObjectsOfTypeAll<BoxCollider>().Single()));

                // Spawning a second player makes it the local player, so the host player is put
                // back at once; the boar must then ignore the latecomer as well.
                Player late = Game.SpawnLocalPlayer("Latecomer", new Vector3(-2f, 0f, 0f));
                Player.m_localPlayer = host.Player;
                EngineLoop.Step(0.1f);
                Assert.True(PassesThrough(boar, late));

                // A Troll cloned from the Skeleton prefab has the same body but is none of the
                // three handled kinds, so even a handler added by hand must leave it solid against
                // the player.
                GameObject troll = PrefabManager.Instance.CreateClonedPrefab("Troll", Host.Prefab("Skeleton"));
                Character creature = Object.Instantiate(troll, Vector3.one, Quaternion.identity).GetComponent<Character>();
                Assert.Null(creature.GetComponent<CompanionCollisionHandler>());
                creature.gameObject.AddComponent<CompanionCollisionHandler>();
                EngineLoop.Step(0.1f);
                Assert.False(PassesThrough(creature, host.Player));
            }
        }
    }
}
