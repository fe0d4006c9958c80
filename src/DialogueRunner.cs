using System;
using UnityEngine;

/// <summary>
/// Plays one DialogueData at a time on a DialogueUI, line by line. With advanceOnInteract an
/// interact press shows the next line, except in the frame the dialogue started, so the press
/// that started it does not skip the first line; otherwise each line stays secondsPerLine of
/// unscaled time. Moving past the last line hides the UI, releases the story lock held for
/// lockPlayer and calls onCompleted once. StopDialogue and an interrupting start end it the same
/// way without the callback. References that were not configured are found in the scene.
/// </summary>
[DisallowMultipleComponent]
public sealed class DialogueRunner : MonoBehaviour
{
    [Header("Ссылки")]
    [SerializeField] private PlayerInputReader playerInputReader;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    [SerializeField] private DialogueUI dialogueUI;

    [Header("Автопрокрутка")]
    [SerializeField, Min(0.1f), Tooltip("Сколько секунд (без учёта timeScale) держится строка диалога, который не листается по E.")]
    private float secondsPerLine = 3f;

    private DialogueData currentDialogue;
    private Action completedCallback;
    // The UI and lock taken at start are kept, so a Configure during the dialogue cannot leave a
    // push unreleased or the panel open.
    private DialogueUI activeUI;
    private PlayerStoryLock heldLock;
    private bool running;
    private int lineIndex;
    private int startFrame;
    private float nextLineTime;

    public bool IsRunning => running;
    public DialogueData CurrentDialogue => currentDialogue;

    public void Configure(PlayerInputReader inputReader, PlayerStoryLock storyLock, DialogueUI ui)
    {
        playerInputReader = inputReader;
        playerStoryLock = storyLock;
        dialogueUI = ui;
    }

    public bool TryStartDialogue(DialogueData dialogue, Action onCompleted)
    {
        return TryStartDialogue(dialogue, this, onCompleted, false);
    }

    public bool TryStartDialogue(DialogueData dialogue, UnityEngine.Object owner, Action onCompleted, bool interruptCurrent)
    {
        if (dialogue == null || dialogue.Lines == null || dialogue.Lines.Length == 0)
        {
            Debug.LogWarning("DialogueRunner: диалог не назначен или в нём нет строк.", owner);
            return false;
        }

        if (running)
        {
            if (!interruptCurrent)
                return false;

            EndDialogue();
        }

        ResolveReferences();

        if (dialogueUI == null)
        {
            Debug.LogError($"DialogueRunner: в сцене не найден DialogueUI для диалога '{dialogue.DialogueId}'.", owner);
            return false;
        }

        running = true;
        currentDialogue = dialogue;
        completedCallback = onCompleted;
        activeUI = dialogueUI;
        startFrame = Time.frameCount;

        if (dialogue.LockPlayer && playerStoryLock != null)
        {
            heldLock = playerStoryLock;
            heldLock.PushLock();
        }

        ShowLine(0);
        return true;
    }

    public void StopDialogue()
    {
        if (running)
            EndDialogue();
    }

    private void Update()
    {
        if (!running)
            return;

        if (currentDialogue.AdvanceOnInteract)
        {
            if (Time.frameCount == startFrame || playerInputReader == null || !playerInputReader.TryConsumeInteract())
                return;
        }
        else if (Time.unscaledTime < nextLineTime)
        {
            return;
        }

        ShowLine(lineIndex + 1);
    }

    private void ShowLine(int index)
    {
        if (index >= currentDialogue.Lines.Length)
        {
            CompleteDialogue();
            return;
        }

        lineIndex = index;
        nextLineTime = Time.unscaledTime + secondsPerLine;
        activeUI.Show(currentDialogue.SpeakerName, currentDialogue.Lines[index]);
    }

    private void CompleteDialogue()
    {
        // The runner is idle before the callback runs, so the callback may start the next dialogue.
        Action callback = completedCallback;
        EndDialogue();
        callback?.Invoke();
    }

    private void EndDialogue()
    {
        running = false;
        currentDialogue = null;
        completedCallback = null;
        activeUI.Hide();
        activeUI = null;

        if (heldLock != null)
            heldLock.PopLock();

        heldLock = null;
    }

    private void ResolveReferences()
    {
        if (playerInputReader == null)
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();

        if (playerStoryLock == null)
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();

        if (dialogueUI == null)
            dialogueUI = FindFirstObjectByType<DialogueUI>(FindObjectsInactive.Include);
    }
}
