// Small working replacement for the CharacterProgressionMod partner mod: the player's Second Life,
// which, once used, cools down on the network clock.
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    public class PlayerSkillProgression : MonoBehaviour
    {
        public float SecondLifeCooldownSeconds = 3600f;
        private double m_secondLifeUsedAt = double.NegativeInfinity;

        private static double Now
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        }

        public void UseSecondLife()
        {
            m_secondLifeUsedAt = Now;
        }

        public float GetSecondLifeRemainingSeconds()
        {
            return (float)System.Math.Max(0.0, m_secondLifeUsedAt + SecondLifeCooldownSeconds - Now);
        }
    }
}
