/*
 * Read-only copy of the player's progress values plus gold, filled once by the constructor; its
 * fields cannot change afterwards, so a holder keeps the values as they were when it was built.
 */
namespace TheLastPotion.Progress
{
    /// <summary>
    /// Иммутабельный снимок прогресса игрока.
    /// </summary>
    public readonly struct PlayerProgressSnapshot
    {
        public readonly int CurrentHealth;
        public readonly int MaxHealth;
        public readonly float CurrentAbility;
        public readonly float MaxAbility;
        public readonly float AbilityRecoveryDelayRemaining;
        public readonly int Arrows;
        public readonly int HealingPotions;
        public readonly int Gold;

        /// <summary>
        /// Parameters follow the field order, so the ability delay comes before arrows; swapping
        /// two float or two int arguments still compiles, so keep this order at every call.
        /// </summary>
        public PlayerProgressSnapshot(int currentHealth, int maxHealth, float currentAbility, float maxAbility, float abilityRecoveryDelayRemaining, int arrows, int healingPotions, int gold)
        {
            CurrentHealth = currentHealth;
            MaxHealth = maxHealth;
            CurrentAbility = currentAbility;
            MaxAbility = maxAbility;
            AbilityRecoveryDelayRemaining = abilityRecoveryDelayRemaining;
            Arrows = arrows;
            HealingPotions = healingPotions;
            Gold = gold;
        }
    }
}
