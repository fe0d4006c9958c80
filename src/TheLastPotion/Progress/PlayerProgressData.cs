/*
 * Serializable player state kept in the save: health, ability energy, the recovery delay with the
 * UTC tick it was recorded at, arrows and healing potions.
 */
using System;
using UnityEngine;

namespace TheLastPotion.Progress
{
    [Serializable]
    public sealed class PlayerProgressData
    {
        [Tooltip("Оставшееся время до начала восстановления способности.")]
        public float abilityRecoveryDelayRemaining;

        [Tooltip("UTC-время, когда была записана задержка способности.")]
        public long abilityDelayRecordedUtcTicks;
        public int healingPotions;
        public int currentHealth = 100;
        public int maxHealth = 100;
        /// <summary>
        /// 4 equals PlayerStealthAbility's level-0 maximum of 4 seconds.
        /// </summary>
        public float currentAbility = 4f;
        public float maxAbility = 4f;
        public int arrows = 24;
    }
}
