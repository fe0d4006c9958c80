/*
 * Drives a hub guide NPC through a linear state machine held in State. After two opening
 * dialogues, a NavMeshAgent walks it to three tour points in order, and at each one a dialogue
 * plays once the player comes near. It then records tutorial completion and walks to a reading
 * point, where it stays. Update runs the tick for the current state, while coroutines kept in
 * activeRoutine cover dialogues and arrival pauses; while one is kept, the ticks and HandleArrival
 * start nothing new. A hub tutorial already marked complete in ProgressManager places the NPC at
 * the reading point at once, and all dialogues go through a child DialogueRunner that this
 * component creates and configures itself.
 */
using System.Collections;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.AI;
using TMPro;

/// <summary>
/// Тесса в хабе ходит по NavMesh между четырьмя точками.
/// У первых трёх точек появляется её диалог, затем она идёт дальше.
/// На четвёртой точке Тесса встречает игрока, берёт открытую книгу и вечно её перечитывает.
///
/// Компонент добавляет безопасное жёсткое вытеснение игрока, поэтому
/// никакие разовые NPC-скрипты не могут отправить игрока через сцену.
/// </summary>
[DefaultExecutionOrder(-100)]
[DisallowMultipleComponent]
[RequireComponent(typeof(NpcPushProtection))]
public sealed class TessaHubGuide : MonoBehaviour
{
    /// <summary>
    /// The assigned runner does not stay: ResolveReferences in Awake calls
    /// EnsureDedicatedDialogueRunner, which overwrites dialogueRunner with the runner on the child
    /// object.
    /// </summary>
    [Header("Ссылки")]
    [SerializeField] private DialogueRunner dialogueRunner;
    /// <summary>
    /// Filled by FindFirstObjectByType when empty, and its transform is used as the player's
    /// position for every distance check.
    /// </summary>
    [SerializeField] private PlayerInputReader playerInputReader;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    /// <summary>
    /// When this is missing, disabled or off the NavMesh, MoveTo teleports to the target and
    /// TickMovement treats the agent as arrived.
    /// </summary>
    [SerializeField] private NavMeshAgent navMeshAgent;
    [SerializeField] private Animator animator;

    [Header("Передвижение")]
    [SerializeField, Min(0.05f)] private float stoppingDistance = 0.6f;
    /// <summary>
    /// TickMovement raises this to at least the agent's stopping distance plus 0.2 before comparing
    /// it with the remaining distance.
    /// </summary>
    [SerializeField, Min(0.1f), Tooltip("На каком расстоянии до точки заранее выключить анимацию ходьбы.")] private float animationStopDistance = 1.1f;
    [SerializeField, Min(0.2f), Tooltip("Расстояние, с которого агент начинает плавно замедляться перед точкой.")] private float slowDownDistance = 1.8f;
    /// <summary>
    /// Speed at the agent's stopping distance, the low end of the slow-down blend in TickMovement.
    /// </summary>
    [SerializeField, Min(0.05f)] private float minimumApproachSpeed = 0.65f;
    /// <summary>
    /// Applied as a local yaw after the reading point's own rotation in GetReadingRotation.
    /// </summary>
    [SerializeField, Range(-180f, 180f), Tooltip("Дополнительный поворот Тессы на финальной точке. Отрицательное значение поворачивает влево.")] private float readingYawOffset = -35f;
    /// <summary>
    /// TickWaitingForPlayer uses max(3.5, this value), so settings below 3.5 behave as 3.5.
    /// </summary>
    [SerializeField, Min(0.1f)] private float playerDialogueDistance = 3.5f;
    /// <summary>
    /// With zero, ArrivalRoutine finishes in the same call that started it, so the state has
    /// already changed when HandleArrival returns.
    /// </summary>
    [SerializeField, Min(0f)] private float arrivalDelay = 0.15f;
    /// <summary>
    /// Checked only once, in InitializeFromProgress.
    /// </summary>
    [SerializeField] private bool autoResumeTutorialIfIntroCompleted = true;

    [Header("Четыре точки")]
    [SerializeField] private Transform alchemistPoint;
    [SerializeField] private Transform blacksmithPoint;
    [SerializeField] private Transform campPoint;
    /// <summary>
    /// When null, MoveTo treats the walk as arrived in place and the reading state starts where the
    /// NPC stands.
    /// </summary>
    [SerializeField, Tooltip("Финальная точка, где Тесса остаётся читать книгу.")] private Transform readingPoint;

