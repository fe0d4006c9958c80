using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Escape pauses the game (menu shown, Time.timeScale 0) and resumes it (menu hidden, timeScale 1).
/// Update still runs at timeScale 0, so Escape works while paused. The menu root must not be this
/// object, or hiding it would stop Update.
/// </summary>
[DisallowMultipleComponent]
public sealed class PauseMenuController : MonoBehaviour
{
    [Header("Меню паузы")]
    [SerializeField] private GameObject menuRoot;

    private bool pausedHere;

    public static bool IsPaused { get; private set; }

    private void Awake()
    {
        if (menuRoot != null)
        {
            menuRoot.SetActive(false);
        }
    }

    private void Update()
    {
        if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            return;
        }

        if (pausedHere)
        {
            Resume();
        }
        else
        {
            Pause();
        }
    }

    private void Pause()
    {
        SetPaused(true);

        if (menuRoot != null)
        {
            menuRoot.SetActive(true);
        }
    }

    /// <summary>
    /// Public for the menu's «Продолжить» button.
    /// </summary>
    public void Resume()
    {
        SetPaused(false);

        if (menuRoot != null)
        {
            menuRoot.SetActive(false);
        }
    }

    /// <summary>
    /// A menu disabled or destroyed while paused, for example by a scene change, must not leave
    /// the game frozen. The menu root is not touched here, since Unity refuses to change a child's
    /// active state while its parent is being deactivated.
    /// </summary>
    private void OnDisable()
    {
        if (pausedHere)
        {
            SetPaused(false);
        }
    }

    private void SetPaused(bool paused)
    {
        pausedHere = paused;
        IsPaused = paused;
        Time.timeScale = paused ? 0f : 1f;
    }
}
