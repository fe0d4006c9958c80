/*
 * Runs the final quest encounter as a one-shot state machine driven by one coroutine. Activation
 * comes from a trigger that passes the player object, or from a direct call, and is accepted only
 * in Waiting and when progress allows the quest. FinalEncounterRoutine then raises the arena
 * blockers, locks the player, plays the dialogue, optionally waits for an interact press, consumes
 * the final potion, plays the drink sequence and effect, requests the shadow spawn with fog, and
 * stops in FinalBattlePending. Later stages move only through outside calls in the order
 * StartFinalBattle, MarkFinalBossDefeated, RequestEnding. MarkEncounterCompleted,
 * InterruptEncounter and OnDisable each release the shared lock flag and the player-death
 * subscription.
 */
using System.Collections;
using System.Collections.Generic;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public sealed class FinalShadowEncounterController : MonoBehaviour
{
    [Header("Quest Progress")]
    [Tooltip("Индекс последнего задания. По умолчанию 3.")]
    [SerializeField, Min(0)] private int questIndex = 3;
    /// <summary>
    /// When false, the progress check is skipped and activation depends only on State being
    /// Waiting.
    /// </summary>
    [SerializeField] private bool requireActiveQuest = true;

    [Header("Dialogue")]
    [SerializeField] private DialogueRunner dialogueRunner;
    [SerializeField] private DialogueData unknownVoiceDialogue;

    [Header("Player Potion")]
    [SerializeField] private StoryPotionInventory potionInventory;
    [SerializeField] private PotionDrinkSequenceController playerDrinkSequence;
    [SerializeField] private PlayerInputReader playerInputReader;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    [SerializeField] private ParticleSystem positivePotionEffect;

    /// <summary>
    /// When true, the routine shows the prompt between the dialogue and the potion, and waits for
    /// an interact press.
    /// </summary>
    [SerializeField] private bool waitForInputBeforeFinalPotion = true;
    [Header("Final Potion Prompt")]
    [SerializeField] private GameObject finalPotionPromptRoot;
    [SerializeField] private TMP_Text finalPotionPromptText;
    [SerializeField] private string finalPotionPromptMessage = "Нажмите [E]";

    [Header("Arena")]
    [SerializeField] private GameObject[] arenaBlockers;
    [SerializeField] private GameObject fogObject;

    [Header("Shadow Placeholder")]
    [SerializeField] private GameObject playerShadowObject;
    [SerializeField] private Animator playerShadowAnimator;
    [SerializeField] private FinalShadowBattleSequence finalShadowSequence;
    /// <summary>
    /// When set, Awake and InterruptEncounter leave the shadow object as it is. The routine
    /// activates it only as a fallback when no FinalShadowBattleSequence is found.
    /// </summary>
    [SerializeField] private bool activateShadowPlaceholder;
    [FormerlySerializedAs("alignFogToPlayerPosition")]
    [SerializeField] private bool alignFogToShadowSpawnPosition = true;
    /// <summary>
    /// Both delays use real time, so Time.timeScale does not affect them. A value of zero or less
    /// skips the wait.
    /// </summary>
    [SerializeField] private float delayAfterPotion = 0.75f;
    [SerializeField] private float fogDelay = 1.25f;
    /// <summary>
    /// If false, the lock stays until MarkEncounterCompleted, InterruptEncounter or OnDisable
    /// releases it.
    /// </summary>
    [SerializeField] private bool releasePlayerAfterSpawnRequest = true;
    [SerializeField] private bool playIntroductionTrigger = true;

    [Header("Events")]
    [SerializeField] private FinalShadowEncounterStateEvent onStateChanged;
    [SerializeField] private UnityEvent onFinalEncounterActivated;
    [SerializeField] private UnityEvent onUnknownVoiceDialogueFinished;
    [SerializeField] private UnityEvent onPlayerPotionDrinkStarted;
    [SerializeField] private UnityEvent onPlayerPotionConsumed;
    [SerializeField] private UnityEvent onShadowSpawnRequested;
    [SerializeField] private UnityEvent onFinalBattleStarted;
    [SerializeField] private UnityEvent onFinalBossDefeated;
    [SerializeField] private UnityEvent onEndingRequested;
    [SerializeField] private UnityEvent onEncounterInterrupted;

    /// <summary>
    /// Handle of the running FinalEncounterRoutine. Completion and interruption use it to stop the
    /// routine. It is cleared when the routine ends or is stopped.
    /// </summary>
    private Coroutine activeRoutine;
    /// <summary>
    /// The exact PlayerHealth whose OnDeath is subscribed, kept so that the same instance is
    /// unsubscribed later.
    /// </summary>
    private PlayerHealth activePlayerHealth;
    /// <summary>
    /// True while this component holds one PushLock on playerStoryLock. It keeps pushes and pops
    /// paired one to one even when apply or release is called more than once.
    /// </summary>
    private bool lockApplied;

    /// <summary>
    /// Changed only through SetState. Nothing here sets it back to Waiting, so after the first run
    /// TryActivateEncounter keeps returning false.
    /// </summary>
    public FinalShadowEncounterState State { get; private set; }

    public int QuestIndex => questIndex;

    public bool IsAvailableForCurrentQuest => CanActivateForCurrentQuest();

    /// <summary>
    /// Short-circuits: when the requirement is off, ProgressManager is not consulted at all.
    /// </summary>
    private bool CanActivateForCurrentQuest()
    {
        return !requireActiveQuest || ProgressManager.EnsureInstance().CanStartQuestEncounter(questIndex);
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor. It fills references by
    /// searching the scene, and takes the battle sequence from this GameObject.
    /// </summary>
    private void Reset()
    {
        dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        potionInventory = FindFirstObjectByType<StoryPotionInventory>();
        playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        playerDrinkSequence = FindFirstObjectByType<PotionDrinkSequenceController>();
        finalShadowSequence = GetComponent<FinalShadowBattleSequence>();
    }

    private void Awake()
    {
        if (finalShadowSequence == null)
        {
            // Fallback to a sequence on the same GameObject when none was assigned.
            finalShadowSequence = GetComponent<FinalShadowBattleSequence>();
        }

        if (fogObject != null)
        {
            // Fog starts hidden so it only appears at the spawn request.
            fogObject.SetActive(false);
        }

        if (playerShadowObject != null && !activateShadowPlaceholder)
        {
            playerShadowObject.SetActive(false);
        }
    }

    /// <summary>
    /// Void wrapper so a UnityEvent can call it. The success result is discarded.
    /// </summary>
    public void ActivateFromTrigger(GameObject playerObject)
    {
        TryActivateFromTrigger(playerObject);
    }

    public bool TryActivateFromTrigger(GameObject playerObject)
    {
        // The player is resolved before any state check, so even a rejected call picks up the
        // lock, the input reader and the death subscription.
        ResolvePlayer(playerObject);
        return TryActivateEncounter();
    }

    [ContextMenu("Final Shadow Encounter/Activate")]
    public void ActivateEncounter()
    {
        TryActivateEncounter();
    }

    public bool TryActivateEncounter()
    {
        // Once the routine has started, State is no longer Waiting. StartCoroutine runs the
        // routine up to its first yield, which already sets Activated, so a second call in the
        // same frame is rejected.
        if (State != FinalShadowEncounterState.Waiting)
        {
            return false;
        }

        if (!CanActivateForCurrentQuest())
        {
            return false;
        }

        activeRoutine = StartCoroutine(FinalEncounterRoutine());
        return true;
    }

    [ContextMenu("Final Shadow Encounter/Start Final Battle")]
    public void StartFinalBattle()
    {
        if (State != FinalShadowEncounterState.FinalBattlePending)
        {
            return;
        }

        SetState(FinalShadowEncounterState.FinalBattleStarted);
        onFinalBattleStarted?.Invoke();
    }

    [ContextMenu("Final Shadow Encounter/Mark Final Boss Defeated")]
    public void MarkFinalBossDefeated()
    {
        if (State != FinalShadowEncounterState.FinalBattleStarted)
        {
            return;
        }

        SetState(FinalShadowEncounterState.FinalBossDefeated);
        onFinalBossDefeated?.Invoke();
    }

    [ContextMenu("Final Shadow Encounter/Request Ending")]
    public void RequestEnding()
    {
        if (State != FinalShadowEncounterState.FinalBossDefeated)
        {
            return;
        }

        SetState(FinalShadowEncounterState.EndingRequested);
        onEndingRequested?.Invoke();
    }

    /// <summary>
    /// Accepted from every state except Completed, including Interrupted. Unlike
    /// InterruptEncounter, it does not stop the dialogue or the drink and does not touch the shadow
    /// object.
    /// </summary>
    public void MarkEncounterCompleted()
    {
        if (State == FinalShadowEncounterState.Completed)
        {
            return;
        }

        // The routine is stopped as in InterruptEncounter, so it cannot set a later state over
        // Completed; the prompt and fog it would have hidden are hidden here.
        if (activeRoutine != null)
        {
            StopCoroutine(activeRoutine);
            activeRoutine = null;
        }

        HideFinalPotionPrompt();
        if (fogObject != null)
        {
            fogObject.SetActive(false);
        }

        ReleasePlayerLockIfNeeded();
        SetState(FinalShadowEncounterState.Completed);
        UnsubscribePlayerDeath();
    }

    [ContextMenu("Final Shadow Encounter/Interrupt")]
    public void InterruptEncounter()
    {
        if (State == FinalShadowEncounterState.Completed || State == FinalShadowEncounterState.Interrupted)
        {
            return;
        }

        if (activeRoutine != null)
        {
            StopCoroutine(activeRoutine);
            activeRoutine = null;
        }

        // Stopping the coroutine does not end the dialogue or drink it started, so both are
        // stopped here.
        dialogueRunner?.StopDialogue();
        playerDrinkSequence?.InterruptDrink();
        HideFinalPotionPrompt();

        // The shadow object is hidden only if the battle has not begun and the placeholder flag is
        // off. Once the battle has started or the boss is defeated, it stays.
        if (State != FinalShadowEncounterState.FinalBattleStarted
            && State != FinalShadowEncounterState.FinalBossDefeated)
        {
            if (playerShadowObject != null && !activateShadowPlaceholder)
            {
                playerShadowObject.SetActive(false);
            }
        }

        if (fogObject != null)
        {
            fogObject.SetActive(false);
        }

        ReleasePlayerLockIfNeeded();
        // State is set before the event, so listeners see Interrupted.
        SetState(FinalShadowEncounterState.Interrupted);
        onEncounterInterrupted?.Invoke();
        UnsubscribePlayerDeath();
    }

    private IEnumerator FinalEncounterRoutine()
    {
        // Activated and UnknownVoiceDialogue are set in the same frame, so onStateChanged fires
        // twice before the first yield.
        SetState(FinalShadowEncounterState.Activated);
        SetArenaBlockers(true);
        ApplyPlayerLock();
        onFinalEncounterActivated?.Invoke();

        SetState(FinalShadowEncounterState.UnknownVoiceDialogue);
        // Returns at once when the dialogue data or the runner is missing, so the routine moves
        // straight on.
        yield return RunDialogue(unknownVoiceDialogue);
        onUnknownVoiceDialogueFinished?.Invoke();

        if (waitForInputBeforeFinalPotion)
        {
            yield return WaitForFinalPotionInput();
        }

        // With no inventory assigned, the potion check is skipped and the encounter continues.
        // Only a refused consume interrupts. InterruptEncounter stops this routine, and yield
        // break ends it in any case.
        if (potionInventory != null && !potionInventory.TryConsumeFinalPotion())
        {
            InterruptEncounter();
            yield break;
        }

        SetState(FinalShadowEncounterState.PlayerDrinkingPotion);
        onPlayerPotionDrinkStarted?.Invoke();

        if (playerDrinkSequence != null)
        {
            playerDrinkSequence.StartDrinkSequence();
            // Polled once per frame. If IsDrinking is already false right after the start, the
            // wait ends immediately.
            while (playerDrinkSequence.IsDrinking)
            {
                yield return null;
            }
        }

        PlayParticleSystem(positivePotionEffect);
        onPlayerPotionConsumed?.Invoke();

        if (delayAfterPotion > 0f)
        {
            yield return new WaitForSecondsRealtime(delayAfterPotion);
        }

        if (finalShadowSequence == null)
        {
            // Queried again here so that a sequence on this object is used even if the field is
            // still null.
            finalShadowSequence = GetComponent<FinalShadowBattleSequence>();
        }

        SetState(FinalShadowEncounterState.ShadowSpawnRequested);

        if (fogObject != null)
        {
            // The fog is aligned before it is activated, so it never shows at its old position.
            AlignFogObjectToShadowSpawn();
            fogObject.SetActive(true);
            PlayFogParticles(fogObject);
        }

        onShadowSpawnRequested?.Invoke();

        // The battle sequence receives the spawn request. The placeholder below is used only when
        // there is no sequence.
        finalShadowSequence?.BeginShadowSpawn();

        if (activateShadowPlaceholder && finalShadowSequence == null)
        {
            ActivateShadowPlaceholder();
        }

        // Pending is reached before the fog delay, so StartFinalBattle can already be accepted
        // while the fog is still visible.
        SetState(FinalShadowEncounterState.FinalBattlePending);

        if (releasePlayerAfterSpawnRequest)
        {
            ReleasePlayerLockIfNeeded();
        }

        if (fogDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(fogDelay);
        }

        if (fogObject != null)
        {
            fogObject.SetActive(false);
        }

        // Cleared on normal completion so that later stop calls skip StopCoroutine.
        activeRoutine = null;
    }

    private IEnumerator WaitForFinalPotionInput()
    {
        ShowFinalPotionPrompt();
        // The first yield moves past the current frame, so a press that happened in the activation
        // frame does not count.
        yield return null;

        while (!WasInteractPressed())
        {
            yield return null;
        }

        HideFinalPotionPrompt();
    }

    private bool WasInteractPressed()
    {
        if (playerInputReader != null && playerInputReader.InteractPressed)
        {
            return true;
        }

        // Falls back to the E key read directly through the Input System when the reader is absent
        // or reports no press.
        return Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame;
    }

    private void ShowFinalPotionPrompt()
    {
        GameObject promptObject = ResolveFinalPotionPromptObject();
        if (promptObject != null)
        {
            promptObject.SetActive(true);
        }

        if (finalPotionPromptText != null)
        {
            finalPotionPromptText.text = finalPotionPromptMessage;
        }
    }

    private void HideFinalPotionPrompt()
    {
        GameObject promptObject = ResolveFinalPotionPromptObject();
        if (promptObject != null)
        {
            promptObject.SetActive(false);
        }
    }

    /// <summary>
    /// The root is preferred. Otherwise the text's own GameObject is toggled, so with neither set,
    /// showing and hiding do nothing.
    /// </summary>
    private GameObject ResolveFinalPotionPromptObject()
    {
        if (finalPotionPromptRoot != null)
        {
            return finalPotionPromptRoot;
        }

        return finalPotionPromptText != null ? finalPotionPromptText.gameObject : null;
    }

    private static void PlayParticleSystem(ParticleSystem particleSystem)
    {
        if (particleSystem == null)
        {
            return;
        }

        particleSystem.gameObject.SetActive(true);
        // Play(true) also starts child particle systems. The GameObject is activated first because
        // an inactive one cannot play.
        particleSystem.Play(true);
    }

    private static void PlayFogParticles(GameObject fogRoot)
    {
        if (fogRoot == null)
        {
            return;
        }

        // includeInactive is true, so particles on disabled children are found and then activated
        // by PlayParticleSystem.
        ParticleSystem[] particleSystems = fogRoot.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < particleSystems.Length; i++)
        {
            PlayParticleSystem(particleSystems[i]);
        }
    }

    /// <summary>
    /// Takes x and z from the battle sequence's spawn position, or else from the placeholder, and
    /// keeps the fog's own height. For example, fog at (0, 2, 0) and spawn at (5, 0, -3) puts the
    /// fog at (5, 2, -3).
    /// </summary>
    private void AlignFogObjectToShadowSpawn()
    {
        if (!alignFogToShadowSpawnPosition || fogObject == null)
        {
            return;
        }

        Vector3 focusPosition;
        if (finalShadowSequence != null)
        {
            focusPosition = finalShadowSequence.GetShadowSpawnPosition();
        }
        else if (playerShadowObject != null)
        {
            focusPosition = playerShadowObject.transform.position;
        }
        else
        {
            return;
        }

        Transform fogTransform = fogObject.transform;
        Vector3 fogPosition = fogTransform.position;
        fogTransform.position = new Vector3(focusPosition.x, fogPosition.y, focusPosition.z);
    }

    private void ActivateShadowPlaceholder()
    {
        if (playerShadowObject != null)
        {
            playerShadowObject.SetActive(true);
        }

        if (!playIntroductionTrigger || playerShadowAnimator == null)
        {
            return;
        }

        // The trigger is set only if the controller defines a trigger parameter named
        // Introduction. Otherwise the animator is left untouched.
        foreach (AnimatorControllerParameter parameter in playerShadowAnimator.parameters)
        {
            if (parameter.name == "Introduction" && parameter.type == AnimatorControllerParameterType.Trigger)
            {
                playerShadowAnimator.SetTrigger("Introduction");
                break;
            }
        }
    }

    /// <summary>
    /// Waits until the completion callback fires or the runner stops running, whichever comes
    /// first. If TryStartDialogue refuses, it returns at once.
    /// </summary>
    private IEnumerator RunDialogue(DialogueData dialogueData)
    {
        if (dialogueData == null || dialogueRunner == null)
        {
            yield break;
        }

        bool completed = false;

        if (!dialogueRunner.TryStartDialogue(dialogueData, () => completed = true))
        {
            yield break;
        }

        while (!completed && dialogueRunner.IsRunning)
        {
            yield return null;
        }
    }

    private void ApplyPlayerLock()
    {
        // The flag stops a second push when the encounter applies the lock again.
        if (playerStoryLock == null || lockApplied)
        {
            return;
        }

        playerStoryLock.PushLock();
        lockApplied = true;
    }

    private void ReleasePlayerLockIfNeeded()
    {
        // The flag is cleared even if the lock component is gone, so a later ApplyPlayerLock can
        // push again.
        if (!lockApplied)
        {
            return;
        }

        if (playerStoryLock != null)
        {
            playerStoryLock.PopLock();
        }

        lockApplied = false;
    }

    private void SetArenaBlockers(bool active)
    {
        if (arenaBlockers == null)
        {
            return;
        }

        for (int i = 0; i < arenaBlockers.Length; i++)
        {
            if (arenaBlockers[i] != null)
            {
                arenaBlockers[i].SetActive(active);
            }
        }
    }

    private void SetState(FinalShadowEncounterState newState)
    {
        // Setting the same state again is ignored, so listeners only receive real transitions.
        if (State == newState)
        {
            return;
        }

        State = newState;
        onStateChanged?.Invoke(State);
    }

    /// <summary>
    /// The lock and the input reader are taken from the player's hierarchy only when none are
    /// assigned. The death subscription moves to a newly found PlayerHealth, dropping the old one,
    /// and is skipped for the same instance so it never doubles.
    /// </summary>
    private void ResolvePlayer(GameObject playerObject)
    {
        if (playerObject == null)
        {
            return;
        }

        if (playerStoryLock == null)
        {
            playerStoryLock = playerObject.GetComponentInParent<PlayerStoryLock>();
        }

        if (playerInputReader == null)
        {
            playerInputReader = playerObject.GetComponentInParent<PlayerInputReader>();
        }

        PlayerHealth playerHealth = playerObject.GetComponentInParent<PlayerHealth>();
        if (playerHealth == null || playerHealth == activePlayerHealth)
        {
            return;
        }

        UnsubscribePlayerDeath();
        activePlayerHealth = playerHealth;
        activePlayerHealth.OnDeath += HandlePlayerDeath;
    }

    /// <summary>
    /// Death during the battle or ending stages is left to other handlers. Earlier, the encounter
    /// is interrupted, even while still in Waiting, which then blocks any later activation.
    /// </summary>
    private void HandlePlayerDeath()
    {
        if (State != FinalShadowEncounterState.FinalBattleStarted
            && State != FinalShadowEncounterState.FinalBossDefeated
            && State != FinalShadowEncounterState.EndingRequested)
        {
            InterruptEncounter();
        }
    }

    private void UnsubscribePlayerDeath()
    {
        if (activePlayerHealth == null)
        {
            return;
        }

        activePlayerHealth.OnDeath -= HandlePlayerDeath;
        activePlayerHealth = null;
    }

    /// <summary>
    /// Releases the subscription and the lock but leaves State unchanged.
    /// </summary>
    private void OnDisable()
    {
        UnsubscribePlayerDeath();
        ReleasePlayerLockIfNeeded();
    }
}
