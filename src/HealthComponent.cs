/*
 * Enemy-side health pool by default. It takes hits by plain amount or by DamageInfo and removes
 * its object when emptied.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class HealthComponent : MonoBehaviour, IDamageable
{
    [Header("Health")]
    [SerializeField] private CombatFaction faction = CombatFaction.Enemy;
    [SerializeField, Min(1)] private int maxHealth = 100;

    private int currentHealth;

    public CombatFaction Faction => faction;

    private void Awake()
    {
        // Starts full, at least 1 even if maxHealth was serialized lower.
        currentHealth = Mathf.Max(1, maxHealth);
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        // Only the amount counts here; the source, faction, point and direction are ignored.
        TakeDamage(damageInfo.Amount);
    }

    /// <summary>
    /// Health never drops below 0, and reaching 0 destroys the whole object once.
    /// </summary>
    public void TakeDamage(int amount)
    {
        if (currentHealth <= 0 || amount <= 0)
        {
            return;
        }

        currentHealth = Mathf.Max(0, currentHealth - amount);

        if (currentHealth == 0)
        {
            Destroy(gameObject);
        }
    }
}