    [Header("Диалоги")]
    [SerializeField] private DialogueData openingDialogue;
    [SerializeField] private DialogueData controlsMessage;
    [SerializeField] private DialogueData alchemistPointDialogue;
    [SerializeField] private DialogueData blacksmithPointDialogue;
    [SerializeField] private DialogueData campPointDialogue;

    [Header("Книга")]
    [SerializeField, Tooltip("Закрытая книга: активна во время вступления и экскурсии.")] private GameObject closedBookObject;
    [SerializeField, Tooltip("Открытая книга: активна только на финальной точке чтения.")] private GameObject openBookObject;

    [Header("Взаимодействие на четвёртой точке")]
    [SerializeField] private GameObject interactionPromptRoot;
    [SerializeField] private TMP_Text interactionPromptText;
    [SerializeField] private string interactionPromptMessage = "Нажмите [E]";
    /// <summary>
    /// Planar radius shared by CanUseReadingInteraction, TickReadingInteraction and the gizmo.
    /// </summary>
    [SerializeField, Min(0.1f)] private float readingInteractionRadius = 2.2f;

    [Header("Animator")]
    [SerializeField] private string walkingBoolName = "IsWalking";
    [SerializeField] private string readingBoolName = "IsReading";

    /// <summary>
    /// Filled by CacheArrays in tour order; its length 3 also serves as the index value meaning the
    /// tour is over.
    /// </summary>
    private readonly Transform[] tourPoints = new Transform[3];
    /// <summary>
    /// Parallel to tourPoints: dialogue i plays at point i.
    /// </summary>
    private readonly DialogueData[] tourDialogues = new DialogueData[3];
    private ProgressManager progressManager;
    private Transform playerTransform;
    /// <summary>
    /// At most one tracked coroutine; HandleArrival, TickWaitingForPlayer and PlayOpeningSequence
    /// do nothing while it is set.
    /// </summary>
    private Coroutine activeRoutine;
    private System.Action openingCompletedCallback;
    /// <summary>
    /// -1 before the tour, 0 to 2 during it, and tourPoints.Length once the NPC heads to or sits at
    /// the reading point.
    /// </summary>
    private int currentTourPointIndex = -1;
    private bool initialized;
    /// <summary>
    /// Set once per component, so a controller swapped later is not scanned again.
    /// </summary>
    private bool animatorParametersCached;
    private bool hasWalkingParameter;
    private bool hasReadingParameter;
    /// <summary>
    /// Base agent speed that TickMovement slows from and that MoveTo and ArrivalRoutine restore.
    /// </summary>
    private float normalAgentSpeed;
    /// <summary>
    /// Created lazily by GetReadingDialogue and destroyed in OnDestroy.
    /// </summary>
    private DialogueData builtInReadingDialogue;

    private DialogueUI sharedDialogueUI;
    /// <summary>
    /// Child object name that transform.Find looks up, so repeated calls reuse one runner rather
    /// than adding new ones.
    /// </summary>
    private const string DedicatedRunnerObjectName = "[TessaDialogueRunner]";

    public TessaGuideState State { get; private set; }
    /// <summary>
    /// WaitingForIntro also counts as running, so this is true as soon as InitializeFromProgress
    /// finds the tutorial unfinished.
    /// </summary>
    public bool IsTutorialRunning => State != TessaGuideState.NotStarted && State != TessaGuideState.Reading;
    /// <summary>
    /// Same range test as TickReadingInteraction, but it does not check whether a dialogue is
    /// already running.
    /// </summary>
    public bool CanUseReadingInteraction =>
        State == TessaGuideState.Reading &&
        !SceneTransitionTrigger.HasActiveInteractiveTransition &&
        playerTransform != null &&
        GetPlanarDistance(transform.position, playerTransform.position) <= readingInteractionRadius;
    /// <summary>
    /// Positive infinity when no player has been found, so any "within range" comparison fails.
    /// </summary>
    public float PlayerPlanarDistance => playerTransform == null ? float.PositiveInfinity : GetPlanarDistance(transform.position, playerTransform.position);

