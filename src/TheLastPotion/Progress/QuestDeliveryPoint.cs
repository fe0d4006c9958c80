/*
 * Sits on a quest target and passes the carried story potion to ProgressManager for the quest at
 * questIndex. TryDeliver asks the manager to deliver and raises only the UnityEvent matching the
 * result. CanDeliverHere asks the manager about the same quest without delivering.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Ставится на каждую цель задания и передаёт зелье в ProgressManager.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class QuestDeliveryPoint : MonoBehaviour
    {
        [Tooltip("0 — сэр Эдрик, 1 — Элиара, 2 — Роуэн, 3 — последнее зелье.")]
        [SerializeField, Min(0)] private int questIndex;

        [Header("Результат взаимодействия")]
        [SerializeField] private UnityEvent onPotionDelivered;
        [SerializeField] private UnityEvent onWrongQuestTarget;
        [SerializeField] private UnityEvent onNoActiveDelivery;
        [SerializeField] private UnityEvent onQuestAlreadyCompleted;

        public int QuestIndex => questIndex;

        public bool CanDeliverHere() => ProgressManager.EnsureInstance().CanDeliverQuestPotion(questIndex);

        public void TryDeliver()
        {
            QuestDeliveryResult result = ProgressManager.EnsureInstance().TryDeliverQuestPotion(questIndex);
            // Each result has its own event. The ?. skips an event field that is null, and a
            // result not listed here raises nothing.
            switch (result)
            {
                case QuestDeliveryResult.Success:
                    onPotionDelivered?.Invoke();
                    break;
                case QuestDeliveryResult.WrongQuestTarget:
                    onWrongQuestTarget?.Invoke();
                    break;
                case QuestDeliveryResult.NoActiveDelivery:
                    onNoActiveDelivery?.Invoke();
                    break;
                case QuestDeliveryResult.QuestAlreadyCompleted:
                    onQuestAlreadyCompleted?.Invoke();
                    break;
            }
        }
    }
}
