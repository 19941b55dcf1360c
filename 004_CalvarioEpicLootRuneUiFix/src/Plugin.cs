/*
 * Patches the Epic Loot rune UI at runtime so that its available-runes window draws above the rest
 * and takes clicks, and its enchant list scrolls with a vertical scrollbar. Awake finds the RuneUI
 * type by name in the loaded assemblies and resolves two fields and two methods by reflection.
 * Only when all four are found does it attach one postfix to both methods. The postfix gives the
 * window its own sorting canvas, raycaster and canvas group, masks the list's viewport, and hands
 * scrolling to a ManualRuneListScroller driven by a new or reused scrollbar, disabling any
 * ScrollRect. RuneUiLayerGuard then applies the sibling order and sorting again every frame.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx;
using HarmonyLib;

namespace Calvario.EpicLootRuneUiFix
{
    [BepInPlugin("calvario.epiclootruneuifix", "Epic Loot Rune UI Fix", "1.6.2")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sits on the viewport and moves the content itself. Each LateUpdate rebuilds the content
        /// layout, grows the content to fit its rows plus top padding, and sizes the bar to match.
        /// A bar value of 1 is the top.
        /// </summary>
        public sealed class ManualRuneListScroller : MonoBehaviour, IScrollHandler
        {
            /// <summary>
            /// Extra height added to the total, and how far the content is shifted up on the first
            /// frame.
            /// </summary>
            private const float TopRevealPadding = 36f;
            public RectTransform Content;
            public Scrollbar Bar;
            private RectTransform _viewport;
            /// <summary>
            /// Content y position at bar value 1, recorded once on the first frame.
            /// </summary>
            private float _topY;
            /// <summary>
            /// Height this scroller last gave the content, used to spot that the padding is already
            /// counted.
            /// </summary>
            private float _grownHeight;
            private bool _initialized;

            /// <summary>
            /// The viewport is this object's own RectTransform. If it isn't one, the field stays
            /// null and LateUpdate does nothing.
            /// </summary>
            private void Awake()
            {
                _viewport = transform as RectTransform;
            }

            private void LateUpdate()
            {
                if (Content == null || Bar == null || _viewport == null)
                {
                    return;
                }

                // The floor of 1 keeps the bar size division below from dividing by zero.
                float viewportHeight = Mathf.Max(1f, _viewport.rect.height);
                // The layout is rebuilt first so that rows added this frame count in the preferred
                // height.
                LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
                float preferredHeight = LayoutUtility.GetPreferredHeight(Content);
                float childrenHeight = 0f;
                if (Content.childCount > 0)
                {
                    Bounds childrenBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(Content);
                    childrenHeight = childrenBounds.size.y;
                }
                // The content's own rect counts in its height and in its child bounds. Once this
                // scroller has grown it, that rect holds the padding already, which is taken off again.
                float ownHeight = Mathf.Max(Content.rect.height, childrenHeight);
                // Example: the content was grown to 436 and now measures 436, so 36 is taken off
                // to give 400. Without this the padding would stack up again every frame.
                if (Mathf.Abs(ownHeight - _grownHeight) < 0.5f)
                {
                    ownHeight -= TopRevealPadding;
                }
                float intrinsicHeight = Mathf.Max(ownHeight, preferredHeight);
                // Example: viewport 300 and intrinsic 400 give a total of 436 and maxScroll 136.
                // Intrinsic 200 gives a total of 300 and maxScroll 0.
                float totalRuneHeight = Mathf.Max(viewportHeight, intrinsicHeight + TopRevealPadding);
                float maxScroll = Mathf.Max(0f, totalRuneHeight - viewportHeight);
                // The content only grows here, never shrinks. The 0.5 tolerance ignores float
                // noise.
                if (totalRuneHeight > Content.rect.height + 0.5f)
                {
                    Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalRuneHeight);
                    _grownHeight = totalRuneHeight;
                }

                // Runs once per component, so the listener is never added twice.
                if (!_initialized)
                {
                    _topY = Content.anchoredPosition.y + TopRevealPadding;
                    Content.anchoredPosition = new Vector2(Content.anchoredPosition.x, _topY);
                    // Sets the bar to the top without firing the listener, since the content was
                    // already placed at _topY by hand.
                    Bar.SetValueWithoutNotify(1f);
                    Bar.onValueChanged.AddListener(SetScrollValue);
                    _initialized = true;
                }

                // Example: 300 / 436 gives a handle about 0.69 of the bar.
                Bar.size = Mathf.Clamp01(viewportHeight / totalRuneHeight);
                Bar.interactable = maxScroll > 0.5f;
                Bar.gameObject.SetActive(true);
            }

            /// <summary>
            /// Raises the bar value by 0.32 per unit of wheel delta, clamped to 0..1. Setting
            /// Bar.value fires onValueChanged, which calls SetScrollValue to move the content.
            /// </summary>
            public void OnScroll(PointerEventData eventData)
            {
                if (Bar == null || !Bar.interactable)
                {
                    return;
                }
                Bar.value = Mathf.Clamp01(Bar.value + eventData.scrollDelta.y * 0.32f);
            }

            /// <summary>
            /// Maps value 1 to _topY and value 0 to _topY plus maxScroll. Example: maxScroll 136
            /// and value 0.5 give _topY + 68. It uses the current rect heights, not the values
            /// LateUpdate worked out.
            /// </summary>
            private void SetScrollValue(float value)
            {
                if (Content == null || _viewport == null)
                {
                    return;
                }
                float maxScroll = Mathf.Max(0f, Content.rect.height - _viewport.rect.height);
                Content.anchoredPosition = new Vector2(Content.anchoredPosition.x, _topY + ((1f - value) * maxScroll));
            }
        }

        /// <summary>
        /// Every frame, puts the window back as last sibling and sets its sorting to the parent's
        /// plus 1000, so it stays on top even if the order changes after the postfix.
        /// </summary>
        public sealed class RuneUiLayerGuard : MonoBehaviour
        {
            public Transform Window;
            public Canvas WindowCanvas;
            public Canvas ParentCanvas;

            private void LateUpdate()
            {
                if (Window != null)
                {
                    Window.SetAsLastSibling();
                }
                if (WindowCanvas != null)
                {
                    WindowCanvas.overrideSorting = true;
                    // With no parent canvas the order is 1000.
                    WindowCanvas.sortingOrder = (ParentCanvas != null ? ParentCanvas.sortingOrder : 0) + 1000;
                }
            }
        }

        /// <summary>
        /// Resolved once in Awake. The postfix reads them without null checks, and this holds
        /// because it is only patched in after both are found.
        /// </summary>
        private static FieldInfo _availableRunesWindow;
        private static FieldInfo _enchantList;

        private void Awake()
        {
            // The hard dependency declared above makes BepInEx load Epic Loot before this plugin,
            // so its types can be searched here.
            Type runeUiType = FindType("EpicLoot_UnityLib.RuneUI");
            if (runeUiType == null)
            {
                Logger.LogError("EpicLoot RuneUI type was not found; UI fix was not applied.");
                return;
            }
            _availableRunesWindow = AccessTools.Field(runeUiType, "AvailableRunesWindow");
            _enchantList = AccessTools.Field(runeUiType, "EnchantList");
            MethodInfo onEnable = AccessTools.Method(runeUiType, "OnEnable");
            MethodInfo rebuild = AccessTools.Method(runeUiType, "UpdateDisplayAvailableOverwriteEnchantments");
            if (_availableRunesWindow == null || _enchantList == null || onEnable == null || rebuild == null)
            {
                Logger.LogError("EpicLoot RuneUI layout members were not found; UI fix was not applied.");
                return;
            }
            // Looked up by name because the postfix is private and static.
            HarmonyMethod postfix = new HarmonyMethod(typeof(Plugin).GetMethod("FixRuneUiPostfix", BindingFlags.Static | BindingFlags.NonPublic));
            Harmony harmony = new Harmony("calvario.epiclootruneuifix");
            // The same postfix runs when the UI is enabled and after each list rebuild. Running it
            // many times is harmless because it reuses components it already added.
            harmony.Patch(onEnable, postfix: postfix);
            harmony.Patch(rebuild, postfix: postfix);
            Logger.LogInfo("EpicLoot rune overwrite panel click-layer fix applied.");
        }

        /// <summary>
        /// Returns the first match in the order the assemblies come back, or null. GetType with
        /// false returns null rather than throwing.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = assembly.GetType(fullName, false);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Harmony fills __instance with the patched RuneUI object.
        /// </summary>
        private static void FixRuneUiPostfix(object __instance)
        {
            GameObject window = _availableRunesWindow.GetValue(__instance) as GameObject;
            if (window == null)
            {
                return;
            }
            // May be null. FindViewport then returns null and all scroll setup is skipped.
            RectTransform list = _enchantList.GetValue(__instance) as RectTransform;

            window.transform.SetAsLastSibling();
            // The search starts at the parent so the window's own canvas isn't picked up.
            Canvas parentCanvas = window.transform.parent != null ? window.transform.parent.GetComponentInParent<Canvas>() : null;
            Canvas canvas = window.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = window.AddComponent<Canvas>();
            }
            canvas.overrideSorting = true;
            canvas.sortingOrder = (parentCanvas != null ? parentCanvas.sortingOrder : 0) + 1000;
            // A nested canvas needs its own GraphicRaycaster for its graphics to receive pointer
            // events.
            if (window.GetComponent<GraphicRaycaster>() == null)
            {
                window.AddComponent<GraphicRaycaster>();
            }
            CanvasGroup group = window.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = window.AddComponent<CanvasGroup>();
            }
            group.interactable = true;
            group.blocksRaycasts = true;

            RectTransform viewport = FindViewport(list);
            if (viewport != null)
            {
                if (viewport.GetComponent<RectMask2D>() == null)
                {
                    viewport.gameObject.AddComponent<RectMask2D>();
                }
                // Configured even though EnsureVerticalScrollbar disables it later. Its
                // verticalScrollbar is still how later calls find the bar.
                ScrollRect scrollRect = list.GetComponentInParent<ScrollRect>();
                if (scrollRect != null)
                {
                    scrollRect.viewport = viewport;
                    scrollRect.content = list;
                    scrollRect.horizontal = false;
                    scrollRect.vertical = true;
                    scrollRect.movementType = ScrollRect.MovementType.Clamped;
                    scrollRect.scrollSensitivity = 32f;
                }
                EnsureVerticalScrollbar(scrollRect, viewport, list);
            }
            RuneUiLayerGuard guard = window.GetComponent<RuneUiLayerGuard>();
            if (guard == null)
            {
                guard = window.AddComponent<RuneUiLayerGuard>();
            }
            guard.Window = window.transform;
            guard.WindowCanvas = canvas;
            guard.ParentCanvas = parentCanvas;
        }

        /// <summary>
        /// Walks up from the content's parent. It returns the first ancestor whose name holds
        /// "viewport", that has a Mask or RectMask2D, or that has a ScrollRect. If none matches, it
        /// returns the direct parent.
        /// </summary>
        private static RectTransform FindViewport(RectTransform content)
        {
            if (content == null)
            {
                return null;
            }
            for (Transform cursor = content.parent; cursor != null; cursor = cursor.parent)
            {
                RectTransform candidate = cursor as RectTransform;
                if (candidate != null && (cursor.name.IndexOf("viewport", StringComparison.OrdinalIgnoreCase) >= 0 || cursor.GetComponent<Mask>() != null || cursor.GetComponent<RectMask2D>() != null))
                {
                    return candidate;
                }
                if (cursor.GetComponent<ScrollRect>() != null)
                {
                    return candidate;
                }
            }
            return content.parent as RectTransform;
        }

        private static void EnsureVerticalScrollbar(ScrollRect scrollRect, RectTransform viewport, RectTransform content)
        {
            if (viewport == null || content == null)
            {
                return;
            }

            // A clear Image makes the whole viewport a raycast target, so wheel events reach the
            // scroller even over empty space.
            Image viewportImage = viewport.GetComponent<Image>();
            if (viewportImage == null)
            {
                viewportImage = viewport.gameObject.AddComponent<Image>();
                viewportImage.color = Color.clear;
            }
            viewportImage.raycastTarget = true;

            ManualRuneListScroller manual = viewport.GetComponent<ManualRuneListScroller>();
            // Without a ScrollRect to hold it, the bar made by an earlier call is found on the scroller.
            Scrollbar bar = scrollRect != null ? scrollRect.verticalScrollbar : (manual != null ? manual.Bar : null);
            if (bar == null)
            {
                // Pinned to the right edge at full height: 12 wide, 2 in from the edge, and 4
                // shorter than the viewport.
                const string barName = "CalvarioVerticalScrollbar";
                GameObject barObject = new GameObject(barName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Scrollbar));
                RectTransform barRoot = barObject.GetComponent<RectTransform>();
                barRoot.SetParent(viewport, false);
                barRoot.anchorMin = new Vector2(1f, 0f);
                barRoot.anchorMax = new Vector2(1f, 1f);
                barRoot.pivot = new Vector2(1f, 0.5f);
                barRoot.anchoredPosition = new Vector2(-2f, 0f);
                barRoot.sizeDelta = new Vector2(12f, -4f);
                Image barImage = barObject.GetComponent<Image>();
                barImage.color = new Color(0.08f, 0.06f, 0.04f, 0.85f);

                GameObject handleObject = new GameObject("Handle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                RectTransform handle = handleObject.GetComponent<RectTransform>();
                handle.SetParent(barRoot, false);
                handle.anchorMin = Vector2.zero;
                handle.anchorMax = Vector2.one;
                handle.offsetMin = new Vector2(2f, 2f);
                handle.offsetMax = new Vector2(-2f, -2f);
                Image handleImage = handleObject.GetComponent<Image>();
                handleImage.color = new Color(1f, 0.55f, 0.08f, 1f);

                bar = barObject.GetComponent<Scrollbar>();
                bar.handleRect = handle;
                bar.targetGraphic = handleImage;
                // BottomToTop makes value 1 the top, which matches the mapping in SetScrollValue.
                bar.direction = Scrollbar.Direction.BottomToTop;
                // Turning navigation off keeps keyboard and gamepad focus off the bar.
                bar.navigation = new Navigation { mode = Navigation.Mode.None };
                if (scrollRect != null)
                {
                    scrollRect.verticalScrollbar = bar;
                    scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
                    scrollRect.verticalScrollbarSpacing = 2f;
                }
            }
            bar.gameObject.SetActive(true);
            bar.interactable = true;
            if (scrollRect != null)
            {
                // With the ScrollRect off, the manual scroller is the only thing that moves the
                // content.
                scrollRect.enabled = false;
            }

            if (manual == null)
            {
                manual = viewport.gameObject.AddComponent<ManualRuneListScroller>();
            }
            // Assigned on every call so that a replaced list or bar is picked up.
            manual.Content = content;
            manual.Bar = bar;
        }
    }
}
