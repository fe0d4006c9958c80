/*
 * Keeps the player's health, stealth energy and arrow count in step with the ProgressManager in
 * both directions. Start loads the saved snapshot into the components, subscribes to their change
 * events and writes their current values back. Each event handler forwards the changed value only
 * while the restoring flag is clear. OnEnable and OnDisable attach and detach the handlers, and
 * OnDisable can capture a final state first. Component references are filled from the same
 * GameObject when left unassigned.
 */
using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Пример синхронизации существующего игрока с ProgressManager.
    /// </summary>
    [DefaultExecutionOrder(500)]
    [DisallowMultipleComponent]
    public sealed class PlayerProgressBridge : MonoBehaviour
    {
        [SerializeField] private PlayerHealth playerHealth;
        [SerializeField] private PlayerStealthAbility stealthAbility;
        [SerializeField] private PlayerCrossbowShooter crossbowShooter;
        /// <summary>
        /// When true, OnDisable writes the current values to the manager before detaching the
        /// handlers.
        /// </summary>
        [SerializeField] private bool captureOnDisable = true;

        private ProgressManager manager;
        private bool subscribed;
        /// <summary>
        /// Set for the duration of RestoreFromProgress. The handlers and CaptureNow ignore calls
        /// while it is set, so events the components raise during a restore are not written back
        /// half-applied.
        /// </summary>
        private bool restoring;

        private void Reset()
        {
            ResolveReferences();
        }

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Order matters: restore before subscribing so restore-time changes are not mirrored, then
        /// capture so the manager holds what the components ended up with after restoring.
        /// </summary>
        private void Start()
        {
            manager = ProgressManager.EnsureInstance();
            RestoreFromProgress();
            Subscribe();
            CaptureNow();
        }

        private void OnEnable()
        {
            // Start subscribes the first time; after that, an enable attaches again the handlers
            // that OnDisable took off.
            if (manager != null)
            {
                Subscribe();
            }
        }

        /// <summary>
        /// Static entry point for callers without a reference. It acts on the first bridge the
        /// scene lookup returns and does nothing when there is none.
        /// </summary>
        public static void CaptureActivePlayerIfPresent()
        {
            PlayerProgressBridge bridge = FindFirstObjectByType<PlayerProgressBridge>();
            bridge?.CaptureNow();
        }

        /// <summary>
        /// Creates the manager if none exists, unlike CaptureNow, then pushes the saved values and
        /// upgrade levels into whichever components are present.
        /// </summary>
        [ContextMenu("Progress/Восстановить игрока из сохранения")]
        public void RestoreFromProgress()
        {
            if (manager is null)
            {
                manager = ProgressManager.EnsureInstance();
            }

            ResolveReferences();
            PlayerProgressSnapshot snapshot = manager.GetPlayerSnapshot();
            restoring = true;
            playerHealth?.RestoreProgress(snapshot.CurrentHealth, snapshot.MaxHealth);
            stealthAbility?.RestoreProgress(
                snapshot.CurrentAbility,
                snapshot.MaxAbility,
                snapshot.AbilityRecoveryDelayRemaining);
            // Upgrades are applied after the base values and before the arrow count,
            // because the quiver level can change the arrow capacity.
            stealthAbility?.ApplyUpgradeProgress(
                manager.StealthDurationUpgradeLevel,
                manager.StealthRecoveryUpgraded);
            crossbowShooter?.ApplyUpgradeProgress(
                manager.CrossbowDamageUpgraded,
                manager.CrossbowReloadUpgraded,
                manager.QuiverUpgradeLevel);
            crossbowShooter?.SetAmmo(snapshot.Arrows);

            restoring = false;
        }

        /// <summary>
        /// Reads Instance rather than EnsureInstance, so it never creates a manager and returns
        /// quietly when none exists. Each missing component is skipped.
        /// </summary>
        [ContextMenu("Progress/Записать состояние игрока")]
        public void CaptureNow()
        {
            if (restoring)
            {
                return;
            }

            if (manager is null)
            {
                manager = ProgressManager.Instance;
            }

            if (manager == null)
            {
                return;
            }

            if (playerHealth != null)
            {
                manager.SetHealth(playerHealth.CurrentHealth, playerHealth.MaxHealth);
            }

            if (stealthAbility != null)
            {
                manager.SetAbilityState(
                    stealthAbility.CurrentStealthEnergy,
                    stealthAbility.MaxStealthEnergy,
                    stealthAbility.RecoveryDelayRemaining);
            }

            if (crossbowShooter != null)
            {
                manager.SetArrows(crossbowShooter.CurrentAmmo);
            }
        }

        /// <summary>
        /// The subscribed flag keeps repeated calls from adding each handler more than once.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed)
            {
                return;
            }

            if (playerHealth != null)
            {
                playerHealth.OnHealthChanged += HandleHealthChanged;
            }

            if (stealthAbility != null)
            {
                stealthAbility.OnStealthEnergyChanged += HandleStealthEnergyChanged;
                stealthAbility.OnStealthStateChanged += HandleStealthStateChanged;
            }

            if (crossbowShooter != null)
            {
                crossbowShooter.OnAmmoChanged += HandleAmmoChanged;
            }

            subscribed = true;
        }

        /// <summary>
        /// Detaches from the same fields Subscribe used; the flag makes a second call a no-op.
        /// </summary>
        private void Unsubscribe()
        {
            if (!subscribed)
            {
                return;
            }

            if (playerHealth != null)
            {
                playerHealth.OnHealthChanged -= HandleHealthChanged;
            }

            if (stealthAbility != null)
            {
                stealthAbility.OnStealthEnergyChanged -= HandleStealthEnergyChanged;
                stealthAbility.OnStealthStateChanged -= HandleStealthStateChanged;
            }

            if (crossbowShooter != null)
            {
                crossbowShooter.OnAmmoChanged -= HandleAmmoChanged;
            }

            subscribed = false;
        }

        private void HandleHealthChanged(int current, int max)
        {
            if (!restoring)
            {
                manager?.SetHealth(current, max);
            }
        }

        /// <summary>
        /// The recovery delay is read from the component because the event carries only the current
        /// and max values.
        /// </summary>
        private void HandleStealthEnergyChanged(float current, float max)
        {
            if (!restoring && stealthAbility != null)
            {
                manager?.SetAbilityState(current, max, stealthAbility.RecoveryDelayRemaining);
            }
        }

        /// <summary>
        /// The bool is unused; any state switch resends the energy, max and recovery delay read
        /// from the ability.
        /// </summary>
        private void HandleStealthStateChanged(bool active)
        {
            if (!restoring && stealthAbility != null)
            {
                manager?.SetAbilityState(
                    stealthAbility.CurrentStealthEnergy,
                    stealthAbility.MaxStealthEnergy,
                    stealthAbility.RecoveryDelayRemaining);
            }
        }

        private void HandleAmmoChanged(int ammo)
        {
            if (!restoring)
            {
                manager?.SetArrows(ammo);
            }
        }

        /// <summary>
        /// Looks only on this GameObject and fills only empty fields; children and the scene are
        /// not searched.
        /// </summary>
        private void ResolveReferences()
        {
            if (playerHealth == null)
            {
                playerHealth = GetComponent<PlayerHealth>();
            }

            if (stealthAbility == null)
            {
                stealthAbility = GetComponent<PlayerStealthAbility>();
            }

            if (crossbowShooter == null)
            {
                crossbowShooter = GetComponent<PlayerCrossbowShooter>();
            }
        }

        /// <summary>
        /// Captures before unsubscribing, and only once a manager has been obtained by Start or a
        /// restore.
        /// </summary>
        private void OnDisable()
        {
            if (captureOnDisable && manager != null)
            {
                CaptureNow();
            }

            Unsubscribe();
        }
    }
}
