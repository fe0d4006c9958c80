/*
 * Exercises the arrow projectile by launching it, stepping simulated frames and sending trigger
 * hits as messages instead of through physics. Arrow builds an already launched arrow whose owner,
 * pierce, stick, range and lifetime can be overridden. Hitbox puts the collider on a child of the
 * target, so every hit arrives from below the object that owns the health. Hit calls
 * OnTriggerEnter directly. The cases cover flight, damage once per launch, what each kind of
 * target does to the arrow, and range and lifetime expiry.
 */
using StandIn;
using UnityEngine;
using Xunit;

public class ArrowProjectileTests : SceneTest
{
    private static ArrowProjectile Arrow(Transform owner = null, int pierce = 0, bool stick = true, float range = 40f, float life = 20f)
    {
        ArrowProjectile arrow = Add<ArrowProjectile>("Arrow");
        // The arguments passed by position map onto the helper's parameters life, range, pierce
        // and stick. Two 0.1 s frames at the 10f speed carry the arrow to z = 2, which the first
        // case checks.
        arrow.Launch(owner, Vector3.forward, 10, 10f, life, range, pierce, 0f, stick);
        return arrow;
    }

    private static Collider Hitbox(GameObject root) => Child("Hitbox", root.transform).AddComponent<BoxCollider>();

    private static void Hit(ArrowProjectile arrow, Collider target) => arrow.gameObject.SendMessage("OnTriggerEnter", target);

    [Fact]
    public void LaunchedArrowFliesAndDamagesAnEnemyOncePerLaunch()
    {
        ArrowProjectile arrow = Arrow(pierce: 5);
        Frames(2, 0.1f);
        Assert.True(arrow.transform.position == new Vector3(0f, 0f, 2f));
        HealthComponent enemy = Add<HealthComponent>("Enemy", "maxHealth", 15);
        Collider box = Hitbox(enemy.gameObject);
        // The same collider is hit twice in one launch but counts once, so the enemy with 15
        // health is still alive after the frame.
        Hit(arrow, box);
        Hit(arrow, box);
        // Unity destroys objects at the end of a frame, so the null checks only see a kill once a
        // frame has run.
        Host.Frame();
        Assert.True(enemy != null);
        // Relaunching the same arrow starts a new launch, after which the same collider can be
        // damaged again and the enemy dies.
        arrow.Launch(null, Vector3.forward, 10, 10f, 20f, 40f, 5, 0f, true);
        Hit(arrow, box);
        Host.Frame();
        Assert.True(enemy == null);
    }

    /// <summary>
    /// Each row gives the target kind, pierce, stick flag, the expected fate of the arrow and
    /// whether the target took damage. For example, an enemy hit with pierce 1 is damaged while the
    /// arrow keeps flying.
    /// </summary>
    [Theory]
    [InlineData("wall", 0, false, "stuck", false)]
    [InlineData("tagged", 0, true, "gone", false)]
    [InlineData("enemy", 0, true, "stuck", true)]
    [InlineData("enemy", 0, false, "gone", true)]
    [InlineData("enemy", 1, false, "flying", true)]
    [InlineData("ally", 0, false, "flying", false)]
    [InlineData("player", 0, false, "gone", true)]
    [InlineData("owner", 0, false, "flying", false)]
    public void HitDecidesTheArrowsFate(string kind, int pierce, bool stick, string fate, bool damaged)
    {
        GameObject shooter = new GameObject("Shooter");
        // For "owner", the collider sits two levels below the shooter passed as owner, and the row
        // expects that hit to be ignored.
        GameObject root = kind == "owner" ? Child("Body", shooter.transform) : new GameObject(kind);
        // A "tagged" target carries only the Enemy tag and no health, yet the row expects the
        // arrow gone even with stick on.
        root.tag = kind == "tagged" ? "Enemy" : "Untagged";
        if (kind == "enemy" || kind == "ally")
        {
            Add<HealthComponent>(root, "faction", kind == "enemy" ? CombatFaction.Enemy : CombatFaction.Player, "maxHealth", 10);
        }

        PlayerHealth player = kind == "player" ? Add<PlayerHealth>(root, "maxHealth", 10) : null;
        ArrowProjectile arrow = Arrow(shooter.transform, pierce, stick);
        Hit(arrow, Hitbox(root));
        // This is read before the frame, while the arrow still exists. A stuck arrow is recognised
        // by having been given a parent.
        bool stuck = arrow.transform.parent != null;
        Host.Frame();
        Assert.Equal(fate, stuck ? "stuck" : arrow == null ? "gone" : "flying");
        // Damage means the health object was destroyed or, for the player, that health reached
        // zero.
        Assert.Equal(damaged, root == null || (player != null && player.CurrentHealth == 0));
    }

    [Fact]
    public void RangeEndsAFlightAndLifetimeEndsAStuckArrow()
    {
        ArrowProjectile flying = Arrow(range: 1.5f);
        ArrowProjectile stuck = Arrow(range: 0.5f, life: 0.5f);
        GameObject wall = new GameObject("Wall");
        Hit(stuck, Hitbox(wall));
        // Moving the wall drags the stuck arrow five units away, past its 0.5 range, yet it
        // survives until its 0.5 s lifetime runs out after six 0.1 s frames. Range therefore stops
        // counting once the arrow is stuck.
        wall.transform.position = new Vector3(0f, 0f, 5f);
        Frames(2, 0.1f);
        Assert.True(flying != null);
        Frames(1, 0.1f);
        Assert.True(flying == null);
        Assert.True(stuck != null);
        Frames(3, 0.1f);
        Assert.True(stuck == null);
    }
}