    private void Reset()
    {
        // Fills empty references when the component is added or reset in the editor; this also
        // creates the child runner object.
        ResolveReferences();
    }

    private void Awake()
    {
        // Runs before ResolveReferences so no stray quest-giver reacts to the first interaction.
        DisableAccidentalAlchemistQuestGiver();
        ResolveReferences();
        EnsureDedicatedDialogueRunner();
        CacheArrays();
        // Starts with the prompt hidden, idle animator flags and the closed book, before progress
        // decides the real state.
        HidePrompt();
        SetWalking(false);
        SetReading(false);
        SetBookReadingState(false);

        if (navMeshAgent != null)
            normalAgentSpeed = Mathf.Max(0.1f, navMeshAgent.speed);
    }

    private IEnumerator Start()
    {
        // Дать NpcPushProtection и NavMeshAgent завершить собственный Start.
        yield return null;
        // Runs one frame after Start begins, after the wait above.
        InitializeFromProgress();
    }

    private void Update()
    {
        // Re-resolved every frame, so a player reader that appears later is picked up.
        ResolvePlayer();

        // Защита на случай резервного диалога/других сцен: если обучение уже понято как завершённое,
        // Тесса не должна снова уйти на первую точку, а остаётся финальным ориентиром.
        if (progressManager != null && progressManager.HubTutorialCompleted && State != TessaGuideState.Reading && State != TessaGuideState.MovingToReadingPoint)
        {
            // The snap happens only while no dialogue is running, so the runner is not left
            // mid-dialogue while the state jumps.
            if (dialogueRunner == null || !dialogueRunner.IsRunning)
                PlaceAtFinalPoint();
        }

        // States without a tick (NotStarted, WaitingForIntro, OpeningDialogue, TourPointDialogue)
        // only hide the prompt.
        switch (State)
        {
            case TessaGuideState.MovingToTourPoint:
            case TessaGuideState.MovingToReadingPoint:
                TickMovement();
                break;
            case TessaGuideState.WaitingForPlayer:
                TickWaitingForPlayer();
                break;
            case TessaGuideState.Reading:
                TickReadingInteraction();
                break;
            default:
                HidePrompt();
                break;
        }
    }

    /// <summary>
    /// Guarded by initialized so the progress check runs once even if called again.
    /// </summary>
    private void InitializeFromProgress()
    {
        if (initialized)
            return;

        initialized = true;
        progressManager = ProgressManager.EnsureInstance();

        if (progressManager.HubTutorialCompleted)
        {
            PlaceAtFinalPoint();
            return;
        }

        // WaitingForIntro holds until PlayOpeningSequence is called, either here or from outside.
        State = TessaGuideState.WaitingForIntro;
        if (progressManager.IntroCompleted && autoResumeTutorialIfIntroCompleted)
            PlayOpeningSequence();
    }

    /// <summary>
    /// If the tutorial is already complete, the callback runs at once. If a routine is already
    /// running, the call is dropped and its callback is never invoked.
    /// </summary>
    public void PlayOpeningSequence(System.Action onOpeningCompleted = null)
    {
        if (progressManager == null)
            progressManager = ProgressManager.EnsureInstance();

        if (progressManager.HubTutorialCompleted)
        {
            PlaceAtFinalPoint();
            onOpeningCompleted?.Invoke();
            return;
        }

        if (activeRoutine != null || State == TessaGuideState.OpeningDialogue)
            return;

        openingCompletedCallback = onOpeningCompleted;
        activeRoutine = StartCoroutine(OpeningSequenceRoutine());
    }

    [ContextMenu("Tessa/Start Or Resume Tutorial")]
    public void StartOrResumeTutorial()
    {
        PlayOpeningSequence();
    }

