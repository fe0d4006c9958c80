/*
 * Inspector context-menu commands that set an Animator's parameters by hand for testing. Each menu
 * item calls SetTrigger, SetBool or SetFloat. Each of those first asks HasParameter whether the
 * controller declares a parameter with that exact name and type, and does nothing if it does not.
 * The Animator comes from the serialized field, or is looked up among the children the first time
 * it is needed.
 */
using UnityEngine;

public class AnimatorDebugTester : MonoBehaviour
{
    [SerializeField]
    private Animator animator;

    /// <summary>
    /// Fills the field from this object or its children on first access, so an unassigned reference
    /// still resolves. It stays null when no Animator is found, and HasParameter then reports every
    /// parameter as missing.
    /// </summary>
    private Animator Animator
    {
        get
        {
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            return animator;
        }
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so the field is
    /// pre-filled there and the lazy lookup is rarely needed at runtime.
    /// </summary>
    private void Reset()
    {
        animator = GetComponentInChildren<Animator>();
    }

    [ContextMenu("Animator Test/Attack")]
    public void TestAttack()
    {
        SetTrigger("Attack");
    }

    [ContextMenu("Animator Test/Heavy Attack")]
    public void TestHeavyAttack()
    {
        SetTrigger("HeavyAttack");
    }

    [ContextMenu("Animator Test/Hit")]
    public void TestHit()
    {
        SetTrigger("Hit");
    }

    [ContextMenu("Animator Test/Knockdown")]
    public void TestKnockdown()
    {
        SetTrigger("Knockdown");
    }

    [ContextMenu("Animator Test/Stand Up")]
    public void TestStandUp()
    {
        SetTrigger("StandUp");
    }

    [ContextMenu("Animator Test/Drink Potion")]
    public void TestDrink()
    {
        SetTrigger("DrinkPotion");
    }

    [ContextMenu("Animator Test/Cast")]
    public void TestCast()
    {
        SetTrigger("Cast");
    }

    [ContextMenu("Animator Test/Summon")]
    public void TestSummon()
    {
        SetTrigger("Summon");
    }

    [ContextMenu("Animator Test/Transform")]
    public void TestTransform()
    {
        SetTrigger("Transform");
    }

    [ContextMenu("Animator Test/Death")]
    public void TestDeath()
    {
        // IsDead is set before the Death trigger so the bool is already true when the trigger
        // fires. Each call is checked on its own, so a controller that has only one of the two
        // parameters still receives that one.
        SetBool("IsDead", true);
        SetTrigger("Death");
    }

    [ContextMenu("Animator Test/Start Blocking")]
    public void TestStartBlocking()
    {
        SetBool("IsBlocking", true);
    }

    [ContextMenu("Animator Test/Stop Blocking")]
    public void TestStopBlocking()
    {
        SetBool("IsBlocking", false);
    }

    [ContextMenu("Animator Test/Walk Speed")]
    public void TestWalkSpeed()
    {
        SetFloat("Speed", 0.5f);
    }

    [ContextMenu("Animator Test/Run Speed")]
    public void TestRunSpeed()
    {
        SetFloat("Speed", 1f);
    }

    [ContextMenu("Animator Test/Idle Speed")]
    public void TestIdleSpeed()
    {
        SetFloat("Speed", 0f);
    }

    private void SetTrigger(string parameterName)
    {
        if (!HasParameter(parameterName, AnimatorControllerParameterType.Trigger))
        {
            return;
        }

        Animator.SetTrigger(parameterName);
    }

    private void SetBool(string parameterName, bool value)
    {
        if (!HasParameter(parameterName, AnimatorControllerParameterType.Bool))
        {
            return;
        }

        Animator.SetBool(parameterName, value);
    }

    private void SetFloat(string parameterName, float value)
    {
        if (!HasParameter(parameterName, AnimatorControllerParameterType.Float))
        {
            return;
        }

        Animator.SetFloat(parameterName, value);
    }

    /// <summary>
    /// Linear scan over the controller's parameter list. A match needs both the name and the type,
    /// so a Bool called "Attack" does not satisfy a trigger request and is left untouched.
    /// </summary>
    private bool HasParameter(string parameterName, AnimatorControllerParameterType type)
    {
        Animator currentAnimator = Animator;
        if (currentAnimator == null)
        {
            return false;
        }

        AnimatorControllerParameter[] parameters = currentAnimator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].name == parameterName && parameters[i].type == type)
            {
                return true;
            }
        }

        return false;
    }
}
