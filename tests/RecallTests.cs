/*
 * Tests two plug-ins that act on Epic Loot's weapon recall. One locks a recalled drop to its
 * thrower for a set time. The other draws a compass label that points the local player to their
 * recalled weapon. Recall builds a drop and a projectile owned by the thrower and then calls the
 * patched IssueItemRecall. Drawn reads the GUI labels that were drawn, and the lock is checked by
 * moving ZNet's network time forward.
 */
using System.Linq;
using BepInEx.Configuration;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RecallTests : World
    {
        /// <summary>
        /// The coordinates are the Thrown position rounded: 123.6 becomes 124 and -56.2 becomes
        /// -56.
        /// </summary>
        private const string Hint = "Recall Weapon · X 124  Z -56";
        private static readonly Vector3 Thrown = new Vector3(123.6f, 0f, -56.2f);

        private ItemDrop Recall(Player thrower, Vector3 at)
        {
            ItemDrop weapon = ItemDrop.DropItem(new ItemDrop.ItemData(), 1, at);
            var projectile = Make<Projectile>();
            projectile.m_owner = thrower;
            RecallWeapon_Projectile_SpawnOnHit_Patch.IssueItemRecall(weapon, projectile);
            return weapon;
        }

        private static string[] Drawn()
        {
            return GUI.Labels.Select(label => label.text).ToArray();
        }

        [Fact]
        public void RecalledWeaponIsLockedToItsThrower()
        {
            Player thrower = Make<Player>(new Vector3(1000f, 0f, 0f));
            Player other = Make<Player>();
            ItemDrop sword = Recall(thrower, Vector3.zero);
            // Another player can neither Interact with the drop nor Pickup it. The drop survives
            // (Unity's != null) and their inventory stays empty.
            Assert.False(sword.Interact(other, false, false));
            Assert.Equal("This recalled weapon belongs to another Viking.", other.m_lastMessage);
            sword.Pickup(other);
            Assert.True(sword != null);
            Assert.Empty(other.GetInventory().GetAllItems());
            Assert.True(sword.Interact(thrower, false, false));
            Assert.Contains(sword.m_itemData, thrower.GetInventory().GetAllItems());

            ItemDrop axe = Recall(thrower, Vector3.zero);
            // Moving network time 31 s forward passes the default 30-second lock, so the second
            // drop opens to anyone.
            ZNet.instance.m_netTime += 31.0;
            Assert.True(axe.Interact(other, false, false));
            Assert.Contains(axe.m_itemData, other.GetInventory().GetAllItems());
        }

        [Fact]
        public void UnrecalledItemsAreOpenAndTheLockLastsAsSet()
        {
            Player thrower = Make<Player>(new Vector3(1000f, 0f, 0f));
            Player other = Make<Player>();
            // A drop that was never recalled is open to any player from the start.
            Assert.True(ItemDrop.DropItem(new ItemDrop.ItemData(), 1, Vector3.zero).Interact(other, false, false));

            ConfigEntry<int> seconds = Plugin<Calvario.EpicLootRecallOwnerLock.Plugin>().Config.Bind("General", "OwnerLockSeconds", 30, "");
            seconds.Value = 5;
            try
            {
                ItemDrop sword = Recall(thrower, Vector3.zero);
                // With the lock at 5 s, the drop is still locked after 4 s and open after 6 s.
                ZNet.instance.m_netTime += 4.0;
                Assert.False(sword.Interact(other, false, false));
                ZNet.instance.m_netTime += 2.0;
                Assert.True(sword.Interact(other, false, false));
            }
            finally
            {
                seconds.Value = 30;
            }
        }

        /// <summary>
        /// The local player's weapon recalled 40 m away, after one frame.
        /// </summary>
        private ItemDrop RecallOfLocalPlayer(out Player player)
        {
            // The player stands 40 m west of the drop so that the first label reads "40 m".
            player = Make<Player>(Thrown - new Vector3(40f, 0f, 0f));
            Player.m_localPlayer = player;
            ItemDrop weapon = Recall(player, Thrown);
            Frames(1, 0.001f);
            return weapon;
        }

        [Fact]
        public void CompassPointsToTheRecalledWeaponUntilItIsBack()
        {
            ItemDrop weapon = RecallOfLocalPlayer(out Player player);
            // After 1 s of frames the distance is 20 m. After 1.2 s more the drop is gone and its
            // item is in the thrower's inventory, and no label with "^" is drawn.
            Assert.Contains(Hint, Drawn());
            Assert.Contains("40 m", Drawn());
            Frames(50, 0.02f);
            Assert.Contains("20 m", Drawn());
            Frames(60, 0.02f);
            Assert.True(weapon == null);
            Assert.Contains(weapon.m_itemData, player.GetInventory().GetAllItems());
            Assert.DoesNotContain("^", Drawn());
        }

        [Fact]
        public void VanishedWeaponShowsItsLastKnownSpotUntilTheTimeout()
        {
            ItemDrop weapon = RecallOfLocalPlayer(out _);
            // Once the drop is destroyed, the label switches to its last known place. A single
            // 30-minute frame passes the timeout and clears it.
            ZNetScene.instance.Destroy(weapon.gameObject);
            Frames(10, 0.02f);
            Assert.Contains(Hint + " · LAST KNOWN", Drawn());
            Frames(1, 30f * 60f);
            Assert.DoesNotContain("^", Drawn());
        }

        [Fact]
        public void RecallThrownByAnotherPlayerIsNotTracked()
        {
            Player.m_localPlayer = Make<Player>();
            // The recall belongs to a player who is not the local one, so nothing is drawn for it.
            Recall(Make<Player>(Thrown - new Vector3(40f, 0f, 0f)), Thrown);
            Frames(1, 0.02f);
            Assert.DoesNotContain("^", Drawn());
        }
    }
}