    [ContextMenu("Tessa/Place At Final Reading Point")]
    public void PlaceAtFinalPoint()
    {
        StopActiveRoutine();
        HidePrompt();

        if (navMeshAgent != null && navMeshAgent.enabled && navMeshAgent.isOnNavMesh)
        {
            // The old path is cleared first so the agent does not resume walking after the warp.
            navMeshAgent.isStopped = true;
            navMeshAgent.ResetPath();
        }

        if (readingPoint != null)
        {
            // Warp is tried only on a usable agent; when it fails or the agent is unusable, the
            // transform is moved directly.
            bool warped = navMeshAgent != null && navMeshAgent.enabled && navMeshAgent.isOnNavMesh && navMeshAgent.Warp(readingPoint.position);
            if (!warped)
                transform.position = readingPoint.position;

            transform.rotation = GetReadingRotation();
        }

        // Puts the index past the tour, so TickWaitingForPlayer can no longer start a tour
        // dialogue.
        currentTourPointIndex = tourPoints.Length;
        State = TessaGuideState.Reading;
        SetWalking(false);
        SetReading(true);
        SetBookReadingState(true);
    }

    private IEnumerator OpeningSequenceRoutine()
    {
        State = TessaGuideState.OpeningDialogue;
        SetWalking(false);
        SetReading(false);
        SetBookReadingState(false);

        // Each RunDialogue waits until its dialogue completes or the runner stops.
        yield return RunDialogue(openingDialogue);
        yield return RunDialogue(controlsMessage);

        yield return null;
        RestorePlayerControlAfterOpening();

        if (progressManager == null)
            progressManager = ProgressManager.EnsureInstance();

        progressManager.MarkTessaOpeningCompleted();
        // The field is cleared before the call, so the stored callback runs at most once.
        System.Action callback = openingCompletedCallback;
        openingCompletedCallback = null;
        callback?.Invoke();
        // Must be cleared before MoveToTourPoint: an unreachable or missing target calls
        // HandleArrival at once, and HandleArrival returns early while activeRoutine is set.
        activeRoutine = null;

        MoveToTourPoint(0);
    }

    /// <summary>
    /// An index outside 0 to 2 ends the tour and sends the NPC to the reading point.
    /// </summary>
    private void MoveToTourPoint(int index)
    {
        // Refreshed here so point and dialogue fields changed at runtime take effect.
        CacheArrays();

        if (index < 0 || index >= tourPoints.Length)
        {
            FinishTutorialAndMoveToReadingPoint();
            return;
        }

        currentTourPointIndex = index;
        State = TessaGuideState.MovingToTourPoint;
        SetReading(false);
        SetBookReadingState(false);
        SetWalking(true);
        HidePrompt();
        MoveTo(tourPoints[index]);
    }

    private void FinishTutorialAndMoveToReadingPoint()
    {
        if (progressManager == null)
            progressManager = ProgressManager.EnsureInstance();

        // Completion is saved when the walk starts, not on arrival, so a reload mid-walk places
        // the NPC at the reading point.
        progressManager.MarkHubTutorialCompleted();
        currentTourPointIndex = tourPoints.Length;
        State = TessaGuideState.MovingToReadingPoint;
        SetReading(false);
        SetBookReadingState(false);
        SetWalking(true);
        MoveTo(readingPoint);
    }

    /// <summary>
    /// Three fallbacks end in HandleArrival with no walk: a null target, an unusable agent
    /// (teleport), or a destination the agent refuses (warp).
    /// </summary>
    private void MoveTo(Transform targetPoint)
    {
        if (targetPoint == null)
        {
            HandleArrival();
            return;
        }

        if (navMeshAgent == null || !navMeshAgent.enabled || !navMeshAgent.isOnNavMesh)
        {
            transform.position = targetPoint.position;
            transform.rotation = targetPoint.rotation;
            HandleArrival();
            return;
        }

        navMeshAgent.stoppingDistance = Mathf.Max(0.05f, stoppingDistance);
        navMeshAgent.autoBraking = true;
        navMeshAgent.isStopped = false;

        // На каждом новом пути восстанавливаем базовую скорость Тессы.
        if (normalAgentSpeed <= 0f)
            normalAgentSpeed = Mathf.Max(0.1f, navMeshAgent.speed);

        navMeshAgent.speed = normalAgentSpeed;

        // Short hops stay idle: with the default 1.1, a target 0.8 away never turns the walk flag
        // on.
        SetWalking(GetPlanarDistance(transform.position, targetPoint.position) > animationStopDistance);

        if (!navMeshAgent.SetDestination(targetPoint.position))
        {
            navMeshAgent.Warp(targetPoint.position);
            transform.rotation = targetPoint.rotation;
            HandleArrival();
        }
    }

