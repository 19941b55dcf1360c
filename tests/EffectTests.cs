/*
 * Checks that the stamina, resistance and movement-speed caps and the damage floor change the
 * values Epic Loot effects produce. Each test equips a fresh player, reads the patched getters and
 * compares them with the capped or floored numbers. Tests that change a plug-in setting put it
 * back in a finally block, because the world and its settings live for the whole run.
 */
using BepInEx.Configuration;
using EpicLoot.MagicItemEffects;
using Xunit;

namespace Tests
{
    public class EffectTests : World
    {
        /// <summary>
        /// Equips every given item on a new player; Make registers the player so that Dispose
        /// removes it after the test.
        /// </summary>
        private Player Wearing(params ItemDrop.ItemData[] items)
        {
            var player = Make<Player>();
            foreach (ItemDrop.ItemData item in items)
            {
                player.EquipItem(item);
            }
            return player;
        }

        /// <summary>
        /// Sets the same modifier on all four stamina kinds, so one item can test the run, jump,
        /// dodge and block getters together.
        /// </summary>
        private static ItemDrop.ItemData StaminaGear(float modifier)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_runStaminaModifier = modifier;
            item.m_shared.m_jumpStaminaModifier = modifier;
            item.m_shared.m_dodgeStaminaModifier = modifier;
            item.m_shared.m_blockStaminaModifier = modifier;
            return item;
        }

        [Fact]
        public void StaminaReductionsAreCappedAtSeventyFivePercent()
        {
            // Worn together, the -0.5 and -0.4 pieces go past -0.75, so each of the four getters
            // is expected to return the cap. The 90% attack-stamina effect leaves a cost factor of
            // 0.25, not 0.1.
            Player player = Wearing(StaminaGear(-0.5f), StaminaGear(-0.4f), Magic("ModifyAttackStaminaUse", 90f));
            Assert.Equal(-0.75f, player.GetEquipmentRunStaminaModifier(), 4);
            Assert.Equal(-0.75f, player.GetEquipmentJumpStaminaModifier(), 4);
            Assert.Equal(-0.75f, player.GetEquipmentDodgeStaminaModifier(), 4);
            Assert.Equal(-0.75f, player.GetEquipmentBlockStaminaModifier(), 4);
            Assert.Equal(0.25f, ModifyAttackCosts.GetModifyAttackValue(player, "ModifyAttackStaminaUse"), 4);

            // The same floor applies to bow draw: a drain of 10 under a 90% reduction comes out as
            // 10 × 0.25 = 2.5.
            ItemDrop.ItemData bow = Magic("ModifyDrawStaminaUse", 90f);
            bow.m_shared.m_attack.m_drawStaminaDrain = 10f;
            Assert.Equal(2.5f, bow.GetDrawStaminaDrain(), 4);
        }

        [Fact]
        public void OtherAttackEffectsAndDrainlessItemsAreNotFloored()
        {
            Player player = Wearing(Magic("ModifyAttackEitrUse", 90f));
            // Eitr use is not floored, so a 90% reduction leaves 1 - 0.9 = 0.1. An item with zero
            // draw drain stays at zero instead of being raised.
            Assert.Equal(0.1f, ModifyAttackCosts.GetModifyAttackValue(player, "ModifyAttackEitrUse"), 4);
            Assert.Equal(0f, Magic("ModifyDrawStaminaUse", 90f).GetDrawStaminaDrain());
        }

        [Fact]
        public void ResistanceIsCappedAtTheSetting()
        {
            // Fire totals 60 + 50 = 110 and is cut to the 75 setting, which gives 1 - 0.75 = 0.25.
            // Frost at 50 is under the cap and gives 0.5.
            Player player = Wearing(Magic("AddFireResistancePercentage", 60f), Magic("AddFireResistancePercentage", 50f), Magic("AddFrostResistancePercentage", 50f));
            Assert.Equal(0.25f, ModifyResistance.GetCappedResistanceValue(player, "AddFireResistancePercentage", 100f), 4);
            Assert.Equal(0.5f, ModifyResistance.GetCappedResistanceValue(player, "AddFrostResistancePercentage", 100f), 4);

            // Bind with an existing section and key returns the entry the plug-in already uses, so
            // setting Value changes the live cap. Raised to 90, fire gives 1 - 0.9 = 0.1.
            ConfigEntry<float> maximum = Plugin<Calvario.EpicLootResistanceCap.Plugin>().Config.Bind("General", "MaximumResistancePercent", 75f, "");
            maximum.Value = 90f;
            try
            {
                Assert.Equal(0.1f, ModifyResistance.GetCappedResistanceValue(player, "AddFireResistancePercentage", 100f), 4);
            }
            finally
            {
                maximum.Value = 75f;
            }
        }

        private float HealthLost(Character target, Character attacker, float damage)
        {
            // With armor at 100, a 40-point hit costs the allied cases below nothing. Any health a
            // hostile hit removes therefore comes from the floor alone.
            target.m_armor = 100f;
            float before = target.m_health;
            target.RPC_Damage(0L, new HitData { m_damage = { m_damage = damage }, m_attacker = attacker });
            return before - target.m_health;
        }

        [Fact]
        public void HostileMonstersAlwaysDealTheDamageFloor()
        {
            var monster = Make<Character>();
            // The floor depends on the raw damage: a hit of 40 costs 2 health and a hit of 10
            // costs 1.
            Assert.Equal(2f, HealthLost(Make<Player>(), monster, 40f), 4);
            Assert.Equal(1f, HealthLost(Make<Player>(), monster, 10f), 4);
        }

        [Fact]
        public void AlliedAttackersAndNonPlayerTargetsGetNoFloor()
        {
            var tamed = Make<Character>();
            tamed.m_tamed = true;
            var summoned = Make<Character>();
            summoned.m_faction = Character.Faction.PlayerSpawned;
            // Tamed and player-spawned attackers, another player as attacker, and a non-player
            // target all lose nothing. The floor only applies to a hostile monster hitting a
            // player.
            Assert.Equal(0f, HealthLost(Make<Player>(), tamed, 40f));
            Assert.Equal(0f, HealthLost(Make<Player>(), summoned, 40f));
            Assert.Equal(0f, HealthLost(Make<Player>(), Make<Player>(), 40f));
            Assert.Equal(0f, HealthLost(Make<Character>(), Make<Character>(), 40f));
        }

        [Fact]
        public void MovementSpeedBonusIsCappedAtSeventyFivePercent()
        {
            // The effect value is a percentage turned into a fraction: 30 gives 0.3, while 120 is
            // cut to 0.75.
            Assert.Equal(0.75f, ModifyMovementSpeed.GetModifyMovementSpeedAmount(Wearing(Magic("ModifyMovementSpeed", 120f))), 4);
            Assert.Equal(0.3f, ModifyMovementSpeed.GetModifyMovementSpeedAmount(Wearing(Magic("ModifyMovementSpeed", 30f))), 4);
        }
    }
}
