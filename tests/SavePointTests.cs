/*
 * Checks two scene components that act through ProgressManager. QuestDeliveryPoint raises one
 * UnityEvent per delivery result, and SavePoint saves the scene and spawn id when E is pressed
 * inside its trigger, then shows a notification and plays a sound. Fired events are recorded by
 * name in one list, and the scene is driven through trigger messages, key presses and frame steps.
 * A last test checks that PlayerProgressSyncExample reports reach the manager's snapshot.
 */
using System.Collections.Generic;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

public class SavePointTests : SceneTest
{
    /// <summary>
    /// Shared, ordered record of which UnityEvent fired, across all points.
    /// </summary>
    private readonly List<string> events = new List<string>();

    private UnityEvent Event(string name)
    {
        UnityEvent e = new UnityEvent();
        e.AddListener(() => events.Add(name));
        return e;
    }

    /// <summary>
    /// Each result has its own event name, so the order in events shows exactly which result each
    /// TryDeliver got.
    /// </summary>
    private QuestDeliveryPoint Point(int index) =>
        Add<QuestDeliveryPoint>("Point" + index, "questIndex", index, "onPotionDelivered", Event("delivered"),
            "onWrongQuestTarget", Event("wrong"), "onNoActiveDelivery", Event("none"), "onQuestAlreadyCompleted", Event("completed"));

    [Fact]
    public void TryDeliverRaisesTheEventOfItsResult()
    {
        QuestDeliveryPoint first = Point(0);
        QuestDeliveryPoint second = Point(1);
        // The test adds no manager itself but reads ProgressManager.Instance right afterwards, so
        // one must exist by then.
        first.TryDeliver();
        ProgressManager pm = ProgressManager.Instance;
        pm.MarkHubTutorialCompleted();
        pm.ProcessAlchemistInteraction();
        // With quest 0 issued, point 1 is the wrong target, point 0 delivers, and a second
        // delivery at 0 finds none active.
        second.TryDeliver();
        first.TryDeliver();
        first.TryDeliver();
        // After this call, the expected events require point 1 to report QuestAlreadyCompleted.
        pm.CompleteAlchemistConversation(new AlchemistConversationPlan(AlchemistConversationType.TurnInFinalQuest, 0));
        second.TryDeliver();
        Assert.Equal(new[] { "none", "wrong", "delivered", "none", "completed" }, events);
    }

    private SavePoint savePoint;
    private GameObject prompt;
    private Collider player;
    private TMP_Text message;
    private GameAudioManager audio;
    private AudioClip clip;

    private void Scene(string spawnId)
    {
        audio = Add<GameAudioManager>("Audio", "data", ScriptableObject.CreateInstance<GameAudioData>());
        clip = AudioClip.Create("saved", 100, 1, 100, false);
        audio.Data.gameSaved = new[] { clip };

        GameObject ui = new GameObject("SaveUI");
        // The UI root starts inactive; after a save the message object must be active, and it must
        // be inactive again once displaySeconds of 1 has passed.
        ui.SetActive(false);
        message = Add<TextMeshProUGUI>(Child("Message", ui.transform));
        Add<SaveNotificationUI>(ui, "messageText", message, "displaySeconds", 1f);

        player = Add<BoxCollider>(Child("Body", Player()));

        GameObject go = new GameObject("SavePoint");
        go.AddComponent<BoxCollider>();
        Add<SceneSpawnPoint>(go, "spawnPointId", spawnId);
        prompt = new GameObject("Prompt");
        // fallbackSpawnPointId covers a blank SceneSpawnPoint id, as
        // BlankSpawnIdSavesTheFallbackId checks.
        savePoint = Add<SavePoint>(go, "interactionPromptRoot", prompt, "fallbackSpawnPointId", "Fallback",
            "onGameSaved", Event("saved"));
        Frames(1);
    }

    [Fact]
    public void PressingEInsideSavesShowsTheMessageAndPlaysTheSound()
    {
        Scene("Gate");
        Assert.False(prompt.activeSelf);
        // An unrelated collider leaves the prompt hidden; only the player's collider shows it.
        savePoint.gameObject.SendMessage("OnTriggerEnter", Add<BoxCollider>("Stranger"));
        Assert.False(prompt.activeSelf);
        savePoint.gameObject.SendMessage("OnTriggerEnter", player);
        Assert.True(prompt.activeSelf);

        // Time is frozen, so saving, the message and the sound must all work with timeScale 0.
        Time.timeScale = 0f;
        PressE();
        ProgressManager pm = ProgressManager.Instance;
        Assert.True(pm.HasSaveFile);
        Assert.Equal(("Hub", "Gate"), (pm.LastSceneName, pm.LastSpawnPointId));
        Assert.Equal(new[] { "saved" }, events);
        Assert.True(message.gameObject.activeInHierarchy);
        Assert.Equal("Игра сохранена", message.text);
        AudioSource source = audio.GetComponent<AudioSource>();
        Assert.True(source.isPlaying);
        Assert.Same(clip, source.clip);

        // Ten frames (about 0.17 s) into the one-second message, E raises no second save; after 60
        // more frames the message is gone and E saves again.
        Frames(10);
        PressE();
        Assert.Single(events);
        Frames(60);
        Assert.False(message.gameObject.activeInHierarchy);
        PressE();
        Assert.Equal(2, events.Count);
    }

    [Fact]
    public void StoryLockAndLeavingHideThePromptAndBlockSaving()
    {
        Scene("Gate");
        savePoint.gameObject.SendMessage("OnTriggerEnter", player);
        PlayerStoryLock storyLock = player.GetComponentInParent<PlayerStoryLock>();
        // While a story lock is held, the prompt hides and E does nothing; the prompt returns a
        // frame after the lock is popped.
        storyLock.PushLock();
        PressE();
        Assert.False(prompt.activeSelf);
        storyLock.PopLock();
        Frames(1);
        Assert.True(prompt.activeSelf);

        // Leaving the trigger hides the prompt and stops E from saving, so no save file is
        // written.
        savePoint.gameObject.SendMessage("OnTriggerExit", player);
        Assert.False(prompt.activeSelf);
        PressE();
        Assert.Empty(events);
        Assert.False(ProgressManager.EnsureInstance().HasSaveFile);
    }

    [Fact]
    public void BlankSpawnIdSavesTheFallbackId()
    {
        Scene(" ");
        savePoint.SaveGame();
        Assert.Equal("Fallback", ProgressManager.Instance.LastSpawnPointId);
    }

    [Fact]
    public void SyncExampleReportsReachTheManager()
    {
        PlayerProgressSyncExample sync = Add<PlayerProgressSyncExample>("Sync");
        sync.ReportHealth(30, 80);
        sync.ReportAbility(1f, 6f, 2f);
        sync.ReportArrows(7);
        sync.ReportHealingPotions(2);
        ProgressManager.Instance.AddGold(5);
        PlayerProgressSnapshot s = sync.ReadSavedState();
        Assert.Equal((30, 80, 1f, 6f, 7, 2, 5), (s.CurrentHealth, s.MaxHealth, s.CurrentAbility, s.MaxAbility, s.Arrows, s.HealingPotions, s.Gold));
        // The reported recovery delay of 2 may read back anywhere between 1.9 and 2.
        Assert.InRange(s.AbilityRecoveryDelayRemaining, 1.9f, 2f);
    }
}
