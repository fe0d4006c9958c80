/*
 * Plays the first-launch intro on a black screen. On Start it checks progress: if the intro is
 * already done, it hides the screen and hands control to the hub guide, either at its final point
 * or by resuming the tutorial. Otherwise IntroRoutine locks the player, types each line character
 * by character under the speaker name, shows the ability message, records the intro as completed,
 * fades out, releases the lock and starts the guide's opening sequence. All timing uses unscaled
 * time, and input can finish a line or cut a pause short. A per-frame flag makes one press count
 * for only one step.
 */
using System.Collections;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
public sealed class FirstGameIntroSequence : MonoBehaviour
{
    [Header("Чёрный экран")]
    [SerializeField] private CanvasGroup blackScreenCanvasGroup;
    [SerializeField] private TMP_Text speakerText;
    [SerializeField] private TMP_Text messageText;

    [Header("Текст")]
    [SerializeField] private string unknownSpeakerName = "НЕИЗВЕСТНЫЙ";

    [TextArea(2, 4)]
    [SerializeField] private string[] introLines =
    {
        "Ты ещё не готов умереть. Я это слышу.",
        "Я залечу твои раны и дам силу скрываться от врагов.",
        "С ней ты станешь тем авантюристом, которым всегда мечтал быть.",
        "Иди. Цену за мой дар я заберу позже."
    };

    [SerializeField] private string abilityReceivedMessage = "Получена способность: Незаметность";

    [Header("Скорость")]
    [SerializeField, Min(1f)] private float charactersPerSecond = 19f;
    [SerializeField, Min(0f)] private float startDelay = 0.35f;
    [SerializeField, Min(0f)] private float pauseAfterLine = 0.85f;
    [SerializeField, Min(0f)] private float abilityMessageDuration = 1.5f;
    /// <summary>
    /// The minimum keeps the fade from dividing by zero.
    /// </summary>
    [SerializeField, Min(0.01f)] private float fadeOutDuration = 0.8f;
    /// <summary>
    /// When false, lines type at full length and every pause runs its whole duration.
    /// </summary>
    [SerializeField] private bool allowInputToAdvance = true;

    [Header("Продолжение")]
    [SerializeField] private PlayerStoryLock playerStoryLock;
    [SerializeField] private TessaHubGuide tessaHubGuide;

    private Coroutine introRoutine;
    private bool lockApplied;
    /// <summary>
    /// Set by the first detected press and cleared one frame later, so repeated checks within the
    /// same frame report that press only once.
    /// </summary>
    private bool inputConsumedThisFrame;
    /// <summary>
    /// Makes the halving happen once, although both Awake and every speed lookup call it.
    /// </summary>
    private bool typingSpeedMigrationChecked;

    private void Reset()
    {
        ResolveReferences();
    }

    private void Awake()
    {
        ResolveReferences();
        ApplyTypingSpeedMigration();
    }

    private void Start()
    {
        ProgressManager progress = ProgressManager.EnsureInstance();
        // A completed intro is never replayed. Only the guide's state is restored.
        if (progress.IntroCompleted)
        {
            HideImmediately();
            if (tessaHubGuide != null)
            {
                if (progress.HubTutorialCompleted)
                {
                    tessaHubGuide.PlaceAtFinalPoint();
                }
                else
                {
                    tessaHubGuide.StartOrResumeTutorial();
                }
            }
            return;
        }

        introRoutine = StartCoroutine(IntroRoutine());
    }

    private IEnumerator IntroRoutine()
    {
        ApplyPlayerLock();
        ShowImmediately();

        if (startDelay > 0f)
        {
            // The start delay cannot be skipped.
            yield return WaitUnscaled(startDelay, false);
        }

        SetSpeakerVisible(true);
        if (speakerText != null)
        {
            speakerText.text = unknownSpeakerName;
        }

        if (introLines != null)
        {
            foreach (string line in introLines)
            {
                // A null line is typed as empty. TypeLine then returns at once because there are
                // no characters, and only the pause runs.
                yield return TypeLine(line ?? string.Empty);
                yield return WaitUnscaled(pauseAfterLine, allowInputToAdvance);
            }
        }

        SetSpeakerVisible(false);
        yield return TypeLine(abilityReceivedMessage ?? string.Empty);
        yield return WaitUnscaled(abilityMessageDuration, allowInputToAdvance);

        // Recorded before the fade, so the intro counts as done even if the component is disabled
        // during the fade.
        ProgressManager.EnsureInstance().MarkIntroCompleted();
        yield return FadeBlackScreen(1f, 0f, fadeOutDuration);
        HideImmediately();

        introRoutine = null;
        ReleasePlayerLock();

        if (tessaHubGuide != null)
        {
            tessaHubGuide.PlayOpeningSequence();
        }
    }

