// Small working replacement for EpicLoot's rune overwrite window: a window under the UI canvas
// holding a scroll view whose viewport lists one row per available rune.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    public class InventoryItemListElement
    {
        public ItemDrop.ItemData Item;
    }

    public class RuneUI : MonoBehaviour
    {
        public const float RowHeight = 40f;
        public GameObject AvailableRunesWindow;
        public RectTransform EnchantList;
        public List<string> AvailableRunes = new List<string>();

        private void Awake()
        {
            AvailableRunesWindow = new GameObject("AvailableRunesWindow", typeof(RectTransform));
            var window = (RectTransform)AvailableRunesWindow.transform;
            window.SetParent(transform, false);
            window.sizeDelta = new Vector2(400f, 360f);
            RectTransform scrollView = Child("Scroll View", window, typeof(ScrollRect));
            scrollView.sizeDelta = new Vector2(0f, -60f);
            RectTransform viewport = Child("Viewport", scrollView);
            EnchantList = Child("EnchantList", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            EnchantList.anchorMin = new Vector2(0f, 1f);
            EnchantList.pivot = new Vector2(0.5f, 1f);
            EnchantList.sizeDelta = Vector2.zero;
            ScrollRect scroll = scrollView.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = EnchantList;
        }

        /// <summary>
        /// A child that fills its parent.
        /// </summary>
        private static RectTransform Child(string name, Transform parent, params System.Type[] components)
        {
            var child = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            child.SetParent(parent, false);
            child.anchorMin = Vector2.zero;
            child.anchorMax = Vector2.one;
            child.sizeDelta = Vector2.zero;
            foreach (System.Type type in components)
            {
                child.gameObject.AddComponent(type);
            }
            return child;
        }

        private void OnEnable()
        {
            AvailableRunesWindow.SetActive(true);
            UpdateDisplayAvailableOverwriteEnchantments();
        }

        public void UpdateDisplayAvailableOverwriteEnchantments()
        {
            while (EnchantList.childCount > 0)
            {
                Destroy(EnchantList.GetChild(0).gameObject);
            }
            foreach (string rune in AvailableRunes)
            {
                var row = (RectTransform)new GameObject(rune, typeof(RectTransform), typeof(Image)).transform;
                row.SetParent(EnchantList, false);
                row.sizeDelta = new Vector2(0f, RowHeight);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(EnchantList);
        }
    }
}
