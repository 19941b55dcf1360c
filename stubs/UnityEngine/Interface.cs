// Stand-in for the Unity engine's interface pieces: rect transforms and layout, immediate-mode GUI,
// uGUI components (UnityEngine.UI), pointer events (UnityEngine.EventSystems) and events (UnityEngine.Events).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        private Rect ParentRect
        {
            get { return parent is RectTransform rect ? rect.rect : default; }
        }

        public Rect rect
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 size = Vector2.Scale(parentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// Where the pivot stands in the parent's rect, measured from the parent's pivot.
        /// </summary>
        internal Vector2 PivotInParent
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return parentRect.min + Vector2.Scale(parentRect.size, anchor) + anchoredPosition;
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta = sizeDelta - change;
                anchoredPosition = anchoredPosition + Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta = sizeDelta + change;
                anchoredPosition = anchoredPosition + Vector2.Scale(change, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect parentRect = ParentRect;
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size - parentRect.width * (anchorMax.x - anchorMin.x);
            }
            else
            {
                sizeDelta.y = size - parentRect.height * (anchorMax.y - anchorMin.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The bounds of the transform's own rect and of every active rect below it, in its space.
        /// </summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans)
        {
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            Extend(trans, Vector2.zero, ref min, ref max);
            if (min.x > max.x)
            {
                return default;
            }
            return new Bounds(new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, 0f), new Vector3(max.x - min.x, max.y - min.y, 0f));
        }

        private static void Extend(Transform node, Vector2 offset, ref Vector2 min, ref Vector2 max)
        {
            if (node is RectTransform rectTransform)
            {
                Rect rect = rectTransform.rect;
                min = new Vector2(Mathf.Min(min.x, offset.x + rect.x), Mathf.Min(min.y, offset.y + rect.y));
                max = new Vector2(Mathf.Max(max.x, offset.x + rect.max.x), Mathf.Max(max.y, offset.y + rect.max.y));
            }
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                if (child.gameObject.activeSelf)
                {
                    // Child offsets come only from anchors, pivot and anchoredPosition, so
                    // rotation, scale and localPosition are ignored, unlike Unity, which maps each
                    // rect's corners through the transforms.
                    Vector2 childOffset = child is RectTransform childRect ? offset + childRect.PivotInParent : offset;
                    Extend(child, childOffset, ref min, ref max);
                }
            }
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 14 };
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        /// <summary>
        /// What GUI.Label drew in the current frame's OnGUI pass, with a copy of its style.
        /// </summary>
        public static readonly List<(Rect position, string text, GUIStyle style)> Labels = new List<(Rect, string, GUIStyle)>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // Nothing is drawn, unlike Unity; the call is only recorded, and Labels has no Unity
            // counterpart.
            Labels.Add((position, text, new GUIStyle(style)));
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            m_listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in m_listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 scrollDelta;
    }

    public interface IScrollHandler
    {
        void OnScroll(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }

    public sealed class RectMask2D : MonoBehaviour
    {
    }

    public sealed class Mask : MonoBehaviour
    {
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic
    {
    }

    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic
        }

        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        /// <summary>
        /// The default mode here is None, unlike Unity, whose selectables start with Automatic
        /// navigation.
        /// </summary>
        public Navigation navigation;
    }

    public sealed class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            BottomToTop
        }

        public sealed class ScrollEvent : UnityEvent<float>
        {
        }

        private float m_value;
        private float m_size = 0.2f;
        public RectTransform handleRect;
        public Direction direction;
        public ScrollEvent onValueChanged = new ScrollEvent();

        public float value
        {
            get { return m_value; }
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (clamped != m_value)
                {
                    m_value = clamped;
                    // The handle is never moved, unlike Unity, which re-anchors handleRect to
                    // match value and size.
                    onValueChanged.Invoke(clamped);
                }
            }
        }

        public float size
        {
            get { return m_size; }
            set { m_size = Mathf.Clamp01(value); }
        }

        public void SetValueWithoutNotify(float input)
        {
            m_value = Mathf.Clamp01(input);
        }
    }

    /// <summary>
    /// Holds settings only: nothing here moves the content or drives the scrollbar, unlike Unity's
    /// ScrollRect.
    /// </summary>
    public sealed class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public RectTransform viewport;
        public RectTransform content;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float verticalScrollbarSpacing;
    }

    /// <summary>
    /// Lays its active children out top to bottom at their own heights.
    /// </summary>
    public sealed class VerticalLayoutGroup : MonoBehaviour
    {
        internal float PreferredHeight
        {
            get
            {
                float height = 0f;
                foreach (RectTransform child in ActiveChildren())
                {
                    // Sums the children's current rect heights with no padding or spacing, unlike
                    // Unity, which uses each child's preferred height.
                    height += child.rect.height;
                }
                return height;
            }
        }

        internal void Arrange()
        {
            float y = 0f;
            foreach (RectTransform child in ActiveChildren())
            {
                child.anchorMin = new Vector2(0f, 1f);
                child.anchorMax = new Vector2(1f, 1f);
                child.pivot = new Vector2(0.5f, 1f);
                child.anchoredPosition = new Vector2(0f, y);
                y -= child.rect.height;
            }
        }

        private IEnumerable<RectTransform> ActiveChildren()
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i) is RectTransform child && child.gameObject.activeSelf)
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Sizes its rect to the preferred height of its layout group on each layout rebuild.
    /// </summary>
    public sealed class ContentSizeFitter : MonoBehaviour
    {
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect)
        {
            VerticalLayoutGroup group = rect.GetComponent<VerticalLayoutGroup>();
            // Only a VerticalLayoutGroup gives a height; any other element gives 0, unlike Unity,
            // which asks every layout element.
            return group != null ? group.PreferredHeight : 0f;
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // Any fitter fits the height here, unlike Unity, where a ContentSizeFitter starts
            // Unconstrained and fits only once verticalFit is set. The width is never fitted.
            if (layoutRoot.GetComponent<ContentSizeFitter>() != null)
            {
                layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, LayoutUtility.GetPreferredHeight(layoutRoot));
            }
            // Only the root is rebuilt, unlike Unity, which rebuilds every layout element and
            // group under it.
            layoutRoot.GetComponent<VerticalLayoutGroup>()?.Arrange();
        }
    }
}
