/*
 * Drives the final encounter controller through its states and records every state-change event in
 * states. Progress builds story progress up to a given quest. Encounter builds a player with
 * movement, input, story lock, health, drink sequence and potion inventory, plus a dialogue panel,
 * prompt, arena blocker, fog, shadow, effect and battle sequence, then adds the controller with
 * the extra field pairs. The cases cover a full run, a single activation limited to the last
 * quest, interruption without a potion or by death, and what an interrupt hides and releases.
 */
using System.Collections.Generic;
using StandIn;
using TheLastPotion.Progress;
using TMPro;
using UnityEditor.Animations;
using UnityEngine;
using Xunit;
using S = FinalShadowEncounterState;

public class FinalShadowEncounterTests : SceneTest
{
    /// <summary>
    /// Every value raised by onStateChanged is added here in order, so the cases can compare the
    /// whole history.
    /// </summary>
    private readonly List<S> states = new List<S>();
    private GameObject player;
    private GameObject panel;
    private GameObject blocker;
    private GameObject fog;
    private GameObject shadow;
    private TMP_Text prompt;
    private PlayerStoryLock storyLock;
    private PotionDrinkSequenceController drink;
    private Animator animator;
    private ParticleSystem effect;

    private static ProgressManager Progress(int quest)
    {
        ProgressManager manager = ProgressManager.EnsureInstance();
        manager.MarkHubTutorialCompleted();
        manager.ProcessAlchemistInteraction();
        // Each quest index below the count is delivered and followed by an alchemist visit.
        // Progress(3) leaves quests 0 to 2 done and the quest-3 potion in hand, which is what the
        // encounter needs; Progress(2) stops one quest short.
        for (int i = 0; i < quest; i++)
        {
            manager.TryDeliverQuestPotion(i);
            manager.ProcessAlchemistInteraction();
        }

        return manager;
    }

    /// <summary>
    /// The extra fields come last and override the defaults; the shadow is both the placeholder and
    /// the battle sequence's shadow.
    /// </summary>
    private FinalShadowEncounterController Encounter(params object[] extra)
    {
        player = new GameObject("Player");
        player.AddComponent<PlayerMovement>();
        player.AddComponent<PlayerInputReader>();
        storyLock = player.AddComponent<PlayerStoryLock>();
        player.AddComponent<PlayerHealth>();
        player.AddComponent<BoxCollider>();
        // The controller only declares the DrinkPotion trigger, which the full run then reads back
        // through GetBool.
        AnimatorController controller = new AnimatorController();
        controller.AddParameter("DrinkPotion", AnimatorControllerParameterType.Trigger);
        animator = Child("Model", storyLock).AddComponent<Animator>();
        animator.runtimeAnimatorController = controller;
        drink = player.AddComponent<PotionDrinkSequenceController>();
        StoryPotionInventory inventory = player.AddComponent<StoryPotionInventory>();
        panel = new GameObject("Panel");
        DialoguePanel(panel);
        prompt = Add<TextMeshProUGUI>("Prompt");
        prompt.gameObject.SetActive(false);
        blocker = new GameObject("Blocker");
        blocker.SetActive(false);
        fog = new GameObject("Fog");
        // The fog keeps this height of 0.5. Later it moves only in x and z to the spawn point,
        // ending at (4, 0.5, 9).
        fog.transform.position = new Vector3(0f, 0.5f, 0f);
        shadow = new GameObject("Shadow");
        effect = new GameObject("Effect").AddComponent<ParticleSystem>();
        GameObject arena = new GameObject("Arena");
        // The battle sequence's spawn point is at (4, 2, 9), which is where the shadow appears.
        Add<FinalShadowBattleSequence>(arena, "shadowObject", shadow, "shadowSpawnPoint", Child("Spawn", arena.transform, new Vector3(4f, 2f, 9f)).transform);
        FinalShadowEncounterStateEvent changed = new FinalShadowEncounterStateEvent();
        changed.AddListener(states.Add);
        List<object> fields = new List<object>
        {
            "dialogueRunner", Add<DialogueRunner>("Runner"), "unknownVoiceDialogue", Dialogue("voice", true, "Ты пришёл.", "Выпей его."),
            "potionInventory", inventory, "playerDrinkSequence", drink, "positivePotionEffect", effect,
            "finalPotionPromptText", prompt, "arenaBlockers", new[] { blocker }, "fogObject", fog,
            "playerShadowObject", shadow, "onStateChanged", changed
        };
        fields.AddRange(extra);
        FinalShadowEncounterController encounter = Add<FinalShadowEncounterController>(arena, fields.ToArray());
        // One frame lets the new components run their start-up before the case begins.
        Frames(1);
        return encounter;
    }

