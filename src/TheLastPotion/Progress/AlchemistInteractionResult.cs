/*
 * Carries how an interaction with the alchemist ended: its type, the quest issued and the quest
 * turned in, and the gold paid. When the constructor is not given them, the quest indices default
 * to -1 and the gold to 0.
 */
namespace TheLastPotion.Progress
{
    /// <summary>
    /// Результат взаимодействия с зельеваром.
    /// </summary>
    public readonly struct AlchemistInteractionResult
    {
        public readonly AlchemistInteractionType Type;
        public readonly int IssuedQuestIndex;
        public readonly int TurnedInQuestIndex;
        public readonly int RewardGold;

        public AlchemistInteractionResult(AlchemistInteractionType type, int issuedQuestIndex = -1, int turnedInQuestIndex = -1, int rewardGold = 0)
        {
            Type = type;
            IssuedQuestIndex = issuedQuestIndex;
            TurnedInQuestIndex = turnedInQuestIndex;
            RewardGold = rewardGold;
        }
    }
}
