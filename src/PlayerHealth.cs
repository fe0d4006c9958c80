using System;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PlayerHealth : MonoBehaviour, IDamageable
{
    [Header("Здоровье")]
    [SerializeField, Min(1)] private int maxHealth = 100;

    private int currentHealth;

    public event Action<int, int> OnHealthChanged;
    public event Action OnDeath;

    public int CurrentHealth => currentHealth;
    public int MaxHealth => maxHealth;

    private void Awake()
    {
        maxHealth = Mathf.Max(1, maxHealth);
        currentHealth = maxHealth;
    }

    public void TakeDamage(int amount)
    {
        // A dead player takes no more damage, so OnDeath is not raised a second time.
        if (currentHealth <= 0 || amount <= 0)
        {
            return;
        }

        RestoreProgress(currentHealth - amount, maxHealth);
    }

    /// <summary>
    /// Clamped as ProgressManager.SetHealth does: the maximum is at least 1 and the current value
    /// lies between 0 and the maximum. OnDeath is raised whenever health goes from above 0 to 0,
    /// by damage or by a restore.
    /// </summary>
    public void RestoreProgress(int current, int max)
    {
        bool wasAlive = currentHealth > 0;
        maxHealth = Mathf.Max(1, max);
        currentHealth = Mathf.Clamp(current, 0, maxHealth);
        OnHealthChanged?.Invoke(currentHealth, maxHealth);

        if (wasAlive && currentHealth == 0)
        {
            OnDeath?.Invoke();
        }
    }
}