    /// <summary>
    /// Without the voice dialogue, the run goes on one frame after its activation.
    /// </summary>
    private FinalShadowEncounterController QuickEncounter(params object[] extra) =>
        Encounter(new List<object>(extra) { "unknownVoiceDialogue", null, "waitForInputBeforeFinalPotion", false }.ToArray());

    [Fact]
    public void WholeRunFromTriggerToCompletion()
    {
        ProgressManager manager = Progress(3);
        FinalShadowEncounterController encounter = Encounter();
        Assert.False(shadow.activeSelf);
        Assert.False(fog.activeSelf);

        encounter.ActivateFromTrigger(player);
        Assert.Equal(S.UnknownVoiceDialogue, encounter.State);
        Assert.True(blocker.activeSelf);
        Assert.True(storyLock.IsInteractionLocked);
        Assert.True(panel.activeSelf);
        // During the voice dialogue these three calls are ignored; the final state list contains
        // each state once.
        encounter.StartFinalBattle();
        encounter.MarkFinalBossDefeated();
        encounter.RequestEnding();
        PressE();
        PressE();
        Assert.False(panel.activeSelf);
        // After both voice lines, the prompt appears while the state is still
        // UnknownVoiceDialogue, waiting for the press.
        Frames(3);
        Assert.Equal(S.UnknownVoiceDialogue, encounter.State);
        Assert.True(prompt.gameObject.activeSelf);
        Assert.Equal("Нажмите [E]", prompt.text);
        Assert.True(manager.HasQuestPotion);

        // The press delivers quest 3, hides the prompt and starts the drinking animation.
        PressE();
        Assert.False(prompt.gameObject.activeSelf);
        Assert.True(manager.IsQuestDeliveryFinished(3));
        Assert.Equal(S.PlayerDrinkingPotion, encounter.State);
        Assert.True(animator.GetBool("DrinkPotion"));
        // The effect starts after two seconds, not after one, and the lock stays on while
        // drinking.
        Host.Frame(1f);
        Assert.False(effect.isPlaying);
        Host.Frame(1f);
        Assert.True(effect.isPlaying);
        Assert.Equal(S.PlayerDrinkingPotion, encounter.State);
        Assert.True(storyLock.IsInteractionLocked);

        // At the third second the spawn is requested and the battle becomes pending in the same
        // frame. The shadow and fog move to the spawn point and the player is released.
        Host.Frame(1f);
        Assert.Equal(S.FinalBattlePending, encounter.State);
        Assert.True(fog.activeSelf);
        Assert.Equal(new Vector3(4f, 0.5f, 9f), fog.transform.position);
        Assert.True(shadow.activeSelf);
        Assert.Equal(new Vector3(4f, 2f, 9f), shadow.transform.position);
        Assert.False(storyLock.IsInteractionLocked);
        Host.Frame(1f);
        Assert.True(fog.activeSelf);
        // The fog hides two seconds after it appeared.
        Host.Frame(1f);
        Assert.False(fog.activeSelf);

        // Calls made out of order are ignored. Ending and defeat do nothing before the battle
        // starts, and an ending does nothing before the defeat, so each step is recorded only
        // once.
        encounter.RequestEnding();
        encounter.MarkFinalBossDefeated();
        encounter.StartFinalBattle();
        encounter.RequestEnding();
        encounter.MarkFinalBossDefeated();
        encounter.RequestEnding();
        encounter.MarkEncounterCompleted();
        Assert.Equal(
            new[]
            {
                S.Activated, S.UnknownVoiceDialogue, S.PlayerDrinkingPotion, S.ShadowSpawnRequested, S.FinalBattlePending,
                S.FinalBattleStarted, S.FinalBossDefeated, S.EndingRequested, S.Completed
            },
            states);
    }

