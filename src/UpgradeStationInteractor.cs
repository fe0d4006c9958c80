/*
 * Runs a trigger-based interaction point: while the player stands inside it, it shows a key
 * prompt, and the interact input either opens the shared upgrade window or, for the blacksmith
 * station type, plays a dialogue first and then opens the window. OnTriggerEnter and OnTriggerExit
 * record which PlayerInputReader is present, and Update polls that reader every frame. Update
 * hides the prompt while a story lock is active and does nothing while a dialogue, any upgrade
 * window or the pause menu is up. Missing references (window, prompt text, animator, dialogue UI,
 * player) are searched for in the scene when first needed and then cached. The blacksmith's
 * progress flag picks the first-meeting or the repeat dialogue, which runs on a dedicated runner
 * object created under the station's parent.
 */
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class UpgradeStationInteractor : MonoBehaviour
{
    /// <summary>
    /// EnsureDedicatedBlacksmithRunner finds the runner object among the direct children of the
    /// parent only by this exact name.
    /// </summary>
    private const string DedicatedBlacksmithRunnerName = "[BlacksmithDialogueRunner]";

    [Header("Тип точки")]
    [SerializeField] private UpgradeStationType stationType;

    [Header("Ссылки")]
    [SerializeField] private UpgradeWindowController upgradeWindow;
    [SerializeField] private Animator npcAnimator;

    [Header("Подсказка")]
    [SerializeField] private GameObject interactionPromptRoot;
    [SerializeField] private TMP_Text interactionPromptText;
    [SerializeField] private string promptMessage = "Нажмите [E]";
    [SerializeField] private bool autoFindInteractionPrompt = true;

    [Header("Диалоги кузнеца")]
    [SerializeField] private DialogueRunner dialogueRunner;
    [SerializeField] private DialogueData firstMeetingDialogue;
    [SerializeField] private DialogueData repeatDialogue;
    [SerializeField] private bool openShopAfterDialogue = true;

    [Header("Animator кузнеца")]
    [Tooltip("false = Working, true = Idle во время разговора и окна магазина.")]
    [SerializeField] private string talkingBoolName = "IsTalking";

    private PlayerInputReader playerInput;
    /// <summary>
    /// Trigger enter sets these references and trigger exit clears them, but
    /// ResolveBlacksmithReferences can also fill them through a scene search while no player is
    /// inside.
    /// </summary>
    private PlayerStoryLock playerStoryLock;
    private ProgressManager progressManager;
    private DialogueUI sharedDialogueUI;
    /// <summary>
    /// Built from fixed lines the first time no asset is assigned, then reused, so the same
    /// instance is passed on later talks.
    /// </summary>
    private DialogueData runtimeFirstMeetingDialogue;
    private DialogueData runtimeRepeatDialogue;

    private bool playerInside;
    private bool animatorHasTalkingBool;
    /// <summary>
    /// Stays true from the start of a dialogue until its completion callback runs or the start
    /// fails, so Update stops reading interact presses in that time.
    /// </summary>
    private bool dialogueInProgress;

    public UpgradeStationType StationType => stationType;

    /// <summary>
    /// Makes the collider a trigger, because the enter and exit callbacks below only fire for
    /// trigger colliders.
    /// </summary>
    private void Reset()
    {
        var trigger = GetComponent<Collider>();

        if (trigger != null)
        {
            trigger.isTrigger = true;
        }

        if (stationType == UpgradeStationType.Blacksmith)
        {
            npcAnimator = GetComponentInParent<Animator>();

            if (npcAnimator == null)
            {
                npcAnimator = GetComponentInChildren<Animator>();
            }
        }
    }

    private void Awake()
    {
        // Fetched first so StartBlacksmithDialogue can read the introduction flag.
        progressManager = ProgressManager.EnsureInstance();
        ResolveWindow();
        ResolvePromptReferences();
        ResolveBlacksmithReferences();
        CacheAnimatorParameter();
        SetPromptVisible(false);
        SetTalking(false);
    }

    private void Update()
    {
        // The early return leaves the prompt as it is, because the dialogue and window paths set
        // its visibility while they are active.
        if (!playerInside ||
            playerInput == null ||
            dialogueInProgress ||
            UpgradeWindowController.IsAnyOpen ||
            PauseMenuController.IsPaused)
        {
            return;
        }

        // The story lock hides the prompt and skips the input read, so no interaction starts while
        // it holds.
        if (playerStoryLock != null && playerStoryLock.IsInteractionLocked)
        {
            SetPromptVisible(false);
            return;
        }

        SetPromptVisible(true);

        if (playerInput.TryConsumeInteract())
        {
            Interact();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // GetComponentInParent lets any collider in the player's hierarchy count; repeated enters
        // from several colliders simply store the same reader again.
        var detectedInput = other.GetComponentInParent<PlayerInputReader>();

        if (detectedInput == null)
        {
            return;
        }

        playerInput = detectedInput;

        // Looks for the lock on the reader's own object first, then in its children.
        playerStoryLock = detectedInput.GetComponent<PlayerStoryLock>();

        if (playerStoryLock == null)
        {
            playerStoryLock = detectedInput.GetComponentInChildren<PlayerStoryLock>();
        }

        playerInside = true;
        ResolvePromptReferences();
        SetPromptVisible(!dialogueInProgress && !UpgradeWindowController.IsAnyOpen);
    }

    private void OnTriggerExit(Collider other)
    {
        var detectedInput = other.GetComponentInParent<PlayerInputReader>();

        // Exits by colliders without a reader, or by a different reader than the stored one, are
        // ignored.
        if (detectedInput == null || detectedInput != playerInput)
        {
            return;
        }

        playerInside = false;
        playerInput = null;
        playerStoryLock = null;
        SetPromptVisible(false);
    }

    public void Interact()
    {
        // Only the blacksmith goes through a dialogue; every other station type opens the window
        // at once.
        if (stationType == UpgradeStationType.Blacksmith)
        {
            StartBlacksmithDialogue();
            return;
        }

        OpenWindow();
    }

    public void OpenWindow()
    {
        // Looked up again here in case Awake found no window.
        ResolveWindow();

        if (upgradeWindow == null)
        {
            Debug.LogError(
                "UpgradeStationInteractor: в сцене не найден UpgradeWindowController.",
                this);

            return;
        }

        SetPromptVisible(false);
        // HandleWindowOpened and HandleWindowClosed are public entry points that keep the prompt
        // and the animator in step with the window; nothing in this class calls them.
        upgradeWindow.Open(this);
    }

    public void HandleWindowOpened()
    {
        SetPromptVisible(false);

        if (stationType == UpgradeStationType.Blacksmith)
        {
            SetTalking(true);
        }
    }

    public void HandleWindowClosed()
    {
        if (stationType == UpgradeStationType.Blacksmith)
        {
            SetTalking(false);
        }

        // The prompt comes back only if the player is still in the trigger and no dialogue is
        // pending.
        SetPromptVisible(playerInside && !dialogueInProgress);
    }

    private void StartBlacksmithDialogue()
    {
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        ResolveBlacksmithReferences();
        // Every call replaces dialogueRunner with the dedicated runner, so a runner assigned in
        // the inspector is not used for the blacksmith.
        EnsureDedicatedBlacksmithRunner();

        // Without a runner, the shop still opens so the player can trade.
        if (dialogueRunner == null)
        {
            Debug.LogError(
                "UpgradeStationInteractor: не удалось создать DialogueRunner кузнеца.",
                this);

            OpenWindow();
            return;
        }

        // Prevents a second dialogue from starting while one is already running.
        if (dialogueRunner.IsRunning || dialogueInProgress)
        {
            return;
        }

        // Captured before the dialogue starts, so the callback marks the introduction only when
        // this talk was the first meeting.
        var firstMeeting = !progressManager.BlacksmithIntroduced;

        var dialogue = firstMeeting
            ? GetFirstMeetingDialogue()
            : GetRepeatDialogue();

        if (dialogue == null)
        {
            OpenWindow();
            return;
        }

        dialogueInProgress = true;
        SetPromptVisible(false);
        SetTalking(true);

        // The callback clears dialogueInProgress before OpenWindow. When the shop opens, the
        // talking bool stays true until the window is closed and HandleWindowClosed resets it.
        var started = dialogueRunner.TryStartDialogue(
            dialogue,
            this,
            () =>
            {
                dialogueInProgress = false;

                if (firstMeeting)
                {
                    progressManager.MarkBlacksmithIntroduced();
                }

                if (openShopAfterDialogue)
                {
                    OpenWindow();
                    return;
                }

                SetTalking(false);
                SetPromptVisible(playerInside);
            },
            false);

        // When the runner declines to start, the flags and the animator set above are rolled back
        // to the idle state.
        if (!started)
        {
            dialogueInProgress = false;
            SetTalking(false);
            SetPromptVisible(playerInside);
        }
    }

    private DialogueData GetFirstMeetingDialogue()
    {
        // An assigned asset takes priority over the built-in fallback.
        if (firstMeetingDialogue != null)
        {
            return firstMeetingDialogue;
        }

        runtimeFirstMeetingDialogue ??= DialogueData.CreateRuntime(
            "blacksmith_first_meeting_runtime",
            "Кузнец",
            true,
            true,
            "Привет. Рад знакомству — я местный кузнец.",
            "Могу усилить твой арбалет, расширить колчан и продать припасы.");

        return runtimeFirstMeetingDialogue;
    }

    private DialogueData GetRepeatDialogue()
    {
        if (repeatDialogue != null)
        {
            return repeatDialogue;
        }

        runtimeRepeatDialogue ??= DialogueData.CreateRuntime(
            "blacksmith_repeat_runtime",
            "Кузнец",
            true,
            true,
            "Снова за делом? Хочешь улучшить оружие или пополнить припасы?");

        return runtimeRepeatDialogue;
    }

    private void ResolveWindow()
    {
        if (upgradeWindow == null)
        {
            // FindObjectsInactive.Include lets the window be found even while its object is
            // disabled.
            upgradeWindow =
                FindFirstObjectByType<UpgradeWindowController>(
                    FindObjectsInactive.Include);
        }
    }

    private void ResolveBlacksmithReferences()
    {
        if (stationType != UpgradeStationType.Blacksmith)
        {
            return;
        }

        if (npcAnimator == null)
        {
            npcAnimator = GetComponentInParent<Animator>();

            if (npcAnimator == null)
            {
                npcAnimator = GetComponentInChildren<Animator>(true);
            }
        }

        if (sharedDialogueUI == null)
        {
            sharedDialogueUI =
                FindFirstObjectByType<DialogueUI>(
                    FindObjectsInactive.Include);
        }

        if (playerInput == null)
        {
            // These two searches use the default setting, which skips inactive objects.
            playerInput = FindFirstObjectByType<PlayerInputReader>();
        }

        if (playerStoryLock == null)
        {
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        }
    }

    private void EnsureDedicatedBlacksmithRunner()
    {
        if (stationType != UpgradeStationType.Blacksmith)
        {
            return;
        }

        ResolveBlacksmithReferences();

        // Without a parent, the runner is created as a child of this object instead.
        var runnerParent =
            transform.parent != null
                ? transform.parent
                : transform;

        var runnerTransform =
            runnerParent.Find(DedicatedBlacksmithRunnerName);

        GameObject runnerObject;

        if (runnerTransform == null)
        {
            runnerObject = new GameObject(DedicatedBlacksmithRunnerName);
            // SetParent with false keeps the new object's local transform instead of its world
            // position.
            runnerObject.transform.SetParent(runnerParent, false);
        }
        else
        {
            runnerObject = runnerTransform.gameObject;
        }

        var blacksmithRunner = runnerObject.GetComponent<DialogueRunner>();

        if (blacksmithRunner == null)
        {
            blacksmithRunner = runnerObject.AddComponent<DialogueRunner>();
        }

        // Configure is called on every talk, so references found after the runner was created are
        // passed on as well.
        blacksmithRunner.Configure(
            playerInput,
            playerStoryLock,
            sharedDialogueUI);

        dialogueRunner = blacksmithRunner;
    }

    private void ResolvePromptReferences()
    {
        if (!autoFindInteractionPrompt)
        {
            return;
        }

        // The search stops once both references are set; when nothing matches, it repeats on each
        // call, including every frame in which Update shows the prompt.
        if (interactionPromptRoot != null &&
            interactionPromptText != null)
        {
            return;
        }

        // Each text is scored by keywords in its lowercased name plus its content. For example, an
        // object named "InteractPrompt" with the text "Нажмите [E]" gives "interactprompt нажмите
        // [e]", which scores 20+10+8+5 = 43; a name containing "interactive" also matches
        // "interact", so it gains 16.
        var texts = FindObjectsByType<TMP_Text>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);

        TMP_Text bestText = null;
        // Starting at int.MinValue makes the first text the leader; a best score of zero or less
        // is rejected below, and on ties the earlier text in the unsorted array is kept.
        var bestScore = int.MinValue;

        for (var index = 0; index < texts.Length; index++)
        {
            var text = texts[index];

            if (text == null)
            {
                continue;
            }

            var source = (text.name + " " + text.text)
                .ToLowerInvariant();

            var score = 0;

            if (source.Contains("[e]"))
            {
                score += 20;
            }

            if (source.Contains("нажмите"))
            {
                score += 10;
            }

            if (source.Contains("interact"))
            {
                score += 8;
            }

            if (source.Contains("interactive"))
            {
                score += 8;
            }

            if (source.Contains("prompt"))
            {
                score += 5;
            }

            if (score > bestScore)
            {
                bestScore = score;
                bestText = text;
            }
        }

        if (bestText == null || bestScore <= 0)
        {
            return;
        }

        interactionPromptText = bestText;

        if (interactionPromptRoot == null)
        {
            interactionPromptRoot = ResolveBestPromptRoot(bestText.transform);
        }
    }

    /// <summary>
    /// Checks the text object, its parent and its grandparent, and returns the first whose name has
    /// a prompt keyword; if none match, it returns the text object itself.
    /// </summary>
    private static GameObject ResolveBestPromptRoot(Transform textTransform)
    {
        if (textTransform == null)
        {
            return null;
        }

        var current = textTransform;

        for (var depth = 0;
             depth < 3 && current != null;
             current = current.parent, depth++)
        {
            var name = current.name.ToLowerInvariant();

            if (name.Contains("prompt") ||
                name.Contains("interact") ||
                name.Contains("подсказ"))
            {
                return current.gameObject;
            }
        }

        return textTransform.gameObject;
    }

    private void SetPromptVisible(bool visible)
    {
        ResolvePromptReferences();

        if (interactionPromptText != null)
        {
            // Overwrites the found text with promptMessage on every call, even when hiding it.
            interactionPromptText.text = promptMessage;
        }

        // When no root is set, the text's own object is toggled.
        var root = interactionPromptRoot != null
            ? interactionPromptRoot
            : interactionPromptText != null
                ? interactionPromptText.gameObject
                : null;

        if (root != null)
        {
            root.SetActive(visible);
        }
    }

    private void CacheAnimatorParameter()
    {
        animatorHasTalkingBool = false;

        // Without a controller the parameter list is not read, so the flag stays false.
        if (npcAnimator == null ||
            npcAnimator.runtimeAnimatorController == null)
        {
            return;
        }

        foreach (var parameter in npcAnimator.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Bool &&
                parameter.name == talkingBoolName)
            {
                animatorHasTalkingBool = true;
                return;
            }
        }
    }

    private void SetTalking(bool talking)
    {
        if (npcAnimator == null)
        {
            ResolveBlacksmithReferences();
        }

        if (npcAnimator == null)
        {
            return;
        }

        // Scans again while the flag is false, because a controller may have been assigned after
        // Awake; when the parameter is missing, this scan repeats on every call.
        if (!animatorHasTalkingBool)
        {
            CacheAnimatorParameter();
        }

        if (animatorHasTalkingBool)
        {
            npcAnimator.SetBool(talkingBoolName, talking);
        }
    }

    private void OnDisable()
    {
        // Resets the inside flag because trigger exit may not be received while the component is
        // disabled; the stored player references are left in place.
        playerInside = false;
        dialogueInProgress = false;
        SetPromptVisible(false);
        SetTalking(false);
    }
}
