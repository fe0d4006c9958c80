using UnityEngine;

/// <summary>
/// Игрок пьёт зелье: the drink trigger is set on the player's animator and IsDrinking stays true
/// for drinkDuration seconds of scaled time, so a pause also pauses the drink.
/// </summary>
[DisallowMultipleComponent]
public sealed class PotionDrinkSequenceController : MonoBehaviour
{
    [Header("Анимация")]
    [Tooltip("Аниматор игрока. Если не задан, берётся первый в дочерних объектах.")]
    [SerializeField] private Animator animator;
    [SerializeField] private string drinkTriggerName = "DrinkPotion";
    [SerializeField, Min(0f)] private float drinkDuration = 2f;

    private float drinkTimeRemaining;

    public bool IsDrinking { get; private set; }

    public void StartDrinkSequence()
    {
        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>();
        }

        if (HasDrinkTrigger())
        {
            animator.SetTrigger(drinkTriggerName);
        }

        drinkTimeRemaining = drinkDuration;
        IsDrinking = true;
    }

    public void InterruptDrink()
    {
        drinkTimeRemaining = 0f;
        IsDrinking = false;
    }

    private void Update()
    {
        if (!IsDrinking)
        {
            return;
        }

        drinkTimeRemaining -= Time.deltaTime;

        if (drinkTimeRemaining <= 0f)
        {
            IsDrinking = false;
        }
    }

    /// <summary>
    /// An animator without this trigger is skipped rather than sent an unknown trigger.
    /// </summary>
    private bool HasDrinkTrigger()
    {
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            return false;
        }

        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == drinkTriggerName)
            {
                return true;
            }
        }

        return false;
    }
}
