/*
 * Tests the crossbow shooter on a player at (1, 2, 3) with a 90 degree yaw, so it faces +x, using
 * an arrow prefab and speed 10. Shots finds fired arrows by the "(Clone)" suffix that Unity gives
 * instantiated copies, which leaves out the prefab itself. The cases cover ammo use and its event,
 * damage and reload upgrades, the states that block a shot, and quiver capacity.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class PlayerCrossbowShooterTests : SceneTest
{
    private PlayerStoryLock storyLock;

    private PlayerCrossbowShooter Shooter()
    {
        GameObject player = new GameObject("Player");
        player.transform.position = new Vector3(1f, 2f, 3f);
        player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        storyLock = Add<PlayerStoryLock>(player);
        PlayerCrossbowShooter shooter = Add<PlayerCrossbowShooter>(player, "arrowPrefab", Add<ArrowProjectile>("Arrow"), "arrowSpeed", 10f);
        // One frame runs start-up, which fills the quiver to its capacity of 24.
        Host.Frame();
        return shooter;
    }

    private static ArrowProjectile[] Shots() =>
        Object.FindObjectsByType<ArrowProjectile>(FindObjectsSortMode.None).Where(a => a.name == "Arrow(Clone)").ToArray();

    [Fact]
    public void ShotSpendsAnArrowAndLaunchesOneForward()
    {
        PlayerCrossbowShooter shooter = Shooter();
        int reported = -1;
        shooter.OnAmmoChanged += ammo => reported = ammo;
        Press(Mouse.current.leftButton);
        ArrowProjectile arrow = Assert.Single(Shots());
        // One shot takes 24 down to 23, and the event reports the same count.
        Assert.Equal((23, 23), (shooter.CurrentAmmo, reported));
        Assert.True(arrow.GetComponent<Rigidbody>().linearVelocity == new Vector3(10f, 0f, 0f));
        // The arrow sits 10/60 ahead of the player on x, one 1/60 s step at its speed of 10.
        Assert.True(arrow.transform.position == new Vector3(1f + 10f / 60f, 2f, 3f));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void UpgradesRaiseDamageAndShortenReload(bool damage, bool reload)
    {
        PlayerCrossbowShooter shooter = Shooter();
        // The arguments are the damage upgrade, the reload upgrade and the quiver level. Only the
        // damage upgrade lets one hit kill 30 health. The second press at 0.8 s fires only with
        // the reload upgrade, giving 22 instead of 23.
        shooter.ApplyUpgradeProgress(damage, reload, 0);
        HealthComponent enemy = Add<HealthComponent>("Enemy", "maxHealth", 30);
        Press(Mouse.current.leftButton);
        Shots()[0].SendMessage("OnTriggerEnter", enemy.gameObject.AddComponent<BoxCollider>());
        Press(Mouse.current.leftButton, 0.8f);
        Host.Frame();
        Assert.Equal(damage, enemy == null);
        Assert.Equal(reload ? 22 : 23, shooter.CurrentAmmo);
    }

    [Fact]
    public void NoShotWithoutAmmoDuringReloadUnderTheStoryLockInTheShopOrPaused()
    {
        PlayerCrossbowShooter shooter = Shooter();
        Press(Mouse.current.leftButton);
        // This second press falls inside the reload. The following ones are blocked in turn by the
        // story lock, the open upgrade window and the pause menu, so ammo stays at 23.
        Press(Mouse.current.leftButton, 0.5f);
        storyLock.PushLock();
        Press(Mouse.current.leftButton, 1f);
        storyLock.PopLock();
        UpgradeWindowController window = Add<UpgradeWindowController>("Window");
        window.Open(Add<UpgradeStationInteractor>("Workbench"));
        Press(Mouse.current.leftButton);
        window.Close();
        Add<PauseMenuController>("Pause");
        Press(Keyboard.current.escapeKey);
        Press(Mouse.current.leftButton);
        Press(Keyboard.current.escapeKey);
        Assert.Equal(23, shooter.CurrentAmmo);
        shooter.SetAmmo(0);
        // At zero ammo no shot fires even after the reload time, so only the first arrow exists.
        Press(Mouse.current.leftButton, 1f);
        Assert.Single(Shots());
        Assert.Equal(0, shooter.CurrentAmmo);
    }

    [Theory]
    [InlineData(0, 24)]
    [InlineData(1, 36)]
    [InlineData(2, 48)]
    public void QuiverLevelSetsTheCapacity(int level, int capacity)
    {
        PlayerCrossbowShooter shooter = Shooter();
        // Capacity is 24 plus 12 per quiver level. SetAmmo clamps to that capacity, going back to
        // level 0 cuts the count back to 24, and negative values clamp to 0.
        shooter.ApplyUpgradeProgress(false, false, level);
        shooter.SetAmmo(100);
        Assert.Equal(capacity, shooter.CurrentAmmo);
        shooter.ApplyUpgradeProgress(false, false, 0);
        Assert.Equal(24, shooter.CurrentAmmo);
        shooter.SetAmmo(-3);
        Assert.Equal(0, shooter.CurrentAmmo);
    }
}
