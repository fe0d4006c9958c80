/*
 * Tests the bridge that copies the player's health, stealth energy and arrows between the progress
 * manager and the player components. Player builds a player with health, stealth ability, crossbow
 * and bridge, then runs a frame so the bridge restores the player from the manager. Saved reads
 * the manager's current snapshot. Further cases cover stealth drain and refill under a zero time
 * scale, and death and restore clamping in player health.
 */
using StandIn;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class PlayerProgressBridgeTests : SceneTest
{
    private readonly ProgressManager manager;
    private PlayerHealth health;
    private PlayerStealthAbility stealth;
    private PlayerCrossbowShooter shooter;

    public PlayerProgressBridgeTests()
    {
        // xUnit makes a new instance for each case, so every case gets its own manager.
        manager = Add<ProgressManager>("PM", "loadSaveOnAwake", false);
    }

    private PlayerProgressSnapshot Saved => manager.GetPlayerSnapshot();

    private PlayerProgressBridge Player(bool captureOnDisable = true)
    {
        GameObject go = new GameObject("Player");
        health = Add<PlayerHealth>(go);
        stealth = Add<PlayerStealthAbility>(go);
        shooter = Add<PlayerCrossbowShooter>(go, "arrowPrefab", Add<ArrowProjectile>("Arrow"));
        PlayerProgressBridge bridge = Add<PlayerProgressBridge>(go, "captureOnDisable", captureOnDisable);
        Host.Frame();
        return bridge;
    }

    [Fact]
    public void StartRestoresThePlayerAndChangesAreWrittenBack()
    {
        // The stealth duration upgrade raises the maximum energy to 6, which takes precedence over
        // the saved 4. The quiver upgrade makes room for 30 arrows.
        manager.TryUpgradeStealthDuration(0);
        manager.TryUpgradeQuiver(0);
        manager.SetHealth(60, 120);
        manager.SetAbilityState(2f, 4f, 1.5f);
        manager.SetArrows(30);
        Player();
        Assert.Equal((60, 120, 30), (health.CurrentHealth, health.MaxHealth, shooter.CurrentAmmo));
        Assert.Equal((2f, 6f, 6f), (stealth.CurrentStealthEnergy, stealth.MaxStealthEnergy, Saved.MaxAbility));
        // The restored 1.5 s recovery delay has already had a frame subtracted by the time it is
        // read.
        Assert.InRange(stealth.RecoveryDelayRemaining, 1.4f, 1.5f);
        health.TakeDamage(10);
        Host.Press(Keyboard.current.qKey);
        Host.Press(Mouse.current.leftButton);
        Host.Frame(0.5f);
        // Each change is written back as it happens: 10 damage leaves 50, half a second of active
        // stealth drains 2 to 1.5 with no recovery delay, and one shot leaves 29.
        Assert.Equal((50, 1.5f, 0f, 29), (Saved.CurrentHealth, Saved.CurrentAbility, Saved.AbilityRecoveryDelayRemaining, Saved.Arrows));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CaptureNowAndOnDisableStoreWhatNoEventReports(bool captureOnDisable)
    {
        PlayerProgressBridge bridge = Player(captureOnDisable);
        Host.Press(Keyboard.current.qKey);
        Host.Frame();
        Host.Press(Keyboard.current.qKey);
        Frames(11, 0.1f);
        bridge.CaptureNow();
        // After stealth is toggled off, the recovery delay counts down from 3 with no event
        // reporting it, so only CaptureNow stores the roughly 1.9 s left.
        Assert.InRange(Saved.AbilityRecoveryDelayRemaining, 1.7f, 2f);
        Frames(10, 0.1f);
        bridge.gameObject.SetActive(false);
        health.TakeDamage(10);
        // With capture on disable, the value near 0.9 after another second is stored; without it,
        // the earlier 1.9 remains. While disabled, damage is not written back, so health stays at
        // 100.
        Assert.InRange(Saved.AbilityRecoveryDelayRemaining, captureOnDisable ? 0.7f : 1.6f, captureOnDisable ? 1f : 2f);
        Assert.Equal(100, Saved.CurrentHealth);
        bridge.gameObject.SetActive(true);
        health.TakeDamage(10);
        // Once re-enabled, the next hit is written back and includes the earlier unreported one,
        // giving 100 − 20 = 80.
        Assert.Equal(80, Saved.CurrentHealth);
    }

    /// <summary>
    /// Stealth lasts 4 + 2 × level seconds. The upgrade shortens the 3 s delay to 3/1.3, about 2.31
    /// s, and refills 1.3 energy per second instead of 1.
    /// </summary>
    [Theory]
    [InlineData(0, false, 4f, 3f, 1f)]
    [InlineData(1, true, 6f, 3f / 1.3f, 1.3f)]
    [InlineData(2, false, 8f, 3f, 1f)]
    public void StealthDrainsInRealTimeThenRefillsAfterTheDelay(int level, bool upgraded, float seconds, float delay, float refill)
    {
        PlayerStealthAbility ability = Add<PlayerStealthAbility>("Player");
        // Energy is restored to 99 and then capped by the level's maximum, so stealth starts full.
        ability.RestoreProgress(99f, 99f, 0f);
        ability.ApplyUpgradeProgress(level, upgraded);
        // With time scaled to zero, the drain and refill below still advance, which shows they run
        // on unscaled time.
        Time.timeScale = 0f;
        Host.Press(Keyboard.current.qKey);
        Frames((int)seconds - 1, 1f);
        Assert.True(ability.IsStealthActive);
        Assert.Equal(1f, ability.CurrentStealthEnergy, 3);
        Host.Frame(1f);
        Assert.False(ability.IsStealthActive);
        Assert.Equal(delay, ability.RecoveryDelayRemaining, 3);
        // A press during the delay with no energy does not turn stealth on.
        Host.Press(Keyboard.current.qKey);
        Host.Frame(delay);
        Assert.Equal((false, 0f), (ability.IsStealthActive, ability.CurrentStealthEnergy));
        Host.Frame(1f);
        Assert.Equal(refill, ability.CurrentStealthEnergy, 3);
    }

    [Fact]
    public void PlayerHealthDiesOnceAndClampsRestores()
    {
        PlayerHealth player = Add<PlayerHealth>("Player", "maxHealth", 20);
        int deaths = 0;
        player.OnDeath += () => deaths++;
        player.TakeDamage(15);
        Assert.Equal(0, deaths);
        player.TakeDamage(50);
        player.TakeDamage(5);
        // Damage past zero fires the death event once, and further damage fires nothing more.
        Assert.Equal((0, 1), (player.CurrentHealth, deaths));
        player.RestoreProgress(-5, 0);
        // Restore clamps health to at least 0 and the maximum to at least 1, without firing
        // another death event.
        Assert.Equal((0, 1, 1), (player.CurrentHealth, player.MaxHealth, deaths));
        player.RestoreProgress(150, 7);
        // Health above the restored maximum of 7 is cut down to 7.
        Assert.Equal(7, player.CurrentHealth);
    }
}
