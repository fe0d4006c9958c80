using TheLastPotion.Progress;
using UnityEngine;

/// <summary>
/// Сюжетное зелье игрока. The final potion is the story potion of the last quest in
/// ProgressManager's list; drinking it is that quest's delivery.
/// </summary>
[DisallowMultipleComponent]
public sealed class StoryPotionInventory : MonoBehaviour
{
    /// <summary>
    /// False when the player does not carry the final potion, so nothing changes.
    /// </summary>
    public bool TryConsumeFinalPotion()
    {
        ProgressManager manager = ProgressManager.EnsureInstance();
        int lastQuestIndex = manager.QuestCount - 1;
        return manager.TryDeliverQuestPotion(lastQuestIndex) == QuestDeliveryResult.Success;
    }
}
