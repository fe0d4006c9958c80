using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Описание задания.
    /// </summary>
    [Serializable]
    public sealed class QuestDefinition
    {
        [Tooltip("Постоянный ID задания. Не меняйте его после создания сохранений.")]
        public string id;

        [Tooltip("Название задания для UI.")]
        public string title;

        [Tooltip("ID героя или точки, которой предназначено зелье.")]
        public string targetId;

        [Min(0), Tooltip("Награда при возвращении к Зельевару.")]
        public int rewardGold = 50;
    }

    /// <summary>
    /// Постоянные улучшения.
    /// </summary>
    [Serializable]
    public sealed class UpgradeProgressData
    {
        [Tooltip("0 = 4 сек., 1 = 6 сек., 2 = 8 сек.")]
        public int stealthDurationLevel;

        [Tooltip("Восстановление способности ускорено на 30%.")]
        public bool stealthRecoveryUpgraded;
        public bool crossbowDamageUpgraded;
        public bool crossbowReloadUpgraded;

        [Tooltip("0 = 24 стрелы, 1 = 36 стрел, 2 = 48 стрел.")]
        public int quiverLevel;
    }

    [Serializable]
    public sealed class PlayerProgressData
    {
        [Tooltip("Оставшееся время до начала восстановления способности.")]
        public float abilityRecoveryDelayRemaining;

        [Tooltip("UTC-время, когда была записана задержка способности.")]
        public long abilityDelayRecordedUtcTicks;
        public int healingPotions;
        public int currentHealth = 100;
        public int maxHealth = 100;
        public float currentAbility = 4f;
        public float maxAbility = 4f;
        public int arrows = 24;
    }

    [Serializable]
    public sealed class ProgressSaveData
    {
        public int gold;
        public int currentQuestIndex;
        public QuestPhase questPhase;
        public bool introCompleted;
        public bool tessaOpeningCompleted;
        public bool hubTutorialCompleted;
        public bool blacksmithIntroduced;
        public int saveVersion = 6;
        /// <summary>
        /// Created here so a newly constructed save never has null player or upgrade sections.
        /// </summary>
        public PlayerProgressData player = new PlayerProgressData();
        public UpgradeProgressData upgrades = new UpgradeProgressData();
        /// <summary>
        /// Strings default to empty rather than null.
        /// </summary>
        public string carriedQuestPotionId = string.Empty;
        public List<string> completedQuestIds = new List<string>();
        public string lastSceneName = string.Empty;
        public string lastSpawnPointId = string.Empty;
    }

    /// <summary>
    /// Иммутабельный снимок прогресса игрока.
    /// </summary>
    public readonly struct PlayerProgressSnapshot
    {
        public readonly int CurrentHealth;
        public readonly int MaxHealth;
        public readonly float CurrentAbility;
        public readonly float MaxAbility;
        public readonly float AbilityRecoveryDelayRemaining;
        public readonly int Arrows;
        public readonly int HealingPotions;
        public readonly int Gold;

        /// <summary>
        /// Values are copied in, so holders cannot change progress through a snapshot.
        /// </summary>
        public PlayerProgressSnapshot(int currentHealth, int maxHealth, float currentAbility, float maxAbility, float abilityRecoveryDelayRemaining, int arrows, int healingPotions, int gold)
        {
            CurrentHealth = currentHealth;
            MaxHealth = maxHealth;
            CurrentAbility = currentAbility;
            MaxAbility = maxAbility;
            AbilityRecoveryDelayRemaining = abilityRecoveryDelayRemaining;
            Arrows = arrows;
            HealingPotions = healingPotions;
            Gold = gold;
        }
    }

    public readonly struct AlchemistConversationPlan
    {
        public readonly AlchemistConversationType Type;
        public readonly int CurrentQuestIndex;
        public readonly int NextQuestIndex;
        public readonly int RewardGold;

        /// <summary>
        /// -1 means there is no next quest.
        /// </summary>
        public AlchemistConversationPlan(AlchemistConversationType type, int currentQuestIndex, int nextQuestIndex = -1, int rewardGold = 0)
        {
            Type = type;
            CurrentQuestIndex = currentQuestIndex;
            NextQuestIndex = nextQuestIndex;
            RewardGold = rewardGold;
        }
    }

    /// <summary>
    /// Результат взаимодействия с зельеваром.
    /// </summary>
    public readonly struct AlchemistInteractionResult
    {
        public readonly AlchemistInteractionType Type;
        public readonly int IssuedQuestIndex;
        public readonly int TurnedInQuestIndex;
        public readonly int RewardGold;

        /// <summary>
        /// -1 marks that no quest was issued or turned in for this result.
        /// </summary>
        public AlchemistInteractionResult(AlchemistInteractionType type, int issuedQuestIndex = -1, int turnedInQuestIndex = -1, int rewardGold = 0)
        {
            Type = type;
            IssuedQuestIndex = issuedQuestIndex;
            TurnedInQuestIndex = turnedInQuestIndex;
            RewardGold = rewardGold;
        }
    }

    /// <summary>
    /// Ставится на каждую цель задания и передаёт зелье в ProgressManager.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class QuestDeliveryPoint : MonoBehaviour
    {
        [Tooltip("0 — сэр Эдрик, 1 — Элиара, 2 — Роуэн, 3 — последнее зелье.")]
        [SerializeField, Min(0)] private int questIndex;

        [Header("Результат взаимодействия")]
        [SerializeField] private UnityEngine.Events.UnityEvent onPotionDelivered;
        [SerializeField] private UnityEngine.Events.UnityEvent onWrongQuestTarget;
        [SerializeField] private UnityEngine.Events.UnityEvent onNoActiveDelivery;
        [SerializeField] private UnityEngine.Events.UnityEvent onQuestAlreadyCompleted;

        public int QuestIndex => questIndex;

        public bool CanDeliverHere() => ProgressManager.EnsureInstance().CanDeliverQuestPotion(questIndex);

        public void TryDeliver()
        {
            QuestDeliveryResult result = ProgressManager.EnsureInstance().TryDeliverQuestPotion(questIndex);
            // No default branch: any other result raises no event.
            switch (result)
            {
                case QuestDeliveryResult.Success:
                    onPotionDelivered?.Invoke();
                    break;
                case QuestDeliveryResult.WrongQuestTarget:
                    onWrongQuestTarget?.Invoke();
                    break;
                case QuestDeliveryResult.NoActiveDelivery:
                    onNoActiveDelivery?.Invoke();
                    break;
                case QuestDeliveryResult.QuestAlreadyCompleted:
                    onQuestAlreadyCompleted?.Invoke();
                    break;
            }
        }
    }

    /// <summary>
    /// Точка сохранения: игрок входит в триггер и нажимает [E].
    /// </summary>
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public sealed class SavePoint : MonoBehaviour
    {
        [Header("Точка возрождения при Continue")]
        [SerializeField] private SceneSpawnPoint respawnPoint;
        [SerializeField] private string fallbackSpawnPointId;

        [Header("Взаимодействие по E")]
        [SerializeField] private PlayerInputReader playerInputReader;
        [SerializeField] private PlayerStoryLock playerStoryLock;
        [SerializeField] private GameObject interactionPromptRoot;
        [SerializeField] private TMPro.TMP_Text interactionPromptText;

        [SerializeField]
        private string interactionPromptMessage = "Нажмите [E], чтобы сохранить игру";

        [SerializeField] private Color promptBaseColor = Color.white;
        [SerializeField] private Color promptHighlightColor = new Color(1f, 0.86f, 0.25f);
        [SerializeField, Min(0f)] private float promptPulseSpeed = 4f;
        [SerializeField, Min(0f)] private float interactionCooldown = 0.5f;

        [Header("Уведомление")]
        [SerializeField] private SaveNotificationUI saveNotification;
        [SerializeField] private UnityEngine.Events.UnityEvent onGameSaved;

        private bool playerInside;
        private float nextAllowedSaveTime;

        /// <summary>
        /// Runs when the component is added in the editor. It wires references and sets the
        /// collider as a trigger so that OnTriggerEnter and OnTriggerExit fire.
        /// </summary>
        private void Reset()
        {
            Collider triggerCollider = GetComponent<Collider>();
            if (triggerCollider != null)
            {
                triggerCollider.isTrigger = true;
            }

            respawnPoint = GetComponent<SceneSpawnPoint>();
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
            // Includes inactive objects because the notification UI can stay disabled until it is
            // shown.
            saveNotification = FindFirstObjectByType<SaveNotificationUI>(FindObjectsInactive.Include);
        }

        private void Awake()
        {
            // The trigger flag is set again at runtime in case the collider was changed after
            // Reset. Without it, the player is never detected.
            Collider triggerCollider = GetComponent<Collider>();
            if (triggerCollider != null)
            {
                triggerCollider.isTrigger = true;
            }

            // The prompt stays hidden until the player enters the trigger.
            HidePrompt();
        }

        private void Update()
        {
            if (!playerInside)
            {
                return;
            }

            // Runs every frame while the player is inside, so references that were destroyed get
            // found again.
            ResolveInputReader();

            // While the story lock is active, the prompt is hidden and saving cannot happen.
            if (playerStoryLock != null && playerStoryLock.IsInteractionLocked)
            {
                HidePrompt();
                return;
            }

            ShowPrompt();
            UpdatePromptHighlight();

            // Interact is consumed before the cooldown check. A press during the cooldown is
            // therefore discarded, not queued until the cooldown ends.
            if (playerInputReader != null
                && playerInputReader.TryConsumeInteract()
                && Time.unscaledTime >= nextAllowedSaveTime)
            {
                SaveGame();
            }
        }

        [ContextMenu("Save Point/Сохранить сейчас")]
        public void SaveGame()
        {
            // The cooldown starts before the save attempt, so a failed save also blocks retries
            // for interactionCooldown seconds. Unscaled time keeps it running while timeScale is
            // 0.
            nextAllowedSaveTime = Time.unscaledTime + interactionCooldown;

            ProgressManager progress = ProgressManager.EnsureInstance();
            string sceneName = SceneManager.GetActiveScene().name;
            string spawnPointId = ResolveSpawnPointId();
            // On failure, no notification, event or sound is played.
            if (!progress.SaveAtPoint(sceneName, spawnPointId))
            {
                Debug.LogError("Не удалось сохранить игру в точке сохранения.", this);
                return;
            }

            if (saveNotification == null)
            {
                // Looked up lazily, including inactive objects. A missing notification only skips
                // the message.
                saveNotification = FindFirstObjectByType<SaveNotificationUI>(FindObjectsInactive.Include);
            }

            saveNotification?.ShowSaved();
            onGameSaved?.Invoke();
            // With no audio manager or data, a null clip is passed.
            GameAudioData audio = GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;
            GameAudioManager.PlayUiRandom(audio != null ? audio.gameSaved : null, 1f);
        }

        private string ResolveSpawnPointId()
        {
            if (respawnPoint == null)
            {
                respawnPoint = GetComponent<SceneSpawnPoint>();
            }

            // The spawn point's own id wins when it is not blank. Otherwise fallbackSpawnPointId
            // is used, or an empty string, so the result is never null.
            return respawnPoint != null && !string.IsNullOrWhiteSpace(respawnPoint.SpawnPointId)
                ? respawnPoint.SpawnPointId
                : fallbackSpawnPointId ?? string.Empty;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!IsPlayer(other))
            {
                return;
            }

            playerInside = true;
            // The reader on the entering player replaces the inspector reference. If none is
            // found, Update looks one up again.
            playerInputReader = other.GetComponentInParent<PlayerInputReader>();
            ShowPrompt();
        }

        private void OnTriggerExit(Collider other)
        {
            if (!IsPlayer(other))
            {
                return;
            }

            playerInside = false;
            HidePrompt();
        }

        private void ResolveInputReader()
        {
            if (playerInputReader == null)
            {
                playerInputReader = FindFirstObjectByType<PlayerInputReader>();
            }

            if (playerStoryLock == null)
            {
                playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
            }
        }

        private void ShowPrompt()
        {
            GameObject promptObject = ResolvePromptObject();
            if (promptObject != null)
            {
                promptObject.SetActive(true);
            }

            if (interactionPromptText != null)
            {
                interactionPromptText.text = interactionPromptMessage;
            }
        }

        private void HidePrompt()
        {
            GameObject promptObject = ResolvePromptObject();
            if (promptObject != null)
            {
                promptObject.SetActive(false);
            }
        }

        private void UpdatePromptHighlight()
        {
            if (interactionPromptText == null || !interactionPromptText.gameObject.activeInHierarchy)
            {
                return;
            }

            // Sin is mapped from -1..1 to 0..1. At speed 4, one colour cycle takes 2π/4 ≈ 1.57 s.
            // Speed 0 keeps the base colour.
            float pulse = promptPulseSpeed > 0f
                ? (Mathf.Sin(Time.unscaledTime * promptPulseSpeed) + 1f) * 0.5f
                : 0f;
            interactionPromptText.color = Color.Lerp(promptBaseColor, promptHighlightColor, pulse);
        }

        private GameObject ResolvePromptObject()
        {
            if (interactionPromptRoot != null)
            {
                return interactionPromptRoot;
            }

            // Without a prompt root, the text's own GameObject is shown and hidden.
            return interactionPromptText != null ? interactionPromptText.gameObject : null;
        }

        private static bool IsPlayer(Collider other)
        {
            // The player is recognised by a PlayerMovement anywhere up the hierarchy, so child
            // colliders also count.
            return other != null && other.GetComponentInParent<PlayerMovement>() != null;
        }

        /// <summary>
        /// Disabling sends no trigger exit, so the inside state is cleared here. A re-enabled point
        /// then waits for a fresh enter.
        /// </summary>
        private void OnDisable()
        {
            playerInside = false;
            HidePrompt();
        }
    }
}