    /// <summary>
    /// Slows the agent near the target, keeps the walk animation in sync and detects arrival. With
    /// defaults (stop 0.6, slow-down 1.8, minimum 0.65) and a base speed of 3.5, a remaining
    /// distance of 1.2 gives t = 0.5 and speed 0.65 + 2.85 * 0.5 = 2.075.
    /// </summary>
    private void TickMovement()
    {
        if (navMeshAgent == null || !navMeshAgent.enabled || !navMeshAgent.isOnNavMesh)
        {
            HandleArrival();
            return;
        }

        // remainingDistance is not valid until the path has been computed.
        if (navMeshAgent.pathPending)
            return;

        float remaining = navMeshAgent.remainingDistance;
        float slowDownStart = Mathf.Max(slowDownDistance, navMeshAgent.stoppingDistance + 0.2f);

        if (remaining <= slowDownStart)
        {
            float t = Mathf.InverseLerp(navMeshAgent.stoppingDistance, slowDownStart, remaining);
            navMeshAgent.speed = Mathf.Lerp(Mathf.Max(0.05f, minimumApproachSpeed), Mathf.Max(0.1f, normalAgentSpeed), t);
        }
        else
        {
            navMeshAgent.speed = Mathf.Max(0.1f, normalAgentSpeed);
        }

        float visualStopDistance = Mathf.Max(animationStopDistance, navMeshAgent.stoppingDistance + 0.2f);
        // Walking also needs a real speed above 0.1 (squared 0.01), so a stuck agent shows the
        // idle pose.
        bool shouldWalk = remaining > visualStopDistance && navMeshAgent.velocity.sqrMagnitude > 0.01f;
        SetWalking(shouldWalk);

        // With defaults the threshold is max(0.08, 0.66) = 0.66, just past the 0.6 stopping
        // distance the agent brakes toward, so arrival is still detected after it stops.
        float targetStop = Mathf.Max(0.08f, navMeshAgent.stoppingDistance + 0.06f);
        if (remaining > targetStop)
            return;

        HandleArrival();
    }

    /// <summary>
    /// TickMovement calls this every frame during the arrival pause; the activeRoutine guard keeps
    /// ArrivalRoutine from starting again.
    /// </summary>
    private void HandleArrival()
    {
        if (activeRoutine != null)
            return;

        Coroutine routine = StartCoroutine(ArrivalRoutine());
        // With no arrival delay the routine has already ended and moved the state on; its handle
        // is kept only while it still runs.
        if (State == TessaGuideState.MovingToTourPoint || State == TessaGuideState.MovingToReadingPoint)
            activeRoutine = routine;
    }

    private IEnumerator ArrivalRoutine()
    {
        if (navMeshAgent != null && navMeshAgent.enabled && navMeshAgent.isOnNavMesh)
        {
            navMeshAgent.isStopped = true;
            navMeshAgent.ResetPath();

            // Undoes the reduced approach speed set by TickMovement.
            if (normalAgentSpeed > 0f)
                navMeshAgent.speed = normalAgentSpeed;
        }

        SetWalking(false);

        if (arrivalDelay > 0f)
            yield return new WaitForSeconds(arrivalDelay);

        activeRoutine = null;

        // At the reading point the NPC turns to the reading pose and opens the book, then stays in
        // Reading.
        if (State == TessaGuideState.MovingToReadingPoint)
        {
            if (readingPoint != null)
                transform.rotation = GetReadingRotation();

            State = TessaGuideState.Reading;
            SetReading(true);
            SetBookReadingState(true);
            yield break;
        }

        // At a tour point the book stays closed and the NPC waits for the player to come near.
        SetBookReadingState(false);
        State = TessaGuideState.WaitingForPlayer;
    }

    private void TickWaitingForPlayer()
    {
        if (activeRoutine != null || playerTransform == null)
            return;

        // Ignores the index values that mean before or after the tour.
        if (currentTourPointIndex < 0 || currentTourPointIndex >= tourPoints.Length)
            return;

        if (dialogueRunner != null && dialogueRunner.IsRunning)
            return;

        float allowedDistance = Mathf.Max(3.5f, playerDialogueDistance);

        if (GetPlanarDistance(transform.position, playerTransform.position) > allowedDistance)
            return;

        // Starting this routine sets activeRoutine, which blocks this tick until the dialogue
        // ends.
        DialogueData dialogue = tourDialogues[currentTourPointIndex];
        activeRoutine = StartCoroutine(TourPointDialogueRoutine(dialogue));
    }

