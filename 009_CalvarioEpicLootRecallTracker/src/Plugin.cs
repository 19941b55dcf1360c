/*
 * Follows the local player's recalled weapon and points to it with the No Viking Left Behind grave
 * compass HUD. Awake binds two config values and looks up private fields and the other mod's types
 * and methods by reflection. It restyles the compass and patches the Epic Loot recall method with
 * RecallPrefix only if every lookup succeeds. RecallPrefix records the dropped item's network id
 * and position and turns tracking on. Update then follows that id each frame, keeps the last seen
 * position once the object is gone, and refreshes the compass until StopTracking hides it.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Calvario.EpicLootRecallTracker
{
    [BepInPlugin("calvario.epiclootrecalltracker", "Epic Loot Recall Compass", "2.0.1")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Nosferatu.NoVikingLeftBehind", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private static FieldInfo _itemDropNview;
        private static FieldInfo _projectileOwner;
        private static bool _tracking;
        private static ZDOID _trackedId;
        private static Vector3 _lastPosition;
        private static float _lastSeenAt;
        private static float _nextHudUpdate;
        /// <summary>
        /// Holds the compass Type only as a marker that setup finished; Update and HideCompass
        /// treat null as "do nothing".
        /// </summary>
        private static object _compass;
        /// <summary>
        /// These compass methods are static and are invoked with a null target.
        /// </summary>
        private static MethodInfo _showCompass;
        private static MethodInfo _hideCompass;
        private static MethodInfo _setHint;
        private static MethodInfo _setItems;
        private static ConfigEntry<float> _hideDistance;
        private static ConfigEntry<float> _maxTrackingMinutes;

        private void Awake()
        {
            // Range 1 to 10 metres; only checked while the tracked object can no longer be found.
            _hideDistance = Config.Bind("General", "HideDistance", 3f, new ConfigDescription("Stop tracking after the recalled item disappears this close to its owner.", new AcceptableValueRange<float>(1f, 10f)));
            // Multiplied by 60 in Update and measured from the last time the object was seen, not
            // from the recall.
            _maxTrackingMinutes = Config.Bind("General", "MaxTrackingMinutes", 30f, new ConfigDescription("Safety timeout for a weapon that can no longer be recovered.", new AcceptableValueRange<float>(1f, 180f)));
            _itemDropNview = AccessTools.Field(typeof(ItemDrop), "m_nview");
            _projectileOwner = AccessTools.Field(typeof(Projectile), "m_owner");
            var patchType = FindType("EpicLoot.MagicItemEffects.RecallWeapon_Projectile_SpawnOnHit_Patch");
            var graveCompassType = FindType("NoVikingLeftBehind.GraveCompassHud");
            // If any lookup fails, no patch is installed and _compass stays null, so Update stays
            // idle.
            if (_itemDropNview == null || _projectileOwner == null || patchType == null || graveCompassType == null)
            {
                Logger.LogError("EpicLoot Recall or NVLB GraveCompass was not found; recall compass was not applied.");
            }
            else
            {
                var original = AccessTools.Method(patchType, "IssueItemRecall", new[] { typeof(ItemDrop), typeof(Projectile) });
                _showCompass = AccessTools.Method(graveCompassType, "Show", new[] { typeof(Player), typeof(Vector3), typeof(float) });
                _hideCompass = AccessTools.Method(graveCompassType, "Hide");
                _setHint = AccessTools.Method(graveCompassType, "SetHint", new[] { typeof(string) });
                _setItems = AccessTools.Method(graveCompassType, "SetItems", new[] { typeof(int) });
                if (original == null || _showCompass == null || _hideCompass == null || _setHint == null || _setItems == null)
                {
                    Logger.LogError("A required Recall/GraveCompass method was not found; recall compass was not applied.");
                }
                else
                {
                    _compass = graveCompassType;
                    // SetField skips names it cannot find, so each of these styling values is
                    // applied only if the field exists.
                    SetField(graveCompassType, "Offset", new Vector2(0f, 145f));
                    SetField(graveCompassType, "ArrowChar", "^");
                    SetField(graveCompassType, "ArrowScale", 1.6f);
                    SetField(graveCompassType, "EdgeMode", true);
                    SetField(graveCompassType, "EdgeMargin", 60f);
                    SetField(graveCompassType, "HintAlpha", 0.85f);
                    SetField(graveCompassType, "HintScale", 0.8f);
                    _setItems.Invoke(null, new object[] { 0 });
                    // RecallPrefix is private and static, hence the NonPublic | Static lookup; it
                    // runs before the original IssueItemRecall.
                    new Harmony("calvario.epiclootrecalltracker").Patch(original, new HarmonyMethod(typeof(Plugin).GetMethod("RecallPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    Logger.LogInfo("Recall tracker now uses the NVLB GraveCompass HUD with distance and X/Z coordinates.");
                }
            }
        }

        /// <summary>
        /// Returns the first match in assembly load order, or null; GetType with false returns null
        /// rather than throwing when a type is missing.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes static fields only, because the target is null.
        /// </summary>
        private static void SetField(Type type, string name, object value)
        {
            var field = AccessTools.Field(type, name);
            if (field != null)
            {
                field.SetValue(null, value);
            }
        }

        private static void RecallPrefix(ItemDrop item, Projectile projectile)
        {
            // Only the local player's own recalls start tracking. A later recall overwrites the
            // previously tracked id.
            var owner = projectile == null ? null : _projectileOwner.GetValue(projectile) as Player;
            if (owner == null || owner != Player.m_localPlayer || item == null)
            {
                return;
            }
            var view = _itemDropNview.GetValue(item) as ZNetView;
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }
            _trackedId = view.GetZDO().m_uid;
            _lastPosition = item.transform.position;
            _lastSeenAt = Time.time;
            // Zero forces a HUD refresh on the next Update.
            _nextHudUpdate = 0f;
            _tracking = true;
            HideCompass();
        }

        private void Update()
        {
            if (!_tracking || Player.m_localPlayer == null || _compass == null)
            {
                return;
            }
            var scene = ZNetScene.instance;
            // Both a missing scene and a null lookup count as the item being out of sight.
            var tracked = scene == null ? null : scene.FindInstance(_trackedId);
            if (tracked != null)
            {
                _lastPosition = tracked.transform.position;
                _lastSeenAt = Time.time;
            }
            else if (Vector3.Distance(Player.m_localPlayer.transform.position, _lastPosition) <= _hideDistance.Value)
            {
                StopTracking();
                return;
            }
            else if (Time.time - _lastSeenAt >= _maxTrackingMinutes.Value * 60f)
            {
                StopTracking();
                return;
            }
            // The 0.1 s throttle limits the hint and arrow to about ten updates per second.
            if (Time.time < _nextHudUpdate)
            {
                return;
            }
            _nextHudUpdate = Time.time + 0.1f;
            var distance = Vector3.Distance(Player.m_localPlayer.transform.position, _lastPosition);
            // The suffix marks that the position is stale, not the live object's.
            var status = tracked == null ? " · LAST KNOWN" : "";
            // The "0" format rounds to whole units, e.g. X 123.6 shows as 124.
            var label = $"Recall Weapon · X {_lastPosition.x:0}  Z {_lastPosition.z:0}{status}";
            _setHint.Invoke(null, new object[] { label });
            _showCompass.Invoke(null, new object[] { Player.m_localPlayer, _lastPosition, distance });
        }

        private static void HideCompass()
        {
            // Guards against a failed setup, where neither value was assigned.
            if (_compass != null && _hideCompass != null)
            {
                _hideCompass.Invoke(null, null);
            }
        }

        private static void StopTracking()
        {
            _tracking = false;
            HideCompass();
        }

        private void OnDestroy()
        {
            // Clears the compass when the plugin is destroyed.
            StopTracking();
        }
    }
}
