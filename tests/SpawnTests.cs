/*
 * Tests two plug-ins. One stops every kind of creature spawn inside an active shield dome; the
 * other replaces the damage multiplier of starred creatures. The spawn tests place points and
 * spawners at 3 m (inside) or 50 m (outside) from a dome at the origin. They call SpawnSystem,
 * SpawnArea, CreatureSpawner and CreatureKarmaManager directly. The damage tests set a level and
 * read the multiplier from the patched TrySelectDamageMultiplier.
 */
using BepInEx.Configuration;
using CreatureManager;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SpawnTests : World
    {
        private static readonly Vector3 Inside = new Vector3(3f, 0f, 0f);
        private static readonly Vector3 Outside = new Vector3(50f, 0f, 0f);

        private ShieldGenerator Dome()
        {
            // Active, at (0,0,0), radius 10.
            return Make<ShieldGenerator>();
        }

        [Fact]
        public void ActiveDomeBlocksEverySpawnInsideIt()
        {
            Dome();
            var spawnSystem = Make<SpawnSystem>();
            Vector3 point = Inside;
            Assert.False(spawnSystem.IsSpawnPointGood(ref point));
            point = Outside;
            Assert.True(spawnSystem.IsSpawnPointGood(ref point));

            // A SpawnArea at the origin lies inside the dome, so it finds no point.
            Assert.False(Make<SpawnArea>().FindSpawnPoint(null, out _));

            int creatures = Character.GetAllCharacters().Count;
            // A spawner inside returns null and adds no character. A spawner outside places the
            // creature exactly on its own position.
            Assert.Null(Make<CreatureSpawner>(Inside).Spawn());
            Assert.Equal(creatures, Character.GetAllCharacters().Count);
            ZNetView spawned = Make<CreatureSpawner>(Outside).Spawn();
            Assert.Equal(Outside, spawned.GetComponent<Character>().transform.position);

            // A karma spawn inside fails and leaves the creature out-parameter null.
            Assert.False(CreatureKarmaManager.TrySpawnCreature(Inside, out Character enforcer));
            Assert.Null(enforcer);
            Assert.True(CreatureKarmaManager.TrySpawnCreature(Outside, out enforcer));
            Assert.Equal("Enforcer", enforcer.name);
        }

        [Fact]
        public void InsideSpawnsGoThroughWhenDisabledOrNoDomeIsActive()
        {
            ShieldGenerator dome = Dome();
            var spawnSystem = Make<SpawnSystem>();
            Vector3 point = Inside;
            ConfigEntry<bool> enabled = Plugin<Calvario.ShieldGeneratorNoSpawn.Plugin>().Config.Bind("General", "Enabled", true, "");
            // Turning the setting off lets an inside point through. The finally block turns it
            // back on for the later tests.
            enabled.Value = false;
            try
            {
                Assert.True(spawnSystem.IsSpawnPointGood(ref point));
            }
            finally
            {
                enabled.Value = true;
            }
            // A dome that is not active blocks nothing, even with the setting on.
            dome.m_active = false;
            Assert.True(spawnSystem.IsSpawnPointGood(ref point));
            Assert.True(CreatureKarmaManager.TrySpawnCreature(Inside, out _));
        }

        [Fact]
        public void StarredCreatureDamageFollowsTheTieredCurve()
        {
            var creature = Make<Character>();
            creature.m_level = 16;
            Assert.True(CreatureLevelManager.TrySelectDamageMultiplier(creature, out float multiplier));
            // Level 16 gives 12.25 and level 41 gives 16.5. The second call's return value is
            // ignored, and only the multiplier is checked.
            Assert.Equal(12.25f, multiplier, 3);
            creature.m_level = 41;
            CreatureLevelManager.TrySelectDamageMultiplier(creature, out multiplier);
            Assert.Equal(16.5f, multiplier, 3);
        }

        [Fact]
        public void UnstarredCreatureAndPlayerKeepTheReplacementsMultiplier()
        {
            var creature = Make<Character>();
            CreatureLevelManager.TrySelectDamageMultiplier(creature, out float multiplier);
            // A creature at its default level gets 1, and a player at level 5 gets 5. The curve
            // only replaces the multiplier for starred creatures.
            Assert.Equal(1f, multiplier);
            var player = Make<Player>();
            player.m_level = 5;
            CreatureLevelManager.TrySelectDamageMultiplier(player, out multiplier);
            Assert.Equal(5f, multiplier);
        }
    }
}
