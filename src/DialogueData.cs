using UnityEngine;

/// <summary>
/// One dialogue: the speaker's name and the lines DialogueRunner shows one by one. lockPlayer
/// makes the runner hold a PlayerStoryLock push while it plays; advanceOnInteract moves on by an
/// interact press instead of by time.
/// </summary>
public sealed class DialogueData : ScriptableObject
{
    [Header("Диалог")]
    [SerializeField] private string dialogueId;
    [SerializeField] private string speakerName;
    [SerializeField] private bool lockPlayer = true;
    [SerializeField] private bool advanceOnInteract = true;

    [TextArea(2, 4)]
    [SerializeField] private string[] lines;

    public string DialogueId => dialogueId;
    public string SpeakerName => speakerName;
    public bool LockPlayer => lockPlayer;
    public bool AdvanceOnInteract => advanceOnInteract;
    public string[] Lines => lines;

    public static DialogueData CreateRuntime(
        string dialogueId,
        string speakerName,
        bool lockPlayer,
        bool advanceOnInteract,
        params string[] lines)
    {
        DialogueData data = CreateInstance<DialogueData>();
        data.dialogueId = dialogueId;
        data.speakerName = speakerName;
        data.lockPlayer = lockPlayer;
        data.advanceOnInteract = advanceOnInteract;
        data.lines = lines;
        return data;
    }
}
