namespace TheLastPotion.Progress
{
    /// <summary>
    /// Результат покупки улучшения или припасов.
    /// </summary>
    public enum UpgradePurchaseResult
    {
        Success,
        AlreadyMaxed,
        NotEnoughGold,
        InventoryFull,
        InvalidAmount
    }
}
