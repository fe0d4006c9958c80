/*
 * Passes player stats to the ProgressManager by hand, through ProgressManager.EnsureInstance, so
 * any call creates the manager if it does not exist yet. The read and report methods pass values
 * straight through. CapturePlayerStateOnly instead asks the active PlayerProgressBridge to push
 * what its components hold, and does nothing when no bridge is found.
 */
using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Пример внешнего моста для синхронизации уже существующих статов игрока.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerProgressSyncExample : MonoBehaviour
    {
        public PlayerProgressSnapshot ReadSavedState()
        {
            return ProgressManager.EnsureInstance().GetPlayerSnapshot();
        }

        public void ReportHealth(int currentHealth, int maxHealth)
        {
            ProgressManager.EnsureInstance().SetHealth(currentHealth, maxHealth);
        }

        public void ReportAbility(float currentValue, float maxValue, float recoveryDelayRemaining)
        {
            ProgressManager.EnsureInstance().SetAbilityState(currentValue, maxValue, recoveryDelayRemaining);
        }

        public void ReportArrows(int arrows)
        {
            ProgressManager.EnsureInstance().SetArrows(arrows);
        }

        public void ReportHealingPotions(int healingPotions)
        {
            ProgressManager.EnsureInstance().SetHealingPotions(healingPotions);
        }

        public void CapturePlayerStateOnly()
        {
            PlayerProgressBridge.CaptureActivePlayerIfPresent();
        }
    }
}