    private IEnumerator TourPointDialogueRoutine(DialogueData dialogue)
    {
        State = TessaGuideState.TourPointDialogue;
        SetWalking(false);
        SetReading(false);
        SetBookReadingState(false);

        yield return RunDialogue(dialogue);

        activeRoutine = null;

        // Steps forward one point at a time: 0 goes to 1, 1 to 2, and 2 ends the tour.
        if (currentTourPointIndex >= tourPoints.Length - 1)
            FinishTutorialAndMoveToReadingPoint();
        else
            MoveToTourPoint(currentTourPointIndex + 1);
    }

    private void TickReadingInteraction()
    {
        // The pose and book are set again every frame, so other code cannot leave the NPC out of
        // the reading state for long.
        SetWalking(false);
        SetReading(true);
        SetBookReadingState(true);

        // An active interactive scene transition takes the prompt and the interact press.
        if (SceneTransitionTrigger.HasActiveInteractiveTransition)
        {
            HidePrompt();
            return;
        }

        bool inRange = playerTransform != null
            && GetPlanarDistance(transform.position, playerTransform.position) <= readingInteractionRadius
            && (dialogueRunner == null || !dialogueRunner.IsRunning);

        SetPromptVisible(inRange);

        // TryConsumeInteract is reached only when in range, so a press out of range is left for
        // other listeners.
        if (!inRange || playerInputReader == null || !playerInputReader.TryConsumeInteract())
            return;

        HidePrompt();

        EnsureDedicatedDialogueRunner();

        if (dialogueRunner == null)
        {
            Debug.LogError("TessaHubGuide: не удалось создать отдельный DialogueRunner Тессы.", this);
            return;
        }

        DialogueData dialogue = GetReadingDialogue();
        // A refused start is only logged; the prompt comes back next frame if the player is still
        // in range.
        if (!dialogueRunner.TryStartDialogue(dialogue, this, null, false))
        {
            Debug.LogWarning($"TessaHubGuide: отдельный DialogueRunner занят диалогом '{dialogueRunner.CurrentDialogue?.DialogueId ?? "<null>"}'.", this);
        }
    }

    /// <summary>
    /// Built once and reused for every repeat of the reading dialogue.
    /// </summary>
    private DialogueData GetReadingDialogue()
    {
        if (builtInReadingDialogue == null)
        {
            builtInReadingDialogue = DialogueData.CreateRuntime(
                "tessa_reading_repeat_runtime",
                "Тесса",
                true,
                true,
                new[]
                {
                    "Не обращай на меня внимания. Я веду учёт ингредиентов и оборудования.",
                    "После твоего появления Зелевар почему-то попросил перепроверить всё дважды."
                });
        }

        return builtInReadingDialogue;
    }

    private Quaternion GetReadingRotation()
    {
        Quaternion baseRotation = readingPoint != null ? readingPoint.rotation : transform.rotation;
        // A pure yaw offset on the right acts in local space: a point facing yaw 90 with the
        // default -35 gives yaw 55.
        return baseRotation * Quaternion.Euler(0f, readingYawOffset, 0f);
    }

    private void SetBookReadingState(bool reading)
    {
        // When both fields point to one object, only the open-book line toggles it, so it ends up
        // active while reading and hidden otherwise.
        if (closedBookObject != null && closedBookObject != openBookObject)
            closedBookObject.SetActive(!reading);

        if (openBookObject != null)
            openBookObject.SetActive(reading);
    }

    /// <summary>
    /// Yields nothing and returns at once when the dialogue or runner is null or the start is
    /// refused, so the caller's sequence continues.
    /// </summary>
    private IEnumerator RunDialogue(DialogueData dialogue)
    {
        if (dialogue == null || dialogueRunner == null)
            yield break;

        // Reconfigures the child runner with the current input, lock and UI before each dialogue.
        EnsureDedicatedDialogueRunner();

        bool completed = false;
        if (!dialogueRunner.TryStartDialogue(dialogue, this, () => completed = true, false))
            yield break;

        // Also exits when the runner stops without firing the completion callback.
        while (!completed && dialogueRunner.IsRunning)
            yield return null;
    }

