/*
 * Saved permanent upgrades: stealth duration and quiver are levels from 0 to 2, and the other
 * upgrades are single bought flags.
 */
using System;
using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Постоянные улучшения.
    /// </summary>
    [Serializable]
    public sealed class UpgradeProgressData
    {
        [Tooltip("0 = 4 сек., 1 = 6 сек., 2 = 8 сек.")]
        public int stealthDurationLevel;

        [Tooltip("Восстановление способности ускорено на 30%.")]
        public bool stealthRecoveryUpgraded;
        public bool crossbowDamageUpgraded;
        public bool crossbowReloadUpgraded;

        [Tooltip("0 = 24 стрелы, 1 = 36 стрел, 2 = 48 стрел.")]
        public int quiverLevel;
    }
}
