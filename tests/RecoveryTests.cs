/*
 * Checks companion recovery: companions that follow the player but are more than 50 m away are
 * moved onto ground 2 to 4 m from the player. This works for loaded companions by moving their
 * transform and ZDO together, and for unloaded ones by writing the ZDO position so they load again
 * beside the player. The second test lists the cases that are left waiting: a companion that is
 * near, alerted, owned by another instance, following someone else or following no one, and one
 * with no ground to land on. Each check runs a little over two seconds of engine time so one
 * recovery pass can happen.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyvaVia.Tests
{
    public class RecoveryTests
    {
        /// <summary>
        /// Distance from the ZDO's stored position, not the transform, so it also works for a
        /// companion that is unloaded.
        /// </summary>
        private static float FromPlayer(Host host, ZDO zdo) => Vector3.Distance(zdo.GetPosition(), host.Player.transform.position);

        [Fact]
        public void CompanionsFollowingFromBeyondFiftyMetresAreMovedOntoGroundBesideThePlayer()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritBoar", 2);
                Character loaded = host.Cast().Single();
                ZDO unloaded = Host.ZdoOf(host.Cast().Single());

                loaded.transform.position = new Vector3(80f, 0f, 0f);
                EngineLoop.Run(2.1f);
                Assert.InRange(Vector3.Distance(loaded.transform.position, host.Player.transform.position), 2f, 4f);
                // The companion lands at a height of 0.2, above the ground at y = 0, so it is not
                // put into the terrain.
                Assert.Equal(0.2f, loaded.transform.position.y, 3);
                // The transform and the ZDO must agree afterwards; if only the transform were
                // moved, the companion would go back to its old place the next time it loaded.
                Assert.Equal(loaded.transform.position, Host.ZdoOf(loaded).GetPosition());

                // Just past the active area it unloads; its ZDO is then left 300 m behind.
                ZNetScene.instance.FindInstance(unloaded.m_uid).transform.position = new Vector3(130f, 0f, 0f);
                EngineLoop.Step(0.1f);
                Assert.Null(ZNetScene.instance.FindInstance(unloaded.m_uid));
                // Writing straight into the ZDO while the companion is unloaded gives it a
                // position 300 m behind that no loaded object can correct.
                unloaded.SetPosition(new Vector3(-300f, 0f, 0f));
                EngineLoop.Run(2.1f);
                Assert.InRange(FromPlayer(host, unloaded), 2f, 4f);
                // Once repositioned, the companion loads again, and its instance stands exactly
                // where its ZDO was put.
                Assert.Equal(unloaded.GetPosition(), ZNetScene.instance.FindInstance(unloaded.m_uid).transform.position);
                Assert.True(host.Logged("Companion recovery: repositioned unloaded JC_SpiritBoar"));
            }
        }

        [Fact]
        public void NearAlertedForeignOwnedOthersFollowersAndGroundlessCompanionsWait()
        {
            using (Host host = new Host())
            {
                host.SetNatureMagic(100f);
                // A quality-4 boar staff and a quality-2 wolf staff are used so that four boars
                // and two wolves can be out at once.
                host.Equip("JC_StaffSpiritBoar", 4);
                Character[] boars = Enumerable.Range(0, 4).Select(_ => host.Cast().Single()).ToArray();
                host.Equip("JC_StaffSpiritWolf", 2);
                Character[] wolves = Enumerable.Range(0, 2).Select(_ => host.Cast().Single()).ToArray();
                // Index 0 is placed at 40 m, inside the 50 m range, so it never needs recovery;
                // the rest are placed at 80 m, 3 m apart along z.
                Vector3[] places = Enumerable.Range(0, 6).Select(index => new Vector3(index == 0 ? 40f : 80f, 0f, index * 3f)).ToArray();
                Character[] companions = boars.Concat(wolves).ToArray();
                for (int index = 0; index < companions.Length; index++)
                    companions[index].transform.position = places[index];
                EngineLoop.Step(0.1f);

                companions[1].GetComponent<MonsterAI>().SetAlerted(true);
                Host.ZdoOf(companions[2]).SetOwner(2002L);
                Game.SpawnLocalPlayer("Someone Else", new Vector3(80f, 0f, 9f));
                Player.m_localPlayer = host.Player;
                Host.ZdoOf(companions[3]).Set(ZDOVars.s_follow, "Someone Else");
                // An empty follow target means the companion follows no one, so it is not
                // recovered.
                Host.ZdoOf(companions[4]).Set(ZDOVars.s_follow, "");
                // With the player raised to 50 m, the wolf at index 5 finds no safe ground beside
                // the player and is logged and left where it is.
                host.Player.transform.position = new Vector3(0f, 50f, 0f);
                EngineLoop.Run(2.1f);
                Assert.True(host.Logged("deferred loaded JC_SpiritBoar"));
                Assert.True(host.Logged("no safe landing point found for loaded JC_SpiritWolf"));

                host.Player.transform.position = Vector3.zero;
                // The wolf is put back at its spot, so the second pass starts with it at a known
                // place, now with ground beside the player to land on.
                companions[5].transform.position = places[5];
                EngineLoop.Run(2.1f);
                for (int index = 0; index < 5; index++)
                    Assert.Equal(places[index], Host.ZdoOf(companions[index]).GetPosition());
                Assert.InRange(Vector3.Distance(companions[5].transform.position, Vector3.zero), 2f, 4f);
            }
        }
    }
}