    private void DisableAccidentalAlchemistQuestGiver()
    {
        // Тесса — сопровождающий, а не Алхимик.
        AlchemistQuestGiver[] accidentalGivers = GetComponentsInChildren<AlchemistQuestGiver>(true);
        for (int i = 0; i < accidentalGivers.Length; i++)
        {
            AlchemistQuestGiver giver = accidentalGivers[i];
            if (giver == null || !giver.enabled)
                continue;

            giver.enabled = false;
            Debug.LogWarning(
                "На объекте Тессы найден AlchemistQuestGiver. " +
                "Компонент автоматически отключён, чтобы взаимодействие запускало только диалог Тессы.",
                giver);
        }
    }

    /// <summary>
    /// Fills only what is still empty, so inspector assignments are kept.
    /// </summary>
    private void ResolveReferences()
    {
        if (sharedDialogueUI == null)
            sharedDialogueUI = FindFirstObjectByType<DialogueUI>();

        if (playerInputReader == null)
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();

        if (playerStoryLock == null)
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();

        if (navMeshAgent == null)
            navMeshAgent = GetComponent<NavMeshAgent>();

        if (animator == null)
            animator = GetComponentInChildren<Animator>(true);

        ResolveBookReferencesByName();
        ResolvePlayer();
        EnsureDedicatedDialogueRunner();
    }

    /// <summary>
    /// Finds or creates the named child, adds a DialogueRunner if absent and calls Configure on
    /// every run. dialogueRunner always ends up pointing at this child runner.
    /// </summary>
    private void EnsureDedicatedDialogueRunner()
    {
        Transform runnerTransform = transform.Find(DedicatedRunnerObjectName);
        GameObject runnerObject;

        if (runnerTransform == null)
        {
            runnerObject = new GameObject(DedicatedRunnerObjectName);
            runnerObject.transform.SetParent(transform, false);
        }
        else
        {
            runnerObject = runnerTransform.gameObject;
        }

        DialogueRunner runner = runnerObject.GetComponent<DialogueRunner>();
        if (runner == null)
            runner = runnerObject.AddComponent<DialogueRunner>();

        if (sharedDialogueUI == null)
            sharedDialogueUI = FindFirstObjectByType<DialogueUI>();

        if (playerInputReader == null)
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();

        if (playerStoryLock == null)
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();

        runner.Configure(playerInputReader, playerStoryLock, sharedDialogueUI);
        dialogueRunner = runner;
    }