    private IEnumerator TypeLine(string text)
    {
        if (messageText == null)
        {
            yield break;
        }

        // ForceMeshUpdate makes textInfo reflect the new text in this frame, so characterCount is
        // the count TMP reports for the parsed string.
        messageText.text = text;
        messageText.maxVisibleCharacters = 0;
        messageText.ForceMeshUpdate();

        int totalCharacters = messageText.textInfo.characterCount;
        if (totalCharacters <= 0)
        {
            yield break;
        }

        // At 19 characters per second each character takes about 0.0526 s. A 0.1 s frame reveals
        // one character and carries about 0.047 s forward. Long frames can reveal several
        // characters at once.
        float secondsPerCharacter = 1f / Mathf.Max(1f, GetEffectiveCharactersPerSecond());
        float timer = 0f;
        int visible = 0;

        while (visible < totalCharacters)
        {
            // A press shows the whole line, waits one frame and ends typing.
            if (allowInputToAdvance && WasAdvancePressed())
            {
                visible = totalCharacters;
                messageText.maxVisibleCharacters = int.MaxValue;
                yield return null;
                yield break;
            }

            timer += Time.unscaledDeltaTime;
            while (timer >= secondsPerCharacter && visible < totalCharacters)
            {
                timer -= secondsPerCharacter;
                messageText.maxVisibleCharacters = ++visible;
            }

            yield return null;
        }

        // int.MaxValue removes any clipping once typing finishes.
        messageText.maxVisibleCharacters = int.MaxValue;
    }

    private IEnumerator WaitUnscaled(float duration, bool canSkip)
    {
        float elapsed = 0f;
        // Negative durations count as zero. Skipping is possible only when canSkip is set.
        float safeDuration = Mathf.Max(0f, duration);

        while (elapsed < safeDuration)
        {
            if (canSkip && WasAdvancePressed())
            {
                yield break;
            }

            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    private IEnumerator FadeBlackScreen(float from, float to, float duration)
    {
        if (blackScreenCanvasGroup == null)
        {
            yield break;
        }

        // For example, a fade from 1 to 0 over 0.8 s gives an alpha of 0.5 after 0.4 s of unscaled
        // time.
        float safeDuration = Mathf.Max(0.01f, duration);
        float elapsed = 0f;
        blackScreenCanvasGroup.alpha = from;

        while (elapsed < safeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            blackScreenCanvasGroup.alpha = Mathf.Lerp(from, to, elapsed / safeDuration);
            yield return null;
        }

        blackScreenCanvasGroup.alpha = to;
    }

    private void ApplyTypingSpeedMigration()
    {
        if (typingSpeedMigrationChecked)
        {
            return;
        }

        typingSpeedMigrationChecked = true;

        // Значение около 38 — прежняя удвоенная скорость печати; она приводится к новому формату.
        if (charactersPerSecond >= 37f && charactersPerSecond <= 39f)
        {
            // For example, 38 becomes 19, while 36 or 40 are left as they are.
            charactersPerSecond *= 0.5f;
        }
    }

    private float GetEffectiveCharactersPerSecond()
    {
        ApplyTypingSpeedMigration();
        return Mathf.Max(1f, charactersPerSecond);
    }

    private bool WasAdvancePressed()
    {
        if (inputConsumedThisFrame)
        {
            return false;
        }

        // Any of E, Space, Enter, the left mouse button or the gamepad south button counts. Each
        // device is checked for presence first.
        bool pressed =
            (Keyboard.current != null && (
                Keyboard.current.eKey.wasPressedThisFrame ||
                Keyboard.current.spaceKey.wasPressedThisFrame ||
                Keyboard.current.enterKey.wasPressedThisFrame)) ||
            (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) ||
            (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame);

        if (pressed)
        {
            inputConsumedThisFrame = true;
            // The helper clears the flag after one frame.
            StartCoroutine(ReleaseInputConsumeAtEndOfFrame());
        }

        return pressed;
    }

    private IEnumerator ReleaseInputConsumeAtEndOfFrame()
    {
        yield return null;
        inputConsumedThisFrame = false;
    }

    private void ShowImmediately()
    {
        if (blackScreenCanvasGroup == null)
        {
            return;
        }

        blackScreenCanvasGroup.gameObject.SetActive(true);
        blackScreenCanvasGroup.alpha = 1f;
        // Interactable and raycast-blocking while shown, so UI underneath gets no clicks.
        blackScreenCanvasGroup.interactable = true;
        blackScreenCanvasGroup.blocksRaycasts = true;

        if (messageText != null)
        {
            messageText.text = string.Empty;
            messageText.maxVisibleCharacters = 0;
        }
    }

    private void HideImmediately()
    {
        if (blackScreenCanvasGroup == null)
        {
            return;
        }

        blackScreenCanvasGroup.alpha = 0f;
        blackScreenCanvasGroup.interactable = false;
        blackScreenCanvasGroup.blocksRaycasts = false;
        blackScreenCanvasGroup.gameObject.SetActive(false);
    }

    private void SetSpeakerVisible(bool visible)
    {
        if (speakerText == null)
        {
            return;
        }

        speakerText.gameObject.SetActive(visible);
        if (!visible)
        {
            speakerText.text = string.Empty;
        }
    }

    private void ApplyPlayerLock()
    {
        // References are looked up again here, so a lock that appears in the scene after Awake is
        // still used.
        ResolveReferences();
        if (playerStoryLock == null || lockApplied)
        {
            return;
        }

        playerStoryLock.PushLock();
        lockApplied = true;
    }

    private void ReleasePlayerLock()
    {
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

    private void ResolveReferences()
    {
        if (playerStoryLock == null)
        {
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        }

        if (tessaHubGuide == null)
        {
            tessaHubGuide = FindFirstObjectByType<TessaHubGuide>();
        }
    }

    /// <summary>
    /// Stopping mid-intro releases the lock but leaves the intro unrecorded unless the fade had
    /// begun, so the next Start plays it again.
    /// </summary>
    private void OnDisable()
    {
        if (introRoutine != null)
        {
            StopCoroutine(introRoutine);
            introRoutine = null;
        }

        ReleasePlayerLock();
    }
}
