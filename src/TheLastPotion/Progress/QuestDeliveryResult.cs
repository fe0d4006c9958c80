namespace TheLastPotion.Progress
{
    /// <summary>
    /// Результат попытки передать сюжетное зелье.
    /// </summary>
    public enum QuestDeliveryResult
    {
        Success,
        WrongQuestTarget,
        NoActiveDelivery,
        QuestAlreadyCompleted
    }
}
