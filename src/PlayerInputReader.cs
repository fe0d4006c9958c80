using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Reads the player's interact key (E). A press is handed out once: the first
/// TryConsumeInteract in its frame gets true, everyone asking after that in the same frame gets
/// false. The frame is taken from Time.frameCount, so the order of Update calls does not matter.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerInputReader : MonoBehaviour
{
    private int consumedFrame = -1;

    public bool InteractPressed =>
        consumedFrame != Time.frameCount &&
        Keyboard.current != null &&
        Keyboard.current.eKey.wasPressedThisFrame;

    public bool TryConsumeInteract()
    {
        if (!InteractPressed)
            return false;

        consumedFrame = Time.frameCount;
        return true;
    }
}
