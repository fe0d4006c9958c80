/*
 * The player's crossbow: Awake fills the quiver to the base capacity of 24, and Update lets a left
 * click through only past every gate before Shoot runs. Shoot spends an arrow, starts the reload
 * and hands the flight settings to a new arrow. ApplyUpgradeProgress switches damage, reload and
 * capacity from outside. Each ammo change goes through SetAmmo, which clamps the count and raises
 * OnAmmoChanged.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// A left mouse press, with arrows left, the reload time passed, the story lock free and no
/// upgrade window or pause menu open, spends one arrow and launches a copy of the arrow prefab
/// along the fire point's forward axis.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerCrossbowShooter : MonoBehaviour
{
    [Header("Arrow")]
    [SerializeField] private ArrowProjectile arrowPrefab;
    [Tooltip("Точка вылета стрелы. Если не задана, используется сам объект.")]
    [SerializeField] private Transform firePoint;

    [Header("Damage")]
    [SerializeField, Min(0)] private int damage = 25;
    [SerializeField, Min(0)] private int upgradedDamage = 35;

    [Header("Reload")]
    [SerializeField, Min(0f)] private float reloadTime = 1f;
    [SerializeField, Min(0f)] private float upgradedReloadTime = 0.7f;

    [Header("Arrow Flight")]
    [SerializeField] private float arrowSpeed = 24f;
    [SerializeField] private float arrowLifetime = 20f;
    [SerializeField] private float maxRange = 40f;
    [SerializeField, Min(0)] private int pierceCount;
    [SerializeField, Min(0f)] private float knockbackForce;
    [SerializeField] private bool stickToEnemies = true;

    [Header("Story")]
    [Tooltip("Если не задан, ищется на объекте и его родителях.")]
    [SerializeField] private PlayerStoryLock playerStoryLock;

    /// <summary>
    /// The count stays between 0 and capacity. nextShotTime is the Time.time from which the next
    /// shot is allowed.
    /// </summary>
    private int currentAmmo;
    private int capacity;
    private bool damageUpgraded;
    private bool reloadUpgraded;
    private float nextShotTime;

    public event Action<int> OnAmmoChanged;

    public int CurrentAmmo => currentAmmo;

    private void Awake()
    {
        if (playerStoryLock == null)
        {
            playerStoryLock = GetComponentInParent<PlayerStoryLock>();
        }

        // The quiver starts full at level 0, before any upgrade progress is applied.
        capacity = CapacityForLevel(0);
        currentAmmo = capacity;
    }

    private void Update()
    {
        if (Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame)
        {
            return;
        }

        // An empty quiver, a running reload or a missing prefab ignores the press without spending
        // an arrow.
        if (currentAmmo <= 0 || Time.time < nextShotTime || arrowPrefab == null)
        {
            return;
        }

        if ((playerStoryLock != null && playerStoryLock.IsInteractionLocked) ||
            UpgradeWindowController.IsAnyOpen ||
            PauseMenuController.IsPaused)
        {
            return;
        }

        Shoot();
    }

    /// <summary>
    /// The count is clamped to 0..capacity (24, 36 or 48 by quiver level), as
    /// ProgressManager.SetArrows does.
    /// </summary>
    public void SetAmmo(int ammo)
    {
        currentAmmo = Mathf.Clamp(ammo, 0, capacity);
        OnAmmoChanged?.Invoke(currentAmmo);
    }

    public void ApplyUpgradeProgress(bool damageUpgraded, bool reloadUpgraded, int quiverLevel)
    {
        this.damageUpgraded = damageUpgraded;
        this.reloadUpgraded = reloadUpgraded;
        // A larger capacity does not refill the quiver and raises no ammo event.
        capacity = CapacityForLevel(quiverLevel);

        // A smaller quiver drops the arrows that no longer fit.
        if (currentAmmo > capacity)
        {
            // Example: 40 arrows with the capacity going from 48 to 24 leaves 24, and
            // OnAmmoChanged is raised.
            SetAmmo(currentAmmo);
        }
    }

    private void Shoot()
    {
        // Update has already checked that currentAmmo is above 0, so this never clamps at zero.
        SetAmmo(currentAmmo - 1);
        // With the defaults, shots are at least 1 second apart, or 0.7 seconds with the reload
        // upgrade.
        nextShotTime = Time.time + (reloadUpgraded ? upgradedReloadTime : reloadTime);

        Transform origin = firePoint != null ? firePoint : transform;
        ArrowProjectile arrow = Instantiate(arrowPrefab, origin.position, origin.rotation);
        // The arrow is given this object's transform, not the fire point, along with the fire
        // point's forward axis.
        arrow.Launch(
            transform,
            origin.forward,
            damageUpgraded ? upgradedDamage : damage,
            arrowSpeed,
            arrowLifetime,
            maxRange,
            pierceCount,
            knockbackForce,
            stickToEnemies);
    }

    private static int CapacityForLevel(int quiverLevel)
    {
        // The level is clamped first, so -1 gives 24 and 5 gives 48.
        return Mathf.Clamp(quiverLevel, 0, 2) switch
        {
            1 => 36,
            2 => 48,
            _ => 24
        };
    }
}
