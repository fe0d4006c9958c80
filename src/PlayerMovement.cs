using UnityEngine;

/// <summary>
/// Marks the player's object; other scripts recognise the player by this component.
/// </summary>
public sealed class PlayerMovement : MonoBehaviour
{
}
