/*
 * Exercises ProgressManager through its public API against a real save file in the per-test
 * persistent data path. Progress is changed, written with SaveAtPoint or SaveGame, and then read
 * back by a fresh manager whose loadSaveOnAwake is set. Old or damaged saves are written directly
 * as JSON to check migration and the fallback to new data. The quest tests call the alchemist
 * interaction and delivery methods in the order play uses them. The limit tests check clamping of
 * gold, arrows and potions, and the results that upgrades and shop purchases report.
 */
using System;
using System.IO;
using StandIn;
using TheLastPotion.Progress;
using UnityEngine;
using Xunit;

public class ProgressManagerTests : SceneTest
{
    /// <summary>
    /// Must match the saveFileName that Manager sets, so the tests read and write the same file the
    /// manager uses.
    /// </summary>
    private static string SaveFile => Path.Combine(Host.PersistentDataPath, "p.json");

    /// <summary>
    /// SceneTest's Add sets these fields before Awake, so loadSaveOnAwake decides whether Awake
    /// reads SaveFile. A later test expects MaxHealingPotions to be 4 even though 9 is given here.
    /// </summary>
    private static ProgressManager Manager(bool load = false) =>
        Add<ProgressManager>("PM", "saveFileName", "p.json", "loadSaveOnAwake", load, "maxHealingPotions", 9);

    private static ProgressManager Reload()
    {
        // Switching scene before adding a loading manager matches entering the hub again; the
        // first test checks that this manager becomes ProgressManager.Instance and holds the saved
        // values.
        Host.NewScene("Hub");
        return Manager(true);
    }

    private static void WriteSave(ProgressSaveData data)
    {
        Directory.CreateDirectory(Host.PersistentDataPath);
        // Writes ProgressSaveData the way Unity serializes it, so tests can plant old versions or
        // finished quests without going through the manager.
        File.WriteAllText(SaveFile, JsonUtility.ToJson(data, false));
    }

    [Fact]
    public void SavedProgressIsReadBackByAManagerThatLoadsOnAwake()
    {
        ProgressManager pm = Manager();
        pm.MarkHubTutorialCompleted();
        // The hub tutorial is marked first, so this interaction issues quest 0; that is what
        // leaves phase DeliverPotion and the carried potion id in the save.
        pm.ProcessAlchemistInteraction();
        pm.AddGold(70);
        pm.SetArrows(9);
        Assert.True(pm.SaveAtPoint("Village", "Gate"));
        Assert.True(File.Exists(SaveFile));

        pm = Reload();
        Assert.Same(pm, ProgressManager.Instance);
        Assert.Equal((70, 9, QuestPhase.DeliverPotion, "deliver_sir_edric"), (pm.Gold, pm.GetPlayerSnapshot().Arrows, pm.CurrentQuestPhase, pm.CarriedQuestPotionId));
        Assert.Equal(("Village", "Gate", true), (pm.LastSceneName, pm.LastSpawnPointId, pm.HubTutorialCompleted));
    }

    [Fact]
    public void DamagedSaveIsLoggedAndNewDataUsed()
    {
        Directory.CreateDirectory(Host.PersistentDataPath);
        // Malformed JSON must not stop Awake: the manager logs an error, which lands in Log
        // through SceneTest's console redirect, and starts from default values.
        File.WriteAllText(SaveFile, "{ gold: oops");
        ProgressManager pm = Manager(true);
        Assert.Contains("Error: Не удалось загрузить прогресс", Log.ToString());
        // Defaults after a failed load: no gold, 24 arrows, quest not started and hub tutorial not
        // done.
        Assert.Equal((0, 24, QuestPhase.NotStarted, false), (pm.Gold, pm.GetPlayerSnapshot().Arrows, pm.CurrentQuestPhase, pm.HubTutorialCompleted));
    }

