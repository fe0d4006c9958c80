namespace TheLastPotion.Progress
{
    /// <summary>
    /// Чем закончилось взаимодействие с Зельеваром.
    /// </summary>
    public enum AlchemistInteractionType
    {
        QuestIssued,
        WaitingForDelivery,
        QuestTurnedInAndNextIssued,
        FinalQuestTurnedIn,
        AllQuestsAlreadyCompleted
    }
}