    /// <summary>
    /// Skipped once both books are set. Child names are lowercased and stripped of spaces, then
    /// matched on English or Russian fragments for book, open and closed.
    /// </summary>
    private void ResolveBookReferencesByName()
    {
        if (closedBookObject != null && openBookObject != null)
            return;

        Transform[] allTransforms = GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < allTransforms.Length; i++)
        {
            Transform child = allTransforms[i];
            if (child == null || child == transform)
                continue;

            string normalized = child.name.ToLowerInvariant().Replace(" ", string.Empty);

            bool looksLikeBook =
                normalized.Contains("book") ||
                normalized.Contains("книг");

            if (!looksLikeBook)
                continue;

            bool looksOpen =
                normalized.Contains("open") ||
                normalized.Contains("opened") ||
                normalized.Contains("открыт");

            bool looksClosed =
                normalized.Contains("closed") ||
                normalized.Contains("close") ||
                normalized.Contains("закрыт");

            // Open is tested first and the first match wins each slot; a later open-looking child,
            // once the open slot is filled, is checked only against the closed words.
            if (openBookObject == null && looksOpen)
            {
                openBookObject = child.gameObject;
                continue;
            }

            if (closedBookObject == null && looksClosed)
                closedBookObject = child.gameObject;
        }
    }

    /// <summary>
    /// Without a PlayerInputReader, playerTransform keeps its last value, so the distance checks
    /// fail only until one is found.
    /// </summary>
    private void ResolvePlayer()
    {
        if (playerInputReader == null)
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();

        if (playerInputReader != null)
            playerTransform = playerInputReader.transform;
    }

    private void RestorePlayerControlAfterOpening()
    {
        if (playerStoryLock == null)
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();

        if (playerStoryLock != null)
            playerStoryLock.ClearLocks();
    }

    /// <summary>
    /// Ignores height: (0,0,0) to (3,2,4) gives 5.
    /// </summary>
    private static float GetPlanarDistance(Vector3 first, Vector3 second)
    {
        first.y = 0f;
        second.y = 0f;
        return Vector3.Distance(first, second);
    }

    private void CacheArrays()
    {
        // The assignment order sets the tour order: alchemist, blacksmith, camp.
        tourPoints[0] = alchemistPoint;
        tourPoints[1] = blacksmithPoint;
        tourPoints[2] = campPoint;

        tourDialogues[0] = alchemistPointDialogue;
        tourDialogues[1] = blacksmithPointDialogue;
        tourDialogues[2] = campPointDialogue;
    }

    /// <summary>
    /// Scans the controller once for Bool parameters, so SetWalking and SetReading skip names the
    /// controller lacks.
    /// </summary>
    private void CacheAnimatorParameters()
    {
        if (animatorParametersCached || animator == null)
            return;

        animatorParametersCached = true;

        int walkingHash = Animator.StringToHash(walkingBoolName);
        int readingHash = Animator.StringToHash(readingBoolName);

        AnimatorControllerParameter[] parameters = animator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatorControllerParameter parameter = parameters[i];
            if (parameter.type != AnimatorControllerParameterType.Bool)
                continue;

            if (parameter.nameHash == walkingHash)
                hasWalkingParameter = true;

            if (parameter.nameHash == readingHash)
                hasReadingParameter = true;
        }
    }

    private void SetWalking(bool value)
    {
        CacheAnimatorParameters();

        if (animator != null && hasWalkingParameter)
            animator.SetBool(walkingBoolName, value);
    }

    private void SetReading(bool value)
    {
        CacheAnimatorParameters();

        if (animator != null && hasReadingParameter)
            animator.SetBool(readingBoolName, value);
    }

    private void SetPromptVisible(bool visible)
    {
        if (visible)
            InteractionPromptArbiter.Show(this, 10, interactionPromptRoot, interactionPromptText, interactionPromptMessage);
        else
            InteractionPromptArbiter.Hide(this);
    }

    private void HidePrompt()
    {
        SetPromptVisible(false);
    }

    /// <summary>
    /// Stops only the tracked coroutine; a dialogue in the runner goes on.
    /// </summary>
    private void StopActiveRoutine()
    {
        if (activeRoutine == null)
            return;

        StopCoroutine(activeRoutine);
        activeRoutine = null;
    }

    private void OnDestroy()
    {
        InteractionPromptArbiter.Hide(this);

        // The runtime dialogue asset is owned here and destroyed with this component.
        if (builtInReadingDialogue != null)
        {
            Destroy(builtInReadingDialogue);
            builtInReadingDialogue = null;
        }
    }

    private void OnEnable()
    {
        // OnDisable stopped the routine of a dialogue step. Its dialogue is stopped too, and the
        // step plays again from the start.
        if (State != TessaGuideState.OpeningDialogue && State != TessaGuideState.TourPointDialogue)
            return;

        dialogueRunner.StopDialogue();
        // The opening restarts from its first dialogue; a tour step returns to WaitingForPlayer,
        // where TickWaitingForPlayer starts its dialogue again once the player is near.
        if (State == TessaGuideState.OpeningDialogue)
            activeRoutine = StartCoroutine(OpeningSequenceRoutine());
        else
            State = TessaGuideState.WaitingForPlayer;
    }

    private void OnDisable()
    {
        HidePrompt();
        // A stopped arrival pause leaves a Moving state with no routine, so TickMovement runs
        // HandleArrival again next frame.
        StopActiveRoutine();
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.DrawWireSphere(transform.position, Mathf.Max(0.1f, readingInteractionRadius));
    }
}

/// <summary>
/// In a normal run the states go in declaration order from WaitingForIntro, and TourPointDialogue
/// loops back to MovingToTourPoint for each tour point.
/// </summary>
public enum TessaGuideState
{
    NotStarted,
    WaitingForIntro,
    OpeningDialogue,
    MovingToTourPoint,
    WaitingForPlayer,
    TourPointDialogue,
    MovingToReadingPoint,
    Reading
}
