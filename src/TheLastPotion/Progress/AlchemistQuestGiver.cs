/*
 * Lets the player talk to the alchemist by pressing interact within range. It picks the dialogue
 * from the quest plan the ProgressManager reports, and applies that plan back to the manager when
 * the dialogue ends. Each frame Update finds the player and hides the prompt when Tessa's reading
 * interaction is nearer. It then watches any active conversation, or else shows a pulsing prompt
 * and calls Interact on a consumed key press. Interact captures the plan at start and hands it to
 * CompleteConversation through the dialogue callback, so progress is applied against the state
 * seen when talking began. The conversationActive flag is shared by all these paths and by
 * OnDisable.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Serializable subclass of UnityEvent&lt;int&gt; so an event carrying an int can be shown and
    /// wired in the Inspector; here it carries the gold reward amount.
    /// </summary>
    [Serializable]
    public sealed class IntUnityEvent : UnityEvent<int>
    {
    }

    /// <summary>
    /// Alchemist's quest-chain branching implementation.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AlchemistQuestGiver : MonoBehaviour
    {
        [Header("Система диалогов")]
        [SerializeField] private DialogueRunner dialogueRunner;
        [Tooltip("Диалог, если игрок пришёл до завершения экскурсии с Тессой.")]
        [SerializeField] private DialogueData tutorialNotCompletedDialogue;
        [Tooltip("Первый разговор: Зельевар выдаёт задание №1.")]
        [SerializeField] private DialogueData firstQuestDialogue;
        [Tooltip("Что Зельевар говорит, если игрок вернулся до доставки. Элементы 0–3 соответствуют заданиям 1–4.")]
        [SerializeField] private DialogueData[] waitingForDeliveryDialogues = new DialogueData[4];
        [Tooltip("Возврат после заданий 1–3: награда и выдача следующего задания.")]
        [SerializeField] private DialogueData[] returnAndNextQuestDialogues = new DialogueData[3];
        [Tooltip("Возврат после четвёртого задания.")]
        [SerializeField] private DialogueData finalQuestTurnInDialogue;
        [Tooltip("Разговор после полного завершения цепочки.")]
        [SerializeField] private DialogueData allQuestsCompletedDialogue;

        [Header("Взаимодействие по E")]
        [SerializeField] private PlayerInputReader playerInputReader;
        [SerializeField] private PlayerStoryLock playerStoryLock;
        /// <summary>
        /// Optional point that the distance checks and the editor gizmo measure from; when unset,
        /// the component's own transform is used.
        /// </summary>
        [SerializeField] private Transform interactionCenter;
        /// <summary>
        /// Radius in world units around the interaction center; IsPlayerCloseEnough and the gizmo
        /// still clamp it to at least 0.1.
        /// </summary>
        [SerializeField, Min(0.1f)] private float interactionRadius = 2.2f;
        [SerializeField] private GameObject interactionPromptRoot;
        [SerializeField] private TMP_Text interactionPromptText;
        [SerializeField] private string interactionPromptMessage = "Нажмите [E]";
        [SerializeField] private Color promptBaseColor = Color.white;
        [SerializeField] private Color promptHighlightColor = new(1f, 0.86f, 0.25f);
        /// <summary>
        /// Multiplier on unscaled time inside Sin for the prompt color pulse; zero leaves the text
        /// color untouched.
        /// </summary>
        [SerializeField, Min(0f)] private float promptPulseSpeed = 4f;

        [Header("Анимация Зельевара")]
        [SerializeField] private Animator animator;
        /// <summary>
        /// Bool parameter toggled while talking. SetTalking checks once that the controller has a
        /// Bool with this name, and otherwise only warns and skips it.
        /// </summary>
        [SerializeField] private string talkingBoolName = "IsTalking";

        [Header("События")]
        [SerializeField] private UnityEvent onConversationStarted;
        [SerializeField] private UnityEvent onConversationFinished;
        /// <summary>
        /// Raised with the gold amount only after a turn-in conversation whose progress the manager
        /// accepted.
        /// </summary>
        [SerializeField] private IntUnityEvent onGoldRewardReceived;

        private Transform playerTransform;
        /// <summary>
        /// True from the moment Interact commits to a dialogue until CompleteConversation,
        /// CancelActiveConversation or OnDisable clears it. It blocks new interactions and turns a
        /// late completion callback into a no-op.
        /// </summary>
        private bool conversationActive;
        /// <summary>
        /// Together with hasTalkingParameter, caches the one-time parameter lookup in SetTalking so
        /// the controller's parameter list is scanned once per component.
        /// </summary>
        private bool animatorParameterChecked;
        private bool hasTalkingParameter;
        /// <summary>
        /// Keeps the missing-tutorial-dialogue warning to one per stretch in which that dialogue is
        /// needed but unassigned. IsInteractionConfiguredForCurrentState clears it whenever the
        /// current state can be served.
        /// </summary>
        private bool missingTutorialDialogueWarningShown;
        private TessaHubGuide tessaHubGuide;

        public bool IsConversationActive => conversationActive;

        /// <summary>
        /// Editor reset fills references from the scene and from children, including inactive child
        /// Animators.
        /// </summary>
        private void Reset()
        {
            dialogueRunner = FindFirstObjectByType<DialogueRunner>();
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
            animator = GetComponentInChildren<Animator>(true);
        }

        private void Awake()
        {
            // A copy sitting in Tessa's hierarchy turns itself off before resolving anything, so
            // only the standalone alchemist reacts to input.
            if (GetComponentInParent<TessaHubGuide>() != null)
            {
                Debug.LogWarning("AlchemistQuestGiver найден в иерархии Тессы и автоматически отключён. Удалите этот компонент с prefab Тессы.", this);
                enabled = false;
                return;
            }

            ResolveReferences();
            // Starts from a non-talking pose and a hidden prompt regardless of how the scene was
            // saved.
            SetTalking(false);
            HidePrompt();
        }

        private void Update()
        {
            // The player is looked up every frame because the reader or movement component may
            // appear after Awake. ShouldYieldInteractionToTessa needs playerTransform.
            ResolvePlayer();

            if (ShouldYieldInteractionToTessa())
            {
                HidePrompt();
                return;
            }

            // While a conversation is running nothing else is handled. If the runner stops or
            // disappears without calling back, the flag and the talking pose are reset without
            // applying progress or raising the finished event.
            if (conversationActive)
            {
                if (dialogueRunner == null || !dialogueRunner.IsRunning)
                {
                    CancelActiveConversation();
                }

                return;
            }

            // Checked only outside a conversation, so a lock hides the prompt and ignores E but
            // never cancels a running dialogue.
            if (playerStoryLock != null && playerStoryLock.IsInteractionLocked)
            {
                HidePrompt();
                return;
            }

            bool configured = IsInteractionConfiguredForCurrentState();
            bool inRange = IsPlayerCloseEnough();
            // The prompt is also hidden while the runner plays another dialogue, but the input
            // check below still runs in that case.
            SetPromptVisible(configured && inRange && (dialogueRunner == null || !dialogueRunner.IsRunning));

            // Short-circuit order matters: the interact press is consumed only when the state is
            // configured, the player is in range and a reader exists, so a press made out of range
            // is not consumed here.
            if (!configured || !inRange || playerInputReader == null || !playerInputReader.TryConsumeInteract())
            {
                return;
            }

            Interact();
        }

        /// <summary>
        /// Also reachable from the component's context menu, so it repeats the reference lookup and
        /// does not rely on the range, lock or Tessa checks done in Update.
        /// </summary>
        [ContextMenu("Alchemist/Начать подходящий диалог")]
        public void Interact()
        {
            if (conversationActive)
            {
                return;
            }

            ResolveReferences();

            if (dialogueRunner == null)
            {
                Debug.LogError("AlchemistQuestGiver: DialogueRunner не найден в сцене.", this);
                return;
            }

            // The plan is fetched once and captured by the completion lambda, so the conversation
            // later reports the state it was chosen for.
            ProgressManager manager = ProgressManager.EnsureInstance();
            AlchemistConversationPlan plan = manager.GetAlchemistConversationPlan();
            DialogueData dialogue = ResolveDialogue(plan);
            if (dialogue == null)
            {
                // A missing tutorial dialogue is reported once as a warning and the alchemist
                // stays silent. Any other missing dialogue is logged as an error on every attempt.
                if (plan.Type == AlchemistConversationType.TutorialNotCompleted)
                {
                    if (!missingTutorialDialogueWarningShown)
                    {
                        missingTutorialDialogueWarningShown = true;
                        Debug.LogWarning("AlchemistQuestGiver: экскурсия с Тессой ещё не завершена, а Tutorial Not Completed Dialogue не назначен. Взаимодействие с Зельеваром временно заблокировано.", this);
                    }

                    return;
                }

                // The quest number is printed one-based: CurrentQuestIndex 0 prints as quest 1.
                Debug.LogError($"AlchemistQuestGiver: не назначен DialogueData для ситуации {plan.Type}, задание {plan.CurrentQuestIndex + 1}.", this);
                return;
            }

            conversationActive = true;
            HidePrompt();
            SetTalking(true);
            onConversationStarted?.Invoke();

            bool started = dialogueRunner.TryStartDialogue(dialogue, () => CompleteConversation(plan));
            // The flag, the talking pose and the started event came before the start attempt, so a
            // refused start undoes the first two and closes the event pair.
            if (!started)
            {
                conversationActive = false;
                SetTalking(false);
                onConversationFinished?.Invoke();
            }
        }

        /// <summary>
        /// Returns false only when the plan asks for the tutorial dialogue and none is assigned,
        /// which hides the prompt and keeps Update from calling Interact. Any other state counts as
        /// configured and re-arms the one-time warning.
        /// </summary>
        private bool IsInteractionConfiguredForCurrentState()
        {
            ProgressManager manager = ProgressManager.EnsureInstance();
            if (manager.GetAlchemistConversationPlan().Type == AlchemistConversationType.TutorialNotCompleted &&
                tutorialNotCompletedDialogue == null)
            {
                return false;
            }

            missingTutorialDialogueWarningShown = false;
            return true;
        }

        /// <summary>
        /// Maps the plan type to a dialogue. IssueCurrentQuest always uses firstQuestDialogue. The
        /// indexed cases give null through GetArrayElement when the index is out of range, and
        /// unknown types give null, which Interact reports as an error.
        /// </summary>
        private DialogueData ResolveDialogue(AlchemistConversationPlan plan)
        {
            switch (plan.Type)
            {
                case AlchemistConversationType.TutorialNotCompleted:
                    return tutorialNotCompletedDialogue;
                case AlchemistConversationType.IssueCurrentQuest:
                    return firstQuestDialogue;
                case AlchemistConversationType.WaitingForDelivery:
                    return GetArrayElement(waitingForDeliveryDialogues, plan.CurrentQuestIndex);
                case AlchemistConversationType.TurnInAndIssueNext:
                    return GetArrayElement(returnAndNextQuestDialogues, plan.CurrentQuestIndex);
                case AlchemistConversationType.TurnInFinalQuest:
                    return finalQuestTurnInDialogue;
                case AlchemistConversationType.AllQuestsCompleted:
                    return allQuestsCompletedDialogue;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Dialogue-end callback. The conversationActive guard drops calls for a conversation
        /// already cancelled or disabled, so no progress or events are applied for it. A false
        /// result from the manager means progress was not applied. Gold is announced only when the
        /// change was accepted, the plan is a turn-in type and RewardGold is positive; a turn-in
        /// with 50 gold raises onGoldRewardReceived(50). The finished event fires whether or not
        /// progress was applied.
        /// </summary>
        private void CompleteConversation(AlchemistConversationPlan plan)
        {
            if (!conversationActive)
            {
                return;
            }

            conversationActive = false;
            SetTalking(false);

            ProgressManager manager = ProgressManager.EnsureInstance();
            bool changed = manager.CompleteAlchemistConversation(plan);
            if (!changed)
            {
                Debug.LogWarning("Состояние задания изменилось во время диалога, поэтому прогресс разговора не применён.", this);
            }
            else if (plan.RewardGold > 0 &&
                     (plan.Type == AlchemistConversationType.TurnInAndIssueNext ||
                      plan.Type == AlchemistConversationType.TurnInFinalQuest))
            {
                onGoldRewardReceived?.Invoke(plan.RewardGold);
            }

            onConversationFinished?.Invoke();
        }

        /// <summary>
        /// Clears the flag and the pose without touching progress or raising the finished event.
        /// </summary>
        private void CancelActiveConversation()
        {
            if (!conversationActive)
            {
                return;
            }

            conversationActive = false;
            SetTalking(false);
        }

        /// <summary>
        /// Fills only empty references from the scene or from children, then the player. Interact
        /// calls it again so objects that appear later are picked up.
        /// </summary>
        private void ResolveReferences()
        {
            if (dialogueRunner == null)
            {
                dialogueRunner = FindFirstObjectByType<DialogueRunner>();
            }

            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>(true);
            }

            if (playerStoryLock == null)
            {
                playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
            }

            ResolvePlayer();
        }

        /// <summary>
        /// Prefers the input reader's transform. Without a reader it falls back to the first
        /// PlayerMovement, taking its transform and any reader on the same object. With neither,
        /// playerTransform keeps its previous value.
        /// </summary>
        private void ResolvePlayer()
        {
            if (playerInputReader == null)
            {
                playerInputReader = FindFirstObjectByType<PlayerInputReader>();
            }

            if (playerInputReader != null)
            {
                playerTransform = playerInputReader.transform;
                return;
            }

            PlayerMovement playerMovement = FindFirstObjectByType<PlayerMovement>();
            if (playerMovement != null)
            {
                playerTransform = playerMovement.transform;
                playerInputReader = playerMovement.GetComponent<PlayerInputReader>();
            }
        }

        /// <summary>
        /// Tessa's reading interaction wins whenever it is usable and the player's planar distance
        /// to Tessa is at most the planar distance to the alchemist, so ties go to Tessa. Example:
        /// a player 1.5 from Tessa and 2.0 from the alchemist yields to Tessa, even though 2.0 is
        /// inside the default radius.
        /// </summary>
        private bool ShouldYieldInteractionToTessa()
        {
            if (tessaHubGuide == null)
            {
                tessaHubGuide = FindFirstObjectByType<TessaHubGuide>();
            }

            if (tessaHubGuide == null || !tessaHubGuide.CanUseReadingInteraction || playerTransform == null)
            {
                return false;
            }

            Vector3 alchemistPosition = interactionCenter != null ? interactionCenter.position : transform.position;
            Vector3 playerPosition = playerTransform.position;
            // Height is zeroed on both points so the comparison uses ground-plane distance only.
            alchemistPosition.y = 0f;
            playerPosition.y = 0f;
            float alchemistDistance = Vector3.Distance(alchemistPosition, playerPosition);

            // Если игрок ближе к стенду чтения, его управляемый взгляд и E должны
            // обслуживать Тессу, а не расстояние до Зельевара за спиной игрока.
            return tessaHubGuide.PlayerPlanarDistance <= alchemistDistance;
        }

        /// <summary>
        /// Uses full 3D distance, unlike the planar check for Tessa, against the radius clamped to
        /// 0.1. With the default 2.2, a player 2.0 away counts as close.
        /// </summary>
        private bool IsPlayerCloseEnough()
        {
            if (playerTransform == null)
            {
                return false;
            }

            Vector3 origin = interactionCenter != null ? interactionCenter.position : transform.position;
            float distance = Vector3.Distance(origin, playerTransform.position);
            return distance <= Mathf.Max(0.1f, interactionRadius);
        }

        /// <summary>
        /// With no animator the lookup is deferred, because the early return comes before
        /// animatorParameterChecked is set. Once checked, the result is kept, so an animator
        /// assigned afterwards is not re-examined.
        /// </summary>
        private void SetTalking(bool talking)
        {
            if (animator == null || string.IsNullOrWhiteSpace(talkingBoolName))
            {
                return;
            }

            if (!animatorParameterChecked)
            {
                animatorParameterChecked = true;
                int hash = Animator.StringToHash(talkingBoolName);
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.nameHash == hash && parameter.type == AnimatorControllerParameterType.Bool)
                    {
                        hasTalkingParameter = true;
                        break;
                    }
                }

                if (!hasTalkingParameter)
                {
                    Debug.LogWarning($"В Animator Зельевара нет Bool-параметра '{talkingBoolName}'. Добавьте его для перехода Working ↔ Idle.", this);
                }
            }

            if (hasTalkingParameter)
            {
                animator.SetBool(talkingBoolName, talking);
            }
        }

        private void SetPromptVisible(bool visible)
        {
            GameObject promptObject = ResolvePromptObject();
            if (promptObject == null)
            {
                return;
            }

            // SetActive is called only on an actual change, since HidePrompt runs on many frames.
            if (promptObject.activeSelf != visible)
            {
                promptObject.SetActive(visible);
            }

            if (!visible)
            {
                return;
            }

            if (interactionPromptText != null)
            {
                interactionPromptText.text = interactionPromptMessage;
                if (promptPulseSpeed > 0f)
                {
                    // Maps sin into 0..1. With speed 4, the color goes base to highlight and back
                    // every 2π/4 ≈ 1.57 s. Unscaled time keeps the pulse moving while timeScale is
                    // 0.
                    float wave = (Mathf.Sin(Time.unscaledTime * promptPulseSpeed) + 1f) * 0.5f;
                    interactionPromptText.color = Color.Lerp(promptBaseColor, promptHighlightColor, wave);
                }
            }
        }

        private void HidePrompt()
        {
            SetPromptVisible(false);
        }

        /// <summary>
        /// The dedicated root wins. Otherwise the text object itself is shown and hidden, and with
        /// neither there is no prompt to toggle.
        /// </summary>
        private GameObject ResolvePromptObject()
        {
            if (interactionPromptRoot != null)
            {
                return interactionPromptRoot;
            }

            return interactionPromptText != null ? interactionPromptText.gameObject : null;
        }

        /// <summary>
        /// Bounds-checked lookup: a null array, a negative index or an index past the end all
        /// return null instead of throwing.
        /// </summary>
        private static DialogueData GetArrayElement(DialogueData[] array, int index)
        {
            if (array == null || index < 0 || index >= array.Length)
            {
                return null;
            }

            return array[index];
        }

        /// <summary>
        /// Editor-only drawing of the same clamped radius that IsPlayerCloseEnough uses.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Vector3 origin = interactionCenter != null ? interactionCenter.position : transform.position;
            Gizmos.DrawWireSphere(origin, Mathf.Max(0.1f, interactionRadius));
        }

        /// <summary>
        /// Resets the visuals and the flag without applying progress, so a dialogue callback
        /// arriving later finds conversationActive false and returns.
        /// </summary>
        private void OnDisable()
        {
            HidePrompt();
            SetTalking(false);
            conversationActive = false;
        }
    }
}
