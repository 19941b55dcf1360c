// Small working replacement for the CreatureManager partner mod: the Karma Enforcer's spawn and the
// star damage multiplier of a creature's level.
using BepInEx;
using UnityEngine;

namespace CreatureManager
{
    [BepInPlugin("modauthor.CreatureManager", "CreatureManager", "1.0.0")]
    public sealed class CreatureManagerPlugin : BaseUnityPlugin
    {
    }

    public static class CreatureKarmaManager
    {
        /// <summary>
        /// Spawns a Karma Enforcer at the position.
        /// </summary>
        public static bool TrySpawnCreature(Vector3 position, out Character character)
        {
            var enforcer = new GameObject("Enforcer", typeof(ZNetView), typeof(Character));
            enforcer.transform.position = position;
            character = enforcer.GetComponent<Character>();
            return true;
        }
    }

    public static class CreatureLevelManager
    {
        /// <summary>
        /// A linear star multiplier: each star above level 1 adds the base damage once more.
        /// </summary>
        public static bool TrySelectDamageMultiplier(Character character, out float multiplier)
        {
            multiplier = 1f + Mathf.Max(0, character.GetLevel() - 1);
            return true;
        }
    }
}
