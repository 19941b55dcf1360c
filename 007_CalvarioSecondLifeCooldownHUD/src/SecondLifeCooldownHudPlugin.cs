/*
 * Draws an on-screen label with the local player's Second Life cooldown. The game's player and
 * skill-progression types are found by reflection at draw time, and the lookup is retried until it
 * succeeds. Each GUI pass reads the static local player, takes its progression component and calls
 * its remaining-seconds method. The result is drawn as a green READY or an amber mm:ss countdown,
 * placed and sized by the config values bound in Awake.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Calvario.SecondLifeCooldownHUD
{
    [BepInPlugin("calvario.secondlifecooldownhud", "Second Life Cooldown HUD", "1.0.0")]
    public sealed class SecondLifeCooldownHudPlugin : BaseUnityPlugin
    {
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _x;
        private ConfigEntry<float> _y;
        private ConfigEntry<float> _scale;
        private Type _playerType;
        private Type _progressionType;
        private MethodInfo _getComponent;
        private MethodInfo _getRemaining;
        private FieldInfo _localPlayer;
        private GUIStyle _style;

        /// <summary>
        /// Binds the four HUD settings; BepInEx limits Scale to 0.5–3.
        /// </summary>
        private void Awake()
        {
            _enabled = Config.Bind("HUD", "Enabled", true, "Show the Second Life cooldown on screen.");
            _x = Config.Bind("HUD", "X", 18f, "Left offset in pixels.");
            _y = Config.Bind("HUD", "Y", 300f, "Top offset in pixels.");
            _scale = Config.Bind("HUD", "Scale", 1f, new ConfigDescription("Text size multiplier.", new AcceptableValueRange<float>(0.5f, 3f)));
        }

        /// <summary>
        /// Returns at once only after the remaining-seconds method has been found, so a type not
        /// loaded yet is looked up again on later calls.
        /// </summary>
        private void ResolveApi()
        {
            if (_getRemaining != null) return;
            _playerType = FindType("Player");
            _progressionType = FindType("CharacterProgressionMod.Skills.PlayerSkillProgression");
            if (_playerType == null || _progressionType == null) return;
            _localPlayer = _playerType.GetField("m_localPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _getComponent = typeof(Component).GetMethod("GetComponent", new[] { typeof(Type) });
            _getRemaining = _progressionType.GetMethod("GetSecondLifeRemainingSeconds", BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Searches the loaded assemblies in order and returns the first type with this full name,
        /// or null without throwing.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Fails with false whenever any link in the chain is missing, so the HUD stays hidden
        /// rather than showing a wrong value.
        /// </summary>
        private bool TryGetRemainingSeconds(out double seconds)
        {
            seconds = 0;
            ResolveApi();
            if (_localPlayer == null || _getComponent == null || _getRemaining == null) return false;
            var player = _localPlayer.GetValue(null) as Component;
            if (player == null) return false;
            var skills = _getComponent.Invoke(player, new object[] { _progressionType });
            if (skills == null) return false;
            var value = _getRemaining.Invoke(skills, null);
            if (value == null) return false;
            seconds = Math.Max(0, Convert.ToDouble(value));
            return true;
        }

        private void OnGUI()
        {
            if (_enabled == null || !_enabled.Value || !TryGetRemainingSeconds(out var seconds)) return;
            // GUI.skin can only be read inside OnGUI, so the style is built here once and reused.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
            }
            // Example: Scale 1.5 gives a font size of 30.
            _style.fontSize = Mathf.RoundToInt(20 * _scale.Value);
            // Any value at or below 0.01 shows READY instead of 00:00.
            var ready = seconds <= 0.01;
            _style.normal.textColor = ready ? new Color(0.45f, 1f, 0.55f) : new Color(1f, 0.83f, 0.25f);
            // Example: 125.7 seconds gives 02:05, and minutes above 99 print with more digits.
            var text = ready ? "Second Life: READY" : string.Format("Second Life: {0:00}:{1:00}", Math.Floor(seconds / 60), Math.Floor(seconds % 60));
            GUI.Label(new Rect(_x.Value, _y.Value, 320, 36), text, _style);
        }
    }
}
