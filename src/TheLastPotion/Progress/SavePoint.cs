/*
 * Lets the player save progress by standing inside this object's trigger and pressing interact.
 * Trigger enter and exit events from colliders under a PlayerMovement toggle playerInside. While
 * it is set, Update shows a pulsing prompt and polls the input reader each frame, unless the story
 * lock blocks interaction. SaveGame asks ProgressManager to record the active scene and a spawn
 * point id. On success it shows the notification, raises onGameSaved and plays a UI sound. Missing
 * references are looked up in the scene when needed, so inspector fields may be left empty.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Точка сохранения: игрок входит в триггер и нажимает [E].
    /// </summary>
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public sealed class SavePoint : MonoBehaviour
    {
        [Header("Точка возрождения при Continue")]
        [SerializeField] private SceneSpawnPoint respawnPoint;
        /// <summary>
        /// Used only when respawnPoint is missing or its id is null, empty or whitespace.
        /// </summary>
        [SerializeField] private string fallbackSpawnPointId;

        [Header("Взаимодействие по E")]
        [SerializeField] private PlayerInputReader playerInputReader;
        [SerializeField] private PlayerStoryLock playerStoryLock;
        [SerializeField] private GameObject interactionPromptRoot;
        [SerializeField] private TMP_Text interactionPromptText;

        [SerializeField]
        private string interactionPromptMessage = "Нажмите [E], чтобы сохранить игру";

        [SerializeField] private Color promptBaseColor = Color.white;
        [SerializeField] private Color promptHighlightColor = new Color(1f, 0.86f, 0.25f);
        [SerializeField, Min(0f)] private float promptPulseSpeed = 4f;
        /// <summary>
        /// Minimum unscaled seconds between saves; unscaledTime ignores Time.timeScale, so the
        /// cooldown also runs out while the game is paused.
        /// </summary>
        [SerializeField, Min(0f)] private float interactionCooldown = 0.5f;

        [Header("Уведомление")]
        [SerializeField] private SaveNotificationUI saveNotification;
        [SerializeField] private UnityEvent onGameSaved;

        private bool playerInside;
        /// <summary>
        /// Unscaled time before which an interact press does not save; SaveGame sets it.
        /// </summary>
        private float nextAllowedSaveTime;

        private void Reset()
        {
            // Editor defaults: force the trigger flag and fill references from this object or the
            // first matching object in the scene.
            Collider triggerCollider = GetComponent<Collider>();
            if (triggerCollider != null)
            {
                triggerCollider.isTrigger = true;
            }

            respawnPoint = GetComponent<SceneSpawnPoint>();
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
            saveNotification = FindFirstObjectByType<SaveNotificationUI>(FindObjectsInactive.Include);
        }

        private void Awake()
        {
            // Repeated at runtime so the collider raises trigger events even if Reset never ran or
            // the flag was cleared.
            Collider triggerCollider = GetComponent<Collider>();
            if (triggerCollider != null)
            {
                triggerCollider.isTrigger = true;
            }

            HidePrompt();
        }

        private void Update()
        {
            if (!playerInside)
            {
                return;
            }

            ResolveInputReader();

            // While story interaction is locked, the prompt stays hidden and input is not read at
            // all.
            if (playerStoryLock != null && playerStoryLock.IsInteractionLocked)
            {
                HidePrompt();
                return;
            }

            ShowPrompt();
            UpdatePromptHighlight();

            // The press is consumed before the cooldown check, so a press during the cooldown is
            // used up without saving.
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
            // Set before saving, so a failed save also starts the cooldown; this method does not
            // check the cooldown itself, so a context-menu call saves at once.
            nextAllowedSaveTime = Time.unscaledTime + interactionCooldown;

            ProgressManager progress = ProgressManager.EnsureInstance();
            string sceneName = SceneManager.GetActiveScene().name;
            string spawnPointId = ResolveSpawnPointId();
            // On failure nothing else runs: no notification, event or sound.
            if (!progress.SaveAtPoint(sceneName, spawnPointId))
            {
                Debug.LogError("Не удалось сохранить игру в точке сохранения.", this);
                return;
            }

            if (saveNotification == null)
            {
                saveNotification = FindFirstObjectByType<SaveNotificationUI>(FindObjectsInactive.Include);
            }

            saveNotification?.ShowSaved();
            onGameSaved?.Invoke();
            // With no audio manager or data, a null clip list is passed.
            GameAudioData audio = GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;
            GameAudioManager.PlayUiRandom(audio != null ? audio.gameSaved : null, 1f);
        }

        private string ResolveSpawnPointId()
        {
            if (respawnPoint == null)
            {
                respawnPoint = GetComponent<SceneSpawnPoint>();
            }

            // For example, a SpawnPointId of "  " falls through to fallbackSpawnPointId, and a
            // null fallback yields an empty string.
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
            // Replaces any inspector reference with the reader in the entering player's hierarchy;
            // if that is null, ResolveInputReader finds one in the scene on the next Update.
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

            // Maps the sine from [-1, 1] to [0, 1]: with speed 4 at unscaledTime π/8, sin(π/2) = 1
            // gives pulse 1 and the full highlight color; speed 0 keeps the base color.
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

            // Falls back to the text's own object, so the prompt works with only the text
            // assigned.
            return interactionPromptText != null ? interactionPromptText.gameObject : null;
        }

        private static bool IsPlayer(Collider other)
        {
            // A collider counts as the player if it or any parent carries PlayerMovement.
            return other != null && other.GetComponentInParent<PlayerMovement>() != null;
        }

        private void OnDisable()
        {
            // Cleared so a re-enabled save point waits for a new trigger enter before showing the
            // prompt.
            playerInside = false;
            HidePrompt();
        }
    }
}
