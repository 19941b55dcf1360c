/*
 * Tests the farming, scene-cleanup, ground-item cleanup and Second Life HUD plug-ins against the
 * shared world. Plant health is read after UpdateHealth. RemoveObjects is called on lists that
 * hold nulls and destroyed instances, and Settle first clears what earlier tests left behind. Item
 * lifetime is checked by running long frames. The HUD is checked by reading the GUI labels drawn
 * for a local player whose Second Life is cooling down.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CharacterProgressionMod.Skills;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldTests : World
    {
        [Fact]
        public void PlantStaysHealthyWhereverItGrows()
        {
            var plant = Make<Plant>();
            // The plant has a Swamp ground biome, a roof overhead and a second plant at the same
            // spot, and must still be Healthy.
            plant.m_groundBiome = "Swamp";
            plant.m_underRoof = true;
            Make<Plant>();
            plant.UpdateHealth(0.0);
            Assert.Equal(Plant.Status.Healthy, plant.m_status);
        }

        private static List<ZDO> Live()
        {
            // Keeps the ZDOs whose instance is not null under Unity's check, so destroyed objects
            // are left out.
            return ZNetScene.instance.m_instances.Where(pair => pair.Value != null).Select(pair => pair.Key).ToList();
        }

        /// <summary>
        /// A pass that clears what earlier tests left, so that a test sees only its own stale entries.
        /// </summary>
        private static void Settle()
        {
            ZNetScene.instance.RemoveObjects(Live(), new List<ZDO>());
        }

        [Fact]
        public void NullZdosAndDestroyedInstancesArePurgedBeforeRemoveObjects()
        {
            Settle();
            ZNetScene scene = ZNetScene.instance;
            ZDO live = Make<Plant>().GetComponent<ZNetView>().GetZDO();
            var stale = Make<Plant>();
            ZDO staleZdo = stale.GetComponent<ZNetView>().GetZDO();
            Object.Destroy(stale.gameObject);
            // The near list holds every live ZDO, a null and the destroyed plant's ZDO; the
            // distant list holds only a null.
            var near = new List<ZDO>(Live()) { null, staleZdo };
            var distant = new List<ZDO> { null };
            string log = Logged(() => scene.RemoveObjects(near, distant));
            // Nulls are taken out of both lists and the stale entry leaves the instance map. Only
            // the destroyed plant is counted as stale, so the log says 1.
            Assert.DoesNotContain(null, near);
            Assert.Empty(distant);
            Assert.False(scene.m_instances.ContainsKey(staleZdo));
            Assert.True(scene.m_instances.ContainsKey(live));
            Assert.Contains("Removed 1 stale ZNetScene instance reference(s) to prevent RemoveObjects lag.", log);
        }

        [Fact]
        public void NothingStaleLogsNothing()
        {
            Make<Plant>();
            Settle();
            // After Settle, a pass with only live entries writes no "stale" message.
            string log = Logged(() => ZNetScene.instance.RemoveObjects(Live(), new List<ZDO>()));
            Assert.DoesNotContain("stale", log);
        }

        private static ItemDrop Dropped()
        {
            return ItemDrop.DropItem(new ItemDrop.ItemData(), 1, Vector3.zero);
        }

        [Fact]
        public void LooseItemIsRemovedAfterItsLifetime()
        {
            ItemDrop item = Dropped();
            // By 9 min 9 s the item is still there. One more minute passes the default 10-minute
            // lifetime and removes it.
            Frames(9, 1f);
            Frames(9, 60f);
            Assert.True(item != null);
            Frames(1, 60f);
            Assert.True(item == null);
        }

        [Fact]
        public void TombstoneAndForeignItemsStayAndTheLifetimeSettingHolds()
        {
            var tombstone = Make<TombStone>();
            ItemDrop buried = Dropped();
            buried.transform.SetParent(tombstone.transform);
            ItemDrop foreign = Dropped();
            // Another peer owns this drop, so the local cleanup has to leave it alone.
            foreign.m_nview.GetZDO().SetOwner(ZNet.GetUID() + 1);
            ConfigEntry<float> lifetime = Plugin<Calvario.GroundItemCleanup.Plugin>().Config.Bind("General", "LifetimeMinutes", 10f, "");
            // With a 2-minute lifetime, the item survives 1 min 9 s and is gone after 2 min 9 s.
            // The buried and foreign drops survive 10 more minutes.
            lifetime.Value = 2f;
            try
            {
                ItemDrop item = Dropped();
                Frames(9, 1f);
                Frames(1, 60f);
                Assert.True(item != null);
                Frames(1, 60f);
                Assert.True(item == null);
                Frames(10, 60f);
                Assert.True(buried != null && foreign != null);
            }
            finally
            {
                lifetime.Value = 10f;
            }
        }

        private static (Rect position, string text, GUIStyle style)[] Hud()
        {
            return GUI.Labels.Where(label => label.text.StartsWith("Second Life")).ToArray();
        }

        private PlayerSkillProgression LocalPlayerInCooldown()
        {
            Player player = Make<Player>();
            Player.m_localPlayer = player;
            var progression = player.gameObject.AddComponent<PlayerSkillProgression>();
            // A cooldown of 3725 s is 62 min 5 s, so the label reads 62:05.
            progression.SecondLifeCooldownSeconds = 3725f;
            progression.UseSecondLife();
            return progression;
        }

        [Fact]
        public void SecondLifeCooldownIsShownOnTheHud()
        {
            LocalPlayerInCooldown();
            Frames(1, 0f);
            var label = Assert.Single(Hud());
            Assert.Equal("Second Life: 62:05", label.text);
            // Position, font size and colour are checked at a scale of 1.
            Assert.Equal(new Rect(18f, 300f, 320f, 36f), label.position);
            Assert.Equal(20, label.style.fontSize);
            Assert.Equal(new Color(1f, 0.83f, 0.25f), label.style.normal.textColor);

            // Moving network time forward by the full cooldown switches the label to READY and
            // changes its colour.
            ZNet.instance.m_netTime += 3725.0;
            Frames(1, 0f);
            label = Assert.Single(Hud());
            Assert.Equal("Second Life: READY", label.text);
            Assert.Equal(new Color(0.45f, 1f, 0.55f), label.style.normal.textColor);
        }

        [Fact]
        public void HudFollowsItsSettingsAndNeedsALocalPlayer()
        {
            var hud = Plugin<Calvario.SecondLifeCooldownHUD.SecondLifeCooldownHudPlugin>();
            Frames(1, 0f);
            // Without a local player nothing is drawn, even though the plug-in is running.
            Assert.Empty(Hud());

            LocalPlayerInCooldown();
            ConfigEntry<float> scale = hud.Config.Bind("HUD", "Scale", 1f, "");
            ConfigEntry<bool> enabled = hud.Config.Bind("HUD", "Enabled", true, "");
            scale.Value = 2f;
            try
            {
                Frames(1, 0f);
                // A scale of 2 doubles the font size from 20 to 40, and turning the setting off
                // hides the label.
                Assert.Equal(40, Assert.Single(Hud()).style.fontSize);
                enabled.Value = false;
                Frames(1, 0f);
                Assert.Empty(Hud());
            }
            finally
            {
                scale.Value = 1f;
                enabled.Value = true;
            }
        }
    }
}
