// Small working replacement for the NoVikingLeftBehind partner mod's grave compass: while shown, an
// arrow toward the target with its distance, the hint and the item count, drawn each frame.
using BepInEx;
using UnityEngine;

namespace NoVikingLeftBehind
{
    [BepInPlugin("Nosferatu.NoVikingLeftBehind", "NoVikingLeftBehind", "1.0.0")]
    public sealed class NoVikingLeftBehindPlugin : BaseUnityPlugin
    {
        private void OnGUI()
        {
            GraveCompassHud.Draw();
        }
    }

    public static class GraveCompassHud
    {
        public static Vector2 Offset = new Vector2(0f, 100f);
        public static string ArrowChar = "↑";
        public static float ArrowScale = 1f;
        public static bool EdgeMode;
        public static float EdgeMargin = 40f;
        public static float HintAlpha = 1f;
        public static float HintScale = 1f;
        private static bool s_shown;
        private static Vector3 s_from;
        private static Vector3 s_target;
        private static float s_distance;
        private static string s_hint = "";
        private static int s_items;

        public static void Show(Player player, Vector3 target, float distance)
        {
            s_shown = true;
            s_from = player.transform.position;
            s_target = target;
            s_distance = distance;
        }

        public static void Hide()
        {
            s_shown = false;
        }

        public static void SetHint(string hint)
        {
            s_hint = hint;
        }

        public static void SetItems(int count)
        {
            s_items = count;
        }

        internal static void Draw()
        {
            if (!s_shown)
            {
                return;
            }
            // The arrow stands off the anchor toward the target, seen from above (north is up); at
            // the edge margin in edge mode.
            Vector3 toTarget = s_target - s_from;
            float length = Mathf.Max(0.001f, toTarget.magnitude);
            float reach = EdgeMode ? EdgeMargin : 0f;
            var arrow = new Rect(Offset.x + toTarget.x / length * reach, Offset.y - toTarget.z / length * reach, 40f, 40f);
            GUI.Label(arrow, ArrowChar, new GUIStyle { fontSize = Mathf.RoundToInt(24 * ArrowScale) });
            GUI.Label(new Rect(Offset.x, Offset.y + 40f, 200f, 24f), $"{s_distance:0} m", new GUIStyle { fontSize = 16 });
            var hintStyle = new GUIStyle { fontSize = Mathf.RoundToInt(16 * HintScale) };
            hintStyle.normal.textColor = new Color(1f, 1f, 1f, HintAlpha);
            GUI.Label(new Rect(Offset.x, Offset.y + 64f, 400f, 24f), s_hint, hintStyle);
            if (s_items > 0)
            {
                GUI.Label(new Rect(Offset.x, Offset.y + 88f, 200f, 24f), $"{s_items} items", new GUIStyle { fontSize = 16 });
            }
        }
    }
}