    /// <summary>
    /// Rows: a version 4 save with 30 arrows gets quiver level 1 and keeps 30; with 40 arrows it
    /// gets level 2 and keeps 40; a version 6 save gets no level and its 30 arrows are cut to 24.
    /// Arrows above 24 survive only in migrated rows, so migration must raise capacity before
    /// arrows are clamped. BlacksmithIntroduced survives only at version 6.
    /// </summary>
    [Theory]
    [InlineData(4, 30, 1, 30)]
    [InlineData(4, 40, 2, 40)]
    [InlineData(6, 30, 0, 24)]
    public void OldSaveIsMigratedBeforeItIsSanitized(int version, int arrows, int quiver, int kept)
    {
        ProgressSaveData save = new ProgressSaveData { saveVersion = version, blacksmithIntroduced = true };
        save.player.arrows = arrows;
        WriteSave(save);
        ProgressManager pm = Manager(true);
        Assert.Equal((quiver, kept, version == 6), (pm.QuiverUpgradeLevel, pm.GetPlayerSnapshot().Arrows, pm.BlacksmithIntroduced));
    }

    [Fact]
    public void SaveBeforeVersion3CountsTheTutorialAsDone()
    {
        // A version 1 save sets none of the tutorial flags, yet the test expects all three to read
        // as completed after load.
        ProgressSaveData save = new ProgressSaveData { saveVersion = 1 };
        // Ability 5 of 10 is expected back as 2 of a maximum of 4.
        save.player.maxAbility = 10f;
        save.player.currentAbility = 5f;
        WriteSave(save);
        ProgressManager pm = Manager(true);
        Assert.True(pm.IntroCompleted && pm.TessaOpeningCompleted && pm.HubTutorialCompleted);
        Assert.Equal((2f, 4f), (pm.GetPlayerSnapshot().CurrentAbility, pm.GetPlayerSnapshot().MaxAbility));
    }

    [Fact]
    public void ResetAndNewGameDeleteTheSave()
    {
        ProgressManager pm = Manager();
        pm.AddGold(5);
        pm.SaveGame();
        // Both deletion paths must remove the file and zero the gold; StartNewGame also records
        // the start scene and spawn id it is given.
        pm.DeleteSaveAndResetProgress();
        Assert.False(File.Exists(SaveFile));
        Assert.Equal(0, pm.Gold);

        pm.AddGold(5);
        pm.SaveGame();
        pm.StartNewGame("Intro", "Start");
        Assert.False(File.Exists(SaveFile));
        Assert.Equal((0, "Intro", "Start"), (pm.Gold, pm.LastSceneName, pm.LastSpawnPointId));
    }

    [Fact]
    public void EnsureInstanceCreatesTheManagerWhenNoneExists()
    {
        // No manager is in the scene, so EnsureInstance has to create one, and a second call must
        // return the same object. QuestCount 4 matches the four quests the chain test walks.
        ProgressManager pm = ProgressManager.EnsureInstance();
        Assert.NotNull(pm);
        Assert.Same(pm, ProgressManager.Instance);
        Assert.Same(pm, ProgressManager.EnsureInstance());
        Assert.Equal(4, pm.QuestCount);
    }

    [Fact]
    public void QuestChainRunsToTheEnd()
    {
        ProgressManager pm = Manager();
        // Before the hub tutorial is done, the alchemist only answers WaitingForDelivery and the
        // phase stays NotStarted.
        Assert.Equal(AlchemistInteractionType.WaitingForDelivery, pm.ProcessAlchemistInteraction().Type);
        Assert.Equal(QuestPhase.NotStarted, pm.CurrentQuestPhase);
        pm.MarkHubTutorialCompleted();

        AlchemistInteractionResult r = pm.ProcessAlchemistInteraction();
        Assert.Equal((AlchemistInteractionType.QuestIssued, 0), (r.Type, r.IssuedQuestIndex));
        // Each round delivers quest i and then turns it in. Rounds 0 to 2 issue i+1, while round 3
        // issues -1. Every turn-in pays 50, so gold after round i is 50*(i+1), ending at 200 with
        // CurrentQuestIndex 4.
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(AlchemistConversationType.WaitingForDelivery, pm.GetAlchemistConversationPlan().Type);
            // An encounter can start only until that quest's potion is delivered.
            Assert.True(pm.CanStartQuestEncounter(i));
            Assert.Equal(QuestDeliveryResult.Success, pm.TryDeliverQuestPotion(i));
            Assert.False(pm.CanStartQuestEncounter(i));
            r = pm.ProcessAlchemistInteraction();
            Assert.Equal(i < 3
                ? (AlchemistInteractionType.QuestTurnedInAndNextIssued, i + 1, i, 50)
                : (AlchemistInteractionType.FinalQuestTurnedIn, -1, 3, 50),
                (r.Type, r.IssuedQuestIndex, r.TurnedInQuestIndex, r.RewardGold));
            Assert.Equal(50 * (i + 1), pm.Gold);
        }

