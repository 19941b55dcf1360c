/*
 * Tests two Epic Loot fixes. Boss ragdoll loot drops once together with a magic item, and the rune
 * window is layered and scrolls correctly. Ragdoll and RuneWindow build the objects, Dropped
 * counts new ItemDrops, and ScrollParts finds the scroll controls that the fix adds. Some tests
 * switch the window off and on to run OnEnable, then rebuild the list to check that repeating
 * these steps adds no duplicate components.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Scroller = Calvario.EpicLootRuneUiFix.Plugin.ManualRuneListScroller;

namespace Tests
{
    public class LootUiTests : World
    {
        private Ragdoll Ragdoll()
        {
            // The ragdoll holds one trophy, so any second drop has to come from the magic-item
            // roll.
            var ragdoll = Make<Ragdoll>();
            var trophy = new ItemDrop.ItemData();
            trophy.m_shared.m_name = "TrophyEikthyr";
            ragdoll.m_dropItems.Add(trophy);
            return ragdoll;
        }

        private static int Dropped(Ragdoll ragdoll)
        {
            // Counts the ItemDrop instances that exist before and after SpawnLoot, so only what
            // this call created is counted.
            int before = ItemDrop.s_instances.Count;
            ragdoll.SpawnLoot(Vector3.zero);
            return ItemDrop.s_instances.Count - before;
        }

        [Fact]
        public void RagdollLootDropsOnceWithItsMagicItem()
        {
            Ragdoll ragdoll = Ragdoll();
            // The first call drops the trophy and exactly one magic item. A second call on the
            // same ragdoll drops nothing.
            Assert.Equal(2, Dropped(ragdoll));
            Assert.Single(ItemDrop.s_instances, drop => drop.m_itemData.m_shared.m_name == "TrophyEikthyr");
            Assert.Single(ItemDrop.s_instances, drop => drop.m_itemData.GetMagicItem() != null);
            Assert.Equal(0, Dropped(ragdoll));
        }

        [Fact]
        public void ForeignRagdollDropsNothingAndOneWithoutNetworkDropsEachTime()
        {
            Ragdoll foreign = Ragdoll();
            // When another peer owns the ZDO, this peer drops nothing. After ResetZDO, every call
            // drops both items again, so nothing stops a repeat.
            foreign.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.GetUID() + 1);
            Assert.Equal(0, Dropped(foreign));
            Ragdoll local = Ragdoll();
            local.GetComponent<ZNetView>().ResetZDO();
            Assert.Equal(2, Dropped(local));
            Assert.Equal(2, Dropped(local));
        }

        private RuneUI RuneWindow(int runes)
        {
            var canvas = Make<Canvas>();
            canvas.gameObject.AddComponent<RectTransform>();
            // The base sorting order of 5 is what the window's own canvas order of 1005 is checked
            // against later.
            canvas.sortingOrder = 5;
            var ui = canvas.gameObject.AddComponent<RuneUI>();
            // Fills the list with the names Rune1 to RuneN and then builds the display from them.
            ui.AvailableRunes.AddRange(Enumerable.Range(1, runes).Select(rune => "Rune" + rune));
            ui.UpdateDisplayAvailableOverwriteEnchantments();
            return ui;
        }

        [Fact]
        public void RuneWindowIsDrawnAndClickedAboveOtherLayers()
        {
            RuneUI ui = RuneWindow(3);
            Transform window = ui.AvailableRunesWindow.transform;
            var other = new GameObject("Inventory", typeof(RectTransform));
            other.transform.SetParent(ui.transform, false);
            // Switching the component off and on runs OnEnable, where the window is raised above
            // the sibling that was just added.
            ui.enabled = false;
            ui.enabled = true;
            Assert.Equal(window.parent.childCount - 1, window.GetSiblingIndex());
            Canvas canvas = window.GetComponent<Canvas>();
            Assert.True(canvas.overrideSorting);
            // The window gets its own overriding canvas, 1000 above the parent's 5, plus a
            // raycaster and an interactable group so that clicks reach it.
            Assert.Equal(1005, canvas.sortingOrder);
            Assert.NotNull(window.GetComponent<GraphicRaycaster>());
            CanvasGroup group = window.GetComponent<CanvasGroup>();
            Assert.True(group.interactable && group.blocksRaycasts);

            // Another sibling is moved on top; after one frame the window must be last again, so
            // the fix keeps re-applying the order.
            other.transform.SetAsLastSibling();
            Frames(1, 0.02f);
            Assert.Equal(window.parent.childCount - 1, window.GetSiblingIndex());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShowingAndRebuildingAgainAddsNoSecondComponents(bool withoutScrollRect)
        {
            RuneUI ui = RuneWindow(3);
            if (withoutScrollRect)
            {
                // Covers the case where the list has no ScrollRect at all, which must still add
                // only one set of components.
                Object.Destroy(ui.EnchantList.GetComponentInParent<ScrollRect>());
            }
            ui.enabled = false;
            ui.enabled = true;
            ui.UpdateDisplayAvailableOverwriteEnchantments();
            GameObject window = ui.AvailableRunesWindow;
            // After a second OnEnable and a rebuild, each added component exists once and the
            // viewport still has two children.
            Assert.Single(window.GetComponents<Canvas>());
            Assert.Single(window.GetComponents<GraphicRaycaster>());
            Assert.Single(window.GetComponents<Calvario.EpicLootRuneUiFix.Plugin.RuneUiLayerGuard>());
            Transform viewport = ui.EnchantList.parent;
            Assert.Single(viewport.gameObject.GetComponents<Scroller>());
            Assert.Equal(2, viewport.childCount);
        }

        private static (Scroller scroller, Scrollbar bar) ScrollParts(RuneUI ui)
        {
            Transform viewport = ui.EnchantList.parent;
            // The scroller sits on the list's parent (the viewport). The bar is the vertical
            // scrollbar of the ScrollRect above the list.
            return (viewport.GetComponent<Scroller>(), ui.EnchantList.GetComponentInParent<ScrollRect>().verticalScrollbar);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LongRuneListScrollsWithBarAndWheel(bool fixedHeightList)
        {
            RuneUI ui = RuneWindow(12);
            if (fixedHeightList)
            {
                // Removing the ContentSizeFitter checks that the list scrolls the same way when
                // its height is not fitted to its content.
                Object.Destroy(ui.EnchantList.GetComponent<ContentSizeFitter>());
            }
            Frames(3, 0.02f);
            (Scroller scroller, Scrollbar bar) = ScrollParts(ui);
            Assert.True(bar.gameObject.activeSelf && bar.interactable);
            // Twelve runes overflow the view, so the bar is shown, is interactable, and its size
            // is 300 / 516.
            Assert.Equal(300f / (480f + 36f), bar.size, 4);
            float top = ui.EnchantList.anchoredPosition.y;
            // One wheel notch down moves the value from 1 to 0.68. The list moves up by 0.32 ×
            // 216, where 216 is 516 - 300, the part that does not fit.
            scroller.OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, -1f) });
            Assert.Equal(0.68f, bar.value, 4);
            Assert.Equal(top + 0.32f * 216f, ui.EnchantList.anchoredPosition.y, 3);
        }

        [Fact]
        public void ShortRuneListDoesNotScroll()
        {
            RuneUI ui = RuneWindow(3);
            Frames(1, 0.02f);
            (Scroller scroller, Scrollbar bar) = ScrollParts(ui);
            // Three runes fit in the view, so the bar is inactive. The wheel leaves the value at 1
            // and the list where it was.
            Assert.False(bar.interactable);
            float top = ui.EnchantList.anchoredPosition.y;
            scroller.OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, -1f) });
            Assert.Equal(1f, bar.value);
            Assert.Equal(top, ui.EnchantList.anchoredPosition.y);
        }

        [Fact]
        public void DisenchantKeepsTheItemAndGivesNoMaterials()
        {
            var player = Make<Player>();
            ItemDrop.ItemData sword = Magic("ModifyMovementSpeed", 10f);
            player.GetInventory().AddItem(sword);
            // Disenchanting returns no materials, rolls no bonus, and leaves the item in the
            // inventory.
            Assert.Empty(EnchantingUIController.DisenchantItem(sword, out bool bonusRolled));
            Assert.False(bonusRolled);
            Assert.Contains(sword, player.GetInventory().GetAllItems());
        }
    }
}
