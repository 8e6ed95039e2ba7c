/*
 * Checks the Great Bear's time limit. A bear leaves on its own once a deadline is reached, and a
 * higher staff quality makes that deadline later. Only the instance that owns the bear's ZDO
 * removes it, and a bear that is unloaded when its time runs out is removed as soon as it is
 * loaded again. Presence is judged both by the ZDO still being valid and by the scene having a
 * loaded instance for it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyvaVia.Tests
{
    public class LifetimeTests
    {
        /// <summary>
        /// True only when the ZDO exists and the scene has a loaded object for it; a valid ZDO with
        /// no instance means the bear is unloaded, not that it is gone.
        /// </summary>
        private static bool InWorld(ZDO zdo) => zdo.IsValid() && ZNetScene.instance.FindInstance(zdo.m_uid) != null;

        [Fact]
        public void AGreatBearLeavesByItselfAfterATimeThatGrowsWithStaffQuality()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritBear", 1);
                ZDO first = Host.ZdoOf(host.Cast().Single());
                host.Equip("JC_StaffSpiritBear", 4);
                ZDO second = Host.ZdoOf(host.Cast().Single());

                // The quality-1 bear must still be present at 59 s and gone by 61 s, while the
                // quality-4 bear outlasts it and is gone by 151 s.
                EngineLoop.Run(59f);
                Assert.True(InWorld(first) && InWorld(second));
                EngineLoop.Run(2f);
                Assert.False(first.IsValid());
                Assert.True(InWorld(second));
                Assert.True(host.Logged("Spirit of the Great Bear's time is up; unsummoning it."));
                EngineLoop.Run(90f);
                Assert.False(second.IsValid());
            }
        }

        [Fact]
        public void OnlyTheOwnerUnsummonsAndTheDeadlineHoldsWhileTheBearIsUnloaded()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritBear", 2);
                ZDO foreign = Host.ZdoOf(host.Cast().Single());
                // Giving the first bear a foreign owner id means this instance must never remove
                // it, even after its deadline.
                foreign.SetOwner(2002L);
                ZDO unloaded = Host.ZdoOf(host.Cast().Single());

                // Walking 200 m away unloads the second bear while its ZDO stays valid, so no
                // update runs for it while the deadline passes.
                host.Walk(new Vector3(200f, 0f, 0f));
                Assert.True(unloaded.IsValid());
                Assert.Null(ZNetScene.instance.FindInstance(unloaded.m_uid));
                // Quality 2 gives 90 s.
                EngineLoop.Run(91f);
                // A bear that stays unloaded past its deadline keeps its ZDO, because nothing runs
                // for it until it is loaded again.
                Assert.True(unloaded.IsValid());

                host.Walk(Vector3.zero);
                // Once the player returns, one step loads the bear again and it is removed
                // straight away, since its stored deadline has already passed.
                EngineLoop.Step(0.1f);
                Assert.False(unloaded.IsValid());
                Assert.True(InWorld(foreign));
            }
        }
    }
}
