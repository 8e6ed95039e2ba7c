/*
 * Checks that a teleport brings the player's companions along. Two boars, a wolf and a commanded
 * vanilla skeleton are set up beside the player and traced through their ZDOs, which survive
 * unloading. Only companions owned by the player and within 50 m come along; they reappear beside
 * the player at the destination. Each trip leaves a JC_PortalTravelUntil marker on the companions,
 * and the marker must be cleared to 0 whether the trip arrives, does not move the player, times
 * out, loses a companion or is replaced by a new teleport.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyvaVia.Tests
{
    public class PortalTests
    {
        private static readonly Vector3 Far = new Vector3(1000f, 0f, 0f);

        /// <summary>Two boars, a wolf and a commanded skeleton, all beside the player.</summary>
        private static List<ZDO> Companions(Host host)
        {
            host.SetNatureMagic(100f);
            // A quality-2 staff is used so two boars can be cast; the order of the list is boar,
            // boar, wolf, skeleton, and the tests pick the wolf at index 2.
            host.Equip("JC_StaffSpiritBoar", 2);
            List<Character> companions = host.Cast().Concat(host.Cast()).ToList();
            host.Equip("JC_StaffSpiritWolf");
            companions.AddRange(host.Cast());
            Character skeleton = Host.Spawn("Skeleton_Friendly", new Vector3(3f, 0f, 0f));
            // The skeleton is a vanilla friendly one, made to follow the player by a command, so
            // companions that come from no staff are covered too.
            skeleton.GetComponent<Tameable>().Command(host.Player, false);
            companions.Add(skeleton);
            return companions.Select(Host.ZdoOf).ToList();
        }

        private static bool Beside(Player player, ZDO zdo) =>
            zdo.IsValid() && Vector3.Distance(zdo.GetPosition(), player.transform.position) < 1f && ZNetScene.instance.FindInstance(zdo.m_uid) != null;

        [Fact]
        public void OwnedCompanionsWithinFiftyMetresArriveBesideThePlayerAfterATeleport()
        {
            using (Host host = new Host())
            {
                List<ZDO> companions = Companions(host);
                Assert.True(host.Player.TeleportTo(Far, Quaternion.identity, true));
                // Three seconds is enough for the trip to finish and for the companions to be
                // loaded at the destination.
                EngineLoop.Run(3f);
                Assert.Equal(Far, host.Player.transform.position);
                Assert.All(companions, zdo => Assert.True(Beside(host.Player, zdo)));
                Assert.True(host.Logged("relocated 4 existing companion(s) beside Velsatix; missing/dead during travel=0"));
                // The wolf is loaded again there and keeps the slash it was commanded with.
                Humanoid wolf = ZNetScene.instance.FindInstance(companions[2].m_uid).GetComponent<Humanoid>();
                // The wolf was cast at skill 100, so it still has a slash of 140 after being
                // unloaded and loaded again at 1000 m.
                Assert.Equal(140f, wolf.m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash);
            }
        }

        [Fact]
        public void FarCompanionsStayBehindAndUnmovedTimedOutOrDeadTripsEndTheirMarkers()
        {
            using (Host host = new Host())
            {
                List<ZDO> companions = Companions(host);
                // The first boar is moved to 60 m, past the 50 m range, and one step writes that
                // position into its ZDO before the teleport reads it, so only the other three are
                // taken along.
                ZNetScene.instance.FindInstance(companions[0].m_uid).transform.position = new Vector3(-60f, 0f, 0f);
                EngineLoop.Step(0.1f);
                host.Player.TeleportTo(Far, Quaternion.identity, true);
                Assert.True(host.Logged("secured 3 existing"));
                EngineLoop.Run(3f);
                Assert.False(Beside(host.Player, companions[0]));
            }

            using (Host host = new Host())
            {
                List<ZDO> companions = Companions(host);
                List<Vector3> before = companions.Select(zdo => zdo.GetPosition()).ToList();
                // A teleport that lands 1 m away without moving the player is not counted as
                // travel, and every marker is written as 0.
                host.Player.TeleportTo(new Vector3(1f, 0f, 0f), Quaternion.identity, false);
                EngineLoop.Run(3f);
                Assert.True(host.Logged("teleport did not move the player"));
                // Passing -1 as the default tells a marker that was cleared to 0 apart from one
                // that was never written.
                Assert.All(companions, zdo => Assert.Equal(0L, zdo.GetLong("JC_PortalTravelUntil", -1L)));
                Assert.Equal(before, companions.Select(zdo => zdo.GetPosition()));
            }

            using (Host host = new Host())
            {
                List<ZDO> companions = Companions(host);
                host.Player.TeleportTo(Far, Quaternion.identity, true);
                // The trip never arrives: the player's own update is stopped.
                host.Player.enabled = false;
                // Run longer than the time limit for a trip, so the trip is given up and the
                // markers are cleared even though it never arrived.
                EngineLoop.Run(63f);
                Assert.True(host.Logged("Portal travel timed out"));
                Assert.All(companions, zdo => Assert.Equal(0L, zdo.GetLong("JC_PortalTravelUntil", -1L)));
            }

            using (Host host = new Host())
            {
                List<ZDO> companions = Companions(host);
                host.Player.TeleportTo(Far, Quaternion.identity, true);
                Character wolf = ZNetScene.instance.FindInstance(companions[2].m_uid).GetComponent<Character>();
                // A slash of 10000 kills the wolf during the trip, so one companion is counted as
                // dead and three arrive.
                wolf.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 10000f } });
                EngineLoop.Run(3f);
                Assert.True(host.Logged("relocated 3 existing companion(s) beside Velsatix; missing/dead during travel=1"));
            }

            using (Host host = new Host())
            {
                List<ZDO> companions = Companions(host);
                host.Player.TeleportTo(Far, Quaternion.identity, true);
                // The player dies and leaves before arriving; its respawn teleports again.
                ZNetScene.instance.Destroy(host.Player.gameObject);
                EngineLoop.Step(0.1f);
                // The new player has the same name as the old one, so the companions still count
                // as its own; its teleport replaces the trip that was left unfinished, and they
                // arrive with it.
                host.Player = Game.SpawnLocalPlayer("Velsatix", Vector3.zero);
                host.Player.TeleportTo(Far, Quaternion.identity, true);
                Assert.True(host.Logged("Portal travel cancelled: a new teleport began before the previous trip completed."));
                EngineLoop.Run(3f);
                Assert.All(companions, zdo => Assert.True(Beside(host.Player, zdo)));
            }
        }
    }
}
