/*
 * Describes which conversation the alchemist will hold, with its current and next quest indices
 * and the gold to pay. The constructor's defaults of -1 and 0 mean no next quest and no reward.
 */
namespace TheLastPotion.Progress
{
    public readonly struct AlchemistConversationPlan
    {
        public readonly AlchemistConversationType Type;
        public readonly int CurrentQuestIndex;
        public readonly int NextQuestIndex;
        public readonly int RewardGold;

        public AlchemistConversationPlan(AlchemistConversationType type, int currentQuestIndex, int nextQuestIndex = -1, int rewardGold = 0)
        {
            Type = type;
            CurrentQuestIndex = currentQuestIndex;
            NextQuestIndex = nextQuestIndex;
            RewardGold = rewardGold;
        }
    }
}