        Assert.True(pm.AllQuestsCompleted && pm.IsQuestCompleted("deliver_final_potion"));
        Assert.Equal(AlchemistInteractionType.AllQuestsAlreadyCompleted, pm.ProcessAlchemistInteraction().Type);
        Assert.Equal((200, 4), (pm.Gold, pm.CurrentQuestIndex));
    }

    [Fact]
    public void StalePlanIsRefusedWithNothingChanged()
    {
        ProgressManager pm = Manager();
        pm.MarkHubTutorialCompleted();
        // Plans are captured here and replayed later to check that CompleteAlchemistConversation
        // accepts a plan only while it still matches the current state.
        AlchemistConversationPlan issue = pm.GetAlchemistConversationPlan();
        Assert.True(pm.CompleteAlchemistConversation(issue));
        pm.TryDeliverQuestPotion(0);
        AlchemistConversationPlan turnIn = pm.GetAlchemistConversationPlan();
        Assert.Equal((AlchemistConversationType.TurnInAndIssueNext, 1, 50), (turnIn.Type, turnIn.NextQuestIndex, turnIn.RewardGold));
        Assert.True(pm.CompleteAlchemistConversation(turnIn));
        pm.TryDeliverQuestPotion(1);

        // Counting starts here so the refused calls can be shown to raise no events.
        int events = 0;
        pm.ProgressChanged += () => events++;
        pm.QuestChanged += () => events++;
        Assert.False(pm.CompleteAlchemistConversation(issue));
        Assert.False(pm.CompleteAlchemistConversation(turnIn));
        Assert.False(pm.CompleteAlchemistConversation(new AlchemistConversationPlan(AlchemistConversationType.TurnInFinalQuest, 0)));
        // The state left by the two valid plans is 50 gold from one turn-in and quest 1 delivered
        // and awaiting return; the three stale plans leave it unchanged.
        Assert.Equal((0, 50, 1, QuestPhase.ReturnToAlchemist), (events, pm.Gold, pm.CurrentQuestIndex, pm.CurrentQuestPhase));
    }

    [Fact]
    public void DeliveryResultsAndEncounterGate()
    {
        ProgressManager pm = Manager();
        Assert.Equal(QuestDeliveryResult.NoActiveDelivery, pm.TryDeliverQuestPotion(0));
        // Issuing through a plan succeeds before the hub tutorial, but the encounter stays closed
        // until the tutorial is marked.
        pm.CompleteAlchemistConversation(new AlchemistConversationPlan(AlchemistConversationType.IssueCurrentQuest, 0));
        Assert.False(pm.CanStartQuestEncounter(0));
        pm.MarkHubTutorialCompleted();
        Assert.True(pm.CanStartQuestEncounter(0));
        Assert.False(pm.CanStartQuestEncounter(1));
        // A delivery at the wrong quest index fails without using up the carried potion.
        Assert.Equal(QuestDeliveryResult.WrongQuestTarget, pm.TryDeliverQuestPotion(1));
        Assert.True(pm.HasQuestPotion);
        Assert.Equal(QuestDeliveryResult.Success, pm.TryDeliverQuestPotion(0));
        Assert.Equal(QuestDeliveryResult.NoActiveDelivery, pm.TryDeliverQuestPotion(0));

        // With a saved phase of Completed, a delivery reports QuestAlreadyCompleted whatever index
        // is used.
        ProgressSaveData done = new ProgressSaveData { questPhase = QuestPhase.Completed, hubTutorialCompleted = true };
        WriteSave(done);
        Assert.Equal(QuestDeliveryResult.QuestAlreadyCompleted, Reload().TryDeliverQuestPotion(3));
    }

    [Fact]
    public void GoldArrowsAndPotionsStayInTheirLimits()
    {
        ProgressManager pm = Manager();
        // Negative gold is ignored; otherwise 10 minus 4 would not leave 6. TrySpendGold also
        // refuses negative or unaffordable amounts.
        pm.AddGold(-5);
        Assert.False(pm.TrySpendGold(1));
        pm.AddGold(10);
        Assert.False(pm.TrySpendGold(-1));
        Assert.False(pm.TrySpendGold(11));
        Assert.True(pm.TrySpendGold(4));
        Assert.Equal(6, pm.Gold);

        // Arrows clamp to the base capacity of 24 and never go below 0.
        pm.SetArrows(100);
        Assert.Equal(24, pm.GetPlayerSnapshot().Arrows);
        pm.SetArrows(0);
        Assert.False(pm.TrySpendArrow());
        pm.AddArrows(-3);
        Assert.Equal(0, pm.GetPlayerSnapshot().Arrows);

        // Adding 9 potions fills only up to the maximum of 4.
        pm.AddHealingPotions(9);
        Assert.Equal((4, 4), (pm.HealingPotions, pm.MaxHealingPotions));
        Assert.True(pm.TryUseHealingPotion());
        Assert.Equal(3, pm.HealingPotions);
    }

    [Fact]
    public void PurchasesReportTheirResults()
    {
        ProgressManager pm = Manager();
        int events = 0;
        pm.ProgressChanged += () => events++;
        // Seven purchases: two stealth duration levels, one each of recovery, damage and reload,
        // and two quiver levels. Each is refused at price 10 with no gold, then bought once 10 is
        // added, so gold returns to 0 every time.
        Func<int, UpgradePurchaseResult>[] upgrades =
        {
            pm.TryUpgradeStealthDuration, pm.TryUpgradeStealthDuration, pm.TryUpgradeStealthRecovery,
            pm.TryUpgradeCrossbowDamage, pm.TryUpgradeCrossbowReload, pm.TryUpgradeQuiver, pm.TryUpgradeQuiver
        };
        foreach (Func<int, UpgradePurchaseResult> upgrade in upgrades)
        {
            Assert.Equal(UpgradePurchaseResult.NotEnoughGold, upgrade(10));
            pm.AddGold(10);
            Assert.Equal(UpgradePurchaseResult.Success, upgrade(10));
            Assert.Equal(0, pm.Gold);
        }

        // The seven AddGold calls and fourteen purchase attempts together must raise exactly 14
        // ProgressChanged events.
        Assert.Equal(14, events);
        // Two quiver levels give a capacity of 48, and two stealth duration levels give 8 seconds.
        Assert.Equal((2, true, true, true, 2, 48, 8f), (pm.StealthDurationUpgradeLevel, pm.StealthRecoveryUpgraded,
            pm.CrossbowDamageUpgraded, pm.CrossbowReloadUpgraded, pm.QuiverUpgradeLevel, pm.ArrowCapacity, pm.StealthDurationSeconds));
        // Price 0 removes gold as a reason, so AlreadyMaxed is the only refusal left.
        foreach (Func<int, UpgradePurchaseResult> upgrade in upgrades)
        {
            Assert.Equal(UpgradePurchaseResult.AlreadyMaxed, upgrade(0));
        }

        pm.SetArrows(38);
        pm.AddGold(25);
        // A request for 10 arrows at 3 each has room for 10 (38 of 48), but 25 gold pays for only
        // 8 (24 gold), leaving 46 arrows and 1 gold.
        Assert.Equal(UpgradePurchaseResult.Success, pm.TryBuyArrows(10, 3, out int bought, out int spent));
        Assert.Equal((8, 24, 46, 1), (bought, spent, pm.GetPlayerSnapshot().Arrows, pm.Gold));
        Assert.Equal(UpgradePurchaseResult.NotEnoughGold, pm.TryBuyArrows(1, 3, out _, out _));
        pm.SetArrows(48);
        // At the capacity of 48, even a free purchase reports InventoryFull.
        Assert.Equal(UpgradePurchaseResult.InventoryFull, pm.TryBuyArrows(1, 0, out _, out _));

        // With 1 gold, a potion at price 2 is refused and one at price 1 is bought; once potions
        // are at the maximum of 4, a free one reports InventoryFull.
        Assert.Equal(UpgradePurchaseResult.NotEnoughGold, pm.TryBuyHealingPotion(2));
        Assert.Equal(UpgradePurchaseResult.Success, pm.TryBuyHealingPotion(1));
        pm.SetHealingPotions(4);
        Assert.Equal(UpgradePurchaseResult.InventoryFull, pm.TryBuyHealingPotion(0));
        Assert.Equal((0, 4), (pm.Gold, pm.HealingPotions));
    }
}
