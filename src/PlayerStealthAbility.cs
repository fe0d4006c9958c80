using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Stealth energy is measured in seconds of stealth. Q turns stealth on (only with energy left)
/// and off. While stealth is on, the energy drains in real time and stealth ends at 0. Leaving
/// stealth starts the recovery delay; once it has passed, the energy refills.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerStealthAbility : MonoBehaviour
{
    /// <summary>
    /// The recovery upgrade makes recovery 30% faster: the delay is divided by 1.3 and the refill
    /// rate multiplied by 1.3.
    /// </summary>
    private const float UpgradedRecoverySpeed = 1.3f;

    [Header("Восстановление")]
    [Tooltip("Секунды после выхода из скрытности до начала восстановления.")]
    [SerializeField, Min(0f)] private float recoveryDelay = 3f;
    [Tooltip("Сколько секунд скрытности восстанавливается за секунду.")]
    [SerializeField, Min(0f)] private float recoveryRate = 1f;

    private float currentEnergy;
    private float maxEnergy;
    private float recoveryDelayRemaining;
    private bool isStealthActive;
    private bool recoveryUpgraded;

    /// <summary>
    /// Raised with (current, max) whenever the energy or its maximum changes.
    /// </summary>
    public event Action<float, float> OnStealthEnergyChanged;

    /// <summary>
    /// Raised on entering (true) and leaving (false) stealth. Entering clears the recovery delay
    /// and leaving starts it, without an energy event.
    /// </summary>
    public event Action<bool> OnStealthStateChanged;

    public float CurrentStealthEnergy => currentEnergy;
    public float MaxStealthEnergy => maxEnergy;
    public float RecoveryDelayRemaining => recoveryDelayRemaining;
    public bool IsStealthActive => isStealthActive;

    private float RecoverySpeed => recoveryUpgraded ? UpgradedRecoverySpeed : 1f;

    private void Awake()
    {
        maxEnergy = DurationForLevel(0);
        currentEnergy = maxEnergy;
    }

    private void Update()
    {
        if (Keyboard.current != null && Keyboard.current.qKey.wasPressedThisFrame)
        {
            if (isStealthActive)
            {
                SetStealthActive(false);
            }
            else if (currentEnergy > 0f)
            {
                SetStealthActive(true);
            }
        }

        float deltaTime = Time.unscaledDeltaTime;

        if (isStealthActive)
        {
            SetEnergy(currentEnergy - deltaTime);

            if (currentEnergy <= 0f)
            {
                SetStealthActive(false);
            }

            return;
        }

        if (recoveryDelayRemaining > 0f)
        {
            recoveryDelayRemaining = Mathf.Max(0f, recoveryDelayRemaining - deltaTime);
            return;
        }

        if (currentEnergy < maxEnergy)
        {
            SetEnergy(currentEnergy + recoveryRate * RecoverySpeed * deltaTime);
        }
    }

    /// <summary>
    /// Clamped as ProgressManager.SetAbilityState does: the maximum is at least 0.01, the energy
    /// lies between 0 and the maximum and the delay is never negative.
    /// </summary>
    public void RestoreProgress(float current, float max, float recoveryDelayRemaining)
    {
        maxEnergy = Mathf.Max(0.01f, max);
        this.recoveryDelayRemaining = Mathf.Max(0f, recoveryDelayRemaining);
        SetEnergy(current);
    }

    /// <summary>
    /// Duration levels 0, 1 and 2 set the maximum to 4, 6 and 8 seconds, as
    /// ProgressManager.StealthDurationSeconds. The energy is kept, only limited to the new
    /// maximum; a higher maximum fills up through normal recovery.
    /// </summary>
    public void ApplyUpgradeProgress(int durationLevel, bool recoveryUpgraded)
    {
        this.recoveryUpgraded = recoveryUpgraded;
        maxEnergy = DurationForLevel(durationLevel);
        SetEnergy(currentEnergy);
    }

    private void SetStealthActive(bool active)
    {
        isStealthActive = active;
        recoveryDelayRemaining = active ? 0f : recoveryDelay / RecoverySpeed;
        OnStealthStateChanged?.Invoke(active);
    }

    private void SetEnergy(float value)
    {
        currentEnergy = Mathf.Clamp(value, 0f, maxEnergy);
        OnStealthEnergyChanged?.Invoke(currentEnergy, maxEnergy);
    }

    private static float DurationForLevel(int level)
    {
        return Mathf.Clamp(level, 0, 2) switch
        {
            1 => 6f,
            2 => 8f,
            _ => 4f
        };
    }
}
