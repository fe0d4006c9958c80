/*
 * Drives the shop window opened from an UpgradeStationInteractor. Open records the station, shows
 * the window and notifies it. Close hides the window, forgets the station, then notifies it, and
 * does nothing when already closed. A static count of open windows, kept by SetOpen and OnDestroy,
 * backs IsAnyOpen for all windows at once.
 */
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;

/// <summary>
/// Окно улучшений верстака и кузнеца. Each button calls one public Buy method, which makes one
/// ProgressManager purchase at the serialized price; after a success the player's components take
/// the new progress through PlayerProgressBridge.RestoreFromProgress.
/// </summary>
[DisallowMultipleComponent]
public sealed class UpgradeWindowController : MonoBehaviour
{
    /// <summary>
    /// Shared by every window and changed only when a window's isOpen flips, so it equals the
    /// number of windows open now.
    /// </summary>
    private static int openWindowCount;

    [Header("Окно")]
    [Tooltip("Корень окна. Если не задан, показывается и скрывается этот объект.")]
    [SerializeField] private GameObject windowRoot;
    [Tooltip("Золото игрока и результат последней покупки.")]
    [SerializeField] private TMP_Text statusText;

    [Header("Цены улучшений")]
    [SerializeField, Min(0)] private int stealthDurationPrice = 60;
    [SerializeField, Min(0)] private int stealthRecoveryPrice = 80;
    [SerializeField, Min(0)] private int crossbowDamagePrice = 100;
    [SerializeField, Min(0)] private int crossbowReloadPrice = 80;
    [SerializeField, Min(0)] private int quiverPrice = 60;

    [Header("Припасы")]
    [SerializeField, Min(1)] private int arrowUnitPrice = 2;
    [Tooltip("ProgressManager продаёт за одну покупку от 1 до 10 стрел.")]
    [SerializeField, Range(1, 10)] private int arrowsPerPurchase = 10;
    [SerializeField, Min(0)] private int healingPotionPrice = 25;

    private UpgradeStationInteractor currentStation;
    /// <summary>
    /// Guards the static count: it rises and falls once per real open or close, never twice.
    /// </summary>
    private bool isOpen;

    public static bool IsAnyOpen => openWindowCount > 0;

    /// <summary>
    /// The window starts hidden. Open marks it open before showing it, so an inactive window
    /// woken by Open stays shown.
    /// </summary>
    private void Awake()
    {
        if (!isOpen)
        {
            SetOpen(false);
        }
    }

    /// <summary>
    /// station must not be null, since HandleWindowOpened is called on it. Opening an open window
    /// leaves the count unchanged and replaces the station without telling the old one it closed.
    /// </summary>
    public void Open(UpgradeStationInteractor station)
    {
        currentStation = station;
        SetOpen(true);
        // An empty message makes the status show only the gold line.
        ShowStatus(string.Empty);
        station.HandleWindowOpened();
    }

    public void Close()
    {
        if (!isOpen)
        {
            return;
        }

        SetOpen(false);
        // The station is copied and the field cleared before the callback, so if the station
        // reopens the window from HandleWindowClosed, the new station is not wiped afterwards.
        UpgradeStationInteractor station = currentStation;
        currentStation = null;

        if (station != null)
        {
            station.HandleWindowClosed();
        }
    }

    public void BuyStealthDuration()
    {
        ShowResult(ProgressManager.EnsureInstance().TryUpgradeStealthDuration(stealthDurationPrice), "Скрытность длится дольше.");
    }

    public void BuyStealthRecovery()
    {
        ShowResult(ProgressManager.EnsureInstance().TryUpgradeStealthRecovery(stealthRecoveryPrice), "Скрытность восстанавливается быстрее.");
    }

    public void BuyCrossbowDamage()
    {
        ShowResult(ProgressManager.EnsureInstance().TryUpgradeCrossbowDamage(crossbowDamagePrice), "Урон арбалета увеличен.");
    }

    public void BuyCrossbowReload()
    {
        ShowResult(ProgressManager.EnsureInstance().TryUpgradeCrossbowReload(crossbowReloadPrice), "Перезарядка стала быстрее.");
    }

    public void BuyQuiver()
    {
        ShowResult(ProgressManager.EnsureInstance().TryUpgradeQuiver(quiverPrice), "Колчан расширен.");
    }

    public void BuyArrows()
    {
        // arrowsPerPurchase is kept at 1–10 by its Range. The success text uses the amount and
        // gold the manager reports through the out values, not the requested amount times the
        // price.
        UpgradePurchaseResult result = ProgressManager.EnsureInstance().TryBuyArrows(
            arrowsPerPurchase,
            arrowUnitPrice,
            out int purchasedAmount,
            out int spentGold);

        ShowResult(result, "Куплено стрел: " + purchasedAmount + " за " + spentGold + " золота.");
    }

    public void BuyHealingPotion()
    {
        ShowResult(ProgressManager.EnsureInstance().TryBuyHealingPotion(healingPotionPrice), "Лечебное зелье куплено.");
    }

    private void ShowResult(UpgradePurchaseResult result, string successMessage)
    {
        // Only a success changes progress, so only then is it copied into the player's components.
        if (result == UpgradePurchaseResult.Success)
        {
            // FindFirstObjectByType gives null when there is no bridge, and ?. then skips the
            // reload.
            FindFirstObjectByType<PlayerProgressBridge>()?.RestoreFromProgress();
        }

        // InvalidAmount and any other unlisted result fall to the default text.
        ShowStatus(result switch
        {
            UpgradePurchaseResult.Success => successMessage,
            UpgradePurchaseResult.AlreadyMaxed => "Уже улучшено до максимума.",
            UpgradePurchaseResult.NotEnoughGold => "Недостаточно золота.",
            UpgradePurchaseResult.InventoryFull => "Больше не поместится.",
            _ => "Покупка невозможна."
        });
    }

    private void ShowStatus(string message)
    {
        if (statusText == null)
        {
            return;
        }

        // Gold is read after the purchase, so it shows the balance left. For example,
        // "Недостаточно золота." with 40 gold gives the message, then "Золото: 40" on a second
        // line.
        string gold = "Золото: " + ProgressManager.EnsureInstance().Gold;
        statusText.text = string.IsNullOrEmpty(message) ? gold : message + "\n" + gold;
    }

    /// <summary>
    /// IsAnyOpen counts open windows, so one window closing does not clear another's state.
    /// </summary>
    private void SetOpen(bool open)
    {
        // The count changes only on a real change, so the SetOpen(false) in Awake on a closed
        // window leaves it alone. The object is still set active or inactive on every call.
        if (isOpen != open)
        {
            isOpen = open;
            openWindowCount += open ? 1 : -1;
        }

        // Without a windowRoot, this component's own object is shown and hidden.
        GameObject root = windowRoot != null ? windowRoot : gameObject;
        root.SetActive(open);
    }

    /// <summary>
    /// A window destroyed while open, for example by a scene change, no longer counts as open.
    /// </summary>
    private void OnDestroy()
    {
        if (isOpen)
        {
            isOpen = false;
            openWindowCount--;
        }
    }
}
