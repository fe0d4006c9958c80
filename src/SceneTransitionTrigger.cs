using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads targetSceneName when the player (a PlayerInputReader up the collider's hierarchy) enters,
/// or, with waitForInteract, when the player presses interact while inside.
/// HasActiveInteractiveTransition is true while the player stands in an interactive one, so other
/// interactions leave E to it.
/// </summary>
[RequireComponent(typeof(Collider))]
[DisallowMultipleComponent]
public sealed class SceneTransitionTrigger : MonoBehaviour
{
    [Header("Переход")]
    [SerializeField] private string targetSceneName;
    [SerializeField, Tooltip("Ждать нажатия E внутри триггера вместо перехода сразу при входе.")] private bool waitForInteract = true;

    private static readonly List<SceneTransitionTrigger> occupiedInteractiveTriggers = new List<SceneTransitionTrigger>();

    private PlayerInputReader playerInside;

    public static bool HasActiveInteractiveTransition
    {
        get
        {
            // Triggers destroyed with their scene send no exit, so they are dropped here.
            occupiedInteractiveTriggers.RemoveAll(trigger => trigger == null);
            return occupiedInteractiveTriggers.Count > 0;
        }
    }

    private void Update()
    {
        if (playerInside != null && playerInside.TryConsumeInteract())
            SceneManager.LoadScene(targetSceneName);
    }

    private void OnTriggerEnter(Collider other)
    {
        PlayerInputReader player = other.GetComponentInParent<PlayerInputReader>();
        if (player == null)
            return;

        if (!waitForInteract)
        {
            SceneManager.LoadScene(targetSceneName);
            return;
        }

        playerInside = player;
        if (!occupiedInteractiveTriggers.Contains(this))
            occupiedInteractiveTriggers.Add(this);
    }

    private void OnTriggerExit(Collider other)
    {
        PlayerInputReader player = other.GetComponentInParent<PlayerInputReader>();
        if (player == null || player != playerInside)
            return;

        playerInside = null;
        occupiedInteractiveTriggers.Remove(this);
    }

    private void OnDisable()
    {
        playerInside = null;
        occupiedInteractiveTriggers.Remove(this);
    }
}
