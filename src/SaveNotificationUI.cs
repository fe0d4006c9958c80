using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Сообщение «Игра сохранена». SavePoint finds it even while its object is inactive, so
/// ShowSaved activates its own object first: the hide timer is a coroutine and needs an active
/// object. The timer runs in unscaled time, so the message also hides during a pause.
/// </summary>
[DisallowMultipleComponent]
public sealed class SaveNotificationUI : MonoBehaviour
{
    [Header("Сообщение")]
    [Tooltip("Показывается и скрывается целиком. Если не задан, используется объект текста, а без текста — этот объект.")]
    [SerializeField] private GameObject messageRoot;
    [SerializeField] private TMP_Text messageText;
    [SerializeField] private string message = "Игра сохранена";
    [SerializeField, Min(0f)] private float displaySeconds = 2f;

    private Coroutine hideRoutine;

    private void Awake()
    {
        // The message stays hidden until the first save.
        SetMessageVisible(false);
    }

    public void ShowSaved()
    {
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        if (messageText != null)
        {
            messageText.text = message;
        }

        SetMessageVisible(true);

        // A second save while the message is shown restarts the timer.
        if (hideRoutine != null)
        {
            StopCoroutine(hideRoutine);
        }

        hideRoutine = StartCoroutine(HideAfterDelay());
    }

    private IEnumerator HideAfterDelay()
    {
        yield return new WaitForSecondsRealtime(displaySeconds);
        hideRoutine = null;
        SetMessageVisible(false);
    }

    private void SetMessageVisible(bool visible)
    {
        GameObject messageObject = messageRoot != null
            ? messageRoot
            : messageText != null
                ? messageText.gameObject
                : gameObject;

        messageObject.SetActive(visible);
    }
}
