/*
 * Drives the mod's staff casting through a Host fixture: each test builds a Host, sets Nature
 * Magic or equips a staff by prefab name, casts, and checks the player's health, stamina and eitr
 * or the creatures the cast summoned. Each Host is disposed at the end of its using block. The
 * last test edits the config file a Host writes, then builds a new Host with keepConfig so the
 * edited stamina costs are read instead of rewritten. EngineLoop.Step runs a frame before
 * counting, so spirits over a staff's limit have been removed.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CyvaVia.Tests
{
    public class CastingTests
    {
        [Fact]
        public void ACompanionStaffCastCostsHealthAndStaminaByNatureMagicAndNoEitr()
        {
            using (Host host = new Host())
            {
                host.SetNatureMagic(50f);
                host.Equip("JC_StaffSpiritBoar");
                Assert.Single(host.Cast());
                // Level 50: 30 % of the caster's health, and 20 stamina less 25 %.
                Assert.Equal(70f, host.Player.GetHealth(), 3);
                Assert.Equal(85f, host.Player.GetStamina(), 3);
                Assert.Equal(100f, host.Player.GetEitr());
            }
        }

        [Fact]
        public void EachCastSummonsExactlyOneLevelOneSpiritThatFollowsTheCaster()
        {
            using (Host host = new Host())
            {
                host.Equip("JC_StaffSpiritWolf", 4);
                Character spirit = host.Cast().Single();
                Assert.Equal("JC_SpiritWolf(Clone)", spirit.name);
                Assert.Equal(1, spirit.GetLevel());
                Assert.Equal("Velsatix", Host.ZdoOf(spirit).GetString(ZDOVars.s_follow));
                Assert.Same(host.Player.gameObject, spirit.GetComponent<MonsterAI>().GetFollowTarget());
            }
        }

        [Fact]
        public void BoarAndWolfOwnersKeepAtMostTheStaffsQualityOfSpirits()
        {
            using (Host host = new Host())
            {
                // Quality 2 allows two boars, so the third cast leaves one too many; after the
                // frame step the oldest one has gone and compares equal to null.
                host.Equip("JC_StaffSpiritBoar", 2);
                Character oldest = host.Cast().Single();
                host.Cast();
                host.Cast();
                UnityEngine.EngineLoop.Step(0.1f);
                Assert.Equal(2, Host.Creatures("JC_SpiritBoar").Count);
                Assert.True(oldest == null);

                host.Equip("JC_StaffSpiritWolf", 1);
                host.Cast();
                host.Cast();
                UnityEngine.EngineLoop.Step(0.1f);
                Assert.Single(Host.Creatures("JC_SpiritWolf"));
            }
        }

        [Fact]
        public void OrdinaryStaffsUnregisteredNatureMagicAndEachStaffsStaminaSetting()
        {
            using (Host host = new Host())
            {
                // An ordinary Spirit Caller keeps its own cost and spawns.
                host.Equip("StaffSpiritCaller");
                Assert.Equal(2, host.Cast().Count);
                Assert.Equal((90f, 100f, 40f), (host.Player.GetHealth(), host.Player.GetStamina(), host.Player.GetEitr()));
            }

            PropertyInfo skillType = typeof(Plugin).GetProperty(nameof(Plugin.NatureMagicSkillType));
            using (Host host = new Host())
            {
                // Without Nature Magic the staff's prefab cost stands: the Spirit Caller's 10 % health.
                skillType.SetValue(null, Skills.SkillType.None);
                host.Equip("JC_StaffSpiritBoar");
                host.Cast();
                Assert.Equal((90f, 80f), (host.Player.GetHealth(), host.Player.GetStamina()));
            }

            string config = File.ReadAllText(Host.ConfigPath());
            int boar = config.IndexOf("Stamina Cost = 20");
            // "Stamina Cost = 20" is 17 characters long, so each edit replaces exactly the first
            // remaining occurrence; the second IndexOf then finds the next staff's entry.
            config = config.Remove(boar, 17).Insert(boar, "Stamina Cost = 30");
            int wolf = config.IndexOf("Stamina Cost = 20");
            File.WriteAllText(Host.ConfigPath(), config.Remove(wolf, 17).Insert(wolf, "Stamina Cost = 40"));
            using (Host host = new Host(keepConfig: true))
            {
                host.Equip("JC_StaffSpiritWolf");
                host.Cast();
                // The wolf cast takes 40 from 100, leaving 60; the bear cast then takes 30,
                // leaving 30.
                Assert.Equal(60f, host.Player.GetStamina());
                host.Equip("JC_StaffSpiritBear");
                host.Cast();
                Assert.Equal(30f, host.Player.GetStamina());
            }
        }
    }
}
