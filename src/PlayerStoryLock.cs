using UnityEngine;

/// <summary>
/// Counts the story scripts that currently hold the player; interaction is locked while any push
/// is held. PopLock never takes the count below zero.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerStoryLock : MonoBehaviour
{
    private int lockCount;

    public bool IsInteractionLocked => lockCount > 0;

    public void PushLock()
    {
        lockCount++;
    }

    public void PopLock()
    {
        lockCount = Mathf.Max(0, lockCount - 1);
    }

    public void ClearLocks()
    {
        lockCount = 0;
    }
}
