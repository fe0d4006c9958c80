namespace TheLastPotion.Progress
{
    /// <summary>
    /// Какой разговор Зельевар проведёт при следующем обращении.
    /// </summary>
    public enum AlchemistConversationType
    {
        TutorialNotCompleted,
        IssueCurrentQuest,
        WaitingForDelivery,
        TurnInAndIssueNext,
        TurnInFinalQuest,
        AllQuestsCompleted
    }
}
