/*
 * Covers small standalone components. AnimatorDebugTester's Test methods set triggers, bools and a
 * Speed float on an Animator, found on a child in one test and on the same object in the other. It
 * must log nothing when the Animator is absent or parameters are missing or of another type.
 * PanelView shows the listed panels while it is active, and DropdownSample writes the two dropdown
 * values, or an error, into a text.
 */
using BrataVex.CasualGame;
using TMPro;
using UnityEditor.Animations;
using UnityEngine;
using Xunit;

public class SmallComponentsTests : SceneTest
{
    /// <summary>
    /// Trigger parameters the Test commands below are expected to fire, in the order of the calls.
    /// </summary>
    private static readonly string[] Triggers =
        { "Attack", "HeavyAttack", "Hit", "Knockdown", "StandUp", "DrinkPotion", "Cast", "Summon", "Transform", "Death" };

    [Fact]
    public void DebugCommandsSetTheirParameters()
    {
        // An editor AnimatorController gives the Animator real parameters, so GetBool and GetFloat
        // can report what the commands set.
        AnimatorController controller = new AnimatorController();
        foreach (string trigger in Triggers)
        {
            controller.AddParameter(trigger, AnimatorControllerParameterType.Trigger);
        }

        controller.AddParameter("IsDead", AnimatorControllerParameterType.Bool);
        controller.AddParameter("IsBlocking", AnimatorControllerParameterType.Bool);
        controller.AddParameter("Speed", AnimatorControllerParameterType.Float);
        AnimatorDebugTester tester = Add<AnimatorDebugTester>("Knight");
        Animator animator = Child("Model", tester).AddComponent<Animator>();
        animator.runtimeAnimatorController = controller;

        tester.TestAttack();
        tester.TestHeavyAttack();
        tester.TestHit();
        tester.TestKnockdown();
        tester.TestStandUp();
        tester.TestDrink();
        tester.TestCast();
        tester.TestSummon();
        tester.TestTransform();
        tester.TestDeath();
        // A trigger that has been set and not yet consumed reads true through GetBool, so every
        // trigger is checked this way.
        Assert.All(Triggers, trigger => Assert.True(animator.GetBool(trigger), trigger));
        Assert.True(animator.GetBool("IsDead"));
        tester.TestStartBlocking();
        Assert.True(animator.GetBool("IsBlocking"));
        tester.TestStopBlocking();
        Assert.False(animator.GetBool("IsBlocking"));
        tester.TestWalkSpeed();
        Assert.Equal(0.5f, animator.GetFloat("Speed"));
        tester.TestRunSpeed();
        Assert.Equal(1f, animator.GetFloat("Speed"));
        tester.TestIdleSpeed();
        Assert.Equal(0f, animator.GetFloat("Speed"));
        // Nothing may be logged when every parameter exists with the expected type.
        Assert.Equal(string.Empty, Log.ToString());
    }

    [Fact]
    public void DebugCommandsSkipMissingOrMistypedParametersAndNoAnimator()
    {
        // A tester with no Animator at all must neither throw nor log.
        Add<AnimatorDebugTester>("Lone").TestDeath();
        AnimatorController controller = new AnimatorController();
        // Attack as a bool and Speed as a trigger do not match the types the commands use, and Hit
        // and IsBlocking are absent; all of them must stay unset and unlogged.
        controller.AddParameter("Attack", AnimatorControllerParameterType.Bool);
        controller.AddParameter("Speed", AnimatorControllerParameterType.Trigger);
        AnimatorDebugTester tester = Add<AnimatorDebugTester>("Knight");
        Animator animator = tester.gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = controller;

        tester.TestAttack();
        tester.TestRunSpeed();
        tester.TestHit();
        tester.TestStartBlocking();
        Assert.False(animator.GetBool("Attack"));
        Assert.False(animator.GetBool("Speed"));
        Assert.Equal(string.Empty, Log.ToString());
    }

    [Fact]
    public void PanelShowsAndHidesOtherPanels()
    {
        GameObject first = new GameObject("First");
        GameObject second = new GameObject("Second");
        first.SetActive(false);
        second.SetActive(false);
        // Add re-enables the panel object, which shows the other panels; deactivating it hides
        // them again.
        PanelView panel = Add<PanelView>("Panel", "otherPanels", new[] { first, second });
        Assert.True(first.activeSelf && second.activeSelf);
        panel.gameObject.SetActive(false);
        Assert.False(first.activeSelf || second.activeSelf);
    }

    /// <summary>
    /// The placeholder dropdown's value of -1 counts as no selection and yields the error text;
    /// values 0 and 1 are reported after the plain dropdown's 2.
    /// </summary>
    [Theory]
    [InlineData(1, "Selected values:\n2 - 1")]
    [InlineData(0, "Selected values:\n2 - 0")]
    [InlineData(-1, "Error: Please make a selection")]
    public void DropdownReportsTheSelection(int placeholderValue, string expected)
    {
        TMP_Dropdown plain = Add<TMP_Dropdown>("Plain");
        TMP_Dropdown withPlaceholder = Add<TMP_Dropdown>("WithPlaceholder");
        plain.value = 2;
        withPlaceholder.value = placeholderValue;
        TextMeshProUGUI text = Add<TextMeshProUGUI>("Text");
        Add<DropdownSample>("Sample", "text", text, "dropdownWithoutPlaceholder", plain, "dropdownWithPlaceholder", withPlaceholder)
            .OnButtonClick();
        Assert.Equal(expected, text.text);
    }
}