    [Fact]
    public void ActivatesOnlyOnceAndOnlyForTheLastQuest()
    {
        ProgressManager manager = Progress(2);
        FinalShadowEncounterController encounter = Encounter();
        // With only two quests done, activation is refused and nothing is locked or blocked.
        Assert.False(encounter.TryActivateFromTrigger(player));
        Assert.Equal(S.Waiting, encounter.State);
        Assert.False(blocker.activeSelf);
        Assert.False(storyLock.IsInteractionLocked);

        manager.TryDeliverQuestPotion(2);
        manager.ProcessAlchemistInteraction();
        Assert.True(encounter.TryActivateFromTrigger(player));
        // A second trigger is refused after a successful activation, so the state history stops at
        // the voice step.
        Assert.False(encounter.TryActivateFromTrigger(player));
        Assert.Equal(new[] { S.Activated, S.UnknownVoiceDialogue }, states);
    }

    [Fact]
    public void WithoutTheFinalPotionTheRunIsInterrupted()
    {
        ProgressManager manager = Progress(2);
        // With requireActiveQuest off, activation works at quest 2. Without the final potion the
        // run then falls to Interrupted and consumes nothing, so quest 2 can still be delivered.
        FinalShadowEncounterController encounter = QuickEncounter("requireActiveQuest", false);
        encounter.ActivateFromTrigger(player);
        Host.Frame();
        Assert.Equal(new[] { S.Activated, S.UnknownVoiceDialogue, S.Interrupted }, states);
        Assert.False(drink.IsDrinking);
        Assert.False(storyLock.IsInteractionLocked);
        Assert.True(manager.CanDeliverQuestPotion(2));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DeathInterruptsOnlyBeforeTheBattle(bool battleStarted)
    {
        Progress(3);
        // fogDelay 0 keeps the fog from lasting past the battle start. Death while drinking stops
        // the drink and interrupts the run. After StartFinalBattle, death leaves both the state
        // and the shadow alone.
        FinalShadowEncounterController encounter = QuickEncounter("fogDelay", 0f);
        encounter.ActivateFromTrigger(player);
        Host.Frame();
        Assert.True(drink.IsDrinking);
        if (battleStarted)
        {
            Frames(3, 1f);
            encounter.StartFinalBattle();
        }

        player.GetComponent<PlayerHealth>().TakeDamage(1000);
        Assert.False(drink.IsDrinking);
        Frames(3, 1f);
        Assert.Equal(battleStarted ? S.FinalBattleStarted : S.Interrupted, encounter.State);
        Assert.Equal(battleStarted, shadow.activeSelf);
        Assert.False(storyLock.IsInteractionLocked);
    }

    [Fact]
    public void InterruptHidesShadowAndFogAndFreesThePlayer()
    {
        Progress(3);
        // With the release after the spawn request turned off, the lock stays on through
        // FinalBattlePending, so the interrupt below must release it itself.
        FinalShadowEncounterController encounter = QuickEncounter("releasePlayerAfterSpawnRequest", false);
        encounter.ActivateFromTrigger(player);
        Host.Frame();
        Frames(3, 1f);
        Assert.Equal(S.FinalBattlePending, encounter.State);
        Assert.True(shadow.activeSelf && fog.activeSelf && storyLock.IsInteractionLocked);

        encounter.InterruptEncounter();
        // Once the run is interrupted, starting the battle is ignored.
        encounter.StartFinalBattle();
        Assert.Equal(S.Interrupted, encounter.State);
        Assert.False(shadow.activeSelf);
        Assert.False(fog.activeSelf);
        Assert.False(storyLock.IsInteractionLocked);
    }
}
