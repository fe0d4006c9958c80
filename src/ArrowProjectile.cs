/*
 * Physics-driven arrow that flies in a straight line and damages what it hits, then pierces,
 * despawns or lodges in the target. Launch resets the per-shot state, clamps its arguments and
 * starts a lifetime coroutine. Update destroys the arrow once it is maxRange away from where it
 * started. Collision and trigger callbacks both lead into HandleHit, which skips the shooter,
 * plays an impact sound and damages each target at most once. It then chooses between piercing,
 * destroying and sticking. Sticking freezes the rigidbody and parents the arrow to the hit object,
 * which stops the range check and any further hit handling.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Collider))]
public class ArrowProjectile : MonoBehaviour
{
    /// <summary>
    /// These serialized values apply until Launch overwrites them, for example on an arrow placed
    /// in the scene directly.
    /// </summary>
    [Header("Fallback Settings")]
    [SerializeField]
    private int damage = 25;

    [SerializeField]
    private float speed = 24f;

    [SerializeField]
    private float lifetime = 20f;

    [SerializeField]
    private float maxRange = 40f;

    [SerializeField]
    private int pierceCount;

    [SerializeField]
    private float knockbackForce;

    [SerializeField]
    private bool stickToEnemies = true;

    [Header("Collision")]
    [SerializeField]
    private bool disableColliderWhenStuck = true;

    private Rigidbody rb;
    private Collider arrowCollider;
    private Transform owner;
    private Vector3 spawnPosition;
    private bool isStuck;
    private Coroutine despawnRoutine;
    /// <summary>
    /// Targets already damaged during this flight. HashSet.Add returns false for a repeat, so
    /// touching another collider of the same target deals no second hit.
    /// </summary>
    private readonly HashSet<IDamageable> damagedTargets = new HashSet<IDamageable>();

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        arrowCollider = GetComponent<Collider>();
    }

    /// <summary>
    /// Records a range origin and clears hits so that an arrow enabled without Launch still has
    /// valid state.
    /// </summary>
    private void OnEnable()
    {
        spawnPosition = transform.position;
        damagedTargets.Clear();
    }

    private void Update()
    {
        // A maxRange of zero or less turns the range check off. Launch clamps it to at least 0.01,
        // so only the fallback field can do that.
        if (isStuck || maxRange <= 0f)
        {
            return;
        }

        // Compares squared distances to avoid a square root. With maxRange 40, the arrow is
        // destroyed once its squared travel reaches 1600.
        if ((transform.position - spawnPosition).sqrMagnitude >= maxRange * maxRange)
        {
            Destroy(gameObject);
        }
    }

    public void Launch(
        Transform shooter,
        Vector3 direction,
        int arrowDamage,
        float arrowSpeed,
        float arrowLifetime,
        float arrowMaxRange,
        int arrowPierceCount,
        float arrowKnockbackForce,
        bool shouldStickToEnemies)
    {
        owner = shooter;
        damage = Mathf.Max(0, arrowDamage);
        // Speed, lifetime and range stay positive, while damage, pierce and knockback stay
        // non-negative. For example, an arrowSpeed of -5 becomes 0.01.
        speed = Mathf.Max(0.01f, arrowSpeed);
        lifetime = Mathf.Max(0.01f, arrowLifetime);
        maxRange = Mathf.Max(0.01f, arrowMaxRange);
        pierceCount = Mathf.Max(0, arrowPierceCount);
        knockbackForce = Mathf.Max(0f, arrowKnockbackForce);
        stickToEnemies = shouldStickToEnemies;
        isStuck = false;
        spawnPosition = transform.position;
        damagedTargets.Clear();

        // Stopping the earlier timer means a relaunch restarts the lifetime instead of letting the
        // old timer destroy the arrow early.
        if (despawnRoutine != null)
        {
            StopCoroutine(despawnRoutine);
        }

        despawnRoutine = StartCoroutine(DespawnAfterLifetime());

        if (arrowCollider != null)
        {
            // Stick may have disabled the collider, so it is turned back on for the new flight.
            arrowCollider.enabled = true;
        }

        if (rb == null)
        {
            rb = GetComponent<Rigidbody>();
        }

        if (rb == null)
        {
            return;
        }

        // A zero or near-zero direction falls back to the arrow's own forward axis.
        Vector3 shootDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
        rb.isKinematic = false;
        rb.useGravity = false;
        // Continuous dynamic detection lowers the chance that a fast arrow passes through thin
        // colliders between physics steps.
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.linearVelocity = shootDirection * speed;
        rb.angularVelocity = Vector3.zero;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (isStuck || collision == null)
        {
            return;
        }

        HandleHit(collision.collider, collision.transform);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (isStuck || other == null)
        {
            return;
        }

        HandleHit(other, other.transform);
    }

    private void HandleHit(Collider hitCollider, Transform hitTransform)
    {
        if (hitCollider == null || IsOwner(hitCollider.transform))
        {
            return;
        }

        // The impact sound plays before any filtering, so it is heard even on hits that are later
        // skipped.
        GameAudioData gameAudioData = GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;
        GameAudioManager.PlayWorldRandom(gameAudioData != null ? gameAudioData.playerArrowImpacts : null, transform.position, 1f);

        bool hasEnemyTag = HasTagInParents(hitCollider.transform, "Enemy");
        IDamageable damageable = hitCollider.GetComponentInParent<IDamageable>();
        HealthComponent healthComponent = hitCollider.GetComponentInParent<HealthComponent>();
        bool isDamageableHit = damageable != null;

        if (isDamageableHit && damagedTargets.Add(damageable))
        {
            if (healthComponent != null)
            {
                // A non-Enemy HealthComponent returns here without damage, piercing, destroying or
                // sticking. The target stays recorded in damagedTargets, so later contacts with it
                // are not damaged either.
                if (healthComponent.Faction != CombatFaction.Enemy)
                {
                    return;
                }

                GameObject source = owner != null ? owner.gameObject : gameObject;
                Vector3 hitDirection = rb != null && rb.linearVelocity.sqrMagnitude > 0.0001f
                    ? rb.linearVelocity.normalized
                    : transform.forward;

                healthComponent.TakeDamage(new DamageInfo(
                    damage,
                    source,
                    CombatFaction.Player,
                    transform.position,
                    hitDirection));
            }
            else
            {
                damageable.TakeDamage(damage);
            }

            // Non-Enemy health components already returned above, so this passes only for
            // damageables that have no HealthComponent.
            if (healthComponent == null || healthComponent.Faction != CombatFaction.Enemy)
            {
                ApplyKnockback(hitCollider.attachedRigidbody);
            }
        }

        // Every damageable contact uses up one pierce, even a repeat that dealt no damage. With
        // pierceCount 2, the third damageable contact falls through to the checks below.
        if (isDamageableHit && pierceCount > 0)
        {
            pierceCount--;
            return;
        }

        // Enemy-tagged objects always destroy the arrow. Because this check comes first,
        // stickToEnemies only matters for damageables that carry no Enemy tag.
        if (hasEnemyTag)
        {
            Destroy(gameObject);
            return;
        }

        if (isDamageableHit && !stickToEnemies)
        {
            Destroy(gameObject);
            return;
        }

        // Anything left over, such as scenery or an allowed damageable, receives the lodged arrow.
        Stick(hitTransform);
    }

    private bool IsOwner(Transform hitTransform)
    {
        // Children of the shooter count as the owner too, so the arrow ignores the shooter's own
        // limbs and attachments.
        return owner != null && hitTransform != null && (hitTransform == owner || hitTransform.IsChildOf(owner));
    }

    private bool HasTagInParents(Transform target, string tagName)
    {
        Transform current = target;
        while (current != null)
        {
            if (current.CompareTag(tagName))
            {
                return true;
            }

            current = current.parent;
        }

        return false;
    }

    private void ApplyKnockback(Rigidbody targetRigidbody)
    {
        if (targetRigidbody == null || knockbackForce <= 0f)
        {
            return;
        }

        Vector3 direction = rb != null && rb.linearVelocity.sqrMagnitude > 0.0001f
            ? rb.linearVelocity.normalized
            : transform.forward;

        targetRigidbody.AddForce(direction * knockbackForce, ForceMode.Impulse);
    }

    private void Stick(Transform hitTransform)
    {
        // isStuck makes Update and both collision callbacks return early from now on.
        isStuck = true;

        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic = true;
        }

        if (arrowCollider != null && disableColliderWhenStuck)
        {
            arrowCollider.enabled = false;
        }

        if (hitTransform != null && !IsOwner(hitTransform))
        {
            // worldPositionStays keeps the arrow's current world pose, so it stays embedded where
            // it hit and then moves with the target.
            transform.SetParent(hitTransform, true);
        }
    }

    private IEnumerator DespawnAfterLifetime()
    {
        // Runs whether or not the arrow is stuck, so a lodged arrow still disappears once its
        // lifetime ends.
        yield return new WaitForSeconds(lifetime);
        Destroy(gameObject);
    }
}
