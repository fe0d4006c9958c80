using UnityEngine;

/// <summary>
/// Required on NPCs that must never push the player (TessaHubGuide); it holds no logic here.
/// </summary>
public sealed class NpcPushProtection : MonoBehaviour
{
}
