/*
 * Checks how companions cast from the spirit staffs behave: the secondary attack dismisses them,
 * their stats scale with the owner's Nature Magic, their hits raise that skill, and the Great
 * Bear's hits are multiplied and logged. Each test casts spirits through a fresh Host, uses a wild
 * Moose_spiritcaller as the target, and builds hits by hand so the damage sent is known exactly.
 * The expected stats follow the owner's skill at the moment of casting: a wolf's slash is 70, 105
 * and 140 at skill 0, 50 and 100. A target's health drop shows whether a hit was scaled, since the
 * moose starts at 500, so 20 unscaled damage leaves 480.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyvaVia.Tests
{
    public class CompanionTests
    {
        private static Character Wild(string prefab) => Host.Spawn(prefab, new Vector3(5f, 0f, 5f));

        /// <summary>
        /// Builds a hit with only blunt and pierce damage and records the attacker, which is how
        /// the plugin tells whose spirit struck.
        /// </summary>
        private static HitData Hit(Character attacker, float blunt, float pierce = 0f)
        {
            HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = blunt, m_pierce = pierce } };
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// Reads the slash damage of the spirit's first default item, which is its attack weapon;
        /// the cast cannot fail because every spirit checked here is a Humanoid.
        /// </summary>
        private static float Slash(Character spirit) =>
            ((Humanoid)spirit).m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash;

        [Fact]
        public void TheSecondaryAttackDismissesTheCastersOwnSpiritsOfTheStaffsKind()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritWolf");
                Character wolf = host.Cast().Single();
                // The second argument is the staff quality; this quality-2 staff is cast twice, so
                // two boars stand next to the one wolf.
                host.Equip("JC_StaffSpiritBoar", 2);
                host.Cast();
                host.Cast();

                // StartAttack with secondary set to true uses the staff's secondary attack, which
                // dismisses only spirits of the equipped staff's kind.
                Assert.True(host.Player.StartAttack(null, true));
                EngineLoop.Step(0.1f);
                // With more than one spirit the message ends in "companions"; with one spirit the
                // wording is different, as the test of other players' spirits shows.
                Assert.Equal("Dismissed 2 Spirit of the Boar companions.", MessageHud.instance.m_centerMessage);
                Assert.Empty(Host.Creatures("JC_SpiritBoar"));
                // The != null check uses Unity's overloaded equality, so it is true only while the
                // wolf has not been destroyed.
                Assert.True(wolf != null);

                // A second dismissal with no boars left is answered by a message, not by an error.
                host.Player.StartAttack(null, true);
                Assert.Equal("You have no Spirit of the Boar companions to dismiss.", MessageHud.instance.m_centerMessage);
            }
        }

        [Fact]
        public void ACommandedSpiritGetsItsStrengthFromItsOwnersNatureMagic()
        {
            using (Host host = new Host())
            {
                host.SetNatureMagic(50f);
                host.Equip("JC_StaffSpiritWolf");
                Character wolf = host.Cast().Single();
                // At skill 50 the wolf is expected at full health, 600 of 600, with a slash of 105
                // and a pierce of 10.
                Assert.Equal((600f, 600f), (wolf.GetMaxHealth(), wolf.GetHealth()));
                Assert.Equal(105f, Slash(wolf));
                Assert.Equal(10f, ((Humanoid)wolf).m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce);

                host.Equip("JC_StaffSpiritBear");
                Character bear = host.Cast().Single();
                Assert.Equal(2250f, bear.GetMaxHealth());
                // The bear keeps its damage multiplier in its ZDO, 1.5 at skill 50, so the value
                // stays with the creature when it is saved and loaded again.
                Assert.Equal(1.5f, Host.ZdoOf(bear).GetFloat("JC_GreatBearNatureDamageMultiplier"));

                // Each spirit keeps its own slash; vanilla summons keep theirs.
                host.SetNatureMagic(0f);
                host.Equip("JC_StaffSpiritWolf", 2);
                // The new wolf, cast at skill 0, gets 70; the earlier wolf keeps 105; the vanilla
                // spirit caller wolf keeps its own 45, so the weapon is not shared between them.
                Assert.Equal((70f, 105f, 45f), (Slash(host.Cast().Single()), Slash(wolf), Slash(Wild("Wolf_spiritcaller"))));
            }
        }

        [Fact]
        public void ASpiritsHitsRaiseItsOwnersNatureMagic()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritBoar");
                Character boar = host.Cast().Single();
                Character target = Wild("Moose_spiritcaller");
                // Three hits worth 5 each bring the owner's Nature Magic to level 2, although the
                // boar made the hits and not the player.
                target.Damage(Hit(boar, 5f));
                target.Damage(Hit(boar, 5f));
                target.Damage(Hit(boar, 5f));
                Assert.Equal(2f, host.Player.GetSkillLevel(Plugin.NatureMagicSkillType));
            }
        }

        [Fact]
        public void AGreatBearsHitIsScaledByItsStoredMultiplierAndLogged()
        {
            using (Host host = new Host())
            {
                host.SetNatureMagic(50f);
                host.Equip("JC_StaffSpiritBear");
                Character bear = host.Cast().Single();
                Character target = Wild("Moose_spiritcaller");
                target.Damage(Hit(bear, 20f, 10f));
                // At skill 50 the multiplier is 1.5: 20 blunt becomes 30 and 10 pierce becomes 15,
                // so 45 is taken from the moose's 500 and 455 is left.
                Assert.Equal(455f, target.GetHealth(), 3);
                Assert.True(host.Logged("[Great Bear Damage] attacker=JC_SpiritBear(Clone)"));
                // The log shows the damage after scaling and the multiplier that was used, in one
                // line.
                Assert.True(host.Logged("damage=m_blunt=30, m_pierce=15, NatureMagicMultiplier=1.5, total=45"));
            }
        }

        [Fact]
        public void OtherPlayersSpiritsStayAndASecondCommandChangesNoStats()
        {
            using (Host host = new Host())
            {
                host.SetNatureMagic(50f);
                host.Equip("JC_StaffSpiritBoar", 2);
                Character mine = host.Cast().Single();
                Character theirs = host.Cast().Single();
                Game.SpawnLocalPlayer("Someone Else", new Vector3(3f, 0f, 0f));
                Player.m_localPlayer = host.Player;
                // The second boar is handed to another player by setting its follow target in the
                // ZDO, so the plugin counts it as someone else's.
                Host.ZdoOf(theirs).Set(ZDOVars.s_follow, "Someone Else");
                // Boars cast at skill 50 are expected at 375 health and 30 slash.
                Assert.Equal((375f, 30f), (mine.GetMaxHealth(), Slash(mine)));

                host.SetNatureMagic(100f);
                // Commanding the boar again after the skill rose to 100 must keep the stats it was
                // cast with; a second command does not scale it again.
                mine.GetComponent<Tameable>().Command(host.Player, false);
                Assert.Equal((375f, 30f), (mine.GetMaxHealth(), Slash(mine)));

                host.Player.StartAttack(null, true);
                EngineLoop.Step(0.1f);
                // The singular message, and the dismissal that spares the other player's boar,
                // show that the count covers only the caster's own spirits.
                Assert.Equal("Dismissed 1 Spirit of the Boar.", MessageHud.instance.m_centerMessage);
                Assert.True(mine == null);
                Assert.True(theirs != null);
            }
        }

        [Fact]
        public void OtherAttackersAreNotScaledAndTheBearIsScaledWithLoggingOff()
        {
            using (Host host = new Host())
            {
                // The first Host only writes the config file; its contents are then edited to turn
                // off damage logging before the second Host starts.
                File.WriteAllText(Host.ConfigPath(), File.ReadAllText(Host.ConfigPath()).Replace("Log Outgoing Attack Damage = true", "Log Outgoing Attack Damage = false"));
            }
            // keepConfig: true makes the second Host read the edited file and not a fresh default
            // one.
            using (Host host = new Host(keepConfig: true))
            {
                host.SetNatureMagic(100f);
                host.Equip("JC_StaffSpiritWolf");
                Character wolf = host.Cast().Single();
                host.Equip("JC_StaffSpiritBear");
                Character bear = host.Cast().Single();
                Character target = Wild("Moose_spiritcaller");

                target.Damage(Hit(wolf, 20f));
                // The wolf is not scaled: 20 blunt takes the moose from 500 to 480.
                Assert.Equal(480f, target.GetHealth(), 3);
                target.Damage(Hit(bear, 20f));
                // The bear at skill 100 doubles its 20 to 40, leaving 440, and nothing is logged
                // because logging is turned off.
                Assert.Equal(440f, target.GetHealth(), 3);
                Assert.False(host.Logged("[Great Bear Damage]"));
            }
        }
    }
}
