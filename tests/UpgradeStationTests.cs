/*
 * Checks UpgradeStationInteractor and UpgradeWindowController. Station builds a player with
 * movement, input, story lock and a collider, plus a text prompt, a dialogue panel, a window and a
 * station of the given type. Trigger sends trigger messages carrying the player's collider. The
 * blacksmith talks first and opens the window when his dialogue ends; the workbench opens it at
 * once unless the game is paused or the player is story-locked. The last test buys through the
 * window and checks gold, upgrade flags and the player components it updates.
 */
using StandIn;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class UpgradeStationTests : SceneTest
{
    private GameObject player;
    private GameObject prompt;
    private GameObject panel;
    private TMP_Text line;
    private UpgradeWindowController window;

    private UpgradeStationInteractor Station(UpgradeStationType type)
    {
        player = new GameObject("Player");
        player.AddComponent<PlayerMovement>();
        player.AddComponent<PlayerInputReader>();
        player.AddComponent<PlayerStoryLock>();
        player.AddComponent<BoxCollider>();
        // The prompt is a text object; the tests check both its active state and its text.
        prompt = Add<TextMeshProUGUI>("InteractPrompt").gameObject;
        panel = new GameObject("Panel");
        line = DialoguePanel(panel);
        window = Add<UpgradeWindowController>("Window");
        UpgradeStationInteractor station = Add<UpgradeStationInteractor>("Station", "stationType", type);
        Frames(1);
        return station;
    }

    private void Trigger(UpgradeStationInteractor station, string message)
    {
        station.gameObject.SendMessage(message, player.GetComponent<BoxCollider>());
    }

    [Fact]
    public void BlacksmithGreetsOnceThenOpensTheShop()
    {
        UpgradeStationInteractor station = Station(UpgradeStationType.Blacksmith);
        Assert.False(prompt.activeSelf);
        Trigger(station, "OnTriggerEnter");
        Frames(1);
        Assert.True(prompt.activeSelf);
        Assert.Equal("Нажмите [E]", prompt.GetComponent<TMP_Text>().text);

        // The first E opens the greeting and the second shows the next line. BlacksmithIntroduced
        // turns true only on the E that ends the dialogue, which also opens the upgrade window.
        PressE();
        Assert.True(panel.activeSelf);
        Assert.StartsWith("Привет.", line.text);
        Assert.False(prompt.activeSelf);
        PressE();
        Assert.StartsWith("Могу усилить", line.text);
        Assert.False(ProgressManager.Instance.BlacksmithIntroduced);
        PressE();
        Assert.True(ProgressManager.Instance.BlacksmithIntroduced);
        Assert.False(panel.activeSelf);
        Assert.True(UpgradeWindowController.IsAnyOpen);
        Assert.True(window.gameObject.activeSelf);

        // While the window is open, E starts no dialogue and the prompt stays hidden; closing the
        // window brings the prompt back.
        PressE();
        Frames(1);
        Assert.False(panel.activeSelf);
        Assert.False(prompt.activeSelf);
        window.Close();
        Assert.False(window.gameObject.activeSelf);
        Assert.True(prompt.activeSelf);

        // Once introduced, the blacksmith gives a one-line return greeting and then opens the
        // window.
        PressE();
        Assert.StartsWith("Снова за делом?", line.text);
        PressE();
        Assert.True(UpgradeWindowController.IsAnyOpen);
        window.Close();
        // After the player leaves the trigger, E opens nothing.
        Trigger(station, "OnTriggerExit");
        Assert.False(prompt.activeSelf);
        PressE();
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void WorkbenchOpensAtOnceUnlessPausedOrLocked()
    {
        UpgradeStationInteractor station = Station(UpgradeStationType.Workbench);
        GameObject menu = new GameObject("Menu");
        Add<PauseMenuController>("Pause", "menuRoot", menu);
        Assert.False(menu.activeSelf);
        Trigger(station, "OnTriggerEnter");

        // Escape pauses, shows the menu and sets timeScale to 0, and E then opens no window; a
        // second Escape undoes all three.
        Press(Keyboard.current.escapeKey);
        Assert.True(PauseMenuController.IsPaused);
        Assert.True(menu.activeSelf);
        Assert.Equal(0f, Time.timeScale);
        PressE();
        Assert.False(UpgradeWindowController.IsAnyOpen);
        Press(Keyboard.current.escapeKey);
        Assert.False(PauseMenuController.IsPaused);
        Assert.False(menu.activeSelf);
        Assert.Equal(1f, Time.timeScale);

        PlayerStoryLock storyLock = player.GetComponent<PlayerStoryLock>();
        // A story lock hides the prompt and blocks opening; the prompt returns one frame after the
        // pop.
        storyLock.PushLock();
        PressE();
        Assert.False(prompt.activeSelf);
        Assert.False(UpgradeWindowController.IsAnyOpen);
        storyLock.PopLock();
        Frames(1);
        Assert.True(prompt.activeSelf);

        // The workbench opens the window on E without any dialogue.
        PressE();
        Assert.True(UpgradeWindowController.IsAnyOpen);
        Assert.False(panel.activeSelf);
        Assert.False(prompt.activeSelf);
    }

    [Fact]
    public void PurchasesNeedGoldAndStopAtTheMaximum()
    {
        // No station is used here: the window is driven directly, with the player components it
        // updates placed on a hero object.
        ProgressManager manager = ProgressManager.EnsureInstance();
        GameObject hero = new GameObject("Player");
        PlayerStealthAbility stealth = hero.AddComponent<PlayerStealthAbility>();
        PlayerCrossbowShooter shooter = hero.AddComponent<PlayerCrossbowShooter>();
        hero.AddComponent<PlayerProgressBridge>();
        TMP_Text status = Add<TextMeshProUGUI>("Status");
        UpgradeWindowController shop = Add<UpgradeWindowController>("Window", "statusText", status);
        Frames(1);

        // With no gold the purchase fails and the status text reports it.
        shop.BuyCrossbowDamage();
        Assert.False(manager.CrossbowDamageUpgraded);
        Assert.StartsWith("Недостаточно золота.", status.text);

        // 425 gold pays for one of each purchase and is spent down to exactly 0; the shooter's
        // CurrentAmmo is expected at 34 and MaxStealthEnergy at 6 afterwards.
        manager.AddGold(425);
        shop.BuyStealthDuration();
        Assert.Equal(6f, stealth.MaxStealthEnergy);
        shop.BuyStealthRecovery();
        shop.BuyCrossbowDamage();
        shop.BuyCrossbowReload();
        shop.BuyQuiver();
        shop.BuyArrows();
        shop.BuyHealingPotion();
        Assert.Equal(0, manager.Gold);
        Assert.Equal(1, manager.StealthDurationUpgradeLevel);
        Assert.True(manager.StealthRecoveryUpgraded);
        Assert.True(manager.CrossbowDamageUpgraded);
        Assert.True(manager.CrossbowReloadUpgraded);
        Assert.Equal(1, manager.QuiverUpgradeLevel);
        Assert.Equal(34, shooter.CurrentAmmo);
        Assert.Equal(1, manager.HealingPotions);

        // Buying a reload upgrade already owned keeps all 100 gold and reports it in the status
        // text.
        manager.AddGold(100);
        shop.BuyCrossbowReload();
        Assert.Equal(100, manager.Gold);
        Assert.StartsWith("Уже улучшено", status.text);
    }
}
