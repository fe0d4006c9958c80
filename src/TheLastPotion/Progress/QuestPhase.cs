namespace TheLastPotion.Progress
{
    /// <summary>
    /// Фаза текущего задания. A new save starts at the first value, and the save stores the
    /// phase as a number, so the order must not change.
    /// </summary>
    public enum QuestPhase
    {
        NotStarted,
        DeliverPotion,
        ReturnToAlchemist,
        Completed
    }
}
